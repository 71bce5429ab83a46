/*
 * Internal entry of a sort-order override stack that can be popped.
 */
namespace BrisaTec.Ccg {
internal interface ISortOrderOverrideStackEntryData {
  void Pop();
}
}
