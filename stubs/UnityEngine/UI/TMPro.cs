// Stand-in for TextMesh Pro (TMPro package API): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_Asset, TMP_FontAsset and their enums; sizes are the monospace estimate of UnityEngine.TextLayout.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x1,
        Italic = 0x2,
        Underline = 0x4,
        LowerCase = 0x8,
        UpperCase = 0x10,
        SmallCaps = 0x20,
        Strikethrough = 0x40,
        Superscript = 0x80,
        Subscript = 0x100,
        Highlight = 0x200
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Vector4 m_margin = Vector4.zero;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected float m_lineSpacing;

        [NonSerialized] protected Material m_fontMaterial;
        [NonSerialized] private float m_renderedWidth;
        [NonSerialized] private float m_renderedHeight;
        [NonSerialized] private bool m_isTextOverflowing;
        [NonSerialized] private bool m_meshDirty = true;

        protected TMP_Text() { }

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (m_text == value)
                    return;
                m_text = value ?? string.Empty;
                m_meshDirty = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, bool syncTextInputBox)
        {
            text = sourceText;
        }

        public TMP_FontAsset font { get { return m_fontAsset; } set { if (m_fontAsset != value) { m_fontAsset = value; m_meshDirty = true; SetAllDirty(); } } }

        public virtual Material fontSharedMaterial
        {
            get
            {
                if (m_sharedMaterial != null)
                    return m_sharedMaterial;
                return m_fontAsset != null ? m_fontAsset.material : null;
            }
            set
            {
                if (m_sharedMaterial == value)
                    return;
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        // A per-object copy of the shared material, made on first use like TMP.
        public virtual Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null)
                {
                    Material shared = fontSharedMaterial;
                    if (shared != null)
                        m_fontMaterial = new Material(shared);
                }
                return m_fontMaterial;
            }
            set
            {
                m_fontMaterial = value;
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        public float fontSize { get { return m_fontSize; } set { if (m_fontSize != value) { m_fontSize = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public float fontSizeMin { get { return m_fontSizeMin; } set { if (m_fontSizeMin != value) { m_fontSizeMin = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { if (m_fontSizeMax != value) { m_fontSizeMax = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { if (m_enableAutoSizing != value) { m_enableAutoSizing = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { if (m_fontStyle != value) { m_fontStyle = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { if (m_textAlignment != value) { m_textAlignment = value; SetVerticesDirty(); } } }
        public TextOverflowModes overflowMode { get { return m_overflowMode; } set { if (m_overflowMode != value) { m_overflowMode = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public bool enableWordWrapping { get { return m_enableWordWrapping; } set { if (m_enableWordWrapping != value) { m_enableWordWrapping = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public bool richText { get { return m_isRichText; } set { if (m_isRichText != value) { m_isRichText = value; m_meshDirty = true; SetVerticesDirty(); } } }
        public Vector4 margin { get { return m_margin; } set { if (m_margin != value) { m_margin = value; m_meshDirty = true; SetVerticesDirty(); } } }
        /// <summary>
        /// The count is stored but the layout never reads it, so rendered and overflow sizes still
        /// count every character. TMP instead hides characters past the limit.
        /// </summary>
        public int maxVisibleCharacters { get { return m_maxVisibleCharacters; } set { if (m_maxVisibleCharacters != value) { m_maxVisibleCharacters = value; SetVerticesDirty(); } } }
        public float lineSpacing { get { return m_lineSpacing; } set { if (m_lineSpacing != value) { m_lineSpacing = value; m_meshDirty = true; SetVerticesDirty(); } } }

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public bool isTextOverflowing
        {
            get
            {
                UpdateLayout();
                return m_isTextOverflowing;
            }
        }

        public float renderedWidth
        {
            get
            {
                UpdateLayout();
                return m_renderedWidth;
            }
        }

        public float renderedHeight
        {
            get
            {
                UpdateLayout();
                return m_renderedHeight;
            }
        }

        public virtual float preferredWidth { get { return GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x; } }

        public virtual float preferredHeight
        {
            get
            {
                Vector2 size = RectSize();
                return GetPreferredValues(m_text, size.x > 0f ? size.x : float.PositiveInfinity, float.PositiveInfinity).y;
            }
        }

        public Vector2 GetPreferredValues()
        {
            return GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        }

        public Vector2 GetPreferredValues(float width, float height)
        {
            return GetPreferredValues(m_text, width, height);
        }

        public Vector2 GetPreferredValues(string text)
        {
            return GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        }

        // Size the text needs at its set font size, wrapping at the given width when word wrapping is on.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float marginX = m_margin.x + m_margin.z;
            float marginY = m_margin.y + m_margin.w;
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
            float wrapWidth = m_enableWordWrapping && !float.IsInfinity(width) && width < float.MaxValue ? Mathf.Max(0.0001f, width - marginX) : 0f;
            TextLayout.Result r = TextLayout.Lay(text, size, LineSpacingFactor(), m_isRichText, wrapWidth);
            return new Vector2(r.Width + marginX, r.Height + marginY);
        }

        /// <summary>
        /// Both arguments are ignored and no mesh is built. The stub only reruns its size estimate,
        /// unlike TMP, which regenerates the text geometry.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_meshDirty = true;
            UpdateLayout();
        }

        private float LineSpacingFactor()
        {
            return 1f + m_lineSpacing * 0.01f;
        }

        private Vector2 RectSize()
        {
            RectTransform rt = rectTransform;
            return rt != null ? rt.rect.size : Vector2.zero;
        }

        // Lays the text out in its rect (auto-sizing between min and max when asked) and records the rendered size.
        private void UpdateLayout()
        {
            if (!m_meshDirty)
                return;
            m_meshDirty = false;

            Vector2 rect = RectSize();
            float width = Mathf.Max(0f, rect.x - m_margin.x - m_margin.z);
            float height = Mathf.Max(0f, rect.y - m_margin.y - m_margin.w);
            float wrapWidth = m_enableWordWrapping && width > 0f ? width : 0f;
            float size = m_fontSize;
            TextLayout.Result r;
            if (m_enableAutoSizing)
            {
                size = m_fontSizeMax;
                r = TextLayout.Lay(m_text, size, LineSpacingFactor(), m_isRichText, wrapWidth);
                while (size > m_fontSizeMin && (r.Height > height || (wrapWidth <= 0f && r.Width > width)))
                {
                    size = Mathf.Max(m_fontSizeMin, size - 1f);
                    r = TextLayout.Lay(m_text, size, LineSpacingFactor(), m_isRichText, wrapWidth);
                }
                m_fontSize = size;
            }
            else
            {
                r = TextLayout.Lay(m_text, size, LineSpacingFactor(), m_isRichText, wrapWidth);
            }

            m_isTextOverflowing = r.Height > height + 0.001f || (wrapWidth <= 0f && r.Width > width + 0.001f);
            m_renderedWidth = r.Width;
            m_renderedHeight = r.Height;
            // Every mode other than Overflow only clamps the recorded size to the rect here. No
            // ellipsis is added and no text is truncated or paged, unlike TMP.
            if (m_isTextOverflowing && m_overflowMode != TextOverflowModes.Overflow)
            {
                m_renderedWidth = Mathf.Min(r.Width, width);
                m_renderedHeight = Mathf.Min(r.Height, height);
            }
        }

        public override void SetVerticesDirty()
        {
            m_meshDirty = true;
            base.SetVerticesDirty();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            m_meshDirty = true;
            base.OnRectTransformDimensionsChange();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected TextMeshProUGUI() { }
    }

    public class TextMeshPro : TMP_Text
    {
        protected TextMeshPro() { }
    }
}
