// Stand-in for Unity's JsonUtility, handing on to Newtonsoft.Json with Unity's rules: an
// object's public instance fields are written (no properties, no statics, none marked
// [NonSerialized]), enums as numbers, and a null string, list or nested object is written as an
// empty one, because Unity's serializer has no null. FromJsonOverwrite sets only the fields the
// text names and replaces lists whole.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.Symbol,
        };

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj is null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite is null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, s_settings);
        }

        private sealed class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly)
                    .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.ValueProvider = new NoNull(p.ValueProvider, ((FieldInfo)member).FieldType);
                return p;
            }
        }

        // Writes an empty value where the field holds null, as Unity does.
        private sealed class NoNull : IValueProvider
        {
            private readonly IValueProvider _inner;
            private readonly Type _type;

            internal NoNull(IValueProvider inner, Type type) { _inner = inner; _type = type; }

            public void SetValue(object target, object value) => _inner.SetValue(target, value);

            public object GetValue(object target)
            {
                object v = _inner.GetValue(target);
                if (v is not null) return v;
                if (_type == typeof(string)) return "";
                if (_type.IsArray) return Array.CreateInstance(_type.GetElementType(), 0);
                if (typeof(IList).IsAssignableFrom(_type) || (_type.IsClass && _type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(_type)))
                    return _type.GetConstructor(Type.EmptyTypes) is not null ? Activator.CreateInstance(_type) : null;
                return null;
            }
        }
    }
}
