/*
 * A manual wait: MoveNext returns keepWaiting, so a coroutine waits while the flag is true and
 * ends once a caller sets it false; Current is always null.
 */
using System.Collections;

namespace BrisaTec.Ccg
{
    public class YieldInstructionBasic : IEnumerator, IYieldInstruction
    {
        public bool keepWaiting { get; set; }

        public YieldInstructionBasic(bool keepWaiting)
        {
            this.keepWaiting = keepWaiting;
        }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }
}
