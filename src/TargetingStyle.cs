/*
 * Targeting context, including second phases for summons and spells and a cancellable activation.
 */
namespace BrisaTec.Ccg {
public enum TargetingStyle {
  Default,
  Summon,
  SummonSecondPhase,
  SpellAbility,
  SpellAbilitySecondPhase,
  StandardAction,
  ActivateTargetedAbility,
  ActivateTargetedAbilityCancellable
}
}
