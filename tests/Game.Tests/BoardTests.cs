using System.Threading;
using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The combat board started from the menus as a user does and played by the user's own moves
    /// (burn, play, move, attack, power, end turn): creatures die in combat, a game is suspended
    /// and continued, the End Turn button ends turn after turn, the card tracker (a hovered slug
    /// showing its card), a graveyard's card wheel and the portrait's emote menu are opened; the
    /// board keeps with the rules and nothing logs an error.
    /// </summary>
    [Collection("Engine")]
    public class BoardTests
    {
        internal static ClientController MainMenuClient(Action<PlayerSaveData> edit = null)
        {
            Engine.Fresh();
            StandAloneClient.Welcomed(edit);
            // From the start on, nothing may log an error.
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            return client;
        }


        internal static GameController CombatStarted(GameController previous = null)
        {
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance != previous && GameController.Instance.IsGameStarted, 30));
            return GameController.Instance;
        }

        /// <summary>The user may act now (his turn, nothing pending, the board idle).</summary>
        internal static bool UsersTurn(GameController game) =>
            NoHint(game) && GameController.CanPerformNormalTurnActions(game.LocalPlayer.Index) && GamePerformer.Instance.PresentationQueueEmpty;

        /// <summary>A click on the seat's portrait opens its menu, which the seat sees open; its Profile, clicked where it lies, shows
        /// the seat's profile (as shows has it), whose Back, clicked where it lies, closes it.</summary>
        internal static void ProfileShownAndClosed(Player seat, Func<PlayerProfileDetailsPanel, bool> shows)
        {
            Pointer.Click(BoardCreatureTests.OnScreen(seat.Portrait));
            Assert.True(seat.HasActiveContextMenu, "the seat sees no menu open");
            Pointer.Click(PlayMenuTests.OnTheScreen(seat.Portrait.ContextMenu.Content.GetComponentsInChildren<XButton>()
                .Single(i => i.GetComponentInChildren<UnityEngine.UI.Text>(true).text == Localization.Get("ContextMenu_Profile"))));
            Assert.True(Engine.RunUntil(() => PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.isActiveAndEnabled
                && shows(PlayerProfileDetailsPanel.Instance), 10), "no profile of the seat");
            Pointer.Click(PlayMenuTests.OnTheScreen(PlayerProfileDetailsPanel.Instance.BackButton.Instance));
            Assert.True(Engine.RunUntil(() => !PlayerProfileDetailsPanel.Instance.isActiveAndEnabled && !ModalStates.Instance.IsActive(), 5), "the profile stayed open");
        }

        /// <summary>
        /// A hint the game shows him in a game with no guided steps (his first turn's card cost, the card tracker, his empty
        /// deck) answered as he does: its dialog clicked where it lies once it offers a click, else the overlay once it
        /// takes one. Whether none shows.
        /// </summary>
        internal static bool NoHint(GameController game)
        {
            if (!TutorialController.IsTutorialActive() || game.MatchType is MatchType.Story or MatchType.Puzzle)
                return true;
            CharacterDialog dialog = TutorialTests.Dialog;
            if (dialog.gameObject.activeInHierarchy && dialog.AdvanceIndicatorLerp.IsOn)
                TutorialTests.ClickDialog();
            else if (FullScreenOverlay.Instance.IsClickEnabled && FullScreenOverlay.Instance.DarkenGraphic.raycastTarget)
                Pointer.Click(PlayMenuTests.OnTheScreen(FullScreenOverlay.Instance));
            return false;
        }

        static int Dead(GameController game) => game.SGame.players.Sum(p => p.Graveyard.Cards.Count(c => c.CardData.type == CardType.Creature));

        internal static bool Valid(SGame sgame, int seat, GameAction action) => GameSimulator.ValidateAction(sgame, seat, action, out _, out _) == null;

        /// <summary>
        /// The user's next move: his creatures fight the opponent's, moving or summoned into the lanes
        /// facing them (a creature fights only the one across its lane), otherwise the game's own
        /// search picks from what his seat sees.
        /// </summary>
        internal static GameAction NextMove(GameController game, int seat, ulong seed)
        {
            SGame sgame = game.SGame;
            SPlayer me = sgame.GetPlayer(seat);
            if (sgame.CanPerformNormalTurnActions(seat))
            {
                SPlayer them = sgame.GetPlayer(sgame.GetOppositePlayerIndex(seat));
                foreach (SCreature mine in Enumerable.Range(0, Globals.NumLanes2v2).Select(me.Team.GetCreatureFromLane).Where(c => c != null))
                    foreach (SCreature theirs in Enumerable.Range(0, Globals.NumLanes2v2).Select(them.Team.GetCreatureFromLane).Where(c => c != null))
                        if (Valid(sgame, seat, GameAction.BuildAttack(mine, ActionTarget.BuildCreature(theirs))))
                            return GameAction.BuildAttack(mine, ActionTarget.BuildCreature(theirs));
                // One of his creatures moves, or one of his hand is summoned, into a lane facing one of theirs, to fight it.
                foreach (int lane in Enumerable.Range(0, Globals.NumLanes2v2).Where(l => them.Team.GetCreatureFromLane(l) != null))
                {
                    foreach (SCreature mine in Enumerable.Range(0, Globals.NumLanes2v2).Select(me.Team.GetCreatureFromLane).Where(c => c != null && them.Team.GetCreatureFromLane(c.lane) == null))
                        if (Valid(sgame, seat, GameAction.BuildMove(mine, me.TeamIndex, lane)))
                            return GameAction.BuildMove(mine, me.TeamIndex, lane);
                    foreach (SCard card in me.hand.Where(c => c.CardData.type == CardType.Creature))
                        if (Valid(sgame, seat, GameAction.BuildSummon(card, me.TeamIndex, lane)))
                            return GameAction.BuildSummon(card, me.TeamIndex, lane);
                }
            }
            SGame view = sgame.Clone(true, true, seat);
            view.IsPreview = false;
            view.IsNonOmniscient = true;
            view.IsAiThink = true;
            var aiData = new AIData();
            aiData.Initialize();
            var search = new SAI2(aiData, view, seat, seed, new SAILongTermMemory());
            search.Think(0, 200, CancellationToken.None);
            return search.HasBestAction ? search.BestAction : GameAction.Invalid;
        }

        /// <summary>The board's object a move's actor or target stands for.</summary>
        static GameObject OnBoard(GameController game, ActionTarget target)
        {
            Player player = target.playerIdx >= 0 ? GameController.GetPlayer(target.playerIdx) : null;
            Component found = target.type switch
            {
                ActionTarget.Type.Card => player.Hand.Cards.Single(c => c.Iid == target.iid),
                ActionTarget.Type.Creature => game.TryGetObject<Creature>(target.iid),
                ActionTarget.Type.Lane or ActionTarget.Type.LaneEnchantment => GameController.GetTeam(target.teamIdx).GetLaneByIndex(target.index),
                ActionTarget.Type.Player => player.Portrait,
                ActionTarget.Type.PlayerModifier => game.TryGetObject<PlayerModifier>(target.iid),
                ActionTarget.Type.PlayerModifierSlot => player.GetPlayerModifierSlot(target.index),
                ActionTarget.Type.Library => player.Library,
                ActionTarget.Type.Graveyard => player.Graveyard,
                ActionTarget.Type.Power => player.Power,
                _ => null,
            };
            Assert.True(found != null, $"no board object for {target.type} {target.iid}");
            return found.gameObject;
        }

        /// <summary>
        /// The user's move played by his pointer on the board's objects, as he plays it: a hand card
        /// dragged onto the mana bar (burn), its lane (summon, enchantment), its target or a lane of
        /// his (spell) or its slot (artifact); a creature dragged onto the enemy it attacks (the
        /// lane, for the player behind it) or the lane or creature it moves to; the power or a
        /// creature's action menu icon clicked, then the target; the End Turn button clicked. The
        /// move must reach the rules.
        /// </summary>
        internal static void PlayByPointer(GameController game, GameAction action)
        {
            Player local = game.LocalPlayer;
            Assert.True(Engine.RunUntil(() => NoHint(game), 20), "the hint did not go");
            int actions = game.History.GameActionCount;
            ActionTarget target = action.Target;
            Assert.True(action.targets.Length <= 1, $"{action.type} with {action.targets.Length} targets has no pointer move");
            // An attack on the player goes through his lane.
            GameObject on = target.type == ActionTarget.Type.None ? null
                : action.type == GameAction.Type.Attack && target.type == ActionTarget.Type.Player ? GameController.GetPlayer(target.playerIdx).GetLaneByIndex(target.index).gameObject
                : OnBoard(game, target);
            switch (action.type)
            {
                case GameAction.Type.Burn:
                    Pointer.Drag(OnBoard(game, action.actor), local.ManaBar.dropZone.gameObject);
                    break;
                case GameAction.Type.CastSpell or GameAction.Type.CastSpellOutOfTurn:
                    // A spell needing no target is released over the board (his first lane).
                    Pointer.Drag(OnBoard(game, action.actor), on ?? local.GetLaneByIndex(0).gameObject);
                    // A spell cast one of several ways asks which: each choice's button lies where the pointer reaches it, the first is clicked.
                    if (game.CastingChoicePanel.gameObject.activeSelf)
                        Pointer.Click(game.CastingChoicePanel.ButtonsPanel.GetComponentsInChildren<CastingChoiceButton>().Select(b => PlayMenuTests.OnTheScreen(b.Button)).ToArray()[0]);
                    break;
                case GameAction.Type.Summon or GameAction.Type.SummonOutOfTurn or GameAction.Type.EnchantLane or GameAction.Type.EnchantLaneOutOfTurn
                    or GameAction.Type.CastArtifact or GameAction.Type.CastArtifactOutOfTurn
                    or GameAction.Type.Attack or GameAction.Type.Move or GameAction.Type.SwapMove:
                    Pointer.Drag(OnBoard(game, action.actor), on);
                    break;
                case GameAction.Type.ActivateAbility:
                    Pointer.Click(OnBoard(game, action.actor));
                    if (action.actor.type == ActionTarget.Type.Creature)
                        Pointer.Click(game.CreatureActionMenu.Targets.Single(t => t.AbilityIndex == action.value0).Icon.gameObject);
                    if (on != null)
                        Pointer.Click(on);
                    break;
                case GameAction.Type.EndTurn:
                    Pointer.Click(local.endTurnButton.gameObject);
                    break;
                default:
                    Assert.Fail($"{action.type} has no pointer move");
                    break;
            }
            Assert.True(Engine.RunUntil(() => game.History.GameActionCount > actions, 10), $"the pointer's move did not reach the rules: {action.GetDesc(game.SGame)}");
        }

        /// <summary>The user plays his own moves, as his drags and clicks perform them (his turn's end by the End Turn button), until the condition holds or the game is over.</summary>
        internal static void PlayOwnMoves(GameController game, Func<bool> until, int seconds = 240)
        {
            Player local = game.LocalPlayer;
            ulong seed = 0;
            Assert.True(Engine.RunUntil(() =>
            {
                if (game.SGame.IsGameOver || (GamePerformer.Instance.PresentationQueueEmpty && until()))
                    return true;
                if (NoHint(game) && game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty && game.SGame.CanPerformAnyAction(local.Index))
                {
                    GameAction action = NextMove(game, local.Index, ++seed);
                    if (action.type != GameAction.Type.Invalid)
                        PlayByPointer(game, action);
                }
                return false;
            }, seconds), $"the game was not over by turn {game.SGame.Turn}");
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && !game.SGame.IsGameOver || ModalStates.Instance.IsActive(ModalState.GameEnd), 30));
        }

        /// <summary>The end screen's rewards are clicked through, then its Play Again starts another brawl.</summary>
        static GameController PlayAgain(GameController game)
        {
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                return game.winLoseController.LerpToggleButtonPanel.IsOn;
            }, 30));
            Assert.Equal("WinLose_PlayAgain", game.winLoseController.ButtonRight.Text);
            game.winLoseController.ButtonRight.Instance.Click();
            return CombatStarted(game);
        }

        /// <summary>Each dead creature's card lies in its owner's graveyard on the board as in the rules' game.</summary>
        static void GraveyardsAsInTheGame(GameController game)
        {
            foreach (SPlayer splayer in game.SGame.players)
                Assert.Equal(splayer.Graveyard.Cards.Select(c => c.Iid).OrderBy(i => i.value), GameController.GetPlayer(splayer.Index).Graveyard.Cards.Select(c => c.Iid).OrderBy(i => i.value));
        }

        [Fact]
        public void CreaturesKilledInABrawlLeaveTheBoardForTheGraveyard()
        {
            MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            // A brawl over before two deaths is followed by another (Play Again).
            for (int brawl = 1; ; brawl++)
            {
                PlayOwnMoves(game, () => Dead(game) >= 2);
                if (Dead(game) >= 2)
                    break;
                Assert.True(brawl < 4, "no creature died before the games' ends");
                game = PlayAgain(game);
            }
            GraveyardsAsInTheGame(game);
            // The next move validates the board against the game that no longer holds the dead.
            PlayOwnMoves(game, () => false);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ABrawlSuspendedAfterDeathsContinuesOnTheSameBoard()
        {
            ClientController client = MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            // A brawl the user loses or wins before that is followed by another (Play Again).
            for (int brawl = 1; ; brawl++)
            {
                PlayOwnMoves(game, () => Dead(game) >= 1 && UsersTurn(game));
                if (!game.SGame.IsGameOver)
                    break;
                Assert.True(brawl < 4, "no brawl reached a death");
                game = PlayAgain(game);
            }
            SGame suspended = game.SGame;

            // The board's menu button opens the escape menu; its Missions fades it behind the daily missions, where a click at Concede's
            // place reaches the overlay under them, not the faded Concede; the menu button closes both. Opened again, its Suspend leaves
            // the game saved, the brawl tile continues it (each clicked where it lies).
            ProxyButton button = UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton");
            EscapeMenu menu = UnityEngine.Object.FindObjectOfType<EscapeMenu>(true);
            Pointer.Click(PlayMenuTests.OnTheScreen(button.Instance));
            Pointer.Click(PlayMenuTests.OnTheScreen(menu.Missions.Instance));
            Pointer.Click(PlayMenuTests.OnTheScreen(FullScreenOverlay.Instance, Pointer.ScreenPoint(menu.Concede.Instance.gameObject)));
            Pointer.Click(PlayMenuTests.OnTheScreen(button.Instance));
            Assert.True(Engine.RunUntil(() => !menu.gameObject.activeSelf, 5), "the escape menu did not close");
            Pointer.Click(PlayMenuTests.OnTheScreen(button.Instance));
            Pointer.Click(PlayMenuTests.OnTheScreen(menu.Suspend.Instance));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));
            game = PlayMenuTests.BrawlStarted();
            Assert.Equal(suspended.GameId, game.SGame.GameId);
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            GraveyardsAsInTheGame(game);
            PlayOwnMoves(game, () => false);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheGuideClosedByItsCloseBringsTheEscapeMenuBack()
        {
            MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            Assert.True(Engine.RunUntil(() => UsersTurn(game), 60));
            // The board's menu button opens the escape menu, its Guide the guide over it; the guide's Close shows the menu again,
            // whose Resume is reached at its place and closes it: End Turn ends the turn (each clicked where it lies).
            ProxyButton button = UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton");
            EscapeMenu menu = UnityEngine.Object.FindObjectOfType<EscapeMenu>(true);
            Pointer.Click(PlayMenuTests.OnTheScreen(button.Instance));
            Pointer.Click(PlayMenuTests.OnTheScreen(menu.Guide.Instance));
            GuidePanel guide = null;
            Assert.True(Engine.RunUntil(() => (guide = menu.GetComponentInChildren<GuidePanel>()) != null && Pointer.Reaches(guide.CloseButton.Instance), 5), "no guide");
            Pointer.Click(PlayMenuTests.OnTheScreen(guide.CloseButton.Instance));
            Assert.True(Engine.RunUntil(() => Pointer.Reaches(menu.Resume.Instance), 5), "the escape menu did not show again");
            Pointer.Click(PlayMenuTests.OnTheScreen(menu.Resume.Instance));
            Assert.True(Engine.RunUntil(() => !menu.gameObject.activeSelf, 5), "the escape menu did not close");
            int turn = game.SGame.Turn;
            Pointer.Click(BoardCreatureTests.OnScreen(game.LocalPlayer.endTurnButton));
            Assert.True(Engine.RunUntil(() => game.SGame.Turn > turn, 10), "End Turn did not end the turn");
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>A puzzle pasted with Shift+P on the Puzzle panel (from level 3) is started, and the user's turn has come.</summary>
        internal static GameController PuzzlePasted(string puzzle)
        {
            MainMenuClient(save => save.Level = 3);
            PlayMenuTests.ClickTile("Menu_Puzzle");
            Assert.True(Engine.RunUntil(() => PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.gameObject.activeInHierarchy, 10));
            GUIUtility.systemCopyBuffer = puzzle;
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.P, true);
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.P, false);
            EngineLoop.RunFrame();
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.LeftShift, false);
            GameController game = CombatStarted();
            Assert.True(Engine.RunUntil(() => UsersTurn(game), 30));
            return game;
        }

        [Fact]
        public void AnImportedPuzzlesArtifactIsShownAndLeavesTheBoardWhenReplaced()
        {
            // A totem in the user's first slot, another in his hand.
            GameController game = PuzzlePasted("p1 artifact: WardingTotem\np1 hand: WardingTotem\np1 deck: EmberImp\np1 mana: 4\np2 deck: TideSprite\np2 lane 4: TideSprite\n");
            Player local = game.LocalPlayer;
            SPlayer me = game.SGame.GetPlayer(local.Index);
            SPlayerModifier placed = me.GetPlayerModifier(0);
            // It lies in its slot, where the pointer reaches it.
            BoardCreatureTests.OnScreen(game.TryGetObject<PlayerModifier>(placed.Iid));

            // The totem in hand dropped on the first slot takes the place of the one there.
            PlayByPointer(game, GameAction.BuildCastArtifact(me.hand.Single(), me.GetPlayerModifierSlot(0)));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 30));
            Assert.Null(game.TryGetObject<PlayerModifier>(placed.Iid));
            Assert.NotNull(game.TryGetObject<PlayerModifier>(game.SGame.GetPlayer(local.Index).GetPlayerModifier(0).Iid));
            // The idle board is checked against the game after the move.
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AnArtifactMovedDownWhenTheFirstIsReplacedIsTargetedInItsNewSlotWhileASpellIsDragged()
        {
            GameController game = PuzzlePasted("p1 hand: WardingTotem; WardingTotem; WardingTotem; Firebolt\np1 deck: EmberImp\np1 mana: 7\np2 deck: TideSprite\n");
            Player local = game.LocalPlayer;
            SPlayer me = null;
            // Totems dropped on the first and third slots, then a third on the first: the one there
            // leaves and the third slot's moves down to the second, the new one after it.
            foreach (int slot in new[] { 0, 2, 0 })
            {
                me = game.SGame.GetPlayer(local.Index);
                PlayByPointer(game, GameAction.BuildCastArtifact(me.hand.First(c => c.CardData.name == "WardingTotem"), me.GetPlayerModifierSlot(slot)));
                Assert.True(Engine.RunUntil(() => UsersTurn(game), 30));
            }
            me = game.SGame.GetPlayer(local.Index);
            Assert.Equal(2, me.PlayerModifiers.Count(m => m != null));
            // Each of the board's artifacts stands in the rules' slot of its own.
            Assert.Equal(me.PlayerModifiers.Select((m, i) => m == null ? "" : $"{m.Iid} {i}"),
                local.PlayerModifiers.Select(m => m == null ? "" : $"{m.Iid} {m.BuildActionTarget().index}"));

            // The bolt dragged to the opponent asks the rules of every target on the board.
            PlayByPointer(game, GameAction.BuildCastSpell(me.hand.Single(), ActionTarget.BuildPlayer(game.SGame.GetPlayer(local.Opposite.Index))));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 30));
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AGraveyardWithCardsOpensTheCardWheelWhenClickedItsCardZoomsOnADoubleClickAndAClickPutsItAway()
        {
            GameController game = PuzzlePasted("p1 hand: AshHound; Firebolt; Firebolt; Firebolt; Firebolt\np1 deck: EmberImp\np1 mana: 6\np2 deck: TideSprite\np2 lane 1: CinderBrute\n");
            Player local = game.LocalPlayer;
            // The spells cast at the opponent lie in the user's graveyard, then his hound (2/2, haste), summoned across the brute
            // (3/3) and dead of its attack, its card drawn on the pile's top, its collider on; his click on the pile opens them in the wheel.
            PlayByPointer(game, GameAction.BuildSummon(game.SGame.GetPlayer(local.Index).hand[0], local.TeamIndex, 0));
            Assert.True(Engine.RunUntil(() => UsersTurn(game), 30));
            for (int cast = 1; cast <= 3; cast++)
            {
                PlayByPointer(game, GameAction.BuildCastSpell(game.SGame.GetPlayer(local.Index).hand[0], ActionTarget.BuildPlayer(game.SGame.GetPlayer(local.Opposite.Index))));
                Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && local.Graveyard.CardCount == cast, 30));
            }
            PlayByPointer(game, GameAction.BuildAttack(game.SGame.GetEntity<SCreature>(local.Creatures.Single().Iid), ActionTarget.BuildCreature(game.SGame.GetEntity<SCreature>(local.Opposite.Creatures.Single().Iid))));
            Assert.True(Engine.RunUntil(() => UsersTurn(game) && local.Graveyard.CardCount == 4, 30));
            Card card = local.Graveyard.Cards.Single(c => c.CardData.type == CardType.Creature);
            Assert.True(Engine.RunUntil(() => !card.Animating && !card.LerpToggle.IsLerping, 5));
            Assert.Equal(card, local.Graveyard.Cards.Last());
            Assert.True(card.gameObject.activeInHierarchy && card.LerpToggle.ConversionProportion == 1f && card.Collider.enabled, card + " not drawn");
            Pointer.Click(BoardCreatureTests.OnScreen(local.Graveyard));
            Assert.True(Engine.RunUntil(() => game.CardWheel.Active && game.CardWheel.Source == (object)local.Graveyard, 5));
            Card[] cards = local.Graveyard.Cards.ToArray();
            Assert.All(cards, card => Assert.True(game.CardWheel.IsInCardWheel(card)));
            // Each card lies on the screen face up at a place of its own, where the pointer reaches it; a double click at
            // the hound's place (the wheel finds it by the main camera's ray) zooms it, to the middle one's place.
            Assert.True(Engine.RunUntil(() => cards.All(c => !c.Animating), 5));
            Assert.All(cards, card => Assert.True(BoardCreatureTests.OnScreen(card) != null && card.Face.activeInHierarchy, card + " face down"));
            Pointer.Click(BoardCreatureTests.OnScreen(card));
            Pointer.Click(BoardCreatureTests.OnScreen(card));
            Assert.True(Engine.RunUntil(() => card.Zoomed, 5));
            // A right click at the zoomed card's place (the overlay lies over the wheel) puts it away, a click on the overlay
            // below the cards closes the wheel; his next spell reaches the rules.
            Pointer.Click(BoardCreatureTests.OverlayAt(card), PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => !card.IsZoomed && !ModalStates.Instance.IsActive(ModalState.CardZoom), 5));
            Pointer.Click(PlayMenuTests.OnTheScreen(FullScreenOverlay.Instance, new Vector2(Screen.width / 2f, Screen.height / 8f)));
            Assert.True(Engine.RunUntil(() => !game.CardWheel.IsActive && UsersTurn(game), 5));
            PlayByPointer(game, GameAction.BuildCastSpell(game.SGame.GetPlayer(local.Index).hand[0], ActionTarget.BuildPlayer(game.SGame.GetPlayer(local.Opposite.Index))));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheEndTurnButtonEndsEachOfTheUsersTurns()
        {
            MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            // On two of his turns the user clicks his seat's End Turn button where the pointer reaches it on the screen; each time the turn passes to the opponent.
            // The casting cost's hint (at his first turn) and the card tracker's (at his next, the other holding the first) come as the board shows his own turn.
            Player[] hintedAt = new Player[2];
            for (int ended = 0; ended < 2; ended++)
            {
                Assert.True(Engine.RunUntil(() =>
                {
                    for (int i = 0; i < 2; i++)
                        if (hintedAt[i] == null && ClientController.Instance.SHints.Get(i == 0 ? Hint.CastingCost : Hint.DeckTracker) > 0)
                            hintedAt[i] = game.CurrentInViewPlayer;
                    return UsersTurn(game);
                }, 60));
                int turn = game.SGame.Turn;
                Pointer.Click(BoardCreatureTests.OnScreen(game.LocalPlayer.endTurnButton));
                Assert.True(Engine.RunUntil(() => game.SGame.Turn > turn, 10), $"the user's turn {turn} did not end");
            }
            Assert.Equal(new[] { game.FrontPlayer, game.FrontPlayer }, hintedAt);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void F2ShowsTheCardTrackerWithTheDecksSlugs()
        {
            MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            TrackerSlugs(game);
            Assert.True(game.CardTracker.IsOpen);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>On the user's turn, F2 pressed: the card tracker's slugs, once it lists any.</summary>
        static CardTrackerCardSlug[] TrackerSlugs(GameController game)
        {
            Assert.True(Engine.RunUntil(() => UsersTurn(game), 30));
            // The deck tracker's hint, at his first turn, may have shown it: F2 puts it away, and F2 again shows it.
            for (int press = game.CardTracker.IsOpen ? 2 : 1; press > 0; press--)
            {
                Input.SetKey(KeyCode.F2, true);
                EngineLoop.RunFrame();
                Input.SetKey(KeyCode.F2, false);
                EngineLoop.RunFrame();
            }
            CardTrackerCardSlug[] slugs = null;
            Assert.True(Engine.RunUntil(() => (slugs = game.CardTracker.Content.GetComponentsInChildren<CardTrackerCardSlug>()).Length > 0, 5));
            return slugs;
        }

        [Fact]
        public void ACardTrackerSlugHoveredShowsItsCard()
        {
            MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            CardTrackerCardSlug slug = TrackerSlugs(game)[0];
            slug.OnPointerEnter(new PointerEventData(EventSystem.current));
            // After the hover's delay the slug's card shows at the tracker's tooltip target, placed beside it.
            BaseCard card = null;
            Assert.True(Engine.RunUntil(() => (card = game.CardTracker.CardTooltipTarget.GetComponentInChildren<BaseCard>()) != null
                && card.CardData == slug.CardData && CardTooltipController.CardShown(card), 5), "no card tooltip");
            slug.OnPointerExit(new PointerEventData(EventSystem.current));
            // The user's power, left of his lanes, shows its card beside it too.
            PowerObject power = game.FrontPlayer.Power;
            power.OnPointerEnter(new PointerEventData(EventSystem.current));
            Vector3 before = power.Card.transform.position;
            Assert.True(Engine.RunUntil(() => power.Card.transform.position != before && CardTooltipController.CardShown(power.Card), 5), "no power card");
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ThePortraitsEmoteMenuNamesItsEmotesAndOneShowsItsText()
        {
            MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            Assert.True(Engine.RunUntil(() => UsersTurn(game), 30));

            // A click on his portrait, where it lies, opens its menu, its items where the pointer reaches them.
            Player me = game.FrontPlayer;
            Pointer.Click(BoardCreatureTests.OnScreen(me.Portrait));
            XButton[] items = me.Portrait.ContextMenu.Content.GetComponentsInChildren<XButton>();
            Assert.All(items, item => PlayMenuTests.OnTheScreen(item));
            List<string> labels = items.Select(i => i.GetComponentInChildren<UnityEngine.UI.Text>(true)?.text).ToList();
            Assert.Equal(me.SetupData.EmoteList.Count + 1, labels.Count);
            Assert.All(labels, label => Assert.False(string.IsNullOrEmpty(label) || label.Contains("missing string"), "item label: " + label));

            // The first emote (Greeting), clicked where it lies, is said in the emote control's bubble.
            Pointer.Click(PlayMenuTests.OnTheScreen(items[0]));
            Assert.True(me.EmoteControl.LerpToggle.IsOn);
            Assert.Equal(labels[0].Trim('"'), me.EmoteControl.EmoteText.text);

            // The enemy's portrait opens its menu too; a click elsewhere (on the overlay) puts it away, and the game goes on.
            Pointer.Click(BoardCreatureTests.OnScreen(game.BackPlayer.Portrait));
            Assert.All(game.BackPlayer.Portrait.ContextMenu.Content.GetComponentsInChildren<XButton>(), item => PlayMenuTests.OnTheScreen(item));
            Pointer.Click(PlayMenuTests.OnTheScreen(FullScreenOverlay.Instance, new Vector2(Screen.width / 2f, Screen.height / 2f)));
            Assert.False(game.BackPlayer.HasActiveContextMenu || ModalStates.Instance.IsActive(), "the menu stayed open");

            // His menu's Profile shows the mob's profile, which its Back, clicked where it lies, closes.
            ProfileShownAndClosed(game.BackPlayer, profile => profile.IsMob);
            int turn = game.SGame.Turn;
            Pointer.Click(BoardCreatureTests.OnScreen(me.endTurnButton));
            Assert.True(Engine.RunUntil(() => game.SGame.Turn > turn, 10), "the turn did not end");
            StandAloneClient.AssertNoErrors();
        }
    }
}
