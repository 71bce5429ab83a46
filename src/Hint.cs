using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// NOTE: Must be in 1:1 relationship with core Sdk Hint enum. If adding a hint, add it to Hint.cs (*and* Types.cs) in core,
    /// and then add it here accordingly.
    /// </summary>
    public enum Hint
    {
        /// <summary>
        /// Must keep the same order as the mirrored hint enum. Append new hints at the end so the
        /// numbers stay matched.
        /// </summary>
        None = 0,
        Zoom,
        ZoomMinion,
        ZoomEnchant,
        ZoomSpell,
        ZoomArtifact,
        Burn,
        BurnOnce,
        BurnShuffle,
        Summon,
        SummonHaste,
        SummonDefender,
        Enchant,
        CantPlayNoMana,
        CantPlay,
        CardHighlight,
        PlayMinion,
        CanAttackPlayer,
        CanAttackLurker,
        CanAttackDefender,
        CanAttackMinion,
        SummoningSickness,
        ClearAttack,
        EdgeLane,
        BlockEnemy,
        AnyBlocker,
        MultiBlocker,
        Move,
        Combat,
        PlayerLife,
        Deckout,
        HandMax,
        SpentGem,
        EphemeralZ,
        Awaken,
        Demise,
        DeckEditor,
        Power,
        CastingCost,
        DeckTracker,
        FeaturedDeck,
        Maat
    }
}
