// Stand-in for UnityEngine.Renderer, MeshRenderer, SpriteRenderer, Light, Collider and BoxCollider (Unity engine API): they hold the values set on them; nothing is drawn or collides.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private Material[] m_SharedMaterials = new Material[0];
        // Materials this renderer instanced through .material/.materials (a copy made by Instantiate
        // starts without any, so it instances its own on first use).
        private Material[] m_InstancedMaterials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public int sortingLayerID { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set
            {
                if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1];
                else m_SharedMaterials = (Material[])m_SharedMaterials.Clone();
                m_SharedMaterials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_SharedMaterials.Clone(); }
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material material
        {
            get
            {
                if (m_SharedMaterials.Length == 0) return null;
                return instanced(0);
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                var result = new Material[m_SharedMaterials.Length];
                for (int i = 0; i < result.Length; i++) result[i] = instanced(i);
                return result;
            }
            set { sharedMaterials = value; }
        }

        public bool HasPropertyBlock()
        {
            return blocks.Count > 0;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null || properties.isEmpty)
            {
                blocks.Remove(materialIndex);
                return;
            }
            var copy = new MaterialPropertyBlock();
            copy.sheet.CopyFrom(properties.sheet);
            blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) { GetPropertyBlock(dest, -1); }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            MaterialPropertyBlock block;
            if (blocks.TryGetValue(materialIndex, out block)) dest.sheet.CopyFrom(block.sheet);
            else dest.Clear();
        }

        private Material instanced(int index)
        {
            if (m_InstancedMaterials.Length != m_SharedMaterials.Length)
            {
                var resized = new Material[m_SharedMaterials.Length];
                Array.Copy(m_InstancedMaterials, resized, Math.Min(resized.Length, m_InstancedMaterials.Length));
                m_InstancedMaterials = resized;
            }
            var shared = m_SharedMaterials[index];
            if (shared == null) return null;
            if (ReferenceEquals(m_InstancedMaterials[index], shared)) return shared;
            var instance = new Material(shared);
            instance.name = shared.name + " (Instance)";
            m_SharedMaterials = (Material[])m_SharedMaterials.Clone();
            m_SharedMaterials[index] = instance;
            m_InstancedMaterials[index] = instance;
            return instance;
        }
    }

    /// <summary>
    /// Adds nothing to Renderer here; Unity's MeshRenderer has members of its own, such as
    /// additionalVertexStreams.
    /// </summary>
    public class MeshRenderer : Renderer
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Vector2 m_Size;
        [SerializeField] private bool m_SizeSet;

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool flipX { get; set; }
        [field: SerializeField] public bool flipY { get; set; }

        public Vector2 size
        {
            get
            {
                if (m_SizeSet) return m_Size;
                if (sprite == null) return Vector2.zero;
                var r = sprite.rect;
                return new Vector2(r.width / sprite.pixelsPerUnit, r.height / sprite.pixelsPerUnit);
            }
            set
            {
                m_Size = value;
                m_SizeSet = true;
            }
        }
    }

    public class Light : Behaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
    }

    /// <summary>
    /// Holds only enabled in this stub; Unity's Collider also has isTrigger, bounds and
    /// sharedMaterial.
    /// </summary>
    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
    }
}
