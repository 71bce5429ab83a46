/*
 * Wraps an XButton prefab instance managed by ProxyPrefabBase and pushes its own serialized text,
 * tooltip, font sizing and navigation settings onto that instance. InitializeInstance applies all
 * of these once the base has set up Instance, and each property setter reapplies its piece
 * afterwards. RefreshProxyInstance rebuilds the instance while carrying over its handlers,
 * tooltip, interactable flag and hotkey state. The static Verify helpers act on a button reference
 * only after XDebug.Verify confirms it is non-null.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class ProxyButton : ProxyPrefabBase<XButton>, IRefreshText
    {
        /// <summary>
        /// Raw button text; when LocalizeText is set it is used as the key passed to
        /// Localization.Get.
        /// </summary>
        [SerializeField]
        [TextArea(3, 10)]
        private string _Text;

        public bool CapitalizeText
        {
            get { return this._CapitalizeText; }
            set
            {
                // RefreshText always recomputes from _Text, so turning capitalization off restores
                // the original casing.
                this._CapitalizeText = value;

                this.RefreshText();
            }
        }

        [SerializeField]
        private bool _CapitalizeText = true;

        public bool LocalizeText
        {
            get { return this._LocalizeText; }
            set
            {
                this._LocalizeText = value;

                this.RefreshText();
            }
        }

        [SerializeField]
        private bool _LocalizeText = true;

        [SerializeField]
        private string _Tooltip;

        [SerializeField]
        private Vector2 _TooltipBias;

        [SerializeField]
        private bool _IsTooltipShownWhenNotInteractable;

        /// <summary>
        /// For the three sizes below, zero means leave the component's value alone. FontSize is
        /// applied only when above 0, and the min/max pair only when the maximum is above 0.
        /// </summary>
        [SerializeField]
        private bool _BestFit = true;

        [SerializeField]
        private float _FontSize = 0;

        [SerializeField]
        private float _MinFontSize = 0;

        [SerializeField]
        private float _MaxFontSize = 0;

        /// <summary>
        /// Both navigation targets are handed to ProxySelectable.UpdateNavigation whenever either
        /// one is set, and again on initialization.
        /// </summary>
        [SerializeField]
        public Selectable _NavigationPrevious = null;

        [SerializeField]
        public Selectable _NavigationNext = null;

        public string Text { get { return this._Text; } set { this._Text = value; this.RefreshText(); } }

        /// <summary>
        /// Unlike the text setters, these three tooltip setters write straight to Instance with no
        /// IsInstantiated check, so they need an existing instance.
        /// </summary>
        public string Tooltip { get { return this._Tooltip; } set { this._Tooltip = value; this.Instance.Tooltip = value; } }

        public Vector2 TooltipBias { get { return this._TooltipBias; } set { this._TooltipBias = value; this.Instance.TooltipBias = value; } }

        public bool IsTooltipShownWhenNotInteractable { get { return this._IsTooltipShownWhenNotInteractable; } set { this._IsTooltipShownWhenNotInteractable = value; this.Instance.IsTooltipShownWhenNotInteractable = value; } }

        /// <summary>
        /// These go through updateTextProperties, which does nothing before instantiation;
        /// InitializeInstance applies the stored values later.
        /// </summary>
        public bool BestFit { get { return this._BestFit; } set { this._BestFit = value; this.updateTextProperties(); } }

        public float FontSize { get { return this._FontSize; } set { this._FontSize = value; this.updateTextProperties(); } }

        public float MinResizeFontSize { get { return this._MinFontSize; } set { this._MinFontSize = value; this.updateTextProperties(); } }

        public float MaxFontSize { get { return this._MaxFontSize; } set { this._MaxFontSize = value; this.updateTextProperties(); } }

        public Selectable NavigationPrevious { get { return this._NavigationPrevious; } set { this._NavigationPrevious = value; this.UpdateNavigation(); } }

        public Selectable NavigationNext { get { return this._NavigationNext; } set { this._NavigationNext = value; this.UpdateNavigation(); } }

        [SerializeField]
        private InteractableEvents events;

        public InteractableEvents Events
        {
            get { return this.events; }
            set { this.events = value; }
        }

        // Whether or not the button is interactable
        public bool Interactable
        {
            get { return this.Instance.Interactable; }
            set { this.Instance.Interactable = value; }
        }

        private void updateTextProperties()
        {
            if (this.IsInstantiated && this.Instance.gameObject != null)
            {
                // Each text kind is configured independently on the first matching child, so a
                // button holding more than one kind gets every one updated. Legacy Text takes
                // integer sizes, so 14.6 becomes 14.
                Text text = this.Instance.gameObject.GetComponentInChildren<Text>();
                if (text != null)
                {
                    if (this._FontSize > 0)
                    {
                        text.fontSize = (int)this._FontSize;
                    }
                    text.resizeTextForBestFit = this._BestFit;
                    if (this._BestFit)
                    {
                        if (this._MaxFontSize > 0)
                        {
                            text.resizeTextMinSize = (int)this._MinFontSize;
                            text.resizeTextMaxSize = (int)this._MaxFontSize;
                        }
                        // With best fit on, text that runs past the box is cut off; with it off,
                        // the text is allowed to overflow.
                        text.verticalOverflow = VerticalWrapMode.Truncate;
                    }
                    else
                    {
                        text.verticalOverflow = VerticalWrapMode.Overflow;
                    }
                    
                }
                TextMeshProUGUI textMeshProText = this.Instance.gameObject.GetComponentInChildren<TextMeshProUGUI>();
                if (textMeshProText != null)
                {
                    if (this._FontSize > 0)
                    {
                        textMeshProText.fontSize = this._FontSize;
                    }
                    textMeshProText.enableAutoSizing = this._BestFit;
                    if (this._BestFit)
                    {
                        if (this._MaxFontSize > 0)
                        {
                            textMeshProText.fontSizeMin = this._MinFontSize;
                            textMeshProText.fontSizeMax = this._MaxFontSize;
                        }
                        textMeshProText.overflowMode = TextOverflowModes.Truncate;
                    }
                    else
                    {
                        textMeshProText.overflowMode = TextOverflowModes.Overflow;
                    }
                }
                TypogenicText typogenicText = this.Instance.gameObject.GetComponentInChildren<TypogenicText>();
                // TypogenicText only receives the font size; best-fit settings do not apply to it.
                if(typogenicText != null && this._FontSize > 0)
                {
                    typogenicText.Size = this._FontSize;
                }
            }
        }

        public void RefreshText()
        {
            if (this.IsInstantiated)
            {
                // Empty or null text skips localization, and null text is not capitalized.
                string text = (this.LocalizeText && !string.IsNullOrEmpty(this._Text)) ? Localization.Get(this._Text) : this._Text;

                // For example, with both flags on, "menu.play" becomes the string Localization.Get
                // returns for it, upper-cased with the current culture. That one string is then
                // given to every text kind found below.
                text = (this._CapitalizeText && text != null) ? text.ToUpper() : text;

                Text uiText = this.Instance.gameObject.GetComponentInChildren<Text>();
                if (uiText != null)
                {
                    uiText.text = text;
                }

                TextMeshProUGUI tmProText = this.Instance.gameObject.GetComponentInChildren<TextMeshProUGUI>();
                if (tmProText != null)
                {
                    tmProText.text = text;
                }

                TypogenicText typogenicText = this.Instance.gameObject.GetComponentInChildren<TypogenicText>();
                if(typogenicText != null)
                {
                    typogenicText.Text = text;
                }
            }
        }

        private void UpdateNavigation()
        {
            // The next target is passed before the previous one.
            ProxySelectable.UpdateNavigation(this, this._NavigationNext, this._NavigationPrevious);
        }

        public override void RefreshProxyInstance()
        {
            // Handlers and settings of the old instance are held in these locals across the
            // destroy/create cycle; the defaults apply if there was no old instance.
            UnityAction<BaseEventData> xSubmit = null, xSelect = null, xDeselect = null;
            UnityAction<PointerEventData> xClick = null, xPointerEnter = null, xPointerExit = null, xDown = null;
            string tooltip = null;
            Vector2 tooltipBias = Vector2.zero;
            bool tooltipWhenNotInteractable = false;
            bool interactable = true;
            string hotkeyBinding = null;
            Sprite hotkeySprite = null;

            // Recorded before destruction so the restore step knows whether there was any state to
            // copy.
            bool bWasInstantiated = this.IsInstantiated;
            if (bWasInstantiated)
            {
                interactable = this.Instance.interactable;
                xSubmit = this.Instance.submitAction;
                xSelect = this.Instance.selectAction;
                xDeselect = this.Instance.deselectAction;
                xClick = this.Instance.clickAction;
                xPointerEnter = this.Instance.pointerEnterAction;
                xPointerExit = this.Instance.pointerExitAction;
                xDown = this.Instance.pointerDownAction;
                tooltip = this.Instance.Tooltip;
                tooltipBias = this.Instance.TooltipBias;
                tooltipWhenNotInteractable = this.Instance.IsTooltipShownWhenNotInteractable;
                hotkeyBinding = this.Instance.HotkeyBinding;
                // If the old instance had no hint image, the restored sprite is null.
                hotkeySprite = this.Instance.HotkeyHint != null ? this.Instance.HotkeyHint.sprite : null;
            }

            this.DestroyInstance();
            this.CreateProxyInstance();

            // The restore runs only when an old instance existed and a new one was created.
            // Because it comes after CreateProxyInstance, the copied values win over anything set
            // during creation.
            if (this.IsInstantiated && bWasInstantiated)
            {
                this.Instance.interactable = interactable;

                // Null handlers are skipped, so the new instance keeps whatever handler it was
                // created with. By contrast, the tooltip and hotkey values below are assigned even
                // when null.
                if (xSubmit != null)
                {
                    this.Instance.SetSubmitAction(xSubmit);
                }
                if (xSelect != null)
                {
                    this.Instance.SetSelectAction(xSelect);
                }
                if (xDeselect != null)
                {
                    this.Instance.SetDeselectAction(xDeselect);
                }
                if (xClick != null)
                {
                    this.Instance.SetClickAction(xClick);
                }
                if (xPointerEnter != null)
                {
                    this.Instance.SetPointerEnterAction(xPointerEnter);
                }
                if (xPointerExit != null)
                {
                    this.Instance.SetPointerExitAction(xPointerExit);
                }
                if (xDown != null)
                {
                    this.Instance.SetPointerDownAction(xDown);
                }

                this.Instance.Tooltip = tooltip;
                this.Instance.TooltipBias = tooltipBias;
                this.Instance.IsTooltipShownWhenNotInteractable = tooltipWhenNotInteractable;
                this.Instance.HotkeyBinding = hotkeyBinding;

                if (this.Instance.HotkeyHint != null)
                {
                    this.Instance.HotkeyHint.sprite = hotkeySprite;
                }
            }
        }

        protected override void InitializeInstance(GameObject proxyInstance)
        {
            // The base call sets up Instance, so the settings below must come after it. The
            // serialized tooltip, bias and not-interactable tooltip flag are applied here.
            base.InitializeInstance(proxyInstance);

            if (this.IsInstantiated)
            {
                // The serialized fields are written after the base call, so they override whatever
                // the prefab's XButton held.
                this.Instance.AddEvents(this.events);
                this.updateTextProperties();
                this.RefreshText();
                this.UpdateNavigation();
                this.Instance.Tooltip = this._Tooltip;
                this.Instance.TooltipBias = this._TooltipBias;
                this.Instance.IsTooltipShownWhenNotInteractable = this._IsTooltipShownWhenNotInteractable;
            }
        }

        public void SetButtonClickHandler(UnityAction clickHandler)
        {
            // With no instance this is a no-op, whereas the static helpers below check only the
            // button reference before using Instance.
            this.Instance?.SetClickAction(clickHandler);
        }

        /// <summary>
        /// Returns true once the handler is set, and false for a null button.
        /// </summary>
        public static bool VerifySetButtonClickHandler(ProxyButton button, UnityAction clickHandler)
        {
            if (XDebug.Verify(button != null))
            {
                button.Instance.SetClickAction(clickHandler);
                return true;
            }
            return false;
        }

        public static bool VerifySetButtonInteractable(ProxyButton button, bool value)
        {
            if (XDebug.Verify(button != null))
            {
                button.Instance.Interactable = value;
                return true;
            }
            return false;
        }

        public static void VerifySetButtonActive(ProxyButton button, bool value)
        {
            if (XDebug.Verify(button != null))
            {
                // Toggles the proxy's own GameObject, not the wrapped instance directly.
                button.gameObject.SetActive(value);
            }
        }

        public static void VerifySetButtonText(ProxyButton button, string text)
        {
            if (XDebug.Verify(button != null))
            {
                // Routes through the Text setter, so localization and capitalization apply.
                button.Text = text;
            }
        }

        public static bool VerifySetButtonHotkeyBinding(ProxyButton button, int controllerIndex, InputController.EGamepadInput gamepadInput)
        {
            if (XDebug.Verify(button != null))
            {
                // The binding name is built from the controller index and gamepad input by
                // InputController.GetVirtualInputName.
                button.Instance.SetHotkeyBinding(InputController.GetVirtualInputName(controllerIndex, gamepadInput), gamepadInput);
                return true;
            }
            return false;
        }

        public static void VerifySetOpenUrl(ProxyButton button, string url)
        {
            // The URL is captured once, when the handler is set.
            ProxyButton.VerifySetButtonClickHandler(button,
                () =>
                {
                    GlobalSingleton<ClientController>.Instance.OpenUrl(url);
                });
        }

        public static void VerifySetOpenUrl(ProxyButton button, Func<string> getUrl)
        {
            // A null getUrl leaves any existing click handler in place. Otherwise getUrl is called
            // on every click, so later changes to the URL take effect.
            if (XDebug.Verify(getUrl != null))
            {
                ProxyButton.VerifySetButtonClickHandler(button, () => { GlobalSingleton<ClientController>.Instance.OpenUrl(getUrl.Invoke()); });
            }
        }

        public static void VerifySetOpenUrl(XButton button, string url)
        {
            // Same as the ProxyButton overloads, but acting on a bare XButton through
            // XButton.VerifySetClickAction.
            XButton.VerifySetClickAction(button,
                () =>
                {
                    GlobalSingleton<ClientController>.Instance.OpenUrl(url);
                });
        }

        public static void VerifySetOpenUrl(XButton button, Func<string> getUrl)
        {
            if (XDebug.Verify(getUrl != null))
            {
                XButton.VerifySetClickAction(button, () => { GlobalSingleton<ClientController>.Instance.OpenUrl(getUrl.Invoke()); });
            }
        }
    }

    /// <summary>
    /// Binds ProxySelectable to XButton without adding any members.
    /// </summary>
    public class ProxyButtonSelectable : ProxySelectable<XButton>
    {
    }
}
