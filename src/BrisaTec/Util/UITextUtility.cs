using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
    public static class UITextUtility
    {
        /// <summary>Sets the text when the component exists (a missing one is reported); returns whether it exists.</summary>
        public static bool VerifySetText(this Text text, string value)
        {
            if (!XDebug.Verify(text != null, "VerifySetText: no Text component"))
            {
                return false;
            }
            if (text.text != value)
            {
                text.text = value;
            }
            return true;
        }

        public static bool VerifySetText(this TMP_Text text, string value)
        {
            if (!XDebug.Verify(text != null, "VerifySetText: no TextMeshPro component"))
            {
                return false;
            }
            if (text.text != value)
            {
                text.text = value;
            }
            return true;
        }

        public static bool VerifySetTextColor(this Text text, Color color)
        {
            if (!XDebug.Verify(text != null, "VerifySetTextColor: no Text component"))
            {
                return false;
            }
            text.color = color;
            return true;
        }

        /// <summary>
        /// Wraps s in a rich-text color tag: "&lt;color=#RRGGBBAA&gt;s&lt;/color&gt;". Not an extension:
        /// the extension form s.RichTextWrapColor(c) is XString's.
        /// </summary>
        public static string RichTextWrapColor(string s, Color color)
        {
            return "<color=" + color.ToHtmlColorString() + ">" + s + "</color>";
        }
    }
}
