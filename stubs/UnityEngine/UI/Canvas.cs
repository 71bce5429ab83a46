// Stand-in for Unity's UI-side engine types (Unity engine API): Canvas, CanvasGroup, CanvasRenderer, Font, UIVertex, ICanvasRaycastFilter, RectTransformUtility.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public sealed class Canvas : Behaviour
    {
        // Sorting layers known by name; "Default" is id 0 like Unity, other names get ids on first use.
        private static readonly Dictionary<string, int> s_LayerIds = new Dictionary<string, int> { { "Default", 0 } };
        private static readonly Dictionary<int, string> s_LayerNames = new Dictionary<int, string> { { 0, "Default" } };

        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private float m_PlaneDistance = 100f;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] private bool m_PixelPerfect;

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
        public Camera worldCamera { get { return m_Camera; } set { m_Camera = value; } }
        public float planeDistance { get { return m_PlaneDistance; } set { m_PlaneDistance = value; } }
        public bool overrideSorting { get { return m_OverrideSorting; } set { m_OverrideSorting = value; } }
        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }
        public int sortingLayerID { get { return m_SortingLayerID; } set { m_SortingLayerID = value; } }
        public bool pixelPerfect { get { return m_PixelPerfect; } set { m_PixelPerfect = value; } }
        public float referencePixelsPerUnit { get { return m_ReferencePixelsPerUnit; } set { m_ReferencePixelsPerUnit = value; } }

        public string sortingLayerName
        {
            get
            {
                string name;
                return s_LayerNames.TryGetValue(m_SortingLayerID, out name) ? name : "Default";
            }
            set
            {
                // Unity does not add sorting layers at runtime, since they come from the project
                // settings; this stub instead gives an unknown name the next free id, so setting
                // "UI" when only "Default" is known gives id 1.
                string name = value ?? "Default";
                int id;
                if (!s_LayerIds.TryGetValue(name, out id))
                {
                    id = s_LayerIds.Count;
                    s_LayerIds[name] = id;
                    s_LayerNames[id] = name;
                }
                m_SortingLayerID = id;
            }
        }

        // Scale factor of a root canvas; a nested canvas uses its root's.
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                return root != null && root != this ? root.scaleFactor : m_ScaleFactor;
            }
            set { m_ScaleFactor = value > 0f ? value : 1f; }
        }

        public bool isRootCanvas
        {
            get { return FindParentCanvas(transform.parent) == null; }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Canvas parent = FindParentCanvas(transform.parent);
                while (parent != null)
                {
                    root = parent;
                    parent = FindParentCanvas(parent.transform.parent);
                }
                return root;
            }
        }

        public Rect pixelRect
        {
            get
            {
                if (renderMode != RenderMode.ScreenSpaceOverlay && worldCamera != null)
                    return worldCamera.pixelRect;
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }

        private static Canvas FindParentCanvas(Transform t)
        {
            while (t != null)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled)
                    return c;
                t = t.parent;
            }
            return null;
        }

        // Rebuilds the geometry of UI graphics changed since the last update.
        public static void ForceUpdateCanvases()
        {
            UnityEngine.UI.Graphic.RebuildDirty();
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha { get { return m_Alpha; } set { m_Alpha = Mathf.Clamp01(value); } }
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public bool blocksRaycasts { get { return m_BlocksRaycasts; } set { m_BlocksRaycasts = value; } }
        public bool ignoreParentGroups { get { return m_IgnoreParentGroups; } set { m_IgnoreParentGroups = value; } }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return blocksRaycasts;
        }
    }

    /// <summary>
    /// Only keeps the colour, cull flag, material and texture set on it; Unity's CanvasRenderer
    /// also takes geometry through SetMesh and draws it.
    /// </summary>
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private bool m_Cull;
        private Material m_Material;
        private Texture m_Texture;

        public bool cull { get { return m_Cull; } set { m_Cull = value; } }

        public void SetColor(Color color) { m_Color = color; }
        public Color GetColor() { return m_Color; }
        public void SetAlpha(float alpha) { m_Color.a = alpha; }
        public float GetAlpha() { return m_Color.a; }
        public void SetMaterial(Material material, Texture texture) { m_Material = material; m_Texture = texture; }
        public Material GetMaterial() { return m_Material; }
        public void SetTexture(Texture texture) { m_Texture = texture; }
        public void Clear() { m_Material = null; m_Texture = null; }
    }

    public sealed class Font : Object
    {
        public Font() { }

        public Font(string name)
        {
            this.name = name;
        }

        public int fontSize { get; private set; }
        /// <summary>
        /// Fixed at true in this stub; Unity reports false for a font that isn't dynamic.
        /// </summary>
        public bool dynamic { get { return true; } }
    }

    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        private static readonly Color32 s_DefaultColor = new Color32(255, 255, 255, 255);
        private static readonly Vector4 s_DefaultTangent = new Vector4(1.0f, 0.0f, 0.0f, -1.0f);

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = s_DefaultTangent,
            color = s_DefaultColor,
            uv0 = Vector4.zero,
            uv1 = Vector4.zero,
            uv2 = Vector4.zero,
            uv3 = Vector4.zero
        };
    }

    // Screen/world/local conversions on a RectTransform's plane; a null camera means screen space overlay (screen = world xy).
    public static class RectTransformUtility
    {
        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null)
                return cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
            Vector3 pos = new Vector3(screenPos.x, screenPos.y, -100f);
            return new Ray(pos, Vector3.forward);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
                return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denom) < 1e-6f)
                return false;
            float dist = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            if (dist < 0f)
                return false;
            worldPoint = ray.origin + ray.direction * dist;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 worldPoint;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out worldPoint))
                return false;
            Vector3 local = rect.InverseTransformPoint(worldPoint);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local))
                return false;
            return rect.rect.Contains(local);
        }
    }
}
