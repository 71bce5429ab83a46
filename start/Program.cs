// The start: does the host's part of running the client (scenes, asset bundles, frames) and runs it from its first scene to the main menu.
using System;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Start
{
    /// <summary>
    /// Usage: Start [--standalone | --login EMAIL PASSWORD [--code CODE] [--queue Versus|Ranked|TwoHG [--concede TURN]]] [--frames N] [-SiteConfigUrl URL -MaintenanceModeStatusUrl URL]
    /// Loads InitialLoad and runs frames until MainMenu2's login panel (or, with a remembered
    /// login, the main menu; with a saved browser login, its resumed "Connecting..." box) shows.
    /// With --standalone it
    /// then switches the network options to stand-alone as a user does (escape menu, Options, the
    /// network page's toggle, Apply) and runs until the main menu shows the local profile. With
    /// --login it types the e-mail and password into the login panel, clicks Login (with --code, types
    /// the two-factor code into the code panel and clicks Submit), and runs until
    /// the main menu shows the account's data (the server named by ClientSettings' URLs); with
    /// --queue it then plays an online game of that match type to its end screen (Program.Queue.cs).
    /// Exits 0 on success, 1 if a step is not reached within the frame budget.
    /// </summary>
    public static partial class Program
    {
        static int Main(string[] args)
        {
            bool standAlone = args.Contains("--standalone");
            int maxFrames = 3600;
            int i = Array.IndexOf(args, "--frames");
            if (i >= 0 && i + 1 < args.Length)
                int.TryParse(args[i + 1], out maxFrames);
            int login = Array.IndexOf(args, "--login");
            if (login >= 0)
            {
                if (login + 2 >= args.Length)
                {
                    Console.Error.WriteLine("--login takes EMAIL PASSWORD");
                    return 2;
                }
                int queue = Array.IndexOf(args, "--queue");
                MatchType matchType = MatchType.None;
                if (queue >= 0 && (queue + 1 >= args.Length || !Enum.TryParse(args[queue + 1], out matchType) || !QueueTiles.ContainsKey(matchType)))
                {
                    Console.Error.WriteLine("--queue takes " + string.Join(", ", QueueTiles.Keys));
                    return 2;
                }
                int concede = -1;
                i = Array.IndexOf(args, "--concede");
                if (i >= 0 && (i + 1 >= args.Length || !int.TryParse(args[i + 1], out concede) || concede < 0))
                {
                    Console.Error.WriteLine("--concede takes the turn to concede on (0 the first)");
                    return 2;
                }
                i = Array.IndexOf(args, "--code");
                int started = Run(args[login + 1], args[login + 2], maxFrames, i >= 0 && i + 1 < args.Length ? args[i + 1] : null);
                return started != 0 || queue < 0 ? started : Queue(matchType, concede, maxFrames);
            }
            return Run(standAlone, maxFrames);
        }

        /// <summary>
        /// The start online: as a user, the login panel's e-mail and password, then Login; 0 once
        /// the main menu shows the account's data.
        /// </summary>
        public static int Run(string email, string password, int maxFrames, string code = null)
        {
            int started = Run(false, maxFrames);
            if (started != 0)
                return started;
            MainMenu2 menu = MainMenu2.Instance;
            // The user clicks a resumed browser login's Cancel to get the login panels back.
            if (ResumedLoginShows())
                UnityEngine.Object.FindObjectOfType<GameDialog>().Buttons[0].Instance.Click();
            if (menu.LoginOrContinueAsGuestPanel.IsActive)
                menu.LoginOrContinueAsGuestPanel.LoginButton.Instance.Click();
            else if (menu.LoginKnownUser.IsActive)
                menu.LoginKnownUser.SwitchUserButton.Instance.Click();
            if (!EngineLoop.RunUntil(() => menu.LoginPanel.IsActive, maxFrames))
                return Fail("the login panel did not show");

            menu.LoginPanel.EmailField.Instance.text = email;
            menu.LoginPanel.PasswordField.Instance.text = password;
            EngineLoop.RunFrame();
            if (!menu.LoginPanel.LoginButton.Interactable)
                return Fail("Login did not become clickable after the e-mail and password were typed");
            menu.LoginPanel.LoginButton.Instance.Click();
            XDebug.Log("Start: logging in as {0} to {1}", email, MTSingleton<ClientSettings>.Instance.SiteConfigUrl);
            if (code != null)
            {
                if (!EngineLoop.RunUntil(() => menu.TFAPanel.IsActive, maxFrames))
                    return Fail("the two-factor code panel did not show");
                EngineLoop.RunFrame();
                menu.TFAPanel.PasscodeField.text = code;
                menu.TFAPanel.SubmitButton.Instance.Click();
                XDebug.Log("Start: two-factor code submitted");
            }

            if (!EngineLoop.RunUntil(() => MainMenuShows() || GameDialog.CurrentText != null, maxFrames) || !MainMenuShows())
                return Fail("the main menu did not show the account within " + maxFrames + " frames after Login (" + GameDialog.CurrentText + ")");
            XDebug.Log("Start: main menu shows ({0}) after {1} frames, logged in to {2}", ClientController.Instance.CurrentPanel, Time.frameCount,
                ClientController.Instance.ServerAddress);
            PrintProfile();
            return Exit(0);
        }

        /// <summary>The start in the running engine: 0 once the login panel (or, stand-alone, the main menu) shows.</summary>
        public static int Run(bool standAlone, int maxFrames)
        {
            Bundles.Write(Scenes.Names);
            Scenes.RegisterAll();
            SceneManager.sceneLoaded += (scene, mode) => XDebug.Log("Start: scene {0} loaded ({1})", scene.name, mode);

            SceneManager.LoadScene(Globals.InitialLoadSceneName);
            if (!EngineLoop.RunUntil(LoginShows, maxFrames))
                return Fail("MainMenu2's login panel did not show within " + maxFrames + " frames");
            XDebug.Log("Start: MainMenu2 shows its login panel ({0}) after {1} frames, {2:0.0} s",
                ClientController.Instance.CurrentPanel, Time.frameCount, Time.time);
            PrintLoaded();

            if (!standAlone)
                return Exit(0);

            OptionsNetworkPanel network = OpenNetworkOptions(maxFrames);
            if (network == null)
                return Fail("the network options did not open");

            // The user switches stand-alone on and applies.
            network.StandAloneToggle.isOn = true;
            EngineLoop.RunFrame();
            if (!network.ApplyButton.Interactable)
                return Fail("Apply did not become clickable after the stand-alone toggle changed");
            // Apply reloads the main menu (after logging in the profile picked, if it changed).
            MainMenu2 applied = MainMenu2.Instance;
            network.ApplyButton.Instance.Click();
            XDebug.Log("Start: stand-alone applied");

            if (!EngineLoop.RunUntil(() => MainMenu2.Instance != applied && MainMenuShows(), maxFrames))
                return Fail("the main menu did not show within " + maxFrames + " frames after stand-alone was applied");
            XDebug.Log("Start: main menu shows ({0}) after {1} frames", ClientController.Instance.CurrentPanel, Time.frameCount);
            PrintProfile();
            return Exit(0);
        }

        private static bool LoginShows()
        {
            if (EngineLoop.QuitRequested)
                return true;
            MainMenu2 menu = MainMenu2.Instance;
            if (menu == null || !ClientController.IsInstantiated)
                return false;
            // A remembered login logs in with its saved token by itself; a saved browser login is resumed in a "Connecting..." box.
            return MainMenuShows() || menu.LoginPanel.IsActive || menu.LoginKnownUser.IsActive || menu.LoginOrContinueAsGuestPanel.IsActive
                || ResumedLoginShows();
        }

        /// <summary>The "Connecting..." box (with Cancel) of a saved browser login resumed at this start.</summary>
        private static bool ResumedLoginShows()
        {
            return GameDialog.CurrentText == Localization.Get("MainMenu_Connecting");
        }

        private static bool MainMenuShows()
        {
            if (EngineLoop.QuitRequested)
                return true;
            if (MainMenu2.Instance == null || !ClientController.IsInstantiated)
                return false;
            ClientController client = ClientController.Instance;
            return (client.IsStandAlone || client.IsLoggedIn) && client.HasPlayerData
                && (client.CurrentPanel == EPanel.Main || client.CurrentPanel == EPanel.Welcome || client.CurrentPanel == EPanel.LoginNotification);
        }

        /// <summary>
        /// As a user: Escape opens the escape menu, its Options button opens the options panel,
        /// and the network tab shows the network page.
        /// </summary>
        private static OptionsNetworkPanel OpenNetworkOptions(int maxFrames)
        {
            EscapeMenu escape = MainMenu2.Instance.EscapeMenu;
            if (escape == null)
                return null;
            if (!escape.gameObject.activeInHierarchy)
            {
                Input.SetKey(KeyCode.Escape, true);
                EngineLoop.RunFrame();
                Input.SetKey(KeyCode.Escape, false);
                if (!EngineLoop.RunUntil(() => escape.gameObject.activeInHierarchy, 60))
                {
                    // The TopBar's settings button does what Escape does.
                    MainMenu2.Instance.OnBackButtonPressed();
                    EngineLoop.RunUntil(() => escape.gameObject.activeInHierarchy, 60);
                }
            }
            if (escape.Options == null)
                return null;
            EngineLoop.RunUntil(() => escape.Options.Instance.IsInteractable(), 60);
            escape.Options.Instance.Click();
            if (!EngineLoop.RunUntil(() => OptionsPanel.Instance != null, 60))
                return null;

            OptionsNetworkPanel network = OptionsPanel.Instance.GetComponentInChildren<OptionsNetworkPanel>(true);
            if (network == null)
                return null;
            // The network tab.
            OptionsPanel.Instance.GetComponentsInChildren<SettingsShapes.OptionsTab>().First(tab => tab.Page == network).Tab.isOn = true;
            EngineLoop.RunFrame();
            XDebug.Log("Start: network options open (stand-alone {0}, server {1})", network.StandAloneToggle.isOn, network.ServerField.text);
            return network;
        }

        private static void PrintLoaded()
        {
            XDebug.Log("Start: asset bundles {0}; resource database {1} entries", AssetBundleLoader.Instance.State,
                ResourceDatabase.Instance != null ? ResourceDatabase.Instance.Count : 0);
            WorldDatabase world = MTSingleton<WorldDatabase>.Instance;
            XDebug.Log("Start: world database: {0} mobs", world.mobdb.byguid.Count);
            XDebug.Log("Start: client stand-alone {0}, connection {1}, server {2}", ClientController.Instance.IsStandAlone,
                ClientController.Instance.ConnectionState, ClientController.Instance.ServerAddress);
        }

        private static void PrintProfile()
        {
            ClientController client = ClientController.Instance;
            PlayerData p = client.PlayerData;
            XDebug.Log("Start: profile '{0}' level {1}, difficulty {2}", p.Name, p.Level, p.Difficulty);
            XDebug.Log("Start: currencies: gold {0}, premium {1}, essence {2}, emblems {3}, maat {4}", p.Gold, p.Premium, p.Essence, p.Emblems, p.Maat);
            if (p.DeckList != null)
            {
                XDebug.Log("Start: {0} decks", p.DeckList.Count);
                foreach (Deck d in p.DeckList.Decks)
                    XDebug.Log("Start:   deck '{0}'", d.Name);
            }
            if (client.Collection != null)
                XDebug.Log("Start: collection: {0} cards, {1} distinct", client.Collection.Count, client.Collection.UniqueCount);
            if (client.Inventory != null)
                XDebug.Log("Start: inventory: {0} items", client.Inventory.Count);
            XDebug.Log("Start: social lists {0}", client.Social != null ? "received" : "missing");
            TopBar bar = TopBar.Instance;
            if (bar != null)
                XDebug.Log("Start: the menu shows equipped deck '{0}'; top bar gold {1}, premium {2}, essence {3}, boosters {4}",
                    MainMenu2.Instance.PlayerProfile.DeckButton.Text, bar.GoldCounter.TargetValue, bar.PremiumCounter.TargetValue,
                    bar.EssenceCounter.TargetValue, bar.BoosterCounter.TargetValue);
        }

        private static int Fail(string why)
        {
            XDebug.LogError("Start: failed: {0} (scene {1}, frame {2})", why, SceneManager.GetActiveScene().name, Time.frameCount);
            return Exit(1);
        }

        private static int Exit(int code)
        {
            if (EngineLoop.QuitRequested && code == 0)
            {
                XDebug.LogError("Start: the application quit");
                code = 1;
            }
            return code;
        }
    }
}
