/*
 * Kinds of store action, from granting a pack to redeeming a code.
 */
namespace BrisaTec.Ccg {
public enum StoreAction {
  GrantPack,
  GrantMythril,
  WeeklyChest,
  GrantLootTablePurchaseCap,
  RedemptionCode
}
}
