using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The collection jobs on a stand-alone client: CraftingPanel's make (essence, wildcard or
    /// mythril) and unmake, and PackOpenAltar's pack opening.
    /// </summary>
    [Collection("Engine")]
    public class CraftingJobTests
    {
        // EmberImp (Common: makes for 40 essence, breaks down for 5) and its prestige variant.
        static readonly GUID EmberImp = (GUID)0x05e189bde7661618ul;
        static readonly GUID EmberImpPrestige = (GUID)0x01b30760ca6eafa9ul;
        // ReefGuard (Common, Defender: it shows tooltips): the default player holds 3.
        static readonly GUID ReefGuard = (GUID)0x0a72f6994fd36613ul;

        static CardData Card(GUID guid) { return MTSingleton<CardDatabase>.Instance.GetCardData(guid); }

        /// <summary>CraftingPanel.make: the panel's cost is the undo-aware amount; the reply is null or an error key.</summary>
        static string Make(ClientController client, GUID card, bool useWild = false, bool prestige = false)
        {
            string result = "no reply";
            client.MakeCard(card, useWild, prestige, error => result = error);
            return result;
        }

        /// <summary>CraftingPanel.ConfirmUnmakeCoroutine → unmake: the decks are fetched first.</summary>
        static string Unmake(ClientController client, GUID card)
        {
            bool decks = false;
            client.RetrieveAllDecks(ok => decks = ok);
            Assert.True(decks);
            string result = "no reply";
            client.UnmakeCard(card, error => result = error);
            return result;
        }

        /// <summary>The object's place on screen lies within the screen.</summary>
        static bool OnScreen(GameObject target)
        {
            return new Rect(0f, 0f, Screen.width, Screen.height).Contains(Pointer.ScreenPoint(target));
        }

        /// <summary>A click by the pointer where the part is drawn (or at the place given), which is on screen and reaches it.</summary>
        static void ClickOnScreen(Component target, Vector2? place = null)
        {
            Pointer.Click(PlayMenuTests.OnTheScreen(target, place));
        }

        /// <summary>A card's corners on screen (its size in its own units, about its middle), each checked to lie on the screen.</summary>
        internal static Vector2[] WhollyOnScreen(BaseEditorCard card)
        {
            Vector3 half = GameDatabase.UiData.CardSize / 2f;
            Vector2[] corners = new[] { new Vector3(-half.x, -half.y), new Vector3(half.x, -half.y), new Vector3(half.x, half.y), new Vector3(-half.x, half.y) }
                .Select(c => RectTransformUtility.WorldToScreenPoint(Camera.main, card.transform.TransformPoint(c))).ToArray();
            Assert.All(corners, c => Assert.True(new Rect(0f, 0f, Screen.width, Screen.height).Contains(c), card.name + " is drawn off the screen, a corner at " + c));
            return corners;
        }

        /// <summary>The main menu's Collection menu, then a double click on the card where it shows: its crafting panel, shown, the zoomed card wholly on screen.</summary>
        public static CraftingPanel OpenCraftingPanel(GUID card)
        {
            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && !ClientController.Instance.IsSceneChanging
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation && FullScreenOverlay.Instance.FadeAlpha == 0f), "no collection");
            CardCollectionUi ui = CardCollectionUi.Instance;
            BaseEditorCard tile = ((CardScrollUi)ui).Cards.First(c => c.Guid == card);
            ClickOnScreen(tile);
            ClickOnScreen(tile);
            Assert.True(Engine.RunUntil(() => ui.CardInfoPanel.CraftingPanel == ui.CraftingPanel && ui.CraftingPanel.Interactable), "no crafting panel");
            WhollyOnScreen(tile);
            return ui.CraftingPanel;
        }

        /// <summary>The panel's unmake button, clicked where it shows; the warning for a card the decks use is confirmed.</summary>
        public static void ClickUnmake(CraftingPanel panel)
        {
            ClickOnScreen(panel.UnmakeButton.Instance);
            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText == Localization.Get("UnmakeWarning")), "no unmake warning");
            Assert.True(StandAloneClient.ClickDialog(0));
        }

        [Fact]
        public void TheCraftingPanelMakesAndUnmakesACard()
        {
            Engine.Fresh();
            CardDatabase.Instantiate();
            PlayerPrefs.SetString("PlayerName", StandAloneClient.Profile);
            PlayerSaveData save = PlayerSaveData.LoadLast();
            save.collection.SetCardCount(EmberImp, 1);
            save.Save(false);
            StandAloneClient.Errors.Clear();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            int essence = client.Essence;
            CraftingPanel panel = OpenCraftingPanel(EmberImp);

            ClickOnScreen(panel.MakeEssenceButton.Instance);
            Assert.True(Engine.RunUntil(() => client.Collection.GetCardCount(EmberImp) == 2 && panel.Interactable));
            Assert.Equal(essence - 40, client.Essence);
            Assert.Equal(essence - 40, StandAloneClient.Saved().Essence);

            // Broken down at once, the copy gives back the 40 it cost (the undo the panel offers).
            ClickUnmake(panel);
            Assert.True(Engine.RunUntil(() => client.Collection.GetCardCount(EmberImp) == 1 && panel.Interactable));
            Assert.Equal(essence, client.Essence);
            Assert.Equal(1u, StandAloneClient.Saved().collection.GetCardCount(EmberImp));

            // Reef Guard's panel would cover its tooltips: its Show Crafting button, clicked, shows it to break a copy down for 5.
            CardCollectionUi ui = CardCollectionUi.Instance;
            BaseEditorCard imp = ((CardScrollUi)ui).Cards.First(c => c.Guid == EmberImp);
            ModalStates.TryEscape();
            Assert.True(Engine.RunUntil(() => !imp.Zoomed && !imp.Unzooming), "not unzoomed");
            // The collection's page shows several cards, all on screen.
            Assert.True(ui.PageWidth * ui.PageHeight > 1, "a page of one card");
            Assert.All(((CardScrollUi)ui).Cards.Take(ui.PageWidth * ui.PageHeight), c => Assert.True(OnScreen(c.gameObject), c.name + " is drawn off the screen"));
            BaseEditorCard guard = ((CardScrollUi)ui).Cards.First(c => c.Guid == ReefGuard);
            ClickOnScreen(guard);
            ClickOnScreen(guard);
            Assert.True(Engine.RunUntil(() => panel.CraftingTooltipsToggleButton.Instance.IsActive()), "no Show Crafting button");
            Assert.Equal("SHOW CRAFTING", panel.CraftingTooltipsToggleButton.Instance.GetComponentInChildren<Text>().text);
            // It shows on the bottom edge of the zoomed card, which lies wholly on screen.
            Vector2[] corners = WhollyOnScreen(guard);
            Vector2 button = Pointer.ScreenPoint(panel.CraftingTooltipsToggleButton.Instance.gameObject);
            Assert.True(button.x > corners[0].x && button.x < corners[1].x && Mathf.Abs(button.y - corners[0].y) < 1f, "Show Crafting is off the card's bottom edge, at " + button);
            // Its half below the card's edge takes the click (the zoomed card's above).
            ClickOnScreen(panel.CraftingTooltipsToggleButton.Instance, button - new Vector2(0f, 20f));
            Assert.True(Engine.RunUntil(() => panel.Interactable), "no crafting panel");
            ClickUnmake(panel);
            Assert.True(Engine.RunUntil(() => client.Collection.GetCardCount(ReefGuard) == 2 && panel.Interactable));
            Assert.Equal(essence + 5, client.Essence);
            Assert.Equal(2u, StandAloneClient.Saved().collection.GetCardCount(ReefGuard));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void MakeIsRefusedWithoutEnoughEssenceOrAtTheCopyLimit()
        {
            ClientController client = StandAloneClient.Start(save =>
            {
                save.Essence = 10;
                save.collection.SetCardCount(EmberImp, 1);
            });
            uint tidalCount = client.Collection.GetCardCount((GUID)0x0c701821c1b25f59ul);

            Assert.Equal("NotEnoughEssence", Make(client, EmberImp));
            Assert.Equal(10, client.Essence);
            Assert.Equal(1u, client.Collection.GetCardCount(EmberImp));

            // TideSprite is owned three times, the most a deck may hold of a Common.
            client.PlayerData.Essence = 200;
            Assert.Equal(GameDatabase.GetMaxCountInDeckByRarity(CardRarity.Common), tidalCount);
            Assert.Equal("MaxCardsOwned", Make(client, (GUID)0x0c701821c1b25f59ul));
            Assert.Equal(200, client.Essence);
            Assert.Equal(tidalCount, client.Collection.GetCardCount((GUID)0x0c701821c1b25f59ul));

            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(10, saved.Essence);
            Assert.Equal(1u, saved.collection.GetCardCount(EmberImp));
        }

        [Fact]
        public void UnmakeIsRefusedForACardNotOwned()
        {
            ClientController client = StandAloneClient.Start(save => save.collection.SetCardCount(EmberImp, 0));
            int essence = client.Essence;

            Assert.Equal("InvalidCard", Unmake(client, EmberImp));
            Assert.Equal(essence, client.Essence);
            Assert.Equal(essence, StandAloneClient.Saved().Essence);
        }

        [Fact]
        public void UndoingACraftTradesBackTheSameEssence()
        {
            ClientController client = StandAloneClient.Start(save => save.collection.SetCardCount(EmberImp, 2));
            int essence = client.Essence;

            // Make then break down at once: the panel offers the full 40 back, and that is paid.
            Assert.Null(Make(client, EmberImp));
            Assert.Equal(40, CraftingPanel.GetUnmakeAmount(Card(EmberImp), out int opindex));
            Assert.True(opindex >= 0);
            Assert.Null(Unmake(client, EmberImp));
            Assert.Equal(essence, client.Essence);

            // Break down then make again: making costs the 5 it gave.
            Assert.Null(Unmake(client, EmberImp));
            Assert.Equal(essence + 5, client.Essence);
            Assert.Equal(5, CraftingPanel.GetMakeAmount(Card(EmberImp), out _));
            Assert.Null(Make(client, EmberImp));
            Assert.Equal(essence, client.Essence);
            Assert.Equal(2u, client.Collection.GetCardCount(EmberImp));
            Assert.Equal(essence, StandAloneClient.Saved().Essence);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void WildcardAndPrestigeMakesSpendTheirOwnCurrency()
        {
            ClientController client = StandAloneClient.Start(save => save.collection.SetCardCount(EmberImp, 1));
            int essence = client.Essence;
            int mythril = client.Mythril;
            GUID wild = MTSingleton<CardDatabase>.Instance.GetWildCardToCraft(Card(EmberImp));
            Assert.Equal(1u, client.GetApplicableWildCardCount(Card(EmberImp)));

            Assert.Null(Make(client, EmberImp, useWild: true));
            Assert.Equal(essence, client.Essence);
            Assert.Equal(0u, client.Collection.GetCardCount(wild));
            Assert.Equal(2u, client.Collection.GetCardCount(EmberImp));
            Assert.Equal("NotEnoughWildcards", Make(client, EmberImp, useWild: true));

            // A prestige upgrade turns a base copy into the prestige card for mythril.
            int cost = CraftingPanel.GetPrestigeUpgradeAmount(Card(EmberImpPrestige));
            Assert.True(cost > 0 && cost <= mythril);
            Assert.Null(Make(client, EmberImpPrestige, prestige: true));
            Assert.Equal(mythril - cost, client.Mythril);
            Assert.Equal(essence, client.Essence);
            Assert.Equal(1u, client.Collection.GetCardCount(EmberImp));
            Assert.Equal(1u, client.Collection.GetCardCount(EmberImpPrestige));

            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(mythril - cost, saved.Premium);
            Assert.Equal(0u, saved.collection.GetCardCount(wild));
            Assert.Equal(1u, saved.collection.GetCardCount(EmberImpPrestige));
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>PackOpenAltar.AnimatePackToSocketAndOpen: OpenPack with the scene's fetch delay.</summary>
        static (List<GUID> cards, string error) OpenPack(ClientController client, GUID itemType)
        {
            List<GUID> cards = null;
            string error = "no reply";
            client.OpenPack(itemType, (c, e) => { cards = c; error = e; }, 0f);
            return (cards, error);
        }

        [Fact]
        public void OpeningAPackUsesItUpAndAddsItsCards()
        {
            ClientController client = StandAloneClient.Start();
            int packs = client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);
            Assert.True(packs > 0, "DefaultPlayer holds packs");
            var before = client.Collection.ToDictionary(kv => kv.Key, kv => kv.Value);

            var (cards, error) = OpenPack(client, Item.CoreBoosterPack);

            Assert.Null(error);
            // CoreBooster: five Commons and one better card, one for each of the altar's six slots.
            Assert.Equal(6, cards.Count);
            Assert.Equal(5, cards.Count(g => Card(g).rarity == CardRarity.Common));
            Assert.Equal(packs - 1, client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(packs - 1, saved.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            foreach (var group in cards.GroupBy(g => g))
            {
                uint was = before.TryGetValue(group.Key, out uint n) ? n : 0;
                Assert.Equal(was + (uint)group.Count(), client.Collection.GetCardCount(group.Key));
                Assert.Equal(was + (uint)group.Count(), saved.collection.GetCardCount(group.Key));
                Assert.True(client.Collection.GetIsNew(group.Key));
            }
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void NoPackIsOpenedWithoutOne()
        {
            ClientController client = StandAloneClient.Start(save => save.Inventory.Items.Clear());
            uint cards = client.Collection.Count;

            var (opened, error) = OpenPack(client, Item.CoreBoosterPack);

            Assert.Null(opened);
            Assert.NotNull(error);
            Assert.Equal(cards, client.Collection.Count);
            Assert.Equal(cards, StandAloneClient.Saved().collection.Count);
        }
    }
}
