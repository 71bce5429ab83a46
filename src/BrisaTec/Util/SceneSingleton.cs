using UnityEngine;

namespace BrisaTec.Util
{
    /// <summary>
    /// The object registers itself in Awake and unregisters in OnDestroy. Instance also finds an
    /// object of the type that has not registered yet; it never creates one.
    /// </summary>
    public class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (isAlive(instance))
                {
                    return instance;
                }
                T found = FindObjectOfType<T>();
                instance = isAlive(found) ? found : null;
                return instance;
            }
        }

        /// <summary>True while a registered instance is alive.</summary>
        public static bool IsInstantiated
        {
            get { return isAlive(instance); }
        }

        /// <summary>True when an instance is alive in the loaded scenes, registered or not.</summary>
        public static bool ExistsInScene
        {
            get { return isAlive(Instance); }
        }

        /// <summary>Makes the given object the instance, e.g. right after instantiating it.</summary>
        public static void SetInstance(T value)
        {
            instance = isAlive(value) ? value : null;
        }

        public virtual void Awake()
        {
            if (isAlive(instance) && !ReferenceEquals(instance, this))
            {
                XDebug.LogWarning("{0}: '{1}' replaces the instance on '{2}'", typeof(T).Name, gameObject.name, instance.gameObject.name);
            }
            instance = (T)this;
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
            Object o = obj;
            return o != null;
        }
    }
}
