/*
 * Wraps an XInputField created from a prefab, keeping its text, placeholder, font and validation
 * settings as serialized fields on the proxy. Layout and input settings reach the instance through
 * UpdateInstance, which each of those setters calls; placeholder wording goes through RefreshText
 * and typed text through UpdateText, both using Localization.Get when their flags are on.
 * Navigation targets live on a UiNavigation component attached to the inner InputField's
 * GameObject. InitializeInstance applies all of this to a fresh instance, and RefreshProxyInstance
 * rebuilds it while keeping its events and current text.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class ProxyInputField : ProxyPrefabBase<XInputField>, IRefreshText
    {
        /// <summary>
        /// Only the placeholder is uppercased: RefreshText applies this flag and UpdateText ignores
        /// it.
        /// </summary>
        [SerializeField] bool _CapitalizeText = true;
        [SerializeField] bool _LocalizePlaceholder = true;
        [SerializeField] bool _LocalizeText = true;
        [SerializeField] TextAnchor _TextAnchor = TextAnchor.MiddleLeft;

        public bool CapitalizeText
        {
            get => _CapitalizeText;
            set
            {
                _CapitalizeText = value;
                RefreshText();
            }
        }

        public bool LocalizePlaceholder
        {
            get => _LocalizePlaceholder;
            set
            {
                _LocalizePlaceholder = value;
                RefreshText();
            }
        }

        /// <summary>
        /// RefreshText rewrites only the placeholder, so toggling this leaves the current text
        /// unchanged; the flag affects the initial text and later Text assignments.
        /// </summary>
        public bool LocalizeText
        {
            get => _LocalizeText;
            set
            {
                _LocalizeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Applied once when the instance is initialized, localized if LocalizeText is on.
        /// </summary>
        [SerializeField, TextArea(3, 10)] string _InitialText;
        /// <summary>
        /// Before instantiation the getter returns _InitialText; afterwards it returns the
        /// instance's displayed text. The setter does nothing without an instance and does not
        /// write _InitialText.
        /// </summary>
        public string Text
        {
            get => !IsInstantiated ? _InitialText : Instance.text;
            set => UpdateText(value, LocalizeText);
        }

        [SerializeField, TextArea(3, 10)] string _PlaceholderText;
        public string PlaceholderText
        {
            get => _PlaceholderText;
            set
            {
                _PlaceholderText = value;
                RefreshText();
            }
        }

        [SerializeField] bool _BestFit;
        public bool BestFit
        {
            get => _BestFit;
            set
            {
                _BestFit = value;
                UpdateInstance();
            }
        }

        /// <summary>
        /// Values of 0 or less leave the prefab's font size untouched; positive values are
        /// truncated to int, so 14.7 becomes 14.
        /// </summary>
        [SerializeField] float _FontSize;
        public float FontSize
        {
            get => _FontSize;
            set
            {
                _FontSize = value;
                UpdateInstance();
            }
        }

        /// <summary>
        /// Used only while best fit is on and _MaxFontSize is positive.
        /// </summary>
        [SerializeField] float _MinFontSize;

        public float MinResizeFontSize
        {
            get => _MinFontSize;
            set
            {
                _MinFontSize = value;
                UpdateInstance();
            }
        }

        [SerializeField] float _MaxFontSize;
        public float MaxFontSize
        {
            get => _MaxFontSize;
            set
            {
                _MaxFontSize = value;
                UpdateInstance();
            }
        }

        [SerializeField] bool _EnableClearTextButton;
        public bool EnableClearTextButton
        {
            get => _EnableClearTextButton;
            set
            {
                _EnableClearTextButton = value;
                UpdateInstance();
            }
        }

        [SerializeField] InputField.CharacterValidation _CharacterValidation;
        public InputField.CharacterValidation CharacterValidation
        {
            get => _CharacterValidation;
            set
            {
                _CharacterValidation = value;
                UpdateInstance();
            }
        }

        [SerializeField] InputField.ContentType _ContentType;
        public InputField.ContentType ContentType
        {
            get => _ContentType;
            set
            {
                _ContentType = value;
                UpdateInstance();
            }
        }

        /// <summary>
        /// Once instantiated the getter reads the live alignment, which can differ from _TextAnchor
        /// if the text component was changed elsewhere.
        /// </summary>
        public TextAnchor TextAnchor
        {
            get => IsInstantiated ? Instance.InputField.textComponent.alignment : _TextAnchor;
            set
            {
                _TextAnchor = value;
                UpdateInstance();
            }
        }

        [SerializeField]
        BrisaTec.Util.XInputFieldEvents events;
        public BrisaTec.Util.XInputFieldEvents Events
        {
            get => events;
            set => events = value;
        }

        [SerializeField]
        public Selectable _NavigationPrevious;
        [SerializeField]
        public Selectable _NavigationNext;

        public Selectable NavigationPrevious
        {
            get { return _NavigationPrevious; }
            set
            {
                _NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        public Selectable NavigationNext
        {
            get { return _NavigationNext; }
            set
            {
                _NavigationNext = value;
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Writes every stored setting onto the instance in one pass, so each setter can call it
        /// after changing a single field; with no instance it does nothing.
        /// </summary>
        void UpdateInstance()
        {
            if (IsInstantiated)
            {
                Text text = Instance.InputField.textComponent;
                if (text != null)
                {
                    if (_FontSize > 0)
                    {
                        text.fontSize = (int)_FontSize;
                    }

                    text.resizeTextForBestFit = _BestFit;
                    // Best fit truncates vertical overflow and sets size bounds only when a
                    // maximum is given: with min 10 and max 0 the prefab's bounds stay, with max
                    // 24 the range becomes 10 to 24. With best fit off, text overflows vertically.
                    if (_BestFit)
                    {
                        if (_MaxFontSize > 0)
                        {
                            text.resizeTextMinSize = (int)_MinFontSize;
                            text.resizeTextMaxSize = (int)_MaxFontSize;
                        }

                        text.verticalOverflow = VerticalWrapMode.Truncate;
                    }
                    else
                        text.verticalOverflow = VerticalWrapMode.Overflow;

                    text.alignment = _TextAnchor;
                }

                var placeholder = Instance.InputField.placeholder;
                if (placeholder != null)
                {
                    // The placeholder gets the same size and alignment but none of the best-fit
                    // settings; its Text may sit on the placeholder's GameObject or a child.
                    var placeholdText = placeholder.gameObject.GetComponentInChildren<Text>();
                    if (placeholdText != null)
                    {
                        if (_FontSize > 0)
                        {
                            placeholdText.fontSize = (int)_FontSize;
                        }
                        placeholdText.alignment = _TextAnchor;
                    }
                }

                Instance.characterValidation = CharacterValidation;
                Instance.contentType = ContentType;
                Instance.EnableClearTextButton = EnableClearTextButton;
            }
        }

        /// <summary>
        /// Reuses one UiNavigation component on the inner InputField's GameObject, adding it the
        /// first time, so repeated calls overwrite its targets instead of stacking components.
        /// </summary>
        void UpdateNavigation()
        {
            if (IsInstantiated)
            {
                var inputField = Instance.InputField;
                if (inputField != null)
                {
                    var uiNavigation = inputField.gameObject.GetComponent<UiNavigation>();
                    if (uiNavigation == null)
                        uiNavigation = inputField.gameObject.AddComponent<UiNavigation>();
                    uiNavigation.Next = NavigationNext;
                    uiNavigation.Previous = NavigationPrevious;
                }
            }
        }

        /// <summary>
        /// Localizes the placeholder when LocalizePlaceholder is on, uppercases it when
        /// _CapitalizeText is on, and writes it to a Text on the placeholder's own GameObject,
        /// whereas UpdateInstance also searches children.
        /// </summary>
        public void RefreshText()
        {
            if (IsInstantiated)
            {
                string newText = LocalizePlaceholder ? Localization.Get(PlaceholderText) : PlaceholderText;
                if (_CapitalizeText)
                    newText = newText.ToUpper();

                if (Instance != null)
                {
                    if (Instance.placeholder != null && Instance.placeholder.gameObject != null)
                    {
                        var placeholderText = Instance.placeholder.gameObject.GetComponent<Text>();
                        if (placeholderText != null)
                            placeholderText.text = newText;
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty values skip localization and are assigned as given; the main text is never
        /// capitalized here.
        /// </summary>
        void UpdateText(string value, bool localizeText)
        {
            if (IsInstantiated)
                Instance.text = localizeText && !string.IsNullOrEmpty(value) ? Localization.Get(value) : value;
        }

        /// <summary>
        /// Captures the change, validation and end-edit events and the shown text, rebuilds the
        /// instance, and restores each event that was captured.
        /// </summary>
        public override void RefreshProxyInstance()
        {
            InputField.OnChangeEvent changeEvent = null;
            InputField.SubmitEvent endEditEvent = null;
            InputField.OnValidateInput validationEvent = null;
            string text = null;
            var wasInstance = false;
            if (IsInstantiated)
            {
                changeEvent = Instance.onValueChanged;
                validationEvent = Instance.onValidateInput;
                endEditEvent = Instance.onEndEdit;
                text = Instance.text;
                wasInstance = true;
            }

            DestroyInstance();
            CreateProxyInstance();

            if (IsInstantiated)
            {
                if (changeEvent != null)
                    Instance.onValueChanged = changeEvent;
                if (validationEvent != null)
                    Instance.onValidateInput = validationEvent;
                if (endEditEvent != null)
                    Instance.onEndEdit = endEditEvent;
                // The captured text is already in displayed form, so it is restored without
                // localization; otherwise the shown text would be looked up again as a key.
                if (wasInstance)
                    UpdateText(text, false);
            }
        }

        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);

            if (IsInstantiated)
            {
                // Connects the proxy's serialized events to the new instance; the following calls
                // apply stored settings, initial text, placeholder and navigation.
                Instance.AddEvents(events);
                UpdateInstance();
                UpdateText(_InitialText, LocalizeText);
                RefreshText();
                UpdateNavigation();
            }
        }

        #region proxy verifications
        /// <summary>
        /// Returns false and changes nothing when XDebug.Verify returns false; otherwise sets
        /// interactable on the instance.
        /// </summary>
        public static bool VerifySetButtonInteractable(ProxyInputField input, bool value)
        {
            if (XDebug.Verify(input != null))
            {
                input.Instance.interactable = value;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Toggles the proxy's GameObject rather than the instance's.
        /// </summary>
        public static void VerifySetButtonActive(ProxyInputField input, bool value)
        {
            if (XDebug.Verify(input != null))
            {
                input.gameObject.SetActive(value);
            }
        }


        /// <summary>
        /// Clears the event's runtime listeners before adding the handler, so after repeated calls
        /// only the latest of these handlers remains.
        /// </summary>
        public static void VerifySetEndEditHandler(ProxyInputField input, UnityAction<string> handler)
        {
            if (XDebug.Verify(input != null))
            {
                input.Instance.onEndEdit.RemoveAllListeners();
                input.Instance.onEndEdit.AddListener(handler);
            }
        }


        public static void VerifySetValueChangedHandler(ProxyInputField input, UnityAction<string> handler)
        {
            if (XDebug.Verify(input != null))
            {
                input.Instance.onValueChanged.RemoveAllListeners();
                input.Instance.onValueChanged.AddListener(handler);
            }
        }
        #endregion
    }
}
