using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A card of the combat board: in a hand, library, graveyard, the card wheel, or under a
    /// creature/enchantment in play. Holds the card's presentation state (reveal, burn, stats
    /// shown, drag/drop) and moves between containers; animations end at their target poses.
    /// </summary>
    public class Card : BaseCard, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public SpriteRenderer factionStripe;
        public SpriteRenderer burnRing;
        public SpriteRenderer manaCostSprite;
        public SpriteRenderer manaGemBackground;
        public TextMeshPro attackText;
        public TextMeshPro healthText;
        public TextMeshPro manaText;
        public TextMeshPro durabilityText;
        public GameObject burnHighlight;
        public GameObject castHighlight;
        public GameObject revealedIcon;

        uint revealed;
        uint revealedStealth;
        BurnState burnState = BurnState.Available;
        int curHealth;
        int maxHealth;
        int curDurability;
        int maxDurability;
        bool threatenBurn;
        bool threatenCast;
        bool castable;

        static Card draggingCard;

        /// <summary>
        /// Distance in front of the camera of the plane in which selected cards are shown.
        /// </summary>
        public static float SelectionCameraPlaneOffset = 10.0f;

        #region BaseCard
        public override bool IsOwned { get { return true; } }

        public override bool IsSelectable(SelectionController controller)
        {
            if (controller == null || ModalStates.Instance.IsSelectionDisabled()) {
                return false;
            }
            if (SceneSingleton<TargetingController>.IsInstantiated && SceneSingleton<TargetingController>.Instance.IsTargeting) {
                return SceneSingleton<TargetingController>.Instance.IsValidTarget(this);
            }
            return true;
        }

        public override Vector3 CardSize { get { return GameDatabase.UiData.CardSize; } }

        public override float ArtInverseAspectRatio
        {
            get { return IsFullArt ? GameDatabase.UiData.CardFullArtInverseAspectRatio : GameDatabase.UiData.CardArtInverseAspectRatio; }
        }

        public override IBuildCardTextData GetBuildCardTextData()
        {
            return new BuildCardTextDataBaseCard(this);
        }

        protected override void updateType()
        {
            var carddata = CardDataOrStealthCardData;
            if (typeText == null || carddata == null) {
                return;
            }
            var sb = new StringBuilder();
            if (carddata.tags != null) {
                var tags = new List<string>(carddata.tags);
                WorldDatabase.ReorderDisplayTags(tags);
                foreach (var tag in tags) {
                    if (string.IsNullOrEmpty(tag)) {
                        continue;
                    }
                    var s = Localization.Get(tag);
                    if (string.IsNullOrEmpty(s)) {
                        continue;
                    }
                    if (sb.Length > 0) {
                        sb.Append(Localization.Get("TypeSeparator"));
                    }
                    sb.Append(s);
                }
            }
            typeText.text = sb.ToString();
        }

        public override bool HasStealthAndIdentityHidden
        {
            get { return HasStealth && !Player.IsRevealedToLocalPlayer(revealedStealth); }
        }

        public override void Setup(ISEntity entity = null)
        {
            base.Setup(entity);
            var carddata = CardDataOrStealthCardData;
            if (carddata == null) {
                return;
            }
            CardUtil.SetupBurnColor(carddata, factionStripe, burnRing, Blank, nameText, manaText,
                carddata.IsBurnable, burnState, IsFullArt, IsPhantom, HasStealthAndIdentityHidden);
            SetAttackText(carddata.VariableAttack ? "*" : carddata.attack.ToString());
            SetHealthText(carddata.VariableHealth ? "*" : carddata.health.ToString());
            SetManaCostText(carddata.VariableCost ? "*" : carddata.ClearCost.ToString());
        }

        public override void Clear()
        {
            base.Clear();
            revealed = 0;
            revealedStealth = 0;
            burnState = BurnState.Available;
            attack = 0;
            curHealth = maxHealth = 0;
            curDurability = maxDurability = 0;
            threatenBurn = threatenCast = castable = false;
            DropAction = null;
        }

        protected override void goZoom(bool hintZoom, bool allowTooltips)
        {
            base.goZoom(hintZoom, allowTooltips);
            TutorialController.OnZoom(this);
        }

        public override void Unzoom(int layer, bool hideCardDuringUnzoom, Action endFn)
        {
            base.Unzoom(layer, hideCardDuringUnzoom, endFn);
            TutorialController.OnUnzoom(this);
        }
        #endregion

        #region Creation
        public static Card Instantiate()
        {
            var prefab = GlobalSingleton<GameDatabase>.IsInstantiated ? GlobalSingleton<GameDatabase>.Instance.prefabs.card : null;
            if (!XDebug.Verify(prefab != null, "GameDatabase has no card prefab")) {
                return null;
            }
            return UnityEngine.Object.Instantiate(prefab);
        }

        /// <summary>A card object to show cardData; each caller's Init then gives it its data, owner and reveal.</summary>
        public static Card Instantiate(CardData cardData)
        {
            return Instantiate();
        }

        /// <summary>
        /// A card object not yet tied to any game entity (tooltip pools): no data, not registered.
        /// </summary>
        public void Init(IID iid, int ownerIndex)
        {
            Init(iid, null, ownerIndex, CardFlags.None, false);
        }

        /// <summary>
        /// A card of the game: identity, burn state and who it is revealed to, then its face built.
        /// </summary>
        public void Init(IID iid, CardData cardData, BurnState burnState, int ownerIndex, CardFlags flags,
            uint revealed, uint revealedStealth, bool showRevealIcon, bool addToGame)
        {
            Init(iid, cardData, ownerIndex, flags, addToGame);
            this.burnState = burnState;
            this.revealed = revealed;
            this.revealedStealth = revealedStealth;
            isHidden = !Player.IsRevealedToLocalPlayer(revealed);
            Setup();
            UpdateFaceActive();
            if (revealedIcon != null) {
                revealedIcon.SetActive(showRevealIcon && GameController.IsGameValid && ownerIndex >= 0
                    && SPlayer.IsRevealedToOpposingTeam(SceneSingleton<GameController>.Instance.SGame, revealed, ownerIndex));
            }
        }
        #endregion

        #region State
        public bool Animating { get { return State == CardState.Animating; } }
        public bool Dragging { get { return State == CardState.Dragging; } }
        public bool CardWheel { get { return State == CardState.CardWheel; } }
        public bool IdleInGraveyard { get { return State == CardState.IdleInGraveyard; } }
        public bool PendingCast { get { return State == CardState.PendingCast; } }

        public bool IsInHand
        {
            get
            {
                var owner = Owner;
                return owner != null && owner.Hand != null && LogicalContainer != null && ReferenceEquals(LogicalContainer, owner.Hand);
            }
        }

        public bool IsInCardWheel()
        {
            return VisualContainer is CardWheel || State == CardState.CardWheel;
        }

        public bool IsEphemeral
        {
            get
            {
                if (!GameController.IsGameValid) {
                    return false;
                }
                var scard = SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid);
                return scard != null && scard.IsEphemeral;
            }
        }

        public BurnState BurnState
        {
            get { return burnState; }
            set
            {
                if (burnState != value) {
                    burnState = value;
                    refreshBurnColor();
                }
            }
        }

        int attack;
        public int Attack
        {
            get { return attack; }
            set { attack = value; SetAttackText(value.ToString()); }
        }
        /// <summary>
        /// Whether the card shows its burn gem: a burnable card not yet burned (and not hidden).
        /// </summary>
        public bool HasBurnGem
        {
            get
            {
                var carddata = CardDataOrStealthCardData;
                return carddata != null && carddata.IsBurnable && burnState == BurnState.Available && !HasStealthAndIdentityHidden;
            }
        }

        public int CurHealth { get { return curHealth; } }
        public int MaxHealth { get { return maxHealth; } }
        public int CurDurability { get { return curDurability; } }
        public int MaxDurability { get { return maxDurability; } }
        public bool IsBurnThreatened { get { return threatenBurn; } }
        public bool IsCastThreatened { get { return threatenCast; } }
        public bool IsCastable { get { return castable; } }

        public Action<Card> DropAction { get; private set; }

        public void SetDropAction(Action<Card> action)
        {
            DropAction = action;
        }

        /// <summary>
        /// The card the local player is dragging out of his hand, if any.
        /// </summary>
        public static Card GetDraggingCard()
        {
            if (draggingCard != null && draggingCard.Dragging) {
                return draggingCard;
            }
            draggingCard = null;
            return null;
        }

        public void BeginDrag()
        {
            draggingCard = this;
            HideTooltipCollection();
            SetState(CardState.Dragging);
        }

        /// <summary>
        /// Ends a drag: the drop action (set by the zone under the pointer) handles the card,
        /// otherwise it returns to the hand.
        /// </summary>
        public void EndDrag()
        {
            if (draggingCard == this) {
                draggingCard = null;
            }
            var action = DropAction;
            if (action != null) {
                action(this);
            } else if (Dragging) {
                SnapBackToHand();
            }
        }

        /// <summary>
        /// Distance in front of the camera of the plane selected and dragged cards move in.
        /// </summary>
        public static float GetSelectionCameraPlaneOffset()
        {
            return SelectionCameraPlaneOffset;
        }
        #endregion

        #region Pointer
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (IsInHand) {
                SelectionController.PointerEntered(this);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // A dragged card stays selected when the pointer leaves it (the tutorial's helpers read it so), as does a zoomed one (its
            // collider is off, and unselecting it puts it away).
            if (!Dragging && !IsZoomed) {
                SelectionController.PointerExited(this);
            }
        }

        /// <summary>
        /// A right click zooms a hand card, as it does a creature, and puts the zoomed card back; the card wheel takes
        /// its cards' other clicks (it picks the card itself).
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right) {
                (VisualContainer as CardWheel)?.OnPointerClick(eventData);
            } else if (CanBeUnzoomed()) {
                Unzoom();
            } else if (IsInHand && CanBeZoomed()) {
                Zoom();
            }
        }

        /// <summary>
        /// The person at this device drags a card out of his hand: the mana bar's drop zone may take
        /// it, a spell needing a target starts drag targeting, an artifact asks for its slot.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            var owner = Owner;
            var targeting = SceneSingleton<TargetingController>.Instance;
            var game = SceneSingleton<GameController>.Instance;
            // While the board shows the other team's turn, only the play card out of turn window takes a card.
            if (owner == null || !owner.IsUiEnabled || !IsInHand || PendingCast || targeting.IsTargeting
                || ModalStates.Instance.IsSelectionDisabled()
                || (game.CurrentInViewPlayer.TeamIndex != owner.TeamIndex && game.SGame.GamePhase != GamePhaseT.PlayCardOutOfTurn)) {
                eventData.pointerDrag = null;
                return;
            }
            owner.SelectionController.TrySelect(this);
            BeginDrag();
            owner.Hand.BeginDragCard(this);
            Player targetPlayer;
            if (CardData.type == CardType.Artifact) {
                targeting.GetArtifactCastTarget(owner, this, CardData, true, slot => castOn(slot));
            } else if (CardData.type != CardType.Creature && CardData.type != CardType.LaneEnchantment
                && GetTargetingStyle(castTrigger, out targetPlayer) == CardTargetingStyle.TargetingController) {
                targeting.StartDragTargeting(owner.Index, this, TargetingStyle.SpellAbility, false,
                    target => buildCast(target.BuildActionTarget()) != null,
                    args => {
                        if (args.target != null) {
                            castOn(args.target);
                        } else if (DropAction == null && Dragging) {
                            SnapBackToHand();
                        }
                    });
            }
            owner.ManaBar?.UpdateDragDrop(true, out _);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Dragging) {
                Owner.ManaBar?.UpdateDragDrop(true, out _);
            }
        }

        /// <summary>
        /// The card released: the drop zone's action, the target of its drag targeting, or the
        /// board under the pointer takes it; otherwise it goes back to its place in the hand.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            var owner = Owner;
            if (!Dragging || owner == null) {
                return;
            }
            owner.Hand.CancelDragCard();
            // Left behind by the pointer, the card is no longer selected.
            if (eventData.pointerEnter == null || !eventData.pointerEnter.transform.IsChildOf(transform)) {
                owner.SelectionController.Unselect(this);
            }
            // Its drag targeting ends on the target released over, unless the mana bar takes the card.
            var targeting = SceneSingleton<TargetingController>.Instance;
            if (targeting.IsDragTargeting && ReferenceEquals(targeting.Source, this)) {
                if (DropAction != null) {
                    targeting.CancelTargeting();
                } else {
                    targeting.EndDragTargeting();
                }
            }
            if (Dragging && DropAction == null) {
                SetDropAction(dropOnBoard);
            }
            var manaBar = owner.ManaBar;
            EndDrag();
            manaBar?.UpdateDragDrop(false, out _);
        }

        Trigger castTrigger
        {
            get {
                Trigger trigger;
                return CardData.TryGetCastSpellOrItemTrigger(out trigger) ? trigger : Trigger.CastSpell;
            }
        }

        /// <summary>
        /// Released over the board, not the mana bar: a creature is summoned on the lane under the
        /// pointer (a creature there stands for its lane), a lane enchantment enchants it, a spell
        /// needing no target is cast.
        /// </summary>
        void dropOnBoard(Card card)
        {
            SetDropAction(null);
            var over = SelectionController.FrontPlayer != null ? SelectionController.FrontPlayer.SelectedObject : null;
            var lane = over as Lane ?? (over as Creature)?.lane;
            Player targetPlayer;
            if (CardData.type == CardType.Creature || CardData.type == CardType.LaneEnchantment) {
                // The rules take the lane's index on the caster's side: a lane of the other side is no place.
                castOn(lane != null && lane.TeamIndex == Owner.TeamIndex ? lane : null);
            } else if (over != null && !(over is Card) && CardData.type != CardType.Artifact
                && GetTargetingStyle(castTrigger, out targetPlayer) == CardTargetingStyle.None) {
                perform(buildCast(targetPlayer != null ? targetPlayer.BuildActionTarget() : null));
            } else {
                SnapBackToHand();
            }
        }

        void castOn(IEntity target)
        {
            perform(target != null && TutorialController.CanTarget(target) ? buildCast(target.BuildActionTarget()) : null);
        }

        /// <summary>
        /// The action casting the card on the target (none for a spell needing none), in the play
        /// card out of turn window its out of turn form; null when the rules refuse it.
        /// </summary>
        GameAction buildCast(ActionTarget? target)
        {
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var scard = sgame.GetEntity<SCard>(Iid);
            if (scard == null) {
                return null;
            }
            bool outOfTurn = sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn;
            var targets = target.HasValue ? new[] { target.Value } : new ActionTarget[0];
            GameAction action;
            switch (CardData.type) {
            case CardType.Creature:
                action = outOfTurn ? GameAction.BuildSummonOutOfTurn(scard, target.Value.teamIdx, target.Value.index)
                    : GameAction.BuildSummon(scard, target.Value.teamIdx, target.Value.index);
                break;
            case CardType.LaneEnchantment:
                action = outOfTurn ? GameAction.BuildEnchantLaneOutOfTurn(scard, target.Value.teamIdx, target.Value.index)
                    : GameAction.BuildEnchantLane(scard, target.Value.teamIdx, target.Value.index);
                break;
            case CardType.Artifact:
                var slot = sgame.GetPlayer(Owner.Index).GetPlayerModifierSlot(target.Value.index);
                action = outOfTurn ? GameAction.BuildCastArtifactOutOfTurn(scard, slot) : GameAction.BuildCastArtifact(scard, slot);
                break;
            default:
                action = outOfTurn ? GameAction.BuildCastSpellOutOfTurn(scard, targets) : GameAction.BuildCastSpell(scard, targets);
                break;
            }
            return GameSimulator.ValidateAction(sgame, Owner.Index, action, out _, out _) == null ? action : null;
        }

        /// <summary>The local player's cast, the card waiting on it; a refused one goes back to the hand.</summary>
        void perform(GameAction action)
        {
            // A cast the tutorial's step locks out is refused with the step's message (which snaps the card back).
            if (action == null || !TutorialController.CanCast(this)) {
                if (!TutorialController.HandleCardDropError(this)) {
                    SnapBackToHand();
                }
                return;
            }
            SetState(CardState.PendingCast);
            // A card cast one of several ways (Marching Orders: Left or Right) is cast the way the
            // user picks on the casting choice panel; with none picked it goes back to the hand.
            if (CardData.CastingChoices != null && CardData.CastingChoices.Count > 1 && !action.valueStore.ContainsKey(GameActionValueKeys.CastingChoice)) {
                SceneSingleton<GameController>.Instance.CastingChoicePanel.Show(Localization.Get(Name), CardData.CastingChoices, choice => {
                    if (choice == CastingChoice.None) {
                        SnapBackToHand();
                    } else {
                        action.valueStore.Set(GameActionValueKeys.CastingChoice, choice);
                        perform(action);
                    }
                });
                return;
            }
            if (GamePerformer.Instance.Perform(Owner, action, true, true) != null) {
                SnapBackToHand();
            } else if (CardType != CardType.Creature) {
                // The tutorial's cast steps wait for the spell, as the power's cast sends it.
                SGame sgame = SceneSingleton<GameController>.Instance.SGame;
                TutorialController.OnCastSpell(Owner, this, action.targets.Select(t => sgame.GetEntity(t.iid)).Where(e => e != null).ToArray());
            }
        }
        #endregion

        #region Reveal
        public uint RevealedFlags { get { return revealed; } }
        public uint RevealedStealthFlags { get { return revealedStealth; } }
        public uint RevealedAndRevealedStealthFlags { get { return revealed & revealedStealth; } }

        public void SetReveal(uint revealed, uint revealedStealth, bool showRevealIcon = false, ISEntity entity = null,
            CardTracker.TrackedZone trackedZone = CardTracker.TrackedZone.NoChange)
        {
            bool wasHidden = HasStealthAndIdentityHidden;
            this.revealed = revealed;
            this.revealedStealth = revealedStealth;
            isHidden = !Player.IsRevealedToLocalPlayer(revealed);
            UpdateFaceActive();
            if (wasHidden != HasStealthAndIdentityHidden) {
                Setup(entity);
            }
            if (trackedZone != CardTracker.TrackedZone.NoChange && Iid.IsValid) {
                GameController.TrackCard(OwnerIndex, OwnerIndex, Iid, CardGuid, burnState, CardFlags, RevealedAndRevealedStealthFlags, trackedZone);
            }
            if (showRevealIcon && HighlightSelector != null) {
                HighlightSelector.EnableFlags(HighlightStyleFlags.Actionable, true);
            }
        }

        public bool IsRevealed(int playerIndex)
        {
            return SPlayer.IsRevealed(revealed, playerIndex);
        }

        public bool IsRevealed(Player player)
        {
            return player != null && IsRevealed(player.Index);
        }

        public bool IsRevealedToAll(SGame sgame)
        {
            if (sgame == null) {
                return false;
            }
            uint all = sgame.AllPlayersRevealedFlags;
            return (revealed & all) == all;
        }
        #endregion

        #region Stats shown
        public void SetAttackText(string text)
        {
            if (attackText != null) {
                attackText.text = text;
            }
        }

        public void SetHealthText(string text)
        {
            if (healthText != null) {
                healthText.text = text;
            }
        }

        public void SetManaCostText(string text)
        {
            if (manaText != null) {
                manaText.text = text;
            }
        }

        public void SetAttack(int attack)
        {
            Attack = attack;
        }

        public void SetHealth(int health)
        {
            SetHealth(health, Mathf.Max(health, maxHealth));
        }

        public void SetHealth(int health, int maxHealth)
        {
            curHealth = health;
            this.maxHealth = maxHealth;
            SetHealthText(health.ToString());
        }

        public void SetDurability(int durability)
        {
            SetDurability(durability, Mathf.Max(durability, maxDurability));
        }

        public void SetDurability(int durability, int maxDurability)
        {
            curDurability = durability;
            this.maxDurability = maxDurability;
            if (durabilityText != null) {
                durabilityText.text = durability.ToString();
            } else {
                SetHealthText(durability.ToString());
            }
        }

        void refreshBurnColor()
        {
            var carddata = CardDataOrStealthCardData;
            if (carddata == null || Blank == null) {
                return;
            }
            CardUtil.SetupBurnColor(carddata, factionStripe, burnRing, Blank, nameText, manaText,
                carddata.IsBurnable, burnState, IsFullArt, IsPhantom, HasStealthAndIdentityHidden);
        }
        #endregion

        #region Burning and casting
        public bool CanBeBurned()
        {
            return GetBurnError() == null && TutorialController.CanBurn(this);
        }

        /// <summary>
        /// Why the card can't be burned now (a localized message), or null when it can.
        /// </summary>
        public string GetBurnError()
        {
            var owner = Owner;
            if (owner == null || CardData == null || !IsInHand) {
                return Localization.Get("BurnError_NotInHand");
            }
            if (burnState == BurnState.Burned || burnState == BurnState.Unburnable || !CardData.IsBurnable) {
                return Localization.Get("BurnError_Unburnable");
            }
            if (!owner.CanBurn) {
                return Localization.Get("BurnError_AlreadyBurned");
            }
            return null;
        }

        /// <summary>
        /// The local player dropped the card on his mana bar: burn it through the rules; a refused one goes back to the hand.
        /// </summary>
        public void BurnFromUi()
        {
            var owner = Owner;
            if (!XDebug.Verify(owner != null) || !GameController.IsGameValid) {
                return;
            }
            var scard = SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid);
            if (!XDebug.Verify(scard != null)) {
                SnapBackToHand();
                return;
            }
            ThreatenBurn(false);
            SetState(CardState.Burning);
            if (GamePerformer.Instance.Perform(owner, GameAction.BuildBurn(scard), true, true) != null) {
                SnapBackToHand();
            }
        }

        public bool CanBeCast()
        {
            var owner = Owner;
            if (owner == null || !IsInHand || !GameController.IsGameValid) {
                return false;
            }
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var scard = sgame.GetEntity<SCard>(Iid);
            var splayer = sgame.GetPlayer(owner.Index);
            return scard != null && splayer != null && owner.IsCurrentTurn && splayer.CanPayCastingCost(scard) && TutorialController.CanCast(this);
        }

        public int CastingCostClear
        {
            get
            {
                if (GameController.IsGameValid) {
                    var scard = SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid);
                    if (scard != null) {
                        return scard.CastingCostClear;
                    }
                }
                return CardData != null ? CardData.ClearCost : 0;
            }
        }

        public void UpdateCastableHighlight()
        {
            castable = CanBeCast();
            if (HighlightSelector != null) {
                HighlightSelector.EnableFlags(HighlightStyleFlags.Actionable, castable);
            }
            if (castHighlight != null) {
                castHighlight.SetActive(castable);
            }
        }

        public void ThreatenBurn(bool threaten)
        {
            threatenBurn = threaten;
            if (burnHighlight != null) {
                burnHighlight.SetActive(threaten);
            }
        }

        public void ThreatenCast(bool threaten)
        {
            threatenCast = threaten;
            if (HighlightSelector != null) {
                HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, threaten);
            }
        }

        /// <summary>
        /// The rules took the card out of the hand to cast or burn it: it leaves any drag and
        /// becomes an animating card outside containers.
        /// </summary>
        public void PrepareToCastOrBurn()
        {
            if (draggingCard == this) {
                draggingCard = null;
            }
            DropAction = null;
            ThreatenBurn(false);
            ThreatenCast(false);
            if (ZoomLocked) {
                Unzoom();
            }
            BeginAnimating();
        }

        /// <summary>
        /// Returns a dragged or pending card to its place in the hand.
        /// </summary>
        public void SnapBackToHand()
        {
            if (draggingCard == this) {
                draggingCard = null;
            }
            DropAction = null;
            ThreatenBurn(false);
            ThreatenCast(false);
            var owner = Owner;
            if (owner == null || owner.Hand == null) {
                return;
            }
            SetState(CardState.SnapToHand);
            ICardContainer hand = owner.Hand;
            int index = hand.LogicalIndex(this);
            if (index < 0) {
                SetContainer(hand, 0);
            } else {
                SetVisualContainer(null, 0);
                SetVisualContainer(hand, index);
            }
            moveToContainerPose(hand, () => SetState(CardState.IdleInHand));
        }
        #endregion

        #region Playing
        public void RefreshCardText(ISEntity entity = null)
        {
            if (CardDataOrStealthCardData != null) {
                UpdateText(entity);
            }
        }

        /// <summary>
        /// Cast as a spell: the card is shown over the board, then goes to the graveyard once
        /// its effects are presented.
        /// </summary>
        public void CastSpell(Player player, IEnumerable<ISEntity> targets, bool isLocalUIAction)
        {
            SetContainer(null, 0);
            SetState(CardState.Casting);
            if (!isLocalUIAction && SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.ShowCastingArrows
                && CardData != null && CardData.TargetingLine && targets != null) {
                ShowTargetingLines(player, targets);
            }
        }

        /// <summary>
        /// Cast as an artifact into the player's slot; returns the presentation time of the cast.
        /// </summary>
        public float CastArtifact(Player player, int slotIndex, bool isLocalUIAction)
        {
            var uiData = GameDatabase.Instance.uiData;
            float animationTime = (isLocalUIAction ? 0 : uiData.ShowCastArtifactTime) + uiData.PlayCardAnimateTime * 2;
            SetContainer(null, 0);
            SetState(CardState.Casting);
            var slot = player != null ? player.GetPlayerModifierSlot(slotIndex) : null;
            if (slot != null) {
                finishMove(slot.transform.position, slot.transform.rotation, () => GoIdleInPlay());
            } else {
                GoIdleInPlay();
            }
            return animationTime;
        }

        /// <summary>
        /// Cast as a creature: the card goes over the lane and stays as the creature's card.
        /// </summary>
        public void Summon(Lane lane, int laneLine, bool isLocalUIAction)
        {
            if (!XDebug.Verify(lane != null)) {
                return;
            }
            SetContainer(null, 0);
            SetState(CardState.Casting);
            Vector3 pos;
            Quaternion rot;
            Vector3 scale;
            lane.GetCreaturePosition(out pos, out rot, out scale, laneLine);
            finishMove(pos, rot, () => GoIdleInPlay());
        }

        /// <summary>
        /// Cast as a lane enchantment: the card goes over the lane, then rests in play.
        /// </summary>
        public void Enchant(Lane lane, float animLength, bool isLocalUIAction)
        {
            if (!XDebug.Verify(lane != null)) {
                return;
            }
            SetContainer(null, 0);
            SetState(CardState.Casting);
            finishMove(lane.transform.position, lane.transform.rotation, () => GoIdleInPlay());
        }

        public void GoIdleInPlay(Creature creature)
        {
            GoIdleInPlay();
            if (creature != null) {
                transform.SetParent(creature.transform, true);
            }
        }

        public void SendToGraveyard()
        {
            var owner = Owner;
            SetContainer(null, 0);
            if (owner != null && owner.Graveyard != null) {
                owner.Graveyard.Add(this);
            } else {
                RemoveFromGame();
            }
        }

        public void BanishFromGame()
        {
            if (Iid.IsValid) {
                GameController.TrackCard(OwnerIndex, OwnerIndex, Iid, CardGuid, burnState, CardFlags, RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Banished);
            }
            RemoveFromGame();
        }

        /// <summary>
        /// Banishes with the banish fx on the card; fromPlay tells whether the card was in play.
        /// </summary>
        public void AnimateBanishFromGame(bool fromPlay, SAbilities abilities)
        {
            OverwriteAbilities(abilities);
            BeginAnimating();
            if (GlobalSingleton<GameDatabase>.IsInstantiated) {
                var fx = GlobalSingleton<GameDatabase>.Instance.prefabs.CardBanishFxDefault;
                if (fx != null) {
                    FxRoot.PlayFromPrefab(fx, new FxParams(this, this));
                }
            }
            BanishFromGame();
        }

        /// <summary>
        /// Takes the card off the board for good: out of its containers, unregistered, destroyed.
        /// </summary>
        public void RemoveFromGame()
        {
            HideTooltipCollection();
            SelectionController.AllPlayersUnselect(this);
            if (draggingCard == this) {
                draggingCard = null;
            }
            SetContainer(null, 0);
            if (Iid.IsValid && SceneSingleton<GameController>.IsInstantiated) {
                GameController.RemoveEntity(Iid);
            }
            SetState(CardState.PendingDestruction);
            Destroy(gameObject);
        }
        #endregion

        void moveToContainerPose(ICardContainer container, Action onDone)
        {
            Vector3 pos;
            Quaternion rot;
            Vector3 scale;
            container.GetCardPosition(this, out pos, out rot, out scale);
            transform.localScale = scale;
            finishMove(pos, rot, onDone);
        }

        void finishMove(Vector3 pos, Quaternion rot, Action onDone)
        {
            AnimPath.Cancel(gameObject);
            transform.position = pos;
            transform.rotation = rot;
            if (onDone != null) {
                onDone();
            }
        }

        public void OnDestroy()
        {
            onDestroy();
        }
    }
}
