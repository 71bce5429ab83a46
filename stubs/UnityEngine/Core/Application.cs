// Stand-in for UnityEngine.Application (Unity engine API): paths under one stand-in home folder, platform, log events, quit.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        private static readonly object s_Lock = new object();
        private static LogCallback s_LogHandler;
        private static LogCallback s_LogHandlerThreaded;
        [ThreadStatic] private static bool s_InLogCallback;
        private static string s_Root;

        public static event LogCallback logMessageReceived
        {
            add { lock (s_Lock) s_LogHandler += value; }
            remove { lock (s_Lock) s_LogHandler -= value; }
        }

        public static event LogCallback logMessageReceivedThreaded
        {
            add { lock (s_Lock) s_LogHandlerThreaded += value; }
            remove { lock (s_Lock) s_LogHandlerThreaded -= value; }
        }

        public static event Action quitting;

        internal static bool HasLogListeners { get { return s_LogHandler != null || s_LogHandlerThreaded != null; } }

        // logMessageReceived runs on the main thread (messages from other threads wait for the next frame); the threaded one runs at once.
        internal static void CallLogCallback(string message, string stackTrace, LogType type)
        {
            if (s_InLogCallback)
                return;
            s_InLogCallback = true;
            try
            {
                LogCallback threaded = s_LogHandlerThreaded;
                if (threaded != null)
                    SafeInvoke(threaded, message, stackTrace, type);
                LogCallback handler = s_LogHandler;
                if (handler != null)
                {
                    if (EngineLoop.IsMainThread)
                        SafeInvoke(handler, message, stackTrace, type);
                    else
                        EngineLoop.PostToMainThread(() =>
                        {
                            LogCallback h = s_LogHandler;
                            if (h != null)
                                SafeInvoke(h, message, stackTrace, type);
                        });
                }
            }
            finally
            {
                s_InLogCallback = false;
            }
        }

        private static void SafeInvoke(LogCallback cb, string message, string stackTrace, LogType type)
        {
            bool outer = s_InLogCallback;
            s_InLogCallback = true;
            try
            {
                cb(message, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[Exception] in log callback: " + e);
            }
            finally
            {
                s_InLogCallback = outer;
            }
        }

        // ---- paths ----

        private static string Root
        {
            get
            {
                lock (s_Lock)
                {
                    if (s_Root == null)
                    {
                        string home = Environment.GetEnvironmentVariable("UNITY_STANDIN_HOME");
                        s_Root = Path.GetFullPath(string.IsNullOrEmpty(home) ? Path.Combine(Path.GetTempPath(), "ccg-standin") : home);
                    }
                    return s_Root;
                }
            }
        }

        private static string Folder(string relative)
        {
            string path = relative == null ? Root : Path.Combine(Root, relative);
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void ResetPaths()
        {
            lock (s_Lock)
                s_Root = null;
        }

        /// <summary>
        /// Unity points these at the game's data folder and at per-user or cache locations, while
        /// here all of them sit under Root, which stays fixed until ResetPaths, and each read
        /// creates the folder when it is missing.
        /// </summary>
        public static string persistentDataPath { get { return Folder("persistent"); } }
        public static string dataPath { get { return Folder("data"); } }
        public static string streamingAssetsPath { get { return Folder(Path.Combine("data", "StreamingAssets")); } }
        public static string temporaryCachePath { get { return Folder("cache"); } }

        // ---- platform ----

        public static RuntimePlatform platform
        {
            get
            {
                string name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "WindowsPlayer"
                    : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "OSXPlayer" : "LinuxPlayer";
                RuntimePlatform p;
                return Enum.TryParse(name, out p) ? p : default(RuntimePlatform);
            }
        }

        /// <summary>
        /// These are fixed, while Unity reports the real state: isEditor is true in the editor,
        /// isFocused is false once the window loses focus, and isMobilePlatform is true on phones.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static bool isFocused { get { return true; } }
        public static bool isMobilePlatform { get { return false; } }

        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static void Quit()
        {
            Quit(0);
        }

        // There is no player to close: scripts get OnApplicationQuit and the host sees EngineLoop.QuitRequested.
        public static void Quit(int exitCode)
        {
            if (EngineLoop.QuitRequested)
                return;
            EngineLoop.RequestQuit(exitCode);
            Action q = quitting;
            if (q != null)
            {
                try { q(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Opens nothing; the host reads the last URL (a test plays the browser with it).
        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
        }

        public static string LastOpenedUrl { get; private set; }

        // Advertising identifiers are not supported on this platform.
        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback delegateMethod)
        {
            return false;
        }
    }
}
