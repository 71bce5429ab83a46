using System;

namespace BrisaTec.Ccg
{
    public class ModalStateChangedArgs : EventArgs
    {
        /// <summary>The state that was set or cleared.</summary>
        public ModalState State { get; private set; }

        /// <summary>True when the state was set, false when it was cleared.</summary>
        public bool Set { get; private set; }

        public ModalStateChangedArgs(ModalState state, bool set)
        {
            State = state;
            Set = set;
        }
    }
}
