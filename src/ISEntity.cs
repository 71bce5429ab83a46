/*
 * Server-side game entity: identity, description, player and team lookup against an SGame,
 * optional card, zone and lane, abilities by reference, action targets and an optional value
 * store.
 */
using System;

namespace BrisaTec.Ccg {
public interface ISEntity {
  IID    Iid { get; }
  string Desc { get; }

  int GetPlayerIdx(SGame sgame);
  int GetTeamIndex(SGame sgame);

  bool HasCard { get; }
  SCard SCard { get; }
  TargetZone   Zone { get; }
  GUID  CardGuid { get; }
  CardData CardData { get; }
  ref SAbilities Abilities { get; }
  int Lane { get; }
  ActionTarget.Type ActionTargetType { get; }
  ActionTarget BuildActionTarget();

  bool AddAbility(ref SActivationContext context, SCardAbility ability);
  void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context);

  /// <summary>
  /// Folds this entity's state into the running checksum cur, under the given flags, and returns
  /// the new value.
  /// </summary>
  uint Checksum(uint cur, ChecksumFlags checksumFlags);
  bool ImplementsValuesStore { get; }
  SValueStore ValueStoreImmutable { get; }
  SValueStore ValueStoreMutable { get; }
}
}
