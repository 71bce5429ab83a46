using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The game modes a stand-alone client starts from the main menu, played in the combat scene
    /// to their end: the AI plays its seat (or concedes, for a quick win), the test plays the local
    /// seat through the calls the UI makes, the rewards reach the profile, and the end-of-game
    /// screen's exit leads back to the main menu.
    /// </summary>
    [Collection("Engine")]
    public class GameModeJobTests
    {
        /// <summary>The start run to the main menu in stand-alone, as a user switches it on in the network options.</summary>
        static ClientController MainMenuClient()
        {
            Engine.Fresh();
            StandAloneClient.Welcomed();
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            return client;
        }

        static GameController CombatStarted()
        {
            bool ok = Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted, 30);
            Assert.True(ok, "sgame " + (GameController.IsInstantiated ? (GameController.Instance.SGame != null) + " players " + GameController.Instance.players.Count : "no controller"));
            return GameController.Instance;
        }

        /// <summary>Frames until the game is over; the user ends each of his turns by his seat's End Turn button.</summary>
        static void PlayUntilOver(GameController game, int seconds = 120)
        {
            Player local = game.LocalPlayer;
            Assert.True(Engine.RunUntil(() =>
            {
                if (game.SGame.IsGameOver)
                    return true;
                if (GameController.CanPerformNormalTurnActions(local.Index) && !game.SGame.GetPlayer(local.Index).EndTurnReady)
                    local.endTurnButton.OnPointerClick(new PointerEventData(EventSystem.current));
                return false;
            }, seconds), $"the game was not over by turn {game.SGame.Turn}");
        }

        /// <summary>The end-of-game screen opens its buttons; the user clicks through any rewards it shows first.</summary>
        static WinLoseController ButtonsShow(GameController game)
        {
            WinLoseController winLose = game.winLoseController;
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                return winLose.LerpToggleButtonPanel.IsOn;
            }, 30), "the end-of-game screen showed no buttons");
            return winLose;
        }

        /// <summary>The end-of-game screen's main menu button leads back to the main menu.</summary>
        static void ExitToMainMenu(GameController game, ClientController client)
        {
            WinLoseController winLose = ButtonsShow(game);
            Assert.True(winLose.ButtonLeft.gameObject.activeSelf);
            winLose.ButtonLeft.Instance.Click();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));
        }

        /// <summary>The opponent (the AI's seat) concedes, as a player who leaves the game does.</summary>
        static void OpponentConcedes(GameController game)
        {
            Player back = game.BackPlayer;
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            GamePerformer.Instance.Perform(back, GameAction.BuildConcede(back, 0));
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10));
            EndScreenShows();
        }

        /// <summary>The end-of-game screen opens once the game's end is presented.</summary>
        static void EndScreenShows()
        {
            Assert.True(Engine.RunUntil(() => ModalStates.Instance.IsActive(ModalState.GameEnd), 10));
        }

        [Fact]
        public void PracticeIsPlayedToTheEndAndExitsToTheMainMenu()
        {
            ClientController client = MainMenuClient();
            client.BeginSinglePlayerPractice(client.DeckList.Equipped);
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Practice, game.MatchType);
            Assert.True(game.BackPlayer.IsAi);

            PlayUntilOver(game);
            Assert.True(game.SGame.players.Any(p => p.IsWinner));
            ExitToMainMenu(game, client);
        }

        [Fact]
        public void ConcedingAPracticeGameLetsTheOtherSideWin()
        {
            ClientController client = MainMenuClient();
            client.BeginSinglePlayerPractice(client.DeckList.Equipped);
            GameController game = CombatStarted();
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));

            // The board's menu button, then the escape menu's Concede.
            Player front = game.FrontPlayer;
            UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance.Click();
            EngineLoop.RunFrame();
            UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Concede.Instance.Click();
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10));
            Assert.True(game.SGame.players[game.BackPlayer.Index].IsWinner);
            Assert.False(game.SGame.players[front.Index].IsWinner);
            ExitToMainMenu(game, client);
        }

        [Fact]
        public void AWonBrawlAppliesItsRewardsToTheProfile()
        {
            ClientController client = MainMenuClient();
            int experience = client.PlayerData.Experience;
            client.BeginSinglePlayerBrawl();
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Brawl, game.MatchType);

            OpponentConcedes(game);
            Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
            Rewards rewards = game.GetRewards();
            Assert.NotNull(rewards);
            int earned = rewards.Where(r => r.type == Rewards.Type.Experience).Sum(r => r.value.iValue);
            Assert.True(earned > 0, "no experience in " + rewards.Count + " rewards");
            Assert.Same(rewards, game.GetRewards());
            Assert.Equal(experience + earned, client.PlayerData.Experience);
            Assert.Equal(experience + earned, PlayerSaveData.LoadLast().Experience);
            ExitToMainMenu(game, client);
        }

        [Fact]
        public void AWonStoryMissionIsRewardedAndSavedAsComplete()
        {
            GUID mission = (GUID)0x0caf1071d96045d6ul;     // Mission_Story001, followed by Mission_Story002
            GUID next = (GUID)0x030d845318646b71ul;
            ClientController client = MainMenuClient();
            int gold = client.PlayerData.Gold;
            client.BeginStoryMission(mission, 1);
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Story, game.MatchType);
            Assert.Equal(mission, game.SGame.GameSetup.MissionGuid);

            OpponentConcedes(game);
            Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
            Assert.True(client.MissionState.IsComplete(mission), "rewards: " + string.Join(", ", game.GetRewards()?.Select(r => r.type.ToString()) ?? new string[0]));
            Assert.Equal(gold + 100, client.PlayerData.Gold);
            PlayerSaveData saved = PlayerSaveData.LoadLast();
            Assert.True(saved.Missions.IsComplete(mission));
            Assert.True(saved.Missions.IsInProgress(next));
            Assert.Equal(gold + 100, saved.Gold);

            // The mission's outro (or, without one, the next mission) is the one way on.
            WinLoseController winLose = ButtonsShow(game);
            Assert.True(winLose.ButtonCenter.gameObject.activeSelf);
            Assert.Contains(winLose.ButtonCenter.Text, new[] { "WinLose_Continue", "WinLose_NextMission" });
        }

        [Fact]
        public void TheLocalPlayerUsesItsPowerOnTheOpponent()
        {
            ClientController client = MainMenuClient();
            client.BeginSinglePlayerPractice(client.DeckList.Equipped);
            GameController game = CombatStarted();
            Player local = game.LocalPlayer;
            SPlayer slocal = game.SGame.GetPlayer(local.Index);
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));

            // The board's path and power hold the deck's relics (Ember Rush: PathOfEmbers, SmitePower).
            Assert.NotNull(slocal.Path);
            Assert.NotNull(slocal.Power);
            Assert.Equal(slocal.Path.Iid, local.Path.Iid);
            Assert.Equal(slocal.Power.Iid, local.Power.Iid);
            Assert.Equal("SmitePower", local.Power.Card.CardData.name);
            Assert.Equal("PathOfEmbers", local.Path.Card.CardData.name);
            Assert.Equal("2", local.Power.Cost.GetComponentInChildren<UnityEngine.UI.Text>(true).text);
            // Other parts of the board may still complain while it is set up, but not its path and power.
            lock (StandAloneClient.Errors)
                Assert.DoesNotContain(StandAloneClient.Errors, e => System.Text.RegularExpressions.Regex.IsMatch(e, "Relic|Power|Path|SPlayer"));

            // The local seat burns a card each turn (dropping it on the mana bar) and ends
            // its turns until the power can be paid for.
            Assert.True(Engine.RunUntil(() =>
            {
                if (!GamePerformer.Instance.PresentationQueueEmpty)
                    return false;
                if (local.Power.CanActivate)
                    return true;
                SPlayer me = game.SGame.GetPlayer(local.Index);
                if (GameController.CanPerformNormalTurnActions(local.Index) && !me.EndTurnReady)
                {
                    SCard burnable = me.hand.FirstOrDefault(c => c.CardData.IsBurnable);
                    if (me.IsBurnActionAvailable && burnable != null)
                        BoardTests.PlayByPointer(game, GameAction.BuildBurn(burnable));
                    else
                        local.endTurnButton.OnPointerClick(new PointerEventData(EventSystem.current));
                }
                return false;
            }, 60), $"the power was never usable (turn {game.SGame.Turn})");

            // The power clicked, then the opponent's portrait, ends in this action.
            slocal = game.SGame.GetPlayer(local.Index);
            SPlayer sopponent = game.SGame.GetPlayer(local.Opposite.Index);
            int health = sopponent.CurHealth;
            int mana = slocal.GetMana(ManaType.Clear);
            GameAction activate = GameAction.BuildActivateAbility(slocal.Power, sopponent.BuildActionTarget());
            BoardTests.PlayByPointer(game, activate);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 30));
            Assert.Equal(health - 1, game.SGame.GetPlayer(sopponent.Index).CurHealth);
            Assert.Equal(mana - 2, game.SGame.GetPlayer(local.Index).GetMana(ManaType.Clear));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ATutorialLoadsIntoTheCombatScene()
        {
            MainMenuClient();
            TutorialMenuController.LoadTutorial(1);
            GameController game = CombatStarted();
            Assert.Equal(Globals.CombatSceneName, SceneManager.GetActiveScene().name);
            Assert.True(game.IsLive);
            Assert.Equal(2, game.SGame.players.Count);
        }
    }
}
