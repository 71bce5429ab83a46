/*
 * Bit flags marking a card as phantom, generated or both; None is 0, meaning neither.
 */
using System;
using System.Collections.Immutable;
using BrisaTec;

namespace BrisaTec.Ccg
{
    [Flags]
    public enum CardFlags
    {
        None = 0,
        Phantom = 1 << 0,
        Generated = 1 << 1
    }
}
