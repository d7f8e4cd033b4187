// Stand-in for the Unity engine: Object (fake null, Destroy, Instantiate, Find*), GameObject,
// Component, Behaviour, MonoBehaviour (coroutines) and Transform (hierarchy and its maths).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int _nextId;
        internal int id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool destroyed;
        internal string _name = "";

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.go, null) ? c.go._name : _name;
            set { if (this is Component c && !ReferenceEquals(c.go, null)) c.go._name = value; else _name = value ?? ""; }
        }

        public int GetInstanceID() => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy is carried out at the end of the frame; the object reads as null from then on.
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!ReferenceEquals(o, null)) EngineHost.ScheduleDestroy(o, t);
        }
        public static void DestroyImmediate(Object o)
        {
            if (!ReferenceEquals(o, null)) EngineHost.DestroyNow(o);
        }

        // A copy made by Instantiate; GameObjects and components override what needs deep copying.
        internal virtual Object Copy()
        {
            // MemberwiseClone copies every field, including private and non-serialized ones.
            // Unity's Instantiate copies through serialization, so fields it does not serialize
            // come back with their initial values.
            var c = (Object)MemberwiseClone();
            c.id = System.Threading.Interlocked.Increment(ref _nextId);
            c.destroyed = false;
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool stays, (Vector3, Quaternion)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var c = original.Copy();
                c.name = original.name + "(Clone)";
                return c;
            }
            var map = new Dictionary<Object, Object>();
            var go = GameObject.CloneTree(srcGo, map);
            foreach (var pair in map)
            {
                if (pair.Value is Component comp) comp.Remap(map);
            }
            go.name = srcGo.name + "(Clone)";
            if (parent != null) go.transform.SetParent(parent, stays);
            if (pose.HasValue) go.transform.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            EngineHost.ActiveChanged(go, false);
            return original is GameObject ? go : map[original];
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object
        {
            foreach (var o in EngineHost.SceneObjectsOf(typeof(T), inactive == FindObjectsInactive.Include)) return (T)o;
            return null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineHost.SceneObjectsOf(typeof(T), inactive == FindObjectsInactive.Include)) list.Add((T)o);
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true;
        internal bool asset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            _name = name ?? "";
            var t = new Transform();
            t.go = this;
            components.Add(t);
            EngineHost.Register(this);
            EngineHost.Register(t);
            foreach (var type in types) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t._parent)
                {
                    if (!t.go.activeSelfField) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            var was = activeInHierarchy;
            activeSelfField = value;
            EngineHost.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            EngineHost.Register(c);
            if (activeInHierarchy && !asset) EngineHost.Activate(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.go.activeInHierarchy) return;
            foreach (var c in t.go.components) if (c is T x) list.Add(x);
            foreach (var child in t._children) Collect(child, inactive, list);
        }

        public static GameObject Find(string name)
        {
            // This is plain name equality. A name containing '/' is not treated as a hierarchy
            // path, as it is by Unity's GameObject.Find.
            foreach (GameObject g in EngineHost.SceneObjectsOf(typeof(GameObject), false)) if (g.name == name) return g;
            return null;
        }

        // Copies the object, its components (shallow, then Remap) and its children, unregistered
        // messages: the caller activates the copy once references are fixed up.
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src._name) { tag = src.tag, layer = src.layer, activeSelfField = src.activeSelfField };
            var t = go.transform;
            var s = src.transform;
            t._lp = s._lp; t._lr = s._lr; t._ls = s._ls;
            map[src] = go;
            map[s] = t;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.Copy();
                copy.go = go;
                go.components.Add(copy);
                EngineHost.Register(copy);
                map[c] = copy;
            }
            foreach (var child in s._children)
            {
                var cc = CloneTree(child.go, map).transform;
                cc._parent = t;
                t._children.Add(cc);
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started, enabledCalled;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        internal override Object Copy()
        {
            var c = (Component)base.Copy();
            c.awoken = c.started = c.enabledCalled = false;
            return c;
        }

        // After Instantiate: references to objects inside the copied hierarchy are pointed at the
        // copies (plain fields and arrays of the script's own type chain).
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            // Only direct Object fields and arrays of Object are repointed, and only in types
            // outside this assembly; Unity also remaps references held in lists and in nested
            // serializable classes.
            for (var type = GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                 && type != typeof(Component) && type != null; type = type.BaseType)
            {
                if (type.Assembly == typeof(Component).Assembly) continue;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(this);
                    if (v is Object o)
                    {
                        if (map.TryGetValue(o, out var to)) f.SetValue(this, to);
                    }
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var copy = (Array)arr.Clone();
                        for (var i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var te)) copy.SetValue(te, i);
                        }
                        f.SetValue(this, copy);
                    }
                }
            }
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (go != null && !go.asset && go.activeInHierarchy && awoken)
                {
                    if (value) EngineHost.Activate(this);
                    else EngineHost.Deactivate(this, false);
                }
            }
        }
        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (go == null || !go.activeInHierarchy || destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) EngineHost.StopCoroutines(this, c => c == routine);
        }
        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null) EngineHost.StopCoroutines(this, c => c.routine == routine);
        }
        public void StopAllCoroutines() => EngineHost.StopCoroutines(this, null);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();
        internal Vector3 _lp, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;

        internal Transform() { }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        /// <summary>
        /// An out-of-range index throws ArgumentOutOfRangeException from the list here; Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int i) => _children[i];
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of " + name + " to one of its children");
                return;
            }
            var was = go.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                _ls = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != go.activeInHierarchy) EngineHost.ActiveChanged(go, was);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(_lp, _lr, _ls);
                return _parent != null ? _parent.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent != null ? _parent.localToWorldMatrix.MultiplyPoint3x4(_lp) : _lp;
            set => _lp = _parent != null ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _lr : _lr;
            set => _lr = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _ls) : _ls;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            var dir = target - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new();
        internal object wait;
        internal int waitFrame;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _p;
        public WaitUntil(Func<bool> predicate) { _p = predicate; }
        public override bool keepWaiting => !_p();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _p;
        public WaitWhile(Func<bool> predicate) { _p = predicate; }
        public override bool keepWaiting => _p();
    }

    // The coroutine runner polls isDone each frame; subclasses (web requests) override both.
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// The base class reports done, with progress 1, at once; a Unity AsyncOperation tracks a
        /// real engine operation.
        /// </summary>
        public virtual bool isDone => true;
        public virtual float progress => isDone ? 1f : 0f;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    // In the order the host runs them.
    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad, AfterSceneLoad
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
