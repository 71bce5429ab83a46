// Stand-in for Unity's script message dispatch (engine internals): finds Awake/OnEnable/Start/... by reflection and runs activation and destruction.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private const BindingFlags DeclaredInstance = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Type[] NoArgs = new Type[0];
        private static readonly Type[] BoolArg = new Type[] { typeof(bool) };

        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();
        private static readonly ConcurrentDictionary<(Type, string, bool), MethodInfo> s_ByName = new ConcurrentDictionary<(Type, string, bool), MethodInfo>();

        private static bool IsEngineBase(Type t)
        {
            return t == null || t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object)
                || t == typeof(ScriptableObject) || t == typeof(object);
        }

        // The most derived declaration of a message method (any accessibility); invoked with virtual dispatch.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            return s_Messages.GetOrAdd((type, name), key =>
            {
                Type[] args = key.Item2 == "OnApplicationPause" || key.Item2 == "OnApplicationFocus" ? BoolArg : NoArgs;
                for (Type t = key.Item1; !IsEngineBase(t); t = t.BaseType)
                {
                    MethodInfo m;
                    try
                    {
                        m = t.GetMethod(key.Item2, DeclaredInstance, null, args, null);
                    }
                    catch (AmbiguousMatchException)
                    {
                        m = null;
                    }
                    if (m != null && !m.IsGenericMethodDefinition && !m.IsAbstract)
                        return m;
                }
                return null;
            });
        }

        // A method by name for Invoke/StartCoroutine(string): no parameter, or one parameter when withArg.
        internal static MethodInfo FindMethodByName(Type type, string name, bool withArg)
        {
            return s_ByName.GetOrAdd((type, name, withArg), key =>
            {
                for (Type t = key.Item1; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(DeclaredInstance))
                    {
                        if (m.Name != key.Item2 || m.IsGenericMethodDefinition || m.IsAbstract)
                            continue;
                        int n = m.GetParameters().Length;
                        if (n == 0 || (key.Item3 && n == 1))
                            return m;
                    }
                }
                return null;
            });
        }

        internal static bool HasMessage(Object target, string name)
        {
            return FindMessage(target.GetType(), name) != null;
        }

        internal static object Call(Object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
            return null;
        }

        internal static object Send(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            return m == null ? null : Call(target, m, null);
        }

        internal static void Send(Object target, string message, bool arg)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m != null)
                Call(target, m, new object[] { arg });
        }

        // Start may be a coroutine.
        internal static void CallStart(MonoBehaviour mb)
        {
            MethodInfo m = FindMessage(mb.GetType(), "Start");
            if (m == null)
                return;
            object result = Call(mb, m, null);
            IEnumerator routine = result as IEnumerator;
            if (routine != null && !mb.m_Destroyed && mb.gameObject.IsLive)
                CoroutineScheduler.Start(mb, routine, null);
        }

        // Sends a message to every awake, enabled MonoBehaviour of a GameObject.
        internal static void SendToGameObject(GameObject go, string message)
        {
            if (go == null || go.m_Destroyed)
                return;
            foreach (Component c in go.ComponentList.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && !mb.m_Destroyed && mb.m_Awoken && mb.m_EnabledState)
                    Send(mb, message);
            }
        }

        // Brings every MonoBehaviour of the subtree in line with its active/enabled state: Awake, OnEnable, OnDisable.
        internal static void UpdateActivation(GameObject go)
        {
            if (go.m_Destroyed)
                return;
            foreach (Component c in go.ComponentList.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && !mb.m_Destroyed)
                    UpdateMono(mb);
            }
            Transform tr = go.transform;
            foreach (Transform child in tr.ChildrenSnapshot())
                if (child.parent == tr && !child.gameObject.m_Destroyed)
                    UpdateActivation(child.gameObject);
        }

        internal static void UpdateBehaviour(Behaviour b)
        {
            MonoBehaviour mb = b as MonoBehaviour;
            if (mb != null)
                UpdateMono(mb);
        }

        internal static void OnComponentAdded(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
                UpdateMono(mb);
        }

        private static void UpdateMono(MonoBehaviour mb)
        {
            GameObject go = mb.gameObject;
            if (mb.m_Destroyed || go == null || SceneManagement.SceneManager.IsBuilding(go))
                return;
            bool goActive = !go.m_DestroyPending && go.IsLive;
            if (goActive && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                EngineLoop.Register(mb);
                Send(mb, "Awake");
                if (mb.m_Destroyed)
                    return;
                goActive = !go.m_DestroyPending && go.IsLive;
            }
            bool want = goActive && mb.m_Enabled && mb.m_Awoken && !mb.m_DestroyPending;
            if (want && !mb.m_EnabledState)
            {
                mb.m_EnabledState = true;
                Send(mb, "OnEnable");
            }
            else if (!want && mb.m_EnabledState)
            {
                mb.m_EnabledState = false;
                Send(mb, "OnDisable");
            }
            if (!goActive)
                CoroutineScheduler.StopAll(mb);
        }

        // ---- Destruction ----

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
                return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                DestroyGameObject(go);
                return;
            }
            Component c = obj as Component;
            if (c != null)
            {
                DestroyComponent(c);
                return;
            }
            ScriptableObject so = obj as ScriptableObject;
            if (so != null)
            {
                so.m_DestroyPending = true;
                if (so.m_EnabledState)
                {
                    so.m_EnabledState = false;
                    Send(so, "OnDisable");
                }
                Send(so, "OnDestroy");
                ScriptableObject.Unregister(so);
            }
            obj.m_Destroyed = true;
        }

        private static void CollectSubtree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.transform.ChildrenSnapshot())
                CollectSubtree(child.gameObject, list);
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = new List<GameObject>();
            CollectSubtree(root, all);
            foreach (GameObject g in all)
                g.m_DestroyPending = true;
            foreach (GameObject g in all)
            {
                foreach (Component c in g.ComponentList.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb == null || mb.m_Destroyed)
                        continue;
                    if (mb.m_EnabledState)
                    {
                        mb.m_EnabledState = false;
                        Send(mb, "OnDisable");
                    }
                    CoroutineScheduler.StopAll(mb);
                    mb.m_Invokes.Clear();
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.ComponentList.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.m_Destroyed && mb.m_Awoken)
                        Send(mb, "OnDestroy");
                }
            }
            Transform parent = root.transform.parent;
            if (parent != null)
                root.transform.DetachFromParent();
            SceneManagement.SceneManager.UnregisterRoot(root);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.ComponentList.ToArray())
                {
                    c.m_Destroyed = true;
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null)
                    {
                        CoroutineScheduler.StopAll(mb);
                        mb.m_Invokes.Clear();
                    }
                }
                g.m_Destroyed = true;
            }
            if (parent != null && !parent.m_Destroyed)
                SendToGameObject(parent.gameObject, "OnTransformChildrenChanged");
        }

        /// <summary>
        /// A Transform is detached and marked destroyed here like any other component, with no
        /// check, unlike Unity, which refuses to destroy a Transform component and logs an error
        /// instead.
        /// </summary>
        private static void DestroyComponent(Component c)
        {
            GameObject go = c.gameObject;
            MonoBehaviour mb = c as MonoBehaviour;
            c.m_DestroyPending = true;
            if (mb != null)
            {
                if (mb.m_EnabledState)
                {
                    mb.m_EnabledState = false;
                    Send(mb, "OnDisable");
                }
                CoroutineScheduler.StopAll(mb);
                mb.m_Invokes.Clear();
                if (mb.m_Awoken)
                    Send(mb, "OnDestroy");
                CoroutineScheduler.StopAll(mb);
            }
            if (go != null)
                go.DetachComponent(c);
            c.m_Destroyed = true;
        }
    }
}
