// Stand-in for UnityEngine.UI.Text and its generator (Unity API): Text, TextGenerator, TextGenerationSettings; layout is a monospace estimate (glyph width = half the font size).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;

        internal bool SameAs(TextGenerationSettings o)
        {
            return font == o.font && color == o.color && fontSize == o.fontSize && lineSpacing == o.lineSpacing
                && richText == o.richText && scaleFactor == o.scaleFactor && fontStyle == o.fontStyle
                && textAnchor == o.textAnchor && resizeTextForBestFit == o.resizeTextForBestFit
                && resizeTextMinSize == o.resizeTextMinSize && resizeTextMaxSize == o.resizeTextMaxSize
                && verticalOverflow == o.verticalOverflow && horizontalOverflow == o.horizontalOverflow
                && generationExtents == o.generationExtents && pivot == o.pivot;
        }
    }

    // Lays text out as fixed-width glyphs: one quad (4 vertices) per character of the string, empty quads for spaces, line breaks and rich-text tags.
    public sealed class TextGenerator
    {
        internal const float GlyphWidth = 0.5f;
        internal const float LineHeight = 1.15f;

        private readonly List<UIVertex> m_Verts = new List<UIVertex>();
        private string m_LastString;
        private TextGenerationSettings m_LastSettings;
        private bool m_HasGenerated;
        private int m_LineCount;
        private int m_FontSizeUsed;
        private Rect m_Extents;

        public TextGenerator() { }
        /// <summary>
        /// The capacity argument is ignored in this stub; Unity uses it to size the generator's
        /// vertex and character buffers up front.
        /// </summary>
        public TextGenerator(int initialCapacity) { }

        public IList<UIVertex> verts { get { return m_Verts; } }
        public int vertexCount { get { return m_Verts.Count; } }
        public int characterCount { get { return m_Verts.Count / 4; } }
        /// <summary>
        /// This stub counts every generated character, because lines past the rect are never cut
        /// off; Unity counts only the characters on the lines that remain visible.
        /// </summary>
        public int characterCountVisible { get { return characterCount; } }
        public int lineCount { get { return m_LineCount; } }
        public int fontSizeUsedForBestFit { get { return m_FontSizeUsed; } }
        public Rect rectExtents { get { return m_Extents; } }

        public void Invalidate()
        {
            m_HasGenerated = false;
        }

        /// <summary>
        /// In this stub the context object is ignored and nothing is logged; Unity reports font
        /// problems as warnings tied to that object.
        /// </summary>
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context)
        {
            return Populate(str, settings);
        }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            if (m_HasGenerated && str == m_LastString && settings.SameAs(m_LastSettings))
                return true;
            m_LastString = str;
            m_LastSettings = settings;
            m_HasGenerated = true;
            Generate(str ?? "", settings);
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            settings.resizeTextForBestFit = false;
            settings.updateBounds = true;
            Populate(str, settings);
            return m_Extents.width;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            settings.resizeTextForBestFit = false;
            settings.updateBounds = true;
            Populate(str, settings);
            return m_Extents.height;
        }

        /// <summary>
        /// This stub never reads the font, fontStyle or alignByGeometry, and with Truncate vertical
        /// overflow it still emits every line, even those below the rect; Unity shapes glyphs from
        /// the font and drops lines that do not fit under Truncate.
        /// </summary>
        private void Generate(string str, TextGenerationSettings settings)
        {
            float scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            Vector2 extents = settings.generationExtents;
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && extents.x > 0f;
            int size = settings.fontSize;

            if (settings.resizeTextForBestFit)
            {
                size = settings.resizeTextMaxSize;
                while (size > settings.resizeTextMinSize)
                {
                    TextLayout.Result trial = TextLayout.Lay(str, size, settings.lineSpacing, settings.richText, wrap ? extents.x : 0f);
                    if (trial.Width <= extents.x + 0.001f && trial.Height <= extents.y + 0.001f)
                        break;
                    size--;
                }
            }
            m_FontSizeUsed = size;

            TextLayout.Result layout = TextLayout.Lay(str, size, settings.lineSpacing, settings.richText, wrap ? extents.x : 0f);
            m_LineCount = layout.LineCount;

            // Place the block inside the rect by the anchor; coordinates are relative to the pivot.
            Vector2 anchor = Text.GetTextAnchorPivot(settings.textAnchor);
            float rectLeft = -settings.pivot.x * extents.x;
            float rectBottom = -settings.pivot.y * extents.y;
            float top = rectBottom + extents.y - (extents.y - layout.Height) * (1f - anchor.y);

            m_Verts.Clear();
            Color32 col = settings.color;
            float glyphW = size * TextGenerator.GlyphWidth;
            float lineH = size * TextGenerator.LineHeight * (settings.lineSpacing > 0f ? settings.lineSpacing : 1f);
            for (int i = 0; i < layout.Chars.Length; ++i)
            {
                TextLayout.Glyph g = layout.Chars[i];
                float lineLeft = rectLeft + (extents.x - layout.LineWidths[g.Line]) * anchor.x;
                float x0 = lineLeft + g.X;
                float yTop = top - g.Line * lineH;
                float x1 = g.Visible ? x0 + glyphW : x0;
                float y0 = g.Visible ? yTop - size : yTop;
                AddVert(x0 * scale, yTop * scale, col, 0f, 1f);
                AddVert(x1 * scale, yTop * scale, col, 1f, 1f);
                AddVert(x1 * scale, y0 * scale, col, 1f, 0f);
                AddVert(x0 * scale, y0 * scale, col, 0f, 0f);
            }

            float left = rectLeft + (extents.x - layout.Width) * anchor.x;
            m_Extents = new Rect(left * scale, (top - layout.Height) * scale, layout.Width * scale, layout.Height * scale);
        }

        private void AddVert(float x, float y, Color32 color, float u, float v)
        {
            UIVertex vert = UIVertex.simpleVert;
            vert.position = new Vector3(x, y, 0f);
            vert.color = color;
            vert.uv0 = new Vector4(u, v, 0f, 0f);
            m_Verts.Add(vert);
        }
    }

    internal static class TextLayout
    {
        internal struct Glyph
        {
            public int Line;
            public float X;
            public bool Visible;
        }

        internal sealed class Result
        {
            public Glyph[] Chars;
            public float[] LineWidths;
            public int LineCount;
            public float Width;
            public float Height;
        }

        internal static bool IsTag(string s, int i, out int end)
        {
            end = -1;
            if (s[i] != '<')
                return false;
            int close = s.IndexOf('>', i + 1);
            if (close < 0 || close == i + 1)
                return false;
            string inner = s.Substring(i + 1, close - i - 1).TrimStart('/');
            if (inner.Length == 0 || !(char.IsLetter(inner[0]) || inner[0] == '#'))
                return false;
            end = close;
            return true;
        }

        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0)
                return s ?? "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; ++i)
            {
                int end;
                if (IsTag(s, i, out end))
                {
                    i = end;
                    continue;
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // Greedy word wrap at maxWidth (0 = no wrap); widths in the same units as fontSize.
        internal static Result Lay(string s, float fontSize, float lineSpacing, bool richText, float maxWidth)
        {
            s = s ?? "";
            float glyphW = fontSize * TextGenerator.GlyphWidth;
            float lineH = fontSize * TextGenerator.LineHeight * (lineSpacing > 0f ? lineSpacing : 1f);
            Glyph[] chars = new Glyph[s.Length];
            List<float> widths = new List<float>();
            int line = 0;
            float x = 0f;
            float lineWidth = 0f;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int end;
                if (richText && IsTag(s, i, out end))
                {
                    for (int k = i; k <= end; ++k)
                        chars[k] = new Glyph { Line = line, X = x, Visible = false };
                    i = end + 1;
                    continue;
                }
                if (c == '\n')
                {
                    chars[i] = new Glyph { Line = line, X = x, Visible = false };
                    widths.Add(lineWidth);
                    line++;
                    x = 0f;
                    lineWidth = 0f;
                    i++;
                    continue;
                }
                if (char.IsWhiteSpace(c))
                {
                    chars[i] = new Glyph { Line = line, X = x, Visible = false };
                    x += glyphW;
                    i++;
                    continue;
                }

                // A word: measure its visible width to decide whether it starts a new line.
                int wordEnd = i;
                float wordWidth = 0f;
                while (wordEnd < s.Length && !char.IsWhiteSpace(s[wordEnd]))
                {
                    int tagEnd;
                    if (richText && IsTag(s, wordEnd, out tagEnd))
                    {
                        wordEnd = tagEnd + 1;
                        continue;
                    }
                    wordWidth += glyphW;
                    wordEnd++;
                }
                if (maxWidth > 0f && x > 0f && x + wordWidth > maxWidth + 0.001f)
                {
                    widths.Add(lineWidth);
                    line++;
                    x = 0f;
                    lineWidth = 0f;
                }
                while (i < wordEnd)
                {
                    int tagEnd;
                    if (richText && IsTag(s, i, out tagEnd))
                    {
                        for (int k = i; k <= tagEnd; ++k)
                            chars[k] = new Glyph { Line = line, X = x, Visible = false };
                        i = tagEnd + 1;
                        continue;
                    }
                    if (maxWidth > 0f && x > 0f && x + glyphW > maxWidth + 0.001f)
                    {
                        widths.Add(lineWidth);
                        line++;
                        x = 0f;
                        lineWidth = 0f;
                    }
                    chars[i] = new Glyph { Line = line, X = x, Visible = true };
                    x += glyphW;
                    lineWidth = x;
                    i++;
                }
            }
            widths.Add(lineWidth);

            Result r = new Result();
            r.Chars = chars;
            r.LineWidths = widths.ToArray();
            r.LineCount = s.Length == 0 ? 0 : widths.Count;
            float max = 0f;
            foreach (float w in widths)
                max = Mathf.Max(max, w);
            r.Width = max;
            r.Height = r.LineCount == 0 ? 0f : (r.LineCount - 1) * lineH + fontSize;
            return r;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private bool m_BestFit;
        [SerializeField] private int m_MinSize = 10;
        [SerializeField] private int m_MaxSize = 40;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private bool m_AlignByGeometry;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        [SerializeField] private float m_LineSpacing = 1.0f;
        [SerializeField] protected string m_Text = string.Empty;

        [NonSerialized] private TextGenerator m_TextCache;
        [NonSerialized] private TextGenerator m_TextCacheForLayout;

        protected Text() { }

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text))
                        return;
                    m_Text = "";
                    SetVerticesDirty();
                }
                else if (m_Text != value)
                {
                    m_Text = value;
                    SetVerticesDirty();
                    SetLayoutDirty();
                }
            }
        }

        public Font font { get { return m_Font; } set { if (m_Font != value) { m_Font = value; SetAllDirty(); } } }
        public int fontSize { get { return m_FontSize; } set { if (m_FontSize != value) { m_FontSize = value; SetVerticesDirty(); } } }
        public FontStyle fontStyle { get { return m_FontStyle; } set { if (m_FontStyle != value) { m_FontStyle = value; SetVerticesDirty(); } } }
        public TextAnchor alignment { get { return m_Alignment; } set { if (m_Alignment != value) { m_Alignment = value; SetVerticesDirty(); } } }
        public bool alignByGeometry { get { return m_AlignByGeometry; } set { m_AlignByGeometry = value; SetVerticesDirty(); } }
        public bool supportRichText { get { return m_RichText; } set { if (m_RichText != value) { m_RichText = value; SetVerticesDirty(); } } }
        public bool resizeTextForBestFit { get { return m_BestFit; } set { if (m_BestFit != value) { m_BestFit = value; SetVerticesDirty(); } } }
        public int resizeTextMinSize { get { return m_MinSize; } set { if (m_MinSize != value) { m_MinSize = value; SetVerticesDirty(); } } }
        public int resizeTextMaxSize { get { return m_MaxSize; } set { if (m_MaxSize != value) { m_MaxSize = value; SetVerticesDirty(); } } }
        public HorizontalWrapMode horizontalOverflow { get { return m_HorizontalOverflow; } set { if (m_HorizontalOverflow != value) { m_HorizontalOverflow = value; SetVerticesDirty(); } } }
        public VerticalWrapMode verticalOverflow { get { return m_VerticalOverflow; } set { if (m_VerticalOverflow != value) { m_VerticalOverflow = value; SetVerticesDirty(); } } }
        public float lineSpacing { get { return m_LineSpacing; } set { if (m_LineSpacing != value) { m_LineSpacing = value; SetVerticesDirty(); } } }

        // Populated for the current text and rect whenever read, as after Unity's canvas update.
        public TextGenerator cachedTextGenerator
        {
            get
            {
                if (m_TextCache == null)
                    m_TextCache = new TextGenerator();
                RectTransform rt = rectTransform;
                Vector2 extents = rt != null ? rt.rect.size : Vector2.zero;
                m_TextCache.Populate(m_Text, GetGenerationSettings(extents));
                return m_TextCache;
            }
        }

        public TextGenerator cachedTextGeneratorForLayout
        {
            get
            {
                if (m_TextCacheForLayout == null)
                    m_TextCacheForLayout = new TextGenerator();
                return m_TextCacheForLayout;
            }
        }

        /// <summary>
        /// This stub never looks at the font here; Unity returns the texture of the font's material
        /// first, when a font is set.
        /// </summary>
        public override Texture mainTexture
        {
            get
            {
                if (material != null && material.mainTexture != null)
                    return material.mainTexture;
                return base.mainTexture;
            }
        }

        /// <summary>
        /// This stub always uses the canvas scale factor; Unity does so only for dynamic fonts, or
        /// when no font is set, and otherwise divides the font's own size by fontSize.
        /// </summary>
        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                return c != null ? c.scaleFactor : 1f;
            }
        }

        /// <summary>
        /// This stub copies fontSize and the best-fit limits whatever the font; Unity copies them
        /// only for dynamic fonts and leaves them at zero for other fonts.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            TextGenerationSettings settings = new TextGenerationSettings();
            settings.generationExtents = extents;
            settings.fontSize = m_FontSize;
            settings.resizeTextMinSize = m_MinSize;
            settings.resizeTextMaxSize = m_MaxSize;
            settings.textAnchor = m_Alignment;
            settings.alignByGeometry = m_AlignByGeometry;
            settings.scaleFactor = pixelsPerUnit;
            settings.color = color;
            settings.font = m_Font;
            RectTransform rt = rectTransform;
            settings.pivot = rt != null ? rt.pivot : new Vector2(0.5f, 0.5f);
            settings.richText = m_RichText;
            settings.lineSpacing = m_LineSpacing;
            settings.fontStyle = m_FontStyle;
            settings.resizeTextForBestFit = m_BestFit;
            settings.updateBounds = false;
            settings.horizontalOverflow = m_HorizontalOverflow;
            settings.verticalOverflow = m_VerticalOverflow;
            return settings;
        }

        public static Vector2 GetTextAnchorPivot(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.LowerLeft: return new Vector2(0, 0);
                case TextAnchor.LowerCenter: return new Vector2(0.5f, 0);
                case TextAnchor.LowerRight: return new Vector2(1, 0);
                case TextAnchor.MiddleLeft: return new Vector2(0, 0.5f);
                case TextAnchor.MiddleCenter: return new Vector2(0.5f, 0.5f);
                case TextAnchor.MiddleRight: return new Vector2(1, 0.5f);
                case TextAnchor.UpperLeft: return new Vector2(0, 1);
                case TextAnchor.UpperCenter: return new Vector2(0.5f, 1);
                case TextAnchor.UpperRight: return new Vector2(1, 1);
                default: return Vector2.zero;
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
                TextGenerationSettings settings = GetGenerationSettings(Vector2.zero);
                return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, settings) / pixelsPerUnit;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float width = rt != null ? rt.rect.size.x : 0f;
                TextGenerationSettings settings = GetGenerationSettings(new Vector2(width, 0.0f));
                return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, settings) / pixelsPerUnit;
            }
        }

        /// <summary>
        /// This stub builds quads even when no font is set and does not snap them to whole pixels;
        /// Unity returns with an empty mesh when the font is null and offsets the glyphs by a pixel
        /// rounding amount.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
            IList<UIVertex> verts = cachedTextGenerator.verts;
            float unitsPerPixel = 1f / pixelsPerUnit;
            UIVertex[] quad = new UIVertex[4];
            for (int i = 0; i + 3 < verts.Count; i += 4)
            {
                for (int k = 0; k < 4; ++k)
                {
                    quad[k] = verts[i + k];
                    quad[k].position *= unitsPerPixel;
                }
                toFill.AddUIVertexQuad(quad);
            }
        }
    }
}
