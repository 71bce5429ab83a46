/*
 * Types used when casting a card: why a cast was refused, which side a casting choice picked, and
 * a string key constant named for that choice.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using BrisaTec;

namespace BrisaTec.Ccg
{
    public enum CastError
    {
        None = 0,
        InternalError,
        OwnerCantPlay,
        AnotherPlayerIsMakingADecision
    }

    /// <summary>
    /// None is 0, so an unset choice picks neither Left nor Right.
    /// </summary>
    public enum CastingChoice
    {
        None = 0,
        Left,
        Right
    }

    public static class GameActionValueKeys
    {
        public const string CastingChoice = "CastingChoice";
    }
}
