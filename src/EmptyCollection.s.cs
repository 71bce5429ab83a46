/*
 * A read-only ICollection that holds nothing. Count is zero, Contains and Remove return false,
 * enumeration ends at once, and Add and Clear throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	class EmptyCollection<T> : ICollection<T>
	{
		public int Count
		{
			get { return 0; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public void Add(T item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(T item)
		{
			return false;
		}

		/// <summary>
		/// Copies nothing, so neither the array nor the index is checked.
		/// </summary>
		public void CopyTo(T[] array, int arrayIndex)
		{
			// Nothing
		}

		public IEnumerator<T> GetEnumerator()
		{
			yield break;
		}

		public bool Remove(T item)
		{
			return false;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
