/*
 * Read-only inputs for building a card's text: editor mode, which ability is highlighted, font
 * sizes and area height, flavor materials and a broken-stealth flag.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface IBuildCardTextData
    {
        bool IsEditor { get; }
        /// <summary>
        /// HighlightedAbilityIndex picks the ability drawn with HighlightedAbilityFlavorMaterial
        /// instead of FlavorMaterial.
        /// </summary>
        int HighlightedAbilityIndex { get; }
        float CardTextFontSize { get; }
        float CardTextMinFontSize { get; }
        float CardTextAreaHeight { get; }
        Material FlavorMaterial { get; }
        Material HighlightedAbilityFlavorMaterial { get; }
        bool HasBrokenStealth { get; }
    }
}
