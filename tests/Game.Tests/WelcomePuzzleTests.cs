using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The Welcome panel a new player gets and the puzzles of the Puzzle panel, from the start in
    /// stand-alone, each game played by the user's own moves.
    /// </summary>
    [Collection("Engine")]
    public class WelcomePuzzleTests
    {
        /// <summary>The start in stand-alone to the main menu (home: a new start on the same saved data); errors count from the first start on.</summary>
        static ClientController Start(string home = null)
        {
            if (home != null)
            {
                Environment.SetEnvironmentVariable("UNITY_STANDIN_HOME", home);
                EngineLoop.Reset();
            }
            else
            {
                lock (StandAloneClient.Errors)
                    StandAloneClient.Errors.Clear();
            }
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            return client;
        }


        /// <summary>The new game once its first turn is shown.</summary>
        static GameController GameStarted(GameController last = null)
        {
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance != last && GameController.Instance.IsGameStarted, 30), "no game started");
            GameController game = GameController.Instance;
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            return game;
        }

        /// <summary>The board's menu button opens the escape menu; one of its buttons is clicked.</summary>
        static void EscapeMenu(Func<EscapeMenu, ProxyButton> button)
        {
            UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance.Click();
            EscapeMenu menu = UnityEngine.Object.FindObjectOfType<EscapeMenu>(true);
            Assert.True(Engine.RunUntil(() => button(menu).Instance.IsInteractable(), 5), "the escape menu did not show");
            Assert.All(new[] { menu.Resume, menu.Options, menu.Missions, menu.Guide, menu.Concede, menu.Suspend }, b => Assert.False(string.IsNullOrEmpty(b.Text), b.name + " has no label"));
            button(menu).Instance.Click();
        }

        /// <summary>The end screen's buttons (clicking through rewards and outros) until its main menu button leads back.</summary>
        static void BackToTheMenu(GameController game)
        {
            WinLoseController screen = game.winLoseController;
            ProxyButton menu = null;
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                ProxyButton[] shown = new[] { screen.ButtonLeft, screen.ButtonCenter, screen.ButtonRight }.Where(b => b.gameObject.activeSelf).ToArray();
                menu = shown.FirstOrDefault(b => b.Text == "WinLose_MainMenu");
                // A story mission's outro plays before its buttons.
                ProxyButton next = shown.FirstOrDefault(b => b.Text == "WinLose_Continue");
                if (menu == null && next != null && screen.LerpToggleButtonPanel.IsOn)
                    next.Instance.Click();
                return menu != null && screen.LerpToggleButtonPanel.IsOn;
            }, 30), "the end screen offered no way back to the menu");
            menu.Instance.Click();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !ClientController.Instance.IsSceneChanging, 30));
        }

        [Fact]
        public void TheWelcomeEndsWithADifficultySoTheMenuAndItsStoryTileFollowTheFirstMission()
        {
            Engine.Fresh();
            ClientController client = Start();
            Assert.Equal(GameDifficulty.None, client.Difficulty);
            Assert.True(Engine.RunUntil(() => WelcomePanel.IsInstantiated && WelcomePanel.Instance.gameObject.activeInHierarchy, 10));
            WelcomePanel welcome = WelcomePanel.Instance;
            Assert.Equal(WelcomeStage.Begin, welcome.Stage);
            PlayMenuTests.ClickWhereItLies(welcome.ContinueButton);
            Assert.Equal(WelcomeStage.Close, welcome.Stage);
            Assert.Equal(GameDifficulty.Easy, client.Difficulty);

            // The first mission, given up through the board's escape menu.
            GameController game = GameStarted();
            Assert.Equal(MissionDatabase.Story001Guid, game.SGame.GameSetup.MissionGuid);
            EscapeMenu(menu => menu.Concede);
            BackToTheMenu(game);

            // Back in the menu, the welcome does not come again; the Play menu's Story tile shows its panel.
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && !client.IsSceneChanging && client.CurrentPanel != EPanel.None, 10));
            for (int i = 0; i < 30; i++)
                EngineLoop.RunFrame();
            Assert.NotEqual(EPanel.Welcome, client.CurrentPanel);
            Assert.False(WelcomePanel.IsInstantiated && WelcomePanel.Instance.gameObject.activeInHierarchy);
            Assert.Equal(GameDifficulty.Easy, StandAloneClient.Saved().Difficulty);
            // The menu came back on the Story panel (the mission's); the Play menu slides it out and its Story tile brings it back.
            Assert.Equal(EPanel.Story, client.CurrentPanel);
            PlayMenuTests.ClickTile("Menu_Story");
            Assert.True(Engine.RunUntil(() => client.CurrentPanel == EPanel.Story && StoryPanel.IsInstantiated && StoryPanel.Instance.PanelShown, 3), "the Story tile showed no panel");
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void APuzzleGivenUpByEndingItsTurnStartsOverAndASuspendedOneContinuesToBeSolved()
        {
            Engine.Fresh();
            // A player of level 3 who has picked a faction, so the quick-launch panel offers a suspended puzzle.
            StandAloneClient.Welcomed(save =>
            {
                save.Level = 3;
                save.DailyMissionCollection = new SDailyMissionStateCollection { Faction = ManaType.Red };
            });
            string home = Environment.GetEnvironmentVariable("UNITY_STANDIN_HOME");
            Start();
            PlayMenuTests.ClickTile("Menu_Puzzle");
            Assert.True(Engine.RunUntil(() => PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.gameObject.activeInHierarchy, 10));
            PuzzlePanel panel = PuzzlePanel.Instance;
            GUID puzzle = panel.Selected.Guid;
            // The list's titles and the selected puzzle's description are in the string table.
            Assert.Equal(Localization.GetFormatted("Puzzle01desc", Localization.Get("Puzzle01")), panel.DescriptionText.text);
            foreach (Text text in panel.GetComponentsInChildren<Text>())
                Assert.DoesNotContain("missing string", text.text);
            PlayMenuTests.ClickWhereItLies(panel.OKButton);
            GameController game = GameStarted();
            Assert.Equal(puzzle, game.SGame.GameSetup.MissionGuid);
            int turn = game.SGame.Turn;

            // The user reads the puzzle's guide, burns the one spell that would win, then suspends the puzzle.
            TutorialTests.GuideClickedAway(game);
            SPlayer me = game.SGame.GetPlayer(game.LocalPlayer.Index);
            BoardTests.PlayByPointer(game, GameAction.BuildBurn(me.hand[0]));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 10));
            EscapeMenu(menu => menu.Suspend);
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !ClientController.Instance.IsSceneChanging, 30));

            // At the next start the quick-launch panel continues it where it was left.
            ClientController client = Start(home);
            Assert.True(client.PuzzleGameInProgress);
            Assert.True(Engine.RunUntil(() => MainMenu2.Instance.QuickLaunchPanel.gameObject.activeInHierarchy, 10));
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.QuickLaunchPanel.GoButton);
            game = GameStarted();
            Assert.Equal(puzzle, game.SGame.GameSetup.MissionGuid);
            Assert.Empty(game.SGame.GetPlayer(game.LocalPlayer.Index).hand);

            // With nothing left to win with, the end turn button gives the puzzle up: it starts over from its own position.
            Assert.False(game.SGame.IsGameOver);
            game.LocalPlayer.endTurnButton.OnPointerClick(new PointerEventData(EventSystem.current));
            GameController last = game;
            game = GameStarted(last);
            Assert.Equal(puzzle, game.SGame.GameSetup.MissionGuid);
            Assert.Equal(turn, game.SGame.Turn);
            me = game.SGame.GetPlayer(game.LocalPlayer.Index);
            SPlayer opponent = game.SGame.GetPlayer(game.LocalPlayer.Opposite.Index);
            Assert.Single(me.hand);

            // The puzzle started over shows its guide again; the spell cast at the opponent solves it.
            TutorialTests.GuideClickedAway(game);
            BoardTests.PlayByPointer(game, GameAction.BuildCastSpell(me.hand[0], ActionTarget.BuildPlayer(opponent)));
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10));
            Assert.True(game.SGame.GetPlayer(game.LocalPlayer.Index).IsWinner);
            BackToTheMenu(game);
            PlayerSaveData saved = PlayerSaveData.LoadLast();
            Assert.True(Puzzle.IsCompleted(saved.PuzzleProgress, puzzle));
            Assert.False(saved.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress));
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The lines of the user's hand card of that name.</summary>
        static string[] CardLines(GameController game, string name) =>
            System.Text.RegularExpressions.Regex.Replace(game.LocalPlayer.Hand.Cards.Single(c => c.Name == name).cardText.text, "<[^>]*>", "").Split('\n');

        /// <summary>The user's card of that name, summoned by pointer into the lane, attacks the opponent behind the lane.</summary>
        static void SummonedAttacks(GameController game, string name, int lane)
        {
            SPlayer me = game.SGame.GetPlayer(game.LocalPlayer.Index);
            BoardTests.PlayByPointer(game, GameAction.BuildSummon(me.hand.Single(c => c.CardData.name == name), me.TeamIndex, lane));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 10));
            // The rules' game the board plays on now.
            me = game.SGame.GetPlayer(game.LocalPlayer.Index);
            SPlayer opponent = game.SGame.GetPlayer(game.LocalPlayer.Opposite.Index);
            BoardTests.PlayByPointer(game, GameAction.BuildAttack(me.Team.GetCreatureFromLane(lane), ActionTarget.BuildPlayer(opponent, lane)));
        }

        [Fact]
        public void TheSecondAndThirdPuzzlesAreWonByPointerAlongTheLinesTheirGuidesPointTo()
        {
            Engine.Fresh();
            StandAloneClient.Welcomed(save => save.Level = 3);
            Start();
            PlayMenuTests.ClickTile("Menu_Puzzle");
            Assert.True(Engine.RunUntil(() => PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.gameObject.activeInHierarchy, 10));
            PuzzlePanel panel = PuzzlePanel.Instance;
            PuzzleSlug second = panel.GetComponentsInChildren<PuzzleSlug>().Single(s => s.Data.name == "Puzzle02");
            Pointer.Click(second.gameObject);
            Assert.Same(second, panel.Selected);
            PlayMenuTests.ClickWhereItLies(panel.OKButton);
            GameController game = GameStarted();
            Assert.Equal(second.Guid, game.SGame.GameSetup.MissionGuid);

            // Puzzle02 ("make every point of mana count"): the Scorch burned for its red gem, the Blazewing summoned with
            // the mana into a lane the Defender does not guard attacks the opponent behind it.
            TutorialTests.GuideClickedAway(game);
            // The Blazewing in hand names its keywords, then says what each does.
            Assert.Equal(new[] { "Haste, First Strike", "Can act the turn it is summoned.", "Deals combat damage before its opponent." }, CardLines(game, "Blazewing"));
            BoardTests.PlayByPointer(game, GameAction.BuildBurn(game.SGame.GetPlayer(game.LocalPlayer.Index).hand.Single(c => c.CardData.name == "Scorch")));
            SummonedAttacks(game, "Blazewing", 4);
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10));
            Assert.True(game.SGame.GetPlayer(game.LocalPlayer.Index).IsWinner);

            // The end screen's next puzzle button: Puzzle03 ("think before you play"): the Ash Hound summoned into a lane
            // the Coral Knight does not hold attacks the opponent, and the Firebolt is cast at her.
            WinLoseController screen = game.winLoseController;
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                return screen.LerpToggleButtonPanel.IsOn && screen.ButtonRight.gameObject.activeSelf && screen.ButtonRight.Text == "WinLose_Puzzle";
            }, 30), "the end screen offered no next puzzle");
            // As at any game against the AI: no Good Game, nor its hint.
            Assert.False(screen.GoodGameButton.gameObject.activeInHierarchy || screen.GoodGameHint.gameObject.activeInHierarchy, "a puzzle's end screen offered Good Game");
            screen.ButtonRight.Instance.Click();
            game = GameStarted(game);
            GUID third = Puzzle.GetNextPuzzle(second.Guid);
            Assert.Equal(third, game.SGame.GameSetup.MissionGuid);
            TutorialTests.GuideClickedAway(game);
            Assert.Equal(new[] { "Haste", "Can act the turn it is summoned." }, CardLines(game, "AshHound"));
            SummonedAttacks(game, "AshHound", 1);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 10));
            SPlayer me = game.SGame.GetPlayer(game.LocalPlayer.Index);
            BoardTests.PlayByPointer(game, GameAction.BuildCastSpell(me.hand.Single(c => c.CardData.name == "Firebolt"), ActionTarget.BuildPlayer(game.SGame.GetPlayer(game.LocalPlayer.Opposite.Index))));
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10));
            Assert.True(game.SGame.GetPlayer(game.LocalPlayer.Index).IsWinner);
            BackToTheMenu(game);
            PlayerSaveData saved = PlayerSaveData.LoadLast();
            Assert.True(Puzzle.IsCompleted(saved.PuzzleProgress, second.Guid));
            Assert.True(Puzzle.IsCompleted(saved.PuzzleProgress, third));
            StandAloneClient.AssertNoErrors();
        }
    }
}
