/*
 * Pairs a coin amount with a pack count as a tournament cash value.
 */
namespace BrisaTec.Ccg
{
  public struct TourCash
  {
    public int coin;
    public int packs;
  }
}
