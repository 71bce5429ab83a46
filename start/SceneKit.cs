// The start's scene kit: creates scene objects and fills their serialized references as a saved Unity scene would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    /// <summary>
    /// Scenes are not written, so a builder makes the scene's root objects and the kit fills the
    /// inspector fields of the game's components: a reference to a component becomes a child
    /// object holding it (a field named "...Prefab" or a prefab table gets a dormant prefab), a
    /// reference to a singleton points at the one in the scene, art gets a blank placeholder,
    /// and strings, arrays and lists are never null (as Unity deserializes them).
    /// </summary>
    public static class SceneKit
    {
        private const int MaxDepth = 5;
        private const int MaxObjectsPerScene = 6000;

        private static readonly Assembly gameAssembly = typeof(ClientController).Assembly;
        private static readonly Dictionary<Type, GameObject> prefabsByType = new Dictionary<Type, GameObject>();
        private static readonly Dictionary<Type, Type> concreteTypes = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, Component> sceneShared = new Dictionary<Type, Component>();
        private static readonly List<KeyValuePair<Type, Action<Component>>> shapes = new List<KeyValuePair<Type, Action<Component>>>();
        private static readonly Dictionary<Type, Action<GameObject>> templateShapes = new Dictionary<Type, Action<GameObject>>();
        private static readonly Dictionary<Type, GameObject> templatesByProxy = new Dictionary<Type, GameObject>();
        private static int objectsThisScene;
        private static bool fillingPrefab;

        /// <summary>
        /// What a saved scene gives a component beyond its fields (children found by name, sibling
        /// components): run on each T (or subclass) the kit adds, after its fields are filled.
        /// </summary>
        public static void Shape<T>(Action<T> shape) where T : Component
        {
            shapes.RemoveAll(s => s.Key == typeof(T));
            shapes.Add(new KeyValuePair<Type, Action<Component>>(typeof(T), c => shape((T)c)));
        }

        /// <summary>
        /// The template a proxy of type TProxy instantiates: its own dormant prefab holding the
        /// proxied component, then given the children and components its code finds.
        /// </summary>
        public static void TemplateShape<TProxy>(Action<GameObject> shape) where TProxy : Component
        {
            templateShapes[typeof(TProxy)] = shape;
        }

        /// <summary>Called at the start of each builder: singletons of the last scene are not shared.</summary>
        public static void BeginScene()
        {
            sceneShared.Clear();
            objectsThisScene = 0;
        }

        /// <summary>A root object of the scene being built, holding the given component filled.</summary>
        public static T Root<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            return Add<T>(go);
        }

        /// <summary>Adds (or takes) the component and fills its fields.</summary>
        public static T Add<T>(GameObject go) where T : Component
        {
            return (T)Add(go, typeof(T), 0);
        }

        public static Component Add(GameObject go, Type type)
        {
            return Add(go, type, 0);
        }

        public static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            objectsThisScene++;
            return go;
        }

        /// <summary>The camera the code finds through Camera.main, whose raycaster finds the colliders it draws under the pointer.</summary>
        public static Camera MainCamera()
        {
            GameObject go = new GameObject("Main Camera");
            go.tag = "MainCamera";
            Camera camera = go.AddComponent<Camera>();
            go.AddComponent<PhysicsRaycaster>();
            return camera;
        }

        /// <summary>The event system every UI scene holds.</summary>
        public static EventSystem EventSystem()
        {
            GameObject go = new GameObject("EventSystem");
            return go.AddComponent<EventSystem>();
        }

        /// <summary>A UI root: a canvas the scene's panels sit under.</summary>
        public static GameObject Canvas(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.AddComponent<Canvas>();
            go.AddComponent<CanvasGroup>();
            return go;
        }

        /// <summary>A dormant prefab holding the component (one per type), filled; Instantiate makes live copies.</summary>
        public static GameObject Prefab(Type componentType, int depth)
        {
            GameObject prefab;
            if (prefabsByType.TryGetValue(componentType, out prefab) && prefab != null)
                return prefab;
            prefab = EngineLoop.CreatePrefab(componentType.Name, typeof(RectTransform));
            prefabsByType[componentType] = prefab;
            bool outer = fillingPrefab;
            fillingPrefab = true;
            try
            {
                Add(prefab, componentType, depth);
            }
            finally
            {
                fillingPrefab = outer;
            }
            return prefab;
        }

        private static Component Add(GameObject go, Type type, int depth)
        {
            Component c = go.GetComponent(type);
            if (c == null)
            {
                if (typeof(Graphic).IsAssignableFrom(type) && go.GetComponent<Graphic>() != null)
                    go = Child(go, type.Name);
                c = go.AddComponent(type);
            }
            if (c == null)
                return null;
            if (!fillingPrefab && IsSingleton(type) && !sceneShared.ContainsKey(type))
                sceneShared[type] = c;
            Fill(c, go, depth);
            foreach (KeyValuePair<Type, Action<Component>> shape in shapes)
                if (shape.Key.IsInstanceOfType(c))
                    shape.Value(c);
            return c;
        }

        /// <summary>The dormant template of a proxy type with a registered template shape.</summary>
        private static GameObject Template(Type proxyType, Type proxied, int depth)
        {
            GameObject template;
            if (templatesByProxy.TryGetValue(proxyType, out template) && template != null)
                return template;
            template = EngineLoop.CreatePrefab(proxyType.Name + "Template", typeof(RectTransform));
            templatesByProxy[proxyType] = template;
            bool outer = fillingPrefab;
            fillingPrefab = true;
            try
            {
                Add(template, proxied, depth);
                templateShapes[proxyType](template);
            }
            finally
            {
                fillingPrefab = outer;
            }
            return template;
        }

        /// <summary>Fills the serialized fields the game's own classes declare on target.</summary>
        public static void Fill(object target, GameObject owner, int depth)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.Assembly != gameAssembly)
                    continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f))
                        continue;
                    try
                    {
                        FillField(target, f, owner, depth);
                    }
                    catch (Exception e)
                    {
                        XDebug.LogWarning("Start: could not fill {0}.{1}: {2}", t.Name, f.Name, e.Message);
                    }
                }
            }
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))
                return false;
            if (f.Name.Contains("<"))
                return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        private static void FillField(object target, FieldInfo f, GameObject owner, int depth)
        {
            Type ft = f.FieldType;
            object value = f.GetValue(target);

            if (ft == typeof(string))
            {
                if (value == null)
                    f.SetValue(target, "");
                return;
            }
            if (ft.IsArray)
            {
                if (value == null && ft.GetArrayRank() == 1)
                    f.SetValue(target, Array.CreateInstance(ft.GetElementType(), 0));
                return;
            }
            if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (value == null)
                    f.SetValue(target, Activator.CreateInstance(ft));
                return;
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(ft))
            {
                if (!IsNull(value))
                    return;
                UnityEngine.Object made = MakeReference(target, f, owner, depth);
                if (made != null)
                    f.SetValue(target, made);
                return;
            }
            if (ft.IsClass && !ft.IsAbstract && ft.IsDefined(typeof(SerializableAttribute), false)
                && ft.Assembly == gameAssembly && depth < MaxDepth)
            {
                if (value == null)
                {
                    if (ft.GetConstructor(Type.EmptyTypes) == null)
                        return;
                    value = Activator.CreateInstance(ft);
                    f.SetValue(target, value);
                }
                // A panel's parts sit in its canvas group's object, made first, and hide with it, as a prefab holds them.
                FieldInfo group = ft.GetFields(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(g => g.FieldType == typeof(CanvasGroup));
                if (group != null)
                    FillField(value, group, owner, depth + 1);
                CanvasGroup panel = group == null ? null : (CanvasGroup)group.GetValue(value);
                Fill(value, panel != null ? panel.gameObject : owner, depth + 1);
            }
        }

        private static bool IsNull(object value)
        {
            UnityEngine.Object o = value as UnityEngine.Object;
            return value == null || o == null;
        }

        private static UnityEngine.Object MakeReference(object target, FieldInfo f, GameObject owner, int depth)
        {
            Type ft = f.FieldType;

            // Art and sound: blank placeholders.
            if (ft == typeof(Texture2D) || ft == typeof(Texture))
                return new Texture2D(4, 4);
            if (ft == typeof(Sprite))
            {
                Texture2D tex = new Texture2D(4, 4);
                return Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            }
            if (ft == typeof(Material))
                return new Material(Shader.Find("Standard"));
            if (typeof(ScriptableObject).IsAssignableFrom(ft))
            {
                Type concreteAsset = Concrete(ft);
                return concreteAsset == null ? null : ScriptableObject.CreateInstance(concreteAsset);
            }

            if (depth >= MaxDepth || objectsThisScene >= MaxObjectsPerScene || owner == null)
                return null;

            bool prefab = IsPrefabField(target, f);

            if (ft == typeof(GameObject))
            {
                if (prefab)
                {
                    Type proxied = ProxiedType(target);
                    if (proxied != null && templateShapes.ContainsKey(target.GetType()))
                        return Template(target.GetType(), proxied, depth + 1);
                    if (proxied != null)
                        return Prefab(proxied, depth + 1);
                    return EngineLoop.CreatePrefab(f.Name, typeof(RectTransform));
                }
                return Child(owner, f.Name);
            }
            if (typeof(Transform).IsAssignableFrom(ft))
                return Child(owner, f.Name).transform;
            if (!typeof(Component).IsAssignableFrom(ft))
                return null;

            Type concrete = Concrete(ft);
            if (concrete == null)
                return null;

            // A prefab cannot reference objects of a scene.
            if (fillingPrefab && IsSingleton(concrete))
                return null;
            Component shared;
            if (sceneShared.TryGetValue(concrete, out shared) && shared != null)
                return shared;
            if (IsSingleton(concrete))
            {
                UnityEngine.Object existing = UnityEngine.Object.FindObjectOfType(concrete);
                if (existing != null)
                    return existing;
            }

            if (prefab)
                return Prefab(concrete, depth + 1).GetComponent(concrete);

            GameObject child = Child(owner, f.Name);
            return Add(child, concrete, depth + 1);
        }

        /// <summary>A field naming a prefab, any field of a prefab table, or a proxy's template.</summary>
        private static bool IsPrefabField(object target, FieldInfo f)
        {
            if (f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (f.DeclaringType.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>For a ProxyPrefabBase&lt;T&gt; (ProxyButton, ProxyToggle ...), the T its template holds.</summary>
        private static Type ProxiedType(object target)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ProxyPrefabBase<>))
                    return t.GetGenericArguments()[0];
            return null;
        }

        private static bool IsSingleton(Type t)
        {
            for (Type b = t; b != null; b = b.BaseType)
            {
                if (b.IsGenericType)
                {
                    Type g = b.GetGenericTypeDefinition();
                    if (g == typeof(SceneSingleton<>) || g == typeof(GlobalSingleton<>))
                        return true;
                }
            }
            return false;
        }

        /// <summary>The type to create for a field: itself, or for an abstract one a concrete subclass.</summary>
        private static Type Concrete(Type t)
        {
            if (!t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters)
                return t;
            Type found;
            if (concreteTypes.TryGetValue(t, out found))
                return found;
            if (t == typeof(Graphic) || t == typeof(MaskableGraphic))
                found = typeof(Image);
            else if (t == typeof(Selectable))
                found = typeof(Button);
            else
            {
                IEnumerable<Type> candidates = new[] { gameAssembly, typeof(GameObject).Assembly }
                    .SelectMany(a => SafeTypes(a))
                    .Where(c => c.IsClass && !c.IsAbstract && !c.ContainsGenericParameters && t.IsAssignableFrom(c))
                    .OrderBy(c => c.FullName, StringComparer.Ordinal);
                found = candidates.FirstOrDefault();
            }
            concreteTypes[t] = found;
            return found;
        }

        private static Type[] SafeTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(x => x != null).ToArray();
            }
        }
    }
}
