/*
 * Tiers from Bronze to Champion, with NumTiers = Last - Start = 6 - 1 = 5.
 */
namespace BrisaTec.Ccg {

public enum RankTier {
  None,

  Bronze,
  Silver,
  Gold,
  Mythril,
  Champion,

  Last,

  Start     = Bronze,
  NumTiers  = Last - Start,
  Max       = Last
}

}
