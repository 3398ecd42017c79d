// Stand-in for Unity: UnityEngine.Object lifetime (destroyed-equals-null), Instantiate and Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only four of Unity's HideFlags members are declared here, and nothing in this stub reads
    /// hideFlags, so setting it hides nothing and does not keep an object out of FindObjectsOfType.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> live = new List<Object>();
        private readonly int instanceId = ++nextId;
        private string objectName;
        internal bool destroyed;
        internal bool destroyPending;

        public Object() { lock (live) live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // Unity destroys at the end of the frame; the object compares equal to null from then on.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj) || obj.destroyPending) return;
            obj.destroyPending = true;
            PlayerLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// Empty body: in Unity this keeps the object alive when a new scene loads, but here it
        /// does nothing, and PlayerLoop.Reset still destroys the object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            lock (live) live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);

        private static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var map = new Dictionary<Object, Object>();
                var copy = (ScriptableObject)CreateUninitialised(so.GetType());
                map[so] = copy;
                ObjectCloner.CopyFields(so, copy, map);
                copy.name = so.name + "(Clone)";
                copy.Create();
                return copy;
            }
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            // Unity can also instantiate other Object types such as a Material or a Mesh; this
            // stub throws ArgumentException for anything that is not a ScriptableObject, a
            // GameObject or a Component.
            if (source == null) throw new ArgumentException("Cannot instantiate " + original.GetType());
            var mapping = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneHierarchy(source, mapping);
            clone.name = source.name + "(Clone)";
            if (pose.HasValue)
            {
                clone.transform.SetParent(parent, false);
                clone.transform.position = pose.Value.Item1;
                clone.transform.rotation = pose.Value.Item2;
            }
            else
            {
                clone.transform.SetParent(parent, worldStays);
                if (parent == null)
                {
                    clone.transform.localPosition = source.transform.localPosition;
                    clone.transform.localRotation = source.transform.localRotation;
                }
            }
            foreach (var pair in mapping)
                if (!(pair.Key is Transform)) ObjectCloner.CopyFields(pair.Key, pair.Value, mapping);
            clone.AwakeHierarchy();
            return original is Component ? mapping[original] : clone;
        }

        internal static object CreateUninitialised(Type type) => Activator.CreateInstance(type, true);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            List<Object> all;
            lock (live) all = live.ToList();
            return all.Where(o => type.IsInstanceOfType(o) && Alive(o) && (includeInactive || IsActive(o))).ToArray();
        }
        private static bool IsActive(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            _ => true,
        };
    }

    // Copies serialized state the way Unity's Instantiate does: public and [SerializeField] fields,
    // lists/arrays and [Serializable] classes deep-copied, references into the cloned hierarchy remapped.
    internal static class ObjectCloner
    {
        private static readonly HashSet<Type> BaseTypes = new HashSet<Type>
            { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform) };

        public static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && !BaseTypes.Contains(t); t = t.BaseType)
            {
                bool engineField = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engineField && !IsSerialized(f)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, 0, engineField));
                }
            }
        }

        private static bool IsSerialized(FieldInfo f) =>
            !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true));

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth, bool engineField)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
            }
            Type type = v.GetType();
            if (type.IsValueType || depth > 10) return v;
            if (engineField && !(v is IList) && !(v is UnityEngine.Events.UnityEventBase))
                return type.Assembly == typeof(Object).Assembly && type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : v;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1, false), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)v) list.Add(CopyValue(item, map, depth + 1, false));
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object copy = Activator.CreateInstance(type, true);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (IsSerialized(f) && !f.IsInitOnly) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1, false));
                return copy;
            }
            return v;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)CreateUninitialised(type);
            so.name = "";
            so.Create();
            return so;
        }
        internal void Create()
        {
            Lifecycle.Call(this, "Awake");
            Lifecycle.Call(this, "OnEnable");
        }
        internal override void DestroyNow()
        {
            Lifecycle.Call(this, "OnDisable");
            Lifecycle.Call(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    // Finds and calls Unity's message methods (Awake, Start, Update, ...) declared at any access level.
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return cache[(type, name)] = m;
            }
        }

        public static object Call(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
    }
}
