using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    public static class Algorithm
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }

        /// <summary>Fills every slot of the list with successive results of generate.</summary>
        public static void Generate<T>(IList<T> list, Func<T> generate)
        {
            for (int i = 0; i < list.Count; i++)
                list[i] = generate();
        }

        /// <summary>Orders key/value pairs by key (strings ordinally).</summary>
        public static int KeyValueCompare<TKey, TValue>(KeyValuePair<TKey, TValue> a, KeyValuePair<TKey, TValue> b)
        {
            if (typeof(TKey) == typeof(string))
                return string.CompareOrdinal((string)(object)a.Key, (string)(object)b.Key);
            return Comparer<TKey>.Default.Compare(a.Key, b.Key);
        }

        /// <summary>Boost-style hash_combine.</summary>
        public static int HashCombine(int seed, int hash)
        {
            uint s = (uint)seed;
            s ^= (uint)hash + 0x9e3779b9u + (s << 6) + (s >> 2);
            return (int)s;
        }

        /// <summary>Number of items (0 for null).</summary>
        public static int Count<T>(IEnumerable<T> items)
        {
            if (items == null)
                return 0;
            ICollection<T> collection = items as ICollection<T>;
            if (collection != null)
                return collection.Count;
            int n = 0;
            using (IEnumerator<T> e = items.GetEnumerator())
            {
                while (e.MoveNext())
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Binary search of a list sorted consistently with compare(key, item) (negative: key goes before
        /// item). Returns the index of a match, or the bitwise complement of the insertion point.
        /// </summary>
        public static int BinarySearch<T, TKey>(IList<T> list, TKey key, Func<TKey, T, int> compare)
        {
            int lo = 0;
            int hi = (list != null ? list.Count : 0) - 1;
            while (lo <= hi)
            {
                int mid = lo + ((hi - lo) >> 1);
                int c = compare(key, list[mid]);
                if (c == 0)
                    return mid;
                if (c < 0)
                    hi = mid - 1;
                else
                    lo = mid + 1;
            }
            return ~lo;
        }

        /// <summary>Stable in-place insertion sort.</summary>
        public static void InsertionSort<T>(IList<T> list, Comparison<T> comparison)
        {
            if (list == null)
                return;
            for (int i = 1; i < list.Count; i++)
            {
                T item = list[i];
                int j = i - 1;
                while (j >= 0 && comparison(list[j], item) > 0)
                {
                    list[j + 1] = list[j];
                    j--;
                }
                list[j + 1] = item;
            }
        }

        /// <summary>The item that compares greatest (compare(a, b) &gt; 0: a is better); default(T) when empty.</summary>
        public static T FindBest<T>(IEnumerable<T> items, Comparison<T> compare)
        {
            T best = default(T);
            bool any = false;
            foreach (T item in items)
            {
                if (!any || compare(item, best) > 0)
                {
                    best = item;
                    any = true;
                }
            }
            return best;
        }

        /// <summary>
        /// Weighted pick: walks the list with key = next(key, item) and returns the index of the first item
        /// for which the result is negative (e.g. next = (k, item) => k - item.Weight with key drawn in
        /// [0, total weight)). Returns list.Count when no item takes the key.
        /// </summary>
        public static int Pick<T>(IList<T> list, int key, Func<int, T, int> next)
        {
            if (list == null)
                return 0;
            for (int i = 0; i < list.Count; i++)
            {
                key = next(key, list[i]);
                if (key < 0)
                    return i;
            }
            return list.Count;
        }

        /// <summary>
        /// Fisher-Yates shuffle of count items from start (count -1: to the end of the list).
        /// </summary>
        public static void Shuffle<T>(this IList<T> list, IRng rng, int start = 0, int count = -1)
        {
            if (list == null)
                return;
            if (start < 0)
                start = 0;
            int end = count < 0 ? list.Count : Math.Min(list.Count, start + count);
            for (int i = end - 1; i > start; i--)
            {
                int j = start + rng.GenerateInt(i - start + 1);
                T t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }
    }
}
