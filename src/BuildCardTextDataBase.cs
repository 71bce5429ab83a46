/*
 * Supplies default card-text settings: not the editor, a highlighted ability index of -1, and no
 * broken stealth. Font sizes, text-area height and flavor materials are read from
 * GameDatabase.UiData on each access, so changes there show up at once. Every member is virtual,
 * so a subclass overrides only the values that differ.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class BuildCardTextDataBase : IBuildCardTextData
  {
    public virtual bool IsEditor
    {
      get { return false; }
    }

    public virtual int HighlightedAbilityIndex
    {
      get { return -1; }
    }

    public virtual float CardTextFontSize
    {
      get { return GameDatabase.UiData.CardFontSize; }
    }

    public virtual float CardTextMinFontSize
    {
      get { return GameDatabase.UiData.CardFontSizeMin; }
    }

    public virtual float CardTextAreaHeight
    {
      get { return GameDatabase.UiData.CardTextAreaHeight; }
    }

    public virtual Material FlavorMaterial
    {
      get { return GameDatabase.UiData.CardFlavorTextMaterial; }
    }

    public virtual Material HighlightedAbilityFlavorMaterial
    {
      get { return GameDatabase.UiData.CardFlavorTextMaterialGray; }
    }

    public virtual bool HasBrokenStealth
    {
      get { return false; }
    }
  }
}
