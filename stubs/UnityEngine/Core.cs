// Stand-in for the Unity engine: objects, game objects, components, transforms and the MonoBehaviour life
// cycle, written from the game's callers. It renders nothing; it keeps the state the game sets and reads back.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    /// <summary>Base of every engine object. A destroyed object compares equal to null, as in Unity.</summary>
    public class Object
    {
        static int _nextId;
        internal readonly int _id = ++_nextId;
        internal bool _destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && _destroyed); }
        public override int GetHashCode() { return _id; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o._destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        /// <summary>Destroyed at the end of the frame (or after t seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            StandIn.QueueDestroy(obj, t);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            // Only components attached to active GameObjects are searched, so asking for
            // GameObject itself always gives null here. Unity's search can also return an active
            // GameObject.
            foreach (var go in StandIn.Objects)
                if (go.activeInHierarchy)
                    foreach (var c in go._components)
                        if (!c._destroyed && c is T t && (!(c is Behaviour b) || b.enabled)) return t;
            return null;
        }

        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._keep = true;
        }

        internal virtual void DestroyNow() { _destroyed = true; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        /// <summary>Stand-in hook: the component has just been added to its GameObject.</summary>
        internal virtual void StandInAdded() { }
        /// <summary>Stand-in hook: the component is being destroyed.</summary>
        internal virtual void StandInDestroyed() { }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // Destroying a Transform here destroys its whole GameObject. Unity instead refuses to
            // destroy a Transform component and logs an error.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            StandIn.BeforeDestroy(this);
            StandInDestroyed();
            _destroyed = true;
            gameObject._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                var mb = this as MonoBehaviour;
                if (mb != null && mb._awoken && gameObject.activeInHierarchy) StandIn.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when its GameObject is inactive. Unity refuses to start it
            // in that case and logs an error.
            var c = new Coroutine(this, routine);
            _coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines() { foreach (var c in _coroutines) c.done = true; _coroutines.Clear(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _keep;
        bool _active = true;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            StandIn.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// Any string is compared as it is. Unity logs an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            bool now = activeInHierarchy;
            if (was != now) StandIn.ActiveChanged(this, now);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            c.StandInAdded();
            var mb = c as MonoBehaviour;
            if (mb != null)
            {
                StandIn.AddBehaviour(mb);
                if (activeInHierarchy) StandIn.Awaken(mb);
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components) if (!c._destroyed && c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            // The object's own components are returned even when it is inactive. Unity's
            // GetComponentInChildren skips every inactive GameObject, including this one, unless
            // includeInactive is true.
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform._children)
            {
                if (!includeInactive && !child.gameObject.activeInHierarchy) continue;
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // A plain Collider is added for every shape. Unity adds a SphereCollider,
            // CapsuleCollider, BoxCollider or MeshCollider to match the primitive.
            go.AddComponent<Collider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in _components.ToArray())
                if (!(c is Transform)) c.DestroyNow();
            _destroyed = true;
            transform._destroyed = true;
            if (transform.parent != null) transform.parent._children.Remove(transform);
            StandIn.Unregister(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, lossyScale); } }

        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            if (p != null)
            {
                Vector3 ps = p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            else localScale = scale;
        }

        public Transform Find(string n)
        {
            // Only direct children are matched, by exact name. Unity's Find also accepts a
            // slash-separated path that reaches grandchildren.
            foreach (var c in _children) if (c.gameObject.name == n) return c;
            return null;
        }

        public void Rotate(Vector3 euler, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) { Rotate(new Vector3(x, y, z), relativeTo); }
    }

    // ---------------------------------------------------------------- coroutines

    public class YieldInstruction { }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>Something a coroutine can wait on until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// A plain AsyncOperation always reports done, so a coroutine waiting on one resumes on its
        /// next step. In Unity, isDone follows the real operation's progress.
        /// </summary>
        public virtual bool isDone { get { return true; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool done;
        object _wait;
        float _until;
        internal bool realtimeWait;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        /// <summary>True while the coroutine waits for something that still holds it.</summary>
        bool Waiting()
        {
            if (_wait == null) return false;
            if (_wait is WaitForSecondsRealtime) return Time.realtimeSinceStartup < _until;
            if (_wait is AsyncOperation op) return !op.isDone;
            if (_wait is Coroutine c) return !c.done;
            return false;
        }

        /// <summary>Runs the coroutine until its next yield, unless what it waits on still holds it.</summary>
        internal void Step()
        {
            if (done) return;
            if (Waiting()) return;
            _wait = null;
            realtimeWait = false;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(); return; }
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = y;
                if (y is WaitForSecondsRealtime wr) { _until = Time.realtimeSinceStartup + wr.waitTime; realtimeWait = true; }
                return;
            }
            Finish();
        }

        void Finish()
        {
            done = true;
            _owner._coroutines.Remove(this);
        }
    }
}
