// Stands in for UnityEngine's object model (UnityEngine.CoreModule): Object with Unity's null rules,
// GameObject, Component, Behaviour and MonoBehaviour with their messages (Awake, OnEnable, Start, ...),
// Instantiate (a copy of the object tree) and Destroy. The messages are driven by Frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>Asks for another component on the same object; AddComponent adds it too.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        /// <summary>
        /// Only the one-type form exists in this stub; Unity's RequireComponent also has
        /// constructors that take two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public partial class Object
    {
        internal static readonly List<Object> Assets = new List<Object>();
        [NonSerialized] internal bool _destroyed;
        private static int _lastId;
        [NonSerialized] private string _name = "";
        [NonSerialized] private readonly int _id = ++_lastId;

        // Objects that are neither game objects nor components (fonts, materials, text assets) count as loaded assets.
        public Object()
        {
            if (!(this is GameObject) && !(this is Component))
            {
                Assets.Add(this);
            }
        }

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x._destroyed, yNull = y is null || y._destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Takes the object away at the end of the frame (see Frames).</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Frames.Doomed.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                go.Kill();
            }
            else if (obj is Component c)
            {
                c.Kill();
            }
            else if (obj is not null)
            {
                obj._destroyed = true;
            }
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => Copy(original, parent, instantiateInWorldSpace, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Copy(original, null, false, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Copy(original, parent, false, (position, rotation));

        /// <summary>
        /// The sort mode is ignored here: results come in game object creation order, each object's
        /// components in their own order, whereas Unity sorts by instance ID when InstanceID is
        /// asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => Live<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        /// <summary>Components of live game objects (active ones only unless asked), in creation order.</summary>
        internal static IEnumerable<T> Live<T>(bool includeInactive)
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if (go._destroyed || !includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T g)
                {
                    yield return g;
                }
                foreach (var c in go.Components.ToArray())
                {
                    if (c is T t && !c._destroyed)
                    {
                        yield return t;
                    }
                }
            }
        }

        private static T Copy<T>(T original, Transform parent, bool worldSpace, (Vector3, Quaternion)? place) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can also copy other objects, such as ScriptableObjects or materials; this stub
            // throws for anything that is neither a game object nor a component.
            if (source is null)
            {
                throw new ArgumentException("Instantiate: only game objects and components can be copied here");
            }
            var map = new Dictionary<Object, Object>();
            var root = Cloning.CloneTree(source, map);
            Cloning.CopyComponents(map);
            // Awake comes once the copy stands where it is going.
            root.SetActiveQuiet(false);
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (place is var (position, rotation))
            {
                t.SetParent(parent, false);
                t.position = position;
                t.rotation = rotation;
            }
            else if (parent is not null)
            {
                if (worldSpace)
                {
                    t.localPosition = source.transform.position;
                    t.localRotation = source.transform.rotation;
                    t.SetParent(parent, true);
                }
                else
                {
                    t.SetParent(parent, false);
                }
            }
            root.SetActiveQuiet(source.activeSelf);
            root.Wake();
            return (T)map[original];
        }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t._go = this;
            Components.Add(t);
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        // Made by Cloning: no transform yet.
        internal GameObject(bool bare)
        {
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];

        public int layer { get; set; }

        /// <summary>
        /// Any string is taken as a tag in this stub, unlike Unity, which throws a UnityException
        /// when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (_activeSelf != value)
            {
                _activeSelf = value;
                Wake();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (!(transform is RectTransform))
                {
                    transform.BecomeRect();
                }
                return transform;
            }
            // UI parts need a RectTransform: Unity swaps it in for the plain Transform.
            if (!(transform is RectTransform) && (componentType == typeof(Canvas) || componentType.Namespace == "UnityEngine.UI" || componentType.Namespace == "TMPro"))
            {
                transform.BecomeRect();
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (r.m_Type0 == typeof(RectTransform))
                {
                    if (!(transform is RectTransform))
                    {
                        transform.BecomeRect();
                    }
                }
                else if (GetComponent(r.m_Type0) == null)
                {
                    AddComponent(r.m_Type0);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            Components.Add(c);
            Frames.Sync(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => Below<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below<T>(includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null)
                    {
                        return c;
                    }
                }
            }
            return default;
        }

        // Depth first, this object first, as Unity's GetComponentsInChildren.
        private IEnumerable<T> Below<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            foreach (var c in Components.ToArray())
            {
                if (c is T t)
                {
                    yield return t;
                }
            }
            foreach (var child in transform.Children.ToArray())
            {
                foreach (var t in child.gameObject.Below<T>(includeInactive))
                {
                    yield return t;
                }
            }
        }

        /// <summary>Brings every behaviour below in line with whether its object is now active (Awake, OnEnable, OnDisable).</summary>
        internal void Wake()
        {
            foreach (var c in Components.ToArray())
            {
                Frames.Sync(c);
            }
            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.Wake();
            }
        }

        internal void Kill()
        {
            if (_destroyed)
            {
                return;
            }
            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.Kill();
            }
            for (int i = Components.Count - 1; i > 0; i--)
            {
                Components[i].Kill();
            }
            transform.Detach();
            transform._destroyed = true;
            _destroyed = true;
            All.Remove(this);
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject _go;

        public GameObject gameObject => _go;

        public Transform transform => _go?.transform;

        public override string name { get => _go?.name; set => _go.name = value; }

        public string tag => _go.tag;

        public T GetComponent<T>() => _go.GetComponent<T>();

        public Component GetComponent(Type type) => _go.GetComponent(type);

        public T[] GetComponents<T>() => _go.GetComponents<T>();

        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);

        internal void Kill()
        {
            if (_destroyed || this is Transform)
            {
                return;
            }
            if (this is Behaviour b)
            {
                b._alive = false;
                Frames.Sync(b);
                if (b._awoken)
                {
                    Frames.Send(b, "OnDestroy");
                }
                Frames.Behaviours.Remove(b);
            }
            _destroyed = true;
            _go?.Components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        [NonSerialized] internal bool _awoken, _on, _started, _alive = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                Frames.Sync(this);
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>Runs the routine at once up to its first yield, then on each frame after Update (see Frames).</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive game object here, unlike Unity, which logs an
            // error and returns null when the object is inactive.
            var c = new Coroutine(this, routine);
            Running.Add(c);
            c.Advance();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Running.ToArray())
            {
                c.Stop();
            }
        }
    }

    /// <summary>Instantiate's copy: fields are copied as Unity's serializer would — values, strings and object
    /// references (those into the copied tree point to the copy), arrays, lists and [Serializable] classes as
    /// copies; anything else (dictionaries, delegates, caches) starts as the constructor leaves it.</summary>
    internal static class Cloning
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Off while it is put together, so nothing wakes half made.
            var copy = new GameObject(true) { name = source.name, layer = source.layer, tag = source.tag };
            copy.SetActiveQuiet(false);
            map[source] = copy;
            foreach (var c in source.Components)
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._go = copy;
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.Children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            copy.SetActiveQuiet(source.activeSelf);
            return copy;
        }

        /// <summary>Second pass, once every copy exists, so references into the tree can point at the copies.</summary>
        internal static void CopyComponents(Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(from.GetType()))
            {
                var v = f.GetValue(from);
                if (v is null || v is string || v is Object || f.FieldType.IsValueType || Copyable(v.GetType()))
                {
                    f.SetValue(to, CopyValue(v, map));
                }
            }
        }

        private static bool Copyable(Type t)
            => t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) || t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true;

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v is null || v is string || v.GetType().IsValueType)
            {
                return v;
            }
            if (v is Object o)
            {
                return !(o is null) && map.TryGetValue(o, out var mapped) ? mapped : o;
            }
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++)
                {
                    na.SetValue(CopyValue(a.GetValue(i), map), i);
                }
                return na;
            }
            if (v is IList list)
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list)
                {
                    nl.Add(CopyValue(item, map));
                }
                return nl;
            }
            if (!Copyable(v.GetType()))
            {
                return v;
            }
            var copy = Activator.CreateInstance(v.GetType(), true);
            CopyFields(v, copy, map);
            return copy;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (!_fields.TryGetValue(type, out var found))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly));
                }
                _fields[type] = found = list.ToArray();
            }
            return found;
        }
    }

    public partial class GameObject
    {
        internal void SetActiveQuiet(bool value) => _activeSelf = value;
    }
}
