// Stand-in for UnityEngine.SceneManagement (Unity engine API): scenes are built by builders registered with EngineLoop.RegisterScene.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle { get { return m_Handle; } }

        private SceneManager.SceneData Data { get { return SceneManager.DataOf(m_Handle); } }

        public string name { get { SceneManager.SceneData d = Data; return d == null ? null : d.Name; } }
        public string path { get { SceneManager.SceneData d = Data; return d == null ? "" : d.Path; } }
        public int buildIndex { get { SceneManager.SceneData d = Data; return d == null ? -1 : d.BuildIndex; } }
        public bool isLoaded { get { SceneManager.SceneData d = Data; return d != null && d.IsLoaded; } }
        public bool isDirty { get { return false; } }
        public int rootCount { get { SceneManager.SceneData d = Data; return d == null ? 0 : d.Roots.Count; } }

        public bool IsValid()
        {
            SceneManager.SceneData d = Data;
            return d != null && !d.Unloaded;
        }

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            SceneManager.SceneData d = Data;
            if (d == null || !d.IsLoaded)
                throw new ArgumentException("The scene is not loaded.");
            rootGameObjects.AddRange(d.Roots);
        }

        public override int GetHashCode() { return m_Handle; }
        public override bool Equals(object other) { return other is Scene && Equals((Scene)other); }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public static bool operator ==(Scene lhs, Scene rhs) { return lhs.m_Handle == rhs.m_Handle; }
        public static bool operator !=(Scene lhs, Scene rhs) { return lhs.m_Handle != rhs.m_Handle; }
    }

    public class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public string Path;
            public int BuildIndex;
            public bool IsLoaded;
            public bool Unloaded;
            public readonly List<GameObject> Roots = new List<GameObject>();
        }

        private sealed class Registration
        {
            public string Name;
            public Action<Scene> Builder;
        }

        private sealed class SceneOperation : AsyncOperation
        {
            public int BuildIndex;
            public LoadSceneMode Mode;
            public int UnloadHandle;
            public bool Sync;
            public int FramesWaited;
        }

        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static readonly List<Registration> s_Registered = new List<Registration>();
        private static readonly List<SceneOperation> s_Pending = new List<SceneOperation>();
        private static SceneData s_DontDestroy;
        private static int s_NextHandle = 1;
        private static int s_ActiveHandle;
        private static int s_BuildingHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            // Starts with an empty "Untitled" scene and builds nothing until a LoadScene call; a
            // Unity player loads the scene at build index 0 on startup.
            CreateDefaultScene();
        }

        private static void CreateDefaultScene()
        {
            SceneData d = NewScene("Untitled", "", -1);
            d.IsLoaded = true;
            s_Loaded.Add(d);
            s_ActiveHandle = d.Handle;
        }

        private static SceneData NewScene(string name, string path, int buildIndex)
        {
            SceneData d = new SceneData { Handle = s_NextHandle++, Name = name, Path = path, BuildIndex = buildIndex };
            s_Scenes[d.Handle] = d;
            return d;
        }

        internal static SceneData DataOf(int handle)
        {
            SceneData d;
            return s_Scenes.TryGetValue(handle, out d) ? d : null;
        }

        internal static Scene SceneFromHandle(int handle) { return new Scene(handle); }

        // ---- public queries ----

        public static int sceneCount { get { return s_Loaded.Count; } }
        /// <summary>
        /// Counts the builders passed to Register, whose order of registration gives each scene its
        /// build index; Unity counts the scenes listed in the build settings.
        /// </summary>
        public static int sceneCountInBuildSettings { get { return s_Registered.Count; } }

        public static Scene GetActiveScene() { return new Scene(s_ActiveHandle); }

        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = DataOf(scene.handle);
            if (d == null || !d.IsLoaded || d == s_DontDestroy)
            {
                Debug.LogError("SceneManager.SetActiveScene failed; scene '" + scene.name + "' is not loaded and therefore cannot be set active");
                return false;
            }
            if (d.Handle == s_ActiveHandle)
                return true;
            Scene previous = GetActiveScene();
            s_ActiveHandle = d.Handle;
            RaiseActiveSceneChanged(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_Loaded.Count)
                throw new ArgumentException("Index out of range");
            return new Scene(s_Loaded[index].Handle);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in s_Loaded)
                if (d.Name == name || d.Path == name)
                    return new Scene(d.Handle);
            return new Scene(0);
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneData d in s_Loaded)
                if (d.BuildIndex == buildIndex)
                    return new Scene(d.Handle);
            return new Scene(0);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData d = DataOf(scene.handle);
            if (go == null || d == null || !d.IsLoaded || go.transform.parent != null)
                throw new ArgumentException("Moving a GameObject needs a root GameObject and a loaded scene.");
            UnregisterRoot(go);
            go.transform.SetSceneRecursive(d.Handle);
            d.Roots.Add(go);
            Lifecycle.UpdateActivation(go);
        }

        // ---- loading ----

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            int index = IndexOf(sceneName);
            if (index < 0)
            {
                LogNotInBuild(sceneName);
                return;
            }
            Enqueue(new SceneOperation { BuildIndex = index, Mode = mode, Sync = true });
        }

        public static void LoadScene(int sceneBuildIndex) { LoadScene(sceneBuildIndex, LoadSceneMode.Single); }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_Registered.Count)
            {
                LogNotInBuild("#" + sceneBuildIndex);
                return;
            }
            Enqueue(new SceneOperation { BuildIndex = sceneBuildIndex, Mode = mode, Sync = true });
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = IndexOf(sceneName);
            if (index < 0)
            {
                LogNotInBuild(sceneName);
                return null;
            }
            return Enqueue(new SceneOperation { BuildIndex = index, Mode = mode });
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single); }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_Registered.Count)
            {
                LogNotInBuild("#" + sceneBuildIndex);
                return null;
            }
            return Enqueue(new SceneOperation { BuildIndex = sceneBuildIndex, Mode = mode });
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) { return UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex)); }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = DataOf(scene.handle);
            if (d == null || !d.IsLoaded || d == s_DontDestroy)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            if (s_Loaded.Count <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + d.Name + ", is not supported. Please use SceneManager.LoadScene()/EditorSceneManager.OpenScene() to switch to another scene.");
                return null;
            }
            return Enqueue(new SceneOperation { BuildIndex = -1, UnloadHandle = d.Handle });
        }

        private static SceneOperation Enqueue(SceneOperation op)
        {
            s_Pending.Add(op);
            return op;
        }

        private static void LogNotInBuild(string sceneName)
        {
            Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\n"
                + "To add a scene to the build settings use the menu File->Build Settings...");
        }

        // A scene name, or an asset path such as "Assets/Scenes/Name.unity".
        private static int IndexOf(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
                return -1;
            for (int i = 0; i < s_Registered.Count; i++)
                if (s_Registered[i].Name == sceneName)
                    return i;
            string shortName = Path.GetFileNameWithoutExtension(sceneName.Replace('\\', '/'));
            for (int i = 0; i < s_Registered.Count; i++)
                if (string.Equals(s_Registered[i].Name, shortName, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        internal static void Register(string name, Action<Scene> builder)
        {
            foreach (Registration r in s_Registered)
            {
                if (r.Name == name)
                {
                    r.Builder = builder;
                    return;
                }
            }
            s_Registered.Add(new Registration { Name = name, Builder = builder });
        }

        // Called at the start of each frame: synchronous loads requested last frame, then async operations in order.
        internal static void ProcessPending()
        {
            while (true)
            {
                SceneOperation sync = s_Pending.Find(o => o.Sync);
                if (sync == null)
                    break;
                s_Pending.Remove(sync);
                PerformLoad(sync.BuildIndex, sync.Mode);
                sync.MarkDone();
            }
            while (s_Pending.Count > 0)
            {
                SceneOperation op = s_Pending[0];
                op.FramesWaited++;
                if (op.BuildIndex < 0)
                {
                    s_Pending.RemoveAt(0);
                    SceneData d = DataOf(op.UnloadHandle);
                    if (d != null && d.IsLoaded)
                        Unload(d);
                    op.MarkDone();
                    continue;
                }
                // An async load here always waits a fixed two frames and reports exactly 0.9 on
                // the way; in Unity progress follows the real loading work.
                if (op.FramesWaited < 2)
                {
                    op.SetProgress(0.9f);
                    break;
                }
                if (!op.allowSceneActivation)
                    break;
                s_Pending.RemoveAt(0);
                PerformLoad(op.BuildIndex, op.Mode);
                op.MarkDone();
            }
        }

        private static void PerformLoad(int buildIndex, LoadSceneMode mode)
        {
            Registration reg = s_Registered[buildIndex];
            if (mode == LoadSceneMode.Single)
                foreach (SceneData old in s_Loaded.ToArray())
                    Unload(old);

            // The path is always made from the registered name, so every scene seems to live in
            // Assets/Scenes; in Unity it is the scene asset's real path.
            SceneData d = NewScene(reg.Name, "Assets/Scenes/" + reg.Name + ".unity", buildIndex);
            s_Loaded.Add(d);
            Scene scene = new Scene(d.Handle);
            Scene previousActive = GetActiveScene();
            if (mode == LoadSceneMode.Single || DataOf(s_ActiveHandle) == null || !DataOf(s_ActiveHandle).IsLoaded)
                s_ActiveHandle = d.Handle;

            int outerBuilding = s_BuildingHandle;
            s_BuildingHandle = d.Handle;
            try
            {
                reg.Builder(scene);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_BuildingHandle = outerBuilding;
            }
            d.IsLoaded = true;
            // Objects of the new scene (also those the builder moved elsewhere) get Awake/OnEnable now.
            foreach (GameObject go in AllLiveGameObjects())
                if (go.transform.parent == null && !go.m_Destroyed)
                    Lifecycle.UpdateActivation(go);

            if (mode == LoadSceneMode.Single)
                Time.MarkLevelLoaded();
            if (s_ActiveHandle != previousActive.handle)
                RaiseActiveSceneChanged(previousActive, GetActiveScene());
            Action<Scene, LoadSceneMode> loaded = sceneLoaded;
            if (loaded != null)
            {
                try { loaded(scene, mode); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static void Unload(SceneData d)
        {
            foreach (GameObject root in d.Roots.ToArray())
                Lifecycle.DestroyNow(root);
            d.Roots.Clear();
            d.IsLoaded = false;
            d.Unloaded = true;
            s_Loaded.Remove(d);
            if (s_ActiveHandle == d.Handle)
                s_ActiveHandle = s_Loaded.Count > 0 ? s_Loaded[0].Handle : 0;
            Action<Scene> unloaded = sceneUnloaded;
            if (unloaded != null)
            {
                try { unloaded(new Scene(d.Handle)); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static void RaiseActiveSceneChanged(Scene previous, Scene next)
        {
            Action<Scene, Scene> changed = activeSceneChanged;
            if (changed == null)
                return;
            try { changed(previous, next); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // While a scene's builder runs, its objects wait for Awake/OnEnable until the whole scene exists.
        internal static bool IsBuilding(GameObject go)
        {
            return s_BuildingHandle != 0 && go.m_SceneHandle == s_BuildingHandle;
        }

        // ---- root bookkeeping ----

        private static SceneData TargetSceneForNewObjects()
        {
            SceneData d = DataOf(s_BuildingHandle != 0 ? s_BuildingHandle : s_ActiveHandle);
            if (d == null || d.Unloaded)
            {
                if (s_Loaded.Count == 0)
                    CreateDefaultScene();
                d = s_Loaded[0];
                s_ActiveHandle = d.Handle;
            }
            return d;
        }

        internal static void RegisterNewRoot(GameObject go)
        {
            SceneData d = TargetSceneForNewObjects();
            go.transform.SetSceneRecursive(d.Handle);
            d.Roots.Add(go);
        }

        internal static void RegisterRoot(GameObject go)
        {
            SceneData d = DataOf(go.m_SceneHandle);
            if (d == null || d.Unloaded)
            {
                RegisterNewRoot(go);
                return;
            }
            if (!d.Roots.Contains(go))
                d.Roots.Add(go);
        }

        internal static void UnregisterRoot(GameObject go)
        {
            SceneData d = DataOf(go.m_SceneHandle);
            if (d != null)
                d.Roots.Remove(go);
        }

        internal static int RootIndex(GameObject go)
        {
            SceneData d = DataOf(go.m_SceneHandle);
            return d == null ? 0 : Math.Max(0, d.Roots.IndexOf(go));
        }

        internal static void SetRootIndex(GameObject go, int index)
        {
            SceneData d = DataOf(go.m_SceneHandle);
            if (d == null || !d.Roots.Remove(go))
                return;
            if (index < 0) index = 0;
            if (index > d.Roots.Count) index = d.Roots.Count;
            d.Roots.Insert(index, go);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            if (s_DontDestroy == null)
            {
                s_DontDestroy = NewScene("DontDestroyOnLoad", "", -1);
                s_DontDestroy.IsLoaded = true;
            }
            if (go.m_SceneHandle == s_DontDestroy.Handle)
                return;
            UnregisterRoot(go);
            go.transform.SetSceneRecursive(s_DontDestroy.Handle);
            s_DontDestroy.Roots.Add(go);
            go.m_DontDestroyOnLoad = true;
            Lifecycle.UpdateActivation(go);
        }

        // Every live GameObject of the loaded scenes and the DontDestroyOnLoad scene, parents before children.
        internal static List<GameObject> AllLiveGameObjects()
        {
            List<GameObject> result = new List<GameObject>();
            foreach (SceneData d in s_Loaded)
                foreach (GameObject root in d.Roots)
                    Collect(root, result);
            if (s_DontDestroy != null)
                foreach (GameObject root in s_DontDestroy.Roots)
                    Collect(root, result);
            return result;
        }

        private static void Collect(GameObject go, List<GameObject> result)
        {
            if (go.m_Destroyed)
                return;
            result.Add(go);
            foreach (Transform child in go.transform.ChildrenList)
                Collect(child.gameObject, result);
        }

        // Destroys every object and scene; registered builders are kept.
        internal static void ResetAll()
        {
            s_Pending.Clear();
            List<GameObject> roots = new List<GameObject>();
            foreach (SceneData d in s_Loaded)
                roots.AddRange(d.Roots);
            if (s_DontDestroy != null)
                roots.AddRange(s_DontDestroy.Roots);
            foreach (GameObject root in roots)
            {
                try { Lifecycle.DestroyNow(root); }
                catch (Exception e) { Debug.LogException(e); }
            }
            s_Scenes.Clear();
            s_Loaded.Clear();
            s_DontDestroy = null;
            s_BuildingHandle = 0;
            CreateDefaultScene();
        }
    }
}
