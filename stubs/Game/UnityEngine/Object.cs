// Stand-in for Unity's object model (UnityEngine.Object, Component, Behaviour, MonoBehaviour,
// GameObject, Transform): a plain model that the StandIn frame driver runs. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;
        internal bool dontDestroyOnLoad;

        public string name { get; set; }

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj) => StandIn.World.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => StandIn.World.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object obj)
        {
            if (obj is Component c) obj = c.gameObject;
            if (obj is GameObject go) foreach (var g in go.SelfAndDescendants()) g.dontDestroyOnLoad = true;
            else if (obj != null) obj.dontDestroyOnLoad = true;
        }

        /// <summary>
        /// Only components are filtered by activity, so GameObjects come back whether active or
        /// not, whereas Unity leaves inactive objects out by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return StandIn.World.AllObjects().OfType<T>()
                .Where(o => !(o is Component c) || c.gameObject.activeInHierarchy)
                .ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => _id;
        public override string ToString() => name ?? GetType().Name;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public new string name { get => go?.name; set { if (go != null) go.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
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
                if (go != null && go.activeInHierarchy) StandIn.World.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.World.StartCoroutine(this, routine);
        public void StopAllCoroutines() => StandIn.World.StopCoroutines(this);
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waiting;
        internal bool done;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            StandIn.World.Register(this);
            var t = new Transform();
            AttachOnly(t);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var wasActive = SelfAndDescendants().Where(g => g.activeInHierarchy).ToList();
            _activeSelf = value;
            foreach (var g in SelfAndDescendants())
            {
                bool now = g.activeInHierarchy;
                bool before = wasActive.Contains(g);
                if (now == before) continue;
                foreach (var b in g.components.OfType<Behaviour>().Where(b => b.enabled).ToList())
                {
                    // Only enabled behaviours are awoken here; Unity calls Awake on a disabled
                    // script too once its object becomes active.
                    if (now && b is MonoBehaviour mb && !g.awoken.Contains(mb)) { g.awoken.Add(mb); StandIn.World.Send(mb, "Awake"); }
                    StandIn.World.Send(b, now ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>();

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.SelfAndDescendants()) yield return g;
        }

        private void AttachOnly(Component c)
        {
            c.go = this;
            components.Add(c);
            StandIn.World.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform))
                {
                    var old = transform;
                    var rt = new RectTransform { go = this };
                    rt.CopyFrom(old);
                    components[0] = rt;
                    StandIn.World.Register(rt);
                    old.destroyed = true;
                    return rt;
                }
                return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            AttachOnly(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                awoken.Add(mb);
                StandIn.World.Send(mb, "Awake");
                if (mb.enabled && !mb.destroyed) StandIn.World.Send(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// No activity check is made, so components on inactive descendants are found too, unlike
        /// Unity, which by default returns only components on active objects.
        /// </summary>
        public T GetComponentInChildren<T>() => SelfAndDescendants().Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
        /// <summary>
        /// Inactive descendants are included, while Unity's call without arguments leaves them out.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => SelfAndDescendants().SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        /// <summary>
        /// Local position is the same value as position and ignores the parent, whereas Unity's
        /// localPosition is relative to the parent.
        /// </summary>
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public Transform parent
        {
            get => _parent != null && !_parent.destroyed ? _parent : null;
            set => SetParent(value);
        }

        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// The worldPositionStays argument is ignored and position never changes here; in Unity,
        /// false keeps the local position, so the world position moves with the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        internal void CopyFrom(Transform other)
        {
            position = other.position;
            rotation = other.rotation;
            localScale = other.localScale;
            _parent = other._parent;
            if (_parent != null) _parent.children[_parent.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (var c in children) c._parent = this;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Rect rect { get; set; }

        /// <summary>
        /// Rotation and scale are not applied to the corners, as they are in Unity.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var p = position;
            corners[0] = new Vector3(p.x + r.x, p.y + r.y, p.z);
            corners[1] = new Vector3(p.x + r.x, p.y + r.y + r.height, p.z);
            corners[2] = new Vector3(p.x + r.x + r.width, p.y + r.y + r.height, p.z);
            corners[3] = new Vector3(p.x + r.x + r.width, p.y + r.y, p.z);
        }
    }
}
