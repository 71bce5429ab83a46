/*
 * Orders tutorial levels after Uninitialized, which is zero, so Attack is 1.
 */
namespace BrisaTec.Ccg
{
  public enum TutorialLevel
  {
    Uninitialized = 0,
    Attack,
    ManaAndSpells,
    Abilities,
    MultiColor,
    CombinationBattle
  }
}
