using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The user's power aimed by pointer on the board of a puzzle started from the Play menu: clicked
    /// and then a portrait clicked, dragged onto an enemy creature, or dragged and let go over nothing.
    /// </summary>
    [Collection("Engine")]
    public class BoardTargetingTests
    {
        const string Smite = "p1 power: SmitePower\np1 artifact: WardingTotem\np1 deck: EmberImp\np1 mana: 4\np2 deck: TideSprite\np2 lane 4: TideSprite\n";

        static GameController UsersTurnInPuzzle()
        {
            GameController game = BoardTests.PuzzlePasted(Smite);
            Assert.True(Engine.RunUntil(() => BoardTests.UsersTurn(game) && game.LocalPlayer.Power.CanActivate, 30));
            return game;
        }

        [Fact]
        public void ThePowerClickedThenTheOpponentsPortraitClickedStrikesHim()
        {
            GameController game = UsersTurnInPuzzle();
            Player them = game.LocalPlayer.Opposite;
            int health = game.SGame.GetPlayer(them.Index).CurHealth;
            var unhandled = new List<string>();
            Application.LogCallback listen = (message, stack, type) => { if (message.Contains("Unhandled target state")) unhandled.Add(message); };
            Application.logMessageReceived += listen;
            Pointer.Click(BoardCreatureTests.OnScreen(game.LocalPlayer.Power));
            Application.logMessageReceived -= listen;
            Assert.True(ModalStates.Instance.IsActive(ModalState.Targeting));
            // No pile nor the user's artifact is Smite's target: each shows none, in a state its owner knows.
            Assert.Empty(unhandled);
            Assert.All(new[] { game.LocalPlayer, them }, p => Assert.False(p.Library.TargetableHighlight.IsOn || p.Graveyard.TargetableHighlight.IsOn));
            Assert.False(game.LocalPlayer.PlayerModifiers[0].GetComponent<HighlightSelector>().Flags.HasFlag(HighlightStyleFlags.Targetable));
            // Smite's target, the enemy, lights his portrait; the user's own, no target, is dimmed.
            Portrait theirs = them.Portrait, ours = game.LocalPlayer.Portrait;
            Assert.True(theirs.Animator.GetBool("Targetable"));
            Assert.False(ours.Animator.GetBool("Targetable"));
            Assert.Equal(TargetableObject.TargetStateT.Targetable, theirs.GetComponent<TargetableObject>().TargetState);
            Assert.Equal(TargetableObject.TargetStateT.Untargetable, ours.GetComponent<TargetableObject>().TargetState);

            // The portrait's click picks its player rather than opening the emote menu.
            Pointer.Click(them.Portrait.gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetPlayer(them.Index).CurHealth == health - 1, 30));
            Assert.False(ModalStates.Instance.IsActive(ModalState.Targeting));
            Assert.Null(them.Portrait.ContextMenu);
            // Targeting over, neither portrait is lit nor dimmed.
            Assert.All(new[] { theirs, ours }, p => Assert.True(p.Animator.GetBool("Targetable") && !p.Animator.GetBool("Targeted")
                && p.GetComponent<TargetableObject>().TargetState == TargetableObject.TargetStateT.None));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ThePowerDraggedOntoAnEnemyCreatureStrikesIt()
        {
            GameController game = UsersTurnInPuzzle();
            SPlayer them = game.SGame.GetPlayer(game.LocalPlayer.Opposite.Index);
            SCreature sprite = Enumerable.Range(0, Globals.NumLanes2v2).Select(them.Team.GetCreatureFromLane).Single(c => c != null);
            Creature creature = game.TryGetObject<Creature>(sprite.Iid);
            BoardCreatureTests.AssertDrawn(creature, 1, 2);
            Pointer.Drag(BoardCreatureTests.OnScreen(game.LocalPlayer.Power), BoardCreatureTests.OnScreen(creature));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetEntity<SCreature>(sprite.Iid).CurHealth == 1, 30));
            // The sprite drawn on the board shows the 1 health Smite left it.
            BoardCreatureTests.AssertDrawn(creature, 1, 1);
            Assert.False(SceneSingleton<TargetingController>.Instance.IsTargeting);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ThePowerDraggedAndLetGoOverNothingIsNotUsed()
        {
            GameController game = UsersTurnInPuzzle();
            PowerObject power = game.LocalPlayer.Power;
            int turn = game.SGame.Turn;
            Pointer.Drag(power.gameObject, null);
            EngineLoop.RunFrame();
            Assert.False(SceneSingleton<TargetingController>.Instance.IsTargeting);
            Assert.False(ModalStates.Instance.IsActive(ModalState.Targeting) || ModalStates.Instance.IsActive(ModalState.PowerActivateTargeting));
            Assert.Equal(turn, game.SGame.Turn);
            Assert.True(power.CanActivate);
            StandAloneClient.AssertNoErrors();
        }
    }
}
