// Stand-in for UnityEngine.Resources and UnityEngine.TextAsset (Unity engine API): text assets read from the game's Resources folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private byte[] m_Bytes;

        public TextAsset() : this("") { }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? "");
        }

        internal TextAsset(string name, byte[] bytes)
        {
            this.name = name;
            m_Bytes = bytes ?? new byte[0];
        }

        public string text
        {
            get
            {
                int start = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, start, m_Bytes.Length - start);
            }
        }

        public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } }

        public long dataSize { get { return m_Bytes.Length; } }

        public override string ToString() { return text; }
    }

    public sealed class Resources
    {
        // File extensions Unity imports as TextAsset.
        private static readonly string[] s_TextExtensions = { ".json", ".txt", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt" };
        private static readonly object s_Lock = new object();
        private static string s_Root;
        private static bool s_RootResolved;

        // UNITY_RESOURCES, else the first src/Resources found walking up from the application folder.
        internal static string Root
        {
            get
            {
                lock (s_Lock)
                {
                    if (!s_RootResolved)
                    {
                        s_RootResolved = true;
                        string env = Environment.GetEnvironmentVariable("UNITY_RESOURCES");
                        if (!string.IsNullOrEmpty(env))
                        {
                            s_Root = Path.GetFullPath(env);
                        }
                        else
                        {
                            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                            {
                                string candidate = Path.Combine(d.FullName, "src", "Resources");
                                if (Directory.Exists(candidate))
                                {
                                    s_Root = candidate;
                                    break;
                                }
                            }
                        }
                    }
                    return s_Root;
                }
            }
        }

        internal static void ResetRoot()
        {
            lock (s_Lock)
            {
                s_Root = null;
                s_RootResolved = false;
            }
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        // Only text assets exist in this stand-in; other asset types are not found.
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || systemTypeInstance == null || !systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
                return null;
            string root = Root;
            if (root == null)
                return null;
            string basePath = Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
            foreach (string ext in s_TextExtensions)
            {
                string file = basePath + ext;
                if (File.Exists(file))
                    return new TextAsset(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file));
            }
            return null;
        }

        public static Object[] LoadAll(string path)
        {
            return LoadAll(path, typeof(Object));
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            Object[] all = LoadAll(path, typeof(T));
            T[] result = new T[all.Length];
            for (int i = 0; i < all.Length; i++)
                result[i] = (T)all[i];
            return result;
        }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            List<Object> result = new List<Object>();
            string root = Root;
            if (root == null || path == null || systemTypeInstance == null || !systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
                return result.ToArray();
            string folder = Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
            if (Directory.Exists(folder))
            {
                List<string> files = new List<string>(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
                files.Sort(StringComparer.Ordinal);
                foreach (string file in files)
                    if (Array.IndexOf(s_TextExtensions, Path.GetExtension(file).ToLowerInvariant()) >= 0)
                        result.Add(new TextAsset(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file)));
            }
            else
            {
                Object single = Load(path, systemTypeInstance);
                if (single != null)
                    result.Add(single);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Empty here, so the asset stays as it is; Unity unloads the given asset from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // The operation is returned already done and nothing is freed; in Unity this unloads
            // assets that nothing references and may finish on a later frame.
            AsyncOperation op = new AsyncOperation();
            op.MarkDone();
            return op;
        }
    }
}
