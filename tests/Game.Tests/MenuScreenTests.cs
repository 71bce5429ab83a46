/*
 * Drives the start's menus end to end: each test starts the program stand-alone, clicks through
 * screens with helpers that run engine frames between clicks, and asserts on what the screens
 * show. Restart tests pass the same home directory to a second Start to check that saved choices
 * are applied. Singletons such as MainMenu2.Instance and OptionsPanel.Instance, PlayerPrefs and
 * the StandAloneClient error list are shared across steps, so Start must come before any other
 * helper. Most tests end with AssertNoErrors. The tests share the "Engine" xUnit collection, so
 * they do not run in parallel.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The start's menus opened as a user opens them (Program.Run stand-alone, then the menus'
    /// own buttons): each screen shows what its code finds, and nothing logs an error.
    /// </summary>
    [Collection("Engine")]
    public class MenuScreenTests
    {
        /// <summary>The start reaches the main menu stand-alone on a welcomed profile (home: a new start on the same saved data).</summary>
        static void Start(string home = null)
        {
            // With no home, the engine is made fresh and the profile welcomed. With a home, the
            // environment variable is set and the loop reset, so the next Run reads the same saved
            // data as a new process would.
            if (home == null)
            {
                Engine.Fresh();
                StandAloneClient.Welcomed();
            }
            else
            {
                Environment.SetEnvironmentVariable("UNITY_STANDIN_HOME", home);
                EngineLoop.Reset();
            }
            // Errors from earlier runs are cleared, so AssertNoErrors judges only this start.
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            // The run must return 0 within at most 3600 frames.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
        }

        /// <summary>The TopBar's settings button opens the escape menu, its Options button the panel on its game page, then another page's tab.</summary>
        static T OpenOptions<T>() where T : XPanel
        {
            // The panel is opened only when it is not already shown, so the helper can be called
            // again for another page without closing anything.
            if (OptionsPanel.Instance == null || !OptionsPanel.Instance.gameObject.activeInHierarchy)
            {
                if (!MainMenu2.Instance.EscapeMenu.gameObject.activeInHierarchy)
                    MainMenu2.Instance.OnBackButtonPressed();
                EngineLoop.RunFrame();
                MainMenu2.Instance.EscapeMenu.Options.Instance.Click();
                EngineLoop.RunFrame();
            }
            // Inactive children are searched (true), because every page but the current one is
            // inactive.
            T page = OptionsPanel.Instance.GetComponentInChildren<T>(true);
            // The game page is the one the panel opens on. Any other page is activated and shown,
            // and a frame is run so it lays out before the caller reads it.
            if (!(page is OptionsGamePanel))
            {
                page.gameObject.SetActive(true);
                page.Show();
                EngineLoop.RunFrame();
            }
            return page;
        }

        /// <summary>No label of the screen shows a string the table lacks.</summary>
        static void AssertNoRawKeys(Component screen)
        {
            foreach (Text text in screen.GetComponentsInChildren<Text>())
                Assert.DoesNotContain("missing string", text.text);
            foreach (TMPro.TMP_Text text in screen.GetComponentsInChildren<TMPro.TMP_Text>())
                Assert.DoesNotContain("missing string", text.text);
            // A localized button must have a key that Localization finds; an empty text passes.
            // The message names the button and its text.
            foreach (ProxyButton button in screen.GetComponentsInChildren<ProxyButton>())
                Assert.True(!button.LocalizeText || string.IsNullOrEmpty(button.Text) || Localization.TryGet(button.Text, out _), button.name + ": " + button.Text);
        }

        /// <summary>A click on the dropdown opens its list of options; a click on one of its items picks it and closes the list.</summary>
        internal static void Pick(Dropdown dropdown, int index)
        {
            // After the click, the only Toggles under the dropdown are its list items. Their
            // labels must match the options in order, and no Toggle may be left once an item is
            // picked, which shows the list closed.
            Pointer.Click(dropdown.gameObject);
            Toggle[] items = dropdown.GetComponentsInChildren<Toggle>();
            Assert.Equal(dropdown.options.Select(o => o.text), items.Select(item => item.GetComponentInChildren<Text>().text));
            Pointer.Click(items[index].gameObject);
            Assert.Equal(index, dropdown.value);
            Assert.Empty(dropdown.GetComponentsInChildren<Toggle>());
        }

        static void CloseOptions()
        {
            // The frame after the click lets the panel go inactive before the next OpenOptions
            // checks activeInHierarchy.
            OptionsPanel.Instance.CloseButton.Instance.Click();
            EngineLoop.RunFrame();
        }

        [Fact]
        public void ResetGamesAndResetWarningsAnswerEveryTime()
        {
            Start();
            OptionsGamePanel game = OpenOptions<OptionsGamePanel>();
            // Running twice, with the panel closed and reopened between passes, shows that both
            // buttons still answer a second time.
            for (int time = 0; time < 2; time++)
            {
                // The key is set so the reset has something to remove.
                PlayerPrefs.SetString("CoinLimitWarningHide", "x");
                game.ResetWarningsButton.Instance.Click();
                Assert.Equal(Localization.Get("Reset"), GameDialog.CurrentText);
                // ClickDialog(0) answers the shown dialog with its first button and returns true
                // only when it clicked one.
                Assert.True(StandAloneClient.ClickDialog(0));
                Assert.False(PlayerPrefs.HasKey("CoinLimitWarningHide"));

                game.ResetGamesButton.Instance.Click();
                Assert.Equal(Localization.Get("ResetGamesDialogMessage"), GameDialog.CurrentText);
                Assert.True(StandAloneClient.ClickDialog(0));
                Assert.Equal(Localization.Get("Success"), GameDialog.CurrentText);
                // The Success dialog must close, leaving CurrentToken 0, within 3, with the button
                // usable again.
                Assert.True(Engine.RunUntil(() => GameDialog.CurrentToken == 0, 3));
                Assert.True(game.ResetGamesButton.Interactable);
                CloseOptions();
                game = OpenOptions<OptionsGamePanel>();
            }
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void SavedQualitySettingsApplyAtANewStartAndStreamingCanBeSwitched()
        {
            // Fresh returns the home directory that both starts share.
            string home = Engine.Fresh();
            Start(home);
            OpenOptions<OptionsGraphicsPanel>().SoftParticlesToggle.isOn = true;
            OptionsStreamingPanel streaming = OpenOptions<OptionsStreamingPanel>();
            Assert.True(streaming.EnableStreaming.interactable);
            // Shown off while no Twitch account is linked; the player switches it on and off again.
            streaming.EnableStreaming.isOn = true;
            streaming.EnableStreaming.isOn = false;

            // A new process begins with the engine's own quality settings.
            QualitySettings.softParticles = false;
            Start(home);
            Assert.True(QualitySettings.softParticles);
            // Streaming was switched on and back off, so it must still be off after the restart.
            Assert.False(TwitchOverlayController.Instance.IsStreamingEnabled);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheOptionsPagesKeepTheirSettingsForANewStart()
        {
            string home = Engine.Fresh();
            Start(home);
            OptionsGraphicsPanel graphics = OpenOptions<OptionsGraphicsPanel>();
            // The label is checked before picking, so index 1 is known to be the system cursor.
            Assert.Equal("System cursor", graphics.CursorDropdown.Instance.options[1].text);
            Pick(graphics.CursorDropdown.Instance, 1);
            OptionsAudioPanel audio = OpenOptions<OptionsAudioPanel>();
            // One audio row for each EAudio value below Count.
            Assert.Equal((int)SettingsController.EAudio.Count, audio.Settings.Count);
            AssertNoRawKeys(OptionsPanel.Instance);
            AssertNoRawKeys(MainMenu2.Instance);
            audio.ClosedCaptionToggle.isOn = true;
            // The current screen size must appear among the resolution options, formatted with
            // ResolutionFmt.
            Assert.Contains(Localization.GetFormatted("ResolutionFmt", Screen.width, Screen.height), graphics.ResolutionDropdown.Instance.options.Select(o => o.text));
            OptionsGamePanel game = OpenOptions<OptionsGamePanel>();
            Assert.Equal("English", game.LocaleDropdown.Instance.options[0].text);
            game.SmoothScrollToggle.isOn = false;
            CloseOptions();
            // The network page lists the local profiles; picking one makes Apply clickable.
            OptionsNetworkPanel network = OpenOptions<OptionsNetworkPanel>();
            // Only the first Profiles.Length options are compared, in order; more options may
            // follow them.
            Assert.Equal(BrisaTec.Ccg.Start.SettingsShapes.Profiles, network.StandAloneProfileDropdown.options.Take(BrisaTec.Ccg.Start.SettingsShapes.Profiles.Length).Select(o => o.text));
            // Index 2 is picked, and after Apply the run waits until the player data is named
            // Player3.
            Pick(network.StandAloneProfileDropdown, 2);
            Assert.True(network.ApplyButton.Interactable);
            network.ApplyButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => ClientController.Instance.HasPlayerData && ClientController.Instance.PlayerData.Name == "Player3"));

            // A restart on the same home must keep the profile and all four page choices.
            Start(home);
            Assert.Equal("Player3", ClientController.Instance.PlayerData.Name);
            Assert.Equal(1, OpenOptions<OptionsGraphicsPanel>().CursorDropdown.Value);
            Assert.True(OpenOptions<OptionsAudioPanel>().ClosedCaptionToggle.isOn);
            Assert.False(OpenOptions<OptionsGamePanel>().SmoothScrollToggle.isOn);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ANewResolutionIsConfirmedByTheDelayedPromptItsNoRestoresTheOldSizeAndAKeptOneFitsTheBoard()
        {
            Start();
            OptionsGraphicsPanel graphics = OpenOptions<OptionsGraphicsPanel>();
            // The original size is kept for the No answer and for the finally block.
            int width = Screen.width, height = Screen.height;
            Pick(graphics.ResolutionDropdown.Instance, 1);
            // Yes on the first prompt changes the size at once and hides the graphics page.
            graphics.ResolutionApplyButton.Instance.Click();
            Assert.Equal(Localization.Get("ChangeResolutionPrompt"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            Assert.NotEqual(width, Screen.width);
            Assert.False(graphics.IsActive());
            // Nothing of the answered question shows while the next waits: the prompt shows after its 10 s delay; its No restores the old size.
            Assert.Empty(UnityEngine.Object.FindObjectOfType<GameDialog>().GetComponentsInChildren<Graphic>());
            Assert.Equal(Localization.Get("AcceptResolutionPrompt"), GameDialog.CurrentText);
            // RunUntil keeps trying ClickDialog(1) until the delayed accept prompt can be clicked,
            // up to 30. Its No must restore the old size, remove ResolutionPending and show the
            // page again with no dialog left.
            Assert.True(Engine.RunUntil(() => StandAloneClient.ClickDialog(1), 30));
            Assert.Equal((width, height), (Screen.width, Screen.height));
            Assert.False(PlayerPrefs.HasKey("ResolutionPending"));
            Assert.True(graphics.IsActive() && graphics.gameObject.activeInHierarchy);
            Assert.Equal(0, GameDialog.CurrentToken);
            // Both answered Yes, 1280x720 stays: on a board then, End Turn and the end screen's buttons lie on the screen, reached first there.
            try
            {
                // If no option matches 1280x720, FindIndex gives -1 and Pick fails.
                Pick(graphics.ResolutionDropdown.Instance, graphics.ResolutionDropdown.Instance.options.FindIndex(o => o.text == Localization.GetFormatted("ResolutionFmt", 1280, 720)));
                graphics.ResolutionApplyButton.Instance.Click();
                // Two Yes answers: the immediate one, then one on the delayed accept prompt once
                // it appears.
                Assert.True(StandAloneClient.ClickDialog(0) && Engine.RunUntil(() => StandAloneClient.ClickDialog(0), 30));
                Assert.Equal((1280, 720), (Screen.width, Screen.height));
                CloseOptions();
                GameController game = PlayMenuTests.BrawlStarted();
                Assert.True(Engine.RunUntil(() => BoardTests.UsersTurn(game), 60));
                // The turn number is kept so that the End Turn click can be shown to advance it.
                int turn = game.SGame.Turn;
                Pointer.Click(BoardCreatureTests.OnScreen(game.LocalPlayer.endTurnButton));
                Assert.True(Engine.RunUntil(() => game.SGame.Turn > turn, 10), "End Turn did not end the turn");
                PlayMenuTests.OpponentConcedes(game);
                PlayMenuTests.EndScreenAndBackToTheMenu(game);
            }
            finally
            {
                // Restores the original size in full screen even when the test fails, so later
                // tests start at that size.
                Screen.SetResolution(width, height, true);
            }
        }

        [Fact]
        public void TheGuideShowsOneTabAtATimeWithItsGlossaryAndRules()
        {
            Start();
            // Back opens the escape menu that holds the Guide button.
            MainMenu2.Instance.OnBackButtonPressed();
            EngineLoop.RunFrame();
            MainMenu2.Instance.EscapeMenu.Guide.Instance.Click();
            GuidePanel guide = MainMenu2.Instance.EscapeMenu.GetComponentInChildren<GuidePanel>();
            // Four glossary entries, inactive ones included.
            Assert.Equal(4, guide.Glossary.GetComponentsInChildren<GuideKeywordEntry>(true).Length);

            // The Rules tab shows the rules in place of the glossary.
            Toggle[] tabs = guide.TabContainer.GetComponentsInChildren<Toggle>();
            Assert.Equal(Localization.Get("GuideTabRules"), tabs[1].GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            tabs[1].isOn = true;
            // The glossary must hide within 2 of the tab switch. The rules then show, with
            // GuideRules1 as the text of the first entry.
            Assert.True(Engine.RunUntil(() => !guide.Glossary.gameObject.activeSelf, 2));
            Assert.True(guide.Rules.gameObject.activeSelf);
            Assert.Equal(Localization.Get("GuideRules1"), guide.Rules.GetComponentInChildren<GuideEntry>().Text.text);
            AssertNoRawKeys(guide);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheMainMenuRollsTheCreditsPageByPage()
        {
            Start();
            Credits credits = MainMenu2.Instance.CreditsPanel;
            // Waits until the expected first name is shown, then checks the title and the second
            // name on that same page.
            Assert.True(Engine.RunUntil(() => credits.Names[0].text == "Alden Royce"));
            Assert.Equal("Programming", credits.Title.text);
            Assert.Equal("Corin Vale", credits.Names[1].text);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheCasualPanelHoldsItsLoadingTips()
        {
            Start();
            PlayMenuTests.ClickTile("Menu_Casual1v1");
            // A condition that is never true just runs frames for 1, letting the panel open.
            Engine.RunUntil(() => false, 1);
            LoadingTipsController tips = Casual1v1Panel.Instance.LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();
            Assert.NotNull(tips);
            // Tips stay hidden until ShowLoadingTips is called; one frame later the text must be
            // one of LoadingTip_1 to LoadingTip_4.
            Assert.False(tips.IsShowing);
            AssertNoRawKeys(Casual1v1Panel.Instance);
            AssertNoRawKeys(MainMenu2.Instance.PlayerProfile);
            // Shown while the player waits in the queue: a tip from the data.
            tips.ShowLoadingTips();
            EngineLoop.RunFrame();
            Assert.Contains(tips.LoadingTipText1.text, Enumerable.Range(1, 4).Select(i => Localization.Get("LoadingTip_" + i)));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheRankedPanelOpensFromThePlayMenu()
        {
            Start();
            PlayMenuTests.ClickTile("Menu_Ranked");
            EngineLoop.RunFrame();
            Assert.Equal(EPanel.Ranked, ClientController.Instance.CurrentPanel);
            RankedPanel ranked = RankedPanel.Instance;
            // The Overview tab starts on. After switching to Ladders and then Action and running a
            // frame, the Action panel must be active.
            Assert.True(ranked.OverviewButton.isOn);
            Assert.Equal(Localization.Get("RankedTabOverview"), ranked.OverviewButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            AssertNoRawKeys(ranked);
            ranked.LaddersButton.isOn = true;
            ranked.ActionButton.isOn = true;
            EngineLoop.RunFrame();
            Assert.True(ranked.ActionPanel.gameObject.activeSelf);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            Start();
            MainMenu2.Instance.OnBackButtonPressed();
            EngineLoop.RunFrame();
            EscapeMenu escape = MainMenu2.Instance.EscapeMenu;
            escape.Suspend.Instance.Click();
            // Frames run for 1 after the Suspend click, after which QuitRequested must be set.
            Engine.RunUntil(() => false, 1);
            Assert.True(EngineLoop.QuitRequested);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheMainMenuOpensTheTutorialMenuWhereALessonWonUnlocksTheNext()
        {
            Start();
            Pointer.Click(PlayMenuTests.OnTheScreen(MainMenu2.Instance.PlayerProfile.transform.Find("Lessons")));
            // Waits for the tutorial menu to exist and the scene change to end before reading it.
            Assert.True(Engine.RunUntil(() => UnityEngine.Object.FindObjectOfType<TutorialMenuController>() != null && !ClientController.Instance.IsSceneChanging));
            TutorialMenuController menu = UnityEngine.Object.FindObjectOfType<TutorialMenuController>();
            Assert.True(menu.LessonCarousels[0].activeSelf);
            // On a fresh profile only the first lesson carousel shows, and no lesson is marked
            // complete.
            Assert.DoesNotContain(menu.CompletionMarks, m => m.activeSelf);
            StandAloneClient.AssertNoErrors();

            // Play starts the first lesson; its opponent gives up.
            Pointer.Click(PlayMenuTests.OnTheScreen(menu.transform.Find("Play").GetComponent<XButton>()));
            // Waits until the game has started, its turn has begun and the presentation queue is
            // empty before the back player's concede is performed directly.
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted && GameController.Instance.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            GameController game = GameController.Instance;
            Player back = game.BackPlayer;
            GamePerformer.Instance.Perform(back, GameAction.BuildConcede(back, 0));
            Assert.True(Engine.RunUntil(() => game.winLoseController.LerpToggleButtonPanel.IsOn, 30));
            // The end screen's left button returns to the tutorial menu.
            game.winLoseController.ButtonLeft.Instance.Click();

            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.TutorialMenuSceneName && !ClientController.Instance.IsSceneChanging, 30));
            EngineLoop.RunFrame();
            // The scene was loaded again, so the menu is looked up anew. Winning moves the level
            // to Attack, marks the first lesson and shows the second carousel.
            menu = UnityEngine.Object.FindObjectOfType<TutorialMenuController>();
            Assert.Equal(TutorialLevel.Attack, TutorialMenuController.GetTutorialLevel());
            Assert.True(menu.CompletionMarks[0].activeSelf);
            Assert.True(menu.LessonCarousels[1].activeSelf);

            // Back returns to the main menu.
            Pointer.Click(PlayMenuTests.OnTheScreen(menu.transform.Find("Back").GetComponent<XButton>()));
            // Back must reach the main menu scene with MainMenu2 built, and one more frame leaves
            // Main as the current panel.
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && MainMenu2.IsInstantiated && !ClientController.Instance.IsSceneChanging, 30));
            EngineLoop.RunFrame();
            Assert.Equal(EPanel.Main, ClientController.Instance.CurrentPanel);
            StandAloneClient.AssertNoErrors();
        }
    }
}
