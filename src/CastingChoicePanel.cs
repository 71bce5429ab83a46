/*
 * Modal panel that asks the player to pick one of several casting choices. Show fills a column of
 * buttons, one per option, sizes the panel to fit and enters the casting choice modal state. The
 * first button click clears the stored callback, leaves the modal state and reports that option.
 * If the modal state ends while the callback is still held, the panel hides and reports
 * CastingChoice.None instead.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CastingChoicePanel : XPanel
    {
        /// <summary>
        /// Display settings for one option: a localization key for the label, or an icon sprite
        /// with its tint.
        /// </summary>
        public class ChoiceData
        {
            public string StringKey;
            public Sprite Icon;
            public Color Color = Color.white;
        }

        public RectTransform TitleRect;
        public Text Title;
        public RectTransform ButtonsPanel;
        public CastingChoiceButton ButtonPrefab;
        public Sprite[] Sprites;

        const float DefaultButtonSpacing = 24;

        public float TitleHeight = 112;
        public float ButtonHeight = 80;
        /// <summary>
        /// Built by initLookup on the first Show and read by each button's Init.
        /// </summary>
        public Dictionary<CastingChoice, ChoiceData> Lookup = null;
        /// <summary>
        /// Held only while a choice is pending and cleared on click, so the choice is reported
        /// once.
        /// </summary>
        Action<CastingChoice> callback = null;

        public void Awaken()
        {
            Hide(true);
        }

        public void Show(string title, List<CastingChoice> options, Action<CastingChoice> callback)
        {
            // A choice needs a non-empty title and at least two options.
            if (!XDebug.Verify(!string.IsNullOrEmpty(title) && ButtonsPanel != null && options != null && options.Count > 1 && callback != null))
            {
                return;
            }

            initLookup();

            this.callback = callback;

            int i;
            // Buttons already under the panel are reused first, extra ones are made from the
            // prefab and surplus ones are deactivated. Example: 2 existing buttons and 3 options
            // reuse both and create one.
            CastingChoiceButton[] buttons = ButtonsPanel.GetComponentsInChildren<CastingChoiceButton>();
            for (i = 0; i < Math.Min(buttons.Length, options.Count); i++)
            {
                buttons[i].Init(this, options[i], opt => { onClickButton(opt); });
            }

            for (; i < options.Count; i++)
            {
                CastingChoiceButton btn = Instantiate(ButtonPrefab, ButtonsPanel.transform);
                btn.Init(this, options[i], opt => { onClickButton(opt); });
            }

            for (; i < buttons.Length; i++)
            {
                buttons[i].gameObject.SetActive(false);
            }

            // Example: three options with the default heights and spacing 24 give 112 + 240 + 48 =
            // 400.
            Height = TitleHeight + options.Count * ButtonHeight + (options.Count - 1) * ButtonSpacing;

            ModalStates.Instance.Set(ModalState.CastingChoice, null, () => { onModalStateEnd(); });
            Show(false);
        }

        void onClickButton(CastingChoice option)
        {
            // The callback is taken and cleared before the modal state is cleared, so if the end
            // handler runs as a result it does not also report None.
            var cb = callback;
            callback = null;

            ModalStates.Instance.Clear(ModalState.CastingChoice, null);
            cb?.Invoke(option);
        }

        void onModalStateEnd()
        {
            Hide(false);
            // Reports None only if no option was clicked, since clicking clears the callback.
            callback?.Invoke(CastingChoice.None);
        }

        private void initLookup()
        {
            if (Lookup == null)
            {
                Lookup = new Dictionary<CastingChoice, ChoiceData>();

                // Left and right choices show icons instead of localized strings.
                Lookup[CastingChoice.Left] = new ChoiceData
                {
                    StringKey = null,
                    Icon = getIconByName("option_left"),
                    Color = new Color32(0, 0xad, 0x1e, 0xff),
                };

                Lookup[CastingChoice.Right] = new ChoiceData
                {
                    StringKey = null,
                    Icon = getIconByName("option_right"),
                    Color = new Color32(0, 0xad, 0x1e, 0xff),
                };

                // Every other enum value gets a key of the form CastingChoice.<name>, for example
                // "CastingChoice.None".
                foreach (CastingChoice value in Enum.GetValues(typeof(CastingChoice)))
                {
                    if (!Lookup.ContainsKey(value))
                    {
                        var data = new ChoiceData { StringKey = $"CastingChoice.{value}" };
                        Lookup.Add(value, data);
                    }
                }
            }
        }

        /// <summary>
        /// Searches Sprites by name; a missing sprite logs a warning and returns null, which leaves
        /// that button with neither icon nor label.
        /// </summary>
        private Sprite getIconByName(string name)
        {
            foreach (var sprite in Sprites)
            {
                if (sprite.name == name) { return sprite; }
            }
            XDebug.LogWarning($"Missing sprite: {name}");
            return null;
        }

        /// <summary>
        /// Reads the VerticalLayoutGroup's spacing so the computed height matches the layout,
        /// falling back to 24 when the panel or group is missing.
        /// </summary>
        float ButtonSpacing
        {
            get
            {
                if (!XDebug.Verify(ButtonsPanel != null))
                {
                    return DefaultButtonSpacing;
                }

                VerticalLayoutGroup vlg = ButtonsPanel.GetComponent<VerticalLayoutGroup>();
                if (!XDebug.Verify(vlg != null))
                {
                    return DefaultButtonSpacing;
                }

                return vlg.spacing;
            }
        }
    }
}
