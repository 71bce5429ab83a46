/*
 * Selects between Selective and Fullscreen glow modes for the MKGlowSystem namespace.
 */
namespace MKGlowSystem
{
  public enum MKGlowType
  {
    Selective,
    Fullscreen
  }
}
