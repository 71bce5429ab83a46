/*
 * Shows a card's RawImage with either an icon or a text label. SetIconOrText lets the icon win, so
 * text appears only when there is no icon and the string is non-empty; both hide when neither is
 * given.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class VisualHistoryCard : MonoBehaviour
    {
        /// <summary>Receives the rendered card face.</summary>
        public RawImage Image;
        public Image Icon;
        public TMP_Text Text;

        public void SetIconOrText(Sprite icon, string text)
        {
            if (Icon != null)
            {
                Icon.sprite = icon;
                Icon.gameObject.SetActive(icon != null);
            }
            if (Text != null)
            {
                bool showText = icon == null && !string.IsNullOrEmpty(text);
                Text.text = showText ? text : string.Empty;
                Text.gameObject.SetActive(showText);
            }
        }
    }
}
