/*
 * Where an item inserted into a library is placed: on top, on the bottom, or shuffled in.
 */
namespace BrisaTec.Ccg {
public enum LibraryInsertTarget
{
  Top,
  Bottom,
  Shuffle
}
}
