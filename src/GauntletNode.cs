/*
 * A list item that shows an image, a label and at most one status icon, and runs a stored action
 * on a left click. Interactable is mirrored onto any Button on the same object, and clicks are
 * ignored while it is off. The image comes either from a texture shown whole or from an art id
 * that is loaded and cropped to ImageAspectRatio.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// An XScrollListItem whose click runs the action set with SetClickAction while the node is
    /// interactable. The icon objects are shown one at a time according to IconStyle.
    /// </summary>
    public class GauntletNode : XScrollListItem
    {
        public enum IconStyle
        {
            None,
            Progress,
            Check,
            Won,
            Lose,
        }

        public RawImage Image;
        public GameObject ProgressIcon;
        public GameObject CheckIcon;
        public GameObject WonIcon;
        public GameObject LoseIcon;
        /// <summary>
        /// Width-to-height ratio passed to GetUVRect when SetImage picks the crop for an art id.
        /// </summary>
        public float ImageAspectRatio = 1f;

        private Action clickAction;

        public IconStyle Icon { get; private set; }

        public override bool Interactable
        {
            get { return base.Interactable; }
            set
            {
                // The Button's own flag is kept in step so its look matches; a node without a
                // Button just stores the value.
                base.Interactable = value;
                Button button = GetComponent<Button>();
                if (button != null)
                    button.interactable = value;
            }
        }

        public void SetClickAction(Action action)
        {
            clickAction = action;
        }

        /// <summary>
        /// Runs the action as if the node had been clicked, whether or not it is interactable.
        /// </summary>
        public void Activate(Action action)
        {
            // The stored clickAction is not used here; only the given action runs, and a null
            // action does nothing.
            if (action != null)
                action();
        }

        public override void OnPointerClick(PointerEventData eventData)
        {
            // Buttons other than the left one are ignored, while a null event is let through like
            // a left click.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
                return;
            if (!Interactable)
                return;

            // The base item handles the click first, and the stored action runs after it.
            base.OnPointerClick(eventData);

            if (clickAction != null)
                clickAction();
        }

        public void SetIcon(IconStyle style)
        {
            Icon = style;
            // Only the matching icon is shown and the rest are hidden; None hides all four, and
            // unassigned icons are skipped.
            if (ProgressIcon != null) ProgressIcon.SetActive(style == IconStyle.Progress);
            if (CheckIcon != null) CheckIcon.SetActive(style == IconStyle.Check);
            if (WonIcon != null) WonIcon.SetActive(style == IconStyle.Won);
            if (LoseIcon != null) LoseIcon.SetActive(style == IconStyle.Lose);
        }

        public void SetImage(Texture2D texture)
        {
            if (XDebug.Verify(Image != null))
            {
                Image.texture = texture;
                // A plain texture is shown whole, which clears any crop left over from an art
                // image.
                Image.uvRect = new Rect(0f, 0f, 1f, 1f);
            }
        }

        /// <summary>
        /// An invalid art id leaves the current image.
        /// </summary>
        public void SetImage(GUID art)
        {
            if (XDebug.Verify(Image != null) && art.IsValid)
            {
                // A texture that fails to load also leaves the current image in place.
                Texture2D texture = CardUtil.LoadTexture(art, ArtTextureQuality.Default);
                if (texture != null)
                {
                    Image.texture = texture;
                    Image.uvRect = ArtDatabase.Instance.GetUVRect(art, texture, ImageAspectRatio, false);
                }
            }
        }

        public void SetLabel(string text)
        {
            // Null text clears the label instead of failing.
            if (XDebug.Verify(Label != null))
                Label.Text = text ?? "";
        }

        public void SetLabelFontSize(int fontSize, int maxFontSize)
        {
            // Both sizes are set together; a missing Label fails the verify and nothing changes.
            if (XDebug.Verify(Label != null))
            {
                Label.FontSize = fontSize;
                Label.MaxFontSize = maxFontSize;
            }
        }
    }
}
