namespace BrisaTec.Ccg {
// Note: never change the value of these enums or clients could break due to version incompatibilities.
public enum ThreatenResult {
  InvalidLane,
  NotEnemy,
  DefendersCantAttack,
  AttackRestriction,
  OutOfRange,
  Lurking,
  Defended,

  MinionBlockingPlayer,

  CanAttack, // All below this point are attackable

  CanAttackMinionViaAgile,
  CanAttackMinionViaTridentAttack,
  CanAttackMinionWithDefender,
  CanAttackMinion,

  CanAttackPlayer,
  CanAttackPlayerViaAgile,
  CanAttackPlayerViaTridentAttack
}
}
