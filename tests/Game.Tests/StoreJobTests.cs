/*
 * Runs store purchases and the weekly chest against a stand-alone client, and checks each result
 * on the live client and in the save that StandAloneClient.Saved returns. Tile builds a bare
 * StorePanel and a tile for one SKU. Each purchase test starts a client, records the balances
 * before the purchase, calls Buy, and then compares. OpenChest turns the callback-based chest call
 * into a return value and applies the rewards only when the open succeeds. As xUnit members of the
 * "Engine" collection, these tests never run in parallel with each other.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The economy jobs on a stand-alone client: StoreTile purchases in the StorePanel, and WeeklyChestMission's chest.</summary>
    [Collection("Engine")]
    public class StoreJobTests
    {
        static readonly GUID CorePack = (GUID)0x0f92d7f7c70b252cul;     // 100 gold: one CoreBoosterPack
        static readonly GUID CorePack5 = (GUID)0x08967015589fd621ul;    // 450 gold: five packs, once
        static readonly GUID Mythril100 = (GUID)0x01d87d19827ab84eul;   // real money only

        /// <summary>The store panel with the tile StorePanel.DeferredInitialize makes for the SKU's display entry.</summary>
        static StoreTile Tile(GUID sku)
        {
            GameObject panelObject = new GameObject("StorePanel", typeof(RectTransform));
            StorePanel panel = panelObject.AddComponent<StorePanel>();
            // The refusal tests read panel.ErrorText.text, so the panel gets its own Text object
            // before any tile is bound to it.
            panel.ErrorText = new GameObject("ErrorText", typeof(RectTransform)).AddComponent<Text>();
            panel.ErrorTextAnimator = new GameObject("ErrorAnimator").AddComponent<Animator>();
            // This runs on every Tile call, always before tile.Initialize.
            StoreActionHandlerCollection.StaticInitialize();

            // LINQ First throws if no display entry links to the SKU, so an unknown SKU fails the
            // test here.
            StoreDisplayData display = MTSingleton<StoreDisplayDatabase>.Instance.Entries.First(e => e.ItemLinkGuid == sku);
            StoreTile tile = new GameObject("StoreTile", typeof(RectTransform)).AddComponent<StoreTile>();
            tile.Title = new GameObject("Title", typeof(RectTransform)).AddComponent<Text>();
            tile.Initialize(panel, display);
            // A SKU whose tile would not qualify to show stops the test before any purchase is
            // tried.
            Assert.True(tile.IsQualifiedToShow);
            return tile;
        }

        [Fact]
        public void BuyingWithGoldSpendsGoldAndGrantsTheItem()
        {
            ClientController client = StandAloneClient.Start();
            // The baselines are read before Tile and Buy, so the deltas below hold for whatever
            // the default stand-alone save contains.
            int gold = client.Gold;
            int packs = client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);
            StoreTile tile = Tile(CorePack);

            tile.Buy(Currency.Gold);

            // The test expects Buy to have fully settled by the time it returns, with no purchase
            // still in flight.
            Assert.False(tile.IsPurchasing);
            Assert.Equal(gold - 100, client.Gold);
            Assert.Equal(packs + 1, client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            // The SKU itself is counted once in the inventory, next to the pack it grants.
            Assert.Equal(1, client.Inventory.CountOfTypeGuid(CorePack));
            // The persisted save must match the live client, so the purchase was written as well
            // as applied.
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(gold - 100, saved.Gold);
            Assert.Equal(packs + 1, saved.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            Assert.Equal(1, saved.Inventory.CountOfTypeGuid(CorePack));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void RealMoneyPurchaseIsRefusedAsNotPaid()
        {
            ClientController client = StandAloneClient.Start();
            int mythril = client.Mythril;
            StoreTile tile = Tile(Mythril100);

            tile.Buy(Currency.RealMoney);

            Assert.False(tile.IsPurchasing);
            // The refusal is shown in the panel's error text, which comes from the
            // PaymentDisabledError key.
            Assert.Equal(Localization.Get("PaymentDisabledError"), tile.StorePanel.ErrorText.text);
            Assert.Equal(mythril, client.Mythril);
            Assert.Equal(0, client.Inventory.CountOfTypeGuid(Mythril100));
            // There is no active payment handler, so the direct call below goes to PaymentHandler
            // itself.
            Assert.Null(client.PaymentHandler.ActiveHandler);
            // direct stays null unless the callback runs, and then direct.Value throws, so a
            // silent handler also fails the test.
            PurchaseResult? direct = null;
            client.PaymentHandler.PurchaseStoreItem(Mythril100, r => direct = r);
            Assert.Equal(PurchaseResult.ResolutionT.Failed, direct.Value.Resolution);
            // The saved Premium must still equal the Mythril value read at start.
            Assert.Equal(mythril, StandAloneClient.Saved().Premium);
        }

        [Fact]
        public void PurchaseIsRefusedWithoutEnoughGold()
        {
            // A starting balance of 50 is below the 100 that one pack costs.
            ClientController client = StandAloneClient.Start(save => save.Gold = 50);
            int packs = client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);
            StoreTile tile = Tile(CorePack);

            tile.Buy(Currency.Gold);

            Assert.Equal(Localization.Get("Store_NotEnoughGold"), tile.StorePanel.ErrorText.text);
            // A refused purchase keeps gold at exactly 50.
            Assert.Equal(50, client.Gold);
            Assert.Equal(packs, client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            Assert.Equal(0, client.Inventory.CountOfTypeGuid(CorePack));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(50, saved.Gold);
            Assert.Equal(packs, saved.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
        }

        [Fact]
        public void CappedOfferIsSoldOnlyUpToItsCap()
        {
            // 1000 gold leaves 550 after one purchase at 450, which is still enough for a second
            // one, so the second refusal can only come from the cap.
            ClientController client = StandAloneClient.Start(save => save.Gold = 1000);
            int packs = client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);
            StoreTile tile = Tile(CorePack5);

            tile.Buy(Currency.Gold);
            // 1000 − 450 = 550.
            Assert.Equal(550, client.Gold);
            Assert.Equal(packs + 5, client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            Assert.Equal(1, client.Inventory.CountOfTypeGuid(CorePack5));

            // The cap of one is reached: a second purchase is refused and costs nothing.
            tile.Buy(Currency.Gold);
            Assert.Equal(550, client.Gold);
            Assert.Equal(packs + 5, client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(550, saved.Gold);
            Assert.Equal(packs + 5, saved.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            Assert.Equal(1, saved.Inventory.CountOfTypeGuid(CorePack5));
        }

        /// <summary>WeeklyChestMission.OpenChest → OnRetrievedWeeklyChestRewards.</summary>
        static (Rewards rewards, string error) OpenChest(ClientController client)
        {
            Rewards rewards = null;
            // A non-null default means a callback that never runs reads as a failure, not as a
            // success with null rewards.
            string error = "no reply";
            client.OpenWeeklyChest((r, e) =>
            {
                rewards = r;
                error = e;
                // Rewards are applied only when there is no error, and the last argument is false
                // on a stand-alone client.
                if (e == null)
                    client.ApplyRewards(r, MatchType.None, !client.IsStandAlone);
            });
            // The tuple reflects the reply only if OpenWeeklyChest calls back before returning;
            // otherwise it is (null, "no reply").
            return (rewards, error);
        }

        [Fact]
        public void OpeningTheWeeklyChestSpendsEmblemsAndAppliesItsRewards()
        {
            // Seven emblems are expected to be enough to open, so CanOpen returns null, meaning no
            // error key.
            ClientController client = StandAloneClient.Start(save => save.Emblems = 7);
            int cost = client.GameSettings.WeeklyChestEmblemCost;
            int gold = client.Gold;
            int essence = client.Essence;
            Assert.Null(client.SStoreWeeklyChest.CanOpen());

            var (rewards, error) = OpenChest(client);

            Assert.Null(error);
            Assert.NotNull(rewards);
            int goldReward = rewards.GetTotal(Rewards.Type.Gold);
            int essenceReward = rewards.GetTotal(Rewards.Type.Essence);
            // Gold and essence rewards must fall within the inclusive ranges 50–100 and 20–40.
            Assert.InRange(goldReward, 50, 100);
            Assert.InRange(essenceReward, 20, 40);
            // For example, with a cost of 5 the client is left with 7 − 5 = 2 emblems.
            Assert.Equal(7 - cost, client.PlayerData.Emblems);
            Assert.Equal(gold + goldReward, client.Gold);
            Assert.Equal(essence + essenceReward, client.Essence);
            // Opening stamps WeeklyChestLastOpen, and the cooldown check in the next test depends
            // on that.
            Assert.NotEqual(DateTime.MinValue, client.PlayerData.WeeklyChestLastOpen);

            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(7 - cost, saved.Emblems);
            Assert.Equal(gold + goldReward, saved.Gold);
            Assert.Equal(essence + essenceReward, saved.Essence);
            Assert.Equal(client.PlayerData.WeeklyChestLastOpen, saved.WeeklyChestLastOpen);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void WeeklyChestStaysShutWithoutEmblemsAndRightAfterOpening()
        {
            // Two emblems are expected to fall below the chest cost.
            ClientController client = StandAloneClient.Start(save => save.Emblems = 2);
            int gold = client.Gold;
            Assert.Equal("WeeklyChestNotEnoughEmblems", client.SStoreWeeklyChest.CanOpen());
            // The same key comes back from CanOpen and from the refused open, and nothing is
            // spent.
            Assert.Equal("WeeklyChestNotEnoughEmblems", OpenChest(client).error);
            Assert.Equal(2, client.PlayerData.Emblems);
            Assert.Equal(gold, client.Gold);

            // Emblems are raised directly on PlayerData, without a save, so the next open sees 20.
            client.PlayerData.Emblems = 20;
            Assert.Null(OpenChest(client).error);
            int afterFirst = client.Gold;
            Assert.Equal("WeeklyChestOnCooldown", client.SStoreWeeklyChest.CanOpen());
            Assert.Equal("WeeklyChestOnCooldown", OpenChest(client).error);
            // Only the first open's cost is deducted; the refusal on cooldown takes no emblems and
            // adds no gold.
            Assert.Equal(20 - client.GameSettings.WeeklyChestEmblemCost, client.PlayerData.Emblems);
            Assert.Equal(afterFirst, client.Gold);
            Assert.Equal(20 - client.GameSettings.WeeklyChestEmblemCost, StandAloneClient.Saved().Emblems);
        }
    }
}
