/*
 * Pairs a card ability with a float time value.
 */
namespace BrisaTec.Ccg {
public struct StoryAbilityEvent {
  public float Time;
  public SCardAbility Ability;
}
}
