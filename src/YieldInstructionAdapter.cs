/*
 * Wraps an AsyncOperation or a CancellationToken as an object that is both an IYieldInstruction
 * and an IEnumerator, so a coroutine can yield on it. Each wrapper's MoveNext returns keepWaiting,
 * so the wait lasts until the operation is done or cancellation is requested. Current is always
 * null and Reset does nothing.
 */
using System.Collections;
using System.Threading;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class YieldInstructionAdapter
    {
        private class AsyncOperationWait : IEnumerator, IYieldInstruction
        {
            private readonly AsyncOperation operation;

            public AsyncOperationWait(AsyncOperation operation)
            {
                this.operation = operation;
            }

            public bool keepWaiting
            {
                // A null operation never waits, so Create(null) finishes at once.
                get { return operation != null && !operation.isDone; }
            }

            public object Current { get { return null; } }
            public bool MoveNext() { return keepWaiting; }
            public void Reset() { }
        }

        private class CancellationWait : IEnumerator, IYieldInstruction
        {
            private readonly CancellationToken token;

            public CancellationWait(CancellationToken token)
            {
                // CancellationToken is a struct, so the wait holds a copy that still follows the
                // same cancellation source.
                this.token = token;
            }

            /// <summary>Waits until cancellation is requested; a token that can never be canceled waits forever.</summary>
            public bool keepWaiting
            {
                get { return !token.IsCancellationRequested; }
            }

            public object Current { get { return null; } }
            public bool MoveNext() { return keepWaiting; }
            public void Reset() { }
        }

        /// <summary>Waits until the operation is done.</summary>
        public static IYieldInstruction Create(AsyncOperation operation)
        {
            return new AsyncOperationWait(operation);
        }

        /// <summary>Waits until cancellation is requested.</summary>
        public static IYieldInstruction Create(CancellationToken cancellationToken)
        {
            return new CancellationWait(cancellationToken);
        }
    }
}
