using System.Collections;

namespace BrisaTec.Util
{
    public static class JsonUtil
    {
        /// <summary>The current value if it is a JSON string, otherwise null.</summary>
        public static string GetString(Json.ReadContext context)
        {
            return context != null ? context.Current as string : null;
        }

        /// <summary>
        /// Text of the current scalar value: a number in invariant form, "true", "false" or "null",
        /// or the string itself. Null for objects and arrays.
        /// </summary>
        public static string GetToken(Json.ReadContext context)
        {
            if (context == null)
            {
                return null;
            }
            object current = context.Current;
            if (current == null)
            {
                return "null";
            }
            if (current is bool)
            {
                return (bool)current ? "true" : "false";
            }
            if (current is IDictionary || (current is IEnumerable && !(current is string)))
            {
                return null;
            }
            var formattable = current as System.IFormattable;
            if (formattable != null)
            {
                string format = (current is double || current is float) ? "R" : null;
                return formattable.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            }
            return current.ToString();
        }

        /// <summary>Where the context is reading, for error messages (e.g. "$.setup.Events").</summary>
        public static string GetErrorLine(Json.ReadContext context)
        {
            return context != null ? context.Location : "$";
        }
    }
}
