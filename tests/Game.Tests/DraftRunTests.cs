using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The draft runs (gauntlet and arena) as a user plays them from the Play menu's tiles: Enter on
    /// the run's panel, the draft picked by right-clicks as fast as the draft allows, the Draft
    /// scene's own end opening the deck editor, the editor's Back handing the deck to the run, the
    /// run's bouts, and its end rewards collected from the panel.
    /// </summary>
    [Collection("Engine")]
    public class DraftRunTests
    {
        static PointerEventData Click(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            return new PointerEventData(EventSystem.current) { button = button };
        }

        /// <summary>The Play menu's tile of the given title, clicked.</summary>
        static void ClickTile(string titleKey)
        {
            MainMenu2.Instance.PlayMenuClick();
            Assert.True(Engine.RunUntil(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy, 10));
            PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true)
                .Single(t => t.Text.StartsWith(Localization.Get(titleKey))).Instance.Click();
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Waits until the button shows and can be clicked, and a user has seen it (a fifth of a
        /// second, of the game's frames and of real time, as the frames run faster here), then clicks it.
        /// </summary>
        static void ClickWhenReady(Func<ProxyButton> button, string what, int seconds = 20)
        {
            ProxyButton b = null;
            int frames = 0;
            DateTime since = DateTime.MaxValue;
            Assert.True(Engine.RunUntil(() =>
            {
                if ((b = button()) == null || !b.gameObject.activeInHierarchy || !b.Interactable)
                {
                    frames = 0;
                    since = DateTime.MaxValue;
                    return false;
                }
                if (frames++ == 0)
                    since = DateTime.UtcNow;
                return frames > 12 && DateTime.UtcNow - since > TimeSpan.FromSeconds(0.2);
            }, seconds), what + " is not offered");
            Pointer.Click(PlayMenuTests.OnTheScreen(b.Instance));
        }

        /// <summary>
        /// The draft scene opens; each option is right-clicked as soon as its card has landed and can
        /// be picked (Begin takes a round that is only shown), until the draft ends itself and the
        /// deck editor opens on the drafted deck.
        /// </summary>
        static void DraftAtTheUsersPace(ClientController client)
        {
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Draft" && UnityEngine.Object.FindObjectOfType<Draft>() != null && !client.IsSceneChanging, 30), "no draft");
            DraftOptionContainer options = UnityEngine.Object.FindObjectOfType<Draft>().DraftOptionContainer;
            int clicks = 0;
            Assert.True(Engine.RunUntil(() =>
            {
                if (DeckEditorUi.Instance != null && SceneManager.GetActiveScene().name != "Draft")
                    return !client.IsSceneChanging && !DeckEditorUi.Instance.CollectionUi.HasPendingFilterOperation;
                if (options == null)
                    return false;
                // One click a frame, on each card that can be picked in turn (a booster picks its option).
                BaseEditorCard[] cards = options.GetComponentsInChildren<BaseEditorCard>().Where(c => c.Interactable && c.container == options).ToArray();
                if (cards.Length > 0)
                    Pointer.Click(Reached(cards[clicks++ % cards.Length]), PointerEventData.InputButton.Right);
                else if (options.BeginButton.gameObject.activeInHierarchy && options.BeginButton.Interactable)
                    Pointer.Click(PlayMenuTests.OnTheScreen(options.BeginButton.Instance));
                return false;
            }, 180), "the draft did not end in the deck editor");
        }

        /// <summary>An option's card where a user reaches it: at the right end of its collider's middle line (a booster's band lies under the card in front but for its end).</summary>
        static GameObject Reached(BaseEditorCard card) => PlayMenuTests.OnTheScreen(card, RectTransformUtility.WorldToScreenPoint(Camera.main,
            card.Collider.transform.TransformPoint(card.Collider.center + new Vector3(card.Collider.size.x * 0.45f, 0f, 0f))));

        /// <summary>The editor's Back hands the drafted deck to the run; its prompt about the drafted path and power is answered OK.</summary>
        static void EditorBack()
        {
            TopBar.Instance.BackButton.OnPointerClick(Click());
            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText != null, 10), "no prompt");
            Assert.Equal(Localization.Get("SetPathAndPowerPrompt"), GameDialog.CurrentText);
            Assert.True(Engine.RunUntil(() => StandAloneClient.ClickDialog(0), 10));
        }

        static GameController CombatStarted()
        {
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted, 60), "no game started");
            return GameController.Instance;
        }

        /// <summary>
        /// The opponent concedes on the user's turn; the end screen's rewards are clicked through until
        /// its buttons show, a card won showing its abilities' lines.
        /// </summary>
        static WinLoseController OpponentConcedes(GameController game)
        {
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            GamePerformer.Instance.Perform(game.BackPlayer, GameAction.BuildConcede(game.BackPlayer, 0));
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 20), "the game is not over");
            Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
            WinLoseController winLose = game.winLoseController;
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                {
                    Card card = RewardsController.Instance.CardTargetCard.GetComponentInChildren<Card>();
                    if (card != null && card.CardData.Abilities.Length > 0)
                        Assert.False(string.IsNullOrEmpty(card.cardText.text), card.CardData.name + " shows no text");
                    Pointer.Click(PlayMenuTests.OnTheScreen(RewardsController.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
                }
                return winLose.LerpToggleButtonPanel.IsOn && new[] { winLose.ButtonLeft, winLose.ButtonCenter, winLose.ButtonRight }.Any(b => b.gameObject.activeSelf && b.Text != "");
            }, 30), "the end-of-game screen showed no buttons");
            return winLose;
        }

        /// <summary>
        /// A gauntlet run from the Play menu's tile: Enter, the draft, the editor's Back, Next Battle
        /// and each won bout's next-bout button (fromPanel: its Main Menu and the panel's Next Battle)
        /// until the last bout is won (stageWon tells the run took the win), then the completed run's
        /// rewards from the panel.
        /// </summary>
        static void GauntletRun(ClientController client, Func<int, bool> stageWon, bool fromPanel = false)
        {
            ClickTile("Menu_Gauntlet");
            ClickWhenReady(() => GauntletPanel.IsInstantiated ? GauntletPanel.Instance.ButtonA : null, "Enter Gauntlet");
            DraftAtTheUsersPace(client);
            Assert.True(client.GauntletState.DraftState.Done);
            EditorBack();
            Assert.True(Engine.RunUntil(() => GauntletPanel.IsInstantiated && GauntletPanel.Instance.gameObject.activeInHierarchy && !client.IsSceneChanging, 30), "not back on the gauntlet");
            Assert.DoesNotContain("missing string", GauntletPanel.Instance.InstructionText.text);

            int stages = WorldDatabase.Instance.gauntletdb.GetNumStagesInLevel(client.GauntletState.Level);
            for (int stage = 0; stage < stages; stage++)
            {
                if (stage == 0 || fromPanel)
                    NextBattle(stage);
                GameController game = CombatStarted();
                Assert.Equal(MatchType.Gauntlet, game.MatchType);
                Assert.True(game.BackPlayer.IsAi);
                // The board's menu offers Suspend for a bout saved on this device, none for one played on the server (its leaving concedes).
                ProxyButton menu = UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton");
                menu.Instance.Click();
                Assert.Equal(client.IsStandAlone, UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Suspend.Instance.gameObject.activeInHierarchy);
                menu.Instance.Click();
                WinLoseController winLose = OpponentConcedes(game);
                Assert.True(Engine.RunUntil(() => stageWon(stage), 20), "no result of bout " + stage);
                string next = stage == stages - 1 || fromPanel ? "WinLose_MainMenu" : stage == stages - 2 ? "WinLose_FinalBout" : "WinLose_NextBout" + (stage + 1);
                Assert.NotNull(Shown(winLose, next));
                Pointer.Click(PlayMenuTests.OnTheScreen(Shown(winLose, next).Instance));
                Assert.True(Engine.RunUntil(() => !GameController.IsInstantiated || GameController.Instance != game, 30));
            }

            // The main menu shows the gauntlet panel again, where the completed run's rewards are collected.
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));
            int gold = client.Gold;
            ClickWhenReady(() => GauntletPanel.IsInstantiated && GauntletPanel.Instance.RewardsButton.Text == "Collect Reward" ? GauntletPanel.Instance.RewardsButton : null, "Collect Reward");
            RewardsClickedThrough(() => client.GauntletState.State == GauntletState.EState.None);
            Assert.True(Engine.RunUntil(() => client.Gold > gold, 10), "no gold paid out");
            Assert.True(Engine.RunUntil(() => GauntletPanel.Instance.ButtonA.Interactable, 10), "Enter is not offered again");
        }

        /// <summary>
        /// The gauntlet panel's Next Battle, labelled with the bout's fight and shown as it is labelled,
        /// clicked as soon as it is offered (the panel's replies may still be arriving).
        /// </summary>
        static void NextBattle(int stage)
        {
            Assert.True(Engine.RunUntil(() => GauntletPanel.IsInstantiated && GauntletPanel.Instance.gameObject.activeInHierarchy && GauntletPanel.Instance.ButtonA.Interactable
                && GauntletPanel.Instance.ButtonA.Text.StartsWith(Localization.GetFormatted("Next Battle", "")), 30), "Next Battle is not offered");
            ProxyButton button = GauntletPanel.Instance.ButtonA;
            Assert.Equal(Localization.GetFormatted("Next Battle", "Fight " + (stage + 1)), button.Text);
            Assert.Equal(button.Text.ToUpper(), button.Instance.GetComponentInChildren<Text>().text);
            Pointer.Click(PlayMenuTests.OnTheScreen(button.Instance));
        }

        /// <summary>The rewards screen's rewards are clicked through until it closes.</summary>
        static void RewardsClickedThrough(Func<bool> done)
        {
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    Pointer.Click(PlayMenuTests.OnTheScreen(RewardsController.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
                return done();
            }, 30), "the rewards did not close");
        }

        static ProxyButton Shown(WinLoseController winLose, string text)
        {
            return new[] { winLose.ButtonLeft, winLose.ButtonCenter, winLose.ButtonRight }.FirstOrDefault(b => b.gameObject.activeSelf && b.Text == text);
        }

        /// <summary>The start logged in to the in-process server, as --login does, with the account at the given level.</summary>
        static ClientController LoggedIn(OnlineSession online, int level)
        {
            online.Server.Player.Level = level;
            ClientController client = online.LogIn();
            Assert.True(client.CurrentPanel == EPanel.Main, "not logged in: " + client.CurrentPanel);
            return client;
        }

        /// <summary>The game of a bout starts; if the match panel asks, its Play is clicked.</summary>
        static GameController BoutStarted(MatchPanel panel)
        {
            Assert.True(Engine.RunUntil(() =>
            {
                ProxyButton play = new[] { panel.Button0, panel.Button1 }.FirstOrDefault(b => b.gameObject.activeInHierarchy && b.Interactable && b.Text == "PLAY");
                if (play != null)
                    Pointer.Click(PlayMenuTests.OnTheScreen(play.Instance));
                return GameController.IsGameValid && GameController.Instance.IsGameStarted;
            }, 60), "no game started");
            return GameController.Instance;
        }

        /// <summary>An arena run from the Play menu's tile: Enter (shown as the panel words it), the draft and the editor's Back.</summary>
        static void ArenaEntered(ClientController client)
        {
            ClickTile("Menu_Arena");
            ClickWhenReady(() =>
            {
                if (!ArenaPanel.IsInstantiated)
                    return null;
                ProxyButton enter = ArenaPanel.Instance.ButtonA;
                Assert.Equal(enter.Text.ToUpper(), enter.Instance.GetComponentInChildren<Text>().text);
                return enter;
            }, "Enter Arena");
            DraftAtTheUsersPace(client);
            Assert.True(client.ArenaState.DraftState.Done);
            EditorBack();
            Assert.True(Engine.RunUntil(() => ArenaPanel.IsInstantiated && ArenaPanel.Instance.gameObject.activeInHierarchy && !client.IsSceneChanging, 30), "not back on the arena");
            // The stage list shows the labels it is given, translated once.
            Assert.True(Engine.RunUntil(() => ArenaPanel.Instance.StagesScrollList.Items.Count > 1, 10), "no stage list");
            Assert.Equal(new[] { Localization.Get("GauntletNode_EditDeck"), Localization.Get("GauntletNode_Fight1") }, ArenaPanel.Instance.StagesScrollList.Items.Take(2).Select(i => i.Label.Text));
        }

        /// <summary>
        /// An arena run entered, Next Battle queued and its bout won, the end screen's Requeue and
        /// the main menu's arena panel for the next bout, won too, then Abandon (OK) ends the run
        /// with its rewards.
        /// </summary>
        static void ArenaRun(ClientController client)
        {
            ArenaEntered(client);
            ClickWhenReady(() => ArenaPanel.Instance.ButtonA.Text.StartsWith(Localization.GetFormatted("Next Battle", "")) ? ArenaPanel.Instance.ButtonA : null, "Next Battle");
            GameController game = BoutStarted(ArenaPanel.Instance.MatchPanelInstance);
            Assert.Equal(MatchType.Arena, game.MatchType);
            WinLoseController winLose = OpponentConcedes(game);
            Assert.True(Engine.RunUntil(() => client.ArenaState.Wins == 1, 20), "no bout result");
            Pointer.Click(PlayMenuTests.OnTheScreen(Shown(winLose, "WinLose_Requeue").Instance));
            Assert.True(Engine.RunUntil(() => client.InMatchQueue || client.IsMatchOnDeck, 10), "not queued again");
            Pointer.Click(PlayMenuTests.OnTheScreen(Shown(winLose, "WinLose_MainMenu").Instance));
            Assert.True(Engine.RunUntil(() => ArenaPanel.IsInstantiated && ArenaPanel.Instance.gameObject.activeInHierarchy && !client.IsSceneChanging, 30), "not back on the arena");
            GameController second = BoutStarted(ArenaPanel.Instance.MatchPanelInstance);
            Assert.NotEqual(game.GameSetup.id, second.GameSetup.id);
            winLose = OpponentConcedes(second);
            Assert.True(Engine.RunUntil(() => client.ArenaState.Wins == 2, 20), "no result of the second bout");

            Pointer.Click(PlayMenuTests.OnTheScreen(Shown(winLose, "WinLose_MainMenu").Instance));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));
            ClickWhenReady(() => ArenaPanel.IsInstantiated && ArenaPanel.Instance.RewardsButton.Text == "Abandon Arena" ? ArenaPanel.Instance.RewardsButton : null, "Abandon Arena");
            Assert.True(Engine.RunUntil(() => StandAloneClient.ClickDialog(0), 10), "no confirmation");
            RewardsClickedThrough(() => client.ArenaState.State == ArenaState.EState.None);
            Assert.True(Engine.RunUntil(() => ArenaPanel.Instance.ButtonA.Interactable, 10), "Enter is not offered again");
        }

        [Fact]
        public void AnArenaRunIsEnteredDraftedItsBoutsMatchmadeAndItsRewardsCollectedOnline()
        {
            using (var online = new OnlineSession())
            {
                ClientController client = LoggedIn(online, 6);
                ArenaRun(client);
                Assert.Equal(2, online.Server.Player.MatchHistory.Matches.Count(m => m.MatchType == MatchType.Arena));
                Assert.Null(online.Server.Player.ArenaState);
                StandAloneClient.AssertNoErrors();
            }
        }

        [Fact]
        public void AnArenaRunAbandonedWithNoWinsPaysNoRewardsOnline()
        {
            using (var online = new OnlineSession())
            {
                ClientController client = LoggedIn(online, 6);
                ArenaEntered(client);
                int gold = client.Gold;
                ClickWhenReady(() => ArenaPanel.Instance.RewardsButton.Text == "Abandon Arena" ? ArenaPanel.Instance.RewardsButton : null, "Abandon Arena");
                Assert.True(Engine.RunUntil(() => GameDialog.CurrentText != null, 10), "no confirmation");
                Assert.Equal(Localization.Get("AbandonArenaNoRewards"), GameDialog.CurrentText);
                Assert.True(Engine.RunUntil(() => StandAloneClient.ClickDialog(0), 10));
                RewardsClickedThrough(() => client.ArenaState.State == ArenaState.EState.None);
                Assert.True(Engine.RunUntil(() => ArenaPanel.Instance.ButtonA.Interactable, 10), "Enter is not offered again");
                Assert.Equal(gold, online.Server.Player.Gold);
                Assert.Equal(gold, client.Gold);
                StandAloneClient.AssertNoErrors();
            }
        }

        [Fact]
        public void AGauntletRunIsDraftedAtTheUsersPaceItsBoutsPlayedAndItsRewardsCollectedOnTheLocalProfile()
        {
            Engine.Fresh();
            StandAloneClient.Welcomed(save => { save.Level = 3; save.Gold = 500; });
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            GauntletRun(client, stage => PlayerSaveData.LoadLast().GauntletState.Stages[stage].State == GauntletState.GauntletStage.EState.Won);
            Assert.Equal(GauntletState.EState.None, PlayerSaveData.LoadLast().GauntletState.State);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AGauntletRunIsEnteredDraftedAndItsBoutsAgainstTheMobsPlayedOnline()
        {
            using (var online = new OnlineSession())
            {
                ClientController client = LoggedIn(online, 3);
                GauntletRun(client, stage => online.Server.Player.GauntletState.Stages[stage].State == GauntletState.GauntletStage.EState.Won, fromPanel: true);
                Assert.Equal(GauntletState.EState.None, online.Server.Player.GauntletState.State);
                StandAloneClient.AssertNoErrors();
            }
        }
    }
}
