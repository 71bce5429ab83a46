using System;

namespace BrisaTec.Ccg
{
    public class CancelModalPanelClosedEventArgs : EventArgs
    {
        /// <summary>True when the player closed the panel with its cancel button (or escape).</summary>
        public bool Canceled { get; private set; }

        public CancelModalPanelClosedEventArgs(bool canceled)
        {
            Canceled = canceled;
        }
    }
}
