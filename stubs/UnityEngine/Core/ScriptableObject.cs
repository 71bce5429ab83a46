// Stand-in for UnityEngine.ScriptableObject (Unity engine API): data objects created with CreateInstance; Awake/OnEnable/OnDisable/OnDestroy like Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        private static readonly List<ScriptableObject> s_Live = new List<ScriptableObject>();

        internal bool m_EnabledState;

        /// <summary>
        /// Constructing with new here only creates the object: it runs no Awake or OnEnable, does
        /// not join the live list and logs nothing, while Unity warns that CreateInstance should be
        /// used instead.
        /// </summary>
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + (type == null ? "null" : type.Name) + " couldn't be created because it is not a ScriptableObject type or is abstract.");
                return null;
            }
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.InitializeInstance();
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type t in SafeTypes(asm))
                    if ((t.Name == className || t.FullName == className) && typeof(ScriptableObject).IsAssignableFrom(t))
                        return CreateInstance(t);
            }
            Debug.LogError("Instance of " + className + " couldn't be created because there is no script with that name.");
            return null;
        }

        private static Type[] SafeTypes(System.Reflection.Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
        }

        internal void InitializeInstance()
        {
            lock (s_Live)
                s_Live.Add(this);
            Lifecycle.Send(this, "Awake");
            if (m_Destroyed)
                return;
            m_EnabledState = true;
            Lifecycle.Send(this, "OnEnable");
        }

        internal static void Unregister(ScriptableObject so)
        {
            lock (s_Live)
                s_Live.Remove(so);
        }

        internal static ScriptableObject[] LiveInstances()
        {
            lock (s_Live)
                return s_Live.ToArray();
        }

        internal static void DestroyAll()
        {
            foreach (ScriptableObject so in LiveInstances())
                Lifecycle.DestroyNow(so);
            lock (s_Live)
                s_Live.Clear();
        }
    }
}
