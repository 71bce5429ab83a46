using System;

namespace BrisaTec.Ccg {
/// <summary>
/// Values are stored in card data, so they must never be renumbered.
/// </summary>
public enum TargetFlag {
  // Filters...
  Owner             = 1,
  Ally              = 2,
  Opponent          = 3,
  OpponentAlly      = 4,

  Card              = 5,
  Creature          = 6,
  Lane              = 7,
  LaneEnchantment   = 8,
  Player            = 9,
  Library           = 10,
  Graveyard         = 11,
  PlayerModifier    = 12,
  PlayerModifierSlot= 13,
  Brand             = 14,
  Path              = 15,
  Power             = 16,
  CreatureInGraveyard           = 17,
  LaneEnchantmentInGraveyard    = 18,
  SpellInGraveyard              = 19,
  PlayerModifierInGraveyard     = 20,
  CreatureInLibrary             = 21,
  LaneEnchantmentInLibrary      = 22,
  SpellInLibrary                = 23,
  PlayerModifierInLibrary       = 24,
  CreatureInHand                = 25,
  LaneEnchantmentInHand         = 26,
  SpellInHand                   = 27,
  PlayerModifierInHand          = 28,
  /// <summary>
  /// Deprecated, InLibrary and InGraveyard all share 0; code that tests for 0 matches all three.
  /// </summary>
  Deprecated        = 0,

  InLibrary         = 0, // DEPRECATED
  InGraveyard       = 0, // DEPRECATED
  InheritTarget     = 29, // If target-select-ability has ability with InheritTarget target selector, it means returned ability must have the same target count, etc. as the source ability.  The specific target also needs to remain the same/expressible for the new ability.
  // Keywords...
  EffectController  = 30,
  Activator         = 31,
  TargetController  = 32,
  TargetOpposingController = 33,
  OpposingPlayer    = 34,
  OccupyingCreature = 35,
  OccupyingLaneEnchantment = 36,
  TargetsAssets     = 37,
  /// <summary>
  /// 38 and 39 are unused.
  /// </summary>
  SrcRange          = 40,
  DstRange          = 41,
  ActivatorLane     = 42, // Gets lane from activating creature
  TargetLane        = 43, // Gets lane from targeted creature
  First             = 44, // If selected more than one target, this will take the first.
  Last              = 45, // If selected more than one target, this will take the last.
  ExcludeSelf       = 46, // Removes "activator" if it is one of the previously-selected targets
  AbilitySource     = 47  // Gets effect source from  ability instance
}
}
