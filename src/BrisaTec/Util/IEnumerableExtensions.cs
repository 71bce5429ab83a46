/*
 * Supplies enumerators that yield nothing, non-generic and generic, both taken from
 * System.Array.Empty arrays.
 */
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    public static class IEnumerableExtensions
    {
        /// <summary>An enumerator over no items.</summary>
        public static IEnumerator Empty { get { return System.Array.Empty<object>().GetEnumerator(); } }

        public static IEnumerator<T> GetEmpty<T>()
        {
            // The cast picks the generic IEnumerable<T> enumerator instead of the non-generic one
            // that arrays expose directly.
            return ((IEnumerable<T>)System.Array.Empty<T>()).GetEnumerator();
        }
    }
}
