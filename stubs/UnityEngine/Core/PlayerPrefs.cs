// Stand-in for UnityEngine.PlayerPrefs (Unity engine API): int/float/string preferences kept in <persistentDataPath>/PlayerPrefs.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        private static readonly object s_Lock = new object();
        private static Store s_Store;

        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        private static Store Data
        {
            get
            {
                if (s_Store == null)
                {
                    string path = FilePath;
                    Store loaded = null;
                    if (File.Exists(path))
                    {
                        try
                        {
                            loaded = JsonSerializer.Deserialize<Store>(File.ReadAllText(path));
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message);
                        }
                    }
                    s_Store = loaded ?? new Store();
                    if (s_Store.ints == null) s_Store.ints = new Dictionary<string, int>();
                    if (s_Store.floats == null) s_Store.floats = new Dictionary<string, float>();
                    if (s_Store.strings == null) s_Store.strings = new Dictionary<string, string>();
                }
                return s_Store;
            }
        }

        /// <summary>
        /// Every SetInt, SetFloat, SetString, DeleteKey and DeleteAll ends here, so each change
        /// reaches the file at once; Unity keeps changes in memory until Save is called or the
        /// application quits.
        /// </summary>
        private static void WriteFile()
        {
            string path = FilePath;
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, true);
        }

        private static void RemoveEverywhere(Store s, string key)
        {
            s.ints.Remove(key);
            s.floats.Remove(key);
            s.strings.Remove(key);
        }

        public static void SetInt(string key, int value)
        {
            lock (s_Lock)
            {
                Store s = Data;
                RemoveEverywhere(s, key);
                s.ints[key] = value;
                WriteFile();
            }
        }

        public static void SetFloat(string key, float value)
        {
            lock (s_Lock)
            {
                Store s = Data;
                RemoveEverywhere(s, key);
                s.floats[key] = value;
                WriteFile();
            }
        }

        public static void SetString(string key, string value)
        {
            lock (s_Lock)
            {
                Store s = Data;
                RemoveEverywhere(s, key);
                s.strings[key] = value ?? "";
                WriteFile();
            }
        }

        public static int GetInt(string key) { return GetInt(key, 0); }

        public static int GetInt(string key, int defaultValue)
        {
            lock (s_Lock)
            {
                int v;
                return Data.ints.TryGetValue(key, out v) ? v : defaultValue;
            }
        }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_Lock)
            {
                float v;
                return Data.floats.TryGetValue(key, out v) ? v : defaultValue;
            }
        }

        public static string GetString(string key) { return GetString(key, ""); }

        public static string GetString(string key, string defaultValue)
        {
            lock (s_Lock)
            {
                string v;
                return Data.strings.TryGetValue(key, out v) ? v : defaultValue;
            }
        }

        public static bool HasKey(string key)
        {
            lock (s_Lock)
            {
                Store s = Data;
                return s.ints.ContainsKey(key) || s.floats.ContainsKey(key) || s.strings.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                RemoveEverywhere(Data, key);
                WriteFile();
            }
        }

        public static void DeleteAll()
        {
            lock (s_Lock)
            {
                Store s = Data;
                s.ints.Clear();
                s.floats.Clear();
                s.strings.Clear();
                WriteFile();
            }
        }

        /// <summary>
        /// Save here only rewrites a file that every change has already written; in Unity it is the
        /// call that writes pending changes to disk.
        /// </summary>
        public static void Save()
        {
            lock (s_Lock)
            {
                WriteFile();
            }
        }

        // Forgets the cached contents so the file is read again on next use (EngineLoop.Reset).
        internal static void DropCache()
        {
            lock (s_Lock)
                s_Store = null;
        }
    }
}
