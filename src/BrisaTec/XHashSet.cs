using System.Collections.Generic;

namespace BrisaTec
{
    public static class XHashSet
    {
        /// <summary>The set, created first if it is null.</summary>
        public static HashSet<T> GetOrCreate<T>(ref HashSet<T> set)
        {
            if (set == null)
                set = new HashSet<T>();
            return set;
        }

        public static bool NotNullAndContains<T>(ref HashSet<T> set, T item)
        {
            return set != null && set.Contains(item);
        }

        /// <summary>Adds every item; a null source adds nothing.</summary>
        public static void AddRange<T>(HashSet<T> set, IEnumerable<T> items)
        {
            if (items == null)
                return;
            foreach (T item in items)
                set.Add(item);
        }
    }
}
