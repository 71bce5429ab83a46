/*
 * Shows a tooltip while the pointer is over this object and hides it when the pointer leaves or
 * the object is disabled. The text comes from the PopulateValues callback when one is set.
 * Otherwise it comes from MouseOverString, which is tried as a localization key first. IsShowing
 * records what ShowTooltip reported, and only that gates hiding.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class MouseOver : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>The tooltip text, or a localization key for it.</summary>
        public string MouseOverString;
        public Vector3 Bias;
        public TextAnchor Alignment = TextAnchor.MiddleCenter;

        /// <summary>When set, fills the tooltip instead of MouseOverString.</summary>
        public Action<UITooltip> PopulateValues;

        public bool IsShowing { get; private set; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // With neither a callback nor text there is nothing to show, so no tooltip is
            // requested and IsShowing is left as it was.
            if (PopulateValues == null && string.IsNullOrEmpty(MouseOverString))
            {
                return;
            }
            IsShowing = TooltipManager<UITooltip>.ShowTooltip(gameObject, Bias, tooltip =>
            {
                if (PopulateValues != null)
                {
                    PopulateValues(tooltip);
                    return true;
                }
                // A string that is not a key is shown as it stands, so MouseOverString may hold
                // either a key or literal text.
                string text = Localization.HasKey(MouseOverString) ? Localization.Get(MouseOverString) : MouseOverString;
                return tooltip.SetValues(text, Alignment);
            });
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hide();
        }

        private void OnDisable()
        {
            hide();
        }

        private void hide()
        {
            // Hiding only after ShowTooltip reported success keeps exit and disable from hiding a
            // tooltip this object never showed.
            if (IsShowing)
            {
                IsShowing = false;
                TooltipManager<UITooltip>.HideTooltip(gameObject);
            }
        }
    }
}
