/*
 * Names the kinds of change a setting can report, from Add through Reset.
 */
namespace BrisaTec.Util
{
  public enum SettingChangedType
  {
    Add,
    Move,
    Remove,
    Replace,
    Set,
    Reset
  }
}
