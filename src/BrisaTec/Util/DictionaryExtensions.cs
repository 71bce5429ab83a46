using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    public static class DictionaryExtensions
    {
        /// <summary>The dictionary, created first if it is null.</summary>
        public static Dictionary<TKey, TValue> GetOrCreate<TKey, TValue>(ref Dictionary<TKey, TValue> dictionary)
        {
            if (dictionary == null)
                dictionary = new Dictionary<TKey, TValue>();
            return dictionary;
        }

        /// <summary>The value under key, adding create() first when the key is absent.</summary>
        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create)
        {
            TValue value;
            if (!dictionary.TryGetValue(key, out value))
            {
                value = create();
                dictionary.Add(key, value);
            }
            return value;
        }

        /// <summary>The value under key, adding a new TValue first when the key is absent.</summary>
        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
        {
            TValue value;
            if (!dictionary.TryGetValue(key, out value))
            {
                value = new TValue();
                dictionary.Add(key, value);
            }
            return value;
        }

        /// <summary>Removes every listed key; returns how many were present.</summary>
        public static int RemoveAll<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys)
        {
            int removed = 0;
            foreach (TKey key in keys)
            {
                if (dictionary.Remove(key))
                    removed++;
            }
            return removed;
        }
    }
}
