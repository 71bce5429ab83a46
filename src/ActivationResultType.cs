/*
 * Bit flags describing how an ability activation turned out; several can be set at once.
 */
using System;
using System.Collections.Immutable;
using UnityEngine;

namespace BrisaTec.Ccg
{
    [Flags]
    public enum ActivationResultType
    {
        NoTargets = 1 << 0,
        Success = 1 << 1,
        Warded = 1 << 2,
        Invulnerable = 1 << 3,
        Blocked = 1 << 4,
        Zero = 1 << 5,
        Fizzled = 1 << 6,
        HasStealth = 1 << 7,
        IsAbilityRevealedToLocalPlayer = 1 << 27,
        GameOver = 1 << 28,
        CantTarget = 1 << 29,
        Destroyed = 1 << 30,
        /// <summary>
        /// Error is bit 31, the sign bit, so any value with Error set is negative as an int.
        /// </summary>
        Error = 1 << 31,
        /// <summary>
        /// DefaultFailed is Error | Destroyed | Fizzled, so testing against it matches any of the
        /// three.
        /// </summary>
        DefaultFailed = Error | Destroyed | Fizzled,
    }
}
