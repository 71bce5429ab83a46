using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BrisaTec.Util
{
    public static class XString
    {
        /// <summary>Hex digits (lowercase, two per byte).</summary>
        public static string ToHexString(byte[] bytes)
        {
            if (bytes == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Ordinal comparison of at most the first n characters (like strncmp).</summary>
        public static int CompareN(string a, string b, int n)
        {
            return string.Compare(a, 0, b, 0, n, StringComparison.Ordinal);
        }

        /// <summary>Case-insensitive index of sub in str at or after start; -1 when absent.</summary>
        public static int FindSubstringI(string str, string sub, int start = 0)
        {
            if (str == null || sub == null || start < 0 || start > str.Length)
                return -1;
            return str.IndexOf(sub, start, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Removes diacritics (é -> e) so names compare the same whatever the accents.</summary>
        public static string CultureInvariant(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            string decomposed = str.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Match strength of two names: the length of their case-insensitive common prefix, plus one
        /// when they are wholly equal, so an exact match beats a longer name that starts the same way.
        /// </summary>
        public static int MatchI(this string str, string other)
        {
            if (str == null || other == null)
                return 0;
            int n = Math.Min(str.Length, other.Length);
            int i = 0;
            while (i < n && char.ToUpperInvariant(str[i]) == char.ToUpperInvariant(other[i]))
                i++;
            return (i == str.Length && i == other.Length) ? i + 1 : i;
        }

        /// <summary>True if the text holds a straight or typographic quotation mark.</summary>
        public static bool ContainsQuote(this string str)
        {
            if (str == null)
                return false;
            return str.IndexOfAny(new[] { '"', '\u201C', '\u201D', '\u201E', '\u00AB', '\u00BB', '\u300C', '\u300D' }) >= 0;
        }

        /// <summary>Wraps the text in a rich-text color tag.</summary>
        public static string RichTextWrapColor(this string str, Color color)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGBA(color) + ">" + str + "</color>";
        }

        /// <summary>Spaces and hyphens become their non-breaking forms so the value is never wrapped.</summary>
        public static string ForceNonBreaking(string str)
        {
            if (str == null)
                return null;
            return str.Replace(' ', '\u00A0').Replace('-', '\u2011');
        }

        /// <summary>
        /// The line starting at pos (without its line break), advancing pos past the break; null when pos
        /// is at the end.
        /// </summary>
        public static string ReadLine(this string str, ref int pos)
        {
            if (str == null || pos < 0 || pos >= str.Length)
                return null;
            int end = str.IndexOfAny(new[] { '\n', '\r' }, pos);
            string line;
            if (end < 0)
            {
                line = str.Substring(pos);
                pos = str.Length;
                return line;
            }
            line = str.Substring(pos, end - pos);
            pos = end + 1;
            if (str[end] == '\r' && pos < str.Length && str[pos] == '\n')
                pos++;
            return line;
        }

        /// <summary>
        /// Reads the trimmed text from pos (or, when prefix is given, from just after the next
        /// case-insensitive occurrence of prefix) up to the earliest delimiter, and moves pos past that
        /// delimiter. Returns null (pos unchanged) when the prefix is absent or nothing is left to read.
        /// </summary>
        public static string ReadToDelimiter(string prefix, string str, IList<string> delimiters, ref int pos, out string foundToken)
        {
            foundToken = null;
            int start;
            if (!findStart(prefix, str, pos, out start))
                return null;
            int best = -1;
            if (delimiters != null)
            {
                foreach (string delimiter in delimiters)
                {
                    if (string.IsNullOrEmpty(delimiter))
                        continue;
                    int idx = str.IndexOf(delimiter, start, StringComparison.Ordinal);
                    if (idx >= 0 && (best < 0 || idx < best))
                    {
                        best = idx;
                        foundToken = delimiter;
                    }
                }
            }
            return takeToken(str, start, best, foundToken != null ? foundToken.Length : 0, ref pos);
        }

        public static string ReadToDelimiter(string prefix, string str, char delimiter, ref int pos)
        {
            int start;
            if (!findStart(prefix, str, pos, out start))
                return null;
            int idx = str.IndexOf(delimiter, start);
            return takeToken(str, start, idx, 1, ref pos);
        }

        private static bool findStart(string prefix, string str, int pos, out int start)
        {
            start = pos;
            if (str == null || pos < 0 || pos >= str.Length)
                return false;
            if (prefix != null)
            {
                int idx = str.IndexOf(prefix, pos, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    return false;
                start = idx + prefix.Length;
            }
            return true;
        }

        private static string takeToken(string str, int start, int delimiterIndex, int delimiterLength, ref int pos)
        {
            if (delimiterIndex < 0)
            {
                pos = str.Length;
                return str.Substring(start).Trim();
            }
            pos = delimiterIndex + delimiterLength;
            return str.Substring(start, delimiterIndex - start).Trim();
        }

        /// <summary>
        /// The trimmed text before the first delimiter; source keeps what follows it (null once used up).
        /// Returns null when source is null or empty.
        /// </summary>
        public static string GetDelimitedToken(ref string source, char delimiter)
        {
            if (string.IsNullOrEmpty(source))
            {
                source = null;
                return null;
            }
            int idx = source.IndexOf(delimiter);
            string token;
            if (idx < 0)
            {
                token = source;
                source = null;
            }
            else
            {
                token = source.Substring(0, idx);
                source = source.Substring(idx + 1);
            }
            return token.Trim();
        }

        /// <summary>
        /// Pasted text cut down to letters plus the allowed characters, with line breaks made '\n', and at
        /// most maxLength characters.
        /// </summary>
        public static string SanitizeFromClipboard(string text, string allowedChars, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            StringBuilder sb = new StringBuilder(Math.Min(normalized.Length, Math.Max(maxLength, 0)));
            foreach (char c in normalized)
            {
                if (sb.Length >= maxLength)
                    break;
                if (char.IsLetter(c) || (allowedChars != null && allowedChars.IndexOf(c) >= 0))
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
