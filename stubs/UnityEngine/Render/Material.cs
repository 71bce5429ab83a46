// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader (Unity engine API): shader properties and keywords are held in dictionaries; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The property values shared by Material and MaterialPropertyBlock, keyed by Shader.PropertyToID.
    internal sealed class ShaderPropertySheet
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Vector2> TextureOffsets = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, Vector2> TextureScales = new Dictionary<int, Vector2>();

        public bool IsEmpty =>
            Floats.Count == 0 && Ints.Count == 0 && Colors.Count == 0 && Vectors.Count == 0 &&
            Textures.Count == 0 && TextureOffsets.Count == 0 && TextureScales.Count == 0;

        public bool Has(int id) =>
            Floats.ContainsKey(id) || Ints.ContainsKey(id) || Colors.ContainsKey(id) || Vectors.ContainsKey(id) ||
            Textures.ContainsKey(id) || TextureOffsets.ContainsKey(id) || TextureScales.ContainsKey(id);

        public void Clear()
        {
            Floats.Clear();
            Ints.Clear();
            Colors.Clear();
            Vectors.Clear();
            Textures.Clear();
            TextureOffsets.Clear();
            TextureScales.Clear();
        }

        public void CopyFrom(ShaderPropertySheet other)
        {
            Clear();
            foreach (var kv in other.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in other.Ints) Ints[kv.Key] = kv.Value;
            foreach (var kv in other.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in other.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in other.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in other.TextureOffsets) TextureOffsets[kv.Key] = kv.Value;
            foreach (var kv in other.TextureScales) TextureScales[kv.Key] = kv.Value;
        }

        public float GetFloat(int id)
        {
            float f;
            if (Floats.TryGetValue(id, out f)) return f;
            int i;
            return Ints.TryGetValue(id, out i) ? i : 0f;
        }

        public int GetInt(int id)
        {
            int i;
            if (Ints.TryGetValue(id, out i)) return i;
            float f;
            return Floats.TryGetValue(id, out f) ? (int)f : 0;
        }

        public Color GetColor(int id)
        {
            Color c;
            if (Colors.TryGetValue(id, out c)) return c;
            Vector4 v;
            return Vectors.TryGetValue(id, out v) ? new Color(v.x, v.y, v.z, v.w) : new Color(0f, 0f, 0f, 0f);
        }

        public Vector4 GetVector(int id)
        {
            Vector4 v;
            if (Vectors.TryGetValue(id, out v)) return v;
            Color c;
            return Colors.TryGetValue(id, out c) ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
        }

        public Texture GetTexture(int id)
        {
            Texture t;
            return Textures.TryGetValue(id, out t) ? t : null;
        }

        public Vector2 GetTextureOffset(int id)
        {
            Vector2 v;
            return TextureOffsets.TryGetValue(id, out v) ? v : Vector2.zero;
        }

        public Vector2 GetTextureScale(int id)
        {
            Vector2 v;
            return TextureScales.TryGetValue(id, out v) ? v : Vector2.one;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Every shader from Find reports 2000 here, whereas Unity takes the queue from the
        /// shader's own tags.
        /// </summary>
        public int renderQueue { get; internal set; } = 2000;

        /// <summary>
        /// Any non-null name gives a shader in this stub: the first request makes one and caches
        /// it, and later requests return that same object. Unity instead returns null for a name
        /// that matches no shader.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Lock)
            {
                Shader shader;
                if (!s_Shaders.TryGetValue(name, out shader) || shader == null)
                {
                    shader = new Shader();
                    shader.name = name;
                    s_Shaders[name] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = string.Empty;
            lock (s_Lock)
            {
                int id;
                if (!s_PropertyIds.TryGetValue(name, out id))
                {
                    id = s_PropertyIds.Count + 1;
                    s_PropertyIds[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int s_Color = Shader.PropertyToID("_Color");

        private readonly ShaderPropertySheet m_Sheet = new ShaderPropertySheet();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            m_Sheet.CopyFrom(source.m_Sheet);
            m_Keywords.UnionWith(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            name = source.name;
        }

        public Shader shader { get; set; }

        internal ShaderPropertySheet sheet => m_Sheet;

        private HashSet<string> keywords => m_Keywords;

        public Color color
        {
            get { return GetColor(s_Color); }
            set { SetColor(s_Color, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(s_MainTex); }
            set { SetTexture(s_MainTex, value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset(s_MainTex); }
            set { SetTextureOffset(s_MainTex, value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(s_MainTex); }
            set { SetTextureScale(s_MainTex, value); }
        }

        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (shader != null ? shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }

        public string[] shaderKeywords
        {
            get { return new List<string>(keywords).ToArray(); }
            set
            {
                keywords.Clear();
                if (value != null) foreach (var k in value) keywords.Add(k);
            }
        }

        /// <summary>
        /// True here only once a value of some type has been set under this name on this material,
        /// unlike Unity, which answers from the properties the shader declares, whether or not a
        /// value was set.
        /// </summary>
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return sheet.Has(nameID); }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }

        /// <summary>
        /// Any name is stored here, even one the shader does not declare, because this stub knows
        /// no shader properties. Unity keeps only values for properties the shader declares.
        /// </summary>
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { sheet.Floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return sheet.GetFloat(nameID); }

        public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { sheet.Ints[nameID] = value; }
        public int GetInt(string name) { return GetInt(Shader.PropertyToID(name)); }
        public int GetInt(int nameID) { return sheet.GetInt(nameID); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { sheet.Colors[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return sheet.GetColor(nameID); }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { sheet.Vectors[nameID] = value; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return sheet.GetVector(nameID); }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { sheet.Textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return sheet.GetTexture(nameID); }

        public void SetTextureOffset(string name, Vector2 value) { SetTextureOffset(Shader.PropertyToID(name), value); }
        public void SetTextureOffset(int nameID, Vector2 value) { sheet.TextureOffsets[nameID] = value; }
        public Vector2 GetTextureOffset(string name) { return GetTextureOffset(Shader.PropertyToID(name)); }
        public Vector2 GetTextureOffset(int nameID) { return sheet.GetTextureOffset(nameID); }

        public void SetTextureScale(string name, Vector2 value) { SetTextureScale(Shader.PropertyToID(name), value); }
        public void SetTextureScale(int nameID, Vector2 value) { sheet.TextureScales[nameID] = value; }
        public Vector2 GetTextureScale(string name) { return GetTextureScale(Shader.PropertyToID(name)); }
        public Vector2 GetTextureScale(int nameID) { return sheet.GetTextureScale(nameID); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            sheet.CopyFrom(mat.sheet);
            keywords.Clear();
            foreach (var k in mat.keywords) keywords.Add(k);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderPropertySheet sheet = new ShaderPropertySheet();

        public bool isEmpty => sheet.IsEmpty;

        public void Clear() { sheet.Clear(); }

        public bool HasProperty(string name) { return sheet.Has(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return sheet.Has(nameID); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { sheet.Floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return sheet.GetFloat(nameID); }

        public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { sheet.Ints[nameID] = value; }
        public int GetInt(string name) { return GetInt(Shader.PropertyToID(name)); }
        public int GetInt(int nameID) { return sheet.GetInt(nameID); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { sheet.Colors[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return sheet.GetColor(nameID); }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { sheet.Vectors[nameID] = value; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return sheet.GetVector(nameID); }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { sheet.Textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return sheet.GetTexture(nameID); }
    }
}
