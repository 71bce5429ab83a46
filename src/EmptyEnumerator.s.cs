/*
 * An enumerator over an empty sequence: MoveNext always returns false, Reset and Dispose do
 * nothing, and reading Current throws InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    internal class EmptyEnumerator<T> : IEnumerator<T>
    {
        public T Current
        {
            get
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The non-generic Current forwards to the generic one, so it throws as well.
        /// </summary>
        object IEnumerator.Current
        {
            get { return Current; }
        }

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            return false;
        }

        public void Reset()
        {
        }
    }
}
