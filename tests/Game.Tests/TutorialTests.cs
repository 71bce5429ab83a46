using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The guided tutorials from the start in stand-alone: the first story mission the Welcome's
    /// Continue starts, its steps' dialogs read and clicked through and its moves made by the
    /// pointer as they ask; nothing logs an error.
    /// </summary>
    [Collection("Engine")]
    public class TutorialTests
    {
        /// <summary>A new player's Welcome Continue clicked: the first story mission once its tutorial's popup shows.</summary>
        static GameController FirstMission()
        {
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            PlayMenuTests.MainMenuClient(newPlayer: true);
            Assert.True(Engine.RunUntil(() => WelcomePanel.IsInstantiated && WelcomePanel.Instance.gameObject.activeInHierarchy, 10));
            PlayMenuTests.ClickWhereItLies(WelcomePanel.Instance.ContinueButton);
            GameController game = PlayMenuTests.CombatStarted();
            Assert.Equal(MissionDatabase.Story001Guid, game.SGame.GameSetup.MissionGuid);
            // The game's start marquee shows, then ends; then the intro popup.
            Assert.True(Engine.RunUntil(() => ModalStates.Instance.IsActive(ModalState.BetweenTurns), 10), "no start marquee");
            Assert.True(Engine.RunUntil(() => !ModalStates.Instance.IsActive(ModalState.BetweenTurns), 10), "the start marquee stayed");
            Assert.True(Engine.RunUntil(() => Texts().Contains(Localization.Get("Story001_Intro")), 30), "no intro popup");
            return game;
        }

        internal static CharacterDialog Dialog => TutorialController.Instance.GetComponentInChildren<CharacterDialog>(true);

        /// <summary>The texts the tutorial shows (popup, hints).</summary>
        internal static string[] Texts() => TutorialController.Instance.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

        static string Loc(string key, params string[] args) => TutorialController.ConvertToRichText(string.Format(Localization.Get("Tutorial_" + key), args));

        /// <summary>Waits until the dialog says the step's text.</summary>
        static void Says(string key, params string[] args)
        {
            string text = Loc(key, args);
            Assert.True(Engine.RunUntil(() => Dialog.gameObject.activeInHierarchy && Dialog.DialogText.text == text, 15), $"the dialog said \"{Dialog.DialogText.text}\", not \"{text}\"");
        }

        /// <summary>Waits until the dialog says the text and offers to go on, then clicks it.</summary>
        static void SaysAndClick(string key, params string[] args)
        {
            Says(key, args);
            ClickWhenOffered();
        }

        /// <summary>Waits until the dialog offers to go on (and no turn's marquee covers it), then clicks it where it lies.</summary>
        static void ClickWhenOffered()
        {
            Assert.True(Engine.RunUntil(() => Dialog.AdvanceIndicatorLerp.gameObject.activeSelf && Dialog.AdvanceIndicatorLerp.IsOn && !ModalStates.Instance.IsActive(ModalState.BetweenTurns), 10), "the dialog offered no click");
            ClickDialog();
        }

        /// <summary>A click on the dialog where it lies.</summary>
        internal static void ClickDialog() => Pointer.Click(PlayMenuTests.OnTheScreen(Dialog.ClickableArea.GetComponent<Button>()));

        static string Name(Card card) => Localization.Get(card.Name);

        /// <summary>Waits until the dialog says the step's text naming a card of the hand; the card it names.</summary>
        static Card Names(string key, Player player)
        {
            Card named = null;
            Assert.True(Engine.RunUntil(() => (named = player.Hand.Cards.FirstOrDefault(c => Dialog.DialogText.text == Loc(key, Name(c)))) != null, 15),
                $"the dialog said \"{Dialog.DialogText.text}\"");
            return named;
        }

        /// <summary>The intro popup's OK (once it has faded in) and the dialogs clicked through to the card the first step has the user burn.</summary>
        static Card CardToBurn(Player me)
        {
            XButton ok = TutorialController.Instance.GetComponentInChildren<ProxyButton>().Instance;
            Assert.True(Engine.RunUntil(() => ok.IsInteractable(), 10));
            Pointer.Click(PlayMenuTests.OnTheScreen(ok));
            SaysAndClick("BurnCard_Intro0");
            SaysAndClick("BurnCard_Intro1");
            Card burn = Names("BurnCard_Intro2", me);
            // The step's hint and burn helper show it.
            Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_BurnCard", Name(burn))), 10));
            Assert.NotNull(TutorialController.Instance.GetComponentInChildren<TutorialHelperBurn>());
            return burn;
        }

        /// <summary>The board's lane at the position a helper's animation ends.</summary>
        static Lane LaneAt(GameController game, Vector3 position) =>
            game.LocalPlayer.Lanes.Concat(game.LocalPlayer.Opposite.Lanes).Single(l => l.transform.position == position);

        /// <summary>An attack, then a burn, the step leaves to the user with no helper to show it (any attacker, any card).</summary>
        static GameAction AllowedMove(GameController game)
        {
            SGame sgame = game.SGame;
            Player local = game.LocalPlayer;
            SPlayer them = sgame.GetPlayer(local.Opposite.Index);
            foreach (Creature creature in local.Creatures.Where(TutorialController.CanAttack))
                foreach (int lane in Enumerable.Range(0, Globals.NumLanes2v2).Where(l => TutorialController.CanAttackLane(creature, l)))
                {
                    GameAction attack = GameAction.BuildAttack(sgame.GetEntity<SCreature>(creature.Iid), SGame.GetAttackTarget(them, lane));
                    if (BoardTests.Valid(sgame, local.Index, attack))
                        return attack;
                }
            Card burn = local.Hand.Cards.FirstOrDefault(c => TutorialController.CanBurn(c) && BoardTests.Valid(sgame, local.Index, GameAction.BuildBurn(sgame.GetEntity<SCard>(c.Iid))));
            if (burn != null || TutorialController.CanEndTurn() || local.Hand.Cards.All(TutorialController.CanCast))
                return burn != null ? GameAction.BuildBurn(sgame.GetEntity<SCard>(burn.Iid)) : null;
            // A cast, an artifact's or creature's ability, or a move a step singling it out (locking the hand's other casts) allows with no helper to show it.
            SPlayer me = sgame.GetPlayer(local.Index);
            var moves = local.Hand.Cards.Where(TutorialController.CanCast).Select(c => sgame.GetEntity<SCard>(c.Iid)).SelectMany(c => c.CardData.type == CardType.Artifact
                    ? me.PlayerModifierSlots.Select(slot => GameAction.BuildCastArtifact(c, slot))
                    : new[] { GameAction.BuildCastSpell(c, them.BuildActionTarget()) })
                .Concat(me.PlayerModifiers.Where(m => m != null && TutorialController.CanActivate(local.PlayerModifiers[m.SlotIndex]))
                    .SelectMany(m => local.Creatures.Where(TutorialController.CanTarget).Select(c => GameAction.BuildActivateAbility(m, ActionTarget.BuildCreature(sgame.GetEntity<SCreature>(c.Iid)), 0))))
                .Concat(local.Creatures.Where(TutorialController.CanActivateAbilities).Select(c => GameAction.BuildActivateAbility(sgame.GetEntity<SCreature>(c.Iid), ActionTarget.None, 0)))
                .Concat(local.Creatures.Where(TutorialController.CanMove).SelectMany(c => local.Lanes.Where(l => TutorialController.CanMoveToLane(c, l)).Select(l => GameAction.BuildMove(sgame.GetEntity<SCreature>(c.Iid), me.TeamIndex, l.Index))));
            return moves.FirstOrDefault(m => BoardTests.Valid(sgame, local.Index, m));
        }

        /// <summary>A creature of his hand the step lets him cast summoned into the first lane the rules take it in (null if none).</summary>
        static GameAction Summon(GameController game)
        {
            SPlayer me = game.SGame.GetPlayer(game.LocalPlayer.Index);
            return game.LocalPlayer.Hand.Cards.Where(c => c.CardType == CardType.Creature && TutorialController.CanCast(c))
                .SelectMany(c => Enumerable.Range(0, Globals.NumLanes2v2).Select(lane => GameAction.BuildSummon(game.SGame.GetEntity<SCard>(c.Iid), me.TeamIndex, lane)))
                .FirstOrDefault(summon => BoardTests.Valid(game.SGame, me.Index, summon));
        }

        /// <summary>
        /// The user follows the tutorial until the game is over: he clicks its dialogs when they
        /// offer a click (the overlay when the step waits for a click anywhere), drags what its helpers show (the burn helper's card onto the mana bar, the
        /// cast helper's card onto its lane or the creature there, the attack helper's creature onto
        /// the lane it points at), uses his power or a creature's ability (on his wounded creature) where its hint points, makes the attack or burn a
        /// step leaves to him and ends the turns End Turn lets him end; from his turn ownMovesFrom on,
        /// with no step holding End Turn, he plays his own moves but his power (End Turn once he has none). The texts the tutorial showed and the moves
        /// it had him make, each with his turn's number ("burn2", "summon1", "cast3", "attack2", "power3", "ability1").
        /// </summary>
        internal static (HashSet<string> shown, HashSet<string> done) FollowTheTutorial(GameController game, int ownMovesFrom = int.MaxValue, Func<bool> until = null)
        {
            Player local = game.LocalPlayer;
            string powerHint = Loc("FastTutorial_Power_Hint"), abilityHint = Loc("Hint_Game4_AbilityMinion");
            string[] hints = { Loc("Hint_Power"), Loc("Power"), TutorialController.ConvertToRichText(Localization.Get("Deck")), Loc("Hint_Deckout") };
            var shown = new HashSet<string>();
            var done = new HashSet<string>();
            ulong seed = 0;
            Assert.True(Engine.RunUntil(() =>
            {
                CharacterDialog dialog = Dialog;
                int turn = game.SGame.Turn / game.SGame.players.Count + 1;
                shown.UnionWith(Texts());
                if (dialog.gameObject.activeInHierarchy)
                    shown.Add(dialog.DialogText.text);
                TutorialHelperBurn burn = TutorialController.Instance.GetComponentInChildren<TutorialHelperBurn>();
                TutorialHelperCastCard cast = TutorialController.Instance.GetComponentInChildren<TutorialHelperCastCard>();
                TutorialHelperAttack attack = TutorialController.Instance.GetComponentInChildren<TutorialHelperAttack>();
                SPlayer rules = game.SGame.GetPlayer(local.Index);
                GameAction move;
                if (until != null && until())
                    return true;
                if (dialog.gameObject.activeInHierarchy && dialog.AdvanceIndicatorLerp.gameObject.activeSelf && dialog.AdvanceIndicatorLerp.IsOn)
                    ClickDialog();
                else if (ModalStates.Instance.IsActive(ModalState.Tutorial) && FullScreenOverlay.Instance.IsClickEnabled)
                {
                    // The overlay, darkening the board from the frame after the step, takes the click where it lies, once no card
                    // the step shows (the power's, a creature's) lies over it there.
                    if (FullScreenOverlay.Instance.DarkenGraphic.raycastTarget && Pointer.Reaches(FullScreenOverlay.Instance))
                        Pointer.Click(PlayMenuTests.OnTheScreen(FullScreenOverlay.Instance));
                }
                else if (hints.Any(Texts().Contains) || dialog.gameObject.activeInHierarchy && hints.Contains(dialog.DialogText.text))
                {
                    // A hint the game shows him (his usable power, his empty deck) waits for his click on its dialog, then goes.
                }
                else if (!BoardTests.UsersTurn(game))
                    return game.SGame.IsGameOver;
                else if (burn != null && !burn.HideTutorial && rules.IsBurnActionAvailable)
                {
                    GUID card = burn.GetComponentInChildren<Card>(true).CardGuid;
                    Pointer.Drag(local.Hand.Cards.First(c => c.CardGuid == card).gameObject, local.ManaBar.dropZone.gameObject);
                    done.Add("burn" + turn);
                }
                else if (cast != null && !cast.HideTutorial)
                {
                    GUID card = cast.GetComponentInChildren<Card>(true).CardGuid;
                    Card inHand = local.Hand.Cards.First(c => c.CardGuid == card);
                    Lane lane = LaneAt(game, cast.lerpToggleTransform.PositionOn);
                    Pointer.Drag(inHand.gameObject, inHand.CardType == CardType.Spell ? lane.CreatureInLane.gameObject : lane.gameObject);
                    done.Add((inHand.CardType == CardType.Creature ? "summon" : "cast") + turn);
                }
                else if (attack != null && !attack.HideTutorial)
                {
                    Creature attacker = local.Creatures.Single(c => c.AnimationRoot.position == attack.lerpToggleTransform.PositionOff);
                    Pointer.Drag(attacker.gameObject, LaneAt(game, attack.lerpToggleTransform.PositionOn).gameObject);
                    done.Add("attack" + turn);
                }
                else if (Texts().Contains(abilityHint) && game.SGame.GameSetup.MissionGuid == MissionDatabase.Story004Guid)
                {
                    // Story004's hint (the compact tutorial's reads the same): the creature it points at clicked, its ability's icon, then the wounded creature.
                    Pointer.Click(local.Creatures.First(c => c.CanActivateAnyAbilities(true, true)).gameObject);
                    Pointer.Click(game.CreatureActionMenu.Targets.Single().Icon.gameObject);
                    Pointer.Click(local.Creatures.First(c => c.CurHealth < c.MaxHealth).gameObject);
                    done.Add("ability" + turn);
                }
                else if (Texts().Contains(powerHint) && local.Power.CanActivate)
                {
                    Pointer.Click(local.Power.gameObject);
                    done.Add("power" + turn);
                }
                else if (TutorialController.IsTutorialActive() && (move = AllowedMove(game)) != null)
                {
                    BoardTests.PlayByPointer(game, move);
                    done.Add((move.type == GameAction.Type.Attack ? "attack" : move.type == GameAction.Type.Burn ? "burn" : move.type.ToString()) + turn);
                }
                else if (TutorialController.CanEndTurn() && !dialog.gameObject.activeInHierarchy && turn >= ownMovesFrom && game.SGame.CanPerformAnyAction(local.Index)
                    && (move = Summon(game) ?? BoardTests.NextMove(game, local.Index, ++seed)).type is not (GameAction.Type.Invalid or GameAction.Type.EndTurn) && move.actor.type != ActionTarget.Type.Power)
                    BoardTests.PlayByPointer(game, move);
                else if (TutorialController.CanEndTurn() && !rules.EndTurnReady)
                    Pointer.Click(local.endTurnButton.gameObject);
                return game.SGame.IsGameOver;
            }, 300), $"the game was not over by turn {game.SGame.Turn}; the dialog said \"{Dialog.DialogText.text}\"");
            return (shown, done);
        }

        [Fact]
        public void TheFirstMissionIsGuidedStepByStepAsTheUserPlaysItToItsEnd()
        {
            GameController game = FirstMission();
            Player me = game.LocalPlayer;

            // Turn one: the card to burn is named, shown by the hint and the burn helper, and dragged from its place (the
            // hidden popup and the overlay leave it to the pointer) onto the mana bar.
            Card burn = CardToBurn(me);
            BoardCreatureTests.OnScreen(burn);
            Pointer.Drag(burn.gameObject, me.ManaBar.dropZone.gameObject);
            Assert.False(game.SGame.GetPlayer(me.Index).IsBurnActionAvailable);

            // The user follows the steps of his first three turns (the deck is shuffled: which come
            // depends on his hand), then plays on to the game's end.
            (HashSet<string> shown, HashSet<string> done) = FollowTheTutorial(game, ownMovesFrom: 4);
            Assert.Contains(Loc("BurnCard_CardBurned0"), shown);
            Assert.Contains(Loc("TurnTwo_Intro0"), shown);
            // Turn three's steps (a cast and attacks, where they came) go on to its burn, the last step.
            Assert.Contains(Loc("Burn3_Intro0"), shown);
            Assert.Contains(Loc("Burn3_Outro0"), shown);
            // Turn one's summon and turn two's attack end by pointing at End Turn; the attack's step, by its outro.
            Assert.Equal(done.Contains("summon1") || done.Contains("attack2"), shown.Contains(Loc("Hint_EndTurn")));
            Assert.Equal(done.Contains("attack2"), shown.Contains(Loc("TurnTwo_Outro0")));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheUserMovesFirstInTheFirstMissionSoOnlyHisOwnBurnsCompleteItsBurnSteps()
        {
            GameController game = FirstMission();
            Player me = game.LocalPlayer;
            Assert.True(me.IsCurrentTurn);
            Card burn = CardToBurn(me);
            // The step waits for his burn: its "Well done" comes only once he has burned.
            Assert.False(Engine.RunUntil(() => Dialog.DialogText.text == Loc("BurnCard_CardBurned0"), 3));
            Pointer.Drag(burn.gameObject, me.ManaBar.dropZone.gameObject);
            Says("BurnCard_CardBurned0");
            (HashSet<string> shown, HashSet<string> done) = FollowTheTutorial(game, ownMovesFrom: 4);
            // Turn three's burn step ends with its outro once he burned on that turn.
            Assert.Contains(Loc("Burn3_Outro0"), shown);
            Assert.Contains("burn3", done);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AnotherCardThanTheOneTheStepNamesIsRefusedTheBurnWithItsMessage()
        {
            GameController game = FirstMission();
            Player me = game.LocalPlayer;
            Card burn = CardToBurn(me);
            Card other = me.Hand.Cards.First(c => c.CardGuid != burn.CardGuid);
            int index = me.Hand.Cards.IndexOf(other);

            // Dropped on the mana bar, it goes back to its place in the hand and the dialog says which card to burn, then says it again otherwise.
            Pointer.Drag(other.gameObject, me.ManaBar.dropZone.gameObject);
            Says("BurnCard_AttemptFail0", Name(burn));
            Assert.Equal(index, me.Hand.Cards.IndexOf(other));
            Assert.True(game.SGame.GetPlayer(me.Index).IsBurnActionAvailable);
            Pointer.Drag(other.gameObject, me.ManaBar.dropZone.gameObject);
            Says("BurnCard_AttemptFail1", Name(burn));

            // The end turn button is locked out too; the named card burns.
            Pointer.Click(me.endTurnButton.gameObject);
            Assert.False(game.SGame.GetPlayer(me.Index).EndTurnReady);
            Pointer.Drag(burn.gameObject, me.ManaBar.dropZone.gameObject);
            SaysAndClick("BurnCard_CardBurned0");
            Assert.False(game.SGame.GetPlayer(me.Index).IsBurnActionAvailable);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>A player past the first mission, the second in progress: its episode's art clicked in the Story panel, its intro popup's OK clicked.</summary>
        static GameController SecondMission()
        {
            BoardTests.MainMenuClient(save =>
            {
                save.Missions.InProgress.Remove(MissionDatabase.Story001Guid);
                save.Missions.Complete.Add(MissionDatabase.Story001Guid);
                save.Missions.InProgress[MissionDatabase.Story002Guid] = 0;
            });
            PlayMenuTests.ClickTile("Menu_Story");
            Pointer.Click(PlayMenuTests.OnTheScreen(StoryPanel.Instance.NextChapterButton));
            // The panel scrolls to the episode in progress.
            Assert.True(Engine.RunUntil(() => StoryPanel.Instance.StorySlugScrollView.CurrentSlug?.MissionData.Guid == MissionDatabase.Story002Guid, 10));
            PlayMenuTests.ClickWhereItLies(StoryPanel.Instance.StorySlugScrollView.CurrentSlug.ArtButton);
            GameController game = BoardTests.CombatStarted();
            Assert.Equal(MissionDatabase.Story002Guid, game.SGame.GameSetup.MissionGuid);
            Assert.True(Engine.RunUntil(() => Texts().Contains(Localization.Get("Story002_Intro")), 30), "no intro popup");
            XButton ok = TutorialController.Instance.GetComponentInChildren<ProxyButton>().Instance;
            Assert.True(Engine.RunUntil(() => ok.IsInteractable(), 10));
            Pointer.Click(PlayMenuTests.OnTheScreen(ok));
            return game;
        }

        [Fact]
        public void TheSecondMissionIsGuidedThroughItsBurnAndSummonStepsAndTheReminderToItsEnd()
        {
            GameController game = SecondMission();
            Player me = game.LocalPlayer;
            // She moved first. The dialog, now in the centre, asks for a burn, which the hint shows.
            Says("Game2_BurnA0");
            Assert.Equal("CenterDialog", Dialog.transform.parent.name);
            Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_Game2_BurnA")), 10));

            // His burn; the Minitaur, named with her Strigoi Pup, is dragged where the cast helper shows: the pup's lane.
            Pointer.Drag(me.Hand.Cards[0].gameObject, me.ManaBar.dropZone.gameObject);
            Card minitaur = me.Hand.Cards.Single(c => c.CardGuid == TutorialController.MinitaurCardGuid);
            Creature pup = me.Opposite.Creatures.Single();
            SaysAndClick("Game2_SummonA0", Name(minitaur), Localization.Get(pup.Name));
            Says("Game2_SummonB0", Name(minitaur), Localization.Get(pup.Name));
            Assert.True(Engine.RunUntil(() => TutorialController.Instance.GetComponentInChildren<TutorialHelperCastCard>() != null, 10));
            Pointer.Drag(minitaur.gameObject, me.Team.GetLaneByIndex(pup.Lane).gameObject);
            Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_EndTurn")), 15), "no end turn hint");
            // The Strength hint shows beside a creature's attack text on the screen: its arrow's side 100 left of it, 20 below;
            // the End Turn hint beside the button, where the pointer reaches it: 120 left of it, 30 above.
            Vector2 Arrow(string text)
            {
                RectTransform hint = (RectTransform)TutorialController.Instance.GetComponentsInChildren<Text>().Single(t => t.text == text).GetComponentInParent<TutorialInfoBox>().transform;
                return Camera.main.WorldToScreenPoint(hint.TransformPoint(new Vector2(hint.rect.xMax, hint.rect.center.y)));
            }
            Assert.Contains(me.Creatures.Concat(me.Opposite.Creatures), c => Vector2.Distance((Vector2)Camera.main.WorldToScreenPoint(c.attackText.transform.position) + new Vector2(-100f, -20f), Arrow(Loc("Hint_CreatureStrength"))) < 1f);
            Vector2 button = Camera.main.WorldToScreenPoint(me.endTurnButton.transform.position);
            Assert.True(Vector2.Distance(button + new Vector2(-120f, 30f), Arrow(Loc("Hint_EndTurn"))) < 1f, "the End Turn hint points at " + Arrow(Loc("Hint_EndTurn")) + ", the button lying at " + button);
            Pointer.Click(Pointer.UnderThePointer(me.endTurnButton, button));

            // Her second turn: the hint says her pup is blocked, and she waits while it shows; then she attacks.
            string blocked = Loc("Hint_Game2_AttackBlocked", Localization.Get(pup.Name));
            FollowTheTutorial(game, until: () => game.SGame.Turn > 2 || Texts().Contains(blocked));
            Assert.True(game.SGame.Turn == 2 && Texts().Contains(blocked), "her second turn showed no hint");
            SCreature attacker = game.SGame.GetEntity<SCreature>(pup.Iid);
            float shownAt = Time.time;
            Assert.True(Engine.RunUntil(() => Time.time >= shownAt + 5 || !attacker.CanAttack(game.SGame) || !Texts().Contains(blocked), 10));
            Assert.True(attacker.CanAttack(game.SGame) && Texts().Contains(blocked), "she moved while the hint showed");
            Assert.True(Engine.RunUntil(() => !attacker.CanAttack(game.SGame), 15), "she did not attack after the hint");

            // Turn two: the end turn button, with the turn's burn still unspent, reminds of it in place of ending the turn.
            Assert.True(Engine.RunUntil(() => game.SGame.Turn >= 2 && me.IsCurrentTurn && BoardTests.UsersTurn(game) && TutorialController.IsTutorialActive(), 60), "his second turn did not begin");
            // His power, usable as the turn begins, shows its hint first; his click on its dialog ends it, and the turn's steps begin.
            Assert.Contains(Loc("Hint_Power"), Texts());
            SaysAndClick("Power");
            Assert.True(Engine.RunUntil(() => TutorialController.IsTutorialActive() && !Texts().Contains(Loc("Hint_Power")), 10), "turn two's steps did not begin");
            Pointer.Click(me.endTurnButton.gameObject);
            SaysAndClick("Game2_EndTurnBeforeBurn0");
            Assert.False(game.SGame.GetPlayer(me.Index).EndTurnReady);

            // He plays on to the game's end.
            FollowTheTutorial(game, ownMovesFrom: 2);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>A player who has won the missions before it: the mission's episode, which the Story panel scrolls to, clicked; its game.</summary>
        static GameController FromTheStoryPanel(GUID mission, params GUID[] won)
        {
            BoardTests.MainMenuClient(save =>
            {
                save.Missions.InProgress.Clear();
                save.Missions.Complete.UnionWith(won);
            });
            PlayMenuTests.ClickTile("Menu_Story");
            Pointer.Click(PlayMenuTests.OnTheScreen(StoryPanel.Instance.NextChapterButton));
            Assert.True(Engine.RunUntil(() => StoryPanel.Instance.StorySlugScrollView.CurrentSlug?.MissionData.Guid == mission, 10));
            PlayMenuTests.ClickWhereItLies(StoryPanel.Instance.StorySlugScrollView.CurrentSlug.ArtButton);
            GameController game = BoardTests.CombatStarted();
            Assert.Equal(mission, game.SGame.GameSetup.MissionGuid);
            return game;
        }

        [Fact]
        public void TheFirstMissionsIntroShowsItsTextAtItsAnchorOverTheBoardUntilItsEnd()
        {
            GameController game = FromTheStoryPanel(MissionDatabase.Story001Guid);
            StoryData intro = WorldDatabase.Instance.storydb.GetStorySequence(MissionDatabase.Story001Guid, StoryTriggerEvent.Intro).Sequence.Single();
            Text view = game.StoryController.StoryText;
            // The mission's script plays its intro: the entry's translated text shows, in the middle.
            Assert.True(Engine.RunUntil(() => game.StoryController.IsPlaying && view.gameObject.activeInHierarchy && view.text == Localization.Get("Story001_Intro"), 30), "the intro showed no text");
            Assert.Equal(TextAnchor.MiddleCenter, view.alignment);
            float shown = Time.time;
            // It stays until the entry's end, when the intro ends.
            Assert.True(Engine.RunUntil(() => !view.gameObject.activeInHierarchy, 10), "the intro's text stayed");
            Assert.True(Time.time - shown >= intro.TimeEnd - intro.TimeStart - 0.1f, $"the intro's text went after {Time.time - shown}s");
            Assert.False(game.StoryController.IsPlaying);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// Story003's first turn as he plays it (the opponent moves first): the dialog asks him to
        /// zoom in on the muse, and his right click does (zoomed then looks at it, at the zoom target) and puts it back in its place;
        /// he burns a card, summons the muse in the fourth lane and ends the turn (or, not to summon, ends it once the muse is back).
        /// </summary>
        static void TheThirdMissionsFirstTurn(GameController game, Action<Card> zoomed, bool summon = true)
        {
            Player me = game.LocalPlayer;
            Assert.True(Engine.RunUntil(() => me.IsCurrentTurn && TutorialController.IsTutorialActive(), 60), "his first turn's step did not begin");
            Card muse = Names("Game3_Zoom0", me);
            Assert.Contains(Loc("Hint_Zoom", Name(muse)), Texts());
            Pointer.Click(muse.gameObject, PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => muse.Zoomed && !TutorialController.IsTutorialActive(), 10), "the muse did not zoom");
            GameController.ZoomTarget.GetMainCardPosition(out Vector3 target, out _, out _);
            Assert.Equal(target, muse.transform.position);
            zoomed(muse);
            Pointer.Click(muse.gameObject, PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => !muse.IsZoomed && BoardTests.UsersTurn(game), 10));
            me.Hand.GetCardPosition(muse, out Vector3 place, out _, out _);
            Assert.True(Engine.RunUntil(() => muse.State == CardState.IdleInHand && muse.transform.position == place, 5), "the muse did not go back to its place");
            Pointer.Drag(me.Hand.Cards.First(c => c != muse && c.CardGuid != TutorialController.ShadowTrapezeCardGuid).gameObject, me.ManaBar.dropZone.gameObject);
            // The burn makes his power usable: its hint shows at it and Percy's dialog tells of it, counted for his account; his click ends it.
            Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_Power")), 10), "no power hint");
            Assert.True(me.Power.CanActivate);
            SaysAndClick("Power");
            Assert.Equal(1, ClientController.Instance.SHints.Get(Hint.Power));
            Assert.True(Engine.RunUntil(() => BoardTests.UsersTurn(game) && !TutorialController.IsTutorialActive() && !Texts().Contains(Loc("Hint_Power")), 10));
            if (!summon)
                return;
            Pointer.Drag(muse.gameObject, me.Team.GetLaneByIndex(3).gameObject);
            Assert.True(Engine.RunUntil(() => BoardTests.UsersTurn(game) && me.Creatures.Any(), 20));
            Pointer.Click(me.endTurnButton.gameObject);
        }

        [Fact]
        public void TheThirdMissionFollowsTheSecondOnTheStoryPanelAndIsGuidedToItsEnd()
        {
            GameController game = FromTheStoryPanel(MissionDatabase.Story003Guid, MissionDatabase.Story001Guid, MissionDatabase.Story002Guid);
            // The zoomed muse shows what it does: it heals him 2 as it enters play.
            TheThirdMissionsFirstTurn(game, muse =>
            {
                Assert.Equal(Localization.Get("Ability_EnterPlayHealController").Replace("{0}", "2"), muse.cardText.text);
                Assert.Equal("Spirit", muse.typeText.text);
                // The Ash Hound beside it names its keyword, then says what it does, once each.
                Card hound = game.LocalPlayer.Hand.Cards.First(c => c.Name == "AshHound");
                Assert.Equal(new[] { "Haste", "Can act the turn it is summoned." }, System.Text.RegularExpressions.Regex.Replace(hound.cardText.text, "<[^>]*>", "").Split('\n'));
            });

            // He follows the steps: the Stone Mother's defence, the trapeze cast on her lane.
            (HashSet<string> shown, HashSet<string> done) = FollowTheTutorial(game, ownMovesFrom: 3);
            Assert.Contains(Loc("Game3_Defender0", Localization.Get("StoneMother")), shown);
            // The power hint showed once only.
            Assert.DoesNotContain(Loc("Hint_Power"), shown);
            Assert.Equal(1, ClientController.Instance.SHints.Get(Hint.Power));
            Assert.Contains("cast2", done);
            Assert.Contains(Loc("Game3_LaneEnchantmentCastStoneMother0"), shown);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheThirdMissionsOpponentEndsItsSecondTurnWithTheStoneMotherInPlayThoughTheUserSummonedNothing()
        {
            GameController game = FromTheStoryPanel(MissionDatabase.Story003Guid, MissionDatabase.Story001Guid, MissionDatabase.Story002Guid);
            TheThirdMissionsFirstTurn(game, muse => { }, summon: false);
            Player me = game.LocalPlayer;
            Pointer.Click(me.endTurnButton.gameObject);
            // Her second turn ends with the Stone Mother in play: his turn's step tells of her defence.
            Assert.True(Engine.RunUntil(() => game.SGame.Turn == 3 && me.IsCurrentTurn, 60), "her second turn did not end");
            Says("Game3_Defender0", Localization.Get("StoneMother"));
            Assert.Contains(me.Opposite.Creatures, c => c.Name == "StoneMother");
            // He follows the steps and plays on to the game's end: she ends each of her turns.
            FollowTheTutorial(game, ownMovesFrom: 2);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheThirdMissionsTrapezeDroppedOverHisCreatureIsCastOnItsLane()
        {
            GameController game = FromTheStoryPanel(MissionDatabase.Story003Guid, MissionDatabase.Story001Guid, MissionDatabase.Story002Guid);
            TheThirdMissionsFirstTurn(game, muse => { });
            Player me = game.LocalPlayer;

            // The steps followed to the trapeze's: it is dropped over his creature, and enchants the creature's lane.
            FollowTheTutorial(game, until: () => TutorialController.Instance.GetComponentInChildren<TutorialHelperCastCard>() is { HideTutorial: false });
            Creature creature = me.Creatures.First();
            Pointer.Drag(me.Hand.Cards.Single(c => c.CardGuid == TutorialController.ShadowTrapezeCardGuid).gameObject, creature.gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetPlayer(me.Index).Team.GetEnchantmentFromLane(creature.Lane) != null, 30), "the trapeze enchanted no lane");
            Assert.Equal(TutorialController.ShadowTrapezeCardGuid, game.SGame.GetPlayer(me.Index).Team.GetEnchantmentFromLane(creature.Lane).CardGuid);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ASpellDraggedOntoTheOpponentsPortraitIsAcceptedWhileTheSecondMissionsTutorialRuns()
        {
            GameController game = SecondMission();
            Player me = game.LocalPlayer;
            // The steps followed to his second turn, his Firebolt is dragged onto her portrait.
            FollowTheTutorial(game, until: () => game.SGame.Turn >= 2 && BoardTests.UsersTurn(game) && TutorialController.IsTutorialActive());
            Card firebolt = me.Hand.Cards.First(c => c.Name == "Firebolt");
            int health = me.Opposite.CurHealth;
            BoardTests.PlayByPointer(game, GameAction.BuildCastSpell(game.SGame.GetEntity<SCard>(firebolt.Iid), game.SGame.GetPlayer(me.Opposite.Index).BuildActionTarget()));
            Assert.True(Engine.RunUntil(() => game.SGame.GetPlayer(me.Opposite.Index).CurHealth == health - 2, 10));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheFourthMissionsGuideHasTheUserMendTheWoundedValkyrieByTheGreaseMonkeysAbility()
        {
            GameController game = FromTheStoryPanel(MissionDatabase.Story004Guid, MissionDatabase.Story001Guid, MissionDatabase.Story002Guid, MissionDatabase.Story003Guid);
            // The opponent moves first: his scout wounds the valkyrie. The Grease Monkey in play from the start, zoomed when the hint points at it, says its ability once, its cost before it.
            HashSet<string> before = FollowTheTutorial(game, until: () => Texts().Contains(Loc("Hint_Game4_AbilityMinion"))).shown;
            Creature monkey = game.LocalPlayer.Creatures.Single(c => c.CardGuid == TutorialController.GreaseMonkeyCardGuid);
            Pointer.Click(monkey.gameObject, PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => monkey.Card.Zoomed, 5));
            Assert.Equal("☍: Restore 2 health to target friendly creature.", System.Text.RegularExpressions.Regex.Replace(monkey.Card.cardText.text, "<[^>]*>", ""));
            Pointer.Click(FullScreenOverlay.Instance.gameObject);
            Assert.True(Engine.RunUntil(() => !monkey.IsZoomed, 5));
            // The user follows the steps, then plays on from his second turn.
            (HashSet<string> shown, HashSet<string> done) = FollowTheTutorial(game, ownMovesFrom: 2);
            shown.UnionWith(before);
            string[] names = { Localization.Get("GreaseMonkey"), Localization.Get("ValkyrieTough"), Localization.Get("FrekiScout") };
            Assert.Contains(Loc("Game4_WoundedMinion0", names), shown);
            Assert.Contains("ability1", done);
            Assert.Contains(Loc("Game4_HealedMinion0", names), shown);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void APuzzlesGuideIntroducesItAndAClickLeavesTheUserToSolveIt()
        {
            BoardTests.MainMenuClient(save => save.Level = 3);
            PlayMenuTests.ClickTile("Menu_Puzzle");
            Assert.True(Engine.RunUntil(() => PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.gameObject.activeInHierarchy, 10));
            PlayMenuTests.ClickWhereItLies(PuzzlePanel.Instance.OKButton);
            GameController game = BoardTests.CombatStarted();
            Assert.Equal(MatchType.Puzzle, game.MatchType);
            GuideClickedAway(game);
            Assert.True(TutorialController.CanEndTurn());
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheTenthMissionFromTheStoryPanelShowsThePathStepByStepAndPlaysToItsEnd()
        {
            // A player who won the story missions before the tenth, each recorded as the game records a win (the one the data
            // chains to it then in progress); its episode, current in the Story panel, clicked.
            BoardTests.MainMenuClient(save =>
            {
                for (GUID won = MissionDatabase.Story001Guid; won != MissionDatabase.Story010Guid; won = WorldDatabase.Instance.GetMission(won).FollowedBy)
                    MissionController.Complete(save.Missions, won);
            });
            PlayMenuTests.ClickTile("Menu_Story");
            Pointer.Click(PlayMenuTests.OnTheScreen(StoryPanel.Instance.NextChapterButton));
            Assert.True(Engine.RunUntil(() => StoryPanel.Instance.StorySlugScrollView.CurrentSlug.MissionData.Guid == MissionDatabase.Story010Guid, 10));
            PlayMenuTests.ClickWhereItLies(StoryPanel.Instance.StorySlugScrollView.CurrentSlug.ArtButton);
            GameController game = BoardTests.CombatStarted();
            Assert.Equal(MissionDatabase.Story010Guid, game.SGame.GameSetup.MissionGuid);

            // The popup on paths; its OK, then the dialog below on the path, whose clicks show the path's hints in turn.
            Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Story010_Intro")), 30), "no intro popup");
            XButton ok = TutorialController.Instance.GetComponentInChildren<ProxyButton>().Instance;
            Assert.True(Engine.RunUntil(() => ok.IsInteractable(), 10));
            Pointer.Click(PlayMenuTests.OnTheScreen(ok));
            SaysAndClick("Path");
            Assert.Equal("BottomDialog", Dialog.transform.parent.name);
            foreach (string hint in new[] { "Hint_Path", "Hint_PathZoom" })
            {
                Assert.True(Engine.RunUntil(() => Texts().Contains(Loc(hint)), 10), hint);
                ClickWhenOffered();
            }
            Assert.True(Engine.RunUntil(() => !TutorialController.IsTutorialActive() && !Texts().Contains(Loc("Hint_PathZoom")), 10));

            // The user plays on to the game's end.
            FollowTheTutorial(game, ownMovesFrom: 1);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The puzzle's guide shows in the dialog; its click ends the tutorial: the dialog goes, the user's moves are his own.</summary>
        internal static void GuideClickedAway(GameController game)
        {
            GameSetup setup = game.SGame.GameSetup;
            string guide = TutorialController.ConvertToRichText(string.Format(Localization.Get(WorldDatabase.GetPuzzleData(setup.MissionGuid).guide), setup.players[0].name, setup.players[1].name));
            Assert.True(Engine.RunUntil(() => Dialog.gameObject.activeInHierarchy && Dialog.DialogText.text == guide, 30), $"the dialog said \"{Dialog.DialogText.text}\"");
            Assert.True(Engine.RunUntil(() => Dialog.AdvanceIndicatorLerp.IsOn, 10), "the dialog offered no click");
            ClickDialog();
            Assert.True(Engine.RunUntil(() => !TutorialController.IsTutorialActive() && !Dialog.gameObject.activeInHierarchy, 10));
        }
    }
}
