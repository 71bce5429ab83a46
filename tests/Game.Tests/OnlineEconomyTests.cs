/*
 * Drives a logged-in client through its deck, crafting, pack, store, quest, reward, redemption and
 * profile screens and checks that the account data held by the in-process server changes as the
 * client asked and that the client's copy agrees. Each test seeds `server.Player` before `LogIn`,
 * because the client takes its player data at login; calling `LogIn` again later shows what the
 * server kept. The helpers click real UI through `Pointer` or a button's `Click`, then `Await`
 * runs engine frames until the reply has arrived. `Reply` skips the UI and sends a request
 * directly, so the tests can check the server's refusals of claims the screens would not offer.
 */
using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The collection, store, progression and profile jobs of a client logged in to the in-process
    /// GameServer, as NetworkJobTests logs one in: the client's commands and panels send their
    /// messages, the server answers from the account's data through the shared server code.
    /// </summary>
    [Collection("Engine")]
    public class OnlineEconomyTests : OnlineClient
    {
        static readonly GUID EmberImp = (GUID)0x05e189bde7661618ul;     // Common: makes for 40 essence, breaks down for 5
        static readonly GUID TideSprite = (GUID)0x0c701821c1b25f59ul;   // owned three times by DefaultPlayer
        static readonly GUID CorePack = (GUID)0x0f92d7f7c70b252cul;     // 100 gold: one CoreBoosterPack

        /// <summary>Runs frames until the condition holds (a reply arrived).</summary>
        private static void Await(Func<bool> condition, string what)
        {
            // Fails the test naming `what` if the condition is still false after the limit of 10
            // given to `Engine.RunUntil`; every wait for a server reply goes through here.
            Assert.True(Engine.RunUntil(condition, 10), "no " + what);
        }

        /// <summary>Clicks through the rewards shown until done.</summary>
        internal static void ClickThroughRewards(Func<bool> done)
        {
            // The overlay clicks and the done check share one condition, so each frame clicks at
            // most once and stops as soon as `done` holds. Rewards that take several clicks are
            // therefore clicked through in turn.
            Await(() =>
            {
                // Clicks only while a rewards screen exists and its overlay takes clicks; clicks
                // during its animation would otherwise be lost or hit the menu beneath.
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    Pointer.Click(PlayMenuTests.OnTheScreen(RewardsController.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
                return done();
            }, "the rewards shown");
        }


        internal static bool SceneShows(string name)
        {
            // A scene that is still being changed does not count, so a caller never acts on the
            // old scene's objects while the new one loads.
            return SceneManager.GetActiveScene().name == name && !ClientController.Instance.IsSceneChanging;
        }

        /// <summary>The main menu's deck button: the deck manager with the account's decks.</summary>
        private static DeckManager OpenDeckManager()
        {
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.DeckButton);
            // The interactable Edit button and a current slug show that the account's decks have
            // loaded into the scroll view. Before that, `CurrentSlug` is null and `ScrollTo` would
            // fail on it.
            Await(() => DeckManager.Instance != null && DeckManager.Instance.EditButton.Interactable
                && DeckManager.Instance.DeckManagerScrollView.CurrentSlug != null, "the deck manager");
            return DeckManager.Instance;
        }

        /// <summary>The deck list scrolled to the deck's slug.</summary>
        internal static void ScrollTo(DeckManager manager, DBID deck)
        {
            // The condition is checked before any snap, so a deck already in view costs no frame.
            // Otherwise slugs 0, 1, 2 and so on are snapped to in turn.
            for (int i = 0; manager.DeckManagerScrollView.CurrentSlug.Dbid != deck; i++)
            {
                // Gives up after ten slugs (indices 0 to 9), so a deck missing from the list fails
                // here instead of looping forever.
                Assert.True(i < 10, "no slug of the deck");
                manager.DeckManagerScrollView.SnapTo(i);
                // One frame lets the snap update `CurrentSlug` before the loop condition reads it
                // again.
                EngineLoop.RunFrame();
            }
        }

        [Fact]
        public void ADeckMadeSavedEquippedAndDeletedInTheDeckScreensIsKeptOnTheServer()
        {
            ClientController client = LogIn();
            // The server's deck count is taken before the new deck, so the later checks can expect
            // exactly one more and then the same count again.
            int before = server.Player.DeckList.Count;

            // The deck manager's New, the editor's Save and Exit: the reply's Dbid is the deck's.
            OpenDeckManager().NewButton.Instance.Click();
            // The pending filter operation must finish first; the editor's collection may still be
            // loading its cards until then.
            Await(() => SceneShows("DeckEditor") && DeckEditorUi.Instance != null && !DeckEditorUi.Instance.CollectionUi.HasPendingFilterOperation, "the editor");
            DeckEditorUi editor = DeckEditorUi.Instance;
            // Clicks the overlay once per frame while the editor's tutorial modal is up, and
            // returns true once it is gone. An account that never sees the tutorial passes
            // straight through.
            Await(() =>
            {
                if (!ModalStates.Instance.IsActive(ModalState.DeckEditorTutorial))
                    return true;
                FullScreenOverlay.Instance.Click();
                return false;
            }, "the tutorial's end");
            // An empty deck: the editor asks, OK saves it.
            Deck made = editor.Deck;
            // The deck is empty, so Save and Exit raises the invalid-deck prompt (formatted with
            // the editor's minimum size) instead of saving directly; button 0 of that dialog is
            // the one that saves anyway.
            editor.OnSettingsSaveAndExitButtonClicked();
            Assert.Equal(Localization.GetFormatted("InvalidDeckPrompt", editor.MinDeckSize), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            Await(() => SceneShows(Globals.MainMenu2SceneName) && client.CurrentPanel == EPanel.DeckSelect, "the deck list");
            Assert.Equal(before + 1, server.Player.DeckList.Count);
            // The new deck is expected as the last one in the server's list. Its Dbid must equal
            // the one the editor's deck took from the save reply.
            Deck saved = server.Player.DeckList.Decks.Last();
            Assert.Equal(saved.Dbid, made.Dbid);
            Assert.True(client.HasDigest(saved.Dbid));

            // The deck manager's Select on the other deck.
            DeckManager manager = OpenDeckManager();
            // Picks a deck that is neither the equipped one nor the new one, so that Select makes
            // a change the server can show.
            DBID other = server.Player.DeckList.Decks.First(d => d.Dbid != server.Player.DeckList.Equipped && d.Dbid != saved.Dbid).Dbid;
            ScrollTo(manager, other);
            Await(() => Clickable(manager.SelectButton), "the other deck");
            manager.SelectButton.Instance.Click();
            // Selecting is checked on the server, not on the client, since the later login must
            // read it from there.
            Await(() => server.Player.DeckList.Equipped == other, "equipped deck on the server");

            // The next start shows the account's decks; Delete and OK remove the new one.
            client = LogIn();
            Assert.Equal(other, client.DeckList.Equipped);
            manager = OpenDeckManager();
            ScrollTo(manager, saved.Dbid);
            Await(() => Clickable(manager.DeleteButton), "the new deck");
            manager.DeleteButton.Instance.Click();
            Assert.Equal(Localization.Get("Editor_ConfirmDeckDeletion"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            // Deleting after the confirmation dialog's OK brings the server's deck count back to
            // its value before the test, and the client drops the deck's digest.
            Await(() => server.Player.DeckList.Count == before, "deleted deck on the server");
            Assert.False(client.HasDigest(saved.Dbid));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ADecksFirstEditOpensItInTheEditor()
        {
            LogIn();
            // The deck manager's Edit on the deck it shows, not yet fetched from the server.
            DeckManager manager = OpenDeckManager();
            // The deck shown by the manager has no full deck fetched yet. The editor opening with
            // that same Dbid shows that Edit loaded it from the server first.
            DBID deck = manager.DeckManagerScrollView.CurrentSlug.Dbid;
            manager.EditButton.Instance.Click();
            Await(() => SceneShows("DeckEditor") && DeckEditorUi.Instance != null, "the editor");
            Assert.Equal(deck, DeckEditorUi.Instance.Deck.Dbid);
            StandAloneClient.AssertNoErrors();
        }

        internal static bool Clickable(ProxyButton button)
        {
            // A button counts as clickable only when it is both active and interactable; several
            // tests wait on this before clicking.
            return button.Instance.IsActive() && button.Instance.IsInteractable();
        }

        private static string Make(ClientController client, GUID card)
        {
            // "no reply" is a marker for "callback not yet called". The callback overwrites it
            // with the error it is given, so any reply, including an empty or null error on
            // success, ends the wait.
            string result = "no reply";
            // Calls `MakeCard` on the client directly, without the crafting panel, so the server's
            // error code comes back as a plain string for the assertions.
            client.MakeCard(card, false, false, error => result = error);
            Await(() => result != "no reply", "MakeCard reply");
            return result;
        }

        [Fact]
        public void CraftingMakesAndUnmakesOnTheServer()
        {
            // One owned copy leaves room to make a second. Making one costs 40 essence, per the
            // field's note; for example, 500 essence would drop to 460.
            server.Player.Collection.SetCardCount(EmberImp, 1);
            ClientController client = LogIn();
            int essence = server.Player.Essence;
            CraftingPanel panel = CraftingJobTests.OpenCraftingPanel(EmberImp);

            panel.MakeEssenceButton.Instance.Click();
            // The wait also needs the panel to be interactable again, which shows that the panel
            // has taken the reply and is not mid-request when unmake is clicked.
            Await(() => client.Collection.GetCardCount(EmberImp) == 2 && panel.Interactable, "the make");
            Assert.Equal(essence - 40, server.Player.Essence);
            Assert.Equal(essence - 40, client.Essence);

            CraftingJobTests.ClickUnmake(panel);
            Await(() => client.Collection.GetCardCount(EmberImp) == 1 && panel.Interactable, "the unmake");
            Assert.Equal(1u, server.Player.Collection.GetCardCount(EmberImp));
            // After the unmake, the client's essence must match the server's and equal the
            // starting amount. That implies the unmake and the make were priced consistently here.
            Assert.Equal(server.Player.Essence, client.Essence);
            Assert.Equal(essence, client.Essence);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CraftingErrorsReachThePanel()
        {
            server.Player.Collection.SetCardCount(EmberImp, 1);
            // Ten essence is below the 40 that `EmberImp` costs to make, so the server answers
            // `NotEnoughEssence`.
            server.Player.Essence = 10;
            ClientController client = LogIn();

            Assert.Equal("NotEnoughEssence", Make(client, EmberImp));
            // Enough essence now, so the only reason left for refusing `TideSprite` is that three
            // copies are already owned: `MaxCardsOwned`.
            server.Player.Essence = 200;
            Assert.Equal("MaxCardsOwned", Make(client, TideSprite));
            // Both refusals must leave the counts and the 200 essence untouched.
            Assert.Equal(1u, server.Player.Collection.GetCardCount(EmberImp));
            Assert.Equal(3u, server.Player.Collection.GetCardCount(TideSprite));
            Assert.Equal(200, server.Player.Essence);
        }

        [Fact]
        public void AutoUnmakePreviewsThenBreaksDownTheCopiesOverTheLimit()
        {
            // Five copies with a limit of three leaves two over the limit. At 5 essence each (per
            // `EmberImp`'s note), breaking them down gives 2 × 5 = 10, which is the essence gain
            // awaited below.
            server.Player.Collection.SetCardCount(EmberImp, 5);
            ClientController client = LogIn();
            int essence = server.Player.Essence;

            // The collection's auto-unmake button: the panel shows the preview (Charge true), OK unmakes (Charge false).
            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            Await(() => SceneShows("CardCollection") && CardCollectionUi.Instance != null && CardCollectionUi.Instance.Cards != null
                && !CardCollectionUi.Instance.HasPendingFilterOperation, "the collection");
            CardCollectionUi ui = CardCollectionUi.Instance;
            ui.AutoUnmakeButton.Instance.Click();
            AutoUnmakePanel panel = ui.AutoUnmakePanel;
            // The OK button becomes interactable once the preview reply has filled in the panel;
            // the "2" it shows is the two extra copies.
            Await(() => panel.OKButton.Interactable, "the preview");
            Assert.Equal("2", panel.CardCount.text);
            panel.OKButton.Instance.Click();
            // The crafting modal closing and the 10 essence arriving together show that the real
            // unmake has finished.
            Await(() => !ModalStates.Instance.IsActive(ModalState.Crafting) && client.Essence == essence + 10, "the unmake");

            Assert.Equal(3u, client.Collection.GetCardCount(EmberImp));
            Assert.Equal(3u, server.Player.Collection.GetCardCount(EmberImp));
            Assert.Equal(essence + 10, server.Player.Essence);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void APackOpenedInThePackSceneDealsTheCardsTheServerRolled()
        {
            ClientController client = LogIn();
            // The pack and card counts are taken before opening, to compare against afterwards.
            int packs = server.Player.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);
            uint cards = server.Player.Collection.Count;

            // The packs tile, a click on the top pack, a press on each face-down card.
            CollectionScreenTests.ClickCollectionTile("Menu_Packs");
            PackOpeningStack stack = null;
            // The stack is captured inside the wait, so the same lookup that ends the wait also
            // supplies it.
            Await(() => SceneShows("PackOpening") && (stack = UnityEngine.Object.FindObjectOfType<PackOpeningStack>()) != null, "the pack scene");
            Pointer.Click(PlayMenuTests.OnTheScreen(stack.GetComponentInChildren<CardPack>()));
            // The face-down card slots are collected after the pack click. The wait that follows
            // needs every one of them to have reached `WaitingForReveal` before any is pressed.
            PackOpenCard[] slots = UnityEngine.Object.FindObjectsOfType<PackOpenCard>();
            Await(() => slots.All(c => c.RevealState == PackOpenCard.RevealStateT.WaitingForReveal), "the dealt cards");
            foreach (PackOpenCard slot in slots)
                Pointer.Click(PlayMenuTests.OnTheScreen(slot));
            Await(() => PackOpeningController.Instance.Altar.AreAllCardsRevealed(), "the revealed cards");

            List<GUID> revealed = slots.Select(c => c.EditorCard.Guid).ToList();
            // Each revealed slot adds one card to the server's collection, and each revealed card
            // must be one the server now owns. That ties what was dealt to what the server rolled.
            Assert.Equal(cards + (uint)revealed.Count, server.Player.Collection.Count);
            Assert.All(revealed, c => Assert.True(server.Player.Collection.GetCardCount(c) > 0));
            Assert.Equal(packs - 1, server.Player.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            // The client's inventory is waited on, not asserted, because the new player data
            // reaches it after the cards.
            Await(() => client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack) == packs - 1, "the player data after the pack");
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The main menu's store button, then the store's tile of that name.</summary>
        private static T StoreTile<T>(Func<T, bool> which) where T : Component
        {
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.StoreButton);
            T tile = null;
            // The null-conditional covers frames before the store panel exists. `which` chooses
            // among several tiles of the same type.
            Await(() => (tile = StorePanel.Instance?.GetComponentsInChildren<T>().FirstOrDefault(which)) != null, "store tile");
            return tile;
        }

        [Fact]
        public void BuyingWithGoldOnlineSpendsTheAccountsGold()
        {
            ClientController client = LogIn();
            int gold = server.Player.Gold;
            int packs = server.Player.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);
            StoreTile tile = StoreTile<StoreTile>(t => t.StoreDisplayData.Name == "CardPackCore");

            Pointer.Click(PlayMenuTests.OnTheScreen(tile.BuyGoldButton.Instance));
            // The tile's purchasing flag must clear and the client's gold must drop by the pack's
            // 100 before the checks below run.
            Await(() => !tile.IsPurchasing && client.Gold == gold - 100, "purchase");

            Assert.Equal(gold - 100, server.Player.Gold);
            // The top bar's gold counter is checked by its target value, because the shown number
            // may still be counting toward it.
            Assert.Equal(gold - 100, TopBar.Instance.GoldCounter.TargetValue);
            Assert.Equal(packs + 1, server.Player.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            Assert.Equal(packs + 1, client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ARealMoneyPurchaseOnlineIsRefusedAndGrantsNothing()
        {
            var mythril100 = (GUID)0x01d87d19827ab84eul;
            ClientController client = LogIn();
            // The purchase goes through the fake in-app payment provider, so the refusal below
            // comes from the server's side and not from the store front.
            Assert.Equal(PaymentProvider.UnityIapFake, PaymentConfig.Provider);
            int mythril = server.Player.Premium;
            StoreTile tile = StoreTile<StoreTile>(t => t.StoreDisplayData.Name == "Mythril100");

            Pointer.Click(PlayMenuTests.OnTheScreen(tile.BuyUsdButton.Instance));
            Await(() => !tile.IsPurchasing, "purchase answer");

            // A refused purchase leaves the error on the store panel. The premium currency on both
            // sides and the item count stay as they were.
            Assert.Equal(Localization.Get("PaymentDisabledError"), tile.StorePanel.ErrorText.text);
            Assert.Equal(mythril, server.Player.Premium);
            Assert.Equal(mythril, client.Mythril);
            Assert.Equal(0, server.Player.Inventory.CountOfTypeGuid(mythril100));
        }

        [Fact]
        public void APurchaseTheAccountCannotPayShowsTheStoresError()
        {
            ClientController client = LogIn();
            // Spent elsewhere since the client's player data came.
            server.Player.Gold = 50;
            StoreTile tile = StoreTile<StoreTile>(t => t.StoreDisplayData.Name == "CardPackCore");

            Pointer.Click(PlayMenuTests.OnTheScreen(tile.BuyGoldButton.Instance));
            Await(() => !tile.IsPurchasing, "purchase reply");

            Assert.Equal(Localization.Get("Store_NotEnoughGold"), tile.StorePanel.ErrorText.text);
            Assert.Equal(50, server.Player.Gold);
            // The refusal grants no pack (the `CorePack` item) on the server.
            Assert.Equal(0, server.Player.Inventory.CountOfTypeGuid(CorePack));
        }

        /// <summary>A request of the client whose reply comes to callback.</summary>
        private static NetMessage Reply(Action<Action<NetMessage, ResponseTable.CallbackContext>> request)
        {
            NetMessage reply = null;
            // `request` receives a callback that stores the first message replied. The helper then
            // waits until one has come and returns it, whatever its type; callers cast it to the
            // type they expect.
            request((m, ctx) => reply = m);
            Await(() => reply != null, "reply");
            return reply;
        }

        /// <summary>The main menu's Quests button, then the band's tab.</summary>
        internal static PlayerProgressionPanel QuestsTab(Func<PlayerProgressionPanel, XToggle> tab)
        {
            // Waits for the band's progression panel, then clicks the tab chosen by `tab`.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.MissionsButton);
            Await(() => PlayerProgressionBandPanel.IsInstantiated && PlayerProgressionBandPanel.Instance.PlayerProgressionPanel != null, "the quests band");
            PlayerProgressionPanel panel = PlayerProgressionBandPanel.Instance.PlayerProgressionPanel;
            Pointer.Click(PlayMenuTests.OnTheScreen(tab(panel)));
            // One frame lets the tab switch show its page before the caller looks for rows on it.
            EngineLoop.RunFrame();
            return panel;
        }

        [Fact]
        public void TheWeeklyChestOpensForTheAccountsEmblemsOnce()
        {
            // Seven emblems are given here; the cost comes from the client's game settings. The
            // daily-missions flag is set so that the missions tab, where the chest lives, is
            // unlocked.
            server.Player.Emblems = 7;
            server.Player.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
            ClientController client = LogIn();
            int cost = client.GameSettings.WeeklyChestEmblemCost;
            int gold = server.Player.Gold;

            // The Quests band's missions tab: the chest's Open.
            QuestsTab(p => p.MissionsButton);
            WeeklyChestMission chest = DailyMissionsPanel.Instance.WeeklyChestMission;
            Await(() => Clickable(chest.OpenButton), "the chest's Open");
            Pointer.Click(PlayMenuTests.OnTheScreen(chest.OpenButton.Instance));
            // The chest's rewards are clicked through until its modal closes, which is when the
            // open has finished.
            ClickThroughRewards(() => !ModalStates.Instance.IsActive(ModalState.StoreWeeklyChest));

            // With a cost of, say, 5, the server is left with 7 - 5 = 2 emblems. The gold only has
            // to grow, since the chest's contents are rolled.
            Assert.Equal(7 - cost, server.Player.Emblems);
            Assert.True(server.Player.Gold > gold);
            Assert.Equal(server.Player.Gold, client.Gold);
            // A last-open time that is no longer the minimum is the client's record of this week's
            // opening, and it is what keeps the button disabled below.
            Assert.NotEqual(DateTime.MinValue, client.PlayerData.WeeklyChestLastOpen);
            // Opened this week: the chest stays shut.
            Assert.False(chest.OpenButton.Instance.IsInteractable());
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void DailyMissionsAreRerolledAndClaimedOnTheServer()
        {
            var winGames = (GUID)0x01a4cbdae96f5655ul;
            server.Player.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
            ClientController client = LogIn();
            // The missions the account holds at login; all `MaxDailyMissions` slots must be filled
            // for the reroll to have a slot to replace.
            List<GUID> held = client.DailyMissionCollection.DailyMissions.Where(m => m.Guid.IsValid).Select(m => m.Guid).ToList();
            Assert.Equal(SDailyMissionCollection.MaxDailyMissions, held.Count);

            // The Quests band's missions tab: a tile's reroll (its button's click).
            QuestsTab(p => p.MissionsButton);
            DailyMission tile = null;
            // The tile for the first held mission is found by its Guid once the tiles are built.
            Await(() => (tile = DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().FirstOrDefault(m => m.Guid == held[0])) != null, "the mission tiles");
            Pointer.Click(PlayMenuTests.OnTheScreen(tile.RerollButton));
            DailyMissionRerollConfirmation confirm = null;
            Await(() => (confirm = UnityEngine.Object.FindObjectOfType<DailyMissionRerollConfirmation>()) != null, "the reroll confirmation");
            // One frame lets the confirmation lay out before its button's screen position is
            // taken.
            EngineLoop.RunFrame();
            Pointer.Click(PlayMenuTests.OnTheScreen(confirm.GetComponentInChildren<ProxyButton>().Instance));
            // A reroll replaces the mission: the old Guid leaves the client's collection, and
            // exactly one Guid not held before appears. The server must hold that same Guid.
            Await(() => client.DailyMissionCollection.Get(held[0]) == null, "the rerolled mission");
            GUID rerolled = client.DailyMissionCollection.DailyMissions.Single(m => m.Guid.IsValid && !held.Contains(m.Guid)).Guid;
            Assert.Contains(server.Player.DailyMissionStateCollection.DailyMissions, m => m.Guid == rerolled);
            // One reroll a day: the tiles' reroll buttons go dim.
            Await(() => DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().All(m => !m.RerollButton.interactable), "dim reroll buttons");

            // A mission done in a game: its tile's Claim.
            SDailyMissionState done = server.Player.DailyMissionStateCollection.DailyMissions.First(m => m.Guid == held[1]);
            // Marking the second held mission complete on the server stands in for a mission
            // finished in a game. The following `LogIn` carries that state to the client.
            done.CurrentValue = 3;
            done.IsComplete = true;
            client = LogIn();
            int gold = server.Player.Gold;
            QuestsTab(p => p.MissionsButton);
            Await(() => (tile = DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().FirstOrDefault(m => m.Guid == held[1])) != null
                && Clickable(tile.ClaimButton), "the claim button");
            Pointer.Click(PlayMenuTests.OnTheScreen(tile.ClaimButton.Instance));
            // The gold rising on the client ends the click-through. The claimed mission must then
            // be gone on both sides.
            ClickThroughRewards(() => client.Gold > gold);
            Assert.Equal(server.Player.Gold, client.Gold);
            Assert.Null(client.DailyMissionCollection.Get(held[1]));
            Assert.DoesNotContain(server.Player.DailyMissionStateCollection.DailyMissions, m => m.Guid == held[1]);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheNextDaysMissionFillsTheEmptySlotOfTheOpenMissionsTab()
        {
            // The account holds two of the three daily missions, handed out at the last refresh (twelve hours ago).
            server.Settings.BonusRefreshTime = DateTime.UtcNow.AddHours(12).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            server.Player.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
            server.Player.DailyMissionStateCollection = new SDailyMissionStateCollection
            {
                DailyMissions = new List<SDailyMissionState> { new SDailyMissionState((GUID)0x01a4cbdae96f5655ul), new SDailyMissionState((GUID)0x07210e3b38e8dc60ul) },
                LastDailyMissionRefresh = server.Settings.GetLastRewardsRefreshTime(DateTime.UtcNow),
            };
            ClientController client = LogIn();
            QuestsTab(p => p.MissionsButton);
            // Counts only the tiles holding a valid mission of type Daily, so empty slots and
            // other kinds of missions are not counted.
            Func<int> shown = () => DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().Count(m => m.Guid.IsValid && m.Data.Type == DailyMissionType.Daily);
            Await(() => shown() == 2, "the two missions");

            // The next refresh time comes while the tab is open (a minute ago on the server's clock and the client's).
            string refresh = DateTime.UtcNow.AddMinutes(-1).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            // The time is set on both the server's settings and the client's, so the client
            // notices the refresh while the tab is open and the server agrees that one is due.
            server.Settings.BonusRefreshTime = client.GameSettings.BonusRefreshTime = refresh;
            Await(() => shown() == SDailyMissionCollection.MaxDailyMissions, "the next day's mission");
            Assert.Equal(SDailyMissionCollection.MaxDailyMissions, server.Player.DailyMissionStateCollection.DailyMissions.Count);
            // The refresh stamp must match on both sides after the new mission fills the third
            // slot.
            Assert.Equal(server.Player.DailyMissionStateCollection.LastDailyMissionRefresh, client.DailyMissionCollection.LastDailyMissionsRefresh);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AWonGameCompletesTheDailyMissionAndItsEndRemovesTheExpiredOne()
        {
            var winGames = (GUID)0x01a4cbdae96f5655ul;     // Daily: win 3 games
            var eliteWins = (GUID)0x03ba5090f2338f52ul;    // Elite, here with a time limit that ran out
            // The mission database is a shared singleton, so the changed time limit would leak
            // into other tests if the `finally` block did not restore it.
            DailyMissionData elite = MTSingleton<DailyMissionDatabase>.Instance.Get(eliteWins);
            int timeLimit = elite.TimeLimit;
            elite.TimeLimit = 1;
            try
            {
                server.Player.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
                // The win mission starts at 2 of its 3 wins, so one won game completes it. The
                // elite mission expired an hour ago, so the game's end should remove it.
                server.Player.DailyMissionStateCollection = new SDailyMissionStateCollection
                {
                    DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(winGames) { CurrentValue = 2 } },
                    BreadcrumbMissions = new List<SDailyMissionState> { new SDailyMissionState(eliteWins) { Expires = DateTime.UtcNow.AddHours(-1) } },
                    LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow),
                };
                ClientController client = LogIn();
                // The expired mission is still at the client after login; its removal has to come
                // from the game's end.
                Assert.Contains(client.DailyMissionCollection.BreadcrumbMissions, m => m.Guid == eliteWins);

                // The Play menu's Casual 1v1 and its Enter: a game against an AI seat, which concedes.
                MainMenu2.Instance.MenuClick(EPanel.Casual1v1);
                Casual1v1Panel panel = null;
                Await(() => (panel = UnityEngine.Object.FindObjectOfType<Casual1v1Panel>()) != null && panel.IsActive() && panel.OkButton.Interactable, "the casual panel's Enter");
                panel.OkButton.Instance.Click();
                // Starting a game gets a longer limit (30) than the other waits.
                Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted && GameController.Instance.HasTurnBegun, 30), "no game started");
                GameController game = GameController.Instance;
                // The bottom seat's player concedes at once. The test then expects the server's
                // result for this game to arrive as the win that counts toward the mission.
                GamePerformer.Instance.Perform(game.BackPlayer, GameAction.BuildConcede(game.BackPlayer, 0));
                Assert.True(Engine.RunUntil(() => game.ReceivedGameResults, 20), "no result from the server");

                // The win completed the mission on the server and, pushed, the client's; the game's end removed the expired one.
                Assert.True(server.Player.DailyMissionStateCollection.DailyMissions.Single(m => m.Guid == winGames).IsComplete);
                // The server's change reaches the client as a push, so it is waited for and not
                // asserted at once. 2 + 1 = 3 is the mission's new value.
                Await(() => client.DailyMissionCollection.Get(winGames).IsComplete, "the pushed progress");
                Assert.Equal(3, client.DailyMissionCollection.Get(winGames).CurrentValue);
                Await(() => !client.DailyMissionCollection.BreadcrumbMissions.Any(m => m.Guid == eliteWins), "the pushed removal");
                StandAloneClient.AssertNoErrors();
            }
            finally
            {
                // Restores the database's time limit even when an assertion above fails.
                elite.TimeLimit = timeLimit;
            }
        }

        [Fact]
        public void AFactionPickedOnTheFactionPageIsKept()
        {
            ClientController client = LogIn();

            // The Quests band's faction tab: the mouse over the Red slot, pressed and released there.
            QuestsTab(p => p.FactionsButton);
            // The Red slot is taken from the faction missions array, indexed by the mana type's
            // value.
            DailyMission red = FactionMissionsPanel.Instance.FactionMissions[(int)ManaType.Red];
            // The mouse is moved, pressed and released over the slot, with a frame after each
            // step, so the UI sees a hover, then a press, then a release there.
            Input.SetMousePosition(RectTransformUtility.WorldToScreenPoint(null, red.transform.position));
            EngineLoop.RunFrame();
            Input.SetMouseButton(0, true);
            EngineLoop.RunFrame();
            Input.SetMouseButton(0, false);
            Await(() => server.Player.DailyMissionStateCollection.Faction == ManaType.Red, "the faction on the server");
            // Moves the mouse back off the slot after the server has recorded Red.
            Input.SetMousePosition(Vector3.zero);
            // Logging in again shows that the faction came back from the server's account data.
            client = LogIn();
            Assert.Equal(ManaType.Red, client.DailyMissionCollection.Faction);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The reward row's Claim button, then a click through the rewards shown until done.</summary>
        internal static void Claim<T>(Component panel, int level, Func<bool> done) where T : BaseRewardSlug
        {
            T slug = null;
            // Finds the reward row whose level is `level` and waits until its Claim button can be
            // clicked.
            Await(() => (slug = panel.GetComponentsInChildren<T>().FirstOrDefault(r => r.RewardLevel == level)) != null && Clickable(slug.ClaimButton), "the reward row's Claim");
            Pointer.Click(PlayMenuTests.OnTheScreen(slug.ClaimButton.Instance));
            ClickThroughRewards(done);
        }

        [Fact]
        public void LevelAndMaatRewardsAreGrantedOnceEach()
        {
            // Level 2 makes level reward 2 due, and 100 Maat makes Maat reward 1 due, as the
            // claims below expect.
            server.Player.Level = 2;
            server.Player.Maat = 100;
            ClientController client = LogIn();
            int gold = server.Player.Gold;

            // The Quests band's levels and Maat tabs: each reward row's Claim, then a click through the rewards
            // until the screen goes (it covers the band until then).
            PlayerProgressionPanel quests = QuestsTab(p => p.LevelsButton);
            // The level reward is 100 gold. The rewards screen must also have gone, because it
            // would otherwise take the click on the Maat tab.
            Claim<PlayerLevelSlug>(quests.LevelsPanel, 2, () => client.Gold == gold + 100 && !SceneSingleton<RewardsController>.IsInstantiated);
            Pointer.Click(PlayMenuTests.OnTheScreen(quests.MaatButton));
            // The Maat reward adds 50 more, so the gold reaches gold + 150 in all.
            Claim<MaatRewardSlug>(quests.MaatPanel, 1, () => client.Gold == gold + 150);
            Assert.Equal(gold + 150, server.Player.Gold);
            Assert.True(server.Player.ClaimedLevelRewards.Get(2));
            Assert.True(server.Player.ClaimedMaatRewards.Get(1));

            // Claimed already, or not due: refused (the rows offer no Claim then).
            var twice = Reply(cb => client.Send(new LevelUpRewardClaim_ClFe(client.RegisterMessageHandler(client, cb), 2))) as ErrorMessage;
            Assert.Equal("ErrorAlreadyClaimed", twice.Error);
            // Maat reward 2 is not yet due at 100 Maat, and the server answers `InvalidClaim`.
            // Neither refusal changes the gold.
            var notDue = Reply(cb => client.Send(new MaatRewardClaim_ClFe(client.RegisterMessageHandler(client, cb), 2))) as ErrorMessage;
            Assert.Equal("InvalidClaim", notDue.Error);
            Assert.Equal(gold + 150, server.Player.Gold);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AnAchievementsRewardIsClaimedOnce()
        {
            var guid = (GUID)0x3a6f0c2d9e41b785ul;     // AchievementDb's Achievement_WinGames: its first level gives 30 gold
            // An achievement state with level 1 completed and nothing claimed, which is what makes
            // its Claim button show.
            server.Player.AchievementStateCollection = new List<AchievementState> { new AchievementState(guid) { Progress = 1, LevelCompleted = 1 } };
            ClientController client = LogIn();
            int gold = server.Player.Gold;

            // The Quests band's achievements tab: the completed achievement's Claim.
            PlayerProgressionPanel quests = QuestsTab(p => p.AchievementsButton);
            AchievementSlug slug = null;
            Await(() => (slug = quests.AchievementsPanel.GetComponentsInChildren<AchievementSlug>().FirstOrDefault(a => a.Guid == guid)) != null && Clickable(slug.ClaimButton), "the achievement's Claim");
            Pointer.Click(PlayMenuTests.OnTheScreen(slug.ClaimButton.Instance));
            // The claim has finished when the gold rose by 30 and the slug's state records reward
            // level 1 as claimed.
            Await(() => client.Gold == gold + 30 && slug.AchievementState.RewardClaimed == 1, "the new player data");
            Assert.Equal(gold + 30, server.Player.Gold);
            Assert.False(slug.ClaimButton.Instance.IsActive());
            // A second claim of the same achievement is refused.
            Assert.Equal("ErrorAlreadyClaimed", ((ErrorMessage)Reply(cb => client.ClaimAchievementReward(guid, client, cb))).Error);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ASeasonsRewardsAreClaimedOnce()
        {
            server.Player.Level = 5;
            // Two ranking nodes. Claiming season 0 below marks `Data[1]`, the node built with 0 as
            // its first argument, so that first argument is the season the node refers to.
            server.Player.Ranking = new Ranking { Data = new List<Ranking.Node> { new Ranking.Node(1, DBID.Invalid, 0, 0), new Ranking.Node(0, DBID.Invalid, 0, 0) } };
            ClientController client = LogIn();
            int gold = server.Player.Gold;

            // The Play menu's Ranked tile: the panel offers season 0's rewards, the player ranked in season 1 already.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PlayButton);
            Await(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy, "the play menu");
            // The Ranked tile is found by its localized label's prefix, because the tile's text
            // may carry more after the name.
            PlayMenuTests.ClickWhereItLies(PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true).Single(t => t.Text.StartsWith(Localization.Get("Menu_Ranked"))));
            RankedPanel ranked = null;
            Await(() => (ranked = UnityEngine.Object.FindObjectOfType<RankedPanel>()) != null && Clickable(ranked.ClaimSeasonRewardsButton), "the season rewards' Claim");
            PlayMenuTests.ClickWhereItLies(ranked.ClaimSeasonRewardsButton);
            // The click-through ends when 100 gold has come and the Claim button is gone.
            ClickThroughRewards(() => client.Gold == gold + 100 && !ranked.ClaimSeasonRewardsButton.Instance.IsActive());
            Assert.Equal(gold + 100, server.Player.Gold);
            Assert.True(server.Player.Ranking.Data[1].CollectedRewards);
            // Claiming season 0 again is refused.
            Assert.Equal("ErrorAlreadyClaimed", ((ErrorMessage)Reply(cb => client.ClaimSeasonRewards(0, client, cb))).Error);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The store's redemption tile: the code typed, then Submit.</summary>
        private static void Redeem(RedemptionCodeTile tile, string code)
        {
            // The input field's text is set directly. One frame lets the tile read it before
            // Submit is clicked.
            tile.ProxyCodeInputField.Instance.text = code;
            EngineLoop.RunFrame();
            Pointer.Click(PlayMenuTests.OnTheScreen(tile.ProxySubmitButton.Instance));
        }

        [Fact]
        public void ACodeIsRedeemedOnceAndAnUnknownOneShowsTheError()
        {
            ClientController client = LogIn();
            int gold = server.Player.Gold;
            RedemptionCodeTile tile = StoreTile<RedemptionCodeTile>(t => true);

            // "welcome" is a code the server knows, worth 200 gold here.
            Redeem(tile, "welcome");
            // The rewards are clicked through until the store's processing modal closes.
            ClickThroughRewards(() => !ModalStates.Instance.IsActive(ModalState.StoreConfirmationProcessing));
            Assert.Equal(gold + 200, client.Gold);
            Assert.Equal(gold + 200, server.Player.Gold);

            // An unknown code's error dialog quotes the code as typed.
            Redeem(tile, "NOSUCHCODE");
            Await(() => GameDialog.CurrentText != null, "the error");
            Assert.Contains("NOSUCHCODE", GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            // The same code in capitals is reported as already used, so the server matches codes
            // without regard to case. The gold stays at + 200.
            Redeem(tile, "WELCOME");
            Await(() => GameDialog.CurrentText != null, "the error");
            Assert.Equal(Localization.TryLocalize("RedeemCodeUsed").Replace("{0}", "WELCOME"), GameDialog.CurrentText);
            Assert.Equal(gold + 200, server.Player.Gold);
        }

        [Fact]
        public void TheProfilesChangesAreKeptOnTheServerForTheNextStart()
        {
            var portrait = (GUID)0x096360423e946d6dul;
            var emote = (GUID)0x07788e0df9448136ul;
            // Marks a card new and flags a story game in progress, so the changes below have
            // something to clear.
            server.Player.Collection.SetIsNew(EmberImp, true);
            server.Player.SetFlag(PlayerDataStatusFlags.StoryGameInProgress);
            ClientController client = LogIn();

            // The main menu's profile: its edit-name button, the name typed, OK.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PortraitButton);
            // The profile is ready when its name field shows the client's current name.
            Await(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.NameField.text == client.PlayerData.Name, "the profile");
            Pointer.Click(PlayMenuTests.OnTheScreen(PlayerProfileDetailsPanel.Instance.EditNameButton.Instance));
            Await(() => TextInputDialog.Instance != null, "the name dialog");
            TextInputDialog.Instance.Input.Instance.text = "Renamed";
            Pointer.Click(PlayMenuTests.OnTheScreen(TextInputDialog.Instance.Buttons[0].Instance));
            // Waits until both the server's account and the profile's field show the new name.
            Await(() => server.Player.Name == "Renamed" && PlayerProfileDetailsPanel.Instance.NameField.text == "Renamed", "the new name");

            // The portrait picker, EmoteSlot, CardInfoPanel's favourite card, the options'
            // difficulty, hints and settings, the collection's new cards.
            Assert.IsType<SetPlayerProfileDataMessage>(Reply(cb => client.ChangePlayerProfile(portrait, client.PlayerData.PortraitFrame, m => cb(m, null))));
            // The emote slot and favourite card are stored as options, with each Guid's value sent
            // as a long.
            ClientController.SendEx(new SetOptionMessage("emote0", (long)emote.value));
            ClientController.SendEx(new SetOptionMessage("favcard", (long)EmberImp.value));
            client.SetDifficulty(GameDifficulty.Hard);
            client.SetHint(Hint.Burn);
            client.SaveUserSettings();
            client.ClearNewCards();
            bool reset = false;
            // The reset's callback marks its reply. Waiting for it also gives the requests sent
            // before it time to be handled, if the server answers them in order.
            client.ResetInProgressGames(client, () => reset = true);
            Await(() => reset, "reset reply");

            // Every check below reads the player data of a fresh login, so each change must have
            // been stored by the server.
            client = LogIn();
            PlayerData data = client.PlayerData;
            Assert.Equal("Renamed", data.Name);
            // Renaming also sets the used-name-change flag.
            Assert.True(data.GetFlag(PlayerDataStatusFlags.UsedNameChange));
            Assert.Equal(portrait, data.Portrait);
            Assert.Equal(emote, data.Emotes[0]);
            Assert.Equal(EmberImp, data.FavoriteCard);
            Assert.Equal(GameDifficulty.Hard, data.Difficulty);
            Assert.True(data.Hints.Get(Hint.Burn) > 0);
            Assert.NotNull(server.Player.UserSettings);
            // `ClearNewCards` leaves no card marked new, and the story game flag is cleared by
            // `ResetInProgressGames`.
            Assert.Empty(data.Collection.IsNew);
            Assert.False(data.GetFlag(PlayerDataStatusFlags.StoryGameInProgress));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AnotherPlayersProfileAndMatchHistoryComeFromTheServer()
        {
            GameServer.Account other = server.CreateAccount("other@example.com", "secret", "OtherPlayer");
            // The other account gets a match history, so the server has one to return when it is
            // asked.
            other.Player.MatchHistory = new MatchHistory(other.Id);
            ClientController client = LogIn();

            // The community panel's view profile: the profile panel for the account, on its match history page.
            MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(other.Id, true, "MatchHistoryPanel", 1f, null));
            Await(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.NameField.text == "OtherPlayer", "the other player's profile");
            // The panel asks the server for that account's history. The wait ends when the server
            // has received that request.
            Await(() => server.ReceivedOf<GetMatchHistoryMessage_ClFe>().Any(h => h.Account == other.Id), "the match history request");
            // The condition is never true, so this only lets frames run up to the limit before the
            // requests are checked. The result is not asserted.
            Engine.RunUntil(() => false, 1);
            // The profile request must also have reached the server.
            Assert.Contains(server.ReceivedOf<GetPlayerProfile_ClFe>(), r => r.Account == other.Id);

            StandAloneClient.AssertNoErrors();

            // An account the server does not know: its error shows once.
            MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(new DBID(0x4200000000000999uL), true, null, 1f, null));
            Await(() => GameDialog.CurrentText != null, "the error");
            Assert.Equal(Localization.TryLocalize("PlayerNotFound"), GameDialog.CurrentText);
            // Hides the dialog by its token. After one frame no dialog text is left, which shows
            // the error was raised once and not again.
            GameDialog.Hide(GameDialog.CurrentToken);
            EngineLoop.RunFrame();
            Assert.Null(GameDialog.CurrentText);
        }

    }
}
