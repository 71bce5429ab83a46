/*
 * Store action handler whose Validate and Perform share one signature. Each takes a SKU, a count
 * and a refund flag, returns a PurchaseResult, and can add network update messages through the ref
 * list.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg {
public interface IStoreActionHandler
{
  PurchaseResult Validate(IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count,
                          bool isRefund, SRewardsController rewardsController,
                          ref List<NetMessage> updateMessages);
  PurchaseResult Perform(IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count,
                         bool isRefund, SRewardsController rewardsController,
                         ref List<NetMessage> updateMessages);
}
}
