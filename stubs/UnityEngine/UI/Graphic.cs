// Stand-in for UnityEngine.UI graphics (Unity UI API): Graphic, MaskableGraphic, VertexHelper, ICanvasElement, CanvasUpdate, GraphicRaycaster, Image, RawImage.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Mimics Unity UI's graphics: setters put a Graphic into a shared static dirty set,
    /// RebuildDirty later regenerates its quad into a VertexHelper and pushes its material to the
    /// CanvasRenderer, and GraphicRaycaster hit-tests graphics by their rects.
    /// </summary>
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    // Vertex and index streams a Graphic fills in OnPopulateMesh.
    public class VertexHelper : IDisposable
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();
        private readonly List<Color32> m_Colors = new List<Color32>();
        private readonly List<Vector4> m_Uv0S = new List<Vector4>();
        private readonly List<Vector4> m_Uv1S = new List<Vector4>();
        private readonly List<Vector4> m_Uv2S = new List<Vector4>();
        private readonly List<Vector4> m_Uv3S = new List<Vector4>();
        private readonly List<Vector3> m_Normals = new List<Vector3>();
        private readonly List<Vector4> m_Tangents = new List<Vector4>();
        private readonly List<int> m_Indices = new List<int>();

        private static readonly Vector4 s_DefaultTangent = new Vector4(1.0f, 0.0f, 0.0f, -1.0f);
        private static readonly Vector3 s_DefaultNormal = Vector3.back;

        public VertexHelper() { }

        public void Clear()
        {
            m_Positions.Clear();
            m_Colors.Clear();
            m_Uv0S.Clear();
            m_Uv1S.Clear();
            m_Uv2S.Clear();
            m_Uv3S.Clear();
            m_Normals.Clear();
            m_Tangents.Clear();
            m_Indices.Clear();
        }

        public void Dispose()
        {
            Clear();
        }

        public int currentVertCount { get { return m_Positions.Count; } }
        public int currentIndexCount { get { return m_Indices.Count; } }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i];
            vertex.color = m_Colors[i];
            vertex.uv0 = m_Uv0S[i];
            vertex.uv1 = m_Uv1S[i];
            vertex.uv2 = m_Uv2S[i];
            vertex.uv3 = m_Uv3S[i];
            vertex.normal = m_Normals[i];
            vertex.tangent = m_Tangents[i];
        }

        public void SetUIVertex(UIVertex vertex, int i)
        {
            m_Positions[i] = vertex.position;
            m_Colors[i] = vertex.color;
            m_Uv0S[i] = vertex.uv0;
            m_Uv1S[i] = vertex.uv1;
            m_Uv2S[i] = vertex.uv2;
            m_Uv3S[i] = vertex.uv3;
            m_Normals[i] = vertex.normal;
            m_Tangents[i] = vertex.tangent;
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uv0S.Add(uv0);
            m_Uv1S.Add(uv1);
            m_Uv2S.Add(uv2);
            m_Uv3S.Add(uv3);
            m_Normals.Add(normal);
            m_Tangents.Add(tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
        {
            AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            AddVert(position, color, uv0, Vector4.zero, s_DefaultNormal, s_DefaultTangent);
        }

        public void AddVert(UIVertex v)
        {
            AddVert(v.position, v.color, v.uv0, v.uv1, v.uv2, v.uv3, v.normal, v.tangent);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int startIndex = currentVertCount;
            for (int i = 0; i < 4; i++)
                AddVert(verts[i]);
            AddTriangle(startIndex, startIndex + 1, startIndex + 2);
            AddTriangle(startIndex + 2, startIndex + 3, startIndex);
        }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            for (int i = 0; i < m_Indices.Count; i++)
            {
                UIVertex v = new UIVertex();
                PopulateUIVertex(ref v, m_Indices[i]);
                stream.Add(v);
            }
        }

        // Adds a quad for a rect with the given uv corners.
        internal void AddQuad(Rect r, Color32 color, Vector4 uv)
        {
            int start = currentVertCount;
            AddVert(new Vector3(r.xMin, r.yMin, 0f), color, new Vector4(uv.x, uv.y, 0f, 0f));
            AddVert(new Vector3(r.xMin, r.yMax, 0f), color, new Vector4(uv.x, uv.w, 0f, 0f));
            AddVert(new Vector3(r.xMax, r.yMax, 0f), color, new Vector4(uv.z, uv.w, 0f, 0f));
            AddVert(new Vector3(r.xMax, r.yMin, 0f), color, new Vector4(uv.z, uv.y, 0f, 0f));
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        private static Material s_DefaultUI;
        // Graphics whose geometry or material changed since they were last rebuilt (see Canvas.ForceUpdateCanvases).
        private static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>();

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        [NonSerialized] private RectTransform m_RectTransform;
        [NonSerialized] private CanvasRenderer m_CanvasRenderer;
        [NonSerialized] private bool m_VertsDirty;
        [NonSerialized] private bool m_MaterialDirty;
        [NonSerialized] private VertexHelper m_VertexHelper;

        protected Graphic() { }

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null)
                    s_DefaultUI = new Material(Shader.Find("UI/Default"));
                return s_DefaultUI;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color.Equals(value))
                    return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        public RectTransform rectTransform
        {
            get
            {
                if (ReferenceEquals(m_RectTransform, null) || m_RectTransform == null)
                    m_RectTransform = GetComponent<RectTransform>();
                return m_RectTransform;
            }
        }

        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (ReferenceEquals(m_CanvasRenderer, null) || m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null)
                        m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public virtual Material defaultMaterial { get { return defaultGraphicMaterial; } }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set
            {
                if (m_Material == value)
                    return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Returns the material unchanged, while Unity passes it through every IMaterialModifier on
        /// the object, such as a Mask, before rendering.
        /// </summary>
        public virtual Material materialForRendering { get { return material; } }

        public virtual Texture mainTexture { get { return Texture2D.whiteTexture; } }

        public virtual void SetNativeSize() { }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Empty in this stub, so layout is never marked for rebuild, whereas Unity queues the rect
        /// through LayoutRebuilder.
        /// </summary>
        public virtual void SetLayoutDirty() { }

        public virtual void SetVerticesDirty()
        {
            m_VertsDirty = true;
            MarkDirty();
        }

        public virtual void SetMaterialDirty()
        {
            m_MaterialDirty = true;
            MarkDirty();
        }

        // Only active graphics wait for a rebuild; OnEnable marks everything dirty again.
        private void MarkDirty()
        {
            if (IsActive())
                s_Dirty.Add(this);
        }

        /// <summary>
        /// Unity rebuilds dirty graphics through CanvasUpdateRegistry before every canvas render;
        /// here rebuilds happen only when this runs. It works on a copied array, so a graphic
        /// marked dirty during its own rebuild waits for the next call.
        /// </summary>
        internal static void RebuildDirty()
        {
            Graphic[] dirty = new Graphic[s_Dirty.Count];
            s_Dirty.CopyTo(dirty);
            s_Dirty.Clear();
            foreach (Graphic g in dirty)
            {
                if (g != null && g.IsActive())
                    g.Rebuild(CanvasUpdate.PreRender);
            }
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender)
                return;
            if (m_VertsDirty)
            {
                UpdateGeometry();
                m_VertsDirty = false;
            }
            if (m_MaterialDirty)
            {
                UpdateMaterial();
                m_MaterialDirty = false;
            }
        }

        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateMaterial()
        {
            canvasRenderer.SetMaterial(materialForRendering, mainTexture);
        }

        // Fills the vertex stream through OnPopulateMesh.
        protected virtual void UpdateGeometry()
        {
            if (m_VertexHelper == null)
                m_VertexHelper = new VertexHelper();
            RectTransform rt = rectTransform;
            // Unity copies the filled helper into a mesh and passes it to canvasRenderer.SetMesh,
            // but this stub keeps the vertices only in m_VertexHelper.
            if (rt != null && rt.rect.width >= 0 && rt.rect.height >= 0)
                OnPopulateMesh(m_VertexHelper);
            else
                m_VertexHelper.Clear();
        }

        // The default mesh: one quad over the pixel-adjusted rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            vh.AddQuad(r, color, new Vector4(0f, 0f, 1f, 1f));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            s_Dirty.Remove(this);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            if (gameObject.activeInHierarchy)
                SetVerticesDirty();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            SetAllDirty();
        }

        protected override void OnDidApplyAnimationProperties()
        {
            SetAllDirty();
        }

        public Rect GetPixelAdjustedRect()
        {
            RectTransform rt = rectTransform;
            // Always the raw rect here, while Unity snaps it to whole pixels through
            // RectTransformUtility.PixelAdjustRect on a pixel-perfect screen-space canvas.
            return rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
        }

        public Vector2 PixelAdjustPoint(Vector2 point)
        {
            // Unity snaps the point to the pixel grid on a pixel-perfect canvas, but this stub
            // returns it unchanged.
            return point;
        }

        // Hit test used by GraphicRaycaster: walks up the hierarchy asking raycast filters (CanvasGroup and custom ones).
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
                return false;

            Transform t = transform;
            bool ignoreParentGroups = false;
            bool continueTraversal = true;
            while (t != null)
            {
                foreach (Component c in t.GetComponents<Component>())
                {
                    Behaviour b = c as Behaviour;
                    if (b != null && !b.isActiveAndEnabled)
                        continue;
                    ICanvasRaycastFilter filter = c as ICanvasRaycastFilter;
                    if (filter == null)
                        continue;

                    CanvasGroup group = c as CanvasGroup;
                    if (group != null)
                    {
                        if (!ignoreParentGroups && group.ignoreParentGroups)
                        {
                            ignoreParentGroups = true;
                            if (!filter.IsRaycastLocationValid(sp, eventCamera))
                                return false;
                        }
                        else if (!ignoreParentGroups)
                        {
                            if (!filter.IsRaycastLocationValid(sp, eventCamera))
                                return false;
                        }
                    }
                    else if (!filter.IsRaycastLocationValid(sp, eventCamera))
                    {
                        return false;
                    }
                }
                if (t.GetComponent<Canvas>() != null && t.GetComponent<Canvas>().overrideSorting)
                    continueTraversal = false;
                t = continueTraversal ? t.parent : null;
            }
            return true;
        }

        // Cross fades finish at once: nothing is drawn over time.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha)
                return;
            Color current = canvasRenderer.GetColor();
            Color result = targetColor;
            if (!useRGB)
                result = new Color(current.r, current.g, current.b, targetColor.a);
            else if (!useAlpha)
                result = new Color(targetColor.r, targetColor.g, targetColor.b, current.a);
            canvasRenderer.SetColor(result);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [Serializable]
        public class CullStateChangedEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_Maskable = true;
        [SerializeField] private CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();

        protected MaskableGraphic() { }

        public bool maskable
        {
            get { return m_Maskable; }
            set
            {
                if (value == m_Maskable)
                    return;
                m_Maskable = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Nothing in this stub ever invokes this event, whereas Unity raises it when a RectMask2D
        /// culls or unculls the graphic.
        /// </summary>
        public CullStateChangedEvent onCullStateChanged { get { return m_OnCullStateChanged; } set { m_OnCullStateChanged = value; } }

        public virtual Material GetModifiedMaterial(Material baseMaterial)
        {
            // Unity adds stencil state here for a maskable graphic under a Mask, but this stub
            // returns the base material as it is.
            return baseMaterial;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        [SerializeField] private bool m_IgnoreReversedGraphics = true;
        /// <summary>
        /// Stored only: this stub never lets 2D or 3D physics objects block UI hits, as Unity does
        /// when this is not None.
        /// </summary>
        [SerializeField] private BlockingObjects m_BlockingObjects = BlockingObjects.None;

        protected GraphicRaycaster() { }

        public bool ignoreReversedGraphics { get { return m_IgnoreReversedGraphics; } set { m_IgnoreReversedGraphics = value; } }
        public BlockingObjects blockingObjects { get { return m_BlockingObjects; } set { m_BlockingObjects = value; } }

        private Canvas canvas { get { return GetComponent<Canvas>(); } }

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null))
                    return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override int sortOrderPriority
        {
            get
            {
                Canvas c = canvas;
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : base.sortOrderPriority;
            }
        }

        public override int renderOrderPriority
        {
            get
            {
                Canvas c = canvas;
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.rootCanvas.sortingOrder : base.renderOrderPriority;
            }
        }

        // Hits every raycast-target graphic of this canvas (not of a canvas nested in it) whose rect holds the pointer; later siblings draw on top (higher depth).
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null)
                return;
            Camera cam = eventCamera;
            Vector2 pos = eventData.position;
            Graphic[] graphics = c.GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; ++i)
            {
                Graphic g = graphics[i];
                if (!g.raycastTarget || !g.IsActive() || g.rectTransform == null || g.canvas != c)
                    continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pos, cam))
                    continue;
                if (!g.Raycast(pos, cam))
                    continue;

                float distance = 0f;
                Vector3 worldPos;
                RectTransformUtility.ScreenPointToWorldPointInRectangle(g.rectTransform, pos, cam, out worldPos);
                if (cam != null)
                {
                    Transform camT = cam.transform;
                    if (ignoreReversedGraphics && Vector3.Dot(camT.forward, g.transform.forward) <= 0f)
                        continue;
                    distance = Vector3.Dot(camT.forward, worldPos - camT.position);
                    if (distance < 0f)
                        continue;
                }

                // Unity sorts hits by the renderer's absolute depth, highest first, before
                // appending them. This stub appends them in hierarchy order and uses the index in
                // GetComponentsInChildren as the depth.
                RaycastResult result = new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = distance,
                    screenPosition = pos,
                    worldPosition = worldPos,
                    worldNormal = -g.transform.forward,
                    index = resultAppendList.Count,
                    depth = i,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = c.sortingOrder
                };
                resultAppendList.Add(result);
            }
        }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }

        [SerializeField] private Sprite m_Sprite;
        [NonSerialized] private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1.0f;
        [SerializeField] private bool m_FillClockwise = true;
        [SerializeField] private int m_FillOrigin;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1.0f;

        protected Image() { }

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (m_Sprite == value)
                    return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Sprite overrideSprite
        {
            get { return activeSprite; }
            set
            {
                if (m_OverrideSprite == value)
                    return;
                m_OverrideSprite = value;
                SetAllDirty();
            }
        }

        private Sprite activeSprite { get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; } }

        public Type type { get { return m_Type; } set { if (m_Type != value) { m_Type = value; SetVerticesDirty(); } } }
        public bool preserveAspect { get { return m_PreserveAspect; } set { if (m_PreserveAspect != value) { m_PreserveAspect = value; SetVerticesDirty(); } } }
        public bool fillCenter { get { return m_FillCenter; } set { if (m_FillCenter != value) { m_FillCenter = value; SetVerticesDirty(); } } }
        public FillMethod fillMethod { get { return m_FillMethod; } set { if (m_FillMethod != value) { m_FillMethod = value; SetVerticesDirty(); m_FillOrigin = 0; } } }
        public float fillAmount { get { return m_FillAmount; } set { float v = Mathf.Clamp01(value); if (m_FillAmount != v) { m_FillAmount = v; SetVerticesDirty(); } } }
        public bool fillClockwise { get { return m_FillClockwise; } set { if (m_FillClockwise != value) { m_FillClockwise = value; SetVerticesDirty(); } } }
        public int fillOrigin { get { return m_FillOrigin; } set { if (m_FillOrigin != value) { m_FillOrigin = value; SetVerticesDirty(); } } }
        public float pixelsPerUnitMultiplier { get { return m_PixelsPerUnitMultiplier; } set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); } }

        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = 100;
                if (activeSprite != null)
                    spritePixelsPerUnit = activeSprite.pixelsPerUnit;
                float referencePixelsPerUnit = 100;
                Canvas c = canvas;
                if (c != null)
                    referencePixelsPerUnit = c.referencePixelsPerUnit;
                return spritePixelsPerUnit / referencePixelsPerUnit;
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (activeSprite == null)
                {
                    if (material != null && material.mainTexture != null)
                        return material.mainTexture;
                    return Texture2D.whiteTexture;
                }
                return activeSprite.texture;
            }
        }

        public virtual float minWidth { get { return 0; } }
        public virtual float minHeight { get { return 0; } }
        public virtual float flexibleWidth { get { return -1; } }
        public virtual float flexibleHeight { get { return -1; } }
        public virtual int layoutPriority { get { return 0; } }

        public virtual float preferredWidth
        {
            get
            {
                if (activeSprite == null)
                    return 0;
                return activeSprite.rect.width / pixelsPerUnit;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                if (activeSprite == null)
                    return 0;
                return activeSprite.rect.height / pixelsPerUnit;
            }
        }

        public override void SetNativeSize()
        {
            if (activeSprite == null || rectTransform == null)
                return;
            float w = activeSprite.rect.width / pixelsPerUnit;
            float h = activeSprite.rect.height / pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
            SetAllDirty();
        }

        // A quad over the rect (kept to the sprite's aspect when asked), cut to fillAmount for a horizontal or vertical fill.
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
            if (activeSprite == null)
            {
                base.OnPopulateMesh(toFill);
                return;
            }

            Rect r = GetPixelAdjustedRect();
            if (m_PreserveAspect && activeSprite.rect.height > 0 && r.height > 0)
            {
                float spriteRatio = activeSprite.rect.width / activeSprite.rect.height;
                float rectRatio = r.width / r.height;
                RectTransform rt = rectTransform;
                if (spriteRatio > rectRatio)
                {
                    float oldHeight = r.height;
                    r.height = r.width * (1.0f / spriteRatio);
                    r.y += (oldHeight - r.height) * rt.pivot.y;
                }
                else
                {
                    float oldWidth = r.width;
                    r.width = r.height * spriteRatio;
                    r.x += (oldWidth - r.width) * rt.pivot.x;
                }
            }

            // Unity takes the sprite's own outer UVs, so an atlas sprite shows only its part of
            // the texture. This stub maps the whole texture, 0 to 1.
            Vector4 uv = new Vector4(0f, 0f, 1f, 1f);
            // Only Horizontal and Vertical fills are cut here. Radial fills draw the full quad,
            // and Sliced and Tiled images draw as Simple with fillCenter ignored, unlike Unity,
            // which builds separate meshes for each.
            if (m_Type == Type.Filled && m_FillAmount < 1f)
            {
                if (m_FillAmount <= 0f)
                    return;
                if (m_FillMethod == FillMethod.Horizontal)
                {
                    float w = r.width * m_FillAmount;
                    if (m_FillOrigin == 1)
                    {
                        r.x += r.width - w;
                        uv.x = 1f - m_FillAmount;
                    }
                    else
                    {
                        uv.z = m_FillAmount;
                    }
                    r.width = w;
                }
                else if (m_FillMethod == FillMethod.Vertical)
                {
                    float h = r.height * m_FillAmount;
                    if (m_FillOrigin == 1)
                    {
                        r.y += r.height - h;
                        uv.y = 1f - m_FillAmount;
                    }
                    else
                    {
                        uv.w = m_FillAmount;
                    }
                    r.height = h;
                }
            }
            toFill.AddQuad(r, color, uv);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        protected RawImage() { }

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture == null)
                {
                    if (material != null && material.mainTexture != null)
                        return material.mainTexture;
                    return Texture2D.whiteTexture;
                }
                return m_Texture;
            }
        }

        public Texture texture
        {
            get { return m_Texture; }
            set
            {
                if (m_Texture == value)
                    return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get { return m_UVRect; }
            set
            {
                if (m_UVRect == value)
                    return;
                m_UVRect = value;
                SetVerticesDirty();
            }
        }

        public override void SetNativeSize()
        {
            Texture tex = mainTexture;
            if (tex == null || rectTransform == null)
                return;
            int w = Mathf.RoundToInt(tex.width * uvRect.width);
            int h = Mathf.RoundToInt(tex.height * uvRect.height);
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            Rect uv = m_UVRect;
            vh.AddQuad(r, color, new Vector4(uv.xMin, uv.yMin, uv.xMax, uv.yMax));
        }
    }
}
