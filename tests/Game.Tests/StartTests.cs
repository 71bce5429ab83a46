/*
 * Covers how the game starts. It checks the asset bundle loader against a manifest and bundle
 * files written into StreamingAssets, and the initial load's error dialog and its Retry. It also
 * checks the stand-alone start to the main menu, and online starts through OnlineSession for
 * login, a resumed login and a queued game against an AI seat. Each test resets the engine first
 * or works inside its own OnlineSession.
 */
using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    [Collection("Engine")]
    public class StartTests
    {
        /// <summary>
        /// The manifest is written as a JSON list of bundle names, then each bundle file is written
        /// with its JSON. For example, ("ui", …) gives {"bundles":["ui"]}, and no arguments give an
        /// empty list.
        /// </summary>
        static void WriteBundles(params (string bundle, string json)[] bundles)
        {
            Directory.CreateDirectory(Application.streamingAssetsPath);
            var names = string.Join(",", bundles.Select(b => "\"" + b.bundle + "\""));
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, AssetBundleLoader.ManifestAssetBundleName), "{\"bundles\":[" + names + "]}");
            foreach (var (bundle, json) in bundles)
                File.WriteAllText(Path.Combine(Application.streamingAssetsPath, bundle), json);
        }

        [Fact]
        public void AssetBundleLoaderIndexesTheBundlesOfTheManifest()
        {
            Engine.Fresh();
            // The test expects only assets under assets/resourcebundles/ to be indexed, by the
            // path after that prefix without its extension. So "menu/greeting" finds "hello",
            // while the asset under assets/other cannot be loaded.
            WriteBundles(("ui", "{\"assets\":{\"assets/resourcebundles/menu/greeting.txt\":\"hello\",\"assets/other/skipped.txt\":\"x\"}}"));
            var loader = AssetBundleLoader.GetOrCreateInstance();
            // Reset makes a loader kept from an earlier test start over. The test then waits until
            // the state leaves Loading.
            loader.Reset();
            loader.UpdateAndLoadAssetBundlesAsync();

            Assert.True(Engine.RunUntil(() => loader.State != AssetBundleLoader.EState.Loading));
            Assert.Equal(AssetBundleLoader.EState.Ready, loader.State);
            Assert.Equal("hello", loader.Load<TextAsset>("menu/greeting").text);
            Assert.Null(loader.Load<TextAsset>("skipped"));
        }

        [Fact]
        public void AssetBundleLoaderReportsAMissingBundleAsAnError()
        {
            Engine.Fresh();
            WriteBundles();
            // The manifest names a bundle that has no file. Loading must end in Error with the
            // loader's Error set.
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, AssetBundleLoader.ManifestAssetBundleName), "{\"bundles\":[\"absent\"]}");
            var loader = AssetBundleLoader.GetOrCreateInstance();
            loader.Reset();
            loader.UpdateAndLoadAssetBundlesAsync();

            Assert.True(Engine.RunUntil(() => loader.State != AssetBundleLoader.EState.Loading));
            Assert.Equal(AssetBundleLoader.EState.Error, loader.State);
            Assert.NotNull(loader.Error);
        }

        [Fact]
        public void MissingBundlesShowTheErrorWhoseRetryLoadsTheStartAgain()
        {
            Engine.Fresh();
            // The shared error list is cleared under its lock before the start runs.
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            // The start as Program.Run begins it, its scenes bundle gone from StreamingAssets: the resources bundle loads
            // first, and Retry must load it again.
            string dir = BrisaTec.Ccg.Start.Bundles.Write(BrisaTec.Ccg.Start.Scenes.Names);
            // The scenes are registered and then the scenes bundle file is deleted. The resources
            // bundle still loads, but the start cannot get past InitialLoad.
            BrisaTec.Ccg.Start.Scenes.RegisterAll();
            File.Delete(Path.Combine(dir, BrisaTec.Ccg.Start.Bundles.ScenesBundle));
            UnityEngine.SceneManagement.SceneManager.LoadScene(Globals.InitialLoadSceneName);
            GameDialog error = null;
            // The test waits for InitialLoadController's error dialog to be active. It must read
            // "Network Error." and show only Quit and Retry, in that order.
            Assert.True(Engine.RunUntil(() => (error = UnityEngine.Object.FindObjectOfType<InitialLoadController>()?.ErrorDialog) != null && error.gameObject.activeInHierarchy), "no error dialog");
            Assert.Equal("Network Error.", error.Text.text);
            Assert.Equal(new[] { "Quit", "Retry" }, error.Buttons.Where(b => b.gameObject.activeInHierarchy).Select(b => b.Text));

            // Once the bundle is back, Retry loads InitialLoad again and the start goes on to the main menu.
            BrisaTec.Ccg.Start.Bundles.Write(BrisaTec.Ccg.Start.Scenes.Names);
            // Buttons[1] is Retry, matching the order checked above. It runs only after the
            // bundles are written again, so the retried start can reach the main menu.
            StandAloneClient.Click(error.Buttons[1].Instance);
            Assert.True(Engine.RunUntil(() => MainMenu2.Instance != null && ClientController.IsInstantiated, 30), "Retry did not reach the main menu");
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheStartReachesTheMainMenuStandAloneShowingTheLocalProfile()
        {
            Engine.Fresh();
            StandAloneClient.Welcomed();
            // In stand-alone mode, Run must return 0 and leave the client on the main panel with
            // the local profile's decks and gold.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));

            ClientController client = ClientController.Instance;
            Assert.True(client.IsStandAlone);
            Assert.Equal(EPanel.Main, client.CurrentPanel);
            PlayerData profile = client.PlayerData;
            Assert.NotEmpty(profile.DeckList.Decks);
            Assert.True(profile.Gold > 0);

            PlayerProfilePanel band = MainMenu2.Instance.PlayerProfile;
            Assert.True(band.gameObject.activeInHierarchy);
            // The deck button must show one of the profile's deck names, and the top bar's gold,
            // premium and essence targets must equal the profile's.
            Assert.Contains(band.DeckButton.Text, profile.DeckList.Decks.Select(d => d.Name));
            Assert.Equal(profile.Gold, TopBar.Instance.GoldCounter.TargetValue);
            Assert.Equal(profile.Premium, TopBar.Instance.PremiumCounter.TargetValue);
            Assert.Equal(profile.Essence, TopBar.Instance.EssenceCounter.TargetValue);
        }

        [Fact]
        public void TheNextStartAfterAGoogleLoginLeftUnsignedInTheBrowserEndsOnTheResumedLoginsBox()
        {
            using (var online = new OnlineSession())
            {
                // The start online; Login, then Google, and the client closed before the browser signs in.
                online.NewProcess();
                // The first start runs online and stops while the browser sign-in message is
                // shown, leaving the login unfinished.
                Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: false, maxFrames: 3600));
                StandAloneClient.Click(MainMenu2.Instance.LoginOrContinueAsGuestPanel.LoginButton.Instance);
                Assert.True(Engine.RunUntil(() => MainMenu2.Instance.LoginPanel.IsActive), "no login panel");
                StandAloneClient.Click(MainMenu2.Instance.LoginPanel.LoginWithGoogleButton.Instance);
                Assert.Equal(Localization.Get("OAuthLoginWithBrowser"), GameDialog.CurrentText);

                // The next start resumes the saved login: "Connecting..." with Cancel over the main menu.
                EngineLoop.Reset();
                // The engine loop is reset, but freshEngine: false keeps what the first start
                // saved, so the second start finds the unfinished login and shows Connecting with
                // only a Cancel button.
                online.NewProcess(freshEngine: false);
                Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: false, maxFrames: 3600));
                Assert.Equal(Localization.Get("MainMenu_Connecting"), GameDialog.CurrentText);
                Assert.Equal(new[] { Localization.Get("Cancel") }, GameDialog.CurrentButtons);
                StandAloneClient.AssertNoErrors();
            }
        }

        [Fact]
        public void TheStartsLoginPanelsHideTheirButtonsAndFieldsWithThemOnceLoggedIn()
        {
            using (var online = new OnlineSession())
            {
                // The start logged in to the server, as --login does: the login panels are hidden, their parts with them.
                online.LogIn();
                MainMenu2 menu = MainMenu2.Instance;
                Assert.False(menu.LoginPanel.IsActive);
                Assert.False(menu.LoginPanel.LoginButton.gameObject.activeInHierarchy);
                Assert.False(menu.LoginPanel.EmailField.gameObject.activeInHierarchy);
                Assert.False(menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.gameObject.activeInHierarchy);
                StandAloneClient.AssertNoErrors();
            }
        }

        [Fact]
        public void TheStartLoggedInQueuesForCasualAloneAndPlaysItsGameAgainstTheAiSeatToTheEndScreen()
        {
            using (var online = new OnlineSession())
            {
                // The start logged in to the server, as --login does.
                online.LogIn();
                // Alone with AI allowed, the queue gives an AI seat; the user concedes on his turn from turn 1.
                Assert.Equal(0, BrisaTec.Ccg.Start.Program.Queue(MatchType.Versus, 1, 3600));

                GameServer.PlayGame played = Assert.Single(online.Server.Games.Values);
                Assert.True(played.IsOver);
                // The default user's seat is the one that is not AI. The other seat, 1 − seat,
                // must be the AI. The user must have lost on turn 1 or later, and the end screen's
                // buttons must be shown.
                int seat = played.Setup.players.FindIndex(p => p.controller == online.Server.Default.Id && !p.isAi);
                Assert.True(played.Setup.players[1 - seat].isAi);
                Assert.True(played.State.players[seat].IsLoser);
                Assert.True(played.State.Turn >= 1);
                Assert.True(GameController.Instance.winLoseController.LerpToggleButtonPanel.IsOn);
                StandAloneClient.AssertNoErrors();
            }
        }
    }
}
