// Stand-in for the Typogenic text asset (TypogenicText, TTextAlignment; global namespace): holds the text and its style, and measures it with a fixed-advance font model instead of rendering.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum TTextAlignment
{
    Left,
    Center,
    Right,
    Justified,
}

[RequireComponent(typeof(MeshRenderer))]
public class TypogenicText : MonoBehaviour
{
    // Average glyph advance and line height as fractions of Size.
    private const float AdvancePerSize = 0.5f;
    private const float LineHeightPerSize = 1f;

    public string Text = string.Empty;
    public float Size = 16f;
    public float Leading = 0f;
    public float Tracking = 0f;
    // Wrap width in the text's local units; 0 or less means no wrapping.
    public float WordWrap = 0f;
    public TTextAlignment Alignment = TTextAlignment.Left;
    public Color ColorTopLeft = Color.white;
    public Color ColorTopRight = Color.white;
    public Color ColorBottomLeft = Color.white;
    public Color ColorBottomRight = Color.white;

    public void SetColor(Color color)
    {
        ColorTopLeft = color;
        ColorTopRight = color;
        ColorBottomLeft = color;
        ColorBottomRight = color;
    }

    // Height first, then width, as the callers read them.
    public void ComputeTypogenicTextSize(out float height, out float width)
    {
        List<float> lines = Layout(Text, Size);
        width = 0f;
        foreach (float w in lines) width = Math.Max(width, w);
        height = HeightOf(lines.Count, Size);
    }

    public void ComputeTypogenicTextHeight(out float height)
    {
        height = HeightOf(Layout(Text, Size).Count, Size);
    }

    // Joins the strings as lines, then shrinks Size from maxSize toward minSize until the text fits
    // maxHeight (stopping at minSize). Returns the number of laid-out lines.
    public int ComputeTypogenicTextSizeBestFit(List<string> strings, float minSize, float maxSize, float maxHeight, out float height, out float width)
    {
        Text = strings == null ? string.Empty : string.Join("\n", strings);
        if (minSize > maxSize) minSize = maxSize;
        float size = maxSize;
        float step = Math.Max((maxSize - minSize) / 20f, 0.0001f);
        List<float> lines = Layout(Text, size);
        while (size > minSize && HeightOf(lines.Count, size) > maxHeight)
        {
            size = Math.Max(minSize, size - step);
            lines = Layout(Text, size);
        }
        Size = size;
        width = 0f;
        foreach (float w in lines) width = Math.Max(width, w);
        height = HeightOf(lines.Count, size);
        return lines.Count;
    }

    private float HeightOf(int lineCount, float size)
    {
        if (lineCount == 0) return 0f;
        return lineCount * size * LineHeightPerSize + (lineCount - 1) * Leading;
    }

    private float Advance(float size) { return size * AdvancePerSize + Tracking; }

    // Widths of the lines after explicit breaks and word wrapping.
    private List<float> Layout(string text, float size)
    {
        List<float> widths = new List<float>();
        if (string.IsNullOrEmpty(text)) return widths;
        float advance = Advance(size);
        foreach (string paragraph in text.Replace("\r", string.Empty).Split('\n'))
        {
            if (WordWrap <= 0f || advance <= 0f)
            {
                widths.Add(paragraph.Length * advance);
                continue;
            }
            int maxChars = Math.Max(1, (int)Math.Floor(WordWrap / advance));
            int lineLen = 0;
            foreach (string word in paragraph.Split(' '))
            {
                int wordLen = word.Length;
                int needed = lineLen == 0 ? wordLen : lineLen + 1 + wordLen;
                if (lineLen > 0 && needed > maxChars)
                {
                    widths.Add(lineLen * advance);
                    lineLen = 0;
                    needed = wordLen;
                }
                while (needed > maxChars)
                {
                    widths.Add(maxChars * advance);
                    needed -= maxChars;
                }
                lineLen = needed;
            }
            widths.Add(lineLen * advance);
        }
        return widths;
    }
}
