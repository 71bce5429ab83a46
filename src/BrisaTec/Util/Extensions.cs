using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace BrisaTec.Util
{
    public static class Extensions
    {
        /// <summary>Which fields GetFieldCount counts.</summary>
        [Flags]
        public enum FieldFilter
        {
            /// <summary>Every instance field, inherited ones included.</summary>
            All = 0,
            /// <summary>Only fields Json serializes: public and not [NonSerialized], or [SerializeToJson].</summary>
            Serialized = 1,
            /// <summary>Leaves out the compiler's auto-property backing fields.</summary>
            NonBacking = 2
        }

        public const FieldFilter SerializedNonBacking = FieldFilter.Serialized | FieldFilter.NonBacking;

        /// <summary>The number of instance fields of the type and its base classes that pass the filter.</summary>
        public static int GetFieldCount(Type type, FieldFilter filter = FieldFilter.All)
        {
            int count = 0;
            const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type level = type; level != null && level != typeof(object) && level != typeof(ValueType); level = level.BaseType)
            {
                foreach (FieldInfo field in level.GetFields(declared))
                {
                    if ((filter & FieldFilter.NonBacking) != 0 && field.Name.EndsWith("k__BackingField", StringComparison.Ordinal))
                        continue;
                    if ((filter & FieldFilter.Serialized) != 0
                        && !field.IsDefined(typeof(BrisaTec.Ccg.SerializeToJsonAttribute), true)
                        && (!field.IsPublic || (field.Attributes & FieldAttributes.NotSerialized) != 0))
                        continue;
                    count++;
                }
            }
            return count;
        }

        /// <summary>The items' texts joined by the delimiter ("null" for null items).</summary>
        public static string ToDelimitedString<T>(this IEnumerable<T> items, string delimiter)
        {
            if (items == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (T item in items)
            {
                if (!first)
                    sb.Append(delimiter);
                first = false;
                sb.Append(item == null ? "null" : item.ToString());
            }
            return sb.ToString();
        }

        /// <summary>Sets every element of the array to the value.</summary>
        public static void Fill<T>(this T[] array, T value)
        {
            if (array != null)
                Array.Fill(array, value);
        }
    }
}
