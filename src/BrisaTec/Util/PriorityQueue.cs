/*
 * A binary min-heap stored in a list: index 0 holds the smallest item, and the children of index i
 * sit at 2i+1 and 2i+2. Add appends the new item and sifts it up. Pop moves the last item into the
 * root and sifts it down, so both take logarithmic time. Items are ordered only by their own
 * CompareTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    /// <summary>Enumeration visits the items in heap order, not sorted order.</summary>
    public class PriorityQueue<T> : IEnumerable<T> where T : IComparable<T>
    {
        private readonly List<T> heap = new List<T>();

        public int Count { get { return heap.Count; } }

        /// <summary>The smallest item; throws when empty.</summary>
        public T Min
        {
            get
            {
                if (heap.Count == 0)
                    throw new InvalidOperationException("PriorityQueue is empty");
                return heap[0];
            }
        }

        public void Add(T item)
        {
            heap.Add(item);
            int i = heap.Count - 1;
            while (i > 0)
            {
                // Parent of i: for i = 5, (5-1)>>1 gives 2.
                int parent = (i - 1) >> 1;
                // An equal parent stops the climb, so a new item does not rise above an equal item
                // already in place.
                if (heap[parent].CompareTo(heap[i]) <= 0)
                    break;
                swap(i, parent);
                i = parent;
            }
        }

        /// <summary>Removes and returns the smallest item; throws when empty.</summary>
        public T Pop()
        {
            T min = Min;
            int last = heap.Count - 1;
            // The last item fills the hole so the list stays contiguous. With one item it is
            // copied onto itself and the list then ends empty.
            heap[0] = heap[last];
            heap.RemoveAt(last);
            int i = 0;
            while (true)
            {
                int left = 2 * i + 1;
                if (left >= heap.Count)
                    break;
                int smallest = left;
                int right = left + 1;
                // The smaller child is chosen so that the child moved up is no larger than its
                // sibling.
                if (right < heap.Count && heap[right].CompareTo(heap[left]) < 0)
                    smallest = right;
                if (heap[i].CompareTo(heap[smallest]) <= 0)
                    break;
                swap(i, smallest);
                i = smallest;
            }
            return min;
        }


        private void swap(int a, int b)
        {
            T t = heap[a];
            heap[a] = heap[b];
            heap[b] = t;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return heap.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
