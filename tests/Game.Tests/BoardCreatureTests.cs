using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The user's creatures on the board of a pasted puzzle, played by the pointer as he drags and
    /// clicks them: dropped on an enemy it attacks, on another own lane it moves, released elsewhere
    /// it goes back; clicked, its action menu opens and the icon's click activates the ability.
    /// In a brawl, a creature's card, or a hand card, zoomed by a right click is put away by a click.
    /// </summary>
    [Collection("Engine")]
    public class BoardCreatureTests
    {

        static Creature InLane(Player player, int lane) => player.Team.GetLaneByIndex(lane).CreatureInLane;

        /// <summary>The board object's place on the screen, through the main camera (the object's), which lies inside the screen.</summary>
        internal static Vector3 ScreenPlace(Component part)
        {
            Vector3 place = Camera.main.WorldToScreenPoint(part.transform.position);
            Assert.True(place.z > 0f && new Rect(0f, 0f, Screen.width, Screen.height).Contains(place), part.name + " lies off the screen, at " + place);
            return place;
        }

        /// <summary>What the pointer reaches first at the board object's place on the screen.</summary>
        internal static GameObject OnScreen(Component part) => Pointer.UnderThePointer(part, ScreenPlace(part));

        /// <summary>At a zoomed card's place on the screen, the pointer reaches the overlay behind it, which puts it away.</summary>
        internal static GameObject OverlayAt(BaseCard zoomed) => Pointer.UnderThePointer(FullScreenOverlay.Instance, ScreenPlace(zoomed));

        /// <summary>The board draws the creature, whose card rests hidden: a token of its own, and its attack and health in its texts at the token.</summary>
        internal static void AssertDrawn(Creature creature, int attack, int health)
        {
            Assert.Contains(creature.GetComponentsInChildren<Renderer>(), r => r.gameObject.activeInHierarchy && r.GetComponentInParent<BaseCard>() == null);
            Assert.True(creature.attackText.gameObject.activeInHierarchy && creature.healthText.gameObject.activeInHierarchy);
            Assert.Equal((attack.ToString(), health.ToString()), (creature.attackText.text, creature.healthText.text));
        }

        /// <summary>Whether the creature's own highlight, drawn on the board, shows it targetable.</summary>
        static bool ShownTargetable(Creature creature)
        {
            HighlightSelector highlight = creature.GetComponent<HighlightSelector>();
            return highlight.gameObject.activeInHierarchy && highlight.Flags.HasFlag(HighlightStyleFlags.Targetable);
        }

        [Fact]
        public void ACreatureDroppedOnAnEnemyAttacksIt()
        {
            GameController game = BoardTests.PuzzlePasted("p1 lane 1: CinderBrute\np1 lane 2: EmberImp\np1 deck: EmberImp\np2 deck: TideSprite\np2 lane 1: TideSprite\n");
            Player me = game.LocalPlayer;
            Creature brute = InLane(me, 0), imp = InLane(me, 1);
            Creature sprite = InLane(me.Opposite, 0);
            // Each board object he points at lies on the screen where the pointer reaches it first.
            foreach (Player player in new[] { me, me.Opposite })
                foreach (Component part in player.Lanes.Concat<Component>(player.Creatures).Concat(player.playerModifierSlots).Concat(new Component[] { player.Portrait, player.Library, player.Graveyard,
                    player.endTurnButton, player.Power, player.Path, player.ManaBar, player.ManaBubble }))
                    OnScreen(part);
            Assert.All(me.Hand.Cards, card => OnScreen(card));

            // He drags the brute from its token's place onto the sprite's and holds it there before the release.
            Pointer.Drag(OnScreen(brute), OnScreen(sprite));
            // The sprite (1/2) dies to the brute's 3.
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetPlayer(me.Opposite.Index).Graveyard.Cards.Count() == 1, 30));
            Assert.Null(InLane(me.Opposite, 0));
            // The imp, held over the enemy's empty lane across, strikes the player behind it.
            int health = game.SGame.GetPlayer(me.Opposite.Index).CurHealth;
            Pointer.Drag(OnScreen(imp), OnScreen(me.Opposite.GetLaneByIndex(1)));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetPlayer(me.Opposite.Index).CurHealth < health, 30));
            Assert.False(game.IsCreatureDragging());
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACreatureDroppedOnAnotherOwnLaneMovesThere()
        {
            GameController game = BoardTests.PuzzlePasted("p1 lane 1: CinderBrute\np1 lane 2: EmberImp\np1 lane 4: TideSprite\np1 deck: EmberImp\np2 deck: TideSprite\n");
            Player me = game.LocalPlayer;
            Creature brute = InLane(me, 0), imp = InLane(me, 1), sprite = InLane(me, 3);

            // Dropped on the imp, the brute swaps places with it.
            Pointer.Drag(brute.gameObject, imp.gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetEntity<SCreature>(brute.Iid).lane == 1, 30));
            Assert.Same(brute, InLane(me, 1));
            Assert.Same(imp, InLane(me, 0));
            // Dropped on the free lane beside it, the sprite moves there.
            Pointer.Drag(sprite.gameObject, me.Team.GetLaneByIndex(2).gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetEntity<SCreature>(sprite.Iid).lane == 2, 30));
            Assert.Same(sprite, InLane(me, 2));
            Assert.Null(InLane(me, 3));
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACreatureReleasedElsewhereGoesBack()
        {
            GameController game = BoardTests.PuzzlePasted("p1 lane 1: CinderBrute\np1 deck: EmberImp\np2 deck: TideSprite\np2 lane 1: ReefGuard\n");
            Player me = game.LocalPlayer;
            Creature brute = InLane(me, 0), guard = InLane(me.Opposite, 0);
            int actions = game.History.GameActionCount;

            // Released over the battle mat: no move, the brute stands in its lane again.
            Pointer.Drag(brute.gameObject, game.BattleMat.gameObject);
            EngineLoop.RunFrame();
            Assert.Equal(actions, game.History.GameActionCount);
            Assert.Same(brute, InLane(me, 0));
            Assert.Equal(me.Team.GetLaneByIndex(0).GetCreaturePosition(brute.GetLaneLine()), brute.transform.position);
            Assert.True(brute.IdleInPlay);
            Assert.False(game.IsCreatureDragging());
            // Its next drag, onto the guard (1/4), attacks; once it is over, both tokens stand in their places, upright (attack text at the lower left).
            Pointer.Drag(brute.gameObject, guard.gameObject);
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && brute.IdleInPlay && guard.IdleInPlay && guard.healthText.text == "1", 30));
            foreach (Creature creature in new[] { brute, guard })
                Assert.True(creature.transform.InverseTransformPoint(creature.attackText.transform.position) == new Vector3(-0.4f, -0.4f, 0f) && creature.AnimationRoot.localRotation == Quaternion.identity, creature + " off its place");
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>The cards zoomed: those the zoom hint holds and the zoom target's.</summary>
        static IEnumerable<BaseCard> Zoomed(GameController game) =>
            game.Hints.LoadZoomHint().CardParent.GetComponentsInChildren<BaseCard>().Append(GameController.ZoomTarget.Main).Where(c => c != null);

        [Fact]
        public void ABoardCreaturesCardZoomedByARightClickIsPutAwayByAClickAndAnothersZoomsAloneAsAHandCardDoes()
        {
            BoardTests.MainMenuClient();
            GameController game = PlayMenuTests.BrawlStarted();
            Player me = game.LocalPlayer;
            // The user plays on until two creatures stand on the board on his turn.
            BoardTests.PlayOwnMoves(game, () => me.Creatures.Concat(me.Opposite.Creatures).Count() >= 2 && BoardTests.UsersTurn(game));
            Creature[] creatures = me.Creatures.Concat(me.Opposite.Creatures).ToArray();

            // His right click zooms the first one's card, as a hint, on the screen; his right click there (a zoomed card
            // lets the pointer through to the overlay behind it) puts it away, back to its creature.
            Pointer.Click(creatures[0].gameObject, PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => creatures[0].Card.Zoomed && !creatures[0].Card.LerpToggle.IsLerping, 5));
            Assert.Same(game.Hints.LoadZoomHint(), creatures[0].Card.VisualContainer);
            Assert.Equal(new[] { creatures[0].Card }, Zoomed(game));
            Pointer.Click(OverlayAt(creatures[0].Card), PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => !creatures[0].IsZoomed && !ModalStates.Instance.IsActive(ModalState.CardZoom), 5));
            Assert.Empty(Zoomed(game));

            // The second one's card, zoomed next by a right click at its creature's place, is the only one zoomed.
            Pointer.Click(OnScreen(creatures[1]), PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => creatures[1].Card.Zoomed, 5));
            Assert.Equal(new[] { creatures[1].Card }, Zoomed(game));
            Assert.False(creatures[0].IsZoomed);

            // His click there puts it away; a hand card zoomed by his right click at its place stays zoomed, the pointer resting,
            // until his click at its place.
            Pointer.Click(OverlayAt(creatures[1].Card));
            Card card = me.Hand.Cards[0];
            Assert.True(Engine.RunUntil(() => !ModalStates.Instance.IsActive(ModalState.CardZoom) && !creatures[1].IsZoomed, 5));
            Pointer.Click(OnScreen(card), PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => card.Zoomed, 5));
            EngineLoop.RunUntil(() => false, 30);
            Assert.True(card.Zoomed);
            Pointer.Click(OverlayAt(card));
            Assert.True(Engine.RunUntil(() => !card.IsZoomed && !ModalStates.Instance.IsActive(ModalState.CardZoom), 5));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACreaturesActionMenuActivatesTheClickedAbilityOnItsTarget()
        {
            GameController game = BoardTests.PuzzlePasted("p1 lane 1: ForgeTender\np1 deck: EmberImp\np2 deck: TideSprite\np2 lane 1: TideSprite\np2 lane 2: CinderBrute\n");
            Player me = game.LocalPlayer;
            Creature tender = InLane(me, 0);
            Creature sprite = InLane(me.Opposite, 0), brute = InLane(me.Opposite, 1);

            // The tender clicked opens its menu: one icon, for its Forge Bolt.
            Pointer.Click(tender.gameObject);
            CreatureActionMenu menu = game.CreatureActionMenu;
            Assert.Same(tender, ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu));
            ActionMenuTarget icon = Assert.Single(menu.Targets);
            Assert.True(icon.Interactable);

            // The icon clicked at its place on the screen, where the pointer reaches it, then the sprite: the bolt's 2 damage kill it (1/2).
            Pointer.Click(OnScreen(icon));
            Assert.False(menu.IsShown);
            // While the bolt is aimed, the sprite across the tender shows as its target; the brute, out of its reach, and the tender do not.
            Assert.True(ShownTargetable(sprite));
            Assert.False(ShownTargetable(brute) || ShownTargetable(tender));
            Pointer.Click(sprite.gameObject);
            Assert.DoesNotContain(new[] { sprite, brute, tender }, c => c.GetComponent<HighlightSelector>().Flags.HasFlag(HighlightStyleFlags.Targetable));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.SGame.GetPlayer(me.Opposite.Index).Graveyard.Cards.Count() == 1, 30));
            Assert.Null(InLane(me.Opposite, 0));
            Assert.True(tender.IdleInPlay);
            EngineLoop.RunFrame();
            StandAloneClient.AssertNoErrors();
        }
    }
}
