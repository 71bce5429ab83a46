/*
 * Keeps a horizontally scrolling strip of tiles that records the game's actions, with a hover or
 * click tooltip that draws the cards involved and what happened to them. Tiles come in live
 * through AddTile or AddCustomTile, or are rebuilt by Populate, which replays a stored history on
 * a fresh SGame and checks each step's checksums before adding its tile. initTile places each new
 * tile after the earlier ones and widens the scroll content, while Update and onScroll switch off
 * tiles outside the viewport. Pointer events set mouseOverTile and zoomLocked, which decide when a
 * tooltip panel is built or faded out and when the strip drifts back toward its newest end.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class VisualHistory : SceneSingleton<VisualHistory>
    {
        /// <summary>
        /// Its RectTransform width and scaleFactor must both be positive before
        /// recalculateDimensions will resize the strip.
        /// </summary>
        public Canvas Canvas;
        /// <summary>
        /// Update turns this on or off each frame so it follows
        /// TutorialController.AllowVisualHistory.
        /// </summary>
        public LerpToggleCanvasGroup LerpToggleCanvasGroup;
        /// <summary>
        /// Its content holds the tile objects and is widened in initTile; its normalized position
        /// drives both auto-scroll and which tiles are active.
        /// </summary>
        public XScrollRect ScrollRect;
        /// <summary>
        /// Taken from a parent SafeAreaFitter in Start. When it is null, scaleToFit does nothing
        /// and recalculateDimensions keeps returning false.
        /// </summary>
        public RectTransform SafeArea { get; set; }

        /// <summary>
        /// Padding on each side of the content, so the content width is TileMargin * 2 plus the run
        /// of tiles.
        /// </summary>
        public float TileMargin = 8.0f;
        /// <summary>
        /// Added before each new tile's centre in initTile and between neighbouring tiles in
        /// curWidth.
        /// </summary>
        public float TileSpacing = 1.0f;
        /// <summary>
        /// Screen-pixel gap left of the back player's mana bar, scaled by Screen.width / 1600: 120
        /// on an 800-pixel-wide screen gives 60.
        /// </summary>
        public float SpacingLeft = 120f;
        /// <summary>
        /// Seconds scrollToEnd waits after the pointer leaves a tile before it pushes the strip.
        /// </summary>
        public float ScrollToEndDelay = 1f;
        /// <summary>
        /// Multiplied by the width factor computed in scrollToEnd to give the horizontal scroll
        /// velocity.
        /// </summary>
        public float AutoScrollVelocity = 300f;
        /// <summary>
        /// Fraction of the safe area's width a tooltip panel may take before scaleToFit shrinks it.
        /// </summary>
        public float TooltipMargin = 0.9f;
        /// <summary>
        /// Seconds between hovering a tile and building its tooltip.
        /// </summary>
        public float TooltipDelay = 0.3f;

        /// <summary>
        /// Bar sprites chosen by whether the acting player is friendly to the viewer; the turn
        /// variants go on turn tiles.
        /// </summary>
        public Sprite AllyBar;
        public Sprite EnemyBar;
        public Sprite AllyTurnBar;
        public Sprite EnemyTurnBar;

        /// <summary>
        /// Tile icons that AddTile picks from the action type.
        /// </summary>
        public Sprite IconBurn;
        public Sprite IconPlay;
        public Sprite IconAttack;
        public Sprite IconActivate;
        public Sprite IconMove;
        public Sprite IconOther;
        public Text Label;
        public LerpToggleBase LerpText;

        /// <summary>
        /// Parent of the tooltip panels made by buildTooltip.
        /// </summary>
        public Transform TooltipContainer;
        public VisualHistoryTile TilePrefab;
        public VisualHistoryTile TileTurnPrefab;
        /// <summary>
        /// Prototype for each tooltip panel; when its fade-out finishes, the panel is destroyed.
        /// </summary>
        public LerpToggleBase TooltipPanelLerpPrefab;
        public VisualHistoryCard CardPrefab;
        public VisualHistoryCard PathCardPrefab;
        public VisualHistoryArrow ArrowPrefab;
        public VisualHistoryPortrait PortraitPrefab;
        /// <summary>
        /// Arrow sprites for tooltips: Arrow1 links an actor to spell, attack or ability targets,
        /// and Arrow2 is used for swaps.
        /// </summary>
        public Sprite Arrow1;
        public Sprite Arrow2;
        /// <summary>
        /// Icons placed on tooltip arrows and on card views to mark the results found by
        /// getActionResults.
        /// </summary>
        public Sprite BurnIcon;
        public Sprite AttackIcon;
        public Sprite MoveIcon;
        public Sprite ActivateIcon;
        public Sprite EnergyActivateIcon;
        public Sprite CastIcon;
        public Sprite DeathIcon;
        public Sprite BounceIcon;
        public Sprite TransformIcon;
        public Sprite BanishIcon;
        public Sprite ReanimateIcon;

        /// <summary>
        /// Counts screen-size changes Update has already seen. The first frame of a change only
        /// sets it to 1, so recalculation waits until a later frame.
        /// </summary>
        private int rectTransformDimensionsChanged = 0;
        /// <summary>
        /// Tiles in the order they were added, which is also their left-to-right order on the
        /// strip; curWidth and refreshTiles walk it.
        /// </summary>
        private List<VisualHistoryTile> tiles = new List<VisualHistoryTile>();
        /// <summary>
        /// Screen size at the last successful recalculateDimensions; Vector2.zero forces a new
        /// recalculation.
        /// </summary>
        private Vector2 oldScreen = Vector2.zero;
        /// <summary>
        /// Tile under the pointer or clicked. While it is set, new tiles do not snap the strip to
        /// its end and scrollToEnd does not push.
        /// </summary>
        private VisualHistoryTile mouseOverTile = null;
        /// <summary>
        /// Handle for a pending scrollToEnd. A new hover stops it, and hideCardTooltip only starts
        /// one while this is null.
        /// </summary>
        private Coroutine scrollToEndCoroutine = null;
        /// <summary>
        /// Handle that SafeStartSingleCoroutine and SafeStopCoroutine use so only one tooltip build
        /// is pending at a time.
        /// </summary>
        private Coroutine showTooltipCoroutine = null;
        /// <summary>
        /// Panel being shown. renderCard compares against it to drop renders into panels that were
        /// replaced or hidden.
        /// </summary>
        private LerpToggleBase currentTooltipPanel = null;
        /// <summary>
        /// Set when a tile is added so the next Update reruns refreshTiles.
        /// </summary>
        private bool refreshRequired = false;
        /// <summary>
        /// Set while hideOthers calls CardTooltipController.HideAll; HideTooltip returns at once
        /// while it is set.
        /// </summary>
        private bool recursionGuard = false;
        /// <summary>
        /// Set by a click so that pointer exit leaves the tooltip up; any panel hide or Clear
        /// resets it.
        /// </summary>
        private bool zoomLocked = false;
        /// <summary>
        /// True from drag begin to drag end; hovering during a drag opens no tooltip.
        /// </summary>
        private bool dragging = false;

        // ---------------------------------------------------------------------
        private void Start()
        {
            // Without the tile prototype or scroll content, the strip is never wired to scroll or
            // drag events.
            if (!XDebug.Verify(TilePrefab != null)) { return; }
            if (!XDebug.Verify(ScrollRect != null && ScrollRect.content != null)) { return; }

            // Scrolling reruns refreshTiles so tiles that come into the viewport are switched back
            // on.
            ScrollRect.onValueChanged.AddListener(onScroll);
            // Starting a drag hides any tooltip and blocks hover until the drag ends.
            ScrollRect.OnBeginDragHandler = onBeginDrag;
            ScrollRect.OnEndDragHandler = onEndDrag;
            InputNormalizer.Normalize(ScrollRect, 1.0f);

            var safe = GetComponentInParent<SafeAreaFitter>();
            SafeArea = safe != null ? safe.SafeRect : null;
        }
        // ---------------------------------------------------------------------
        private void Clear()
        {
            // Resets tracking state after a failed Populate: the tile list, the hover, the zoom
            // lock, and the stored screen size, so Update recalculates dimensions.
            tiles.Clear();
            oldScreen = Vector2.zero;
            mouseOverTile = null;

            // Stops every coroutine on this component, including pending scroll, tooltip build,
            // card render and scale coroutines.
            StopAllCoroutines();
            scrollToEndCoroutine = null;
            zoomLocked = false;
        }
        // ---------------------------------------------------------------------
        public override void OnDestroy()
        {
            // Hides any card tooltip opened on behalf of this component before the singleton is
            // torn down.
            CardTooltipController.Hide(this, true);

            base.OnDestroy();
        }
        // ---------------------------------------------------------------------
        public void Init(SGame sgame)
        {
            // Adds the opening turn tile, labelled "1", for the player whose turn it is. Its
            // colour compares that player with the local PlayerIndex from CombatSceneParameters.
            var prefab = TileTurnPrefab;
            var activePlayer = sgame.curPlayerIdx;
            var playerIdx = GlobalSingleton<CombatSceneParameters>.Instance.PlayerIndex;
            var isFriendly = sgame.GetRelation(activePlayer, playerIdx).IsRelationFriendly();
            var splayer = sgame.GetPlayer(activePlayer);
            var bar = isFriendly ? AllyTurnBar : EnemyTurnBar;
            // Passes the player object as the tile's actor, with no icon, a default action and no
            // simulation.
            initTile(prefab, sgame, splayer, activePlayer, bar, null, "1", default, false);
        }
        // ---------------------------------------------------------------------
        public void AddTile(SGame sgame, DBID accountId, GameAction action)
        {
            if (!XDebug.Verify(TilePrefab != null &&
                ScrollRect != null &&
                ScrollRect.content != null)) { return; }
            
            int pidx = sgame.GetPlayer(accountId);

            Sprite icon = null;
            ISEntity specialSrc = null;
            
            // Maps a recorded action to a tile icon. Types with no case, Invalid, and the listed
            // bookkeeping types return without adding a tile.
            switch (action.type)
            {
                default: return;
                case GameAction.Type.Invalid: return;
                case GameAction.Type.Burn:
                    // A missing icon sprite only leaves icon null; the tile is still added.
                    if (XDebug.Verify(IconBurn != null)) { icon = IconBurn; }
                    break;

                case GameAction.Type.CastArtifact:
                case GameAction.Type.CastSpell:
                case GameAction.Type.Summon:
                case GameAction.Type.EnchantLane:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.CastSpellOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn:
                    if (XDebug.Verify(IconPlay != null)) { icon = IconPlay; }
                    break;

                case GameAction.Type.Attack:
                    if (XDebug.Verify(IconAttack != null)) { icon = IconAttack; }
                    break;

                case GameAction.Type.ActivateAbility:
                case GameAction.Type.ActivateTriggeredAbility:
                    if (XDebug.Verify(IconActivate != null))
                    {
                        icon = IconActivate;
                        // When the current phase is a targeted activation, the tile's actor comes
                        // from that phase: the live entity with actorIID, or a source built from
                        // the phase when no such entity exists.
                        var actPs = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
                        if (actPs != null)
                        {
                            specialSrc = sgame.GetEntity(actPs.actorIID);
                            if (specialSrc == null)
                            {
                                specialSrc = actPs.BuildUntypedSource();
                            }
                        }
                    }
                    break;

                case GameAction.Type.Move:
                    if (XDebug.Verify(IconMove != null)) { icon = IconMove; }
                    break;

                case GameAction.Type.SwapMove:
                    if (XDebug.Verify(IconMove != null)) { icon = IconMove; }
                    break;

                case GameAction.Type.EndTurn:
                    // EndTurn makes a tile only when (int)(value0 + 1) is at least 2 and the actor
                    // is its team's primary player. A value0 of 0 gives 1 and is skipped, a value0
                    // of 1 gives 2 and is kept, and a non-primary teammate's end turn is skipped.
                    if ((int)(action.value0 + 1) < 2 || sgame.GetPrimaryPlayerIndex(pidx) != pidx)
                    {
                        return;
                    }
                    break;

                case GameAction.Type.Pillage:
                case GameAction.Type.DivinationChoice:
                case GameAction.Type.ShuffleHandCardsIntoLibrary:
                case GameAction.Type.Discard:
                case GameAction.Type.DiscardEffect:
                case GameAction.Type.Concede:
                case GameAction.Type.Retry:
                case GameAction.Type.ForceDecision:
                case GameAction.Type.NoActionOutOfTurn:
                    return;
            }

            // simulateAction is true, so tooltips later apply this action to a clone of sgame to
            // show its results; sgame must therefore be the state before the action.
            addTileInternal(sgame, specialSrc, pidx, icon, action, true);
        }
        // ---------------------------------------------------------------------
        public void AddCustomTile(SGame sgame, ISEntity sactor, int playerIdx, Sprite icon, GameAction action)
        {
            // Adds a tile for something other than a recorded action. With simulateAction false,
            // tooltips show sgame as given and do not replay the action.
            addTileInternal(sgame, sactor, playerIdx, icon, action, false);
        }
        // ---------------------------------------------------------------------
        private float curWidth
        {
            get
            {
                // Total run of the current tiles, with TileSpacing between neighbours but not
                // before the first: three tiles 40 wide with spacing 1 give 122.
                float width = 0.0f;
                bool first = true;
                foreach (var tile in tiles)
                {
                    width += tile.Width + (first ? 0 : TileSpacing);
                    first = false;
                }
                return width;
            }
        }
        // ---------------------------------------------------------------------
        private void addTileInternal(SGame sgame, ISEntity sactor, int playerIdx, Sprite icon, GameAction action, bool simulateAction)
        {
            // Turn tiles and action tiles differ in prototype, bar and text; text stays null for
            // action tiles.
            VisualHistoryTile prefab = null;
            Sprite bar = null;
            string text = null;
            if (action.type == GameAction.Type.EndTurn)
            {
                // An EndTurn tile is coloured by the front player's relation to the primary player
                // of the team opposing the actor.
                var oppTeam = sgame.GetOpposingTeamFromPlayerIndex(action.actor.PlayerIdx);
                if (!XDebug.Verify(oppTeam != null)) { return; }

                bool isFriendly = GameController.Instance.GetRelation(GameController.Instance.FrontPlayerIdx, oppTeam.PrimaryPlayerIndex).IsRelationFriendly();
                prefab = TileTurnPrefab;
                bar = isFriendly ? AllyTurnBar : EnemyTurnBar;
                // The turn label rises every two turns: turn 0 gives (1/2)+1 = 1, turn 1 gives 2,
                // turn 2 gives 2, and turn 3 gives 3.
                text = ((sgame.turn + 1) / 2 + 1).ToString();
            }
            else
            {
                // Action tiles are coloured by the front player's relation to the actor.
                bool isFriendly = GameController.Instance.GetRelation(GameController.Instance.FrontPlayerIdx, action.actor.PlayerIdx).IsRelationFriendly();
                prefab = TilePrefab;
                bar = isFriendly ? AllyBar : EnemyBar;
            }

            if (!XDebug.Verify(prefab != null)) { return; }

            initTile(prefab, sgame, sactor, playerIdx, bar, icon, text, action, simulateAction);
        }
        // ---------------------------------------------------------------------
        private void initTile(VisualHistoryTile prefab, SGame sgame, ISEntity sactor, int playerIdx, Sprite bar, Sprite icon, string text, GameAction action, bool simulateAction)
        {
            // The tile decides in Init whether it can be shown; if it refuses, it is destroyed
            // before it affects the layout.
            var tile = Instantiate(prefab, ScrollRect.content);
            if (!tile.Init(this, sgame, sactor, playerIdx, bar, icon, text, action, simulateAction))
            {
                Destroy(tile.gameObject);
                return;
            }

            // The new tile's centre goes after the current run plus one margin and one spacing.
            // With margin 8, spacing 1 and tiles 40 wide, the first centre is 8+0+1+20 = 29 and
            // the second is 8+40+1+20 = 69.
            float width = curWidth;
            tile.SetPosition(TileMargin + width + TileSpacing + tile.Width * 0.5f);
            tiles.Add(tile);
            // The content width adds both margins: 16 + 41 = 57 after the first tile and 16 + 81 =
            // 97 after the second.
            width += TileSpacing + tile.Width;

            ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TileMargin * 2f + width);

            // Snaps the strip to the newest tile unless a tile is being hovered or zoomed.
            if (mouseOverTile == null)
            {
                ScrollRect.horizontalNormalizedPosition = 1.0f;
            }

            // The new tile's visibility is settled by refreshTiles on the next Update.
            refreshRequired = true;
        }
        // ---------------------------------------------------------------------
        private void setPortrait(VisualHistoryPortrait vportrait, SPlayer splayer)
        {
            // Loads the player's setup portrait at default art quality into the portrait view; if
            // the load fails, the view is left unchanged.
            if (!XDebug.Verify(vportrait != null &&
                vportrait.Portrait != null &&
                splayer != null &&
                splayer.SetupData != null)) { return; }

            var texture = CardUtil.LoadTexture(splayer.SetupData.portrait, ArtTextureQuality.Default);
            if (XDebug.Verify(texture != null))
            {
                vportrait.Portrait.texture = texture;
            }
        }
        // ---------------------------------------------------------------------
        private BaseCard instantiateCard(CardData cardData)
        {
            // Card data flagged UsePathCard gets a PathCard view built without the data; the data
            // is applied later through Init.
            if (cardData.UsePathCard)
            {
                return PathCard.Instantiate();
            }
            return Card.Instantiate(cardData);
        }
        // ---------------------------------------------------------------------
        private void setCard(Transform panel, VisualHistoryCard vcard, VisualHistoryTile tile, ISEntity source, bool usePost)
        {
            if (!XDebug.Verify(vcard != null && vcard.Image != null)) { return; }

            BrisaTec.Ccg.SCard scard = source.SCard;
            if (!XDebug.Verify(source != null)) { return; }
            // An entity without an SCard gets a temporary SCard built from its card data guid,
            // owner and zone, with IID.Invalid, so a card face can still be drawn.
            if (scard == null)
            {
                if (!XDebug.Verify(source.CardData != null)) { return; }
                scard = new BrisaTec.Ccg.SCard(tile.SGame, IID.Invalid, source.CardData.guid, source.GetPlayerIdx(tile.SGame), source.Zone, 0, false, false);
            }

            // The image stays hidden until renderCard copies the rendered face into it.
            vcard.Image.enabled = false;

            // For simulated tiles, the clone is advanced by the tile's action to reach the state
            // after the action; custom tiles use the stored state as it is.
            var sgame = tile.SGame.Clone(true, false, -1, true);
            if (tile.SimulateAction)
            {
                GameSimulator.ApplyAction(sgame, tile.PlayerIdx, tile.Action, false);
            }

            // The same entity after the action supplies stealth reveal flags. When usePost is set,
            // it also supplies the card itself, so a played card is drawn as it ended up.
            var cur = sgame.GetEntity(source.Iid);
            var revealFlags = tile.SGame.AllPlayersRevealedFlags;
            var stealthFlags = revealFlags;
            if (cur != null && cur.HasCard && cur.SCard != null)
            {
                stealthFlags = cur.SCard.revealedStealth;
                if (usePost)
                {
                    scard = cur.SCard;
                }
            }

            var cardData = scard.CardData;
            var card = instantiateCard(cardData);
            if (!XDebug.Verify(card != null)) { return; }
            card.transform.SetParent(vcard.transform);
            card.Init(IID.Invalid, cardData, scard.GetPlayerIdx(scard.SGame), 0);

            var cr = card as Card;
            if (cr != null)
            {
                cr.SetReveal(revealFlags, stealthFlags, false, source);
                cr.BurnState = scard.BurnState;
            }

            card.CardFlags = scard.Flags;
            card.OverwriteAbilities(scard);
            card.Setup(scard);
            card.SetDisplayOnly(scard);
            card.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show);
            card.IsFaceDisabled = true;
            card.UpdateFaceActive();

            // Creature attack and health, and modifier durability, are copied from source, the
            // entity as passed in, not from the card after the action.
            if (cr != null)
            {
                switch (source.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                        var scre = source as SCreature;
                        if (XDebug.Verify(scre != null))
                        {
                            cr.Attack = scre.Attack;
                            cr.SetHealth(scre.CurHealth, scre.MaxHealth);
                        }
                        break;
                    case ActionTarget.Type.PlayerModifier:
                        var sact = source as SPlayerModifier;
                        if (XDebug.Verify(sact != null))
                        {
                            cr.SetDurability(sact.Durability);
                        }
                        break;
                }
            }

            // The card face is drawn into the view a frame later by renderCard.
            StartCoroutine(renderCard(panel, vcard, card));
        }
        // ---------------------------------------------------------------------
        private IEnumerator renderCard(Transform panel, VisualHistoryCard vcard, BaseCard card)
        {
            // Copies the rendered face of a card built by setCard into the view's image, then
            // deactivates the card.
            if (!XDebug.Verify(vcard != null && vcard.Image != null && card != null && card.FaceImposter != null)) { yield break; }

            // Waiting for the end of the frame lets the card be laid out and drawn before its face
            // imposter is read.
            yield return new WaitForEndOfFrame();

            // Drops the result if the panel was hidden or replaced meanwhile;
            // hideCurrentTooltipPanel clears currentTooltipPanel before fading.
            if (currentTooltipPanel == null || currentTooltipPanel.transform != panel || card == null || card.gameObject == null) { yield break; }

            card.IsFaceDisabled = false;
            card.EnableFaceImposter();
            if (XDebug.Verify(card.FaceImposter != null &&
                card.FaceImposter.material != null &&
                card.FaceImposter.material.mainTexture != null))
            {
                // Destroys a texture left in this view by an earlier render before the new one is
                // assigned.
                if (vcard.Image.texture != null)
                {
                    Destroy(vcard.Image.texture);
                }
                vcard.Image.enabled = true;
                vcard.Image.texture = card.FaceImposter.material.mainTexture;
                // Once its face is on the image, the card object is deactivated so only the image
                // shows.
                card.gameObject.SetActive(false);
            }
        }
        // ---------------------------------------------------------------------
        private void hideOthers()
        {
            // A repeated call during HideAll does nothing. While the guard is set, HideTooltip
            // also returns at once, so calls back into this component during HideAll leave its
            // hover state alone.
            if (recursionGuard) { return; }
            try
            {
                recursionGuard = true;
                CardTooltipController.HideAll();
            }
            finally
            {
                // The finally block clears the guard even if HideAll throws.
                recursionGuard = false;
            }
        }
        // ---------------------------------------------------------------------
        private void ShowCardTooltip(VisualHistoryTile tile, bool show, bool delay = true, bool lerp = true)
        {
            // Showing hides other tooltips and the current panel, then starts one build coroutine
            // that replaces any pending one. Hiding stops a pending build and fades the panel. A
            // show request with a null tile does nothing.
            if (show && tile != null)
            {
                hideOthers();

                hideCurrentTooltipPanel(delay);

                // With delay false the build starts without waiting, and with lerp false the panel
                // snaps open.
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref showTooltipCoroutine, showCardTooltip(tile, (delay ? TooltipDelay : 0f), lerp));
            }
            else if (!show)
            {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref showTooltipCoroutine);

                hideCurrentTooltipPanel(delay);
            }
        }
        // ---------------------------------------------------------------------
        private IEnumerator showCardTooltip(VisualHistoryTile tile, float delay, bool lerp)
        {
            if (delay > 0.0f)
            {
                yield return new WaitForSeconds(delay);
            }

            // The panel is built only after the wait, so a hover that ends during TooltipDelay
            // stops the coroutine before anything is built.
            currentTooltipPanel = buildTooltip(tile);
            if (currentTooltipPanel != null)
            {
                currentTooltipPanel.IsOn = true;
                if (!lerp)
                {
                    currentTooltipPanel.Snap();
                }
            }
        }
        // ---------------------------------------------------------------------
        private void hideCurrentTooltipPanel(bool delay)
        {
            // Unlinks the panel before fading it, so a new tooltip can be built while the old one
            // fades; the old panel is destroyed in onFadeOut when the fade completes.
            if (currentTooltipPanel == null) { return; }
            // Any hide ends the click zoom lock.
            zoomLocked = false;
            var panel = currentTooltipPanel;
            currentTooltipPanel = null;
            panel.ClearOnLerpComplete();
            panel.SetIsOnWithComplete(false, (s, a) => 
            {
                onFadeOut(panel.gameObject);
            });

            // Without delay, the panel jumps straight to its off state.
            if (!delay)
            {
                panel.Snap();
            }
        }
        // ---------------------------------------------------------------------
        private LerpToggleBase buildTooltip(VisualHistoryTile tile)
        {
            // Builds a panel of views from left to right: the actor, then an arrow, then any
            // targets with result icons or numbers. Returns null when nothing was added.
            if (!XDebug.Verify(TooltipContainer != null &&
                TooltipPanelLerpPrefab != null &&
                CardPrefab != null &&
                tile != null &&
                tile.Actor != null)) { return null; }

            // Turn tiles and tiles with no action get no tooltip.
            if (tile.Action.type == GameAction.Type.Invalid || tile.Action.type == GameAction.Type.EndTurn) { return null; }

            var panel = Instantiate(TooltipPanelLerpPrefab, TooltipContainer);
            if (!XDebug.Verify(panel != null)) { return null; }

            // Action types with no case leave the panel empty, and it is destroyed below.
            switch (tile.Action.type)
            {
                case GameAction.Type.Burn:
                    XDebug.Verify(BurnIcon != null);
                    createTooltipCard(panel.transform, tile, tile.Actor, false, BurnIcon);
                    break;

                case GameAction.Type.CastArtifact:
                case GameAction.Type.Summon:
                case GameAction.Type.EnchantLane:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn:
                    // Played cards are drawn as they are after the action (usePost true), with no
                    // arrow or result.
                    createTooltipCard(panel.transform, tile, tile.Actor, true);
                    break;

                case GameAction.Type.Move:
                    createTooltipCard(panel.transform, tile, tile.Actor, false, MoveIcon);
                    break;

                case GameAction.Type.SwapMove:
                    createTooltipCard(panel.transform, tile, tile.Actor, false);
                    // A swap shows the actor and the target joined by an Arrow2 arrow with the
                    // move icon.
                    createArrowIcon(panel.transform, Arrow2, MoveIcon);
                    createTooltipCard(panel.transform, tile, tile.Target, false);
                    break;

                case GameAction.Type.CastSpell:
                case GameAction.Type.Pillage:
                case GameAction.Type.CastSpellOutOfTurn:
                    createTooltipCard(panel.transform, tile, tile.Actor, false);

                    // A spell with no target shows only its own card.
                    var spellTarget = tile.GetSpellTarget();
                    if (spellTarget != null)
                    {
                        createArrowIcon(panel.transform, Arrow1, CastIcon);

                        Sprite icon;
                        string text;
                        getActionResults(tile, spellTarget, out icon, out text);
                        createTooltipCard(panel.transform, tile, spellTarget, false, icon, text);
                    }
                    break;

                case GameAction.Type.Attack:
                    {
                        // The attacker and each defender carry their own results from
                        // getActionResults; with no defenders, the attacker shows only the attack
                        // icon.
                        var defenders = tile.GetAttackDefenders();

                        Sprite icon;
                        string text;
                        getActionResults(tile, tile.Actor, out icon, out text);

                        if (defenders != null && defenders.Count > 0)
                        {
                            createTooltipCard(panel.transform, tile, tile.Actor, false, icon, text);

                            createArrowIcon(panel.transform, Arrow1, AttackIcon);

                            foreach (var defender in defenders)
                            {
                                getActionResults(tile, defender, out icon, out text);
                                createTooltipCard(panel.transform, tile, defender, false, icon, text);
                            }
                        }
                        else
                        {
                            createTooltipCard(panel.transform, tile, tile.Actor, false, AttackIcon);
                        }
                    }
                    break;

                case GameAction.Type.ActivateAbility:
                case GameAction.Type.ActivateTriggeredAbility:
                    {
                        bool energyActivate;
                        // Energy activations use their own arrow icon; when there is a target, the
                        // actor card shows its own result instead of that icon.
                        var target = tile.GetActivateAbilityTarget(out energyActivate);
                        var icon = energyActivate ? EnergyActivateIcon : ActivateIcon;
                        if (target != null)
                        {
                            Sprite rIcon;
                            string text;
                            getActionResults(tile, tile.Actor, out rIcon, out text);
                            createTooltipCard(panel.transform, tile, tile.Actor, false, rIcon, text);

                            createArrowIcon(panel.transform, Arrow1, icon);

                            Sprite rIcon2;
                            string text2;
                            getActionResults(tile, target, out rIcon2, out text2);
                            createTooltipCard(panel.transform, tile, target, false, rIcon2, text2);
                        }
                        else
                        {
                            createTooltipCard(panel.transform, tile, tile.Actor, false, icon);
                        }
                    }
                    break;

                case GameAction.Type.Event:
                    createTooltipCard(panel.transform, tile, tile.Actor, false);
                    break;
            }

            // A child count of 0 covers action types with no case and branches that instantiated
            // nothing.
            if (panel.transform.childCount == 0)
            {
                Destroy(panel.gameObject);
                return null;
            }

            // Scaling runs in scaleToFit once layout has given the panel its width.
            StartCoroutine(scaleToFit(panel.GetComponent<RectTransform>()));
            return panel;
        }
        // ---------------------------------------------------------------------
        private IEnumerator scaleToFit(RectTransform rect)
        {
            // Waiting for the end of the frame lets the panel's layout width be known.
            yield return new WaitForEndOfFrame();

            if (rect == null || rect.gameObject == null || !rect.gameObject.activeSelf) { yield break; }
            if (SafeArea == null) { yield break; }

            float width = rect.rect.width;
            float maxWidth = SafeArea.rect.width * TooltipMargin;
            // Shrinks the panel evenly when it is wider than TooltipMargin of the safe area. A
            // safe width of 1000 and margin 0.9 give a limit of 900, so a 1200-wide panel is
            // scaled by 0.75. A limit of 100 or less leaves the panel alone.
            if (maxWidth > 100f && width > maxWidth)
            {
                float scale = maxWidth / width;
                rect.transform.localScale = new Vector3(scale, scale, scale);
            }
        }
        // ---------------------------------------------------------------------
        private void getActionResults(VisualHistoryTile tile, ISEntity entity, out Sprite icon, out string text)
        {
            // Compares the entity before the action with the entity of the same Iid in the tile's
            // resulting game. It returns either an icon for a change of state or a signed number,
            // never both, checking bounce first, then reanimation, then by entity type.
            icon = null;
            text = null;
            if (!XDebug.Verify(tile != null && entity != null)) { return; }

            // Without both games, both outputs stay null.
            var prevGame = tile.SGame;
            var curEntity = entity;
            var postGame = tile.GetResultingGame();
            if (prevGame != null && postGame != null)
            {
                var postEntity = postGame.GetEntity(entity.Iid);
                if (hasBeenBounced(prevGame, postGame, curEntity, postEntity))
                {
                    icon = BounceIcon;
                }
                else if (hasBeenReanimated(prevGame, postGame, curEntity, postEntity))
                {
                    icon = ReanimateIcon;
                }
                else if (entity.ActionTargetType == ActionTarget.Type.Creature)
                {
                    var preCreature = curEntity as SCreature;
                    var postCreature = postEntity as SCreature;
                    if (preCreature != null)
                    {
                        // For a live creature with a card, a different card guid means it was
                        // replaced; otherwise the change in health is shown.
                        if (postCreature != null && postCreature.IsAlive && postCreature.HasCard)
                        {
                            if (postCreature.CardGuid != preCreature.CardGuid)
                            {
                                // If the new card's Iid already existed in the earlier game, it
                                // counts as reanimated; otherwise as transformed.
                                if (prevGame.GetEntity(postCreature.SCard.Iid) != null)
                                {
                                    icon = ReanimateIcon;
                                }
                                else
                                {
                                    icon = TransformIcon;
                                }
                            }
                            else
                            {
                                // Health 5 before and 2 after shows -3, health 2 before and 5
                                // after shows +3, and no change shows nothing.
                                int hd = postCreature.CurHealth - preCreature.CurHealth;
                                if (hd != 0)
                                {
                                    text = hd > 0 ? ("+" + hd) : hd.ToString();
                                }
                            }
                        }
                        else if (preCreature.HasCard)
                        {
                            // A creature that is gone or dead counts as banished if its card is
                            // not in its owner's graveyard afterwards; if it is in the graveyard,
                            // or no owner is found, it counts as dead.
                            var iid = preCreature.SCard.Iid;
                            var postPlayer = postGame.GetPlayer(preCreature.SCard.owner);
                            if (postPlayer != null && !postPlayer.Graveyard.Contains(iid))
                            {
                                icon = BanishIcon;
                            }
                            else
                            {
                                icon = DeathIcon;
                            }
                        }
                        else
                        {
                            icon = DeathIcon;
                        }
                    }
                    else
                    {
                        icon = DeathIcon;
                    }
                }
                else if (entity.ActionTargetType == ActionTarget.Type.Player)
                {
                    var prePlayer = curEntity as SPlayer;
                    var postPlayer = postEntity as SPlayer;
                    if (prePlayer != null && postPlayer != null)
                    {
                        // A player shows a health change while alive with positive health, and the
                        // death icon otherwise.
                        if (postPlayer.IsAlive && postPlayer.CurHealth > 0)
                        {
                            int hd = postPlayer.CurHealth - prePlayer.CurHealth;
                            if (hd != 0)
                            {
                                text = hd > 0 ? ("+" + hd) : hd.ToString();
                            }
                        }
                        else
                        {
                            icon = DeathIcon;
                        }
                    }
                }
                else if (entity.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                {
                    // A lane enchantment counts as dead when the resulting entity is not a lane
                    // enchantment; otherwise nothing is shown.
                    var postLaneEnchant = postEntity as SLaneEnchantment;
                    if (postLaneEnchant == null)
                    {
                        icon = DeathIcon;
                    }
                }
                else if (entity.ActionTargetType == ActionTarget.Type.PlayerModifier)
                {
                    var preSpMod = curEntity as SPlayerModifier;
                    var postSpMod = postEntity as SPlayerModifier;
                    // A player modifier shows a durability change the way creatures show health, a
                    // transform icon when its card changed, and death when it is missing, not
                    // alive or has no card.
                    if (preSpMod != null && postSpMod != null && postSpMod.IsAlive && postSpMod.HasCard)
                    {
                        if (postSpMod.CardGuid != preSpMod.CardGuid)
                        {
                            icon = TransformIcon;
                        }
                        else
                        {
                            int hd = postSpMod.Durability - preSpMod.Durability;
                            if (hd != 0)
                            {
                                text = hd > 0 ? ("+" + hd) : hd.ToString();
                            }
                        }
                    }
                    else
                    {
                        icon = DeathIcon;
                    }
                }
            }
        }
        // ---------------------------------------------------------------------
        private bool hasBeenBounced(SGame prevGame, SGame postGame, ISEntity prevEntity, ISEntity postEntity)
        {
            // Counts as bounced when the entity is gone afterwards and its card iid is found in
            // its owner's hand or library in the resulting game.
            if (postEntity == null && prevEntity.HasCard)
            {
                var postPlayer = postGame.GetPlayer(prevEntity.SCard.owner);
                if (postPlayer != null)
                {
                    var iid = prevEntity.SCard.iid;
                    if (postPlayer.hand.FindIndex(ii => { return ii.iid == iid; }) >= 0)
                    {
                        return true;
                    }
                    if (postPlayer.library.FindIndex(ii => { return ii.iid == iid; }) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        // ---------------------------------------------------------------------
        private bool hasBeenReanimated(SGame prevGame, SGame postGame, ISEntity prevEntity, ISEntity postEntity)
        {
            // Counts as reanimated when a creature is gone afterwards but its lane on its player's
            // team now holds a creature with another Iid. Non-creatures and empty lanes return
            // false.
            if (postEntity == null && prevEntity.HasCard)
            {
                var preCreature = prevEntity as SCreature;
                if (preCreature == null) { return false; }

                // The player index is read from the earlier game and then looked up in the
                // resulting one.
                var postPlayer = postGame.GetPlayer(prevEntity.GetPlayerIdx(prevGame));
                if (!XDebug.Verify(postPlayer != null)) { return false; }
                var team = postPlayer.Team;
                if (!XDebug.Verify(team != null)) { return false; }
                var postLaneCreature = team.GetCreatureFromLane(preCreature.Lane);
                if (postLaneCreature == null) { return false; }
                if (postLaneCreature.Iid != preCreature.Iid)
                {
                    return true;
                }
            }
            return false;
        }
        // ---------------------------------------------------------------------
        private bool createTooltipCard(Transform panel, VisualHistoryTile tile, ISEntity entity, bool usePost, Sprite icon = null, string text = null)
        {
            // Picks a view by entity type: a portrait for players, a path card view for Brand,
            // Power and Path, and a card view for everything else. A missing prototype makes
            // XDebug.Verify fail, so the check falls through to the next branch.
            if (!XDebug.Verify(panel != null && entity != null)) { return false; }

            if (entity.ActionTargetType == ActionTarget.Type.Player &&
                XDebug.Verify(PortraitPrefab != null))
            {
                var player = entity as SPlayer;
                if (!XDebug.Verify(player != null)) { return false; }
                var card = Instantiate(PortraitPrefab, panel.transform);
                if (!XDebug.Verify(card != null)) { return false; }

                setPortrait(card, player);
                card.SetIconOrText(icon, text);
            }
            else if (entity.ActionTargetType == ActionTarget.Type.Brand &&
                XDebug.Verify(PathCardPrefab != null))
            {
                var card = Instantiate(PathCardPrefab, panel.transform);
                if (!XDebug.Verify(card != null)) { return false; }

                setCard(panel, card, tile, entity, usePost);
                card.Image.raycastTarget = true;
                card.SetIconOrText(icon, text);
                return true;
            }
            else if ((entity.ActionTargetType == ActionTarget.Type.Power || 
                entity.ActionTargetType == ActionTarget.Type.Path) &&
                XDebug.Verify(PathCardPrefab != null))
            {
                var card = Instantiate(PathCardPrefab, panel.transform);
                if (!XDebug.Verify(card != null)) { return false; }

                setCard(panel, card, tile, entity, usePost);
                card.Image.raycastTarget = true;
                card.SetIconOrText(icon, text);
                return true;
            }
            else if (XDebug.Verify(CardPrefab != null))
            {
                var card = Instantiate(CardPrefab, panel.transform);
                if (!XDebug.Verify(card != null)) { return false; }

                setCard(panel, card, tile, entity, usePost);
                card.Image.raycastTarget = true;
                card.SetIconOrText(icon, text);
                return true;
            }

            return false;
        }
        // ---------------------------------------------------------------------
        public bool createArrowIcon(Transform panel, Sprite style, Sprite icon)
        {
            // Adds an arrow view to the panel between card views, with style on its Image and icon
            // on its Icon; all four inputs are required.
            if (!XDebug.Verify(panel != null && ArrowPrefab != null && style != null && icon != null)) { return false; }

            var arrow = Instantiate(ArrowPrefab, panel.transform);
            if (!XDebug.Verify(arrow != null)) { return false; }
            if (XDebug.Verify(arrow.Image != null))
            {
                arrow.Image.sprite = style;
            }
            if (XDebug.Verify(arrow.Icon != null))
            {
                arrow.Icon.sprite = icon;
            }
            return true;
        }
        // ---------------------------------------------------------------------
        private void onFadeOut(GameObject go)
        {
            // Destroys a faded tooltip panel; it is called from the completion callback set in
            // hideCurrentTooltipPanel.
            if (XDebug.Verify(go != null)) { Destroy(go); }
        }
        // ---------------------------------------------------------------------
        private void showCardTooltip(VisualHistoryTile tile, bool delay)
        {
            // A call for the tile already hovered does nothing, so clicking the hovered tile keeps
            // any pending delayed tooltip.
            if (mouseOverTile == tile)
            {
                return;
            }

            if (XDebug.Verify(tile != null))
            {
                // The hovered tile shows its caption and stops any pending auto-scroll.
                mouseOverTile = tile;

                if (XDebug.Verify(Label != null))
                {
                    Label.text = tile.Caption;
                }

                if (XDebug.Verify(LerpText != null))
                {
                    LerpText.IsOn = true;
                }
            }

            MonoBehaviourUtil.SafeStopCoroutine(this, ref scrollToEndCoroutine);

            ShowCardTooltip(tile, true, delay);
        }
        // ---------------------------------------------------------------------
        public void OnPointerEnter(VisualHistoryTile tile)
        {
            // Hover is ignored while the strip is being dragged.
            if (dragging)
            {
                return;
            }

            showCardTooltip(tile, true);
        }
        // ---------------------------------------------------------------------
        public void HideTooltip()
        {
            // Hides the hovered tile's tooltip; ignored while hideOthers is running.
            if (!recursionGuard)
            {
                hideCardTooltip(mouseOverTile);
            }
        }
        // ---------------------------------------------------------------------
        private void hideCardTooltip(VisualHistoryTile tile)
        {
            // Only the hovered tile clears hover state, hides the caption and schedules
            // scrollToEnd; the tooltip panel is hidden in every case.
            if (mouseOverTile == tile)
            {
                mouseOverTile = null;

                if (XDebug.Verify(LerpText != null))
                {
                    LerpText.IsOn = false;
                }

                // Auto-scroll starts only when no earlier handle is kept.
                if (scrollToEndCoroutine == null)
                {
                    scrollToEndCoroutine = StartCoroutine(scrollToEnd());
                }
            }

            ShowCardTooltip(null, false);
        }
        // ---------------------------------------------------------------------
        public void OnPointerExit(VisualHistoryTile tile)
        {
            // A tile zoomed by a click keeps its tooltip after the pointer leaves.
            if (!zoomLocked)
            {
                hideCardTooltip(tile);
            }
        }
        // ---------------------------------------------------------------------
        public void OnPointerClick(VisualHistoryTile tile)
        {
            // Locks the tooltip open and shows it without delay, then sets the zoom modal state
            // with a callback that hides this tile's tooltip.
            zoomLocked = true;

            showCardTooltip(tile, false);

            ModalStates.Instance.Set(ModalState.VisualHistoryZoom, this, 
                () => 
                {
                    hideCardTooltip(tile);
                });
        }
        // ---------------------------------------------------------------------
        protected void onBeginDrag(PointerEventData eventData)
        {
            // A drag also closes any open tooltip.
            dragging = true;
            HideTooltip();
        }
        // ---------------------------------------------------------------------
        protected void onEndDrag(PointerEventData eventData)
        {
            dragging = false;
        }
        // ---------------------------------------------------------------------
        private bool recalculateDimensions()
        {
            // Sizes the strip so it reaches from its left edge to the screen's centre in
            // four-player games, or to SpacingLeft left of the back player's mana bar otherwise.
            // It returns false, and Update retries, when any needed object or size is not ready.
            if (!GameController.IsInstantiated) 
            { 
                return false; 
            }

            if (Canvas == null) 
            { 
                return false; 
            }

            if (GameController.Instance.SGame == null)
            {
                return false;
            }

            var canvasTransform = Canvas.GetComponent<RectTransform>();
            if (!XDebug.Verify(canvasTransform != null) ||
                canvasTransform.rect.width <= 0 ||
                Canvas.scaleFactor <= 0)
            {
                return false;
            }

            if (!XDebug.Verify(SafeArea != null) ||
                SafeArea.rect.width <= 0)
            {
                return false;
            }

            var rect = GetComponent<RectTransform>();
            if (!XDebug.Verify(rect != null)) { return false; }

            var camera = Camera.main;
            if (camera == null)
            {
                return false;
            }

            var left1 = rect.TransformPoint(new Vector3(rect.rect.xMin, 0f, 0f));
            var left1S = RectTransformUtility.WorldToScreenPoint(camera, left1);

            float width = 0;
            if (GameController.Instance.IsFourPlayer)
            {
                // Screen.width / 2 is integer division, so a width of 1281 gives 640.
                var screen = new Vector2(Screen.width / 2, Screen.height);
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, camera, out local);
                width = local.x - rect.rect.xMin;
            }
            else
            {
                var sinkZone = GameController.Instance.BackPlayer;
                if (sinkZone == null)
                {
                    return false;
                }

                var bar = sinkZone.manaBarZone != null ? sinkZone.manaBarZone.GetComponent<RectTransform>() : null;
                if (!XDebug.Verify(bar != null)) { return false; }
                if (bar.GetComponentInParent<Canvas>() == null) { return false; }
                var left2 = bar.TransformPoint(new Vector3(bar.rect.xMin, 0f, 0f));
                var left2S = RectTransformUtility.WorldToScreenPoint(camera, left2);
                // SpacingLeft is measured against a 1600-pixel-wide reference: 120 on a 1920-pixel
                // screen gives 144.
                left2S.x = (left2S.x - (SpacingLeft * Screen.width / 1600));
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, left2S, camera, out local);
                width = local.x - rect.rect.xMin;
            }

            // The strip is never narrower than 120 units.
            width = XMath.Max(width, 120.0f);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

            return true;
        }
        // ---------------------------------------------------------------------
        private IEnumerator scrollToEnd()
        {
            yield return new WaitForSeconds(ScrollToEndDelay);

            // Skips the push if a tile became hovered during the wait.
            if (mouseOverTile == null)
            {
                // Clamping keeps a little room on the right so the velocity below is never zero: a
                // position of 1.0 becomes 0.999.
                ScrollRect.horizontalNormalizedPosition = XMath.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
                float width = ScrollRect.content.rect.width;
                // This is (1 - position) times the content width. Width 1000 at position 0.8 gives
                // 200, and with AutoScrollVelocity 300 the velocity is -60000 along x, larger the
                // farther the view is from the right end.
                float visibleWidth = (1f - ScrollRect.horizontalNormalizedPosition) * width;
                ScrollRect.velocity = Vector2.right * -AutoScrollVelocity * visibleWidth;
            }
        }
        // ---------------------------------------------------------------------
        private void Update()
        {
            // A size change is handled over two or more frames: the first frame only sets the
            // counter, later frames call recalculateDimensions until it succeeds, and only then is
            // the new size stored.
            if (Screen.width != oldScreen.x || Screen.height != oldScreen.y)
            {
                if (rectTransformDimensionsChanged == 0)
                {
                    ++rectTransformDimensionsChanged;
                }
                else if (recalculateDimensions())
                {
                    oldScreen = new Vector2(Screen.width, Screen.height);
                    rectTransformDimensionsChanged = 0;
                }
            }

            if (refreshRequired)
            {
                refreshTiles();
            }

            // Shows or hides the strip whenever the tutorial permission changes.
            var allow = TutorialController.AllowVisualHistory();
            if (XDebug.Verify(LerpToggleCanvasGroup != null) && LerpToggleCanvasGroup.IsOn != allow)
            {
                LerpToggleCanvasGroup.IsOn = allow;
            }
        }
        // ---------------------------------------------------------------------
        private void onScroll(Vector2 scrollDelta)
        {
            // Any scroll movement reruns the visibility pass.
            refreshTiles();
        }
        // ---------------------------------------------------------------------
        private void refreshTiles()
        {
            // Clears the refresh flag, then activates tiles that overlap the viewport and
            // deactivates the rest.
            refreshRequired = false;
            foreach (var tile in tiles)
            {
                if (isInView(tile))
                {
                    tile.gameObject.SetActive(true);
                }
                else
                {
                    tile.gameObject.SetActive(false);
                }
            }
        }
        // ---------------------------------------------------------------------
        private Rect getCurrentView()
        {
            // Gives the view position in content units: content 1000 wide, a viewport 300 wide and
            // a normalized position of 0.5 give x = 350, so the view spans 350 to 650.
            var contentRect = ScrollRect.content.GetComponent<RectTransform>().rect;
            var viewRect = ScrollRect.viewport.GetComponent<RectTransform>().rect;
            float x = (contentRect.width - viewRect.width) * ScrollRect.horizontalNormalizedPosition;
            float y = (contentRect.height - viewRect.height) * ScrollRect.verticalNormalizedPosition;
            return new Rect(x, y, viewRect.width, viewRect.height);
        }
        // ---------------------------------------------------------------------
        private bool isInView(VisualHistoryTile tile)
        {
            // The tile spans its anchored x plus or minus half its width; edges that just touch
            // the view count as inside.
            float tileXMin = tile.GetComponent<RectTransform>().anchoredPosition.x - tile.Width * 0.5f;
            float tileXMax = tile.GetComponent<RectTransform>().anchoredPosition.x + tile.Width * 0.5f;
            var currentView = getCurrentView();
            return (tileXMax >= currentView.xMin && tileXMin <= currentView.xMax);
        }
        // ---------------------------------------------------------------------
        public void Populate(GameSetup gameSetup, GameHistory history)
        {
            // Replays a stored history from its setup and checks each step before adding its tile;
            // any mismatch stops the replay and calls Clear.
            if (gameSetup == null) { return; }
            if (history == null) { return; }

            SGame sgame = new SGame(gameSetup, true);
            sgame.IsPopulateOnReload = true;
            GameSimulator.SetupGame(sgame, GameController.Instance.GetLocalController(gameSetup), false);
            GameSimulator.BeginGame(sgame);
            // Init adds the opening turn tile from the newly started game.
            Init(sgame);

            // Running checksum of the replayed state, compared with each node's recorded value
            // before and after its action.
            uint verifyChecksum = sgame.Checksum(0);
            for (int ii = 0; ii < history.GameActionCount; ++ii)
            {
                uint client = verifyChecksum;
                var node = history.GameAction(ii);
                if (!XDebug.Verify(client == node.PreChecksum))
                {
                    XDebug.LogWarning(String.Format("Visual history populate failed at node: {0}", ii));
                    Clear();
                    return;
                }

                var pidx = sgame.GetPlayer(node.AccountId);
                if (!XDebug.Verify(pidx >= 0))
                {
                    string text = string.Format( "VisualHistory.Populate index:{0}  action:{1}  invalid player:{2}", ii, node.Action, node.AccountId);
                    XDebug.LogWarning(text);
                    Clear();
                    return;
                }

                SGame tempIn;
                uint failCode;
                // Validation must pass before the action is applied.
                string err = GameSimulator.ValidateAction(sgame, pidx, node.Action, out tempIn, out failCode);
                if (!XDebug.Verify(err == null))
                {
                    err = String.Format("VisualHistory.Populate action {0} validate failed: {1}", node.Action, err);
                    XDebug.LogWarning(err);
                    Clear();
                    return;
                }

                // The action is applied to sgame1 from CloneForValidation, and sgame is kept for
                // AddTile, which needs the state before the action.
                var sgame1 = sgame.CloneForValidation();
                err = GameSimulator.ApplyAction(sgame1, pidx, node.Action, false);
                if (!XDebug.Verify(err == null))
                {
                    err = String.Format("VisualHistory.Populate action {0} apply failed: {1}", node.Action, err);
                    XDebug.LogWarning(err);
                    Clear();
                    return;
                }
                verifyChecksum = sgame1.Checksum(0);
                if (!XDebug.Verify(verifyChecksum == node.PostChecksum))
                {
                    err = String.Format("VisualHistory.Populate postchecksum failed for action:{0}  index:{1}.", node.Action, ii);
                    XDebug.LogWarning(err);
                    // On a checksum mismatch, both states are logged, labelled with the previous
                    // and current index.
                    sgame.DebugLog(string.Format("Client game state for index {0}", ii - 1));
                    sgame1.DebugLog(string.Format("Client game state for index {0}", ii));

                    Clear();
                    return;
                }
                // The tile gets the state before the action, then the replay moves on to the new
                // state.
                AddTile(sgame, node.AccountId, node.Action);
                sgame = sgame1;
            }
        }
    }

}
