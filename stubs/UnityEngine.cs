// Stand-in for the Unity engine (UnityEngine): objects that test false once destroyed, game
// objects with transforms and components, Awake/OnEnable/Update run by Engine.Step, and
// Instantiate that copies a tree and points its inner references at the copies. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity object model (objects that test false once destroyed, transforms,
    /// components and Instantiate) and adds Engine, a frame loop that calls Awake, OnEnable and
    /// Update through reflection; Unity also calls Start, OnDisable, LateUpdate and FixedUpdate,
    /// and this stub never calls them.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        internal bool kept;
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        public HideFlags hideFlags;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b) => !a ? !b : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static void DontDestroyOnLoad(Object o) => o.kept = true;

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static void Destroy(Object o, float t = 0f)
        {
            // Unity puts off even a zero-delay Destroy until the end of the frame, but here it
            // runs DestroyImmediate at once, so the object tests false on the next line.
            if (t > 0f) Engine.Later(o, Time.time + t);
            else DestroyImmediate(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            o.destroyed = true;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in g.components) c.destroyed = true;
                g.transform.SetParent(null);
                Engine.objects.Remove(g);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, null, (position, rotation));

        /// <summary>
        /// Copies a game object's whole tree, or any other object; the copy's references into the
        /// copied tree point at the copies. An active copy wakes once it is in place.
        /// </summary>
        private static T Copy<T>(T original, Transform parent, (Vector3 position, Quaternion rotation)? place) where T : Object
        {
            Dictionary<Object, Object> map = new();
            // Unity clones a component together with its whole game object and returns the copied
            // component, but here only the component is copied, and the copy has no game object.
            if (original is not GameObject tree)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject root = CopyTree(tree, map);
            root.name = tree.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component and not Transform) CopyFields(pair.Key, pair.Value, map);
            }
            root.transform.SetParent(parent, false);
            if (place is var (position, rotation)) root.transform.SetPositionAndRotation(position, rotation);
            Engine.Wake(root);
            return (T)(Object)root;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject copy = new(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (c is not Transform) map[c] = copy.Add(c.GetType(), false);
            }
            foreach (Transform child in original.transform.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies only serialized fields (public ones, or those marked
                    // SerializeField), but here every instance field is copied, private and
                    // non-serialized ones too.
                    if (field.DeclaringType != typeof(MonoBehaviour)) field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        /// <summary>
        /// As the engine's serialisation does: events start without runtime listeners, lists and
        /// serializable classes are copied, references into the tree are mapped.
        /// </summary>
        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                // Unity keeps an event's persistent listeners when it clones, but here the event
                // is replaced by a new one, so those listeners are lost too.
                case UnityEventBase:
                    return Activator.CreateInstance(value.GetType());
                case Array array:
                    Array copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    return copy;
                case IList list:
                    IList items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) items.Add(CopyValue(item, map));
                    return items;
                case not null when value.GetType().IsClass && value.GetType().IsDefined(typeof(SerializableAttribute), false) && value is not string:
                    object clone = value.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                    CopyFields(value, clone, map);
                    return clone;
                default:
                    return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public Transform transform { get; }

        public int layer;

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            // In Unity, deactivating calls OnDisable on the enabled behaviours, but here nothing
            // is called; only going from inactive to active runs Wake.
            activeSelf = value;
            if (!was && activeInHierarchy) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T), true);

        internal Component Add(Type type, bool wake)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (wake && c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return Array.Empty<T>();
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Unity's GetComponentInParent skips inactive game objects by default, but this loop
            // searches every ancestor whether it is active or not.
            for (Transform t = transform; t; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In Unity, enabled is a property, and changing it calls OnEnable or OnDisable; here it is
        /// a plain field, so setting it calls neither.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = "" };
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(at, turn);
        }

        public void SetPositionAndRotation(Vector3 at, Quaternion turn)
        {
            position = at;
            rotation = turn;
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    /// <summary>
    /// The stand-in's own frame loop (not an engine type): Step advances Time and runs Update,
    /// moves free rigidbodies and carries out delayed destroys; LoadLevel clears the scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        private static readonly List<(Object target, float at)> later = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>
        /// Exceptions thrown from Awake, OnEnable or Update, logged and passed over.
        /// </summary>
        public static readonly List<Exception> Errors = new();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (GameObject g in objects.ToArray())
            {
                if (!g || !g.activeInHierarchy) continue;
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (b && b.enabled && b.awoken) Call(b, "Update");
                }
            }
            foreach (Rigidbody body in objects.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<Rigidbody>())) body.Move(deltaTime);
            foreach ((Object target, float at) in later.Where(l => l.at <= Time.time).ToArray())
            {
                later.Remove((target, at));
                Object.DestroyImmediate(target);
            }
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }

        /// <summary>
        /// Destroys every root object not kept with DontDestroyOnLoad, and the level's navmesh.
        /// </summary>
        public static void LoadLevel()
        {
            foreach (GameObject g in objects.Where(g => !g.transform.parent && !g.kept).ToArray()) Object.DestroyImmediate(g);
            AI.NavMesh.areas.Clear();
        }

        internal static void Later(Object target, float at) => later.Add((target, at));

        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToArray()) Wake(b);
            foreach (Transform child in g.transform.children.ToArray()) Wake(child.gameObject);
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b && b.enabled) Call(b, "OnEnable");
        }

        private static void Call(MonoBehaviour b, string name)
        {
            if (!methods.TryGetValue((b.GetType(), name), out MethodInfo method))
            {
                methods[(b.GetType(), name)] = method = b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            }
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.WriteLine($"[Engine] Exception in {b.GetType().Name}.{name}: {e.InnerException}");
            }
        }
    }
}
