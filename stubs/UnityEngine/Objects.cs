// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and RectTransform. AddComponent runs Awake (and OnEnable) at once, Destroy takes
// effect at the end of the frame (StandIn.Frames), and a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        private int _id = System.Threading.Interlocked.Increment(ref s_nextId);
        private string _name = "";
        // Every object made, held weakly, for Resources.FindObjectsOfTypeAll.
        private static readonly List<WeakReference<Object>> s_all = new List<WeakReference<Object>>();

        internal Object()
        {
            lock (s_all)
            {
                if (s_all.Count > 1024 && (s_all.Count & 1023) == 0) s_all.RemoveAll(w => !w.TryGetTarget(out _));
                s_all.Add(new WeakReference<Object>(this));
            }
        }

        internal static T[] AllOfType<T>() where T : Object
        {
            var found = new List<T>();
            lock (s_all)
                foreach (var w in s_all)
                    if (w.TryGetTarget(out var o) && o is T t && !o.destroyed) found.Add(t);
            return found.ToArray();
        }

        // Set when Destroy has taken effect; from then on the object equals null.
        internal bool destroyed;
        // Set when Destroy was called; the object goes at the end of the frame.
        internal bool destroyPending;
        internal bool dontDestroyOnLoad;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyPending) return;
            obj.destroyPending = true;
            StandIn.Frames.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null) return;
            // Any object is marked here, nested or not, with no check; Unity keeps only root
            // GameObjects (or components on a root GameObject) across scene loads and logs a
            // warning for any other.
            target.dontDestroyOnLoad = true;
            if (target is Component c) c.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // The copy comes from MemberwiseClone, and GameObject has no override of it, so a
            // copied GameObject shares the original's component list and Transform and is not
            // added to GameObject.All, whereas Unity copies the whole hierarchy with new
            // components and runs their Awake.
            var copy = (T)original.CloneForInstantiate();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a._id.CompareTo(b._id));
            return found.ToArray();
        }

        // Instantiate's copy; kinds holding nested objects of their own copy those too.
        internal virtual Object CloneForInstantiate()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            copy.destroyPending = false;
            copy._id = System.Threading.Interlocked.Increment(ref s_nextId);
            lock (s_all) s_all.Add(new WeakReference<Object>(copy));
            return copy;
        }

        // Called when Destroy takes effect; GameObjects and components do their own teardown.
        internal virtual void DestroyNow() { destroyed = true; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public sealed class GameObject : Object
    {
        // Every live GameObject, so the frame loop and FindObjectsByType can reach them.
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            _transform = (Transform)AddComponentInternal(typeof(Transform));
            All.Add(this);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is kept here; Unity takes only layers 0 to 31 and logs an error for any other
        /// value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        internal bool activeInHierarchy => _activeSelf && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) ActiveChanged(activeInHierarchy);
        }

        // Awakes and enables (or disables) the behaviours below this object as it turns on or off.
        internal void ActiveChanged(bool nowActive)
        {
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (nowActive) { mb.AwakeIfNeeded(); if (mb.enabled) mb.SendMessageInternal("OnEnable"); }
                    else if (mb.enabled && mb.awoken) mb.SendMessageInternal("OnDisable");
                }
            foreach (var child in _transform.children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.ActiveChanged(nowActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type componentType)
        {
            // Only NeedsRectTransform brings an extra component; unlike Unity, a
            // [RequireComponent] attribute on the added type is never read, so the components it
            // names are not added along with it.
            var c = AddComponentInternal(componentType);
            if (c is RectTransform rt && _transform is not RectTransform) ReplaceTransform(rt);
            else if (c.NeedsRectTransform && _transform is not RectTransform) ReplaceTransform((RectTransform)AddComponentInternal(typeof(RectTransform)));
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.AwakeIfNeeded();
                if (mb.enabled && !mb.destroyed) mb.SendMessageInternal("OnEnable");
            }
            return c;
        }

        private Component AddComponentInternal(Type type)
        {
            Component.s_owner = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.gameObject = this;
                components.Add(c);
                return c;
            }
            finally { Component.s_owner = null; }
        }

        // UI components live on a RectTransform: it takes the plain Transform's place.
        private void ReplaceTransform(RectTransform rt)
        {
            var old = _transform;
            rt.CopyFrom(old);
            components.Remove(old);
            components.Remove(rt);
            components.Insert(0, rt);
            _transform = rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        internal T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = _transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var found = t.gameObject.GetComponent(typeof(T));
                    if (found is not null) return (T)(object)found;
                }
            return default;
        }

        internal T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();

        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        internal T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t && !c.destroyed) found.Add(t);
            foreach (var child in _transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in _transform.children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (var c in components.ToArray()) c.TearDown(active);
            _transform.SetParentInternal(null);
            components.Clear();
            All.Remove(this);
            destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_owner;

        internal Component() { gameObject = s_owner; }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject is not null) gameObject.name = value; else base.name = value; } }

        // UI components put a RectTransform on their GameObject.
        internal virtual bool NeedsRectTransform => false;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        internal T[] GetComponents<T>() => gameObject.GetComponents<T>();
        internal T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal override void DestroyNow()
        {
            if (destroyed || gameObject is null) { destroyed = true; return; }
            if (this is Transform) return; // Unity refuses to destroy a Transform on its own.
            TearDown(gameObject.activeInHierarchy);
            gameObject.components.Remove(this);
        }

        // Runs the component's last messages and marks it gone.
        internal virtual void TearDown(bool wasActive) { destroyed = true; }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject is not null && gameObject.activeInHierarchy && mb.awoken && !destroyed)
                    mb.SendMessageInternal(value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool isActiveAndEnabled => _enabled && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        // Kept as set; the stand-in's OnGUI passes run the same either way.
        public bool useGUILayout { get; set; } = true;

        internal void AwakeIfNeeded()
        {
            if (awoken) return;
            awoken = true;
            SendMessageInternal("Awake");
        }

        internal override void TearDown(bool wasActive)
        {
            if (awoken && wasActive && enabled) SendMessageInternal("OnDisable");
            if (awoken) SendMessageInternal("OnDestroy");
            destroyed = true;
        }

        // Calls a Unity message (Awake, Update, OnGUI...) the way the engine does: any visibility,
        // no parameters, and an exception is logged rather than thrown on.
        // With rethrow the exception goes on to the caller (OnGUI's, for GuiLoop) as thrown.
        internal void SendMessageInternal(string message, bool rethrow = false)
        {
            var m = StandIn.Messages.Find(GetType(), message);
            if (m is null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) when (e.InnerException is not null)
            {
                if (rethrow) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = new Vector3(1f, 1f, 1f);

        internal Transform() { }

        internal Transform parent => _parent;

        internal void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// With worldPositionStays only the world position and rotation are kept, not the world
        /// scale, which Unity also keeps by changing the local scale.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool was = gameObject is not null && gameObject.activeInHierarchy;
            SetParentInternal(parent);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (gameObject is not null && was != gameObject.activeInHierarchy)
                gameObject.ActiveChanged(!was);
        }

        internal void SetParentInternal(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        internal void CopyFrom(Transform other)
        {
            _localPosition = other._localPosition;
            _localRotation = other._localRotation;
            _localScale = other._localScale;
            children.AddRange(other.children);
            foreach (var c in children) c._parent = this;
            other.children.Clear();
            if (other._parent is not null) { var p = other._parent; other.SetParentInternal(null); SetParentInternal(p); }
        }

        internal Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        internal Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        // Set by the game's stand-in to turn its objects; forward follows it.
        internal Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        internal Vector3 TransformPoint(Vector3 position)
        {
            var scaled = new Vector3(position.x * _localScale.x, position.y * _localScale.y, position.z * _localScale.z);
            var local = _localRotation * scaled + _localPosition;
            return _parent is null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = _parent is null ? position : _parent.InverseTransformPoint(position);
            var r = Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(r.x, _localScale.x), Div(r.y, _localScale.y), Div(r.z, _localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    public sealed class RectTransform : Transform
    {
        private RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// A plain stored value in this stub: setting it never moves the Transform, whereas in
        /// Unity anchoredPosition is tied to the local position and moves it.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
