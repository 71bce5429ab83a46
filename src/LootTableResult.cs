/*
 * Outcome of a loot table operation: success, not unique, or internal error.
 */
namespace BrisaTec.Ccg {
public enum LootTableResult {
  Success = 0,
  NotUnique = 1,
  InternalError = 2
};
}
