// Stand-in for UnityEngine.UI.InputField (Unity UI API): text with validation, limits and change/end-edit events, focus, and label update; no keyboard is read.
using System;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        private const string kEmailSpecialCharacters = "!#$%&'*+-/=?^_`{|}~";

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private InputType m_InputType = InputType.Standard;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private TouchScreenKeyboardType m_KeyboardType = TouchScreenKeyboardType.Default;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        private OnValidateInput m_OnValidateInput;
        [SerializeField] private Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] private bool m_CustomCaretColor;
        [SerializeField] private Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private bool m_ShouldActivateOnSelect = true;

        [NonSerialized] private bool m_AllowInput;
        [NonSerialized] private bool m_WasCanceled;
        [NonSerialized] private string m_OriginalText = "";
        [NonSerialized] protected int m_CaretPosition;
        [NonSerialized] protected int m_CaretSelectPosition;

        protected InputField() { }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            if (text == value)
                return;
            if (value == null)
                value = "";
            value = value.Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine)
                value = value.Replace("\n", "").Replace("\t", "");

            if (onValidateInput != null || characterValidation != CharacterValidation.None)
            {
                m_Text = "";
                OnValidateInput validatorMethod = onValidateInput ?? Validate;
                m_CaretPosition = m_CaretSelectPosition = value.Length;
                int charactersToCheck = characterLimit > 0 ? Math.Min(characterLimit, value.Length) : value.Length;
                StringBuilder sb = new StringBuilder(charactersToCheck);
                for (int i = 0; i < charactersToCheck; ++i)
                {
                    char c = validatorMethod(sb.ToString(), sb.Length, value[i]);
                    if (c != 0)
                        sb.Append(c);
                }
                m_Text = sb.ToString();
            }
            else
            {
                m_Text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
            }

            ClampPositions();
            if (sendCallback)
                SendOnValueChanged();
            UpdateLabel();
        }

        public bool isFocused { get { return m_AllowInput; } }
        public bool wasCanceled { get { return m_WasCanceled; } }
        public bool multiLine { get { return m_LineType == LineType.MultiLineNewline || m_LineType == LineType.MultiLineSubmit; } }

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        /// <summary>
        /// With no custom caret colour and no text component, this stub returns the stored caret
        /// colour. Unity's getter reads textComponent.color directly, so there the same call throws
        /// a NullReferenceException.
        /// </summary>
        public Color caretColor { get { return customCaretColor ? m_CaretColor : textComponent != null ? textComponent.color : m_CaretColor; } set { m_CaretColor = value; } }
        public bool customCaretColor { get { return m_CustomCaretColor; } set { m_CustomCaretColor = value; } }
        public Color selectionColor { get { return m_SelectionColor; } set { m_SelectionColor = value; } }
        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public OnValidateInput onValidateInput { get { return m_OnValidateInput; } set { m_OnValidateInput = value; } }
        public bool readOnly { get { return m_ReadOnly; } set { m_ReadOnly = value; } }
        public bool shouldActivateOnSelect { get { return m_ShouldActivateOnSelect; } set { m_ShouldActivateOnSelect = value; } }
        public char asteriskChar { get { return m_AsteriskChar; } set { if (m_AsteriskChar != value) { m_AsteriskChar = value; UpdateLabel(); } } }

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                if (m_CharacterLimit == value)
                    return;
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                    text = m_Text.Substring(0, m_CharacterLimit);
                UpdateLabel();
            }
        }

        public ContentType contentType
        {
            get { return m_ContentType; }
            set
            {
                m_ContentType = value;
                EnforceContentType();
            }
        }

        public LineType lineType
        {
            get { return m_LineType; }
            set
            {
                m_LineType = value;
                SetToCustomIfContentTypeIsNot(ContentType.Standard, ContentType.Autocorrected);
            }
        }

        public InputType inputType
        {
            get { return m_InputType; }
            set
            {
                m_InputType = value;
                SetToCustom();
            }
        }

        public TouchScreenKeyboardType keyboardType
        {
            get { return m_KeyboardType; }
            set
            {
                m_KeyboardType = value;
                SetToCustom();
            }
        }

        public CharacterValidation characterValidation
        {
            get { return m_CharacterValidation; }
            set
            {
                m_CharacterValidation = value;
                SetToCustom();
            }
        }

        public int caretPosition
        {
            get { return m_CaretSelectPosition; }
            set
            {
                m_CaretPosition = value;
                m_CaretSelectPosition = value;
                ClampPositions();
            }
        }

        public int selectionAnchorPosition
        {
            get { return m_CaretPosition; }
            set
            {
                m_CaretPosition = value;
                ClampPositions();
            }
        }

        public int selectionFocusPosition
        {
            get { return m_CaretSelectPosition; }
            set
            {
                m_CaretSelectPosition = value;
                ClampPositions();
            }
        }

        private void ClampPositions()
        {
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            m_CaretSelectPosition = Mathf.Clamp(m_CaretSelectPosition, 0, m_Text.Length);
        }

        public void MoveTextEnd(bool shift)
        {
            m_CaretSelectPosition = m_Text.Length;
            if (!shift)
                m_CaretPosition = m_CaretSelectPosition;
        }

        public void MoveTextStart(bool shift)
        {
            m_CaretSelectPosition = 0;
            if (!shift)
                m_CaretPosition = m_CaretSelectPosition;
        }

        private void EnforceContentType()
        {
            switch (contentType)
            {
                case ContentType.Standard:
                    m_InputType = InputType.Standard;
                    m_KeyboardType = TouchScreenKeyboardType.Default;
                    m_CharacterValidation = CharacterValidation.None;
                    break;
                case ContentType.Autocorrected:
                    m_InputType = InputType.AutoCorrect;
                    m_KeyboardType = TouchScreenKeyboardType.Default;
                    m_CharacterValidation = CharacterValidation.None;
                    break;
                case ContentType.IntegerNumber:
                    m_LineType = LineType.SingleLine;
                    m_InputType = InputType.Standard;
                    m_KeyboardType = TouchScreenKeyboardType.NumberPad;
                    m_CharacterValidation = CharacterValidation.Integer;
                    break;
                case ContentType.DecimalNumber:
                    m_LineType = LineType.SingleLine;
                    m_InputType = InputType.Standard;
                    m_KeyboardType = (TouchScreenKeyboardType)2; // NumbersAndPunctuation
                    m_CharacterValidation = CharacterValidation.Decimal;
                    break;
                case ContentType.Alphanumeric:
                    m_LineType = LineType.SingleLine;
                    m_InputType = InputType.Standard;
                    m_KeyboardType = (TouchScreenKeyboardType)1; // ASCIICapable
                    m_CharacterValidation = CharacterValidation.Alphanumeric;
                    break;
                case ContentType.Name:
                    m_LineType = LineType.SingleLine;
                    m_InputType = InputType.Standard;
                    m_KeyboardType = (TouchScreenKeyboardType)6; // NamePhonePad
                    m_CharacterValidation = CharacterValidation.Name;
                    break;
                case ContentType.EmailAddress:
                    m_LineType = LineType.SingleLine;
                    m_InputType = InputType.Standard;
                    m_KeyboardType = (TouchScreenKeyboardType)7; // EmailAddress
                    m_CharacterValidation = CharacterValidation.EmailAddress;
                    break;
                case ContentType.Password:
                    m_LineType = LineType.SingleLine;
                    m_InputType = InputType.Password;
                    m_KeyboardType = TouchScreenKeyboardType.Default;
                    m_CharacterValidation = CharacterValidation.None;
                    break;
                case ContentType.Pin:
                    m_LineType = LineType.SingleLine;
                    m_InputType = InputType.Password;
                    m_KeyboardType = TouchScreenKeyboardType.NumberPad;
                    m_CharacterValidation = CharacterValidation.Integer;
                    break;
            }
            UpdateLabel();
        }

        private void SetToCustomIfContentTypeIsNot(params ContentType[] allowedContentTypes)
        {
            if (contentType == ContentType.Custom)
                return;
            foreach (ContentType t in allowedContentTypes)
            {
                if (contentType == t)
                    return;
            }
            contentType = ContentType.Custom;
        }

        private void SetToCustom()
        {
            if (contentType == ContentType.Custom)
                return;
            contentType = ContentType.Custom;
        }

        // Unity's built-in character rules; returns 0 to reject the character.
        protected char Validate(string text, int pos, char ch)
        {
            if (characterValidation == CharacterValidation.None || !enabled)
                return ch;

            if (characterValidation == CharacterValidation.Integer || characterValidation == CharacterValidation.Decimal)
            {
                bool cursorBeforeDash = pos == 0 && text.Length > 0 && text[0] == '-';
                bool selectionAtStart = m_CaretPosition == 0 || m_CaretSelectPosition == 0;
                if (!cursorBeforeDash)
                {
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && (pos == 0 || selectionAtStart) && text.IndexOf('-') < 0) return ch;
                    if ((ch == '.' || ch == ',') && characterValidation == CharacterValidation.Decimal && text.IndexOf('.') == -1 && text.IndexOf(',') == -1) return ch;
                }
            }
            else if (characterValidation == CharacterValidation.Alphanumeric)
            {
                if (ch >= 'A' && ch <= 'Z') return ch;
                if (ch >= 'a' && ch <= 'z') return ch;
                if (ch >= '0' && ch <= '9') return ch;
            }
            else if (characterValidation == CharacterValidation.Name)
            {
                if (char.IsLetter(ch))
                {
                    if (char.IsLower(ch) && (pos == 0 || text[pos - 1] == ' '))
                        return char.ToUpper(ch);
                    if (char.IsUpper(ch) && pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'')
                        return char.ToLower(ch);
                    return ch;
                }
                if (ch == '\'')
                {
                    if (!(pos > 0 && (text[pos - 1] == ' ' || text[pos - 1] == '\'')) && text.IndexOf('\'') < 0)
                        return ch;
                }
                if (ch == ' ' && pos != 0)
                {
                    if (text[pos - 1] != ' ' && text[pos - 1] != '\'')
                        return ch;
                }
            }
            else if (characterValidation == CharacterValidation.EmailAddress)
            {
                if (ch >= 'A' && ch <= 'Z') return ch;
                if (ch >= 'a' && ch <= 'z') return ch;
                if (ch >= '0' && ch <= '9') return ch;
                if (ch == '@' && text.IndexOf('@') == -1) return ch;
                if (kEmailSpecialCharacters.IndexOf(ch) != -1) return ch;
                if (ch == '.')
                {
                    char lastChar = text.Length > 0 ? text[Mathf.Clamp(pos, 0, text.Length - 1)] : ' ';
                    char nextChar = text.Length > 0 ? text[Mathf.Clamp(pos + 1, 0, text.Length - 1)] : '\n';
                    if (lastChar != '.' && nextChar != '.')
                        return ch;
                }
            }
            return (char)0;
        }

        // Typed input: validated, inserted at the caret over any selection, within the character limit.
        protected virtual void Append(string input)
        {
            if (m_ReadOnly || input == null)
                return;
            for (int i = 0; i < input.Length; ++i)
            {
                char c = input[i];
                if (c >= ' ' || c == '\t' || c == '\r' || c == 10 || c == '\n')
                    Append(c);
            }
        }

        protected virtual void Append(char input)
        {
            if (m_ReadOnly || char.IsSurrogate(input))
                return;
            if (onValidateInput != null)
                input = onValidateInput(m_Text, Math.Min(m_CaretPosition, m_CaretSelectPosition), input);
            else if (characterValidation != CharacterValidation.None)
                input = Validate(m_Text, Math.Min(m_CaretPosition, m_CaretSelectPosition), input);
            if (input == 0)
                return;
            Insert(input);
        }

        private void Insert(char c)
        {
            if (m_ReadOnly)
                return;
            int start = Math.Min(m_CaretPosition, m_CaretSelectPosition);
            int end = Math.Max(m_CaretPosition, m_CaretSelectPosition);
            string remaining = m_Text.Remove(start, end - start);
            if (characterLimit > 0 && remaining.Length >= characterLimit)
                return;
            m_Text = remaining.Insert(start, c.ToString());
            m_CaretPosition = m_CaretSelectPosition = start + 1;
            SendOnValueChanged();
            UpdateLabel();
        }

        private void SendOnValueChanged()
        {
            if (onValueChanged != null)
                onValueChanged.Invoke(text);
        }

        protected void SendOnSubmit()
        {
            if (onEndEdit != null)
                onEndEdit.Invoke(m_Text);
        }

        // Shows the text (masked for passwords) in the text component, and the placeholder only while the text is empty.
        protected void UpdateLabel()
        {
            // The text component always gets the whole text, or one mask character per character.
            // Unity's label gets only the slice that fits the text rect around the caret. It also
            // skips the update while the text component has no font.
            if (m_TextComponent != null)
            {
                string shown = m_InputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
                m_TextComponent.text = shown;
            }
            if (m_Placeholder != null)
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ForceLabelUpdate()
        {
            UpdateLabel();
        }

        /// <summary>
        /// Focus takes effect at once here: when this returns, isFocused is true and the whole text
        /// is selected. Unity only flags the field and activates it on its next update, so
        /// isFocused stays false until then. Unity also returns early when the text component has
        /// no font.
        /// </summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable())
                return;
            if (isFocused)
                return;
            m_AllowInput = true;
            m_OriginalText = text;
            m_WasCanceled = false;
            m_CaretPosition = 0;
            m_CaretSelectPosition = m_Text.Length;
            UpdateLabel();
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput)
                return;
            m_AllowInput = false;
            if (m_TextComponent != null && IsInteractable())
            {
                if (m_WasCanceled)
                    text = m_OriginalText;
                m_CaretPosition = m_CaretSelectPosition = 0;
                SendOnSubmit();
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (shouldActivateOnSelect)
                ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            ActivateInputField();
        }

        /// <summary>
        /// This stub also focuses at once here through ActivateInputField. Unity only schedules
        /// activation for its next update.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
                return;
            if (!isFocused)
                ActivateInputField();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null)
                m_Text = string.Empty;
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
