/*
 * Shows localized text on a GameObject that carries either a Unity UI Text or a TypogenicText,
 * preferring Text when it is present. Awake finds the component, and Start looks the Key up
 * through Localization and writes the result. SetKey or RefreshText repeat that lookup later.
 * Writing the Text property directly pins the label, so later lookups leave it alone until SetKey
 * sets a new key. Alignment, Color, FontSize and MaxFontSize forward to whichever component was
 * found, mapping values where the two differ.
 */
using BrisaTec.Ccg;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util {
    /// <summary>
    /// This prevents the need to use different label based on local.
    /// Text is replaced with the corresponding language based on key.
    /// </summary>
    public class XTextLabel : XPanel, IRefreshText {
        //key to find the text
        public string Key;

        /// <summary>
        /// Set by the Text setter and cleared by SetKey. While it is true, resolve returns without
        /// touching the label.
        /// </summary>
        private bool doNotResolve = false;

        // components
        private Text labelText;
        private TypogenicText labelTypogenic;

        protected override void Awake() {
            init();
        }

        /// <summary>
        /// Does nothing once a component is cached, so setters and resolve can call it even before
        /// Awake has run.
        /// </summary>
        private void init() {
            if (labelText != null || labelTypogenic != null) {
                return;
            }

            labelText = GetComponent<Text>();
            if (labelText == null) {
                labelTypogenic = GetComponent<TypogenicText>();
            }

            // Fails only when neither component is present. Every getter then falls back to a
            // default and every setter does nothing.
            XDebug.Verify(labelText != null || labelTypogenic != null);
        }

        protected override void Start() {
            base.Start();
            resolve();
        }

        /// <summary>
        /// The getter does not call init, so before Awake it returns the Key itself.
        /// </summary>
        public string Text {
            get {
                if (labelText != null) {
                    return labelText.text;
                } else if (labelTypogenic != null) {
                    return labelTypogenic.Text;
                } else {
                    return Key;
                }
            }
            set {
                init();
                // Pinning here stops Start or a later RefreshText from overwriting text set in
                // code. For example, a label given a formatted score before Start keeps that
                // score.
                doNotResolve = true;
                if (labelText != null) {
                    labelText.text = value;
                } else if (labelTypogenic != null) {
                    labelTypogenic.Text = value;
                }
            }
        }

        /// <summary>
        /// TypogenicText has only horizontal alignment, so vertical position is lost: setting
        /// UpperRight stores Right, which reads back as MiddleRight.
        /// </summary>
        public TextAnchor Alignment {
            get {
                if (labelText != null) {
                    return labelText.alignment;
                } else if (labelTypogenic != null) {
                    switch (labelTypogenic.Alignment) {
                        case TTextAlignment.Left: return TextAnchor.MiddleLeft;
                        case TTextAlignment.Right: return TextAnchor.MiddleRight;
                        case TTextAlignment.Center: return TextAnchor.MiddleCenter;
                        default: return TextAnchor.MiddleCenter;
                    }
                } else {
                    return TextAnchor.MiddleCenter;
                }
            }
            set {
                init();
                if (labelText != null) {
                    labelText.alignment = value;
                } else if (labelTypogenic != null) {
                    switch (value) {
                        case TextAnchor.LowerLeft:
                        case TextAnchor.MiddleLeft:
                        case TextAnchor.UpperLeft:
                        labelTypogenic.Alignment = TTextAlignment.Left;
                        break;

                        case TextAnchor.LowerCenter:
                        case TextAnchor.MiddleCenter:
                        case TextAnchor.UpperCenter:
                        labelTypogenic.Alignment = TTextAlignment.Center;
                        break;

                        case TextAnchor.LowerRight:
                        case TextAnchor.MiddleRight:
                        case TextAnchor.UpperRight:
                        labelTypogenic.Alignment = TTextAlignment.Right;
                        break;
                    }
                }

            }
        }

        public Color Color {
            get {
                if (labelText != null) {
                    return labelText.color;
                } else if (labelTypogenic != null) {
                    // Only the top-left colour is read back for TypogenicText, matching the single
                    // colour the setter applies.
                    return labelTypogenic.ColorTopLeft;
                } else {
                    return Color.white;
                }
            }
            set {
                init();
                if (labelText != null) {
                    labelText.color = value;
                } else if (labelTypogenic != null) {
                    // At the moment we don't have a way to multi-color TypoText differently
                    labelTypogenic.SetColor(value);
                }
            }
        }

        public int FontSize {
            get {
                if (labelText != null) {

                    return labelText.fontSize;
                } else if (labelTypogenic != null) {
                    // The Typogenic size goes through an int cast, so a fractional size reads back
                    // without its fraction.
                    return (int)labelTypogenic.Size;
                } else {
                    return 0;
                }
            }
            set {
                init();
                if (labelText != null) {
                    labelText.fontSize = value;
                } else if (labelTypogenic != null) {
                    labelTypogenic.Size = value;
                }
            }
        }

        /// <summary>
        /// Only UI Text has a resize maximum. With TypogenicText the getter gives 0 and the setter
        /// does nothing.
        /// </summary>
        public int MaxFontSize {
            get {
                if (labelText != null) {
                    return labelText.resizeTextMaxSize;
                } else {
                    return 0;
                }
            }
            set {
                init();
                if (labelText != null) {
                    labelText.resizeTextMaxSize = value;
                }
            }
        }

        /// <summary>
        /// Clears the pin before resolving, so a label whose text was set directly goes back to
        /// localized text for the new key.
        /// </summary>
        public void SetKey(string key) {
            this.Key = key;
            doNotResolve = false;
            resolve();
        }

        public void RefreshText() {
            this.resolve();
        }

        private void resolve() {
            if (doNotResolve) {
                return;
            }

            const string Default = "";
            // A null or empty key writes an empty string instead of calling Localization.Get.
            var teks = string.IsNullOrEmpty(this.Key) ? Default : Localization.Get(this.Key);

            // init runs here because SetKey can reach resolve before Awake.
            init();

            if (labelText != null) {
                labelText.text = teks;
            } else if (labelTypogenic != null) {
                labelTypogenic.Text = teks;
            }

            return;
        }
    }
}
