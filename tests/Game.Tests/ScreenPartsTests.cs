/*
 * Starts the client's whole program with no window and checks its screens as a user meets them.
 * Each test runs Program.Run, drives menus through their own buttons, toggles and the Escape key,
 * advances the engine with RunFrame or RunUntil, and asserts what shows. Shown reads the text a
 * button displays; AssertLabel checks that a localizing button's saved key maps to the expected
 * label. Errors are cleared first and checked with AssertNoErrors at the end.
 */
using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The parts the start's scene builders give the screens as their prefabs would (options tabs,
    /// button labels, the way out of a band panel), reached as a user reaches them: Program.Run,
    /// then the menus' own buttons and keys.
    /// </summary>
    [Collection("Engine")]
    public class ScreenPartsTests
    {
        /// <summary>The start stand-alone to the main menu on a welcomed profile.</summary>
        static ClientController Start()
        {
            // Engine.Fresh comes first, so no state is carried over from another test in the
            // Engine collection.
            Engine.Fresh();
            StandAloneClient.Welcomed();
            // The list is cleared under its lock before the run, so only errors logged from here
            // on count.
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            // The main menu is usable once player data and the deck list have arrived and no scene
            // change is under way; RunUntil gives up at its limit of 30.
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            return client;
        }

        static void Escape()
        {
            // The key is held for exactly one frame and then released, so the menus see a single
            // press.
            Input.SetKey(KeyCode.Escape, true);
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.Escape, false);
            // The condition never holds, so RunUntil only advances the engine to its limit of 1,
            // letting the menus finish reacting to the press.
            Engine.RunUntil(() => false, 1);
        }

        /// <summary>Escape opens the escape menu, its Options button the options panel.</summary>
        static OptionsPanel OpenOptions()
        {
            EscapeMenu escape = MainMenu2.Instance.EscapeMenu;
            Escape();
            Assert.True(escape.gameObject.activeInHierarchy, "the escape menu did not open");
            escape.Options.Instance.Click();
            Assert.True(Engine.RunUntil(() => OptionsPanel.Instance != null && OptionsPanel.Instance.gameObject.activeInHierarchy, 2));
            // One more frame passes after the panel turns active, before its pages are inspected.
            EngineLoop.RunFrame();
            return OptionsPanel.Instance;
        }

        /// <summary>The options panel's tab labelled with the key's text, clicked.</summary>
        static void PickTab(OptionsPanel options, string key)
        {
            // The ?. operator skips toggles that have no text label; Single fails unless exactly
            // one tab shows the localized text.
            Toggle tab = options.GetComponentsInChildren<Toggle>().Single(t => t.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text == Localization.Get(key));
            // The tab is clicked through its pointer handler, with an event on the current
            // EventSystem; one frame then lets the page switch.
            tab.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            EngineLoop.RunFrame();
        }

        /// <summary>The page of the options panel that shows; only one does.</summary>
        static XPanel ShownPage(OptionsPanel options)
        {
            // All five pages are gathered, inactive ones included, and exactly one of them must be
            // active in the hierarchy.
            return Assert.Single(new XPanel[]
            {
                options.GetComponentInChildren<OptionsGamePanel>(true), options.GetComponentInChildren<OptionsGraphicsPanel>(true),
                options.GetComponentInChildren<OptionsAudioPanel>(true), options.GetComponentInChildren<OptionsStreamingPanel>(true),
                options.GetComponentInChildren<OptionsNetworkPanel>(true),
            }.Where(page => page.gameObject.activeInHierarchy));
        }

        /// <summary>The label a button shows where the code sets none: its saved text, from the string table.</summary>
        static void AssertLabel(string expected, ProxyButton button)
        {
            Assert.True(button.LocalizeText);
            // The button's Text holds the key, not the label; the failure message names both the
            // button and the key.
            Assert.True(Localization.TryGet(button.Text, out string text), button.name + ": " + button.Text);
            Assert.Equal(expected, text);
        }

        /// <summary>The label a button shows: the text under its instance.</summary>
        static string Shown(ProxyButton button)
        {
            // Reads the first Text component under the button's instance.
            return button.Instance.GetComponentInChildren<Text>().text;
        }

        [Fact]
        public void TheWelcomeTheBoardsEscapeMenuAndTheMenusButtonsShowTheirLabels()
        {
            // A player of level 3 with a Maat step reached and a daily mission, not yet welcomed.
            GUID winGames = (GUID)0x01a4cbdae96f5655ul;
            Engine.Fresh();
            StandAloneClient.Welcomed(save =>
            {
                save.Difficulty = GameDifficulty.None;
                save.Level = 3;
                save.Maat = 100;
                save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
                // The refresh time is the last one that default GameSettings computes from now.
                save.DailyMissionCollection = new SDailyMissionStateCollection
                {
                    DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(winGames) },
                    LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow),
                };
            });
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;

            // The Welcome's Continue starts the first mission; the board's escape menu suspends it.
            Assert.True(Engine.RunUntil(() => WelcomePanel.IsInstantiated && WelcomePanel.Instance.gameObject.activeInHierarchy, 10));
            Assert.Equal("CONTINUE", Shown(WelcomePanel.Instance.ContinueButton));
            // Continue starts a game; the wait covers its start, the first turn and an empty
            // presentation queue, so the board's buttons can be used.
            WelcomePanel.Instance.ContinueButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted && GameController.Instance.HasTurnBegun
                && GamePerformer.Instance.PresentationQueueEmpty, 30), "no game started");
            // The board's menu button is found by name among all ProxyButtons, inactive ones
            // included; Single fails unless exactly one matches.
            UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance.Click();
            EngineLoop.RunFrame();
            // The escape menu is searched including inactive objects.
            EscapeMenu escape = UnityEngine.Object.FindObjectOfType<EscapeMenu>(true);
            Assert.Equal("SUSPEND", Shown(escape.Suspend));
            escape.Suspend.Instance.Click();
            // Suspend leads back to the menus; the wait needs the main menu loaded, no scene
            // change under way, and the Story panel shown.
            Assert.True(Engine.RunUntil(() => MainMenu2.Instance != null && !client.IsSceneChanging && StoryPanel.IsInstantiated && StoryPanel.Instance.IsActive(), 30), "no Story panel");
            MainMenu2 menu = MainMenu2.Instance;
            // Escape leaves the Story panel for the Play menu, then for the main menu, whose quick-launch panel resumes the mission.
            Escape();
            Escape();
            // Back on the main menu, the quick-launch panel must show within the limit of 5.
            Assert.True(Engine.RunUntil(() => client.CurrentPanel == EPanel.Main && menu.QuickLaunchPanel.IsActive(), 5), "no quick-launch panel");
            Assert.Equal("GO", Shown(menu.QuickLaunchPanel.GoButton));

            // The Quests band: the level and Maat rows' Claim, the daily tile's Reroll.
            PlayMenuTests.ClickWhereItLies(menu.PlayerProfile.MissionsButton);
            Assert.True(Engine.RunUntil(() => PlayerProgressionBandPanel.IsInstantiated && PlayerProgressionBandPanel.Instance.PlayerProgressionPanel != null));
            PlayerProgressionPanel quests = PlayerProgressionBandPanel.Instance.PlayerProgressionPanel;
            // Tabs are switched by setting isOn, and one client frame then builds the rows.
            quests.LevelsButton.isOn = true;
            StandAloneClient.Frame();
            // At level 3, the row for the level 2 reward must offer Claim.
            Assert.Equal("CLAIM", Shown(quests.GetComponentsInChildren<PlayerLevelSlug>().Single(row => row.RewardLevel == 2).ClaimButton));
            quests.MaatButton.isOn = true;
            MaatRewardSlug maat = null;
            // The Maat rows may take frames to appear; the first row whose Claim button is active
            // is kept in maat.
            Assert.True(Engine.RunUntil(() => (maat = quests.GetComponentsInChildren<MaatRewardSlug>().FirstOrDefault(row => row.ClaimButton.gameObject.activeInHierarchy)) != null, 3));
            Assert.Equal("CLAIM", Shown(maat.ClaimButton));
            quests.MissionsButton.isOn = true;
            StandAloneClient.Frame();
            // The tile is picked by winGames, and First fails if that tile is not shown.
            DailyMission mission = DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().First(m => m.Guid == winGames);
            // Reroll's label is read directly from the Text under the button.
            Assert.Equal("Reroll", mission.RerollButton.GetComponentInChildren<Text>().text);

            // The profile page's Edit Name, the portraits' OK, the deck list's Practice, the puzzles' OK.
            PlayMenuTests.ClickWhereItLies(menu.PlayerProfile.PortraitButton);
            Assert.True(Engine.RunUntil(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.isActiveAndEnabled));
            Assert.Equal("EDIT NAME", Shown(PlayerProfileDetailsPanel.Instance.EditNameButton));
            PlayMenuTests.ClickWhereItLies(menu.PlayerProfile.CollectionButton);
            Assert.True(Engine.RunUntil(() => CollectionBuffetPanel.IsInstantiated && CollectionBuffetPanel.Instance.gameObject.activeInHierarchy, 2));
            // The Portraits tile is matched by its exact text, while the Puzzle tile below is
            // matched only by how its text starts.
            PlayMenuTests.ClickWhereItLies(CollectionBuffetPanel.Instance.GetComponentsInChildren<MainMenuProxyButton>().Single(t => t.Text == Localization.Get("Menu_Portraits")));
            Assert.True(Engine.RunUntil(() => PortraitSelectionUi.IsInstantiated && PortraitSelectionUi.Instance.gameObject.activeInHierarchy, 2));
            Assert.Equal("OK", Shown(PortraitSelectionUi.Instance.OKButton));
            PlayMenuTests.ClickWhereItLies(menu.PlayerProfile.DeckButton);
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && DeckManager.Instance.gameObject.activeInHierarchy, 2));
            Assert.Equal("PRACTICE", Shown(DeckManager.Instance.PracticeButton));
            PlayMenuTests.ClickWhereItLies(menu.PlayerProfile.PlayButton);
            Assert.True(Engine.RunUntil(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy, 2));
            PlayMenuTests.ClickWhereItLies(PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>().Single(t => t.Text.StartsWith(Localization.Get("Menu_Puzzle"))));
            Assert.True(Engine.RunUntil(() => PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.gameObject.activeInHierarchy, 5));
            Assert.Equal("OK", Shown(PuzzlePanel.Instance.OKButton));
            // An error logged during any of the steps above fails the test.
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void OptionsTabsShowOnePageEachAndTheirControlsAnswer()
        {
            Start();
            OptionsPanel options = OpenOptions();
            // Only the toggles in a group are tabs; their labels must be these five, in this
            // order.
            Assert.Equal(new[] { "Game", "Graphics", "Audio", "Streaming", "Network" },
                options.GetComponentsInChildren<Toggle>().Where(t => t.group != null).Select(t => t.GetComponentInChildren<TMPro.TextMeshProUGUI>().text));
            // A newly opened panel shows the Game page.
            Assert.IsType<OptionsGamePanel>(ShownPage(options));

            PickTab(options, "Options_TabGraphics");
            OptionsGraphicsPanel graphics = Assert.IsType<OptionsGraphicsPanel>(ShownPage(options));
            // The cursor is set to 1 here, and after the panel is closed and opened again it must
            // still read 1.
            graphics.CursorDropdown.Value = 1;
            PickTab(options, "Options_TabAudio");
            OptionsAudioPanel audio = Assert.IsType<OptionsAudioPanel>(ShownPage(options));
            // There is one audio row for each EAudio value before Count.
            Assert.Equal((int)SettingsController.EAudio.Count, audio.Settings.Count);
            audio.Settings[1].Slider.value = 0.25f;
            // Moving the second slider changes the volume of the setting that row controls,
            // compared to 3 decimal places.
            Assert.Equal(0.25f, SettingsController.Instance.GetVolume(audio.Settings[1].AudioEnum), 3);
            PickTab(options, "Options_TabStreaming");
            OptionsStreamingPanel streaming = Assert.IsType<OptionsStreamingPanel>(ShownPage(options));
            AssertLabel("Link Twitch", streaming.LinkAccountButton);
            Assert.True(streaming.EnableStreaming.interactable);
            PickTab(options, "Options_TabNetwork");
            OptionsNetworkPanel network = Assert.IsType<OptionsNetworkPanel>(ShownPage(options));
            // The stand-alone toggle is on, since Start ran the program stand-alone.
            Assert.True(network.StandAloneToggle.isOn);
            network.StandAloneProfileDropdown.value = 1;
            // Picking another profile makes Apply usable.
            Assert.True(network.ApplyButton.Interactable);

            // Closed and opened again, it shows its game page and the game tab is picked.
            options.CloseButton.Instance.Click();
            EngineLoop.RunFrame();
            Assert.False(options.gameObject.activeInHierarchy);
            // The escape menu's Options button is clicked directly, and the frame after shows the
            // panel again.
            MainMenu2.Instance.EscapeMenu.Options.Instance.Click();
            EngineLoop.RunFrame();
            Assert.IsType<OptionsGamePanel>(ShownPage(options));
            PickTab(options, "Options_TabGraphics");
            // The cursor choice made before closing is kept.
            Assert.Equal(1, Assert.IsType<OptionsGraphicsPanel>(ShownPage(options)).CursorDropdown.Value);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void EscapeLeavesTheDeckListThePathsAndPowersAndThePortraits()
        {
            ClientController client = Start();
            // The profile's deck button opens the deck list; Escape leaves it for the main menu,
            // and the deck button opens it again.
            for (int time = 0; time < 2; time++)
            {
                PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.DeckButton);
                Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && DeckManager.Instance.gameObject.activeInHierarchy, 2));
                Assert.Equal(EPanel.DeckSelect, client.CurrentPanel);
                Escape();
                Assert.Equal(EPanel.Main, client.CurrentPanel);
                Assert.False(DeckManager.Instance.gameObject.activeInHierarchy);
                // Escape closes the deck list without opening the escape menu.
                Assert.False(MainMenu2.Instance.EscapeMenu.gameObject.activeInHierarchy);
            }

            // The collection menu's Paths and Powers and Portraits tiles; Escape leads back to the
            // collection menu, whose tiles open them again.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.CollectionButton);
            Assert.True(Engine.RunUntil(() => CollectionBuffetPanel.IsInstantiated && CollectionBuffetPanel.Instance.gameObject.activeInHierarchy, 2));
            // Paths and Powers comes twice with Portraits between, so reopening a panel after
            // another panel is also covered.
            foreach ((string title, Func<XPanel> panel) in new (string, Func<XPanel>)[]
            {
                ("Menu_PathsPowers", () => PathsPowersBandPanel.Instance), ("Menu_Portraits", () => PortraitSelectionUi.Instance),
                ("Menu_PathsPowers", () => PathsPowersBandPanel.Instance),
            })
            {
                // Tiles are matched by how their text starts.
                PlayMenuTests.ClickWhereItLies(CollectionBuffetPanel.Instance.GetComponentsInChildren<MainMenuProxyButton>().Single(t => t.Text.StartsWith(Localization.Get(title))));
                Assert.True(Engine.RunUntil(() => panel() != null && panel().gameObject.activeInHierarchy, 2), title);
                Escape();
                Assert.Equal(EPanel.CollectionMenu, client.CurrentPanel);
                // The closing panel may take frames to turn inactive, within the limit of 2.
                Assert.True(Engine.RunUntil(() => !panel().gameObject.activeInHierarchy, 2), title);
                Assert.True(CollectionBuffetPanel.Instance.gameObject.activeInHierarchy);
            }
            // From the collection menu, one more Escape reaches the main menu.
            Escape();
            Assert.Equal(EPanel.Main, client.CurrentPanel);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheQuickLaunchPanelShowsItsTitleFromTheStringTable()
        {
            Start();
            QuickLaunchPanel quickLaunch = MainMenu2.Instance.QuickLaunchPanel;
            Assert.True(Engine.RunUntil(() => quickLaunch.IsActive(), 5), "no quick-launch panel");
            // The menu is asked for its quick-launch info, so the title compared is the localized
            // form of the title key that info holds.
            MainMenu2.QuickLaunchInfo info = MainMenu2.Instance.GetQuickLaunchToDisplay();
            Assert.Equal(Localization.Get(info.Title), quickLaunch.TitleLabel.text);
            // Neither label may show the "missing string" text.
            Assert.DoesNotContain("missing string", quickLaunch.TitleLabel.text);
            Assert.DoesNotContain("missing string", quickLaunch.NameLabel.text);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheLoginTermsEscapeQuickLaunchAndFindPlayerButtonsShowTheirLabels()
        {
            // The session is disposed at the end of the using block, after the program has run in
            // it.
            using (OnlineSession online = new OnlineSession())
            {
                online.NewProcess();
                // Run with standAlone false must also return 0 and leave the login-or-guest panel
                // active.
                Assert.Equal(0, Program.Run(false, 3600));
                MainMenu2 menu = MainMenu2.Instance;
                Assert.True(menu.LoginOrContinueAsGuestPanel.IsActive);
                AssertLabel("Log In", menu.LoginOrContinueAsGuestPanel.LoginButton);
                menu.LoginOrContinueAsGuestPanel.LoginButton.Instance.Click();
                Assert.True(Engine.RunUntil(() => menu.LoginPanel.IsActive, 2));
                // Its e-mail and password fields show no prompt (none is saved).
                Assert.Equal("", menu.LoginPanel.EmailField.Instance.placeholder.GetComponent<Text>().text);
                Assert.Equal("", menu.LoginPanel.PasswordField.Instance.placeholder.GetComponent<Text>().text);
                AssertLabel("Log In", menu.LoginPanel.LoginButton);
                AssertLabel("Quit", menu.LoginPanel.QuitButton);
                AssertLabel("Log In", menu.LoginKnownUser.LoginButton);
                // Back returns to the login-or-guest panel.
                menu.LoginPanel.BackButton.Instance.Click();
                Assert.True(Engine.RunUntil(() => menu.LoginOrContinueAsGuestPanel.IsActive, 2));

                // Play as guest shows the terms; Agree makes the guest and shows the main menu.
                menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Instance.Click();
                TermsOfServicePrivacyPolicyDialog terms = menu.TermsOfServicePrivacyPolicyDialog;
                // The terms dialog may take up to the limit of 20 to show; one more frame passes
                // before its labels are read.
                Assert.True(Engine.RunUntil(() => terms.IsActive(), 20), "no terms dialog");
                EngineLoop.RunFrame();
                AssertLabel("Terms of Service", terms.TermsOfService);
                AssertLabel("Privacy Policy", terms.PrivacyPolicy);
                AssertLabel("BACK", terms.BackButton);
                AssertLabel("Agree", terms.AgreeButton);
                terms.AgreeButton.Instance.Click();
                ClientController client = ClientController.Instance;
                // Agree makes the guest; the wait needs a login, player data, the deck list and
                // the main panel.
                Assert.True(Engine.RunUntil(() => client.IsLoggedIn && client.HasPlayerData && client.HasDecklist && client.CurrentPanel == EPanel.Main, 20), "no main menu");

                // The quick-launch panel offers the first story mission.
                Assert.True(Engine.RunUntil(() => menu.QuickLaunchPanel.IsActive(), 5), "no quick-launch panel");
                AssertLabel("Go", menu.QuickLaunchPanel.GoButton);

                Escape();
                EscapeMenu escape = menu.EscapeMenu;
                Assert.True(escape.gameObject.activeInHierarchy);
                AssertLabel("Options", escape.Options);
                AssertLabel("Guide", escape.Guide);
                AssertLabel("Resume", escape.Resume);
                // Resume closes the escape menu, and the wait below confirms it.
                escape.Resume.Instance.Click();
                Assert.True(Engine.RunUntil(() => !escape.gameObject.activeInHierarchy, 2));

                // The community menu's Find Player button: the dialog's tabs show their names.
                PlayMenuTests.ClickWhereItLies(menu.PlayerProfile.SocialButton);
                Assert.True(Engine.RunUntil(() => CommunityPanel.IsInstantiated && CommunityPanel.Instance.gameObject.activeInHierarchy, 5), "no community panel");
                // This button is clicked with Pointer at its on-screen position.
                Pointer.Click(PlayMenuTests.OnTheScreen(CommunityPanel.Instance.FollowingFindPlayerButton.Instance));
                FindPlayerDialog dialog = null;
                // Without the inactive flag, FindObjectOfType finds only an active dialog; the
                // lambda keeps the match in dialog.
                Assert.True(Engine.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<FindPlayerDialog>()) != null && dialog.gameObject.activeInHierarchy, 5), "no find player dialog");
                // The dialog's tabs must show the localized FindPlayerTabAll and
                // FindPlayerTabOnline labels, in that order.
                Assert.Equal(new[] { Localization.Get("FindPlayerTabAll"), Localization.Get("FindPlayerTabOnline") },
                    dialog.TabContainer.GetComponentsInChildren<Toggle>().Select(tab => tab.GetComponentInChildren<TMPro.TextMeshProUGUI>().text));
                StandAloneClient.AssertNoErrors();
            }
        }
    }
}
