/*
 * Kinds of change a collection can report: an item added, removed, moved or replaced, or the whole
 * collection reset.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
    public enum CollectionChangeType
    {
        Added,
        Removed,
        Moved,
        Replaced,
        Reset
    }
}
