/*
 * Shadow quality with explicit values from 0 (disabled) to 2 (high).
 */
namespace BrisaTec.Ccg {
public enum ShadowQualityT {
  Disabled = 0,
  Low      = 1,
  High     = 2
}
}
