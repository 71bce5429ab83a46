using System;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// NOTE: Must stay in 1:1 relationship with SimProtocol's CardEffectFlag.
    /// </summary>
    [Flags]
    public enum CardEffectFlag
    {
        /// <summary>
        /// Values run sequentially from 0 to 33 and must keep the same order as the mirrored enum.
        /// Defender is 0, so these act as positions rather than independent bit masks.
        /// </summary>
        Defender = 0,
        Immobile,
        FirstStrike,       // Counterattack before attacker's damage, if attacker has not been killed by the counter
        DoubleStrike,      // Counterattack at the same time attacker's damage occurs, even if attacker dies in the attack
        Overrun,
        Haste,
        Backline,
        Agile,
        DeathTouch,
        Piercing,
        LifeSteal,
        LifeLink, // Heal player that played card, equal to damage dealt during a card action, instead of damaging players
        Invulnerable,
        Warded,
        Teleport,                     // The card has teleported instead of an actual move, so do a completely different move animation to indicate this.
        Silenced,
        Stun,
        ZeroPower,
        Scarred,
        DefenderDoesntStrike,
        TridentAttack,
        BanishOnKilled,     // When killed, visibly banish this card - don't let it go to the graveyard
        CannotAttack,
        HandRevealed,
        Pawn,
        Swift,
        DoubleDamageVsMinions,
        Flare,
        AllowEnchantmentClobber,
        CastingCostNoGems,                  // This card can be cast regardless of missing gems
        StackingArtifact,
        Unsilenceable,
        Stealth,
        CastingCostNoMana
    };
}
