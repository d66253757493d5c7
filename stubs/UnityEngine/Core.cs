// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform and the hide flags. Only the members that src/ calls; a destroyed object
// equals null as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Cube = 3, Quad = 5 }

    public enum Space { World, Self }

    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && !this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object o) => Engine.Destroy(o, false);
        public static void DestroyImmediate(Object o) => Engine.Destroy(o, true);

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keptOnLoad = true;
        }

        /// <summary>
        /// Only name, tag, position and rotation are copied, with no components or children; Unity
        /// clones the whole object with its hierarchy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(original.name + "(Clone)") { tag = original.tag };
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }

        public static Object FindObjectOfType(Type type) => Engine.SceneComponents(type).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored and the list comes from Engine.SceneComponents either way;
        /// Unity leaves out inactive objects when it is false.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.SceneComponents(typeof(T)).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        internal readonly bool isAsset;

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!asset) Engine.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                if (!isAsset) Engine.Behaviours.Add(mb);
                mb.Send("Awake");
                mb.Send("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored here as well; Unity skips inactive children when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants().SelectMany(t => t.gameObject.components).Where(c => c).OfType<T>().ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: changing it sends no OnEnable or OnDisable, which Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        private static readonly Dictionary<(Type, string, int), MethodInfo> Messages = new Dictionary<(Type, string, int), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        /// <summary>Calls a message method found by name at any access level, most derived type first.</summary>
        internal object Send(string message, params object[] args)
        {
            var key = (GetType(), message, args.Length);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                Messages[key] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(this, args); }
            catch (TargetInvocationException e) { Engine.LogException(e.InnerException); return null; }
        }
    }

    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent != null ? _parent.root : this;

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(_localPosition) : _localPosition;
            set => _localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => _localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent != null ? _parent.TransformPoint(q) : q;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(_localRotation) * ((_parent != null ? _parent.InverseTransformPoint(p) : p) - _localPosition);
            return new Vector3(q.x / _localScale.x, q.y / _localScale.y, q.z / _localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position; var rot = rotation; var scale = lossyScale;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = newParent != null ? newParent.lossyScale : Vector3.one;
            _localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) _localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public bool IsChildOf(Transform t)
        {
            for (var c = this; c != null; c = c._parent) if (c == t) return true;
            return false;
        }

        internal IEnumerable<Transform> SelfAndDescendants() => new[] { this }.Concat(children.ToList().SelectMany(c => c.SelfAndDescendants()));
    }
}
