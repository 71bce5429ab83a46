// Stand-in for Unity's player loop (engine internals): the host calls RunFrame to advance one frame; also scene registration and reset for tests.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private struct PendingDestroy
        {
            public Object Target;
            public double Time;
        }

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<PendingDestroy> s_PendingDestroys = new List<PendingDestroy>();
        private static readonly Queue<Action> s_MainThreadQueue = new Queue<Action>();
        private static readonly Dictionary<string, Func<GameObject>> s_PrefabBuilders = new Dictionary<string, Func<GameObject>>(StringComparer.OrdinalIgnoreCase);
        private static int s_MainThreadId;
        private static bool s_Quit;

        internal static int s_FrameIndex;
        internal static bool s_InFrame;
        internal static bool s_PastEndOfFrame;

        // True once Application.Quit was called; the host should stop running frames.
        public static bool QuitRequested { get { return s_Quit; } }

        internal static bool IsMainThread
        {
            get { return s_MainThreadId == 0 || s_MainThreadId == Thread.CurrentThread.ManagedThreadId; }
        }

        internal static void PostToMainThread(Action action)
        {
            lock (s_MainThreadQueue)
                s_MainThreadQueue.Enqueue(action);
        }

        private static void RunMainThreadQueue()
        {
            while (true)
            {
                Action a;
                lock (s_MainThreadQueue)
                {
                    if (s_MainThreadQueue.Count == 0)
                        return;
                    a = s_MainThreadQueue.Dequeue();
                }
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Register(MonoBehaviour mb)
        {
            s_Behaviours.Add(mb);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_PendingDestroys.Add(new PendingDestroy { Target = obj, Time = Time.s_Time + Math.Max(0f, delay) });
        }

        internal static void RequestQuit(int exitCode)
        {
            s_Quit = true;
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Awoken)
                    Lifecycle.Send(mb, "OnApplicationQuit");
        }

        // Builder creates the scene's root objects when SceneManager loads the scene of that name.
        public static void RegisterScene(string name, Action<Scene> builder)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A scene needs a name.", "name");
            if (builder == null)
                throw new ArgumentNullException("builder");
            SceneManager.Register(name, builder);
        }

        // One frame of 1/60 s: scene loads, Start, FixedUpdate, Update, coroutines and invokes, LateUpdate, end-of-frame coroutines, destroys.
        public static void RunFrame()
        {
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            s_FrameIndex++;
            s_InFrame = true;
            s_PastEndOfFrame = false;
            try
            {
                Time.AdvanceFrame();
                RunMainThreadQueue();
                SceneManager.ProcessPending();

                RunStarts();
                MonoBehaviour[] snapshot = s_Behaviours.ToArray();
                Broadcast(snapshot, "FixedUpdate");
                Broadcast(snapshot, "Update");
                CoroutineScheduler.RunUpdatePhase();
                foreach (MonoBehaviour mb in snapshot)
                    if (!mb.m_Destroyed)
                        mb.RunDueInvokes();
                // Animators evaluate after Update and its coroutines, before LateUpdate.
                Animator.UpdateRunning(Time.deltaTime);
                Broadcast(snapshot, "LateUpdate");

                s_PastEndOfFrame = true;
                CoroutineScheduler.RunEndOfFramePhase();
                ProcessDestroys();
                RunMainThreadQueue();
                s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
            }
            finally
            {
                s_InFrame = false;
                Time.s_FrameCount++;
            }
        }

        // A prefab: a GameObject kept outside every scene whose scripts never run (no Awake, Update ...);
        // components and children added to it stay dormant, and Instantiate makes live copies of it.
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            GameObject go = new GameObject(name, rect ? typeof(RectTransform) : typeof(Transform), true);
            go.m_IsPrefab = true;
            if (components != null)
                foreach (Type t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t))
                        go.AddComponent(t);
            return go;
        }

        // A prefab saved in an asset bundle under that asset path (e.g. "assets/resourcebundles/x/y.prefab"): the builder makes it
        // (with CreatePrefab) when a bundle listing the path first loads it; unregistered prefabs load blank.
        public static void RegisterPrefab(string assetPath, Func<GameObject> builder)
        {
            if (string.IsNullOrEmpty(assetPath))
                throw new ArgumentException("A prefab needs an asset path.", "assetPath");
            if (builder == null)
                throw new ArgumentNullException("builder");
            lock (s_PrefabBuilders)
                s_PrefabBuilders[assetPath] = builder;
        }

        internal static GameObject BuildRegisteredPrefab(string assetPath)
        {
            Func<GameObject> builder;
            lock (s_PrefabBuilders)
                if (assetPath == null || !s_PrefabBuilders.TryGetValue(assetPath, out builder))
                    return null;
            return builder();
        }

        // An animator controller asset as the editor saves it: the named clips with their lengths in seconds.
        public static RuntimeAnimatorController CreateAnimatorController(string name, IDictionary<string, float> clipLengths)
        {
            var clips = new List<AnimationClip>();
            if (clipLengths != null)
                foreach (var pair in clipLengths)
                    clips.Add(new AnimationClip { name = pair.Key, length = pair.Value });
            return new RuntimeAnimatorController { name = name, animationClips = clips.ToArray() };
        }

        // Runs frames until the condition holds (checked before each frame) or maxFrames have run.
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition())
                    return true;
                RunFrame();
            }
            return condition();
        }

        // Destroys every object, unloads all scenes and sets the clock back to 0 (registered scenes stay).
        public static void Reset()
        {
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            SceneManager.ResetAll();
            ScriptableObject.DestroyAll();
            CoroutineScheduler.Clear();
            Animator.ResetRunning();
            s_Behaviours.Clear();
            s_PendingDestroys.Clear();
            lock (s_MainThreadQueue)
                s_MainThreadQueue.Clear();
            s_FrameIndex = 0;
            s_InFrame = false;
            s_PastEndOfFrame = false;
            s_Quit = false;
            Time.ResetClock();
            Application.ResetPaths();
            Resources.ResetRoot();
            PlayerPrefs.DropCache();
            AssetBundle.ResetLoaded();
        }

        // Start runs once for each enabled behaviour before its first Update; behaviours made during Start get theirs in the same frame.
        private static void RunStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                {
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_EnabledState)
                        continue;
                    mb.m_Started = true;
                    any = true;
                    Lifecycle.CallStart(mb);
                }
                if (!any)
                    return;
            }
        }

        private static void Broadcast(MonoBehaviour[] behaviours, string message)
        {
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.m_Destroyed || !mb.m_Started || !mb.m_EnabledState)
                    continue;
                System.Reflection.MethodInfo m = Lifecycle.FindMessage(mb.GetType(), message);
                if (m != null)
                    Lifecycle.Call(mb, m, null);
            }
        }

        private static void ProcessDestroys()
        {
            if (s_PendingDestroys.Count == 0)
                return;
            List<PendingDestroy> due = new List<PendingDestroy>();
            for (int i = s_PendingDestroys.Count - 1; i >= 0; i--)
            {
                if (Time.s_Time + 1e-6 >= s_PendingDestroys[i].Time)
                {
                    due.Add(s_PendingDestroys[i]);
                    s_PendingDestroys.RemoveAt(i);
                }
            }
            due.Reverse();
            foreach (PendingDestroy p in due)
            {
                if (p.Target.m_Destroyed)
                    continue;
                try { Lifecycle.DestroyNow(p.Target); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
