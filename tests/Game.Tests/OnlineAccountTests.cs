using System.Diagnostics;
using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The account and store jobs against the server program run in its own process, as the README
    /// runs it (with its switches), so nothing of the client's process set-up reaches the server:
    /// the start logs in as --login does, then the user clicks through the menus.
    /// </summary>
    [Collection("Engine")]
    public class OnlineAccountTests : IDisposable
    {
        /// <summary>
        /// The frame count passed to every Program.Run.
        /// </summary>
        private const int Frames = 3600;
        /// <summary>
        /// Null until StartServer runs, which is why Dispose uses ?.
        /// </summary>
        private ServerProgram server;

        private static MainMenu2 Menu { get { return MainMenu2.Instance; } }
        private static ClientController Client { get { return ClientController.Instance; } }

        /// <summary>The server program (dotnet GameServer.dll --port 0 and the switches), its errors read from its output.</summary>
        private sealed class ServerProgram : IDisposable
        {
            private readonly Process process;
            public readonly List<string> Errors = new List<string>();
            public readonly string BaseUrl;

            public ServerProgram(string home, string[] switches)
            {
                // No shell is used, and both output streams are redirected so the program's lines
                // can be read here.
                var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // The program run is the assembly that holds GameServer, taken from its own
                // location.
                start.ArgumentList.Add(typeof(GameServer).Assembly.Location);
                // --port 0 always comes first, followed by the caller's switches.
                foreach (string arg in new[] { "--port", "0" }.Concat(switches))
                    start.ArgumentList.Add(arg);
                // The server gets its own folder, server, under the engine's home.
                start.Environment["UNITY_STANDIN_HOME"] = Path.Combine(home, "server");
                process = Process.Start(start);
                process.ErrorDataReceived += (s, e) =>
                {
                    // Only stderr lines that start with [Error], [Exception] or [Assert] are kept.
                    // The handler runs on a reader thread, so it takes the same lock that
                    // AssertNoErrors reads under.
                    if (e.Data != null && (e.Data.StartsWith("[Error]") || e.Data.StartsWith("[Exception]") || e.Data.StartsWith("[Assert]")))
                        lock (Errors)
                            Errors.Add(e.Data);
                };
                // The startup line completes this once; TrySetResult ignores any later line that
                // matches.
                var url = new TaskCompletionSource<string>();
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null && e.Data.StartsWith("Game server stand-in on "))
                        url.TrySetResult(e.Data.Substring("Game server stand-in on ".Length));
                };
                // Reading starts only after both handlers are attached, so no early line is lost.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // If no startup line arrives within 60 seconds, the process is killed before the
                // test fails.
                if (!url.Task.Wait(60000))
                {
                    Dispose();
                    Assert.Fail("the server program did not start");
                }
                BaseUrl = url.Task.Result;
            }

            public void Dispose()
            {
                // The process is killed, waited for, then released.
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }

        /// <summary>
        /// Both URLs are captured at construction, because NewProcess overwrites them and Dispose
        /// must restore them.
        /// </summary>
        private readonly string siteConfigUrl = MTSingleton<ClientSettings>.Instance.SiteConfigUrl;
        private readonly string maintenanceStatusUrl = MTSingleton<ClientSettings>.Instance.MaintenanceModeStatusUrl;

        public OnlineAccountTests()
        {
            CardDatabase.Instantiate();
            // The discard only forces WorldDatabase.Instance to be created.
            _ = WorldDatabase.Instance;
        }

        public void Dispose()
        {
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = siteConfigUrl;
            settings.MaintenanceModeStatusUrl = maintenanceStatusUrl;
            // The cached server instances and the HTTP access are dropped, so the next test
            // fetches from its own URLs.
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            PaymentConfig.Reset();
            server?.Dispose();
        }

        /// <summary>The server program started with the switches, then a new process of the client pointed at it (its -SiteConfigUrl and -MaintenanceModeStatusUrl).</summary>
        private void StartServer(params string[] switches)
        {
            // Engine.Fresh returns the new home, and the server program is started inside it.
            string home = Engine.Fresh();
            server = new ServerProgram(home, switches);
            // fresh is false because Engine.Fresh has just run.
            NewProcess(false);
        }

        /// <summary>A later start of the client: the engine anew (PlayerPrefs kept when fresh is false).</summary>
        private void NewProcess(bool fresh = true)
        {
            // A fresh start makes a new engine; otherwise only the engine loop is reset, which
            // keeps PlayerPrefs such as a remembered login.
            if (fresh)
                Engine.Fresh();
            else
                EngineLoop.Reset();
            // The cached instances are cleared before the URLs change, so the next fetch goes to
            // this server.
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = server.BaseUrl + "SiteConfig";
            settings.MaintenanceModeStatusUrl = server.BaseUrl + "maintenancestatus.json";
            // Every open dialog is hidden by its token until no token is left.
            while (GameDialog.CurrentToken != 0)
                GameDialog.Hide(GameDialog.CurrentToken);
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
        }

        /// <summary>Nothing logged as an error on either side.</summary>
        private void AssertNoErrors()
        {
            StandAloneClient.AssertNoErrors();
            lock (server.Errors)
                Assert.True(server.Errors.Count == 0, "the server logged:\n" + string.Join("\n", server.Errors));
        }

        private static void Await(Func<bool> condition, string what)
        {
            // Every wait in this class allows 20 seconds.
            Assert.True(Engine.RunUntil(condition, 20), "no " + what);
        }

        [Fact]
        public void TheStoreSellsForGoldAndMythril()
        {
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            int gold = Client.Gold, mythril = Client.Mythril;
            int packs = Client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);

            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.StoreButton);
            StoreTile tile = null;
            // The tile is found by its display name, CardPackCore, once the store panel exists.
            Await(() => (tile = StorePanel.Instance?.GetComponentsInChildren<StoreTile>().FirstOrDefault(t => t.StoreDisplayData.Name == "CardPackCore")) != null, "store tile");
            tile.BuyGoldButton.Instance.Click();
            // The purchase is done when the tile stops purchasing and the inventory holds one more
            // core pack.
            Await(() => !tile.IsPurchasing && Client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack) == packs + 1, "the pack bought with gold");
            // A core pack costs 100 gold.
            Assert.Equal(gold - 100, Client.Gold);
            tile.BuyMythrilButton.Instance.Click();
            Await(() => !tile.IsPurchasing && Client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack) == packs + 2, "the pack bought with mythril");
            // Only a drop in mythril is checked, not the price.
            Assert.True(Client.Mythril < mythril);
            Assert.Null(GameDialog.CurrentText);
            AssertNoErrors();
        }

        /// <summary>As a user on the login panel: e-mail, password, remember me, Login.</summary>
        private static void TypeAndClickLogin(string email, string password, bool rememberMe = false)
        {
            // The login-or-guest panel, when shown, is passed through its Login button first.
            if (Menu.LoginOrContinueAsGuestPanel.IsActive)
                StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.LoginButton.Instance);
            Await(() => Menu.LoginPanel.IsActive, "login panel");
            Menu.LoginPanel.EmailField.Instance.text = email;
            Menu.LoginPanel.PasswordField.Instance.text = password;
            // The toggle is clicked only when its state differs from the one wanted, since each
            // click flips it.
            if (Menu.LoginPanel.RememberMeToggle.isOn != rememberMe)
                StandAloneClient.Click(Menu.LoginPanel.RememberMeToggle.Instance);
            // One frame runs between typing and the Login click.
            EngineLoop.RunFrame();
            StandAloneClient.Click(Menu.LoginPanel.LoginButton.Instance);
        }

        private static bool MainMenuShowsTheAccount()
        {
            return Client.IsLoggedIn && Client.HasPlayerData && Client.CurrentPanel == EPanel.Main;
        }

        [Fact]
        public void TheProgramsTwoFactorAccountAsksForTheCodeAgainAfterAWrongOne()
        {
            StartServer();
            // Run(false, Frames) starts the client without logging in, so the login is typed
            // through the panel.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            TypeAndClickLogin("twofactor@example.com", GameServer.Password);
            Await(() => Menu.TFAPanel.IsActive, "two-factor panel");
            EngineLoop.RunFrame();
            // The wrong code is entered after one frame with the panel shown.
            Menu.TFAPanel.PasscodeField.text = "111111";
            StandAloneClient.Click(Menu.TFAPanel.SubmitButton.Instance);
            // Asked again: the panel stays over a login still waiting for the code.
            Engine.RunUntil(() => GameDialog.CurrentText != null, 3);
            Assert.Null(GameDialog.CurrentText);
            Assert.True(Menu.TFAPanel.IsActive);
            // The login stays in the two-factor step, waiting for a code.
            Assert.Equal(ConnectionState.LoggingInTFA, Client.ConnectionState);

            Menu.TFAPanel.PasscodeField.text = ServerStandIn.Program.TwoFactorCode.ToString();
            StandAloneClient.Click(Menu.TFAPanel.SubmitButton.Instance);
            Await(MainMenuShowsTheAccount, "main menu after the code");
            Assert.Equal("TwoFactor", Client.PlayerData.Name);
            AssertNoErrors();
        }

        [Fact]
        public void TheProgramsAnnouncementShowsAtLogin()
        {
            StartServer("--announcement", "Patch notes", "New cards this week.");
            // Closed is a static flag, so it is cleared before the run that must show the panel.
            MainMenu2.CServerAnnouncementPanel.Closed = false;
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            Assert.True(Menu.ServerAnnouncements.IsActive, "no announcement");
            Assert.Equal("Patch notes", Menu.ServerAnnouncements.Title.text);
            // Title and text are the two values after --announcement.
            Assert.Equal("New cards this week.", Menu.ServerAnnouncements.Text.text);
            Menu.ServerAnnouncements.CloseButton.Instance.Click();
            AssertNoErrors();
        }

        [Fact]
        public void ARememberedLoginDuringMaintenanceShowsTheMessageThenTheKnownUsersName()
        {
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            // Remember me is on, so the next start tries the saved login by itself.
            TypeAndClickLogin(GameServer.Email, GameServer.Password, rememberMe: true);
            Await(MainMenuShowsTheAccount, "main menu");
            AssertNoErrors();

            // The server down for maintenance at the next start: the saved login fails with its message.
            server.Dispose();
            // A second server program is started with --maintenance and the message it should
            // report.
            server = new ServerProgram(Environment.GetEnvironmentVariable("UNITY_STANDIN_HOME"), new[] { "--maintenance", "Back in an hour." });
            // fresh is false, so PlayerPrefs and the remembered login survive into this start.
            NewProcess(false);
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            Await(() => GameDialog.CurrentText != null, "maintenance message");
            Assert.Equal("Back in an hour.", GameDialog.CurrentText);
            // The maintenance message is dismissed with the dialog's first button.
            Assert.True(StandAloneClient.ClickDialog(0));
            Await(() => Menu.LoginKnownUser.IsActive, "known user panel");
            // The known-user panel shows the name kept from the earlier login, although the client
            // is not logged in.
            Assert.Equal("ServerTester", Menu.LoginKnownUser.PlayerName.text);
            Assert.False(Client.IsLoggedIn);
            AssertNoErrors();
        }

        [Fact]
        public void ALoginWhoseStatusPageIsUnreachableShowsTheConnectionError()
        {
            StartServer();
            // -MaintenanceModeStatusUrl names a port nothing listens on.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // The listener stops at once, so the port is left free with no listener.
            listener.Stop();
            MTSingleton<ClientSettings>.Instance.MaintenanceModeStatusUrl = "http://127.0.0.1:" + port + "/maintenancestatus.json";
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            TypeAndClickLogin(GameServer.Email, GameServer.Password);
            Await(() => GameDialog.CurrentText != null, "error dialog");
            // An unreachable status page ends in the localized connect-failed text.
            Assert.Equal(Localization.Get("MainMenu_ConnectFailed"), GameDialog.CurrentText);
            Assert.False(Client.IsLoggedIn);
            AssertNoErrors();
        }

        /// <summary>The Quests band's levels tab: level 2's Claim, the rewards clicked through, then the missions tab's three daily missions (beside a breadcrumb the profile may have).</summary>
        private static void ClaimLevelTwoAndSeeTheDailyMissions()
        {
            int gold = Client.Gold;
            PlayerProgressionPanel quests = OnlineEconomyTests.QuestsTab(p => p.LevelsButton);
            // The level-2 claim pays 100 gold, and the wait ends when the client's gold shows it.
            OnlineEconomyTests.Claim<PlayerLevelSlug>(quests.LevelsPanel, 2, () => Client.Gold == gold + 100);
            quests.MissionsButton.isOn = true;
            // Only valid tiles of type Daily are counted, so other tiles on the tab do not change
            // the total.
            Await(() => DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().Count(m => m.Guid.IsValid && m.Data.Type == DailyMissionType.Daily) == SDailyMissionCollection.MaxDailyMissions, "the daily missions");
            Assert.True(Client.PlayerData.IsDailyMissionsUnlocked);
        }

        [Fact]
        public void TheLevelTwoRewardUnlocksTheDailyMissionsOnlineAndStandAlone()
        {
            // --level 2 makes the server's player level 2, so the same claim is available online.
            StartServer("--level", "2");
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            ClaimLevelTwoAndSeeTheDailyMissions();
            AssertNoErrors();

            // A local profile at level 2.
            Engine.Fresh();
            StandAloneClient.Welcomed(save => save.Level = 2);
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(true, Frames));
            ClaimLevelTwoAndSeeTheDailyMissions();
            // Kept in the profile.
            StandAloneClient.Frame();
            Assert.Equal(SDailyMissionCollection.MaxDailyMissions, StandAloneClient.Saved().DailyMissionCollection.DailyMissions.Count);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The main menu's profile, with the name shown.</summary>
        private static PlayerProfileDetailsPanel Profile()
        {
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PortraitButton);
            // The panel counts as open once its name field shows the player's name.
            Await(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.NameField.text == Client.PlayerData.Name, "the profile");
            return PlayerProfileDetailsPanel.Instance;
        }

        /// <summary>The profile's edit-name button, the name typed, OK.</summary>
        private static void Rename(PlayerProfileDetailsPanel profile, string name)
        {
            profile.EditNameButton.Instance.Click();
            Await(() => TextInputDialog.Instance != null, "the name dialog");
            TextInputDialog.Instance.Input.Instance.text = name;
            TextInputDialog.Instance.Buttons[0].Instance.Click();
            // The ChangingName dialog is already up right after OK.
            Assert.Equal(Localization.Get("ChangingName"), GameDialog.CurrentText);
            // Any text other than ChangingName, including no dialog, counts as the answer.
            Await(() => GameDialog.CurrentText != Localization.Get("ChangingName"), "the name's answer");
        }

        [Fact]
        public void TheProfileShowsTheFavouriteCardPickedAndKeepsTheOneRename()
        {
            var tideSprite = (GUID)0x0c701821c1b25f59ul;     // owned; DefaultPlayer's favourite is Ember Imp
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            Assert.Equal(GameServer.Email, Client.PlayerData.Email);

            // The collection: the card's info panel, its favourite button; back to the main menu.
            CraftingJobTests.OpenCraftingPanel(tideSprite);
            CardInfoPanel info = CardCollectionUi.Instance.CardInfoPanel;
            // The favourite button is clicked at its position on the screen.
            Pointer.Click(PlayMenuTests.OnTheScreen(info.FavoriteButton));
            Await(() => Client.FavoriteCard == tideSprite, "the favourite card");
            // Modal states are escaped one frame at a time until none is left.
            while (ModalStates.TryEscape())
                EngineLoop.RunFrame();
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.BackButton));
            // The wait covers the scene loaded, no scene change in progress and the main panel
            // shown.
            Await(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !Client.IsSceneChanging && Client.CurrentPanel == EPanel.Main, "the main menu");
            PlayerProfileDetailsPanel profile = Profile();
            // One profile entry must pair the FavoriteCard label with the card's localized name.
            Assert.Contains(profile.Details.content.GetComponentsInChildren<PlayerProfileDetailsEntry>(),
                e => e.Label.text == Localization.Get("FavoriteCard") && e.Value.text == Localization.Get(CardDatabase.Instance.GetCardData(tideSprite, "").name));

            // A rename, then a second one while the panel still offers it: the server keeps the first.
            Rename(profile, "Renamed");
            Assert.Null(GameDialog.CurrentText);
            Assert.Equal("Renamed", profile.NameField.text);
            // The second rename is refused with ErrorNameChangeUsed.
            Rename(profile, "Again");
            Assert.Equal(Localization.Get("ErrorNameChangeUsed"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            // A new client process logs in again, so the name shown comes from the server.
            NewProcess();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            profile = Profile();
            Assert.Equal("Renamed", profile.NameField.text);
            // After the one rename, the edit-name button is no longer shown.
            Assert.False(profile.EditNameButton.gameObject.activeSelf);
            AssertNoErrors();
        }

        /// <summary>The deck list: the main menu's deck button unless it shows already, until its buttons take clicks.</summary>
        private static DeckManager DeckList()
        {
            // The deck button is clicked only when the deck list is not already the current panel.
            if (Client.CurrentPanel != EPanel.DeckSelect)
                PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.DeckButton);
            // The list is ready once New takes clicks and a deck is shown as current.
            Await(() => DeckManager.Instance != null && DeckManager.Instance.NewButton.Interactable
                && DeckManager.Instance.DeckManagerScrollView.CurrentSlug != null, "the deck manager");
            return DeckManager.Instance;
        }

        /// <summary>The deck manager's New, then the editor's Save and Exit of the empty deck (OK to its prompt): back on the deck list.</summary>
        private static DBID SaveANewDeck()
        {
            DeckList().NewButton.Instance.Click();
            Await(() => OnlineEconomyTests.SceneShows("DeckEditor") && DeckEditorUi.Instance != null && !DeckEditorUi.Instance.CollectionUi.HasPendingFilterOperation, "the editor");
            // While the editor tutorial is active, each poll clicks the full-screen overlay.
            Await(() =>
            {
                if (!ModalStates.Instance.IsActive(ModalState.DeckEditorTutorial))
                    return true;
                FullScreenOverlay.Instance.Click();
                return false;
            }, "the tutorial's end");
            // The deck is taken before saving, since its Dbid identifies it back on the list.
            Deck made = DeckEditorUi.Instance.Deck;
            DeckEditorUi.Instance.OnSettingsSaveAndExitButtonClicked();
            // The save prompt is answered with its first button.
            Assert.True(StandAloneClient.ClickDialog(0));
            // Back on the deck list, the client must hold a digest of the new deck.
            Await(() => OnlineEconomyTests.SceneShows(Globals.MainMenu2SceneName) && Client.CurrentPanel == EPanel.DeckSelect && Client.HasDigest(made.Dbid), "the deck list");
            return made.Dbid;
        }

        [Fact]
        public void TwoNewDecksAreSavedAndTheLastDeckOfTheListDeleted()
        {
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            int decks = Client.DeckList.Count;
            SaveANewDeck();
            SaveANewDeck();
            Assert.Equal(decks + 2, Client.DeckList.Count);

            // The list's last deck: its Delete, OK.
            DeckManager manager = DeckList();
            // The last slug in child order is the one deleted.
            DeckSlug last = manager.DeckManagerScrollView.GetComponentsInChildren<DeckSlug>().Last();
            // The list is scrolled to that deck so its Delete can take the click.
            OnlineEconomyTests.ScrollTo(manager, last.Dbid);
            Await(() => OnlineEconomyTests.Clickable(manager.DeleteButton), "the deck's Delete");
            manager.DeleteButton.Instance.Click();
            Assert.True(StandAloneClient.ClickDialog(0));
            // Frame by frame, the list shows one of its decks as the current one.
            var noCurrent = new List<int>();
            // The condition is always false, so it runs for the full 2 seconds and records the
            // index of every frame that has no current slug.
            Engine.RunUntil(() =>
            {
                if (manager.DeckManagerScrollView.CurrentSlug == null)
                    noCurrent.Add(manager.DeckManagerScrollView.Current);
                return false;
            }, 2);
            Assert.Empty(noCurrent);
            Assert.False(Client.HasDigest(last.Dbid));
            Assert.Equal(decks + 1, Client.DeckList.Count);
            // The list shows a deck, the one before.
            Assert.NotNull(manager.DeckManagerScrollView.CurrentSlug);
            AssertNoErrors();
        }

        [Fact]
        public void TheDeckListOpenedAgainFromTheMainMenuLogsNothing()
        {
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            // A third deck: the list scrolls to it, between the other two.
            DBID made = SaveANewDeck();
            DeckManager manager = DeckList();
            Await(() => manager.DeckManagerScrollView.CurrentSlug.Dbid == made, "the new deck shown");
            // Escape to the main menu, then the deck button again: the list, left scrolled, is
            // emptied until its decks come.
            Await(() =>
            {
                Input.SetKey(KeyCode.Escape, true);
                EngineLoop.RunFrame();
                Input.SetKey(KeyCode.Escape, false);
                return Client.CurrentPanel == EPanel.Main;
            }, "the main menu");
            // The list is opened again, and AssertNoErrors checks that reopening logged nothing.
            DeckList();
            AssertNoErrors();
        }

        [Fact]
        public void TheDeckListLeftScrollingToItsLastDeckLogsNothingWhenOpenedAgain()
        {
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            // The list of the account's two decks settles on the first; a click on the other, the
            // last, scrolls the list to it, and a frame later the main menu, then the deck button again.
            DeckManager manager = DeckList();
            // 40 frames let the list of two settle, on index 0.
            for (int frame = 0; frame < 40; frame++)
                EngineLoop.RunFrame();
            Assert.Equal(0, manager.DeckManagerScrollView.Current);
            // The slug that is not current, the last one, is clicked.
            manager.DeckManagerScrollView.GetComponentsInChildren<DeckSlug>().Single(slug => slug != manager.DeckManagerScrollView.CurrentSlug)
                .OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            // Only one frame passes between the click and Escape, so the list is left while still
            // scrolling.
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.Escape, true);
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.Escape, false);
            Await(() => Client.CurrentPanel == EPanel.Main, "the main menu");
            DeckList();
            AssertNoErrors();
        }

        /// <summary>The Play menu's Casual 1v1 against an AI seat, which concedes; the end screen's main menu button.</summary>
        private static void WinACasualGame()
        {
            MainMenu2.Instance.MenuClick(EPanel.Casual1v1);
            Casual1v1Panel panel = null;
            Await(() => (panel = UnityEngine.Object.FindObjectOfType<Casual1v1Panel>()) != null && panel.IsActive() && panel.OkButton.Interactable, "the casual panel's Enter");
            panel.OkButton.Instance.Click();
            // The game must start and its first turn begin within 30 seconds.
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted && GameController.Instance.HasTurnBegun, 30), "no game started");
            GameController game = GameController.Instance;
            Await(() => GamePerformer.Instance.PresentationQueueEmpty, "the game's start shown");
            // The back player, the AI seat, concedes through the performer, so the user wins.
            GamePerformer.Instance.Perform(game.BackPlayer, GameAction.BuildConcede(game.BackPlayer, 0));
            Await(() =>
            {
                // While the rewards are shown and the overlay takes clicks, each poll clicks
                // through them, until the end screen's button panel is on.
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
                return game.winLoseController.LerpToggleButtonPanel.IsOn;
            }, "the end screen's buttons");
            // The left end-screen button leads back to the main menu scene with the casual panel
            // open.
            game.winLoseController.ButtonLeft.Instance.Click();
            Await(() => OnlineEconomyTests.SceneShows(Globals.MainMenu2SceneName) && Client.HasPlayerData && Client.CurrentPanel == EPanel.Casual1v1, "the casual panel");
            // Escape until the main menu shows.
            Await(() =>
            {
                Input.SetKey(KeyCode.Escape, true);
                EngineLoop.RunFrame();
                Input.SetKey(KeyCode.Escape, false);
                // Each Escape gets up to 1 second to reach the main panel before it is pressed
                // again.
                Engine.RunUntil(() => Client.CurrentPanel == EPanel.Main, 1);
                return Client.CurrentPanel == EPanel.Main;
            }, "the main menu");
        }

        /// <summary>The change-e-mail panel from the unverified notice's resend: the address typed, Submit; the message it gets, closed.</summary>
        private static string ChangeEmail(string email)
        {
            // The resend button on the unverified notice opens the change-e-mail panel.
            Menu.AccountUnverifiedPanel.ResendEmailButton.Instance.Click();
            Await(() => Menu.ChangeEmailPanel.IsActive, "change e-mail panel");
            Menu.ChangeEmailPanel.EmailField.Instance.text = email;
            Menu.ChangeEmailPanel.SubmitButton.Instance.Click();
            Await(() => Menu.MessageBox.IsActive, "message box");
            // The message text is read before closing the box, and then returned.
            string text = Menu.MessageBox.Text;
            Menu.MessageBox.Button0.Instance.Click();
            Await(() => !Menu.MessageBox.IsActive, "message box closed");
            // No other dialog may remain once the box is closed.
            Assert.Null(GameDialog.CurrentText);
            return text;
        }

        [Fact]
        public void AGuestSignsUpOnTheWebsiteThenChangesItsEmailAndHasTheVerificationSentAgain()
        {
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Instance);
            Await(() => Menu.TermsOfServicePrivacyPolicyDialog.IsActive(), "terms dialog");
            EngineLoop.RunFrame();
            // The terms are agreed one frame after the dialog shows, which finishes the guest
            // start.
            StandAloneClient.Click(Menu.TermsOfServicePrivacyPolicyDialog.AgreeButton.Instance);
            Await(MainMenuShowsTheAccount, "main menu as a guest");
            WinACasualGame();

            // A guest with a win: the register prompt, the register notice, its Register opens the website's sign-up.
            Await(() => Menu.RegisterPanel.IsActive, "register prompt");
            Menu.RegisterPanel.RegisterButton.Instance.Click();
            RegisterWarningPanel notice = null;
            Await(() => (notice = Menu.LoadInPanelParent.GetComponentInChildren<RegisterWarningPanel>()) != null && notice.IsActive(), "register notice");
            EngineLoop.RunFrame();
            notice.RegisterButton.Instance.Click();
            // The page the register button opened must be the server's guest sign-up.
            string page = Application.LastOpenedUrl;
            Assert.StartsWith(server.BaseUrl + "Account/RegisterGuest?", page);

            // In the browser: the form, the e-mail sent.
            using (var http = new System.Net.Http.HttpClient())
            {
                // A GET must return a form, and a POST with an e-mail must succeed, as a browser
                // would do.
                Assert.Contains("<form", http.GetStringAsync(page).Result);
                var posted = http.PostAsync(page, new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string> { { "email", "guest@example.com" } })).Result;
                Assert.True(posted.IsSuccessStatusCode);
            }

            // The game shows the address waiting for verification; the notice's resend opens the change-e-mail panel.
            Await(() => Menu.AccountUnverifiedPanel.IsActive && Client.PlayerData.Email == "guest@example.com", "unverified notice");
            // One more second of frames before the change-e-mail cases.
            Engine.RunUntil(() => false, 1);
            // An invalid address, an address already in use, and then a new address each bring
            // their own message.
            Assert.Equal(Localization.Get("InvalidEmail"), ChangeEmail("not an address"));
            Assert.Equal(Localization.Get(Globals.ErrorEmailInUseKey), ChangeEmail(GameServer.Email));
            Assert.Equal(Localization.GetFormatted("MainMenu_UnverifiedDesc", "new@example.com"), ChangeEmail("new@example.com"));

            // The profile's registration-pending notice sends the verification again.
            GuestAccountRegisterPendingButton pending = Menu.PlayerProfile.GetComponentInChildren<GuestAccountRegisterPendingButton>();
            // The pending notice names the changed address.
            Assert.Equal(Localization.GetFormatted("MainMenu_GuestRegisterPending", "new@example.com"), pending.Label.text);
            pending.ResendButton.Instance.Click();
            Await(() => GameDialog.CurrentText != null, "dialog after resending");
            // The resend is answered with the unverified description for the new address.
            Assert.Equal(Localization.GetFormatted("MainMenu_UnverifiedDesc", "new@example.com"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            AssertNoErrors();
        }
    }
}
