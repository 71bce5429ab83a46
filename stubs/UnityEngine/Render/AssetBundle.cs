// Stand-in for UnityEngine.AssetBundle, AssetBundleManifest and AssetBundleCreateRequest (Unity engine API).
// A bundle here is not Unity's binary format but one of:
//  - a directory: every file below it is an asset, named by its path relative to the directory,
//    lower-cased with '/' separators (e.g. "assets/resourcebundles/ui/icon.png"); files ending in
//    ".unity" are scenes, and a bundle holding scenes is a streamed scene bundle. A file named
//    "assetbundlemanifest" at its top makes it a manifest bundle (content as "bundles" below).
//  - a JSON file: {"assets": ["name", ...] or {"name": "text content", ...},
//                  "scenes": ["assets/scenes/x.unity", ...],
//                  "bundles": ["name", ...] or {"name": {"hash": "32 hex digits", "dependencies": ["name", ...]}, ...}}
//    where "bundles" makes it a manifest bundle holding the asset "assetbundlemanifest".
// Assets load as blank placeholders of their type (texture size read from image files, text from text files), or as the prefab
// the host registered for the path with EngineLoop.RegisterPrefab.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly object s_Lock = new object();
        private static readonly HashSet<string> s_LoadedSources = new HashSet<string>(StringComparer.Ordinal);

        private readonly Dictionary<string, AssetEntry> m_Assets = new Dictionary<string, AssetEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> m_AssetOrder = new List<string>();
        private readonly List<string> m_Scenes = new List<string>();
        private readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private AssetBundleManifest m_Manifest;
        private string m_Source;
        private bool m_Unloaded;

        private sealed class AssetEntry
        {
            public string Name;
            public string FilePath;
            public byte[] Content;
        }

        private AssetBundle()
        {
        }

        public bool isStreamedSceneAssetBundle => m_Scenes.Count > 0;

        public static AssetBundle LoadFromFile(string path)
        {
            return LoadFromFile(path, 0u, 0ul);
        }

        public static AssetBundle LoadFromFile(string path, uint crc)
        {
            return LoadFromFile(path, crc, 0ul);
        }

        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                return null;
            }

            AssetBundle bundle;
            try
            {
                if (Directory.Exists(full)) bundle = fromDirectory(full);
                else if (File.Exists(full)) bundle = fromJson(File.ReadAllBytes(full));
                else return null;
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + path + "': " + e.Message);
                return null;
            }
            if (bundle == null)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + path + "'.");
                return null;
            }

            lock (s_Lock)
            {
                if (!s_LoadedSources.Add(full))
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            }
            bundle.m_Source = full;
            bundle.name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).ToLowerInvariant();
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return LoadFromFileAsync(path, 0u, 0ul);
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc)
        {
            return LoadFromFileAsync(path, crc, 0ul);
        }

        // Reads the bundle at once; the request is already done when returned.
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset)
        {
            var request = new AssetBundleCreateRequest();
            request.Complete(LoadFromFile(path, crc, offset));
            return request;
        }

        // Reads a JSON bundle from bytes, as a downloaded bundle arrives.
        internal static AssetBundle LoadFromBytes(byte[] data, string bundleName)
        {
            AssetBundle bundle;
            try
            {
                bundle = fromJson(data);
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to decompress data for the AssetBundle '" + bundleName + "': " + e.Message);
                return null;
            }
            if (bundle == null)
            {
                return null;
            }
            bundle.name = (bundleName ?? string.Empty).ToLowerInvariant();
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return isStreamedSceneAssetBundle ? new string[0] : m_AssetOrder.ToArray();
        }

        public string[] GetAllScenePaths()
        {
            return m_Scenes.ToArray();
        }

        public bool Contains(string name)
        {
            return findEntry(name) != null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name, typeof(T)) as T;
        }

        public Object LoadAsset(string name)
        {
            return LoadAsset(name, typeof(Object));
        }

        public Object LoadAsset(string name, Type type)
        {
            if (name == null) throw new NullReferenceException("The input asset name cannot be null.");
            if (name.Length == 0) throw new ArgumentException("The input asset name cannot be empty.");
            if (type == null) throw new NullReferenceException("The input type cannot be null.");
            if (m_Unloaded) return null;

            if (m_Manifest != null && string.Equals(name, "assetbundlemanifest", StringComparison.OrdinalIgnoreCase))
            {
                return type.IsInstanceOfType(m_Manifest) ? m_Manifest : null;
            }

            var entry = findEntry(name);
            if (entry == null) return null;

            string key = entry.Name + "|" + type.FullName;
            Object cached;
            if (m_Loaded.TryGetValue(key, out cached) && cached != null) return cached;

            var asset = AssetPlaceholders.Create(entry.Name, entry.Content ?? readFile(entry.FilePath), type);
            if (asset != null) m_Loaded[key] = asset;
            return asset;
        }

        public Object[] LoadAssetWithSubAssets(string name)
        {
            return LoadAssetWithSubAssets(name, typeof(Object));
        }

        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object
        {
            return LoadAssetWithSubAssets(name, typeof(T)).OfType<T>().ToArray();
        }

        public Object[] LoadAssetWithSubAssets(string name, Type type)
        {
            var main = LoadAsset(name, type);
            if (main == null) return new Object[0];
            // A texture's sprite is its sub-asset.
            var texture = main as Texture2D;
            if (texture != null)
            {
                var sprite = LoadAsset(name, typeof(Sprite));
                if (sprite != null) return new Object[] { main, sprite };
            }
            return new Object[] { main };
        }

        // A new run of the engine has no bundles loaded.
        internal static void ResetLoaded()
        {
            lock (s_Lock)
                s_LoadedSources.Clear();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (m_Unloaded) return;
            m_Unloaded = true;
            if (unloadAllLoadedObjects)
            {
                foreach (var obj in m_Loaded.Values)
                {
                    if (obj != null) DestroyImmediate(obj, true);
                }
            }
            m_Loaded.Clear();
            if (m_Source != null)
            {
                lock (s_Lock)
                {
                    s_LoadedSources.Remove(m_Source);
                }
            }
        }

        private AssetEntry findEntry(string name)
        {
            AssetEntry entry;
            if (m_Assets.TryGetValue(name, out entry)) return entry;
            // Unity also finds an asset by its file name, with or without extension.
            foreach (var n in m_AssetOrder)
            {
                var file = n.Substring(n.LastIndexOf('/') + 1);
                if (string.Equals(file, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                {
                    return m_Assets[n];
                }
            }
            return null;
        }

        private void addAsset(string assetName, string filePath, byte[] content)
        {
            assetName = assetName.Replace('\\', '/');
            // Scene paths keep their case, as in Unity; asset names are lower-cased.
            if (assetName.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
            {
                if (!m_Scenes.Contains(assetName)) m_Scenes.Add(assetName);
                return;
            }
            assetName = assetName.ToLowerInvariant();
            if (m_Assets.ContainsKey(assetName)) return;
            m_Assets[assetName] = new AssetEntry { Name = assetName, FilePath = filePath, Content = content };
            m_AssetOrder.Add(assetName);
        }

        private static byte[] readFile(string path)
        {
            if (path == null) return null;
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static AssetBundle fromDirectory(string dir)
        {
            var bundle = new AssetBundle();
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string relative = Path.GetRelativePath(dir, file).Replace('\\', '/');
                if (string.Equals(relative, "assetbundlemanifest", StringComparison.OrdinalIgnoreCase))
                {
                    bundle.m_Manifest = AssetBundleManifest.Parse(File.ReadAllText(file));
                    continue;
                }
                bundle.addAsset(relative, file, null);
            }
            return bundle;
        }

        private static AssetBundle fromJson(byte[] data)
        {
            if (data == null) return null;
            using (var doc = JsonDocument.Parse(data, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                var bundle = new AssetBundle();
                JsonElement e;
                if (root.TryGetProperty("assets", out e))
                {
                    if (e.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in e.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String) bundle.addAsset(item.GetString(), null, null);
                        }
                    }
                    else if (e.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var p in e.EnumerateObject())
                        {
                            byte[] content = p.Value.ValueKind == JsonValueKind.String ? Encoding.UTF8.GetBytes(p.Value.GetString()) : null;
                            bundle.addAsset(p.Name, null, content);
                        }
                    }
                }
                if (root.TryGetProperty("scenes", out e) && e.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in e.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String) bundle.addAsset(item.GetString(), null, null);
                    }
                }
                if (root.TryGetProperty("bundles", out e))
                {
                    bundle.m_Manifest = AssetBundleManifest.FromJson(e);
                }
                return bundle;
            }
        }
    }

    public class AssetBundleManifest : Object
    {
        private readonly List<string> m_Bundles = new List<string>();
        private readonly Dictionary<string, Hash128> m_Hashes = new Dictionary<string, Hash128>(StringComparer.Ordinal);
        private readonly Dictionary<string, string[]> m_Dependencies = new Dictionary<string, string[]>(StringComparer.Ordinal);

        private AssetBundleManifest()
        {
            name = "AssetBundleManifest";
        }

        public string[] GetAllAssetBundles()
        {
            return m_Bundles.ToArray();
        }

        public Hash128 GetAssetBundleHash(string assetBundleName)
        {
            Hash128 h;
            return assetBundleName != null && m_Hashes.TryGetValue(assetBundleName, out h) ? h : default(Hash128);
        }

        public string[] GetAllDependencies(string assetBundleName)
        {
            var result = new List<string>();
            var pending = new Stack<string>(GetDirectDependencies(assetBundleName));
            while (pending.Count > 0)
            {
                var d = pending.Pop();
                if (d == assetBundleName || result.Contains(d)) continue;
                result.Add(d);
                foreach (var dd in GetDirectDependencies(d)) pending.Push(dd);
            }
            return result.ToArray();
        }

        public string[] GetDirectDependencies(string assetBundleName)
        {
            string[] deps;
            return assetBundleName != null && m_Dependencies.TryGetValue(assetBundleName, out deps) ? (string[])deps.Clone() : new string[0];
        }

        // Accepts the JSON forms of the "bundles" field, or plain text with one "name [hash]" per line.
        internal static AssetBundleManifest Parse(string text)
        {
            var trimmed = (text ?? string.Empty).Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) || trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                using (var doc = JsonDocument.Parse(trimmed))
                {
                    var root = doc.RootElement;
                    JsonElement inner;
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("bundles", out inner)) return FromJson(inner);
                    return FromJson(root);
                }
            }
            var manifest = new AssetBundleManifest();
            foreach (var raw in trimmed.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                manifest.add(parts[0], parts.Length > 1 ? parts[1] : null, null);
            }
            return manifest;
        }

        internal static AssetBundleManifest FromJson(JsonElement e)
        {
            var manifest = new AssetBundleManifest();
            if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in e.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String) manifest.add(item.GetString(), null, null);
                }
            }
            else if (e.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in e.EnumerateObject())
                {
                    string hash = null;
                    List<string> deps = null;
                    if (p.Value.ValueKind == JsonValueKind.Object)
                    {
                        JsonElement h, d;
                        if (p.Value.TryGetProperty("hash", out h) && h.ValueKind == JsonValueKind.String) hash = h.GetString();
                        if (p.Value.TryGetProperty("dependencies", out d) && d.ValueKind == JsonValueKind.Array)
                        {
                            deps = d.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToList();
                        }
                    }
                    else if (p.Value.ValueKind == JsonValueKind.String)
                    {
                        hash = p.Value.GetString();
                    }
                    manifest.add(p.Name, hash, deps);
                }
            }
            return manifest;
        }

        private void add(string bundleName, string hash, List<string> deps)
        {
            if (string.IsNullOrEmpty(bundleName) || m_Bundles.Contains(bundleName)) return;
            m_Bundles.Add(bundleName);
            m_Hashes[bundleName] = string.IsNullOrEmpty(hash) ? Hash128.Compute(bundleName) : Hash128.Parse(hash);
            m_Dependencies[bundleName] = deps != null ? deps.ToArray() : new string[0];
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; private set; }

        internal void Complete(AssetBundle bundle)
        {
            assetBundle = bundle;
            MarkDone();
        }
    }

    // Makes the blank stand-in object for an asset of a bundle.
    internal static class AssetPlaceholders
    {
        public static Object Create(string assetName, byte[] content, Type requested)
        {
            string file = assetName.Substring(assetName.LastIndexOf('/') + 1);
            string shortName = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            Type natural = naturalType(ext);

            // A prefab the host registered for this path is built rather than left blank.
            GameObject built = natural == typeof(GameObject) ? EngineLoop.BuildRegisteredPrefab(assetName) : null;
            if (built != null)
            {
                if (requested == typeof(Object) || requested == typeof(GameObject))
                    return built;
                return typeof(Component).IsAssignableFrom(requested) ? built.GetComponent(requested) : null;
            }

            Object result = null;
            if (requested == typeof(Object))
            {
                if (natural != null) result = make(natural, shortName, ext, content);
            }
            else if (requested == typeof(AssetBundleManifest))
            {
                result = null;
            }
            else if (requested == typeof(Sprite) && (natural == typeof(Texture2D) || natural == null))
            {
                var tex = (Texture2D)make(typeof(Texture2D), shortName, ext, content);
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprite.name = shortName;
                result = sprite;
            }
            else if (typeof(Component).IsAssignableFrom(requested))
            {
                if (natural == typeof(GameObject))
                {
                    var go = (GameObject)make(typeof(GameObject), shortName, ext, content);
                    var existing = go.GetComponent(requested);
                    result = existing != null ? existing : (requested.IsAbstract ? null : go.AddComponent(requested));
                }
            }
            else if (natural != null && requested.IsAssignableFrom(natural))
            {
                result = make(natural, shortName, ext, content);
            }
            else if (natural == null || natural == typeof(ScriptableObject))
            {
                // An asset of a type not told by its extension takes the requested type.
                result = make(requested, shortName, ext, content);
            }
            return result;
        }

        private static Type naturalType(string ext)
        {
            switch (ext)
            {
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".tga":
                case ".psd":
                case ".tif":
                case ".tiff":
                case ".bmp":
                case ".exr":
                    return typeof(Texture2D);
                case ".txt":
                case ".json":
                case ".bytes":
                case ".xml":
                case ".csv":
                case ".html":
                case ".htm":
                case ".yaml":
                    return typeof(TextAsset);
                case ".prefab":
                case ".fbx":
                case ".obj":
                    return typeof(GameObject);
                case ".mat":
                    return typeof(Material);
                case ".shader":
                    return typeof(Shader);
                case ".wav":
                case ".ogg":
                case ".mp3":
                case ".aif":
                case ".aiff":
                    return typeof(AudioClip);
                case ".anim":
                    return typeof(AnimationClip);
                case ".controller":
                case ".overridecontroller":
                    return typeof(RuntimeAnimatorController);
                case ".asset":
                    return typeof(ScriptableObject);
                default:
                    return null;
            }
        }

        private static Object make(Type type, string shortName, string ext, byte[] content)
        {
            Object obj;
            if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                if (content != null) tex.LoadImage(content);
                obj = tex;
            }
            else if (type == typeof(TextAsset))
            {
                obj = new TextAsset(shortName, content ?? new byte[0]);
            }
            else if (type == typeof(GameObject))
            {
                // A prefab: a GameObject that is in no scene.
                obj = new GameObject(shortName, typeof(Transform), false);
            }
            else if (type == typeof(Material))
            {
                obj = new Material(Shader.Find("Standard"));
            }
            else if (type == typeof(Shader))
            {
                return Shader.Find(shortName);
            }
            else if (type == typeof(AudioClip))
            {
                obj = AudioClip.Create(shortName, 0, 1, 44100, false);
            }
            else if (type == typeof(Sprite))
            {
                var tex = (Texture2D)make(typeof(Texture2D), shortName, ext, content);
                obj = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (type.IsAbstract) return null;
                obj = ScriptableObject.CreateInstance(type);
            }
            else if (typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                return null;
            }
            else if (type.GetConstructor(Type.EmptyTypes) != null)
            {
                obj = (Object)Activator.CreateInstance(type);
            }
            else
            {
                return null;
            }
            if (obj != null) obj.name = shortName;
            return obj;
        }
    }
}
