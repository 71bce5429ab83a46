using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The store, quests, profile, collection and gallery screens opened from the start's main menu as a user clicks them.</summary>
    [Collection("Engine")]
    public class CollectionScreenTests
    {
        static ClientController MainMenu()
        {
            Engine.Fresh();
            StandAloneClient.Errors.Clear();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
            return ClientController.Instance;
        }

        [Fact]
        public void StoreTileBuysAPackWithGold()
        {
            ClientController client = MainMenu();
            int gold = client.Gold;
            MainMenu2.Instance.StoreMenuClick();
            StoreTile tile = null;
            Assert.True(Engine.RunUntil(() => (tile = StorePanel.Instance?.GetComponentsInChildren<StoreTile>()
                .FirstOrDefault(t => t.StoreDisplayData.Name == "CardPackCore")) != null));
            Assert.NotNull(StorePanel.Instance.GetComponentInChildren<RedemptionCodeTile>());
            tile.BuyGoldButton.Instance.Click();
            StandAloneClient.Frame();
            Assert.Equal(gold - 100, client.Gold);
            StandAloneClient.AssertNoErrors();
        }
    }
}
