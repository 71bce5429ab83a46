using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    /// <summary>
    /// Items with a weight of zero or less are not kept (they could never be picked), so Count > 0 means
    /// Pick will return an item.
    /// </summary>
    public class Picker<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly List<int> weights = new List<int>();
        private readonly Func<T, int> getWeight;
        private long totalWeight;

        public Picker()
        {
        }

        /// <summary>Add(item) takes the item's weight from getWeight.</summary>
        public Picker(Func<T, int> getWeight)
        {
            this.getWeight = getWeight;
        }

        /// <summary>A copy holding the same items and weights.</summary>
        public Picker(Picker<T> other)
        {
            getWeight = other.getWeight;
            items.AddRange(other.items);
            weights.AddRange(other.weights);
            totalWeight = other.totalWeight;
        }

        public int Count { get { return items.Count; } }

        public void Add(T item)
        {
            Add(item, getWeight != null ? getWeight(item) : 1);
        }

        public void Add(T item, int weight)
        {
            if (weight <= 0)
                return;
            items.Add(item);
            weights.Add(weight);
            totalWeight += weight;
        }

        public void AddRange(IEnumerable<T> source)
        {
            if (source == null)
                return;
            foreach (T item in source)
                Add(item);
        }

        public void Clear()
        {
            items.Clear();
            weights.Clear();
            totalWeight = 0;
        }

        /// <summary>Takes the first entry equal to item out of the picker.</summary>
        public bool Remove(T item)
        {
            int index = items.IndexOf(item);
            if (index < 0)
                return false;
            totalWeight -= weights[index];
            items.RemoveAt(index);
            weights.RemoveAt(index);
            return true;
        }

        /// <summary>An item chosen with probability weight / total weight; default(T) when empty.</summary>
        public T Pick(IRng rng)
        {
            int index = pickIndex(rng);
            return index < 0 ? default(T) : items[index];
        }

        /// <summary>Like Pick, and the chosen item leaves the picker.</summary>
        public T PickAndRemove(IRng rng)
        {
            int index = pickIndex(rng);
            if (index < 0)
                return default(T);
            T item = items[index];
            totalWeight -= weights[index];
            items.RemoveAt(index);
            weights.RemoveAt(index);
            return item;
        }

        private int pickIndex(IRng rng)
        {
            if (items.Count == 0 || totalWeight <= 0)
                return -1;
            long key = rng.GenerateLong(totalWeight);
            for (int i = 0; i < weights.Count; i++)
            {
                key -= weights[i];
                if (key < 0)
                    return i;
            }
            return items.Count - 1;
        }
    }
}
