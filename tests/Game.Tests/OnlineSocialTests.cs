/*
 * Drives the client's social features end to end against the in-process GameServer: following,
 * favouriting and blocking, the social log and its pop-up, challenges and 2v2 invitations,
 * organizer pairings, spectating, Twitch linking, Google login, crash reports, string-table
 * revalidation and the bundle fallback. Tests reach a logged-in client in one of two ways. LogIn
 * builds a ClientController directly and drives panels instantiated from prefabs in a SceneKit
 * scene. StartLoggedIn runs the start itself, so the helpers below click through the real main
 * menu. The other players are server accounts whose messages are fed in with server.Receive. Every
 * wait goes through Until or Engine.RunUntil, which pump the engine until a condition holds or a
 * limit passes.
 */
using System.Reflection;
using System.Text;
using BrisaTec.Ccg.ServerStandIn;
using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The social jobs and the web services online: the client logged in to the in-process
    /// GameServer as NetworkJobTests logs in, the other players being accounts of the server that
    /// it holds logged in and whose messages it receives.
    /// </summary>
    [Collection("Engine")]
    public class OnlineSocialTests : OnlineClient
    {
        /// <summary>
        /// The controller under test. It is set by LogIn, by StartLoggedIn, and directly by the
        /// two-factor test, and it is read by Follow and by the assertions on client.Social.
        /// </summary>
        private ClientController client;

        /// <summary>MainMenu2's login with e-mail and password against a fresh server; prepare changes the server first.</summary>
        private ClientController LogIn(Action<GameServer> prepare = null)
        {
            // The start's scenes and what its prefabs hold (the panels below are made from them).
            Scenes.RegisterAll();
            // Runs before NewProcess and before the client exists, so a change such as setting the
            // organizer flag is already on the server when the client logs in and downloads its
            // player data.
            prepare?.Invoke(server);
            NewProcess();
            // The controller of a stand-alone client, logged in below without running the start's
            // scenes.
            client = StandAloneClient.Controller();
            bool succeeded = false;
            string failure = null;
            // The success callback only sets a flag, clears the local save and asks for player
            // data again with true. The wait below therefore also needs HasPlayerData and a Social
            // object before it counts the login as done.
            client.ConnectAndLogin(ClientController.LoginParameters.LoginWithPassword(
                GameServer.Email, Encoding.UTF8.GetBytes(GameServer.Password), null,
                () =>
                {
                    succeeded = true;
                    client.ClearLocalPlayerSave();
                    client.RetrievePlayerData(true);
                },
                (p, error) => failure = error ?? "failed", null));
            // The limit of 20 is twice Until's. The message carries ConnectionState, so a timeout
            // shows how far the connection got.
            Assert.True(Engine.RunUntil(() => failure != null || succeeded && client.HasPlayerData && client.Social != null, 20), "no login, state " + client.ConnectionState);
            Assert.Null(failure);
            return client;
        }

        /// <summary>Another player, logged in on the server.</summary>
        private GameServer.Account Player(string name)
        {
            GameServer.Account account = server.CreateAccount(name.ToLowerInvariant() + "@example.com", "secret", name);
            // Connect makes the account online on the server, which is why a followed Player reads
            // as online and can be challenged.
            server.Connect(account);
            return account;
        }

        /// <summary>
        /// Every wait here shares the limit of 10. The result is false on timeout, and callers wrap
        /// it in Assert.True, some with a message naming what did not happen.
        /// </summary>
        private static bool Until(Func<bool> condition)
        {
            return Engine.RunUntil(condition, 10);
        }

        /// <summary>
        /// The static singleton that sends social actions and holds the notifications. The
        /// followed, follower and blocked lists are read through client.Social instead.
        /// </summary>
        private static ClientSocialManager Social { get { return ClientSocialManager.Instance; } }

        /// <summary>
        /// The types of the notifications in the order the manager holds them, so a test can
        /// compare its exact sequence with Assert.Equal.
        /// </summary>
        private List<SocialNotify> Notified()
        {
            return Social.Notifications.Select(n => n.Type).ToList();
        }

        [Fact]
        public void FindPlayerDialogListsTheServersAccountsByName()
        {
            // LogIn runs first, so the two players below are created on the server the client is
            // already connected to.
            LogIn();
            GameServer.Account friend = Player("Friendly");
            Player("Stranger");
            SceneKit.BeginScene();
            GameObject canvas = SceneKit.Canvas("CommunityCanvas");
            // CommunityPanel's Find Player button instantiates the dialog's prefab.
            FindPlayerDialog prefab = SceneKit.Prefab(typeof(FindPlayerDialog), 0).GetComponent<FindPlayerDialog>();
            // Instantiated under the canvas with worldPositionStays false, as the panel's Find
            // Player button would do.
            FindPlayerDialog dialog = UnityEngine.Object.Instantiate(prefab, canvas.transform, false);
            // The title, the button label and a no-op pick callback are given. The All and Online
            // sources decide which tabs the dialog shows.
            dialog.Init("Find", "Follow", p => { }, new[] { FindPlayerDialog.FindPlayerSource.All, FindPlayerDialog.FindPlayerSource.Online });

            // The player types a name and presses enter; the only match is listed and selected.
            dialog.SearchInputField.Instance.text = "friend";
            // The dialog searches on end of edit, not on each keystroke, so setting the text alone
            // would send nothing.
            dialog.SearchInputField.Instance.onEndEdit.Invoke("friend");
            // The Select button turning interactable is the sign that the reply arrived and its
            // only row was selected. The search "friend" matches Friendly but not Stranger.
            Assert.True(Until(() => dialog.SelectButton.Interactable));
            FindPlayerEntry row = Assert.Single(dialog.PlayerScroll.content.GetComponentsInChildren<FindPlayerEntry>());
            Assert.Equal(friend.Id, row.AccountId);
            Assert.Equal("Friendly", row.Name);
            // Exactly one SocialFindPlayer message reached the server, so the single end of edit
            // sent exactly one search.
            Assert.Equal(EMessage.SocialFindPlayer, Assert.Single(server.ReceivedOf<SocialFindPlayer_ClFe>()).EMessage);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void FollowFavouriteBlockAndUnblockChangeTheListsOnBothSides()
        {
            LogIn();
            GameServer.Account friend = Player("Friendly");
            // A local function reads client.Social at each call instead of keeping the object
            // found now.
            ClientSocial social() => client.Social;

            SceneKit.BeginScene();
            // The portraits come from the asset bundles, loaded as the start loads them.
            Bundles.Write(Scenes.Names);
            AssetBundleLoader.Instance.UpdateAndLoadAssetBundlesAsync();
            // The panel is shown only after the loader is Ready, so its portraits can be found.
            Assert.True(Until(() => AssetBundleLoader.Instance.State == AssetBundleLoader.EState.Ready));
            CommunityPanel prefab = SceneKit.Prefab(typeof(CommunityPanel), 0).GetComponent<CommunityPanel>();
            // The panel goes under its own canvas, with the parameters built from zeros and null.
            CommunityPanel panel = CommunityPanel.Show(prefab, SceneKit.Canvas("CommunityCanvas").transform, new CommunityPanelParams(0, 0, null));
            // One frame lets the panel build its lists before the follow changes them.
            StandAloneClient.Frame();

            // The action names the friend by name and id, with GUID.Invalid and the current UTC
            // time as its last arguments. Its effect is only checked once the server's answer
            // comes back.
            Social.PerformSocialAction(SocialAction.Follow, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => social().IsFollowing(friend.Id)));
            // The friend reads online because Player connected his account.
            Assert.True(social().Following[friend.Id].IsOnline);
            // The entry is looked up again at each call, and SingleOrDefault gives null when the
            // row is gone, so a missing row fails on its Name or IsFavorite.
            CommunityFriendEntry entry() => panel.FollowingScroll.content.GetComponentsInChildren<CommunityFriendEntry>().SingleOrDefault(e => e.AccountId == friend.Id);
            Assert.Equal("Friendly", entry().Name.text);
            Social.PerformSocialAction(SocialAction.Favorite, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => social().Following[friend.Id].IsFavorite));
            Assert.True(entry().IsFavorite);
            // Checks every TextMeshPro text in the panel, so a localization key without a string
            // would show up here.
            Assert.DoesNotContain(panel.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text.Contains("missing string"));

            // The friend follows back: the follower list and the log show it.
            server.Receive(friend, new SocialAction_ClFe(1, server.AccountId, SocialAction.Follow)).Wait();
            // The follow back lands in the Followers list of the client's ClientSocial.
            Assert.True(Until(() => social().Followers.ContainsKey(friend.Id)));

            Social.PerformSocialAction(SocialAction.Block, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            // Blocking the friend also ends following him, and the test waits for both changes
            // together.
            Assert.True(Until(() => social().IsBlocking(friend.Id) && !social().IsFollowing(friend.Id)));
            Social.PerformSocialAction(SocialAction.Unblock, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => !social().IsBlocking(friend.Id)));
            // The whole sequence of the test. Blocking shows up only as Block, even though it also
            // ended the follow, and the follow back is FollowedBy.
            Assert.Equal(new[] { SocialNotify.Follow, SocialNotify.Favorite, SocialNotify.FollowedBy, SocialNotify.Block, SocialNotify.Unblock }, Notified());
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheSocialLogShowsNoticesBroadcastsAndFriendsComingOnline()
        {
            LogIn();
            GameServer.Account friend = server.CreateAccount("friendly@example.com", "secret", "Friendly");
            Social.PerformSocialAction(SocialAction.Follow, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => client.Social.IsFollowing(friend.Id)));
            Assert.False(client.Social.Following[friend.Id].IsOnline);
            SceneKit.BeginScene();
            SocialLogPanel log = SocialLogPanel.Show(SceneKit.Prefab(typeof(SocialLogPanel), 0).GetComponent<SocialLogPanel>(), SceneKit.Canvas("SocialCanvas").transform);
            // The only entry yet is the Follow just made, so the log shows notifications that came
            // before it was opened.
            Assert.Equal(1, log.Content.childCount);
            // The pop-up of the main menu's canvas.
            SocialNotification popup = UnityEngine.Object.Instantiate(SceneKit.Prefab(typeof(SocialNotification), 0).GetComponent<SocialNotification>(), SceneKit.Canvas("MenuCanvas").transform, false);
            popup.Initialize();

            // The friend logs in; the server's operators broadcast; the server notices a favourite.
            server.Connect(friend);
            // The friend's follow back, after the Connect above, which gives FollowedBy.
            server.Receive(friend, new SocialAction_ClFe(1, server.AccountId, SocialAction.Follow)).Wait();
            // The broadcast from the server's operators, with false as its second argument.
            server.Broadcast("Maintenance at noon", false).Wait();
            // The server sends the player's own account, server.Default, a Favorite notice about
            // the friend.
            server.NotifySocial(server.Default, SocialNotify.Favorite, friend).Wait();
            // Favorite is the last of the four notices, so once it is in, the ones before it are
            // too.
            Assert.True(Until(() => Notified().Contains(SocialNotify.Favorite)));
            Assert.True(client.Social.Following[friend.Id].IsOnline);
            // Connecting the friend adds no Login notice here. A Login notice comes only once the
            // friend sends a login message, as the logging-in test does.
            Assert.Equal(new[] { SocialNotify.Follow, SocialNotify.FollowedBy, SocialNotify.NotificationBroadcast, SocialNotify.Favorite }, Notified());
            // The broadcast is a pop-up only.
            Assert.Equal(3, log.Content.childCount);
            Assert.DoesNotContain(log.Content.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text.Contains("missing string"));
            // The broadcast's text reaches the pop-up unchanged.
            Assert.True(Until(() => popup.Text.text == "Maintenance at noon"));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AFriendsChallengeIsDeclinedCancelledOrAcceptedIntoAGame()
        {
            LogIn();
            GameServer.Account friend = Player("Friendly");
            Social.PerformSocialAction(SocialAction.Follow, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => client.Social.IsFollowing(friend.Id)));
            // CanChallenge is true for an online friend who is followed. The offline test shows it
            // false.
            Assert.True(Social.CanChallenge(friend.Id));

            // Challenged, the friend declines.
            Social.Challenge(SocialAction.Challenge1v1, friend.Player.Name, friend.Id, GUID.Invalid);
            Assert.True(Until(() => Social.IsChallenging(friend.Id)));
            // The decline below must name this match group for the server to match it to the
            // challenge.
            DBID group = client.Social.CurrentChallenge.MatchGroupId;
            server.Receive(friend, new SocialAction_ClFe(2, server.AccountId, SocialAction.DeclineChallenge, group)).Wait();
            // The friend's decline ends the challenge on the client, and CurrentChallenge goes
            // back to null.
            Assert.True(Until(() => client.Social.CurrentChallenge == null));

            // Challenged again, the player cancels.
            Social.Challenge(SocialAction.Challenge1v1, friend.Player.Name, friend.Id, GUID.Invalid);
            // The test waits until cancelling is allowed, so the challenge has been registered
            // before CancelChallenge is sent.
            Assert.True(Until(() => Social.CanCancelChallenge(friend.Id)));
            // The cancel names the same match group as the current challenge.
            Social.CancelChallenge(friend.Player.Name, friend.Id, GUID.Invalid, client.Social.CurrentChallenge.MatchGroupId);
            Assert.True(Until(() => client.Social.CurrentChallenge == null));
            // The cancel reached the server too: no pending challenge is left there.
            Assert.Empty(server.Challenges);

            // The friend challenges the player, who accepts: the challenge begins and leaves the lists.
            server.Receive(friend, new SocialAction_ClFe(3, server.AccountId, SocialAction.Challenge1v1)).Wait();
            // The incoming challenge can be accepted only once the client has recorded the friend
            // as a challenger.
            Assert.True(Until(() => Social.CanAcceptChallenge(friend.Id)));
            Social.ChallengeResponse(friend.Id, SocialAction.AcceptChallenge);
            Assert.True(Until(() => Notified().Contains(SocialNotify.BeginChallengeBy)));
            Assert.Empty(client.Social.Challengers);
            Assert.Empty(server.Challenges);
            // The full sequence: each challenge is Challenge1v1, the friend's decline arrives as
            // DeclineChallengeBy, and the accepted one ends as BeginChallengeBy.
            Assert.Equal(new[] { SocialNotify.Follow, SocialNotify.Challenge1v1, SocialNotify.DeclineChallengeBy, SocialNotify.Challenge1v1, SocialNotify.CancelChallenge, SocialNotify.BeginChallengeBy }, Notified());
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AChallengeToAFriendWhoIsOfflineIsRefused()
        {
            LogIn();
            GameServer.Account friend = server.CreateAccount("friendly@example.com", "secret", "Friendly");
            var errors = new List<string>();
            // The handler records each response's error, with null for success, so the order of
            // the replies can be checked.
            Social.SocialActionResponse += (action, game, other, error) => errors.Add(error);
            Social.PerformSocialAction(SocialAction.Follow, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            Social.Challenge(SocialAction.Challenge1v1, friend.Player.Name, friend.Id, GUID.Invalid);
            // Two responses are expected: the follow and the challenge.
            Assert.True(Until(() => errors.Count == 2));
            // The follow succeeds (null), and the challenge to the offline friend is refused with
            // the ChallengeUnavailable key.
            Assert.Equal(new string[] { null, "ChallengeUnavailable" }, errors);
            // The refusal leaves no challenge on either side, and CanChallenge stays false while
            // the friend is offline.
            Assert.False(Social.CanChallenge(friend.Id));
            Assert.Null(client.Social.CurrentChallenge);
            Assert.Empty(server.Challenges);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheOrganizerPairsTwoPlayersAndHearsTheirGameStart()
        {
            // The organizer flag is set on the server's player before login, so the client sees
            // itself as an organizer once its data arrives.
            LogIn(s => s.Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer));
            Assert.True(client.IsTourneyOrganizer);
            GameServer.Account first = Player("First");
            GameServer.Account second = Player("Second");
            SceneKit.BeginScene();
            GameObject canvas = SceneKit.Canvas("BandCanvas");
            TournamentOrganizerPanel prefab = SceneKit.Prefab(typeof(TournamentOrganizerPanel), 0).GetComponent<TournamentOrganizerPanel>();
            // Returns whether the panel was made and shown, under its own canvas.
            Assert.True(TournamentOrganizerPanel.InstantiateAndShow(EPanel.TourneyOrganizer, prefab, canvas.transform, true, true));
            TournamentOrganizerPanel panel = TournamentOrganizerPanel.Instance;
            SocialLogPanel log = SocialLogPanel.Show(SceneKit.Prefab(typeof(SocialLogPanel), 0).GetComponent<SocialLogPanel>(), SceneKit.Canvas("SocialCanvas").transform);

            // Each slot's find-player dialog picks a player; then Start Match.
            foreach (var pick in new[] { (panel.PlayerSlotContainer0, first), (panel.PlayerSlotContainer1, second) })
            {
                // Each container holds one slot. UpdateState and PlayerName fill it as a pick in
                // the find-player dialog would.
                TourneyPlayerSlot slot = pick.Item1.GetComponentInChildren<TourneyPlayerSlot>();
                // The account id goes in the fourth argument, and the other ids stay DBID.Invalid.
                slot.UpdateState(true, false, DBID.Invalid, pick.Item2.Id, DBID.Invalid, "");
                slot.PlayerName = pick.Item2.Player.Name;
            }
            // One frame lets the panel see both slots filled, which turns ButtonA interactable.
            StandAloneClient.Frame();
            Assert.True(panel.ButtonA.Interactable);
            panel.ButtonA.Instance.Click();
            Assert.True(Until(() => panel.StatusText.text == "Waiting for players..."));
            // Start Match makes one pending challenge on the server, whose challenger is the
            // player of the first slot.
            GameServer.PendingChallenge challenge = Assert.Single(server.Challenges.Values);
            Assert.Equal(first, challenge.Challenger);

            // The second player accepts: the game starts and the organizer's log says so.
            server.Receive(second, new SocialAction_ClFe(5, first.Id, SocialAction.AcceptChallenge, challenge.MatchGroupId)).Wait();
            // The status text changes from "Waiting for players..." to "Match started!" once the
            // second player's accept starts the game.
            Assert.True(Until(() => panel.StatusText.text == "Match started!"));
            Assert.True(Until(() => Notified().Contains(SocialNotify.TourneyOrganizerMatchStart)));
            // The started game takes the pending challenge off the server.
            Assert.Empty(server.Challenges);
            StandAloneClient.AssertNoErrors();

            // The log's entry of the started game watches it: the organizer becomes its spectator.
            SocialLogEntry started = log.Content.GetComponentsInChildren<SocialLogEntry>().Single(e => e.Type == SocialNotify.TourneyOrganizerMatchStart);
            Assert.Contains("Second", started.Text.text);
            started.Button.onClick.Invoke();
            // Clicking the entry's button makes the organizer's account, server.Default, a
            // spectator of the only running game.
            Assert.True(Until(() => server.Games.Values.Single().Spectators.Contains(server.Default)));
        }

        [Fact]
        public void LinkingTwitchInTheBrowserShowsTheStreamAndTheOverlayPostsTheMenu()
        {
            LogIn();
            // The global object PostDownloadInitialLoad holds beside the ClientController.
            new GameObject("TwitchOverlayController").AddComponent<TwitchOverlayController>();
            // The scene begins after LogIn, so the page is built with the player data in place.
            SceneKit.BeginScene();
            // The options panel's streaming page, from its prefab.
            OptionsStreamingPanel page = UnityEngine.Object.Instantiate(SceneKit.Prefab(typeof(OptionsStreamingPanel), 0).GetComponent<OptionsStreamingPanel>(), SceneKit.Canvas("OptionsCanvas").transform, false);
            StandAloneClient.Frame();
            // Show(true) triggers the page's query of the link state. The link button turns
            // interactable once the answer arrives.
            page.Show(true);
            Assert.True(Until(() => page.LinkAccountButton.Interactable));
            // The stream details stay hidden while no Twitch account is linked.
            Assert.False(page.StreamDetailsCanvasGroup.gameObject.activeSelf);

            // The link button opens the website's page, where the player signs in to Twitch.
            page.LinkAccountButton.Instance.Click();
            // Application.LastOpenedUrl holds the page the client asked the browser to open. It
            // carries the server's base URL and a link code.
            Assert.StartsWith(server.BaseUrl + "Account/Twitch?LinkCode=", Application.LastOpenedUrl);
            // Fetching the page with a plain HttpClient plays the browser's sign-in, which links
            // the account on the server.
            using (var browser = new System.Net.Http.HttpClient())
                Assert.True(browser.GetAsync(Application.LastOpenedUrl).Result.IsSuccessStatusCode);
            // The client learns of the link without further input, and the details group turns
            // active.
            Assert.True(Until(() => page.StreamDetailsCanvasGroup.gameObject.activeSelf));
            Assert.Contains(OAuthProvider.Twitch, client.PlayerData.LinkedOAuthProviders);

            // In the main menu, the overlay gets its token and posts the menu's state where the settings point.
            EngineLoop.RegisterScene("MainMenu2", scene => { });
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu2");
            // Needs a longer limit, 15, and waits until the server has received a post from the
            // overlay.
            Assert.True(Engine.RunUntil(() => !server.TwitchMessages.IsEmpty, 15));
            Assert.True(server.TwitchMessages.TryPeek(out KeyValuePair<string, string> post));
            // The overlay authorizes with the token the server issued for this account, built as
            // "twitch-token-" plus the account id.
            Assert.Equal("Bearer twitch-token-" + server.AccountId, post.Key);
            Assert.Contains("broadcast", post.Value);
            // Asked before the link (no Twitch user: the overlay stops) and again once linked.
            Assert.Equal(2, server.ReceivedOf<TwitchTokenGet_ClFe>().Count);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AReleaseBuildReportsItsErrorsToTheHostTheSettingsName()
        {
            // base.LogIn, not this class's LogIn: the start logs in as the server's first account.
            base.LogIn();
            // Set after the login and only inside the try, so the crash report is awaited while it
            // is set, and the finally clears it for the tests that follow.
            Environment.SetEnvironmentVariable("UNITY_STANDIN_RELEASE", "1");
            try
            {
                // Blacklisted messages are dropped before they are counted, so they leave the error slots to real errors.
                for (int i = 0; i < 3; i++)
                    XDebug.LogError("Something in FMOD hasn't been implemented when it should be! contact support!");
                // The real error, logged after the three ignored ones.
                XDebug.LogError("Crash test: the deck would not load");
                // The message arrives URL-encoded in the report, with its spaces as either + or
                // %20, so both forms are searched.
                Assert.True(Until(() => server.CrashReports.Any(r => r.Contains("the+deck+would+not+load") || r.Contains("the%20deck%20would%20not%20load"))));
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_STANDIN_RELEASE", null);
            }
            // The same report the wait found, picked again outside the try so its fields can be
            // checked.
            string report = server.CrashReports.First(r => r.Contains("the+deck+would+not+load") || r.Contains("the%20deck%20would%20not%20load"));
            Assert.Contains("LogType=Error", report);
            Assert.Contains("Version=", report);
            // It names the logged-in player and the environment of the server's settings.
            Assert.Contains("Username=ServerTester", report);
            Assert.Contains("Environment=dev", report);
        }

        [Fact]
        public void StringTablesDownloadFromTheCdnAndAreRevalidatedWithTheirETag()
        {
            LogIn();
            XResult first = null;
            // The callback receives the XResult, and the wait below lasts until it has been
            // called.
            LocalizationInGameController.RefreshStrings(r => first = r);
            Assert.True(Until(() => first != null));
            Assert.True(first.Success, first.Error?.ToString());
            // The cached table and its metadata sit in persistentDataPath, named by locale.
            string cache = Path.Combine(Application.persistentDataPath, "StringTable.en-US.json");
            string meta = File.ReadAllText(Path.Combine(Application.persistentDataPath, "StringTable.en-US.meta"));
            // The metadata keeps the ETag, which the next refresh sends back.
            Assert.Contains("ETag", meta);
            Assert.True(File.Exists(cache));

            // The next refresh asks with If-None-Match; "not modified" keeps the cached copy.
            File.WriteAllText(cache, File.ReadAllText(cache).Replace("\"Cancel\": \"Cancel\"", "\"Cancel\": \"Cancel (cached)\""));
            // The second refresh runs after the cached file was edited, so its outcome shows
            // whether the file was kept.
            XResult second = null;
            LocalizationInGameController.RefreshStrings(r => second = r);
            Assert.True(Until(() => second != null));
            Assert.True(second.Success);
            // The edited value comes back, so the server answered "not modified" and the client
            // used its cached file instead of downloading the table again.
            Assert.Equal("Cancel (cached)", Localization.Get("Cancel"));
            StandAloneClient.AssertNoErrors();
            // The bundled table again, for the tests that follow.
            Localization.Instance.LoadStringTable(null, null, Localization.Instance.Locale, false, null, true, false, null);
            Assert.Equal("Cancel", Localization.Get("Cancel"));
        }

        [Fact]
        public void BundlesMissingFromStreamingAssetsLoadFromTheFallbackTheSettingsName()
        {
            // A fresh engine without login, so no earlier test's state is left in the way.
            string home = Engine.Fresh();
            // Errors are cleared under the list's lock, since no LogIn ran here to start this
            // test's errors from empty.
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            // The installed bundles sit in another folder; StreamingAssets is empty.
            Bundles.Write(Scenes.Names);
            string fallback = Path.Combine(home, "BundleFallback");
            // Moving the folder empties StreamingAssets and puts the bundles exactly at the
            // fallback path.
            Directory.Move(Application.streamingAssetsPath, fallback);
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            // The fallback is set on the ClientSettings singleton that the loader reads, and the
            // finally resets it to null.
            settings.StreamingAssetsFallback = fallback;
            try
            {
                AssetBundleLoader loader = AssetBundleLoader.Instance;
                loader.UpdateAndLoadAssetBundlesAsync();
                // The wait stops on Error as well as on Ready, so a failure ends it at once and
                // the next line reports the state reached.
                Assert.True(Until(() => loader.State == AssetBundleLoader.EState.Ready || loader.State == AssetBundleLoader.EState.Error));
                Assert.Equal(AssetBundleLoader.EState.Ready, loader.State);
                StandAloneClient.AssertNoErrors();
            }
            finally
            {
                settings.StreamingAssetsFallback = null;
            }
        }

        /// <summary>The start logged in as the server's first account (--login), its main menu showing.</summary>
        private ClientController StartLoggedIn()
        {
            // Also stores the controller in the field, where Follow and the assertions read it.
            return client = base.LogIn();
        }

        /// <summary>The main menu's Community menu: the friends lists and the social log.</summary>
        private static void OpenCommunity()
        {
            // Clicks the profile's social button where it lies on the screen, then waits for the
            // Community panel to be active and the social log to exist.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.SocialButton);
            Assert.True(Until(() => CommunityPanel.IsInstantiated && CommunityPanel.Instance.gameObject.activeInHierarchy && SocialLogPanel.IsInstantiated));
        }

        /// <summary>In the find-player dialog that shows: the tab, the name typed and entered, the player's row, then the dialog's button.</summary>
        private static void PickPlayer(string tabKey, string name)
        {
            FindPlayerDialog dialog = null;
            // Picks the first active dialog, since an earlier dialog may still exist inactive. The
            // dialog is captured inside the condition.
            Assert.True(Until(() => (dialog = UnityEngine.Object.FindObjectsOfType<FindPlayerDialog>().FirstOrDefault(d => d.gameObject.activeInHierarchy)) != null), "no find-player dialog");
            // One frame lays out the dialog, so its tabs have screen positions for the pointer.
            StandAloneClient.Frame();
            // The tab is the toggle whose label is the localized string of tabKey, for example
            // FindPlayerTabAll. Single fails if no tab or two tabs have that label.
            Pointer.Click(PlayMenuTests.OnTheScreen(dialog.TabContainer.GetComponentsInChildren<Toggle>().Single(t => t.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == Localization.Get(tabKey))));
            dialog.SearchInputField.Instance.text = name;
            dialog.SearchInputField.Instance.onEndEdit.Invoke(name);
            FindPlayerEntry row = null;
            // Waits for the row whose name matches exactly, capturing it, and fails with the name
            // when it never appears.
            Assert.True(Until(() => (row = dialog.PlayerScroll.content.GetComponentsInChildren<FindPlayerEntry>().FirstOrDefault(r => r.Name == name)) != null), name + " not listed");
            Pointer.Click(PlayMenuTests.OnTheScreen(row));
            // Clicking the row must select it, which turns the Select button on before it is
            // clicked.
            Assert.True(dialog.SelectButton.Interactable);
            Pointer.Click(PlayMenuTests.OnTheScreen(dialog.SelectButton.Instance));
        }

        /// <summary>Community, its Find Player button, the player found by name and followed.</summary>
        private void Follow(GameServer.Account other)
        {
            OpenCommunity();
            // The Following list's Find Player button opens the dialog that PickPlayer then waits
            // for.
            Pointer.Click(PlayMenuTests.OnTheScreen(CommunityPanel.Instance.FollowingFindPlayerButton.Instance));
            PickPlayer("FindPlayerTabAll", other.Player.Name);
            // The wait covers both the client's Following list and the panel's row, since the
            // later tests read the row.
            Assert.True(Until(() => client.Social.IsFollowing(other.Id) && FriendEntry(other) != null));
        }

        private static CommunityFriendEntry FriendEntry(GameServer.Account other)
        {
            // Null when the panel lists no row for the account, and Single fails on two.
            return CommunityPanel.Instance.FollowingScroll.content.GetComponentsInChildren<CommunityFriendEntry>().SingleOrDefault(e => e.AccountId == other.Id);
        }

        /// <summary>The Play menu's tile of the panel, clicked.</summary>
        private static void ClickTile(EPanel panel)
        {
            // Opens the Play menu, the panel of tiles, before the tile is searched.
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PlayButton);
            Assert.True(Until(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy));
            // A tile is found by the start of its text, the localized "Menu_" plus the panel's
            // name, for example Menu_Casual2v2. Inactive children are searched too.
            PlayMenuTests.ClickWhereItLies(PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true).Single(t => t.Text.StartsWith(Localization.Get("Menu_" + panel))));
        }

        private static List<string> Tiles()
        {
            // The first line of each tile's text, which is the title before any line break.
            return PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true).Select(t => t.Text.Split('\n')[0]).ToList();
        }

        /// <summary>Another player's request without a message class of its own, as ClientController sends it.</summary>
        private Task Request(GameServer.Account from, EMessage emessage, DBID dbid, long value = 0, bool flag = false)
        {
            // The private nested request type of ClientController, found by name through
            // reflection. A rename of the type or of its fields Dbid, Value or Flag fails here at
            // run time.
            Type type = typeof(ClientController).GetNestedType("Request_ClFe", BindingFlags.NonPublic);
            // Built with the message kind and 0 as its second argument, then filled below.
            var message = (NetMessage)Activator.CreateInstance(type, emessage, 0uL);
            type.GetField("Dbid").SetValue(message, dbid);
            type.GetField("Value").SetValue(message, value);
            type.GetField("Flag").SetValue(message, flag);
            // The server takes the message as coming from the given account.
            return server.Receive(from, message);
        }

        [Fact]
        public void AFollowedPlayerInvitedToTheAllySlotAcceptsAndTheTeamQueuesIntoTheTwoVersusTwoGame()
        {
            GameServer.Account partner = Player("Partner");
            GameServer.Account[] alone = { Player("AloneA"), Player("AloneB") };
            // Every account on the server, the player's own included, is set to level 4 before the
            // client logs in.
            foreach (GameServer.Account account in server.Accounts)
                account.Player.Level = 4;
            StartLoggedIn();
            Follow(partner);

            // Play, Two-Headed Giant, the ally slot's Invite: the followed partner, invited.
            ClickTile(EPanel.Casual2v2);
            Casual2v2Panel panel = null;
            // The panel is captured inside the condition and must also be active.
            Assert.True(Until(() => (panel = UnityEngine.Object.FindObjectOfType<Casual2v2Panel>()) != null && panel.IsActive()));
            MatchPlayerSlot ally = panel.PlayerSlotContainer1.GetComponentInChildren<MatchPlayerSlot>();
            // The ally slot's first button offers Invite before anyone is invited.
            Assert.Equal("MatchPlayerSlotInvite", ally.Button0.Text);
            ally.Button0.Instance.Click();
            PickPlayer("FindPlayerTabFollowing", "Partner");
            GameServer.PendingChallenge invitation = null;
            // The invitation must be pending on the server and current on the client.
            Assert.True(Until(() => (invitation = server.Challenges.Values.SingleOrDefault()) != null && client.Social.CurrentChallenge != null));
            // Inviting from the 2v2 panel makes a TwoHG challenge, and no dialog opens with it.
            Assert.Equal(MatchType.TwoHG, invitation.MatchType);
            Assert.Null(GameDialog.CurrentText);
            Assert.True(Until(() => ally.PlayerName == "Partner"));

            // The partner accepts: the slot shows it; Enter queues the pair as a team.
            server.Receive(partner, new SocialAction_ClFe(2, server.AccountId, SocialAction.AcceptChallenge, invitation.MatchGroupId)).Wait();
            // The partner's accept shows in the ally slot as the localized Accepted status.
            Assert.True(Until(() => ally.StatusText.text == Localization.Get("SocialStatus_Accepted")));
            Assert.True(Until(() => panel.OkButton.gameObject.activeInHierarchy && panel.OkButton.Interactable));
            panel.OkButton.Instance.Click();
            // Enter queues the pair as two queue entries under the invitation's match group, which
            // keeps them together as one team.
            Assert.True(Until(() => client.InMatchQueue && server.MatchQueue.Count(q => q.GroupId == invitation.MatchGroupId) == 2));

            // Two who queued alone make the other team: the four are matched, ready up and play, the partners allied.
            foreach (GameServer.Account account in alone)
                Request(account, EMessage.EnterMatchmakingQueue, account.Player.DeckList.Equipped, (long)MatchType.TwoHG).Wait();
            // The two solo requests queue with each one's equipped deck as the Dbid and TwoHG as
            // the Value. Four players fill the match.
            Assert.True(Until(() => client.IsMatchOnDeck && client.MatchPlayerCount == 4));
            DBID onDeck = client.MatchOnDeckGameId;
            // The other three ready up on the match the client was offered, sending the game id
            // with Flag true.
            foreach (GameServer.Account account in alone.Append(partner))
                Request(account, EMessage.MatchOnDeckUpdate, onDeck, 0, true).Wait();
            // The game must be valid and started, and the scene change must be over, before it is
            // inspected.
            Assert.True(Until(() => GameController.IsGameValid && GameController.Instance.IsGameStarted && !client.IsSceneChanging), "no game");
            GameController game = GameController.Instance;
            Assert.Equal(MatchType.TwoHG, game.MatchType);
            // The partner is the ally of the front player, so the invited pair plays on one side.
            Assert.Equal(partner.Id, game.GetAlliedPlayer(game.FrontPlayerIdx).AccountId);
            // The challenge that made the team leaves no trace on either side once the game
            // begins.
            Assert.Null(client.Social.CurrentChallenge);
            Assert.Empty(server.Challenges);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AFollowedFriendsRunningGameIsWatchedFromTheCommunityMenu()
        {
            GameServer.Account friend = Player("Friendly");
            GameServer.Account rival = Player("Rival");
            StartLoggedIn();
            Follow(friend);
            // The friend was connected by Player, so the Community row reads online.
            Assert.Equal(Localization.Get("SocialStatus_Online"), FriendEntry(friend).Status.text);

            // The friend's game begins: his entry reads in game, and its menu (the context click) offers Watch.
            GameServer.PlayGame running = null;
            // StartGame is awaited on another thread. The test waits up to five seconds and takes
            // the game it returns.
            Task.Run(async () => running = await server.StartGame(MatchType.Versus, new[] { friend, rival }
                .Select(a => new KeyValuePair<GameServer.Account, Deck>(a, a.Player.GetDeck(a.Player.DeckList.Equipped))).ToList(), false)).Wait(5000);
            // The friend's row changes to the in-game status of a Versus match.
            Assert.True(Until(() => FriendEntry(friend).Status.text == Localization.Get("SocialStatus_InGameVersus")));
            // A right click opens the row's context menu, whose Watch item is clicked next.
            Pointer.Click(PlayMenuTests.OnTheScreen(FriendEntry(friend)), PointerEventData.InputButton.Right);
            Pointer.Click(PlayMenuTests.OnTheScreen(CommunityPanel.Instance.ContextMenu.Items.Single(i => i.Label.Text == Localization.Get("ContextMenu_Watch"))));
            // Watch makes the client a spectator, and the game it watches is the one the server
            // started.
            Assert.True(Until(() => GameController.IsGameValid && GameController.Instance.IsSpectator && !client.IsSceneChanging), "not spectating");
            Assert.Equal(running.Id, GameController.Instance.GameSetup.id);

            // The friend leaves his game: the spectator sees it end.
            Request(friend, EMessage.ExitGame, running.Id).Wait();
            // The friend's ExitGame, sent through Request with the game's id, ends the watched
            // game for the spectator too.
            Assert.True(Until(() => GameController.Instance.SGame.IsGameOver), "the watched game did not go on");
            // Once the game ends, the friend's entry no longer holds a valid game id.
            Assert.False(client.Social.Following[friend.Id].GameId.IsValid);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AFollowedFriendLoggingInIsAnnouncedAndReadsOnline()
        {
            GameServer.Account friend = server.CreateAccount("friendly@example.com", "secret", "Friendly");
            StartLoggedIn();
            Follow(friend);
            // The friend was created without Connect, so the row reads offline right after the
            // follow.
            Assert.Equal(Localization.Get("SocialStatus_Offline"), FriendEntry(friend).Status.text);
            // The pop-up is found among inactive children as well, because it may be hidden until
            // a notice arrives.
            SocialNotification popup = MainMenu2.Instance.PlayerProfile.GetComponentInChildren<SocialNotification>(true);

            // The friend logs in: the pop-up and the social log tell it, his entry reads online.
            server.Connect(friend);
            // Besides Connect, the friend sends a login message. The Login notice follows it,
            // which the broadcast test's Connect alone did not give.
            server.Receive(friend, new LoginWithPasswordMessage(friend.Email, Encoding.UTF8.GetBytes("secret"), false, "Test")).Wait();
            // The notice ends with " is online." and names the friend, and the log gets a Login
            // entry.
            Assert.True(Until(() => popup.Text.text != null && popup.Text.text.EndsWith(" is online.")), "no login notice");
            Assert.Contains("Friendly", popup.Text.text);
            Assert.Contains(SocialLogPanel.Instance.Content.GetComponentsInChildren<SocialLogEntry>(), e => e.Type == SocialNotify.Login);
            Assert.True(Until(() => FriendEntry(friend).Status.text == Localization.Get("SocialStatus_Online")));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ATwoFactorLoginHasItsSocialListsAndTheOrganizersChallengeReachesIt()
        {
            // The player's account now needs the two-factor code, which the start is given below.
            server.TwoFactorCodes[server.Default] = ServerStandIn.Program.TwoFactorCode;
            GameServer.Account organizer = Player("Organizer");
            organizer.Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer);
            GameServer.Account opponent = Player("Opponent");
            NewProcess();
            // Runs the start with e-mail, password, a limit of 3600 and the code as a string. Zero
            // means it ran through.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, 3600, ServerStandIn.Program.TwoFactorCode.ToString()));
            // The start made the controller, so it is taken from the singleton.
            client = ClientController.Instance;
            Assert.NotNull(client.Social);

            // The opponent comes first and the player second. The player then sees the challenge
            // as coming from the opponent.
            var players = new List<NameIdPair> { new NameIdPair(opponent.Id, opponent.Player.Name), new NameIdPair(server.AccountId, server.Player.Name) };
            server.Receive(organizer, new TourneyOrganizerChallenge_ClFe(3, MatchType.Versus, players, DBID.Invalid, false)).Wait();
            // The organizer's challenge reached the client logged in with two factors.
            Assert.True(Until(() => Social.CanAcceptChallenge(opponent.Id)));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AFriendsClientClosedWithoutLogOutReadsOfflineAndIsNotPaired()
        {
            GameServer.Account organizer = Player("Organizer");
            organizer.Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer);
            StartLoggedIn();
            GameServer.Account friend;
            // The raw player is disposed at the end of the block, which closes its connection
            // without a Log Out.
            using (var closed = new OnlinePlayTests.RawPlayer(server, "Friendly"))
            {
                friend = closed.Account;
                Follow(friend);
                Assert.Equal(Localization.Get("SocialStatus_Online"), FriendEntry(friend).Status.text);
            }
            // Closed without Log Out: his entry reads offline and the organizer's pairing of him is refused; his session waits for a reconnect.
            Assert.True(Until(() => FriendEntry(friend).Status.text == Localization.Get("SocialStatus_Offline")), "still online");
            // The friend first, then the player, as in an organizer's pairing of the two.
            var players = new List<NameIdPair> { new NameIdPair(friend.Id, friend.Player.Name), new NameIdPair(server.AccountId, server.Player.Name) };
            server.Receive(organizer, new TourneyOrganizerChallenge_ClFe(3, MatchType.Versus, players, DBID.Invalid, false)).Wait();
            // The server refuses to pair the closed friend, so no challenge is pending.
            Assert.Empty(server.Challenges);
            // The friend's session is kept on the server, and his offline state comes from the
            // closed connection.
            Assert.NotNull(friend.Session);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AFollowerSeesAPlayerWhoLogsOutGoOffline()
        {
            StartLoggedIn();
            using (var follower = new OnlinePlayTests.RawPlayer(server, "Friendly"))
            {
                // The raw client follows the player, then waits for the server's reply to its own
                // follow.
                follower.Send(new SocialAction_ClFe(1, server.AccountId, SocialAction.Follow));
                Assert.NotNull(follower.Wait<SocialAction_FeCl>(10, m => m.Action == SocialAction.Follow));
                // The player's Log Out, from the main menu's escape menu and its confirmation: his follower hears he went offline.
                Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.SettingsButton));
                // The settings button opens the escape menu, and the test waits for its Concede
                // button, which logs out from the main menu.
                Assert.True(Until(() => MainMenu2.Instance.EscapeMenu.Concede.Instance.IsInteractable()), "no escape menu");
                MainMenu2.Instance.EscapeMenu.Concede.Instance.Click();
                // Button 0 of the dialog confirms the Log Out.
                Assert.True(StandAloneClient.ClickDialog(0));
                SocialNotify_FeCl offline = follower.Wait<SocialNotify_FeCl>(10, n => n.Type == SocialNotify.Logout);
                Assert.NotNull(offline);
                // The Logout notice names the player's account.
                Assert.Equal(server.AccountId, offline.Other.AccountId);
                // LastOnline holds a real time, not DateTime.MaxValue.
                Assert.NotEqual(DateTime.MaxValue, ((ClientSocialFriend)offline.Other).LastOnline);
            }
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AChallengeTheServerRefusesSaysWhy()
        {
            GameServer.Account friend = Player("Friendly");
            StartLoggedIn();
            Follow(friend);
            // The friend blocks the player, who still sees him online: the entry's Challenge and its confirmation are refused in words.
            server.Receive(friend, new SocialAction_ClFe(1, server.AccountId, SocialAction.Block)).Wait();
            // The block does not change the player's view: the friend still reads online, so
            // Challenge is offered.
            Assert.Equal(Localization.Get("SocialStatus_Online"), FriendEntry(friend).Status.text);
            Pointer.Click(PlayMenuTests.OnTheScreen(FriendEntry(friend)), PointerEventData.InputButton.Right);
            Pointer.Click(PlayMenuTests.OnTheScreen(CommunityPanel.Instance.ContextMenu.Items.Single(i => i.Label.Text == Localization.Get("ContextMenu_Challenge"))));
            // The confirmation dialog names the friend through the formatted ChallengeConfirmation
            // string.
            Assert.True(Until(() => GameDialog.CurrentText == Localization.GetFormatted("ChallengeConfirmation", "Friendly")), "no confirmation");
            Assert.True(StandAloneClient.ClickDialog(0));
            // Confirming sends the challenge. The server refuses it because of the block, and the
            // refusal shows as ChallengeUnavailable in words.
            Assert.True(Until(() => GameDialog.CurrentText == Localization.Get("ChallengeUnavailable")), "no refusal");
            Assert.True(StandAloneClient.ClickDialog(0));
            // Dismissing the refusal leaves no dialog and no current challenge.
            Assert.True(Until(() => GameDialog.CurrentText == null));
            Assert.Null(client.Social.CurrentChallenge);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheTournamentTilesShowAndAPairedPlayerAcceptsTheOrganizersChallengeIntoTheGame()
        {
            GameServer.Account organizer = Player("Organizer");
            organizer.Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer);
            GameServer.Account opponent = Player("Opponent");
            StartLoggedIn();
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PlayButton);
            Assert.True(Until(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy));
            // Both tournament tiles show because the player's account has the organizer flag, set
            // on the Organizer account through Player.
            Assert.Contains(Localization.Get("Menu_Tourney"), Tiles());
            Assert.Contains(Localization.Get("Menu_TourneyOrganizer"), Tiles());

            // Another organizer pairs the player with one he does not follow: the challenge is in his social log, whose entry accepts it.
            var players = new List<NameIdPair> { new NameIdPair(opponent.Id, opponent.Player.Name), new NameIdPair(server.AccountId, server.Player.Name) };
            // The challenge of the other organizer's pairing, with the opponent listed first and
            // the player second.
            server.Receive(organizer, new TourneyOrganizerChallenge_ClFe(3, MatchType.Versus, players, DBID.Invalid, false)).Wait();
            OpenCommunity();
            SocialLogEntry challenge = null;
            // The social log holds one Challenge1v1 entry, and it names the opponent.
            Assert.True(Until(() => (challenge = SocialLogPanel.Instance.Content.GetComponentsInChildren<SocialLogEntry>().SingleOrDefault(e => e.Type == SocialNotify.Challenge1v1)) != null));
            Assert.Contains("Opponent", challenge.Text.text);
            // Clicking the entry's button accepts the challenge, which starts the game.
            Pointer.Click(PlayMenuTests.OnTheScreen(challenge.Button));
            Assert.True(Until(() => GameController.IsGameValid && GameController.Instance.IsGameStarted && !client.IsSceneChanging), "no game");
            // The opponent sits as the back player and the local player in front.
            Assert.Equal(opponent.Id, GameController.Instance.BackPlayer.AccountId);
            Assert.Empty(server.Challenges);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheOrganizersTabsShowItsTwoVersusTwoSlotsOnlyOnTheirTab()
        {
            // The flag goes on the player's own account before the start logs in.
            server.Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer);
            StartLoggedIn();
            ClickTile(EPanel.TourneyOrganizer);
            TournamentOrganizerPanel panel = null;
            Assert.True(Until(() => TournamentOrganizerPanel.IsInstantiated && (panel = TournamentOrganizerPanel.Instance).gameObject.activeInHierarchy), "no organizer");
            // Reads which of the four slot containers are active, in slot order.
            Func<bool[]> shown = () => new[] { panel.PlayerSlotContainer0, panel.PlayerSlotContainer1, panel.PlayerSlotContainer2, panel.PlayerSlotContainer3 }.Select(c => c.activeInHierarchy).ToArray();
            Assert.Equal(new[] { true, true, false, false }, shown());
            // The tab buttons are clicked through OnPointerClick with an event of the current
            // EventSystem. 2v2 shows all four slots, and 1v1 hides the last two again.
            panel.Setup2v2Button.OnPointerClick(new PointerEventData(EventSystem.current));
            Assert.Equal(new[] { true, true, true, true }, shown());
            panel.Setup1v1Button.OnPointerClick(new PointerEventData(EventSystem.current));
            Assert.Equal(new[] { true, true, false, false }, shown());
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheOrganizersTwoVersusTwoPairingChallengesItsFourAndStartsTheirGameOnceTheyAccept()
        {
            server.Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer);
            // Four online accounts, in the order the slots will take them.
            GameServer.Account[] four = new[] { "First", "Second", "Third", "Fourth" }.Select(Player).ToArray();
            StartLoggedIn();
            ClickTile(EPanel.TourneyOrganizer);
            TournamentOrganizerPanel panel = null;
            Assert.True(Until(() => TournamentOrganizerPanel.IsInstantiated && (panel = TournamentOrganizerPanel.Instance).gameObject.activeInHierarchy), "no organizer");
            panel.Setup2v2Button.OnPointerClick(new PointerEventData(EventSystem.current));
            // Each slot's Select opens the find-player dialog, whose Online tab picks the player.
            GameObject[] slots = { panel.PlayerSlotContainer0, panel.PlayerSlotContainer1, panel.PlayerSlotContainer2, panel.PlayerSlotContainer3 };
            // Each slot's Select opens a dialog, and PickPlayer fills the slot from the Online
            // tab.
            for (int i = 0; i < 4; i++)
            {
                slots[i].GetComponentInChildren<TourneyPlayerSlot>().Button0.Instance.Click();
                PickPlayer("FindPlayerTabOnline", four[i].Player.Name);
            }

            // With a player gone offline the pairing is refused: the main menu's message tells why in words, and the panel is free again.
            GameServer.Session away = four[3].Session;
            // With no session the server takes the fourth player as offline. The session is put
            // back at 676.
            four[3].Session = null;
            // One frame before ButtonA, so the panel sees its filled slots.
            StandAloneClient.Frame();
            panel.ButtonA.Instance.Click();
            Assert.True(Until(() => GameDialog.CurrentText != null), "no refusal");
            Assert.Equal(Localization.Get("PlayersUnavailable"), GameDialog.CurrentText);
            // The refusal leaves the status empty, and the panel is free again once the dialog is
            // dismissed.
            Assert.Equal("", panel.StatusText.text);
            Assert.True(StandAloneClient.ClickDialog(0));
            Assert.True(Until(() => GameDialog.CurrentText == null && panel.ButtonA.Interactable));

            // Back online: the first player challenges the other three, each accepting from his social log; their game starts and the organizer hears it.
            four[3].Session = away;
            // The same four, now all online, are paired again.
            panel.ButtonA.Instance.Click();
            Assert.True(Until(() => panel.StatusText.text == "Waiting for players..."));
            GameServer.PendingChallenge challenge = Assert.Single(server.Challenges.Values);
            // The first slot's player is the challenger and the other three, in slot order, are
            // asked.
            Assert.Equal(four.Skip(1), challenge.Asked);
            foreach (GameServer.Account asked in four.Skip(1))
                server.Receive(asked, new SocialAction_ClFe(5, four[0].Id, SocialAction.AcceptChallenge, challenge.MatchGroupId)).Wait();
            // The game starts only after all three have accepted.
            Assert.True(Until(() => panel.StatusText.text == "Match started!"));
            Assert.True(Until(() => Notified().Contains(SocialNotify.TourneyOrganizerMatchStart)));
            GameServer.PlayGame game = Assert.Single(server.Games.Values);
            Assert.Equal(MatchType.TwoHG, game.Setup.MatchType);
            // The game's players are the four in the order of the slots.
            Assert.Equal(four.Select(a => a.Id), game.Setup.players.Select(p => p.controller));
            Assert.Empty(server.Challenges);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The start, online against a fresh server, up to MainMenu2's login panel.</summary>
        private MainMenu2 StartOnline()
        {
            NewProcess();
            // Runs the start without standAlone and with a limit of 3600, which leaves it at the
            // main menu without logging in.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: false, maxFrames: 3600));
            MainMenu2 menu = MainMenu2.Instance;
            // The login panel is shown by hand and given one frame to build.
            menu.ShowPanel(EPanel.Login);
            StandAloneClient.Frame();
            return menu;
        }

        [Fact]
        public void LoginWithGoogleInTheBrowserLogsInOnceThePageIsSignedIn()
        {
            MainMenu2 menu = StartOnline();

            // The Google button opens the provider's page (the site config's website, once fetched); the client polls while it is not signed in.
            Assert.True(Engine.RunUntil(() => SiteConfig.ServerInstance != null, 10), "no site config");
            menu.LoginPanel.LoginWithGoogleButton.Instance.Click();
            string page = Application.LastOpenedUrl;
            // The page carries a token in its query, and the server uses it to log the client in
            // once the page is signed in.
            Assert.StartsWith(server.BaseUrl + "Account/ExternalLogin?OAuthProvider=Google&RhinoAuthToken=", page);
            // Expected to be false: while the page is not visited the client keeps polling and
            // stays logged out for the 4 allowed.
            Assert.False(Engine.RunUntil(() => ClientController.Instance.IsLoggedIn, 4));
            using (var browser = new System.Net.Http.HttpClient())
                Assert.True(browser.GetAsync(page).Result.IsSuccessStatusCode);
            // Visiting the page signs it in, and the polling client logs in within 15.
            Assert.True(Engine.RunUntil(() => ClientController.Instance.IsLoggedIn, 15));
            Assert.Equal(server.AccountId, ClientController.Instance.LoginInfo.AccountId);
            // The login reaches the server as exactly one token login, for the player's account.
            Assert.Equal(server.AccountId, Assert.Single(server.ReceivedOf<LoginWithTokenMessage>()).AccountId);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AFollowedPlayerFoundAloneInTheCommunitysFindPlayerIsNotPickedToFollowAgain()
        {
            GameServer.Account friend = Player("Friendly");
            StartLoggedIn();
            // The follow is made through the manager, not through the dialog, before Community is
            // opened.
            Social.PerformSocialAction(SocialAction.Follow, friend.Player.Name, friend.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => client.Social.IsFollowing(friend.Id)));

            // Community, its Find Player button, the followed friend's name typed and entered: the one row is greyed and the Follow button stays off.
            OpenCommunity();
            Pointer.Click(PlayMenuTests.OnTheScreen(CommunityPanel.Instance.FollowingFindPlayerButton.Instance));
            FindPlayerDialog dialog = null;
            Assert.True(Until(() => (dialog = UnityEngine.Object.FindObjectsOfType<FindPlayerDialog>().FirstOrDefault(d => d.gameObject.activeInHierarchy)) != null), "no find-player dialog");
            dialog.SearchInputField.Instance.text = "Friendly";
            dialog.SearchInputField.Instance.onEndEdit.Invoke("Friendly");
            // The test waits until Friendly is listed, then requires it to be the only row.
            Assert.True(Until(() => dialog.PlayerScroll.content.GetComponentsInChildren<FindPlayerEntry>().Any(r => r.Name == "Friendly")), "Friendly not listed");
            FindPlayerEntry row = Assert.Single(dialog.PlayerScroll.content.GetComponentsInChildren<FindPlayerEntry>());
            // An already followed player's row is not interactable, so Select stays off and the
            // same follow cannot be sent twice.
            Assert.False(row.Interactable);
            Assert.False(dialog.SelectButton.Interactable, "the greyed row is picked");
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheOrganizersPopUpOfAStartedGameWatchesItWhenClicked()
        {
            // The organizer flag is set before login, as in the pairing test, but no log panel is
            // shown here.
            LogIn(s => s.Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer));
            GameServer.Account first = Player("First");
            GameServer.Account second = Player("Second");
            SceneKit.BeginScene();
            TournamentOrganizerPanel prefab = SceneKit.Prefab(typeof(TournamentOrganizerPanel), 0).GetComponent<TournamentOrganizerPanel>();
            Assert.True(TournamentOrganizerPanel.InstantiateAndShow(EPanel.TourneyOrganizer, prefab, SceneKit.Canvas("BandCanvas").transform, true, true));
            TournamentOrganizerPanel panel = TournamentOrganizerPanel.Instance;
            // The pop-up of the main menu's canvas.
            SocialNotification popup = UnityEngine.Object.Instantiate(SceneKit.Prefab(typeof(SocialNotification), 0).GetComponent<SocialNotification>(), SceneKit.Canvas("MenuCanvas").transform, false);
            // Initialized so the pop-up shows the notices that arrive from here on.
            popup.Initialize();

            // The two players in the slots, then Start Match; the second accepts and their game starts.
            foreach (var pick in new[] { (panel.PlayerSlotContainer0, first), (panel.PlayerSlotContainer1, second) })
            {
                TourneyPlayerSlot slot = pick.Item1.GetComponentInChildren<TourneyPlayerSlot>();
                slot.UpdateState(true, false, DBID.Invalid, pick.Item2.Id, DBID.Invalid, "");
                slot.PlayerName = pick.Item2.Player.Name;
            }
            StandAloneClient.Frame();
            // Start Match makes the pending challenge the second player accepts below.
            panel.ButtonA.Instance.Click();
            GameServer.PendingChallenge challenge = null;
            // The challenge is captured once the server has it, because its match group is needed
            // for the accept.
            Assert.True(Until(() => (challenge = server.Challenges.Values.SingleOrDefault()) != null));
            server.Receive(second, new SocialAction_ClFe(5, first.Id, SocialAction.AcceptChallenge, challenge.MatchGroupId)).Wait();

            // The pop-up of the started game, clicked, watches it: the organizer becomes its spectator.
            Assert.True(Until(() => popup.Text.text != null && popup.Text.text.Contains("Second")), "no pop-up of the started game");
            // Clicking the pop-up of the started game makes the organizer's account,
            // server.Default, a spectator of the only running game.
            popup.Button.Click();
            Assert.True(Until(() => server.Games.Values.Single().Spectators.Contains(server.Default)), "the pop-up's click watches no game");
            StandAloneClient.AssertNoErrors();
        }
    }
}
