/*
 * Drives the client's menu screens the way a user would, each test starting a fresh stand-alone
 * run up to the main menu and then clicking buttons at their on-screen places. MainMenu is the
 * shared entry: it resets the engine, writes a welcomed local profile (optionally edited first),
 * clears the error log and runs the program. The tests then wait with Engine.RunUntil for each
 * panel to appear before reading or clicking it, because panels are created over several frames.
 * Each test ends with AssertNoErrors, which reads the error log that MainMenu cleared. The online
 * gallery test instead logs in against a local server session and checks the art cache on disk.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The store, quests, profile, collection and gallery screens opened from the start's main menu as a user clicks them.</summary>
    [Collection("Engine")]
    public class CollectionScreenTests
    {
        /// <summary>The start in stand-alone up to the main menu of a welcomed profile; edit changes the local profile first.</summary>
        static ClientController MainMenu(Action<PlayerSaveData> edit = null)
        {
            // The engine must be reset before the profile is written, so nothing from an earlier
            // test leaks into this run.
            Engine.Fresh();
            StandAloneClient.Welcomed(edit);
            // Cleared before the run, so the closing AssertNoErrors only sees errors raised by
            // this test.
            StandAloneClient.Errors.Clear();
            // The program must exit with code 0 within 3600 frames; ClientController.Instance is
            // only read afterwards.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
            return ClientController.Instance;
        }

        /// <summary>The main menu's Collection button, then the collection menu's tile of the given title, each clicked where it lies.</summary>
        internal static void ClickCollectionTile(string titleKey)
        {
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.CollectionButton);
            // The collection menu is built over frames, so its tiles are searched only once the
            // panel is instantiated and active.
            Assert.True(Engine.RunUntil(() => CollectionBuffetPanel.IsInstantiated && CollectionBuffetPanel.Instance.gameObject.activeInHierarchy));
            // Single fails if no tile's text, or more than one, starts with the localized title,
            // so the match must be unique.
            PlayMenuTests.ClickWhereItLies(CollectionBuffetPanel.Instance.GetComponentsInChildren<MainMenuProxyButton>().Single(t => t.Text.StartsWith(Localization.Get(titleKey))));
        }

        [Fact]
        public void StoreTileBuysAPackWithGold()
        {
            ClientController client = MainMenu();
            int gold = client.Gold;
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.StoreButton);
            StoreTile tile = null;
            // The predicate assigns tile as a side effect, so once RunUntil returns true, tile
            // holds the core pack's tile.
            Assert.True(Engine.RunUntil(() => (tile = StorePanel.Instance?.GetComponentsInChildren<StoreTile>()
                .FirstOrDefault(t => t.StoreDisplayData.Name == "CardPackCore")) != null));
            // The redemption code tile must be present beside the pack tiles.
            Assert.NotNull(StorePanel.Instance.GetComponentInChildren<RedemptionCodeTile>());
            Pointer.Click(PlayMenuTests.OnTheScreen(tile.BuyGoldButton.Instance));
            // One frame lets the purchase reach the client before the gold is read.
            StandAloneClient.Frame();
            // The core pack costs 100 gold: starting with 1000, the client must show 900.
            Assert.Equal(gold - 100, client.Gold);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void QuestsDailyTabClaimsACompletedMission()
        {
            GUID winGames = (GUID)0x01a4cbdae96f5655ul;
            ClientController client = MainMenu(save =>
            {
                // The daily tab only lists missions once this flag is set in the save.
                save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
                save.DailyMissionCollection = new SDailyMissionStateCollection
                {
                    DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(winGames) { CurrentValue = 3, IsComplete = true } },
                    LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow),
                };
            });
            int gold = client.Gold;
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.MissionsButton);
            Assert.True(Engine.RunUntil(() => PlayerProgressionBandPanel.IsInstantiated && PlayerProgressionBandPanel.Instance.PlayerProgressionPanel != null));
            PlayerProgressionPanel panel = PlayerProgressionBandPanel.Instance.PlayerProgressionPanel;
            // Every tab is clicked in turn, ending on Missions, so the daily panel is the active
            // one when the mission is searched.
            foreach (XToggle tab in new[] { panel.FactionsButton, panel.AchievementsButton, panel.LevelsButton, panel.MaatButton, panel.MissionsButton })
            {
                Pointer.Click(PlayMenuTests.OnTheScreen(tab));
                StandAloneClient.Frame();
            }
            // First fails if the seeded mission has no slot on the panel.
            DailyMission mission = DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().First(m => m.Guid == winGames);
            Pointer.Click(PlayMenuTests.OnTheScreen(mission.ClaimButton.Instance));
            Assert.True(Engine.RunUntil(() => client.Gold > gold));
            // Once its reward is paid, the claimed mission is no longer in the client's
            // collection.
            Assert.Null(client.DailyMissionCollection.Get(winGames));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ProfileRenamesThePlayer()
        {
            ClientController client = MainMenu();
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PortraitButton);
            // The panel is ready once its name field shows the player's name; no dialog may be
            // open at that point.
            Assert.True(Engine.RunUntil(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.NameField.text == client.PlayerData.Name));
            Assert.Null(UnityEngine.Object.FindObjectOfType<GameDialog>());
            Pointer.Click(PlayMenuTests.OnTheScreen(PlayerProfileDetailsPanel.Instance.EditNameButton.Instance));
            Assert.True(Engine.RunUntil(() => TextInputDialog.Instance != null));
            // No message box shows before its first message; a name too short is refused with its reason, the dialog staying open once its OK is clicked.
            TextInputDialog.Instance.Input.Instance.text = "A";
            Pointer.Click(PlayMenuTests.OnTheScreen(TextInputDialog.Instance.Buttons[0].Instance));
            // The exact English text is compared, so this relies on the English localization.
            Assert.Equal("The name is too short.", GameDialog.CurrentText);
            // ClickDialog(0) clicks the message box's first button and returns true when a box was
            // there.
            Assert.True(StandAloneClient.ClickDialog(0));
            Assert.Null(GameDialog.CurrentText);
            Assert.True(TextInputDialog.Instance.gameObject.activeInHierarchy, "the name dialog closed");
            // The same input is reused: the dialog that refused the short name takes the new one.
            TextInputDialog.Instance.Input.Instance.text = "Renamed";
            Pointer.Click(PlayMenuTests.OnTheScreen(TextInputDialog.Instance.Buttons[0].Instance));
            // The rename lands over frames, so the name is polled rather than read right away.
            Assert.True(Engine.RunUntil(() => client.PlayerData.Name == "Renamed"));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ProfileEmoteListsShowTranslatedNamesOnce()
        {
            MainMenu();
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PortraitButton);
            // The emote panel's slots exist only after the profile details have been built.
            Assert.True(Engine.RunUntil(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.EmotesPanel.Slots != null));
            // MiddleTabs[2] opens the emotes tab.
            Pointer.Click(PlayMenuTests.OnTheScreen(PlayerProfileDetailsPanel.Instance.MiddleTabs[2]));
            StandAloneClient.Frame();
            EmotesDatabase emotes = WorldDatabase.Instance.GetEmotes();
            EmoteSlot slot = PlayerProfileDetailsPanel.Instance.EmotesPanel.Slots[0];
            // Categories are listed in database order, each under its "EmoteCat_" key's
            // translation, and each once.
            Assert.Equal(emotes.Categories.Select(c => Localization.Get("EmoteCat_" + c)), slot.CategoryDropdown.Instance.options.Select(o => o.text));
            // The user picks another emote of the category from the slot's list: it is the slot's now.
            int other = (slot.ItemDropdown.Value + 1) % slot.ItemDropdown.Instance.options.Count;
            MenuScreenTests.Pick(slot.ItemDropdown.Instance, other);
            // Item options are EmoteItem, so the picked option's Guid is compared with what slot 0
            // now stores.
            Assert.Equal(((EmoteItem)slot.ItemDropdown.Instance.options[other]).Guid, EmoteSlot.GetCurrentSetting(0));
            // The user picks another category: its emotes are listed by their names.
            MenuScreenTests.Pick(slot.CategoryDropdown.Instance, (slot.CategoryDropdown.Value + 1) % emotes.Categories.Count);
            // One frame lets the item list be rebuilt for the new category before it is read.
            StandAloneClient.Frame();
            Assert.NotEmpty(slot.ItemDropdown.Instance.options);
            // Each listed emote needs a non-empty name that is not a missing-string marker.
            Assert.All(slot.ItemDropdown.Instance.options, o => Assert.False(string.IsNullOrEmpty(o.text) || o.text.Contains("missing string"), o.text));
            Assert.DoesNotContain("missing string", slot.CategoryDropdown.Instance.captionText.text);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void QuestsAchievementsClaimShowsItsLabel()
        {
            var guid = (GUID)0x3a6f0c2d9e41b785ul;     // Achievement_WinGames
            AchievementSlug slug = ClaimableAchievement(guid);
            // The claim button's label is the localized "Claim" in capitals.
            Assert.Equal(Localization.Get("Claim").ToUpper(), slug.ClaimButton.Instance.GetComponentInChildren<Text>().text);
            // Its Claim pays the level's 30 gold once; the slug then shows the next level's 10 wins.
            int gold = ClientController.Instance.Gold;
            Pointer.Click(PlayMenuTests.OnTheScreen(slug.ClaimButton.Instance));
            // Both the payment and the hidden Claim button must be seen: the slug drops its button
            // once the level is claimed.
            Assert.True(Engine.RunUntil(() => ClientController.Instance.Gold == gold + 30 && !slug.ClaimButton.gameObject.activeInHierarchy, 3), "not paid");
            // The saved profile carries the paid gold, so the claim also reached the save.
            Assert.Equal(gold + 30, StandAloneClient.Saved().Gold);
            // RewardClaimed 1 means the first level's reward was taken exactly once.
            Assert.Equal(1, StandAloneClient.Saved().AchievementStateCollection.Single(a => a.Guid == guid).RewardClaimed);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The main menu with the achievement's first level reached (and the given gold), then Quests, Achievements:
        /// its slug, showing Claim.</summary>
        static AchievementSlug ClaimableAchievement(GUID guid, int? gold = null)
        {
            MainMenu(save =>
            {
                // A null gold keeps the profile's own amount; a given value overwrites it.
                save.Gold = gold ?? save.Gold;
                // The list is replaced by this single state, so no other achievement state is in
                // the save.
                save.AchievementStateCollection = new List<AchievementState> { new AchievementState(guid) { Progress = 1, LevelCompleted = 1 } };
            });
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.MissionsButton);
            Assert.True(Engine.RunUntil(() => PlayerProgressionBandPanel.IsInstantiated && PlayerProgressionBandPanel.Instance.PlayerProgressionPanel != null));
            PlayerProgressionPanel quests = PlayerProgressionBandPanel.Instance.PlayerProgressionPanel;
            Pointer.Click(PlayMenuTests.OnTheScreen(quests.AchievementsButton));
            AchievementSlug slug = null;
            // The slug is assigned inside the predicate, and the wait also holds until its Claim
            // button is active, so the caller gets a claimable slug.
            Assert.True(Engine.RunUntil(() => (slug = quests.AchievementsPanel.GetComponentsInChildren<AchievementSlug>().FirstOrDefault(a => a.Guid == guid)) != null
                && slug.ClaimButton.gameObject.activeInHierarchy, 3));
            return slug;
        }

        [Fact]
        public void DeckEditorPicksAnotherPath()
        {
            // The editor is opened from the main menu client; the deck it shows must already hold
            // a valid path.
            DeckEditorUi editor = MenuPartsTests.OpenEditor(MainMenu());
            GUID path = editor.Deck.PathPlayerModifier;
            Assert.True(path.IsValid);
            // A middle click at the place of the deck's path slug (in the vertical editor's deck strip) reaches the slug and opens the panel.
            BaseCardSlug pathSlug = null;
            Assert.True(Engine.RunUntil(() => (pathSlug = editor.DeckUi.Slugs.FirstOrDefault(s => s.CardData.guid == path)) != null));
            // Every slug's focus highlight must match its focus state before any click.
            Assert.All(editor.DeckUi.Slugs, s => Assert.True(s.FocusHighlight.activeInHierarchy == s.IsFocused, s.CardData.name + "'s slug shows its focus highlight " + s.FocusHighlight.activeInHierarchy + ", focused " + s.IsFocused));
            // UnderThePointer gives the object the pointer reaches at the slug's place, so the
            // middle click goes through the same hit test a user's would.
            Pointer.Click(Pointer.UnderThePointer(pathSlug), PointerEventData.InputButton.Middle);
            // The panel counts as open once both its path and power scrolls have a selected card.
            Assert.True(Engine.RunUntil(() => editor.RelicSelectionPanel != null && editor.RelicSelectionPanel.PathsScroll.SelectedCard != null
                && editor.RelicSelectionPanel.PowersScroll.SelectedCard != null));
            RelicSelectionPanel panel = editor.RelicSelectionPanel;
            // Its path and power cards lie on the screen, each what the pointer reaches first at its place (drawn above the overlay),
            // drawn at their size (a card's box some tens of pixels high on the screen).
            BaseEditorCard[] paths = panel.PathsScroll.GetComponentsInChildren<BaseEditorCard>(), powers = panel.PowersScroll.GetComponentsInChildren<BaseEditorCard>();
            Assert.All(paths.Concat(powers), c =>
            {
                Vector2 at = Pointer.ScreenPoint(c.gameObject);
                // The card's screen point must fall inside the screen rectangle from (0,0) to
                // (width,height).
                Assert.True(new Rect(0f, 0f, Screen.width, Screen.height).Contains(at), c.name + " is drawn off the screen, at " + at);
                Pointer.UnderThePointer(c);
                BoxCollider box = c.Collider;
                Vector3 half = new Vector3(0f, box.size.y / 2f, 0f);
                // The collider's top and bottom edges on its y axis are projected to the screen
                // and subtracted: a top at y=420 and a bottom at y=360 gives 60 pixels, which
                // passes the 50-pixel check.
                float high = Camera.main.WorldToScreenPoint(box.transform.TransformPoint(box.center + half)).y - Camera.main.WorldToScreenPoint(box.transform.TransformPoint(box.center - half)).y;
                Assert.True(high >= 50f, c.name + " is drawn " + high + " pixels high");
            });
            // A click on another path and on another power the player owns, then OK, gives the deck both.
            BaseEditorCard other = paths.First(c => c.Guid != path), power = powers.First(c => c.Guid != editor.Deck.PowerPlayerModifier && c.IsOwned);
            Pointer.Click(Pointer.UnderThePointer(other));
            Pointer.Click(Pointer.UnderThePointer(power));
            Pointer.Click(PlayMenuTests.OnTheScreen(panel.OkButton.Instance));
            Assert.True(Engine.RunUntil(() => editor.Deck.PathPlayerModifier == other.Guid && editor.Deck.PowerPlayerModifier == power.Guid));
            // A middle click at a card slug's place takes a copy of its card out of the deck.
            Assert.True(Engine.RunUntil(() => !ModalStates.Instance.IsActive(ModalState.RelicSelection) && !editor.DeckUi.HasPendingFilterOperation));
            BaseCardSlug cardSlug = editor.DeckUi.Slugs.First(s => s is CardSlug);
            // The count before the click; the middle click must lower it by one.
            uint count = editor.Deck.GetCardCount(cardSlug.CardData.guid);
            Pointer.Click(Pointer.UnderThePointer(cardSlug), PointerEventData.InputButton.Middle);
            Assert.True(Engine.RunUntil(() => editor.Deck.GetCardCount(cardSlug.CardData.guid) == count - 1));
            // A double click at a card slug's place zooms its card and the wheel turned back unzooms it: the slug under the pointer is lit again.
            Assert.True(Engine.RunUntil(() => !editor.DeckUi.HasPendingFilterOperation));
            BaseCardSlug zoomed = editor.DeckUi.Slugs.First(s => s is CardSlug);
            GameObject part = Pointer.UnderThePointer(zoomed);
            // Two clicks on the same object in a row make the double click that zooms the card.
            Pointer.Click(part);
            Pointer.Click(part);
            Assert.True(Engine.RunUntil(() => zoomed.Card.Zoomed));
            // A negative wheel value for one frame; it is reset to 0 so the wheel does not keep
            // turning on later frames.
            Input.SetAxis("Mouse ScrollWheel", -1f);
            StandAloneClient.Frame();
            Input.SetAxis("Mouse ScrollWheel", 0f);
            Assert.True(Engine.RunUntil(() => !zoomed.IsZoomed));
            // After the unzoom, the slug still under the pointer must show its focus highlight.
            Assert.True(zoomed.FocusHighlight.activeInHierarchy, zoomed.CardData.name + "'s slug under the pointer is not lit after the unzoom");
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CardInfoShowsTheIllustratorAndTheGalleryTheFullArt()
        {
            MainMenu();
            ClickCollectionTile("Menu_Cards");
            // The collection counts as ready once its scene change is over, its card list exists
            // and no filter operation is pending.
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && !ClientController.Instance.IsSceneChanging
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation));
            CardCollectionUi ui = CardCollectionUi.Instance;
            // Ember Imp: owned, with a variant (the gallery shows cards whose variants the player holds).
            BaseEditorCard card = ((CardScrollUi)ui).Cards.First(c => c.Guid == (GUID)0x05e189bde7661618ul);
            // Two clicks on the card open its info panel.
            Pointer.Click(PlayMenuTests.OnTheScreen(card));
            Pointer.Click(PlayMenuTests.OnTheScreen(card));
            // The card's illustrator line must contain "Placeholder".
            Assert.True(Engine.RunUntil(() => ui.CardInfoPanel.IllustratorText.text.Contains("Placeholder")));
            // The zoomed card (the crafting panel's) shows its gallery button, which opens the full-size art.
            BaseEditorCard zoomed = null;
            // The zoomed card is found as any editor card whose gallery button is active and has a
            // click handler.
            Assert.True(Engine.RunUntil(() => (zoomed = UnityEngine.Object.FindObjectsOfType<BaseEditorCard>().FirstOrDefault(c => c.GalleryButton.OnClick != null && c.GalleryButton.gameObject.activeInHierarchy)) != null));
            Pointer.Click(PlayMenuTests.OnTheScreen(zoomed.GalleryButton));
            // The gallery is open once it is active and shows a non-empty artist name.
            Assert.True(Engine.RunUntil(() => GalleryController.Instance.IsActive && GalleryController.Instance.ArtistName.text != ""));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CollectionCardsSayEachRuleOnceWithItsNumber()
        {
            MainMenu();
            ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && !ClientController.Instance.IsSceneChanging
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation));
            // Warding Totem: its ability's line, with its value 1, once.
            BaseEditorCard totem = ((CardScrollUi)CardCollectionUi.Instance).Cards.First(c => c.Guid == (GUID)0x0c6475364278a05cul);
            // The ability's value 1 must appear once in its line.
            Assert.Equal("At the start of your turn, restore 1 health to you.", totem.cardText.text);
            // Reef Guard: its keyword, then what the keyword does, each once.
            BaseEditorCard guard = ((CardScrollUi)CardCollectionUi.Instance).Cards.First(c => c.Guid == (GUID)0x0a72f6994fd36613ul);
            // Rich-text tags are stripped by the pattern <[^>]*>, and the text must split on new
            // lines into exactly the keyword line and its explanation.
            Assert.Equal(new[] { "Defender", "Cannot attack; blocks attackers in its lane." }, System.Text.RegularExpressions.Regex.Replace(guard.cardText.text, "<[^>]*>", "").Split('\n'));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CollectionLabelsAreTranslatedOnceAndTheFavouriteButtonShowsItsIcon()
        {
            // Another card than Ember Imp is the favourite.
            MainMenu(save =>
            {
                // A favourite other than Ember Imp, so the imp's favourite icon starts off.
                save.FavoriteCard = (GUID)0x0a8f02c3ae0172a3ul;
                save.Inventory.PortraitFlairs.Add((GUID)0x086e51130d78ee05ul);    // the Bronze frame
            });
            // The collection menu's tiles and the portrait picker's frames show their names.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.CollectionButton);
            Assert.True(Engine.RunUntil(() => CollectionBuffetPanel.IsInstantiated && CollectionBuffetPanel.Instance.gameObject.activeInHierarchy));
            MainMenuProxyButton[] tiles = CollectionBuffetPanel.Instance.GetComponentsInChildren<MainMenuProxyButton>();
            // The tiles are compared in this order; index 2 is Portraits and index 3 Paths and
            // Powers.
            Assert.Equal(new[] { "CARDS", "PACKS", "PORTRAITS", "PATHS AND POWERS", "GALLERY" }, tiles.Select(t => t.Instance.GetComponentInChildren<Text>().text));
            PlayMenuTests.ClickWhereItLies(tiles[2]);
            Assert.True(Engine.RunUntil(() => PortraitSelectionUi.IsInstantiated && PortraitSelectionUi.Instance.gameObject.activeInHierarchy));
            // No frame is chosen yet, so the dropdown's caption shows "None".
            Assert.Equal("None", PortraitSelectionUi.Instance.PortraitFrameDropdown.Instance.captionText.text);
            // The frame the player owns, picked from the list, can be kept by the OK.
            MenuScreenTests.Pick(PortraitSelectionUi.Instance.PortraitFrameDropdown.Instance, 0);
            Assert.Equal("Bronze Laurel", PortraitSelectionUi.Instance.PortraitFrameDropdown.Instance.captionText.text);
            Assert.True(PortraitSelectionUi.Instance.OKButton.Instance.Interactable);

            // The Cards tile, then a double click on Ember Imp: its crafting panel's buttons.
            ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && !ClientController.Instance.IsSceneChanging
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation), "no collection");
            CardCollectionUi ui = CardCollectionUi.Instance;
            CardInfoPanel info = ui.CardInfoPanel;
            BaseEditorCard imp = ((CardScrollUi)ui).Cards.First(c => c.Guid == (GUID)0x05e189bde7661618ul);
            Pointer.Click(PlayMenuTests.OnTheScreen(imp));
            Pointer.Click(PlayMenuTests.OnTheScreen(imp));
            // The info panel's crafting panel must be the collection's own, and interactable,
            // before its buttons are read.
            Assert.True(Engine.RunUntil(() => info.CraftingPanel == ui.CraftingPanel && ui.CraftingPanel.Interactable), "no crafting panel");
            CraftingPanel crafting = ui.CraftingPanel;
            // Labels are compared in this button order: essence make, wild make, prestige, unmake.
            Assert.Equal(new[] { "MAKE", "MAKE", "PRESTIGE", "UNMAKE" }, new[] { crafting.MakeEssenceButton, crafting.MakeWildButton, crafting.PrestigeButton, crafting.UnmakeButton }
                .Select(b => b.Instance.GetComponentInChildren<Text>().text));

            // Not the favourite, its icon is off until the favourite button is clicked.
            Assert.Equal(info.FavoriteOff, info.FavoriteButton.image.sprite);
            Pointer.Click(PlayMenuTests.OnTheScreen(info.FavoriteButton));
            // The click both switches the sprite and makes the imp the client's favourite card.
            Assert.True(Engine.RunUntil(() => info.FavoriteButton.image.sprite == info.FavoriteOn && ClientController.Instance.FavoriteCard == imp.Guid));

            // Escape, then a double click on the blue wild card: its tooltip's title.
            ModalStates.TryEscape();
            // Both Zoomed and Unzooming must be false, so the unzoom has finished before another
            // card is clicked.
            Assert.True(Engine.RunUntil(() => !imp.Zoomed && !imp.Unzooming), "not unzoomed");
            BaseEditorCard wild = ((CardScrollUi)ui).Cards.First(c => c.Guid == (GUID)0x0720a4f1bdbec754ul);
            Pointer.Click(PlayMenuTests.OnTheScreen(wild));
            Pointer.Click(PlayMenuTests.OnTheScreen(wild));
            CardTooltip tooltip = null;
            // The wild card's tooltip is found by its body text; its title is compared next.
            Assert.True(Engine.RunUntil(() => (tooltip = UnityEngine.Object.FindObjectsOfType<CardTooltip>().FirstOrDefault(t => t.Text.text == "Use to make any card of this kind.")) != null), "no wild tooltip");
            Assert.Equal("Common Blue Wild Card", tooltip.Title.text);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void APortraitClickedInThePickerIsTakenByItsOK()
        {
            ClientController client = MainMenu();
            // The collection menu's Portraits tile; the other unlocked portrait's slug, clicked, comes to the centre.
            ClickCollectionTile("Menu_Portraits");
            Assert.True(Engine.RunUntil(() => PortraitSelectionUi.IsInstantiated && PortraitSelectionUi.Instance.gameObject.activeInHierarchy));
            PortraitSelectionUi picker = PortraitSelectionUi.Instance;
            // Single requires exactly one unlocked portrait other than the current one.
            PortraitSlug other = picker.PortraitScrollView.GetComponentsInChildren<PortraitSlug>().Single(s => !s.IsLocked && s.Art != client.Portrait);
            // The picker first centres the current portrait; the click waits for that.
            Assert.True(Engine.RunUntil(() => picker.PortraitScrollView.CurrentSlug?.Art == client.Portrait, 2));
            // The click is sent to the scroll view at the other slug's place.
            Pointer.Click(picker.PortraitScrollView.gameObject, over: other.gameObject);
            Assert.True(Engine.RunUntil(() => picker.PortraitScrollView.CurrentSlug == other && picker.OKButton.Instance.Interactable, 2));
            Pointer.Click(PlayMenuTests.OnTheScreen(picker.OKButton.Instance));
            // The client's portrait changes only through OK.
            Assert.True(Engine.RunUntil(() => client.Portrait == other.Art, 2));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ArtGalleryOpensACardsFullArt()
        {
            MainMenu();
            ClickCollectionTile("Menu_Gallery");
            ArtCollectionUi gallery = null;
            Assert.True(Engine.RunUntil(() => !ClientController.Instance.IsSceneChanging
                && (gallery = UnityEngine.Object.FindObjectOfType<ArtCollectionUi>()) != null && gallery.Cards.Count > 0));
            StandAloneClient.Frame();
            Pointer.Click(PlayMenuTests.OnTheScreen(gallery.Cards[0].GalleryButton));
            Assert.True(Engine.RunUntil(() => GalleryController.Instance.IsActive));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void FeaturedDecksShowReadOnlyInTheDeckManager()
        {
            ClientController client = MainMenu();
            // Featured decks must be on for the list below to contain one.
            Assert.True(client.DisplayFeaturedDecks);
            // Every 20th frame steps to the next deck index, wrapping by the deck count: with 4
            // decks it selects 0, 1, 2, 3, 0 and so on until the current slug is a featured deck.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.DeckButton);
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && DeckManager.Instance.DeckManagerScrollView.CurrentSlug != null));
            DeckManager manager = DeckManager.Instance;
            // The user steps through the list to a featured deck.
            int next = 0;
            Assert.True(Engine.RunUntil(() =>
            {
                if (manager.DeckManagerScrollView.CurrentSlug.IsFeatured)
                    return true;
                if (Time.frameCount % 20 == 0)
                    manager.DeckManagerScrollView.Select(next++ % client.DeckList.Count);
                return false;
            }));
            // A featured deck shows the view key on its edit button and cannot be deleted.
            Assert.True(Engine.RunUntil(() => manager.EditButton.Text == "DeckManager_View" && !manager.DeleteButton.Interactable));
            // Its stats dialog tells what a featured deck is, beside the deck's slug.
            Pointer.Click(PlayMenuTests.OnTheScreen(manager.DeckStatsButton));
            Assert.True(Engine.RunUntil(() => DeckStatsDialog.IsInstantiated && DeckStatsDialog.Instance.Deck.IsFeatured));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CollectionMenuTileShowsThePathsAndPowers()
        {
            MainMenu();
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.CollectionButton);
            MainMenuProxyButton[] tiles = null;
            Assert.True(Engine.RunUntil(() => CollectionBuffetPanel.IsInstantiated
                && (tiles = CollectionBuffetPanel.Instance.GetComponentsInChildren<MainMenuProxyButton>()).Length == 5));
            // Cards, packs, portraits, paths and powers, gallery.
            PlayMenuTests.ClickWhereItLies(tiles[3]);
            Assert.True(Engine.RunUntil(() => PathsPowersBandPanel.IsInstantiated
                && PathsPowersBandPanel.Instance.PathsScroll.GetComponentsInChildren<EditorPathCard>().Length > 0));
            // Mending Touch: its cost, then what it does, the cost said once.
            EditorPathCard mend = PathsPowersBandPanel.Instance.PowersScroll.GetComponentsInChildren<EditorPathCard>().Single(c => c.nameText.text == "MENDING TOUCH");
            Assert.Equal("❷: Restore 2 health to you.", System.Text.RegularExpressions.Regex.Replace(mend.cardText.text, "<[^>]*>", ""));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void QuestsDailyTabOpensTheWeeklyChest()
        {
            // The profile starts with 7 emblems, and opening the chest costs the weekly chest's
            // emblem cost.
            ClientController client = MainMenu(save => save.Emblems = 7);
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.MissionsButton);
            // The daily panel opens on Missions; one more frame lets its chest button be laid out
            // before the click.
            Assert.True(Engine.RunUntil(() => DailyMissionsPanel.Instance != null && DailyMissionsPanel.Instance.isActiveAndEnabled));
            StandAloneClient.Frame();
            Pointer.Click(PlayMenuTests.OnTheScreen(DailyMissionsPanel.Instance.WeeklyChestMission.OpenButton.Instance));
            // The chest's rewards show on the rewards screen once its opening has played.
            Assert.True(Engine.RunUntil(() => client.PlayerData.Emblems == 7 - client.GameSettings.WeeklyChestEmblemCost && RewardsController.IsInstantiated));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void OnlineTheGalleryFetchesTheFullArtFromTheServer()
        {
            using (var online = new OnlineSession())
            {
                // A new process is started for the online session before the program runs in
                // online mode.
                online.NewProcess();
                Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: false, maxFrames: 3600));

                // The login panel: e-mail, password, Login.
                MainMenu2 menu = MainMenu2.Instance;
                // The login-or-guest choice appears only on some runs; when it does, Login leads
                // to the login panel.
                if (menu.LoginOrContinueAsGuestPanel.IsActive)
                    menu.LoginOrContinueAsGuestPanel.LoginButton.Instance.Click();
                Assert.True(Engine.RunUntil(() => menu.LoginPanel.IsActive));
                menu.LoginPanel.EmailField.Instance.text = BrisaTec.Ccg.ServerStandIn.GameServer.Email;
                menu.LoginPanel.PasswordField.Instance.text = BrisaTec.Ccg.ServerStandIn.GameServer.Password;
                // One frame lets the fields take their text before Login is clicked.
                StandAloneClient.Frame();
                menu.LoginPanel.LoginButton.Instance.Click();
                Assert.True(Engine.RunUntil(() => ClientController.Instance.IsLoggedIn && ClientController.Instance.HasCollection
                    && ClientController.Instance.CurrentPanel == EPanel.Main, 20));

                // The gallery address of the server's game settings (which its login hands over on main).
                ClientController.Instance.GameSettings.GalleryUrlFormat = online.Server.Settings.GalleryUrlFormat;
                ClickCollectionTile("Menu_Gallery");
                ArtCollectionUi gallery = null;
                Assert.True(Engine.RunUntil(() => !ClientController.Instance.IsSceneChanging
                    && (gallery = UnityEngine.Object.FindObjectOfType<ArtCollectionUi>()) != null && gallery.Cards.Count > 0));
                StandAloneClient.Frame();
                Pointer.Click(PlayMenuTests.OnTheScreen(gallery.Cards[0].GalleryButton));
                // The full-size art is downloaded and cached under Gallery/<size>/.
                string cache = Path.Combine(Application.persistentDataPath, "Gallery");
                // The download counts as cached once any .dat file exists anywhere under the
                // Gallery folder.
                Assert.True(Engine.RunUntil(() => Directory.Exists(cache) && Directory.GetFiles(cache, "*.dat", SearchOption.AllDirectories).Length > 0, 20));
                StandAloneClient.AssertNoErrors();
            }
        }

        [Fact]
        public void QuestsAchievementClaimDeclinedAtTheCoinLimitCanBeClaimedAgain()
        {
            AchievementSlug slug = ClaimableAchievement((GUID)0x3a6f0c2d9e41b785ul, 50000);     // Achievement_WinGames: 30 gold
            // At the coin limit its Claim warns first; the user backs out (Cancel), and the Claim is offered again.
            Pointer.Click(PlayMenuTests.OnTheScreen(slug.ClaimButton.Instance));
            CoinLimitWarning warning = null;
            // The warning counts as shown once its object exists and the coin limit warning modal
            // is active.
            Assert.True(Engine.RunUntil(() => (warning = UnityEngine.Object.FindObjectOfType<CoinLimitWarning>()) != null && ModalStates.Instance.IsActive(ModalState.CointLimitWarning), 3), "no coin limit warning");
            Pointer.Click(PlayMenuTests.OnTheScreen(warning.CancelButton.Instance));
            StandAloneClient.Frame();
            // After Cancel, the Claim button is shown and clickable again.
            Assert.True(slug.ClaimButton.gameObject.activeInHierarchy && slug.ClaimButton.Instance.interactable, "the Claim stays disabled");
            // The 50000 gold is unchanged, so nothing was paid.
            Assert.Equal(50000, ClientController.Instance.Gold);
            StandAloneClient.AssertNoErrors();
        }
    }
}
