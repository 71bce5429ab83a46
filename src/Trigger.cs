/*
 * Lists the game events that card abilities can respond to, from casting and play phases through
 * combat, damage, health, card movement and property changes. It ends with scope-style members
 * such as OwnerGlobal and ExcludeSelf, then Last. Since every value is implicit, inserting a
 * member shifts the numbers of all that follow it.
 */
namespace BrisaTec.Ccg
{
  public enum Trigger
  {
    CastSpell,
    CastItem,
    Activate,
    PrePreEnterPlay,
    PreEnterPlay,
    EnterPlay,
    LeavePlay,
    Death,
    BeginPlayPhase,
    BeginOpponentPlayPhase,
    EndPlayPhase,
    EndOpponentPlayPhase,
    WinMatch,
    PreCombatAttack,
    PreCombatDefend,
    DealDamage,
    DealCombatDamageToPlayer,
    DealCombatDamageToCreature,
    TakeCombatDamage,
    TakeDamage,
    PostCombatAttack,
    PostCombatDefend,
    CombatKill,
    TransformBefore,
    TransformAfter,
    Move,
    Burn,
    Summon,
    Occupied,
    HealthGained,
    HealthLost,
    Draw,
    PlayCard,
    AddCardToHand,
    Discard,
    ChangeController,
    UsePower,
    Clobber,
    Unsilenced,
    TriggeredActivation,
    BreakStealth,
    AddCardToGraveyard,
    PropertyChanged,
    ExpireUnoccupiedAbilities,
    AddRangedAbilities,
    OwnerGlobal,
    AllyGlobal,
    OpponentGlobal,
    OpponentAllyGlobal,
    ExcludeSelf,
    /// <summary>
    /// Last follows fifty members, so its implicit value is 50.
    /// </summary>
    Last
  }
}
