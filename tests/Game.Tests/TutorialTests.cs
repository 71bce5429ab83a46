using BrisaTec.Util;
using UnityEngine;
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
            WelcomePanel.Instance.ContinueButton.Instance.Click();
            GameController game = PlayMenuTests.CombatStarted();
            Assert.Equal(MissionDatabase.Story001Guid, game.SGame.GameSetup.MissionGuid);
            Assert.True(Engine.RunUntil(() => Texts().Contains(Localization.Get("Story001_Intro")), 30), "no intro popup");
            // The game's start marquee shows, then ends.
            Assert.True(Engine.RunUntil(() => ModalStates.Instance.IsActive(ModalState.BetweenTurns), 10), "no start marquee");
            Assert.True(Engine.RunUntil(() => !ModalStates.Instance.IsActive(ModalState.BetweenTurns), 10), "the start marquee stayed");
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
            Assert.True(Engine.RunUntil(() => Dialog.AdvanceIndicatorLerp.gameObject.activeSelf && Dialog.AdvanceIndicatorLerp.IsOn, 10), "the dialog offered no click");
            Pointer.Click(Dialog.ClickableArea);
        }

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
            ok.Click();
            SaysAndClick("BurnCard_Intro0");
            SaysAndClick("BurnCard_Intro1");
            Card burn = Names("BurnCard_Intro2", me);
            // The step's hint and burn helper show it.
            Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_BurnCard", Name(burn))), 10));
            Assert.NotNull(TutorialController.Instance.GetComponentInChildren<TutorialHelperBurn>());
            return burn;
        }

        [Fact]
        public void TheFirstMissionsFirstTurnsAreGuidedStepByStepAsTheUserPlaysThem()
        {
            GameController game = FirstMission();
            Player me = game.LocalPlayer;

            // Turn one: the card to burn is named, shown by the hint and the burn helper, and dragged onto the mana bar.
            Card burn = CardToBurn(me);
            Pointer.Drag(burn.gameObject, me.ManaBar.dropZone.gameObject);
            Assert.False(game.SGame.GetPlayer(me.Index).IsBurnActionAvailable);
            Assert.True(Engine.RunUntil(() => !me.Hand.Cards.Contains(burn), 10));

            // A creature the mana pays for (the deck is shuffled: one may not be in hand), shown by the cast helper, dragged onto the lane the lanes' hint points at.
            SaysAndClick("BurnCard_CardBurned0");
            SPlayer rules = game.SGame.GetPlayer(me.Index);
            if (me.Hand.Cards.Any(c => c.CardType == CardType.Creature && rules.CanPayCastingCost(game.SGame.GetEntity<SCard>(c.Iid))))
            {
                SaysAndClick("Summon_Intro0");
                Card creature = Names("Summon_Intro1", me);
                Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_Lanes")) && TutorialController.Instance.GetComponentInChildren<TutorialHelperCastCard>() != null, 10));
                Pointer.Drag(creature.gameObject, me.GetLaneByIndex(4).gameObject);
                Says("Summon_Outro0");
                Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_CreatureSummoningSickness")), 10));
                Assert.Equal(creature.CardGuid, game.SGame.GetPlayer(me.Index).Team.GetCreatureFromLane(4)?.CardGuid);
                Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_EndTurn")), 10));
            }

            else
            {
                // Without one, turn one's steps end there.
                Assert.True(Engine.RunUntil(() => !TutorialController.IsTutorialActive(), 10));
            }

            // The end turn button ends the turn; the opponent plays, then turn two's steps begin.
            Pointer.Click(me.endTurnButton.gameObject);
            Assert.True(Engine.RunUntil(() => !me.IsCurrentTurn, 10), "the turn did not end");
            SaysAndClick("TurnTwo_Intro0");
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

        [Fact]
        public void TheSecondMissionsTutorialOpensWithItsBurnStepAndRemindsOfTheUnspentBurnAtTheEndOfATurn()
        {
            // A player past the first mission, the second in progress; its episode's art clicked in the Story panel.
            BoardTests.MainMenuClient(save =>
            {
                save.Missions.InProgress.Remove(MissionDatabase.Story001Guid);
                save.Missions.Complete.Add(MissionDatabase.Story001Guid);
                save.Missions.InProgress[MissionDatabase.Story002Guid] = 0;
            });
            PlayMenuTests.ClickTile("Menu_Story");
            StoryPanel.Instance.NextChapterButton.Click();
            EngineLoop.RunFrame();
            StoryPanel.Instance.StorySlugScrollView.CurrentSlug.ArtButton.Instance.Click();
            GameController game = BoardTests.CombatStarted();
            Assert.Equal(MissionDatabase.Story002Guid, game.SGame.GameSetup.MissionGuid);
            Assert.True(Engine.RunUntil(() => Texts().Contains(Localization.Get("Story002_Intro")), 30), "no intro popup");
            XButton ok = TutorialController.Instance.GetComponentInChildren<ProxyButton>().Instance;
            Assert.True(Engine.RunUntil(() => ok.IsInteractable(), 10));
            ok.Click();
            // The dialog, now in the centre, asks for a burn, which the hint shows.
            Says("Game2_BurnA0");
            Assert.Equal("CenterDialog", Dialog.transform.parent.name);
            Assert.True(Engine.RunUntil(() => Texts().Contains(Loc("Hint_Game2_BurnA")), 10));

            // A card burned, with no creature of the opponent's to face the turn's steps end; the turn ends.
            Player me = game.LocalPlayer;
            Pointer.Drag(me.Hand.Cards[0].gameObject, me.ManaBar.dropZone.gameObject);
            Assert.True(Engine.RunUntil(() => !TutorialController.IsTutorialActive(), 15), "turn one's steps did not end");
            Pointer.Click(me.endTurnButton.gameObject);

            // Turn two: the end turn button, with the turn's burn still unspent, reminds of it in place of ending the turn.
            Assert.True(Engine.RunUntil(() => me.IsCurrentTurn && BoardTests.UsersTurn(game) && TutorialController.IsTutorialActive(), 60), "turn two's steps did not begin");
            Pointer.Click(me.endTurnButton.gameObject);
            SaysAndClick("Game2_EndTurnBeforeBurn0");
            Assert.True(me.IsCurrentTurn);
            Assert.False(game.SGame.GetPlayer(me.Index).EndTurnReady);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void APuzzlesGuideIntroducesItAndAClickLeavesTheUserToSolveIt()
        {
            BoardTests.MainMenuClient(save => save.Level = 3);
            PlayMenuTests.ClickTile("Menu_Puzzle");
            Assert.True(Engine.RunUntil(() => PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.gameObject.activeInHierarchy, 10));
            PuzzlePanel.Instance.OKButton.Instance.Click();
            GameController game = BoardTests.CombatStarted();
            Assert.Equal(MatchType.Puzzle, game.MatchType);
            GuideClickedAway(game);
            Assert.True(TutorialController.CanEndTurn());
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The puzzle's guide shows in the dialog; its click ends the tutorial: the dialog goes, the user's moves are his own.</summary>
        internal static void GuideClickedAway(GameController game)
        {
            GameSetup setup = game.SGame.GameSetup;
            string guide = TutorialController.ConvertToRichText(string.Format(Localization.Get(WorldDatabase.GetPuzzleData(setup.MissionGuid).guide), setup.players[0].name, setup.players[1].name));
            Assert.True(Engine.RunUntil(() => Dialog.gameObject.activeInHierarchy && Dialog.DialogText.text == guide, 30), $"the dialog said \"{Dialog.DialogText.text}\"");
            Assert.True(Engine.RunUntil(() => Dialog.AdvanceIndicatorLerp.IsOn, 10), "the dialog offered no click");
            Pointer.Click(Dialog.ClickableArea);
            Assert.True(Engine.RunUntil(() => !TutorialController.IsTutorialActive() && !Dialog.gameObject.activeInHierarchy, 10));
        }
    }
}
