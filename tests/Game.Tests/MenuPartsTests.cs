/*
 * Drives the stand-alone client from a fresh or reused engine home to the main menu, then works
 * menu screens through simulated pointer clicks and frame loops, checking UI state, the client's
 * profile data and the saved profile. MainMenu is where most tests begin; OpenEditor and
 * AddACardThenBack chain onto it for the deck editor, and NetworkPage reaches the profile switch
 * in the options. Every wait goes through Engine.RunUntil, which returns false on timeout, so each
 * wait is wrapped in Assert.True to fail the test. The tests share the engine's global state, so
 * they belong to the "Engine" collection that runs one at a time.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The parts the start's scene builders give the screens (as their prefabs would), used as a
    /// user uses them: the deck editor's zoom and Back panel, the search and deck-name fields (and
    /// the editor's Back after an empty name), the daily mission reroll, the level
    /// and Maat rows' Claim, the match history's names, the tournament schedule, the local
    /// profiles, a profile switched from the Story panel, a path card zoomed in Paths & Powers
    /// and the crafting panel of a wild card.
    /// </summary>
    [Collection("Engine")]
    public class MenuPartsTests
    {
        /// <summary>
        /// A getter, not a field, so each read builds a new event bound to the current EventSystem
        /// and no click shares an event object with an earlier one.
        /// </summary>
        static PointerEventData LeftClick { get { return new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }; } }

        /// <summary>The start in stand-alone to the main menu on a welcomed profile (edit changes it first; home: a new start on the same saved data).</summary>
        internal static ClientController MainMenu(Action<PlayerSaveData> edit = null, string home = null)
        {
            // Without a home, the start gets a new temporary home and a newly welcomed profile.
            // With one, only the home variable and the frame loop are reset, so the saved data of
            // an earlier start in that folder is read again, as after a restart.
            if (home == null)
            {
                Engine.Fresh();
                StandAloneClient.Welcomed(edit);
            }
            else
            {
                // This is the variable Engine.Fresh sets, so the Application folders resolve to
                // the earlier start's folder again.
                Environment.SetEnvironmentVariable("UNITY_STANDIN_HOME", home);
                EngineLoop.Reset();
            }
            // Clearing here limits a later AssertNoErrors to errors raised since this start, not
            // those of an earlier test or of the first start in a restart test; the lock matches
            // the other reads of Errors.
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            // Program.Run is expected to return 0 within its 3600-frame limit; callers then wait
            // for whatever screen they need, since nothing here waits for player data.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
            return ClientController.Instance;
        }

        /// <summary>The main menu's Decks, then Edit on the equipped deck: the editor, its tutorial clicked away.</summary>
        internal static DeckEditorUi OpenEditor(ClientController client)
        {
            // The wait requires the scroll view's current slug to be the equipped deck, so Edit
            // opens that deck and the later count checks refer to it.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.DeckButton);
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && DeckManager.Instance.EditButton.Interactable
                && DeckManager.Instance.DeckManagerScrollView.CurrentSlug?.Dbid == client.EquippedDigest.Dbid));
            Pointer.Click(PlayMenuTests.OnTheScreen(DeckManager.Instance.EditButton.Instance));
            // Also waits for the collection's filtering to finish, so card queries on the
            // collection view see the whole list rather than a partial one.
            Assert.True(Engine.RunUntil(() => DeckEditorUi.Instance != null && !client.IsSceneChanging && !DeckEditorUi.Instance.CollectionUi.HasPendingFilterOperation));
            // Clicks the overlay once per frame while the deck editor tutorial is up; if no
            // tutorial is active the first check returns true, so a second opening of the editor
            // passes at once.
            Assert.True(Engine.RunUntil(() =>
            {
                // Checked before each click, so the loop stops on the frame the tutorial closes
                // and never clicks the editor beneath it.
                if (!ModalStates.Instance.IsActive(ModalState.DeckEditorTutorial))
                    return true;
                FullScreenOverlay.Instance.Click();
                return false;
            }));
            return DeckEditorUi.Instance;
        }

        /// <summary>A card of the collection view added to the deck (a middle click), then the TopBar's Back: the Back panel's button of the label.</summary>
        internal static ProxyButton AddACardThenBack(ClientController client, DeckEditorUi editor, string label)
        {
            // Only a creature the collection holds more copies of than the deck does can be added,
            // and only one fully in view can be hit by a click at its screen point; First throws
            // if no card qualifies.
            BaseEditorCard card = editor.CollectionUi.GetComponentsInChildren<BaseEditorCard>()
                .First(c => c.CardData.type == CardType.Creature && editor.Deck.GetCardCount(c.Guid) < client.Collection.GetCardCount(c.Guid) && editor.CollectionUi.IsFullyInView(c));
            // Read before the click so the wait can demand exactly one more card, not merely a
            // change.
            uint count = editor.Deck.Count;
            Pointer.Click(PlayMenuTests.OnTheScreen(card), PointerEventData.InputButton.Middle);
            Assert.True(Engine.RunUntil(() => editor.Deck.Count == count + 1));
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.BackButton));
            // A two-second limit; the Back panel only appears because the deck now differs from
            // its saved form.
            Assert.True(Engine.RunUntil(() => editor.BackPanel.gameObject.activeInHierarchy, 2), "no Back panel");
            StandAloneClient.Frame();
            // Single throws if no button or several carry the label, so a missing or doubled
            // option fails the test here.
            return editor.BackPanel.GetComponentsInChildren<ProxyButton>().Single(b => b.Text == label);
        }

        [Fact]
        public void TheDeckEditorZoomsACardAndItsBackPanelExitsOrSaves()
        {
            // The deck's id and count are taken before the editor opens, so both Back paths can be
            // compared with the untouched deck.
            ClientController client = MainMenu();
            DBID deck = client.EquippedDigest.Dbid;
            uint count = client.GetDeck(deck).Count;
            DeckEditorUi editor = OpenEditor(client);
            // Its cards show their rules text, Firebolt's among them.
            BaseEditorCard[] cards = editor.CollectionUi.GetComponentsInChildren<BaseEditorCard>();
            Assert.Contains(cards, c => c.Guid == (GUID)0x0ae70b1ec65f61f8ul && c.cardText.text.StartsWith("Deal 2 damage"));
            // Every card's displayed text must equal its rich-text form, so no card is left
            // showing unset or stale text.
            Assert.All(cards, c => Assert.Equal(c.CardTextRichText, c.cardText.text));
            // A page of them shows in the list's view on the screen; its Next, by pointer, brings the next page's into view and its Previous the first page's again.
            DeckEditorCollectionUi list = editor.CollectionUi;
            // The view's screen rectangle, clipped to the screen, is the area a card must lie in
            // to count as shown.
            Rect view = OnScreen(list);
            // A lambda so positions are read again after each scroll; the card set itself is fixed
            // to the cards found before scrolling.
            Func<BaseEditorCard[]> inView = () => cards.Where(c => view.Contains(Pointer.ScreenPoint(c.gameObject))).ToArray();
            BaseEditorCard[] page = inView();
            // More than one card must show, or the page comparisons below would prove little.
            Assert.True(page.Length > 1, page.Length + " card(s) in view");
            // The page button is clicked at its own object rather than through OnTheScreen.
            Pointer.Click(list.ScrollNextButton.gameObject);
            Assert.True(Engine.RunUntil(() => !list.IsScrolling, 2));
            // Except leaves the cards now in view that were not on the first page; at least one
            // means Next really moved the list.
            Assert.NotEmpty(inView().Except(page));
            Pointer.Click(list.ScrollPrevButton.gameObject);
            Assert.True(Engine.RunUntil(() => !list.IsScrolling, 2));
            // Assert.Equal compares the sequences in order, so Previous must restore exactly the
            // first page.
            Assert.Equal(page, inView());
            // The deck's slugs all show in its list's view on the screen, one page, neither page button lit.
            DeckEditorDeckUi deckList = editor.DeckUi;
            Rect deckView = OnScreen(deckList);
            // Guards the check below, since Assert.All passes on an empty list.
            Assert.NotEmpty(deckList.Slugs);
            Assert.All(deckList.Slugs, s => Assert.True(deckView.Contains(Pointer.ScreenPoint(s.gameObject)), Pointer.ScreenPoint(s.gameObject) + " out of the deck's view " + deckView));
            // Both page toggles off means the whole deck fits one page and neither direction can
            // scroll.
            Assert.False(deckList.ScrollPrevButtonLerpToggle.IsOn || deckList.ScrollNextButtonLerpToggle.IsOn, "a page button lit");

            // A double click zooms a card with its tooltips, wholly on screen.
            BaseEditorCard card = cards.First();
            // Two clicks in a row on the same card count as a double click.
            Pointer.Click(PlayMenuTests.OnTheScreen(card));
            Pointer.Click(PlayMenuTests.OnTheScreen(card));
            Assert.True(Engine.RunUntil(() => card.Zoomed, 3), "the card did not zoom");
            CraftingJobTests.WhollyOnScreen(card);
            StandAloneClient.AssertNoErrors();
            // Closes the zoom as the Escape key does, through the modal state stack.
            ModalStates.TryEscape();
            // Waits for both flags, so the zoom's exit has finished before the Back flow starts
            // clicking.
            Assert.True(Engine.RunUntil(() => !card.Zoomed && !card.Unzooming), "not unzoomed");

            // Back on a changed deck: Exit without saving leaves it as it was.
            Pointer.Click(PlayMenuTests.OnTheScreen(AddACardThenBack(client, editor, "Editor_ExitWithoutSaving").Instance));
            // DeckManager again, with no scene change pending, means the editor was left for the
            // deck list.
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && !client.IsSceneChanging, 20), "the editor was not left");
            // The added card was dropped: the stored deck still has the count read before the
            // editor opened.
            Assert.Equal(count, client.GetDeck(deck).Count);

            // Save and Exit keeps the change.
            editor = OpenEditor(client);
            Pointer.Click(PlayMenuTests.OnTheScreen(AddACardThenBack(client, editor, "Editor_SaveAndExit").Instance));
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && !client.IsSceneChanging, 20), "the editor was not left");
            // Save and Exit kept exactly the one card added by AddACardThenBack.
            Assert.Equal(count + 1, client.GetDeck(deck).Count);
            StandAloneClient.Frame();
            // After one more frame the saved profile's deck also holds the extra card, so the
            // change reached storage and not just the client.
            Assert.Equal(count + 1, StandAloneClient.Saved().GetDeck(deck).Count);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>Where a card list's view lies on the screen (its part on the screen).</summary>
        static Rect OnScreen(CardScrollUi list)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so entries 0 and 2 are the minimum and maximum corners.
            Vector3[] corners = new Vector3[4];
            list.ScrollRect.viewport.GetWorldCorners(corners);
            // A Screen Space Overlay canvas has no world camera; WorldToScreenPoint with a null
            // camera then takes world positions as screen positions.
            Camera camera = list.GetComponentInParent<Canvas>().worldCamera;
            Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]), max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            // Clamped so a view reaching past the screen counts only its visible part; for example
            // min.x of -50 becomes 0 and max.x of 2000 on a 1920-wide screen becomes 1920.
            return Rect.MinMaxRect(Mathf.Max(min.x, 0f), Mathf.Max(min.y, 0f), Mathf.Min(max.x, Screen.width), Mathf.Min(max.y, Screen.height));
        }

        /// <summary>The prompt an input field shows while empty.</summary>
        static string Placeholder(ProxyInputField field)
        {
            // Reads the placeholder's Text component; GetComponent returning null would throw here
            // and fail the test.
            return field.Instance.placeholder.GetComponent<UnityEngine.UI.Text>().text;
        }

        [Fact]
        public void TheSearchAndNameFieldsShowNoMissingPromptAndAnEmptyDeckNameLeavesTheEditorsBackWorking()
        {
            ClientController client = MainMenu();
            // The collection's search field; the TopBar's Back leads back to the main menu.
            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            // The collection screen is ready once its filtering has finished, so its search field
            // is fully set up.
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && !client.IsSceneChanging && !CardCollectionUi.Instance.HasPendingFilterOperation), "no collection");
            // The placeholder is expected to be empty rather than showing an unresolved prompt.
            Assert.Equal("", Placeholder(CardCollectionUi.Instance.filters.SearchFilter));
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.BackButton));
            // A panel other than None shows the main menu has opened its content, not only loaded
            // its scene.
            Assert.True(Engine.RunUntil(() => MainMenu2.Instance != null && !client.IsSceneChanging && client.CurrentPanel != EPanel.None), "no main menu");

            // The editor's search field, then its name screen's name field.
            DeckEditorUi editor = OpenEditor(client);
            // Kept to show at the end that the name screen's OK left the deck's name unchanged.
            string name = editor.Deck.Name;
            Assert.Equal("", Placeholder(editor.CollectionUi.Filters.SearchFilter));
            ArtSelectorUi names = editor.ArtSelectorUi;
            // An empty name turns the TopBar's Back off; the name screen's OK, or its Cancel, turns it on again.
            foreach (ProxyButton close in new[] { names.OKButton, names.CancelButton })
            {
                Pointer.Click(PlayMenuTests.OnTheScreen(editor.EditNameButton.Instance));
                Assert.True(Engine.RunUntil(() => names.gameObject.activeInHierarchy, 2), "no name screen");
                Assert.Equal("", Placeholder(names.NameField));
                // The assert below runs without a frame, so Back must turn off during the text
                // change itself; setting an InputField's text raises its value-changed event.
                names.NameField.Instance.text = "";
                Assert.False(TopBar.Instance.BackButton.interactable);
                Pointer.Click(PlayMenuTests.OnTheScreen(close.Instance));
                Assert.True(Engine.RunUntil(() => !names.gameObject.activeInHierarchy, 2));
                // The button's name is the failure message, telling which of OK or Cancel left
                // Back disabled.
                Assert.True(TopBar.Instance.BackButton.interactable, close.name);
            }
            // OK kept the starter deck's own art (centred among the name screen's arts) and its name: the deck is unchanged, Back leaves without asking.
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.BackButton));
            // With the deck unchanged, Back leaves at once for the deck list with no Back panel to
            // answer.
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && !client.IsSceneChanging, 20), "the editor was not left");
            // The equipped deck's name is the one read when the editor opened.
            Assert.Equal(name, client.EquippedDigest.Name);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ADailyMissionIsRerolledByItsButtonAndTheConfirmation()
        {
            GUID winGames = (GUID)0x01a4cbdae96f5655ul;
            // The seeded save unlocks daily missions and holds this one mission with a progress of
            // 1; its refresh time comes from the same settings method the game uses, taken at the
            // current time.
            ClientController client = MainMenu(save =>
            {
                save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
                save.DailyMissionCollection = new SDailyMissionStateCollection
                {
                    DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(winGames) { CurrentValue = 1 } },
                    LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow),
                };
            });
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.MissionsButton);
            Assert.True(Engine.RunUntil(() => DailyMissionsPanel.Instance != null && DailyMissionsPanel.Instance.isActiveAndEnabled));
            StandAloneClient.Frame();
            // First throws if the panel shows no entry for the seeded mission.
            DailyMission mission = DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().First(m => m.Guid == winGames);
            Pointer.Click(PlayMenuTests.OnTheScreen(mission.RerollButton));
            DailyMissionRerollConfirmation confirmation = null;
            // The assignment inside the condition keeps the dialog found on the frame the wait
            // succeeds.
            Assert.True(Engine.RunUntil(() => (confirmation = UnityEngine.Object.FindObjectOfType<DailyMissionRerollConfirmation>()) != null, 2), "no confirmation");
            StandAloneClient.Frame();
            // Takes the dialog's first button; asserting its label ensures the click below is the
            // reroll and not another button.
            ProxyButton reroll = confirmation.GetComponentInChildren<ProxyButton>();
            Assert.Equal("DailyMissionReroll", reroll.Text);
            Pointer.Click(PlayMenuTests.OnTheScreen(reroll.Instance));
            // Both the mission's removal from the client's collection and the dialog's closing
            // must happen.
            Assert.True(Engine.RunUntil(() => client.DailyMissionCollection.Get(winGames) == null && UnityEngine.Object.FindObjectOfType<DailyMissionRerollConfirmation>() == null, 3));
            // The same DailyMission component now holds a different, valid mission, so the reroll
            // refilled that slot.
            Assert.NotEqual(winGames, mission.Guid);
            Assert.True(mission.Guid.IsValid);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void LevelAndMaatRowsOfferClaimOnlyForARewardReachedAndNotClaimed()
        {
            // The save is seeded at level 2 with 100 experience, so level 2's reward is reached
            // and not yet claimed.
            ClientController client = MainMenu(save => { save.Level = 2; save.Experience = 100; });
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.MissionsButton);
            Assert.True(Engine.RunUntil(() => PlayerProgressionBandPanel.IsInstantiated && PlayerProgressionBandPanel.Instance.PlayerProgressionPanel != null));
            PlayerProgressionPanel panel = PlayerProgressionBandPanel.Instance.PlayerProgressionPanel;

            // No Maat step is reached.
            Pointer.Click(PlayMenuTests.OnTheScreen(panel.MaatButton));
            MaatRewardSlug[] maat = null;
            // Waits until Maat rows exist and none shows its claim panel; the array is kept from
            // the successful frame.
            Assert.True(Engine.RunUntil(() => (maat = panel.GetComponentsInChildren<MaatRewardSlug>()).Length > 0 && maat.All(row => !row.ClaimPanel.activeSelf), 3));
            Assert.DoesNotContain(maat, row => row.ClaimButton.gameObject.activeInHierarchy);

            // Level 2 is reached: its Claim pays, then the row shows no Claim.
            Pointer.Click(PlayMenuTests.OnTheScreen(panel.LevelsButton));
            StandAloneClient.Frame();
            // Single throws unless exactly one row is for level 2.
            PlayerLevelSlug level2 = panel.GetComponentsInChildren<PlayerLevelSlug>().Single(row => row.RewardLevel == 2);
            Assert.True(level2.ClaimButton.gameObject.activeInHierarchy);
            // Gold read just before the Claim so the wait can demand exactly 100 more.
            int gold = client.Gold;
            Pointer.Click(PlayMenuTests.OnTheScreen(level2.ClaimButton.Instance));
            Assert.True(Engine.RunUntil(() => client.Gold == gold + 100 && RewardsController.IsInstantiated));
            // While the rewards overlay is up and clickable, clicks its screen centre to dismiss
            // it; the loop ends when the level 2 row is interactable again and its claim panel is
            // hidden.
            Assert.True(Engine.RunUntil(() =>
            {
                if (RewardsController.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    Pointer.Click(PlayMenuTests.OnTheScreen(RewardsController.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
                return level2.Panel.Interactable && !level2.ClaimPanel.activeSelf;
            }));
            // After claiming, no level row offers Claim, not even level 2.
            Assert.DoesNotContain(panel.GetComponentsInChildren<PlayerLevelSlug>(), row => row.ClaimButton.gameObject.activeInHierarchy);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AMatchHistoryRowNamesThePlayersAndTheirContextMenu()
        {
            MainMenu(save =>
            {
                // This same id is the history's owner and player 0's id, so player 0 is the local
                // player and the other row is the opponent.
                DBID me = new DBID((uint)StandAloneClient.Profile.GetHashCode());
                var result = new GameResult(new DBID(0x5000000000000077ul), MatchType.Brawl, 5);
                result.Add(new GameResultPlayer(me, 0, MatchType.Brawl, StandAloneClient.Profile, save.portrait, GUID.Invalid, DBID.Invalid, -1, 1, true, false, false, null));
                result.Add(new GameResultPlayer(new DBID(0x4200000000000123ul), 0, MatchType.Brawl, "Rival", save.portrait, GUID.Invalid, DBID.Invalid, -1, 1, false, true, false, null));
                save.MatchHistory = new MatchHistory(me);
                // The result is recorded from player 0's side.
                save.MatchHistory.RecordResult(result, result.Players[0]);
            });
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PortraitButton);
            Assert.True(Engine.RunUntil(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.isActiveAndEnabled));
            PlayerProfileDetailsPanel profile = PlayerProfileDetailsPanel.Instance;
            // Switching the second middle tab on shows the match history.
            profile.MiddleTabs[1].isOn = true;
            MatchHistoryEntry row = null;
            // The assignment inside the condition keeps the row found on the frame the wait
            // succeeds.
            Assert.True(Engine.RunUntil(() => (row = profile.GetComponentInChildren<MatchHistoryEntry>()) != null, 3), "no match history row");
            // The row names the opponent, not the local player.
            Assert.Equal("Rival", row.Player.text);
            // A right click on the name opens its context menu.
            ((NestedScrollText)row.Player).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
            // Checked with no frame run, so the context menu opens during the click itself.
            Assert.True(ModalStates.Instance.IsActive(ModalState.ContextMenu));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ThePlayMenusTournamentsTileShowsTheSchedule()
        {
            // The session is disposed when the block ends, even if an assert throws.
            using (var online = new OnlineSession())
            {
                // A player of a tournament at its level.
                online.Server.Player.Level = 8;
                // A fresh tourney state together with level 8 is the setup for a player taking
                // part in tournaments.
                online.Server.Player.TourneyState = new PlayerTourneyState();
                ClientController client = online.LogIn();
                PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PlayButton);
                Assert.True(Engine.RunUntil(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy, 10));
                // Inactive tiles are included in the search, and Single needs exactly one tile
                // whose text starts with the localized tourney label.
                PlayMenuTests.ClickWhereItLies(PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true)
                    .Single(t => t.Text.StartsWith(Localization.Get("Menu_Tourney"))));
                Assert.True(Engine.RunUntil(() => TournamentSchedulePanel.IsInstantiated && TournamentSchedulePanel.Instance.IsActive(), 5), "no schedule");
                // The client's current panel confirms the schedule opened through the menu's panel
                // switch.
                Assert.Equal(EPanel.TourneySchedule, client.CurrentPanel);
                // Thirty days on each track.
                Assert.Equal(TournamentSchedulePanel.Period, TournamentSchedulePanel.Instance.SubTitle.GetComponentsInChildren<TMPro.TMP_Text>().Length);
                StandAloneClient.AssertNoErrors();
            }
        }

        [Fact]
        public void AProfileRenamedOnItsPageIsTheOneOfTheNextStart()
        {
            // The fresh home is kept so that both starts below use the same folder; passing it
            // makes MainMenu skip its own fresh engine.
            string home = Engine.Fresh();
            StandAloneClient.Welcomed();
            ClientController client = MainMenu(home: home);
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PortraitButton);
            Assert.True(Engine.RunUntil(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.NameField.text == client.PlayerData.Name));
            Pointer.Click(PlayMenuTests.OnTheScreen(PlayerProfileDetailsPanel.Instance.EditNameButton.Instance));
            Assert.True(Engine.RunUntil(() => TextInputDialog.Instance != null));
            // The new name goes straight into the dialog's input, then its first button confirms
            // it.
            TextInputDialog.Instance.Input.Instance.text = "Renamed";
            Pointer.Click(PlayMenuTests.OnTheScreen(TextInputDialog.Instance.Buttons[0].Instance));
            // The rename is done once the client's player data carries the new name.
            Assert.True(Engine.RunUntil(() => client.PlayerData.Name == "Renamed"));
            // One more frame runs before the second start reads the same home.
            StandAloneClient.Frame();

            // A second start on the same home, like a restart of the game.
            client = MainMenu(home: home);
            Assert.Equal("Renamed", client.PlayerData.Name);
            // The network page lists it beside the start's profiles, picked; and still once another profile is applied.
            OptionsNetworkPanel network = NetworkPage();
            // The dropdown's picked option is the one at its current value.
            Assert.Equal("Renamed", network.StandAloneProfileDropdown.options[network.StandAloneProfileDropdown.value].text);
            // Index 1 leads to the profile named Player2, as the waits that follow check.
            network.StandAloneProfileDropdown.value = 1;
            // The old menu is kept so the wait can tell when Apply has loaded a new one.
            MainMenu2 applied = MainMenu2.Instance;
            network.ApplyButton.Instance.Click();
            // A different MainMenu2 instance with Player2's data means the profile switch reloaded
            // the menu.
            Assert.True(Engine.RunUntil(() => MainMenu2.Instance != applied && !client.IsSceneChanging && client.HasPlayerData && client.PlayerData.Name == "Player2", 10));
            network = NetworkPage();
            // The renamed profile is still listed after another profile has been applied.
            Assert.Contains("Renamed", network.StandAloneProfileDropdown.options.Select(option => option.text));
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The network options page, opened as the user does: back to the main menu, Escape's Options, the page's tab.</summary>
        static OptionsNetworkPanel NetworkPage()
        {
            // A frame after each step lets the screen just opened build before the next lookup.
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.SettingsButton));
            StandAloneClient.Frame();
            MainMenu2.Instance.EscapeMenu.Options.Instance.Click();
            StandAloneClient.Frame();
            OptionsNetworkPanel page = OptionsPanel.Instance.GetComponentInChildren<OptionsNetworkPanel>(true);
            // Single picks the tab whose page is the network page; clicking it shows that page.
            OptionsPanel.Instance.GetComponentsInChildren<BrisaTec.Ccg.Start.SettingsShapes.OptionsTab>().Single(tab => tab.Page == page).Tab
                .OnPointerClick(new PointerEventData(EventSystem.current));
            StandAloneClient.Frame();
            return page;
        }

        [Fact]
        public void AnotherProfileAppliedFromTheStorySubPanelOpensItsOwnMenu()
        {
            // A new player's welcome mission won, the next mission begun and left by the board's
            // Suspend: the main menu reopens on its Story sub-panel.
            Engine.Fresh();
            // This test bypasses MainMenu, so it clears the errors itself, and without Welcomed
            // the new player starts at the welcome panel.
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => WelcomePanel.IsInstantiated && WelcomePanel.Instance.gameObject.activeInHierarchy, 10));
            // Continue on the welcome panel starts the welcome mission in the combat scene.
            WelcomePanel.Instance.ContinueButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted && GameController.Instance.HasTurnBegun
                && GamePerformer.Instance.PresentationQueueEmpty, 30));
            GameController game = GameController.Instance;
            // The AI's seat concedes, so the local side wins the mission.
            GamePerformer.Instance.Perform(game.BackPlayer, GameAction.BuildConcede(game.BackPlayer, 0));
            // The end screen: the rewards clicked through, Continue (the mission's outro), then Next Mission.
            WinLoseController winLose = game.winLoseController;
            // The two labels are expected in this order; each round clicks through any rewards,
            // waits for its label on the centre button and clicks it.
            foreach (string next in new[] { "WinLose_Continue", "WinLose_NextMission" })
            {
                Assert.True(Engine.RunUntil(() =>
                {
                    if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                        Pointer.Click(PlayMenuTests.OnTheScreen(RewardsController.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
                    // The label is compared too, so Continue is never clicked in place of Next
                    // Mission or the other way round.
                    return winLose.LerpToggleButtonPanel.IsOn && winLose.ButtonCenter.gameObject.activeSelf && winLose.ButtonCenter.Text == next;
                }, 60), "no " + next);
                winLose.ButtonCenter.Instance.Click();
            }
            // A different GameController instance means the next mission is a new game, not the
            // finished one.
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance != game && GameController.Instance.IsGameStarted
                && GameController.Instance.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            // The board's menu button, a frame for the escape menu to show, then its Suspend.
            UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance.Click();
            EngineLoop.RunFrame();
            UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Suspend.Instance.Click();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging && MainMenu2.Instance != null, 30));
            // Suspend reopens the main menu on its Story sub-scene.
            Assert.Equal("Story", client.CurrentScene.SubScene);
            Assert.True(Engine.RunUntil(() => StoryPanel.IsInstantiated && StoryPanel.Instance.IsActive(), 5));

            // The network page: Player2, Apply.
            OptionsNetworkPanel network = NetworkPage();
            network.StandAloneProfileDropdown.value = 1;
            MainMenu2 applied = MainMenu2.Instance;
            network.ApplyButton.Instance.Click();
            // The switched profile is new, so the reloaded menu opens on its welcome panel rather
            // than on Story.
            Assert.True(Engine.RunUntil(() => MainMenu2.Instance != applied && !client.IsSceneChanging && client.HasPlayerData && client.CurrentPanel == EPanel.Welcome, 10));
            Assert.Equal("Player2", client.PlayerData.Name);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void APathCardOfPathsAndPowersZoomsWhenClicked()
        {
            MainMenu();
            CollectionScreenTests.ClickCollectionTile("Menu_PathsPowers");
            BaseEditorCard card = null;
            Assert.True(Engine.RunUntil(() => PathsPowersBandPanel.IsInstantiated
                && (card = PathsPowersBandPanel.Instance.PathsScroll.GetComponentsInChildren<BaseEditorCard>().FirstOrDefault()) != null), "no paths");
            // A single left click is sent to the card's handler directly, without Pointer.
            card.OnPointerClick(LeftClick);
            // The card zooms and asks for its tooltips (a path's abilities have none to show).
            Assert.True(Engine.RunUntil(() => card.Zoomed, 3), "no zoom");
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AWildCardsCraftingPanelOffersNoMakeButBreaksItDown()
        {
            GUID wild = (GUID)0x0720a4f1bdbec754ul;   // Common Blue Wild Card, one owned
            ClientController client = MainMenu();
            int essence = client.Essence;
            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && !client.IsSceneChanging
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation), "no collection");
            CardCollectionUi ui = CardCollectionUi.Instance;
            // The crafting filter, then a double click on the card.
            Pointer.Click(PlayMenuTests.OnTheScreen(ui.filters.filterCrafting));
            BaseEditorCard tile = null;
            // The cast reads the Cards list of the CardScrollUi base; the wait ends once filtering
            // is done and the wild card is among the shown cards.
            Assert.True(Engine.RunUntil(() => !ui.HasPendingFilterOperation && (tile = ((CardScrollUi)ui).Cards.FirstOrDefault(c => c.Guid == wild)) != null));
            // Two clicks in a row on the tile count as a double click, which opens the crafting
            // panel.
            Pointer.Click(PlayMenuTests.OnTheScreen(tile));
            Pointer.Click(PlayMenuTests.OnTheScreen(tile));
            CraftingPanel panel = ui.CraftingPanel;
            // Shown for the wild card: its essence panel is off.
            Assert.True(Engine.RunUntil(() => panel.gameObject.activeInHierarchy && panel.Interactable && panel.UnmakeButton.Interactable && !panel.MakeEssencePanel.activeSelf, 3), "no crafting panel");
            Assert.False(panel.MakeEssenceButton.gameObject.activeInHierarchy);
            Assert.False(panel.MakeWildButton.gameObject.activeInHierarchy);

            // The expected essence is taken from the card's data before the click; the second
            // output of GetUnmakeAmount is not needed.
            int value = CraftingPanel.GetUnmakeAmount(MTSingleton<CardDatabase>.Instance.GetCardData(wild), out _);
            Pointer.Click(PlayMenuTests.OnTheScreen(panel.UnmakeButton.Instance));
            // Breaking the card down takes it out of the collection.
            Assert.True(Engine.RunUntil(() => client.Collection.GetCardCount(wild) == 0, 3));
            // Essence rises by exactly the amount GetUnmakeAmount gave.
            Assert.Equal(essence + value, client.Essence);
            StandAloneClient.AssertNoErrors();
        }
    }
}
