using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// A card dragged from the user's hand by the pointer, in a puzzle pasted from the Play menu:
    /// burned on the mana bar, summoned on a lane, cast on a target or on the board, set in an
    /// artifact slot, or back in the hand when released elsewhere; nothing logs an error.
    /// </summary>
    [Collection("Engine")]
    public class BoardHandTests
    {

        static SPlayer Me(GameController game) => game.SGame.GetPlayer(game.LocalPlayer.Index);

        static Card InHand(GameController game, string name) => game.LocalPlayer.Hand.Cards.Single(c => c.CardData.name == name);

        [Fact]
        public void ACardDraggedOntoTheManaBarIsBurned()
        {
            GameController game = BoardTests.PuzzlePasted("p1 hand: Firebolt\np1 deck: EmberImp\np1 mana: 1\np2 deck: TideSprite\n");
            Player local = game.LocalPlayer;
            Card card = InHand(game, "Firebolt");
            Pointer.Drag(card.gameObject, local.ManaBar.dropZone.gameObject);
            // The drop zone burns it: out of the hand, the turn's burn spent.
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && Me(game).hand.Count == 0, 30));
            Assert.False(Me(game).IsBurnActionAvailable);
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACardDroppedOnAFullManaBarGoesBackToTheHandAndIsStillCast()
        {
            GameController game = BoardTests.PuzzlePasted("p1 hand: EmberImp\np1 deck: EmberImp\np1 gems: rrrrrrrrrrrr\np2 deck: TideSprite\n");
            Card card = InHand(game, "EmberImp");
            Pointer.Drag(card.gameObject, game.LocalPlayer.ManaBar.dropZone.gameObject);
            // The rules refuse a thirteenth gem: the card lies back in the hand, where the pointer reaches it, and is cast from there.
            Assert.True(Engine.RunUntil(() => card.State == CardState.IdleInHand, 30));
            BoardCreatureTests.OnScreen(card);
            Lane lane = game.LocalPlayer.GetLaneByIndex(2);
            Pointer.Drag(card.gameObject, lane.gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && lane.CreatureInLane != null, 30));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACardDraggedWhileTheBoardShowsTheOpponentsTurnGoesBackToTheHand()
        {
            BoardTests.MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            Player local = game.LocalPlayer;
            Assert.True(Engine.RunUntil(() => BoardTests.UsersTurn(game), 60));
            Pointer.Click(local.endTurnButton.gameObject);
            // The rules are back at the user's turn while the board still shows the opponent's: a card dragged onto the mana bar then is not burned.
            Assert.True(Engine.RunUntil(() => game.CurrentInViewPlayer == local.Opposite && game.SGame.IsPlayersTurn(local.Index), 60));
            Card card = local.Hand.Cards.First(c => c.CardData.IsBurnable);
            Pointer.Drag(card.gameObject, local.ManaBar.dropZone.gameObject);
            Assert.True(Engine.RunUntil(() => BoardTests.UsersTurn(game), 30));
            Assert.True(card.IsInHand && Me(game).hand.Any(c => c.Iid == card.Iid) && Me(game).IsBurnActionAvailable);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACreatureDroppedOnAFreeLaneIsSummonedThere()
        {
            GameController game = BoardTests.PuzzlePasted("p1 hand: EmberImp\np1 deck: EmberImp\np1 mana: 1\np2 deck: TideSprite\n");
            Lane lane = game.LocalPlayer.GetLaneByIndex(2);
            Pointer.Drag(InHand(game, "EmberImp").gameObject, lane.gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && lane.CreatureInLane != null, 30));
            Assert.Equal("EmberImp", Me(game).Team.GetCreatureFromLane(lane.Index)?.CardData.name);
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ALaneEnchantmentDroppedOnALaneEnchantsIt()
        {
            GameController game = BoardTests.PuzzlePasted("p1 hand: Hearthfire\np1 deck: EmberImp\np1 mana: 2\np2 deck: TideSprite\n");
            Lane lane = game.LocalPlayer.GetLaneByIndex(1);
            Pointer.Drag(InHand(game, "Hearthfire").gameObject, lane.gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && lane.Enchantment != null, 30));
            Assert.Equal("Hearthfire", Me(game).Team.GetEnchantmentFromLane(lane.Index)?.CardData.name);
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ASpellNeedingATargetIsCastOnTheOneItIsReleasedOver()
        {
            GameController game = BoardTests.PuzzlePasted("p1 hand: Firebolt\np1 deck: EmberImp\np1 mana: 1\np2 deck: TideSprite\np2 lane 4: TideSprite\n");
            SPlayer them = game.SGame.GetPlayer(game.LocalPlayer.Opposite.Index);
            Creature sprite = game.TryGetObject<Creature>(them.Team.GetCreatureFromLane(3).Iid);
            Pointer.Drag(InHand(game, "Firebolt").gameObject, sprite.gameObject);
            // The bolt kills the sprite and lies in the user's graveyard.
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && Me(game).Graveyard.Cards.Any(c => c.CardData.name == "Firebolt"), 30));
            Assert.Null(game.SGame.GetPlayer(them.Index).Team.GetCreatureFromLane(3));
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AnArtifactGoesToTheSlotItIsReleasedOver()
        {
            GameController game = BoardTests.PuzzlePasted("p1 hand: WardingTotem\np1 deck: EmberImp\np1 mana: 2\np2 deck: TideSprite\n");
            Pointer.Drag(InHand(game, "WardingTotem").gameObject, game.LocalPlayer.GetPlayerModifierSlot(1).gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && Me(game).GetPlayerModifier(1) != null, 30));
            Assert.Equal("WardingTotem", Me(game).GetPlayerModifier(1).CardData.name);
            Assert.NotNull(game.TryGetObject<PlayerModifier>(Me(game).GetPlayerModifier(1).Iid));
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACardReleasedElsewhereOrRefusedGoesBackToItsPlaceInTheHand()
        {
            GameController game = BoardTests.PuzzlePasted("p1 hand: Firebolt; EmberImp; Hearthfire\np1 deck: EmberImp\np1 mana: 1\np2 deck: TideSprite\n");
            // A creature released over nothing, then over the opponent's lane; a spell's targeting released over nothing; an enchantment the user can't pay on his lane.
            foreach ((string name, GameObject over) in new[] { ("EmberImp", null), ("Firebolt", null), ("EmberImp", game.LocalPlayer.Opposite.GetLaneByIndex(0).gameObject), ("Hearthfire", game.LocalPlayer.GetLaneByIndex(0).gameObject) })
            {
                Card card = InHand(game, name);
                int index = game.LocalPlayer.Hand.Cards.IndexOf(card);
                Vector3 place = card.transform.position;
                Pointer.Drag(card.gameObject, over);
                Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 10));
                Assert.Equal(CardState.IdleInHand, card.State);
                Assert.Equal(index, game.LocalPlayer.Hand.Cards.IndexOf(card));
                Assert.Equal(place, card.transform.position);
                Assert.Equal(3, Me(game).hand.Count);
            }
            StandAloneClient.AssertNoErrors();
        }
    }
}
