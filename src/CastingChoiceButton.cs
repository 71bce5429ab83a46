/*
 * Fills one option button in the casting choice panel from the panel's lookup, as a label or a
 * tinted icon, and makes a click report its option to the given callback; disabling the button
 * removes that handler.
 */
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CastingChoiceButton : MonoBehaviour
    {
        public XButton Button { get { return ProxyButton.Instance; } }

        public ProxyButton ProxyButton;

        public Image Icon;

        // Called by the parent panel
        public void Init(CastingChoicePanel panel, CastingChoice option, Action<CastingChoice> callback)
        {
            // Returns before showing anything when the panel, its lookup, the proxy button or the
            // callback is missing.
            if (!XDebug.Verify(panel != null && panel.Lookup != null && ProxyButton != null && callback != null))
            {
                return;
            }

            gameObject.SetActive(true);

            CastingChoicePanel.ChoiceData data = panel.Lookup[option];
            // Entries without a string key, such as the icon-only ones, get an empty label.
            ProxyButton.Text = !string.IsNullOrEmpty(data.StringKey) ? Localization.Get(data.StringKey) : "";

            if (XDebug.Verify(Icon != null))
            {
                // The icon is shown and tinted only when the entry has a sprite.
                Icon.gameObject.SetActive(data.Icon != null);
                if (data.Icon != null)
                {
                    Icon.sprite = data.Icon;
                    Icon.color = data.Color;
                }
            }

            ProxyButton.SetButtonClickHandler(() =>
            {
                callback(option);
            });
        }

        public void OnDisable()
        {
            if (XDebug.Verify(ProxyButton != null))
            {
                // Clears the handler so a hidden or reused button cannot fire the previous
                // option's callback.
                ProxyButton.SetButtonClickHandler(null);
            }
        }
    }
}
