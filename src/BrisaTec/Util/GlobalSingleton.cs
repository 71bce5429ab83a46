using System;
using System.Reflection;
using UnityEngine;

namespace BrisaTec.Util
{
    /// <summary>
    /// Instance returns the registered object, else one found in the loaded scenes, else (when the
    /// type's CreationParams allow it) a new one made from DefaultPrefab or an empty GameObject.
    /// Subclasses describe their creation with a static GetCreationParams() of their own.
    /// </summary>
    public class GlobalSingleton<T> : MonoBehaviour where T : GlobalSingleton<T>
    {
        public class CreationParams
        {
            /// <summary>Whether Instance creates the object when none exists.</summary>
            public bool AutoInstantiate = true;

            /// <summary>Cloned to create the object; null means an empty GameObject with T added.</summary>
            public T DefaultPrefab;
        }

        private static T instance;
        private static bool autoInstantiateKnown;
        private static bool autoInstantiate;

        public static T Instance
        {
            get
            {
                T existing = findExisting();
                if (existing != null)
                {
                    return existing;
                }
                if (!autoInstantiateKnown)
                {
                    autoInstantiate = getCreationParams().AutoInstantiate;
                    autoInstantiateKnown = true;
                }
                return autoInstantiate ? create() : null;
            }
        }

        public static bool IsInstantiated
        {
            get { return isAlive(instance); }
        }

        public static T GetOrCreateInstance()
        {
            T existing = findExisting();
            return existing != null ? existing : create();
        }

        /// <summary>Defaults used by types that declare no GetCreationParams of their own.</summary>
        public static CreationParams GetCreationParams()
        {
            return new CreationParams();
        }

        /// <summary>
        /// Registers this object as the instance. Returns false for a second copy, whose
        /// GameObject is destroyed; overrides must then stop.
        /// </summary>
        public virtual bool Awake()
        {
            if (isAlive(instance) && !ReferenceEquals(instance, this))
            {
                XDebug.LogWarning("{0}: a second instance on '{1}' was destroyed", typeof(T).Name, gameObject.name);
                Destroy(gameObject);
                return false;
            }
            instance = (T)this;
            DontDestroyOnLoad(transform.root.gameObject);
            return true;
        }

        public virtual void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }

        private static bool isAlive(T obj)
        {
            UnityEngine.Object o = obj;
            return o != null;
        }

        private static T findExisting()
        {
            if (isAlive(instance))
            {
                return instance;
            }
            T found = FindObjectOfType<T>();
            if (isAlive(found))
            {
                instance = found;
                return found;
            }
            return null;
        }

        private static T create()
        {
            CreationParams p = getCreationParams();
            T created;
            if (p.DefaultPrefab != null)
            {
                created = Instantiate(p.DefaultPrefab);
                created.gameObject.name = typeof(T).Name;
            }
            else
            {
                GameObject go = new GameObject(typeof(T).Name);
                created = go.AddComponent<T>();
            }
            if (!ReferenceEquals(instance, created) && !isAlive(instance))
            {
                // The engine did not run Awake (e.g. the prefab was saved inactive): register now.
                created.Awake();
            }
            return isAlive(instance) ? instance : created;
        }

        private static CreationParams getCreationParams()
        {
            // GetCreationParams is static, so the most derived declaration is looked up by name.
            for (Type t = typeof(T); t != null && t != typeof(GlobalSingleton<T>); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod("GetCreationParams",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && typeof(CreationParams).IsAssignableFrom(m.ReturnType))
                {
                    CreationParams p = (CreationParams)m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return p ?? new CreationParams();
                }
            }
            return GetCreationParams();
        }
    }
}
