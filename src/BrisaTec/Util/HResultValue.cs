/*
 * Defines named HRESULT codes, where OK is zero and SharingViolation is negative because of the
 * unchecked cast.
 */
namespace BrisaTec.Util
{
  public enum HResultValue
  {
    OK = 0x0,
    /// <summary>
    /// The literal is above int.MaxValue, so unchecked reinterprets its bits as a negative int.
    /// </summary>
    SharingViolation = unchecked((int)0x80070020)
  }
}
