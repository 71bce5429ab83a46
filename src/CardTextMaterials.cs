/*
 * Tags are a backslash followed by a digit: 0, 1 and 2 mark the default normal, link and glyph
 * materials, and 3, 4 and 5 mark their gray counterparts.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
  // Contains the text material names used when constructing card text.
  public class CardTextMaterials
  {
    public const string DefaultTextMaterial = "\\0";
    public const string DefaultLinkTextMaterial = "\\1";
    public const string DefaultGlyphTextMaterial = "\\2";

    public const string GrayTextMaterial = "\\3";
    public const string GrayLinkTextMaterial = "\\4";
    public const string GrayGlyphTextMaterial = "\\5";

    /// <summary>
    /// One shared instance whose public fields can be changed, so a change is seen by every user of
    /// Default.
    /// </summary>
    public static readonly CardTextMaterials Default = new CardTextMaterials();

    public string NormalTextMaterial = "\\0";
    public string LinkTextMaterial = "\\1";
    public string GlyphTextMaterial = "\\2";

    public static string ReplaceWithGrayMaterials(string text)
    {
      // The gray tags never match a default tag, so the later passes leave earlier results alone;
      // "\0Deal \2" becomes "\3Deal \5".
      text = text.Replace(DefaultTextMaterial, GrayTextMaterial);
      text = text.Replace(DefaultLinkTextMaterial, GrayLinkTextMaterial);
      text = text.Replace(DefaultGlyphTextMaterial, GrayGlyphTextMaterial);
      return text;
    }
  }
}
