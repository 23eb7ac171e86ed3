// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        private static bool Dead(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && Dead(this); }
        public override int GetHashCode() { return m_id; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        /// The object goes at the end of the frame, or t seconds later.
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            Engine.s_doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.Kill();
            else obj.m_destroyed = true;
        }
        /// <summary>
        /// This stub does nothing here, unlike Unity, which keeps the target alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return Clone(original, null, false, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Clone(original, parent, false, null); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Clone(original, parent, worldPositionStays, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, null, false, go => { go.transform.position = position; go.transform.rotation = rotation; });
        }

        /// Copies the object's hierarchy; for a component, returns the same component on the copy.
        private static T Clone<T>(T original, Transform parent, bool stays, Action<GameObject> place) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject copy = Cloner.Copy(source, parent, stays, place);
            if (original is GameObject) return copy as T;
            return copy.m_components[source.m_components.IndexOf(original as Component)] as T;
        }

        /// <summary>
        /// This stub ignores sortMode and returns objects in the order they were created, each
        /// followed by its components in the order they were attached; Unity sorts by instance ID
        /// when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.m_components)
                    if (c is T t && !c.m_destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        private bool m_activeSelf = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(t);
            foreach (Type c in components)
                if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform { get { return m_transform; } }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                Transform p = m_transform.m_parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene(!m_destroyed); } }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            if (c is Transform t) m_transform = t;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is UI.Graphic || c is Canvas) m_transform.MakeRect();
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default(T);
        }
        public T[] GetComponents<T>() { return m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
            foreach (Transform child in go.m_transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
        /// <summary>
        /// This stub walks up through inactive objects too, unlike Unity, whose overload without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T hit = t.gameObject.GetComponent<T>();
                if (hit != null) return hit;
            }
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<Collider>();
            return go;
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Engine.Deactivate(this);
            m_destroyed = true;
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.Kill();
            foreach (Component c in m_components.ToArray()) c.Kill();
            m_transform.m_parent?.m_children.Remove(m_transform);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject != null ? m_gameObject.transform : null; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        internal virtual void Kill()
        {
            if (m_destroyed) return;
            // Destroying a Transform destroys its whole GameObject in this stub, unlike Unity,
            // which refuses and logs an error.
            if (this is Transform)
            {
                m_gameObject.Kill();
                return;
            }
            if (m_gameObject.activeInHierarchy) Engine.Disable(this, true);
            if (Engine.IsAwake(this)) Engine.Call(this, "OnDestroy");
            m_gameObject.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.activeInHierarchy) return;
                if (value) Engine.Enable(this);
                else Engine.Disable(this, false);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator m_routine;
        internal readonly MonoBehaviour m_owner;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        /// Runs to the first yield now, then one step a frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub starts the routine even when the GameObject is inactive, unlike Unity,
            // which logs an error and starts nothing in that case.
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Engine.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_coroutines) co.m_done = true;
            m_coroutines.Clear();
        }
    }

    /// The player loop: one call of Frame runs one frame of every live behaviour.
    public static class Engine
    {
        internal static readonly List<KeyValuePair<Object, float>> s_doomed = new List<KeyValuePair<Object, float>>();
        private static readonly HashSet<Component> s_awake = new HashSet<Component>();
        private static readonly HashSet<Component> s_started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// Advances Time by deltaTime, then runs Update, the coroutines, LateUpdate and the pending Destroys.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour b in live)
            {
                if (!Running(b)) continue;
                if (s_started.Add(b)) Call(b, "Start");
                if (Running(b)) Call(b, "Update");
            }
            foreach (MonoBehaviour b in live)
                foreach (Coroutine co in b.m_coroutines.ToArray())
                    if (Running(b)) Step(co);
            foreach (MonoBehaviour b in live)
                if (Running(b) && s_started.Contains(b)) Call(b, "LateUpdate");
            for (int i = 0; i < s_doomed.Count; i++)
            {
                if (s_doomed[i].Value > Time.time + 1e-4f) continue;
                Object.DestroyImmediate(s_doomed[i].Key);
                s_doomed.RemoveAt(i--);
            }
        }

        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_all.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components)
                        if (c is MonoBehaviour m) list.Add(m);
            return list;
        }

        private static bool Running(MonoBehaviour b)
        {
            return !b.m_destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy && s_awake.Contains(b);
        }

        internal static void Step(Coroutine co)
        {
            if (co.m_done) return;
            bool more;
            try
            {
                more = co.m_routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.WriteLine("Coroutine failed: " + e);
                more = false;
            }
            if (!more)
            {
                co.m_done = true;
                co.m_owner.m_coroutines.Remove(co);
            }
        }

        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            MethodInfo m;
            if (!s_methods.TryGetValue((type, method), out m))
            {
                for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(type.Name + "." + method + " failed: " + e.InnerException);
            }
        }

        /// Awake once, then OnEnable, for a component on an active object.
        internal static void Wake(Component c)
        {
            if (c.m_destroyed || !s_awake.Add(c)) return;
            Call(c, "Awake");
            Enable(c);
        }

        internal static void Enable(Component c)
        {
            if (c.m_destroyed || !(c is MonoBehaviour b) || !b.enabled) return;
            Call(c, "OnEnable");
        }

        internal static bool IsAwake(Component c) { return s_awake.Contains(c); }

        internal static void Disable(Component c, bool stopCoroutines)
        {
            if (c is MonoBehaviour b)
            {
                if (stopCoroutines) b.StopAllCoroutines();
                if (b.enabled && s_awake.Contains(b)) Call(c, "OnDisable");
            }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToArray())
            {
                if (s_awake.Contains(c)) Enable(c);
                else Wake(c);
            }
            foreach (Transform child in go.transform.m_children.ToArray()) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
            foreach (Component c in go.m_components.ToArray()) Disable(c, true);
        }
    }

    /// Instantiate: copies a hierarchy and its components the way Unity serialises them.
    internal static class Cloner
    {
        internal static GameObject Copy(GameObject source, Transform parent, bool worldPositionStays, Action<GameObject> place)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Shell(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> kv in map.ToArray())
                if (kv.Key is Component src) Fill(src, (Component)kv.Value, map);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            place?.Invoke(root);
            if (root.activeInHierarchy) Engine.Activate(root);
            return root;
        }

        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            if (source.transform is RectTransform) go.transform.MakeRect();
            map[source.transform] = go.transform;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject kid = Shell(child.gameObject, map);
                kid.transform.m_parent = go.transform;
                go.transform.m_children.Add(kid.transform);
            }
            return go;
        }

        private static void Fill(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !engine) continue;
                    // Private fields of non-engine types are never copied here, even with
                    // SerializeField, and public ones are copied even with NonSerialized; Unity
                    // honours both attributes.
                    if (!engine && !f.IsPublic) continue;
                    if (typeof(Transform).IsAssignableFrom(t) && (f.Name == "m_parent" || f.Name == "m_children")) continue;
                    if (f.Name == "m_coroutines") continue;
                    object value;
                    if (CopyValue(f.GetValue(src), f.FieldType, map, engine, out value)) f.SetValue(dst, value);
                }
            }
        }

        /// Unity copies plain values, remaps references inside the copied hierarchy and deep-copies serializable classes.
        private static bool CopyValue(object value, Type type, Dictionary<Object, Object> map, bool engine, out object result)
        {
            result = value;
            if (value == null) return engine || typeof(Object).IsAssignableFrom(type) || Serializable(type);
            if (value is Object o)
            {
                Object mapped;
                if (map.TryGetValue(o, out mapped)) result = mapped;
                return true;
            }
            Type vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum || value is string) return true;
            if (vt.IsArray)
            {
                var src = (Array)value;
                var arr = Array.CreateInstance(vt.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++)
                {
                    object v;
                    if (!CopyValue(src.GetValue(i), vt.GetElementType(), map, engine, out v)) return engine;
                    arr.SetValue(v, i);
                }
                result = arr;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object item in (IList)value)
                {
                    object v;
                    if (!CopyValue(item, vt.GetGenericArguments()[0], map, engine, out v)) return engine;
                    list.Add(v);
                }
                result = list;
                return true;
            }
            if (vt.IsValueType && vt.Namespace != null && vt.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)) return true;
            if (Serializable(vt))
            {
                object copy = vt.IsValueType ? value : Activator.CreateInstance(vt, true);
                foreach (FieldInfo f in vt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Only public fields of serializable classes are copied here; Unity also
                    // copies private fields marked SerializeField and skips fields marked
                    // NonSerialized.
                    if (!f.IsPublic) continue;
                    object v;
                    if (CopyValue(f.GetValue(value), f.FieldType, map, false, out v)) f.SetValue(copy, v);
                }
                result = copy;
                return true;
            }
            return engine;
        }

        private static bool Serializable(Type t)
        {
            return Attribute.IsDefined(t, typeof(SerializableAttribute)) && !typeof(Delegate).IsAssignableFrom(t)
                && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool m_valid;
        internal Scene(bool valid) { m_valid = valid; }
        public bool IsValid() { return m_valid; }
    }
}
