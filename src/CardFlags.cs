using System;
using System.Collections.Immutable;
using BrisaTec;
using BrisaTec.Debugging;

namespace BrisaTec.Ccg
{
    [Flags]
    public enum CardFlags
    {
        /// <summary>
        /// Phantom and Generated can both be set on one card.
        /// </summary>
        None = 0,
        Phantom = 1 << 0,
        Generated = 1 << 1
    }
}
