// Stand-in for UnityEngine.GameObject (Unity engine API): components, hierarchy active state, layer/tag, component queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();
        private Transform m_Transform;
        internal bool m_ActiveSelf = true;
        private int m_Layer;
        private string m_Tag = "Untagged";
        internal int m_SceneHandle;
        internal bool m_IsPrefab;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            bool rect = false;
            if (components != null)
                foreach (Type t in components)
                    if (t == typeof(RectTransform)) rect = true;
            Init(name, rect ? typeof(RectTransform) : typeof(Transform));
            SceneManagement.SceneManager.RegisterNewRoot(this);
            Lifecycle.UpdateActivation(this);
            if (components != null)
                foreach (Type t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t))
                        AddComponent(t);
        }

        // Used by Instantiate: builds the object with its transform, without scene registration or lifecycle calls.
        internal GameObject(string name, Type transformType, bool unused)
        {
            Init(name, transformType);
        }

        private void Init(string name, Type transformType)
        {
            this.name = name;
            Transform tr = (Transform)Activator.CreateInstance(transformType, true);
            tr.m_GameObject = this;
            m_Transform = tr;
            m_Components.Add(tr);
        }

        internal List<Component> ComponentList { get { return m_Components; } }

        // Part of a prefab made with EngineLoop.CreatePrefab: outside every scene, its scripts never run.
        internal bool IsPrefabAsset { get { return m_Transform.root.gameObject.m_IsPrefab; } }

        // Active and in a scene, so its scripts run.
        internal bool IsLive { get { return activeInHierarchy && !IsPrefabAsset; } }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }

        public SceneManagement.Scene scene { get { return SceneManagement.SceneManager.SceneFromHandle(m_SceneHandle); } }

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf)
                    return false;
                Transform p = m_Transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
                return;
            m_ActiveSelf = value;
            Lifecycle.UpdateActivation(this);
        }

        public int layer
        {
            get { return m_Layer; }
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_Layer = value;
            }
        }

        public string tag
        {
            get { return m_Tag; }
            // Any non-empty string is accepted here, and null or empty becomes "Untagged". Unity
            // rejects a tag that is not defined in the project's tag list, and CompareTag there
            // also reports such a tag, which this stub never does.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag) { return m_Tag == tag; }

        // ---- AddComponent ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + (componentType == null ? "null" : componentType.FullName));
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                    return ReplaceTransform(typeof(RectTransform));
                if (componentType.IsInstanceOfType(m_Transform))
                    return m_Transform;
                Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            AddRequiredComponents(componentType);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            Lifecycle.OnComponentAdded(c);
            return c;
        }

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        internal void DetachComponent(Component c)
        {
            m_Components.Remove(c);
        }

        internal Transform ReplaceTransform(Type transformType)
        {
            Transform old = m_Transform;
            Transform tr = (Transform)Activator.CreateInstance(transformType, true);
            tr.m_GameObject = this;
            tr.TakeOver(old);
            m_Transform = tr;
            m_Components[0] = tr;
            old.m_Destroyed = true;
            return tr;
        }

        private void AddRequiredComponents(Type componentType)
        {
            foreach (object attr in componentType.GetCustomAttributes(true))
            {
                Type at = attr.GetType();
                if (at.Name != "RequireComponent")
                    continue;
                List<Type> required = new List<Type>();
                foreach (var f in at.GetFields())
                    if (f.FieldType == typeof(Type) && f.GetValue(attr) is Type ft)
                        required.Add(ft);
                foreach (var p in at.GetProperties())
                    if (p.PropertyType == typeof(Type) && p.GetIndexParameters().Length == 0 && p.GetValue(attr) is Type pt && !required.Contains(pt))
                        required.Add(pt);
                foreach (Type r in required)
                    if (r != componentType && GetComponent(r) == null)
                        AddComponent(r);
            }
        }

        // ---- GetComponent ----

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T)
                    return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type))
                    return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T)
                    results.Add((T)(object)c);
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            GetComponents(type, list);
            return list.ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    results.Add(c);
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Component c = FindInChildren(this, typeof(T), includeInactive);
            return c == null ? default(T) : (T)(object)c;
        }

        public Component GetComponentInChildren(Type type) { return FindInChildren(this, type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return FindInChildren(this, type, includeInactive); }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            List<Component> found = new List<Component>();
            CollectInChildren(this, typeof(T), includeInactive, found);
            foreach (Component c in found)
                results.Add((T)(object)c);
        }

        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(this, type, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(typeof(T), includeInactive);
            return c == null ? default(T) : (T)(object)c;
        }

        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                Component c = go.GetComponent(type);
                if (c != null)
                    return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                foreach (Component c in go.m_Components)
                    if (!c.m_Destroyed && c is T)
                        list.Add((T)(object)c);
            }
            return list.ToArray();
        }

        private static Component FindInChildren(GameObject go, Type type, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return null;
            Component c = go.GetComponent(type);
            if (c != null)
                return c;
            Transform tr = go.m_Transform;
            for (int i = 0; i < tr.childCount; i++)
            {
                c = FindInChildren(tr.GetChild(i).gameObject, type, includeInactive);
                if (c != null)
                    return c;
            }
            return null;
        }

        private static void CollectInChildren(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            foreach (Component c in go.m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    found.Add(c);
            Transform tr = go.m_Transform;
            for (int i = 0; i < tr.childCount; i++)
                CollectInChildren(tr.GetChild(i).gameObject, type, includeInactive, found);
        }

        // ---- Find / primitives ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            bool rooted = name.StartsWith("/");
            string path = rooted ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? null : path.Substring(slash + 1);
            foreach (GameObject go in SceneManagement.SceneManager.AllLiveGameObjects())
            {
                if (!go.activeInHierarchy || go.name != first)
                    continue;
                if (rooted && go.m_Transform.parent != null)
                    continue;
                if (rest == null)
                    return go;
                Transform t = go.m_Transform.Find(rest);
                if (t != null && t.gameObject.activeInHierarchy)
                    return t.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            string kind = type.ToString();
            GameObject go = new GameObject(kind);
            AddByName(go, "UnityEngine.MeshFilter");
            AddByName(go, "UnityEngine.MeshRenderer");
            switch (kind)
            {
                case "Sphere": AddByName(go, "UnityEngine.SphereCollider"); break;
                case "Capsule": AddByName(go, "UnityEngine.CapsuleCollider"); break;
                case "Cylinder": AddByName(go, "UnityEngine.CapsuleCollider"); break;
                case "Plane":
                case "Quad": AddByName(go, "UnityEngine.MeshCollider"); break;
                default: AddByName(go, "UnityEngine.BoxCollider"); break;
            }
            return go;
        }

        /// <summary>
        /// This stub resolves the type by name in the stub assembly and silently skips it when the
        /// type is missing or abstract. A primitive can then lack its filter, renderer or collider,
        /// whereas Unity always adds them.
        /// </summary>
        private static void AddByName(GameObject go, string typeName)
        {
            Type t = typeof(GameObject).Assembly.GetType(typeName);
            if (t != null && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract)
                go.AddComponent(t);
        }
    }
}
