/*
 * Deck attributes: bit flags for a deck's kind and status, plus its visual style and whether it is
 * constructed or drafted.
 */
using System;
using System.Collections.Immutable;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// NOTE: Must stay in 1:1 relationship with CoreSDK's DeckFlags.
    /// </summary>
    [Flags]
    public enum DeckFlags
    {
        Precon = 1 << 0,
        Arena = 1 << 1,
        StandardLegal = 1 << 2,
        Gauntlet = 1 << 3,
        /// <summary>
        /// Phantom and Featured sit at bits 10 and 11, leaving bits 4 to 9 unassigned.
        /// </summary>
        Phantom = 1 << 10,
        Featured = 1 << 11,
        None = 0,
        /// <summary>
        /// LegalMask is Phantom | StandardLegal, 1024 + 4 = 1028; masking a deck's flags with it
        /// keeps only those two bits.
        /// </summary>
        LegalMask = Phantom | StandardLegal
    }

    public enum DeckStyle
    {
        Standard,
        WinterHoliday2019
    }
    public enum DeckType
    {
        Constructed = 0,
        Draft,
    }
}
