using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The game modes started from the Play menu's tiles as a user clicks them in stand-alone,
    /// played to their end with their rewards on the end screen and in the save.
    /// </summary>
    [Collection("Engine")]
    public class PlayMenuTests
    {
        /// <summary>The start in stand-alone to the main menu, on a new profile (Welcome) or one already welcomed.</summary>
        internal static ClientController MainMenuClient(bool newPlayer = false, Action<PlayerSaveData> edit = null)
        {
            Engine.Fresh();
            if (!newPlayer)
                StandAloneClient.Welcomed(edit);
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            return client;
        }

        /// <summary>The button (a main menu button, a panel's Play or Back) clicked where it lies, once its panel has slid in.</summary>
        internal static void ClickWhereItLies(ProxyButton button)
        {
            Vector2 at = -Vector2.one;
            Assert.True(Engine.RunUntil(() => at == (at = Pointer.ScreenPoint(button.Instance.gameObject)), 10), button.name + " does not lie still");
            Pointer.Click(OnTheScreen(button.Instance));
        }

        /// <summary>The Play menu's tile of the given title, clicked where it lies; the Play menu shows its eight tiles.</summary>
        internal static void ClickTile(string titleKey)
        {
            ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PlayButton);
            Assert.True(Engine.RunUntil(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy, 10));
            MainMenuProxyButton[] tiles = PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true);
            Assert.Equal(8, tiles.Length);
            ClickWhereItLies(tiles.Single(t => t.Text.StartsWith(Localization.Get(titleKey))));
        }

        internal static GameController CombatStarted()
        {
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted, 30));
            return GameController.Instance;
        }

        /// <summary>The Play menu's Brawl tile and its panel's OK clicked: the brawl's board once its game starts.</summary>
        internal static GameController BrawlStarted()
        {
            ClickTile("Menu_Brawl");
            ClickWhereItLies(BrawlPanel.Instance.OkButton);
            return CombatStarted();
        }

        /// <summary>The opponent (the AI's seat) concedes; the rewards the game worked out, before the end screen shows them.</summary>
        internal static List<Rewards.Reward> OpponentConcedes(GameController game)
        {
            Player back = game.BackPlayer;
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty && BoardTests.NoHint(game), 30));
            GamePerformer.Instance.Perform(back, GameAction.BuildConcede(back, 0));
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10));
            Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
            return game.GetRewards()?.ToList();
        }

        /// <summary>What the pointer reaches first at the part's place (where it lies on screen, unless given), which lies inside the screen.</summary>
        internal static GameObject OnTheScreen(Component part, Vector2? place = null)
        {
            Vector2 at = place ?? Pointer.ScreenPoint(part.gameObject);
            Assert.True(new Rect(0f, 0f, Screen.width, Screen.height).Contains(at), part.name + " lies off the screen, at " + at);
            return Pointer.UnderThePointer(part, at);
        }

        /// <summary>The end screen shows the rewards (the user clicks through them where they lie; texts gets the reward texts shown), then its buttons; its hide button hides it; its main menu button, if shown, leads back.</summary>
        internal static void EndScreenAndBackToTheMenu(GameController game, bool rewarded = true, List<string> texts = null)
        {
            bool shown = false;
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                {
                    shown = true;
                    if (RewardsController.Instance.RewardPanel.IsOn)
                        texts?.Add(RewardsController.Instance.RewardText.Text);
                    // Its click goes on, at what it shows too (a won card at its middle).
                    Pointer.Click(OnTheScreen(RewardsController.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
                }
                WinLoseController screen = game.winLoseController;
                return screen.LerpToggleButtonPanel.IsOn && new[] { screen.ButtonLeft, screen.ButtonCenter }.Any(b => b.gameObject.activeSelf && b.Text != "");
            }, 30), "the end-of-game screen showed no buttons");
            Assert.Equal(rewarded, shown);
            if (rewarded)
                Assert.Empty(game.GetRewards());
            // Its hide button, clicked where it lies, hides it over the board, taking clicks no more; its main menu button
            // leads back; a won mission goes on to the next one instead.
            WinLoseController winLose = game.winLoseController;
            Pointer.Click(OnTheScreen(winLose.HideButton.Instance));
            Assert.False(winLose.HideButton.gameObject.activeInHierarchy || FullScreenOverlay.Instance.IsClickEnabled, "the end screen did not hide");
            ProxyButton menu = new[] { winLose.ButtonLeft, winLose.ButtonCenter }.FirstOrDefault(b => b.gameObject.activeSelf && b.Text == "WinLose_MainMenu");
            if (menu != null)
            {
                Pointer.Click(OnTheScreen(menu.Instance));
                Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !ClientController.Instance.IsSceneChanging, 30));
            }
            else
                Assert.Contains(winLose.ButtonCenter.Text, new[] { "WinLose_Continue", "WinLose_NextMission" });
            StandAloneClient.AssertNoErrors();
        }

        static int Sum(List<Rewards.Reward> rewards, Rewards.Type type) => rewards.Where(r => r.type == type).Sum(r => r.value.iValue);

        [Fact]
        public void BrawlFromItsTileIsPlayedToTheEndAndRewarded()
        {
            ClientController client = MainMenuClient();
            int experience = client.PlayerData.Experience;
            GameController game = BrawlStarted();
            Assert.Equal(MatchType.Brawl, game.MatchType);
            // The first emote of the player's emote wheel shows its text.
            Assert.NotEqual(EmoteClass.Count, game.FrontPlayer.EmoteControl.PerformExtended(12, 0));
            List<Rewards.Reward> rewards = OpponentConcedes(game);
            Assert.NotEmpty(rewards);
            EndScreenAndBackToTheMenu(game);
            Assert.Equal(experience + Sum(rewards, Rewards.Type.Experience), PlayerSaveData.LoadLast().Experience);
        }

        [Fact]
        public void BrawlsPlayedAgainUpToLevelThreeShowTheLevelUpMissionOnTheEndScreen()
        {
            // One win short of level 2: the wins (Play Again, no return to the menu) reach level 2, then 3.
            ClientController client = MainMenuClient(edit: save => { save.Level = 1; save.Experience = 99; });
            GameController game = BrawlStarted();
            bool missionAdded = false;
            while (client.PlayerData.Level < 3)
            {
                List<Rewards.Reward> rewards = OpponentConcedes(game);
                missionAdded |= rewards.Any(r => r.type == Rewards.Type.DailyMissionGuidAdd);
                Assert.True(Engine.RunUntil(() =>
                {
                    if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                        Pointer.Click(OnTheScreen(RewardsController.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
                    return game.winLoseController.LerpToggleButtonPanel.IsOn;
                }, 30));
                StandAloneClient.AssertNoErrors();
                if (client.PlayerData.Level < 3)
                {
                    Pointer.Click(OnTheScreen(game.winLoseController.ButtonRight.Instance));
                    GameController previous = game;
                    Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance != previous && GameController.Instance.IsGameStarted, 30));
                    game = GameController.Instance;
                }
            }
            // The level-up's breadcrumb mission is the client's own, as the end screen showed it.
            Assert.True(missionAdded);
            Assert.NotNull(client.DailyMissionCollection.Get((GUID)0x050bc8ebae07861cul));
        }

        [Fact]
        public void Casual1v1FromItsTileIsAPracticeGameAgainstTheComputer()
        {
            ClientController client = MainMenuClient();
            int experience = client.PlayerData.Experience;
            ClickTile("Menu_Casual1v1");
            ClickWhereItLies(Casual1v1Panel.Instance.OkButton);
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Practice, game.MatchType);
            Assert.True(game.BackPlayer.IsAi);
            // A practice game has no rewards (Practice.GetRewards).
            Assert.Null(OpponentConcedes(game));
            EndScreenAndBackToTheMenu(game, false);
            Assert.Equal(experience, PlayerSaveData.LoadLast().Experience);
        }

        [Fact]
        public void PracticeFromTheCasualTileDrawsOpponentsOfTheirOwnWithTheirNames()
        {
            MainMenuClient();
            // The missions' own sides: their scripted opponents and their player sides.
            var missionSides = WorldDatabase.Instance.missiondb.byguid.Values.SelectMany(m => new[] { m.Mob, m.Player }).ToHashSet();
            ClickTile("Menu_Casual1v1");
            ClickWhereItLies(Casual1v1Panel.Instance.OkButton);
            GameController game = CombatStarted();
            for (int start = 0; ; start++)
            {
                // The opponent's portrait shows the name the string table gives a mob that is no mission's side.
                Assert.Equal(MatchType.Practice, game.MatchType);
                string name = game.BackPlayer.Portrait.nameText.text;
                Assert.Contains(WorldDatabase.Instance.mobdb.byguid.Values, m => Localization.Get(m.NameKey) == name && !missionSides.Contains(m.guid));
                if (start == 5)
                    break;

                // The user concedes through the board's menu button and the escape menu's Concede, each clicked where it lies, and
                // loses; the end screen's Play Again starts the next practice.
                Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
                Pointer.Click(OnTheScreen(UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance));
                Pointer.Click(OnTheScreen(UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Concede.Instance));
                Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10) && !game.SGame.players[game.FrontPlayerIdx].IsWinner, "the user did not lose");
                WinLoseController screen = game.winLoseController;
                Assert.True(Engine.RunUntil(() => screen.LerpToggleButtonPanel.IsOn && screen.ButtonRight.gameObject.activeSelf && screen.ButtonRight.Text == "WinLose_PlayAgain", 30), "no Play Again");
                Pointer.Click(OnTheScreen(screen.ButtonRight.Instance));
                GameController last = game;
                Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance != last && GameController.Instance.IsGameStarted, 30));
                game = GameController.Instance;
            }
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ASuspendedBrawlIsContinuedFromItsTile()
        {
            ClientController client = MainMenuClient();
            GameController game = BrawlStarted();
            DBID gameId = game.SGame.GameId;
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));

            // The board's menu button opens the escape menu; Suspend leaves the game saved.
            Pointer.Click(OnTheScreen(UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance));
            EngineLoop.RunFrame();
            EscapeMenu menu = UnityEngine.Object.FindObjectOfType<EscapeMenu>(true);
            Assert.True(menu.gameObject.activeSelf && menu.Suspend.gameObject.activeSelf);
            Pointer.Click(OnTheScreen(menu.Suspend.Instance));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));
            PlayerSaveData saved = PlayerSaveData.LoadLast();
            Assert.True(saved.GetFlag(PlayerDataStatusFlags.BrawlGameInProgress));
            Assert.Equal(gameId, saved.SavedGameState.GameId);

            // The brawl tile's panel offers to continue it.
            ClickTile("Menu_Brawl");
            Assert.Equal("Continue", BrawlPanel.Instance.OkButton.Text);
            ClickWhereItLies(BrawlPanel.Instance.OkButton);
            game = CombatStarted();
            Assert.Equal(gameId, game.SGame.GameId);
            Assert.NotEmpty(OpponentConcedes(game));
            EndScreenAndBackToTheMenu(game);
            Assert.False(PlayerSaveData.LoadLast().GetFlag(PlayerDataStatusFlags.BrawlGameInProgress));
        }

        [Fact]
        public void ANewPlayerIsWelcomedAndItsContinueStartsTheFirstMission()
        {
            ClientController client = MainMenuClient(newPlayer: true);
            Assert.Equal(GameDifficulty.None, client.Difficulty);
            Assert.True(client.MissionState.HasCombatMission);
            Assert.True(Engine.RunUntil(() => WelcomePanel.IsInstantiated && WelcomePanel.Instance.gameObject.activeInHierarchy, 10));
            ClickWhereItLies(WelcomePanel.Instance.ContinueButton);
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Story, game.MatchType);
            Assert.Equal(MissionDatabase.Story001Guid, game.SGame.GameSetup.MissionGuid);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheFirstStoryMissionFromItsTileIsPlayedAndRewarded()
        {
            ClientController client = MainMenuClient();
            int gold = client.PlayerData.Gold;
            ClickTile("Menu_Story");
            // The next chapter's first episode is centred; its art is clicked.
            Pointer.Click(OnTheScreen(StoryPanel.Instance.NextChapterButton));
            Assert.True(Engine.RunUntil(() => StoryPanel.Instance.StorySlugScrollView.CurrentSlug?.MissionData.Guid == MissionDatabase.Story001Guid, 10));
            StorySlug slug = StoryPanel.Instance.StorySlugScrollView.CurrentSlug;
            GUID mission = slug.MissionData.Guid;
            ClickWhereItLies(slug.ArtButton);
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Story, game.MatchType);
            Assert.Equal(mission, game.SGame.GameSetup.MissionGuid);
            // The mission's scenario script plays the mission's intro once the game has begun.
            Assert.True(Engine.RunUntil(() => game.StoryController.IsPlaying, 10), "the mission's script played no intro");
            List<Rewards.Reward> rewards = OpponentConcedes(game);
            Assert.NotEmpty(rewards);
            // The rewards screen shows each text from the string table: the experience gained among them.
            var texts = new List<string>();
            EndScreenAndBackToTheMenu(game, texts: texts);
            Assert.Contains(Localization.GetFormatted("GainedXP", Sum(rewards, Rewards.Type.Experience), 0), texts);
            Assert.DoesNotContain(texts, t => t.Contains("missing string"));
            PlayerSaveData saved = PlayerSaveData.LoadLast();
            Assert.True(saved.Missions.IsComplete(mission));
            Assert.True(saved.Gold > gold);
        }

        [Fact]
        public void TheTutorialMissionFromTheStoryTileIsPlayedToItsEnd()
        {
            // A new player: the tutorial mission, which Mission_Story001 follows, is in progress from the start.
            MainMenuClient();
            ClickTile("Menu_Story");
            // The first chapter's tutorial episode is centred; its art is clicked.
            StorySlug slug = StoryPanel.Instance.StorySlugScrollView.CurrentSlug;
            Assert.Equal(MissionDatabase.Tutorial001Guid, slug.MissionData.Guid);
            ClickWhereItLies(slug.ArtButton);
            GameController game = CombatStarted();
            // The user follows the tutorial: he clicks on its dialogs, burns the card its burn helper
            // shows, uses his power (the infusion, which needs no target) where its hint points, makes
            // the casts, uses and attacks its steps ask for (Marching Orders' side picked on the
            // casting choice panel) and ends the turns End Turn lets him end; he wins on turn six.
            Player local = game.LocalPlayer;
            (HashSet<string> said, HashSet<string> done) = TutorialTests.FollowTheTutorial(game);
            Assert.Contains("burn1", done);
            Assert.Contains("summon1", done);
            Assert.Contains(done, d => d.StartsWith("power"));
            // The rules took the power's use and the side picked for Marching Orders.
            var actions = Enumerable.Range(0, game.History.GameActionCount).Select(i => game.History.GameAction(i).Action).ToList();
            Assert.Contains(actions, a => a.type == GameAction.Type.ActivateAbility && a.actor.type == ActionTarget.Type.Power && a.actor.playerIdx == local.Index);
            Assert.Contains(actions, a => a.type == GameAction.Type.CastSpell && a.TryGetValue(GameActionValueKeys.CastingChoice, out CastingChoice side) && side == CastingChoice.Left);
            Assert.Contains(said, text => text.Contains("your mana grew by one"));
            Assert.DoesNotContain(said, text => text.Contains("FastTutorial_"));
            Assert.True(game.SGame.GetPlayer(local.Index).IsWinner);
            // The end screen says so, shows the rewards, then its buttons, with nothing logged.
            TMPro.TextMeshProUGUI title = game.winLoseController.Text;
            Assert.True(Engine.RunUntil(() => title.gameObject.activeInHierarchy && title.text == Localization.Get("You Win"), 10), "the end screen showed no title");
            EndScreenAndBackToTheMenu(game);
        }

        /// <summary>The Puzzle tile's panel (from level 3).</summary>
        static void PuzzlePanelOpens()
        {
            ClickTile("Menu_Puzzle");
            Assert.True(Engine.RunUntil(() => PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.gameObject.activeInHierarchy, 10));
        }

        [Fact]
        public void APuzzleImportedWithShiftPIsPlayedToItsEnd()
        {
            ClientController client = MainMenuClient(edit: save => save.Level = 3);
            PuzzlePanelOpens();
            GUIUtility.systemCopyBuffer = "p1 hand: Firebolt\np1 deck: EmberImp\np1 mana: 3\np2 deck: TideSprite\np2 life: 2\np2 lane 4: TideSprite\n";
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.P, true);
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.P, false);
            EngineLoop.RunFrame();
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.LeftShift, false);
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Puzzle, game.MatchType);
            Assert.Equal(2, game.SGame.GetPlayer(1).CurHealth);
            Assert.Null(OpponentConcedes(game));
            EndScreenAndBackToTheMenu(game, false);
        }

        [Fact]
        public void APuzzleFromThePanelIsPlayedAndRewarded()
        {
            ClientController client = MainMenuClient(edit: save => save.Level = 3);
            PuzzlePanelOpens();
            Assert.NotNull(PuzzlePanel.Instance.Selected);
            GUID puzzle = PuzzlePanel.Instance.Selected.Guid;
            ClickWhereItLies(PuzzlePanel.Instance.OKButton);
            GameController game = CombatStarted();
            Assert.Equal(MatchType.Puzzle, game.MatchType);
            Assert.Equal(puzzle, game.SGame.GameSetup.MissionGuid);
            Assert.NotEmpty(OpponentConcedes(game));
            EndScreenAndBackToTheMenu(game);
            Assert.True(Puzzle.IsCompleted(PlayerSaveData.LoadLast().PuzzleProgress, puzzle));
        }

        [Fact]
        public void TheArenaFromItsTileStartsNoDraftInStandAlone()
        {
            ClientController client = MainMenuClient(edit: save => save.Level = 6);
            ClickTile("Menu_Arena");
            Assert.True(Engine.RunUntil(() => ArenaPanel.IsInstantiated && ArenaPanel.Instance.gameObject.activeInHierarchy, 10));
            ClickWhereItLies(ArenaPanel.Instance.ButtonA);
            EngineLoop.RunFrame();
            Assert.False(client.ArenaInProgress);
            Assert.Equal(ArenaState.EState.None, PlayerSaveData.LoadLast().ArenaState?.State ?? ArenaState.EState.None);
            Assert.Equal(Globals.MainMenu2SceneName, SceneManager.GetActiveScene().name);
            StandAloneClient.AssertNoErrors();
        }
    }
}
