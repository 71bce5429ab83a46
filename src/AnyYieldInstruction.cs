/*
 * Waits until any one of several yield instructions has finished. It works both as an IEnumerator
 * in a coroutine and as an IYieldInstruction. MoveNext just reports keepWaiting, so every step
 * polls all inner instructions again.
 */
using System.Collections;

namespace BrisaTec.Ccg
{
    public class AnyYieldInstruction : IEnumerator, IYieldInstruction
    {
        private readonly IYieldInstruction[] instructions;

        public AnyYieldInstruction(params IYieldInstruction[] instructions)
        {
            this.instructions = instructions ?? new IYieldInstruction[0];
        }

        /// <summary>False once any wait has ended (or when there is none).</summary>
        public bool keepWaiting
        {
            get
            {
                if (instructions.Length == 0)
                {
                    return false;
                }
                foreach (IYieldInstruction instruction in instructions)
                {
                    // A null entry counts as already finished and ends the wait at once.
                    if (instruction == null || !instruction.keepWaiting)
                    {
                        return false;
                    }
                }
                return true;
            }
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
