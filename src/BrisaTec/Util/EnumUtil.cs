using System;
using System.Collections.Concurrent;

namespace BrisaTec.Util
{
    public static class EnumUtil
    {
        private static readonly ConcurrentDictionary<object, string> names = new ConcurrentDictionary<object, string>();

        /// <summary>The enumerator's name (cached), or the number when no enumerator has that value.</summary>
        public static string GetName<T>(this T value) where T : struct, Enum
        {
            // The boxed enum is the key: it compares by type and value.
            return names.GetOrAdd(value, k => Enum.GetName(typeof(T), k) ?? k.ToString());
        }

        public static T[] GetValues<T>() where T : struct, Enum
        {
            return (T[])Enum.GetValues(typeof(T));
        }

        /// <summary>
        /// Parses an enumerator name (case-sensitive) or number. Text with surrounding white space fails.
        /// </summary>
        public static bool TryParse<T>(this string text, out T value) where T : struct, Enum
        {
            value = default(T);
            if (string.IsNullOrEmpty(text) || char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1]))
                return false;
            return Enum.TryParse(text, false, out value);
        }
    }
}
