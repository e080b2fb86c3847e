// Stands in for the game's key-value store (namespace KeyValue.Runtime): a component that keeps
// values by key, read and written as the game's objects share their state.
using System.Collections.Generic;
using UnityEngine;

namespace KeyValue.Runtime
{
    public struct Value
    {
        private readonly int _int;
        private readonly string _string;

        private Value(int i, string s)
        {
            _int = i;
            _string = s;
        }

        public static Value Int(int value) => new Value(value, null);

        internal static Value String(string value) => new Value(0, value);

        public int IntValue => _int;

        internal string StringValue => _string;
    }

    public class KeyValueObject : MonoBehaviour
    {
        private readonly Dictionary<string, Value> _values = new Dictionary<string, Value>();

        // A key never set reads as the default value: 0.
        public Value this[string key]
        {
            get => _values.TryGetValue(key, out Value value) ? value : default;
            set => _values[key] = value;
        }
    }
}
