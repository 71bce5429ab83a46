using System.Collections.Generic;

namespace BrisaTec.Util
{
    public static class XList
    {
        public static List<T> Create<T>()
        {
            return new List<T>();
        }

        /// <summary>The list, created first if it is null.</summary>
        public static List<T> GetAndCreateIfNull<T>(ref List<T> list)
        {
            if (list == null)
                list = new List<T>();
            return list;
        }

        /// <summary>Adds the item unless present; true when it was added.</summary>
        public static bool AddIfNotContains<T>(List<T> list, T item)
        {
            if (list.Contains(item))
                return false;
            list.Add(item);
            return true;
        }

        /// <summary>Removes the item and drops the list once it is empty; true when the item was removed.</summary>
        public static bool RemoveAndSetToNullIfEmpty<T>(ref List<T> list, T item)
        {
            if (list == null)
                return false;
            bool removed = list.Remove(item);
            if (list.Count == 0)
                list = null;
            return removed;
        }
    }
}
