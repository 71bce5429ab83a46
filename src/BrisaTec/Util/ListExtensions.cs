using System.Collections.Generic;

namespace BrisaTec.Util
{
    public static class ListExtensions
    {
        /// <summary>True when the list is not null and index is within it.</summary>
        public static bool IsValidIdx<T>(this IList<T> list, int index)
        {
            return list != null && index >= 0 && index < list.Count;
        }
    }
}
