/*
 * Names the directions a tutorial hint arrow can point, including None.
 */
namespace BrisaTec.Ccg
{
  public enum TutorialHintInfoArrow
  {
    None,
    Up,
    Down,
    Left,
    Right
  }
}
