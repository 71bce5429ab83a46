/*
 * Presents one card that sits in a player's modifier slot and keeps that view in step with the
 * simulated game. Most game questions are answered by looking up the matching SPlayerModifier in
 * GameController.Instance.SGame by Iid, such as whether it can activate, what it can target and
 * how combat would change it. Pointer events select the card, zoom it after a long press and start
 * ability activation on click or drag. Activation runs through TargetingController callbacks and
 * ends in GamePerformer.Instance.Perform. Stacked modifiers form a chain through SubEntity, in
 * which only the head object is visible. The static Sequence methods queue presentation callbacks
 * that later find the view object by iid and apply the change. Init must run after Instantiate,
 * because most members read card, Slot or player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Node = UnityEngine.Transform;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The view object for one card in a modifier slot. It acts as its own card container,
    /// selectable and zoomable object, and handler for pointer and drag events.
    /// </summary>
    public class PlayerModifier : Entity, ISubEntity, IEntity, ICardContainer,
        ISelectableObject, IZoomableObject,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Key used to register this object with GameController and to look up its simulated
        /// counterpart in SGame.
        /// </summary>
        private IID iid;
        private Player player;
        /// <summary>
        /// The displayed card. Abilities, Energy, LocalizedName and several Update methods
        /// dereference it without a null check, so they assume Init has supplied a card.
        /// </summary>
        private BaseCard card;
        /// <summary>
        /// Slot index on the owning player. Sub-entities created by InstantiateSubEntities get the
        /// same value.
        /// </summary>
        private int index;
        private int curDurability;
        private int maxDurability;
        /// <summary>
        /// Only stored and exposed by this class; nothing here reads it to change behaviour.
        /// </summary>
        private bool locked = false;
        private bool isZoomed;
        
        /// <summary>
        /// Stored by UpdateHasAction. The Actionable highlight is shown only when this flag is set
        /// and HasValidTargets also succeeds.
        /// </summary>
        private bool hasAction = false;

        private HighlightSelector highlightSelector;
        
        /// <summary>
        /// Both fx lists are passed by ref to FxUtil, which can create, fill or clear them.
        /// RemoveFromGame and SendToGraveyard empty them.
        /// </summary>
        private List<FxRoot> persistentFxs;
        private List<FxRoot> hoverFxs;

        /// <summary>
        /// Time.frameCount of the last HideCombatPreview call. The show methods compare it with the
        /// current frame before calling LerpToggle.TryEnable, so a hide and a show in the same
        /// frame are reported differently to it.
        /// </summary>
        private int combatPreviewDisableFrame;
        /// <summary>
        /// Combat preview symbol and text are created on first use under CombatPreviewTarget and
        /// are hidden, not destroyed, by HideCombatPreview.
        /// </summary>
        private MeshRenderer combatPreviewSymbol;
        private TypogenicText combatPreviewText;

        public override IEntity IEntity => this;
        public IID Iid => this.iid;
        public string Desc => $"Player Modifier [IID:{Iid}]";
        public int PlayerIdx => Player.Index;
        public bool HasCard => card != null;
        public BaseCard Card => card;
        /// <summary>
        /// Falls back to GUID.Invalid when no card is held, so callers can compare without a null
        /// check.
        /// </summary>
        public BrisaTec.GUID CardGuid => card != null ? card.CardGuid : GUID.Invalid;
        public CardData CardData => card != null ? card.CardData : null;
        /// <summary>
        /// Modifiers are not in a lane, so the sentinel -1 is returned.
        /// </summary>
        public int Lane => -1;
        /// <summary>
        /// Artifact cards are targeted as a player modifier; anything else, including having no
        /// card, is targeted as the Brand. Targeting code treats a Brand target as a cancel, so
        /// this choice matters beyond display.
        /// </summary>
        public ActionTarget.Type ActionTargetType
        {
            get
            {
                if (card != null && card.CardData.type == CardType.Artifact)
                    return ActionTarget.Type.PlayerModifier;
                return ActionTarget.Type.Brand;
            }
        }

        /// <summary>
        /// Same rule as ActionTargetType; the two must stay in agreement for targets built here to
        /// match the reported type.
        /// </summary>
        public ActionTarget BuildActionTarget()
        {
            if (card != null && card.CardData.type == CardType.Artifact)
                return ActionTarget.BuildPlayerModifier(this);
            return ActionTarget.BuildBrand(this);
        }

        public MonoBehaviour ToMonoBehaviour() => this;
        public Node Transform => this.transform;
        /// <summary>
        /// Assigned in Init from the child transform named CombatPreviewTarget. The preview text
        /// and symbol are parented to it.
        /// </summary>
        public Node CombatPreviewTarget { get; private set; }

        public Player Player
        {
            get { return this.player; }
            set { this.player = value; }
        }

        public int Index
        {
            get { return this.index; }
            set { this.index = value; }
        }

        /// <summary>
        /// Assigned in Init. Tooltip, selection and container methods check it for null, while the
        /// casting-highlight methods use it directly.
        /// </summary>
        public PlayerModifierSlot Slot;

        /// <summary>
        /// Delegates to the card, so it needs a card to be present.
        /// </summary>
        public SAbilities Abilities => this.card.Abilities;

        public bool Locked
        {
            get { return this.locked; }
            set { this.locked = value; }
        }

        /// <summary>
        /// Looks up the card's name key in the localisation table.
        /// </summary>
        public string LocalizedName => Localization.Get(this.Card.Name);

        public bool IsZoomed
        {
            get { return this.isZoomed; }
            set { this.isZoomed = value; }
        }

        public UnityEngine.UI.RawImage Art;

        public GameObject DurabilityBackground;
        public UnityEngine.UI.Text DurabilityText;

        public GameObject EnergyBackground;
        public UnityEngine.UI.Text EnergyText;

        public GameObject StackCountBackground;
        public UnityEngine.UI.Text StackCountText;

        /// <summary>
        /// Reads the card's current energy, which UpdateEnergy writes.
        /// </summary>
        public int Energy => this.card.Energy;

        public int CurDurability
        {
            get { return this.curDurability; }
            set { this.curDurability = value; }
        }

        public int MaxDurability
        {
            get { return this.maxDurability; }
            set { this.maxDurability = value; }
        }

        /// <summary>
        /// True only with a card whose data has health above zero. SequenceDestroyPlayerModifier
        /// uses it to decide whether to zero the durability text.
        /// </summary>
        public bool HasDurability => HasCard && CardData.health > 0;

        /// <summary>
        /// Asks the card database for the base card of the held card's GUID.
        /// </summary>
        public GUID BaseGuid => MTSingleton<CardDatabase>.Instance.GetBaseCard(CardGuid);

        /// <summary>
        /// Counts this modifier plus every PlayerModifier reached by following SubEntity. For
        /// example, this → A → B gives 3. A SubEntity that is not a PlayerModifier ends the count
        /// there.
        /// </summary>
        public int StackCount
        {
            get
            {
                int count = 1;
                PlayerModifier subArtifact = this.SubEntity as PlayerModifier;
                while (subArtifact != null)
                {
                    count++;
                    subArtifact = subArtifact.SubEntity as PlayerModifier;
                }
                return count;
            }
        }

        public bool HasAction => hasAction;

        public TargetableObject TargetableObject;
        /// <summary>
        /// Returns the RectTransform of the targetable object's modal selection canvas. It returns
        /// null, with an XDebug.Verify report, when the targetable object, the canvas or the rect
        /// is missing.
        /// </summary>
        public RectTransform PointerHitRect
        {
            get
            {
                if (XDebug.Verify(this.TargetableObject != null)
                    && XDebug.Verify(this.TargetableObject.modalSelectionCanvas != null))
                {
                    var rect = this.TargetableObject.modalSelectionCanvas.GetComponent<RectTransform>();
                    if (XDebug.Verify(rect != null))
                    {
                        return rect;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// False without a card; otherwise true when the card's current abilities carry the
        /// StackingArtifact effect flag. UpdateStackCount shows the badge only in this case.
        /// </summary>
        public bool IsStacking
        {
            get
            {
                if (!HasCard) return false;

                var effectFlags = this.Abilities.GetEffectFlags(this.CardData);
                return effectFlags.HasFlags(CardEffectFlag.StackingArtifact);
            }
        }

        /// <summary>
        /// Next modifier in the stack. Sub-entities share this slot and are kept inactive, so only
        /// the head is shown.
        /// </summary>
        public ISubEntity SubEntity;
        
        /// <summary>
        /// Toggles the whole GameObject, which also hides or shows stacked children parented under
        /// it.
        /// </summary>
        public void SetActive(bool isActive)
        {
            this.gameObject.SetActive(isActive);
        }

        /// <summary>
        /// Creates an uninitialised copy of the PlayerModifier prefab from the game database; Init
        /// must be called before use.
        /// </summary>
        public static PlayerModifier Instantiate(Node parent = null, bool instantiateInWorldSpace = true)
        {
            var prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.PlayerModifier;
            return UnityEngine.Object.Instantiate(prefab, parent, instantiateInWorldSpace);
        }

        /// <summary>
        /// Fields are set first because SetupArt and the Update calls read card, CardData and Slot.
        /// Registering with GameController lets TryGetObject and GetObject find this object by iid.
        /// The card is told this container tracks its zoom. The energy and durability badges start
        /// from the card data's base values, with durability full.
        /// </summary>
        public void Init(Player player, IID iid, BaseCard card, PlayerModifierSlot slot, int index, bool isPresenting = false)
        {
            this.player = player;
            this.iid = iid;
            this.card = card;
            this.Slot = slot;
            this.index = index;

            GameController.AddEntity(this);
            SetupArt();

            card.SetContainerZoomAware(this);

            UpdateEnergy(this.CardData.Energy);
            UpdateDurability(this.CardData.health, this.CardData.health);
            UpdateStackCount();
            // A newly placed modifier starts with its action available.
            UpdateHasAction(true);

            this.highlightSelector = GetComponent<HighlightSelector>();
            // TargetableObject is wired here so that targeting state changes reach setTargetState
            // and the highlight flags.
            if (XDebug.Verify(this.TargetableObject != null))
            {
                this.TargetableObject.Init(this);
                this.TargetableObject.InitSetTargetStateAction(setTargetState);
            }

            // Presentation-only instances skip persistent ability fx.
            if (!isPresenting)
                UpdatePersistentFx();

            // The lookup runs inside the Verify call, so the assignment always happens and a
            // missing child is only reported, leaving the property null.
            XDebug.Verify((this.CombatPreviewTarget = this.transform.Find("CombatPreviewTarget")) != null);
        }

        /// <summary>
        /// Builds the stack below this modifier from the front of nested, linking each new object
        /// as SubEntity of the previous one and removing consumed items. For example, nested [X, Y]
        /// gives this → X' → Y' and leaves the list empty. If one creation fails, null is stored as
        /// SubEntity and the remaining items stay in the list.
        /// </summary>
        public void InstantiateSubEntities(Player player, List<SPlayerModifier.NestedArtifactData> nested)
        {
            PlayerModifier iter = this;
            while (iter != null && nested != null && nested.Count > 0)
            {
                var subArtifact = instantiateSubEntity(player, this.index, nested[0]);
                iter.SubEntity = subArtifact;
                if (!XDebug.Verify(subArtifact != null))
                    break;

                iter = subArtifact;
                nested.RemoveAt(0);
            }
        }

        /// <summary>
        /// Creates a hidden stacked modifier for a slot from nested data. It returns null when an
        /// argument or the slot index fails validation or the card data is unknown. Cards whose
        /// data uses a path card become PathCard; other cards become Card and are recorded with the
        /// card tracker as in play.
        /// </summary>
        public static PlayerModifier instantiateSubEntity(Player player, int slotIndex, SPlayerModifier.NestedArtifactData nestedData)
        {
            if (!XDebug.Verify(player != null && player.PlayerModifierSlots != null && nestedData != null && slotIndex >= 0 && slotIndex < player.PlayerModifierSlots.Length))
                return null;

            var carddata = MTSingleton<BrisaTec.Ccg.CardDatabase>.Instance.GetCardData(nestedData.cardGuid);
            if (!XDebug.Verify(carddata != null))
                return null;

            BaseCard baseCard;
            if (carddata.UsePathCard)
            {
                var pathCard = PathCard.Instantiate();
                pathCard.Init(nestedData.cardIid, carddata, nestedData.owner, nestedData.cardFlags, true);
                baseCard = pathCard;
            }
            else
            {
                var card = BrisaTec.Ccg.Card.Instantiate(carddata);
                card.Init(nestedData.cardIid, carddata, nestedData.burnState, nestedData.owner,
                    nestedData.cardFlags, nestedData.revealed, nestedData.revealedStealth, false, true);
                GameController.TrackCard(nestedData.owner, player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
                baseCard = card;
            }
            // The card receives the nested abilities, is put in the InPlay state and is kept
            // inactive, since only the head of a stack is displayed.
            baseCard.OverwriteAbilities(nestedData.abilities);
            baseCard.SetState(CardState.InPlay);
            baseCard.SetActive(false);
            baseCard.Setup(null);

            var slot = player.PlayerModifierSlots[slotIndex];
            // Instantiated directly under the slot with local coordinates kept, then moved to the
            // last sibling so it sits after existing slot children.
            var newArtifact = UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.PlayerModifier, slot.transform, false);
            newArtifact.transform.SetParent(slot.transform, false);
            newArtifact.transform.SetAsLastSibling();
            // Player and Index are also set by Init; setting them here first is harmless
            // duplication of the same values.
            newArtifact.Player = player;
            newArtifact.Index = slotIndex;
            newArtifact.Init(player, nestedData.iid, baseCard, slot, slotIndex);
            // Hidden because it is a stacked sub-entity rather than the head.
            newArtifact.SetActive(false);
            return newArtifact;
        }

        public void OnDestroy()
        {
            // There is no other way to refresh the shared texture material
            // This is required to avert disastrous art glitching
            if (XDebug.Verify(Art != null))
            {
                // Destroys the per-instance material that SetupArt cloned, then clears the
                // reference.
                UnityEngine.Object.DestroyImmediate(Art.material);
                Art.material = null;
            }

            // Hides any tooltip still attached to this object, passing true as Hide's second
            // argument.
            CardTooltipController.Hide(this, true);
        }

        /// <summary>
        /// Loads the card's token art only when the token GUID is valid. The material is cloned
        /// before offset and scale are set, so only this instance's material changes; OnDestroy
        /// frees that clone. The colour is reset to white once art is applied.
        /// </summary>
        private void SetupArt()
        {
            if (XDebug.Verify(Art != null, "Missing art")
                && this.Card.CardData.token != GUID.Invalid)
            {
                var tex = CardUtil.LoadTexture(this.Card.CardData.token, ArtTextureQuality.Default);
                if (XDebug.Verify(tex != null))
                {
                    Art.texture = tex;
                    var mat = UnityEngine.Object.Instantiate(Art.material);
                    ArtDatabase.Instance.SetMaterialOffsetScale(mat, tex, this.Card.CardData.token, GlobalSingleton<GameDatabase>.Instance.uiData.ArtifactArtInverseAspectRatio);
                    Art.material = mat;
                    Art.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Writes the value to the card first so the card's own text matches. The badge shows only
        /// when the card data has energy and the value is not negative; for example, energy -1
        /// hides it. The UI is left untouched when the badge objects are missing or not in a scene.
        /// </summary>
        public void UpdateEnergy(int energy)
        {
            this.card.Energy = energy;
            this.card.UpdateText();

            if (XDebug.Verify(EnergyBackground != null && EnergyText != null && EnergyText.ExistsInScene()))
            {
                if (CardData.HasEnergy && energy >= 0)
                {
                    EnergyBackground.gameObject.SetActive(true);
                    EnergyText.gameObject.SetActive(true);
                    EnergyText.text = $"{energy}";
                }
                else
                {
                    EnergyBackground.gameObject.SetActive(false);
                    EnergyText.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Stores both values but displays only the current one, and only when the card data has
        /// durability. The pair is also forwarded to the card when it is a Card; other BaseCard
        /// types such as PathCard are not updated.
        /// </summary>
        public void UpdateDurability(int curdur, int maxdur)
        {
            this.curDurability = curdur;
            this.maxDurability = maxdur;

            if (XDebug.Verify(DurabilityBackground != null && DurabilityText != null && DurabilityText.ExistsInScene()))
            {
                if (CardData.HasDurability)
                {
                    DurabilityBackground.gameObject.SetActive(true);
                    DurabilityText.gameObject.SetActive(true);
                    DurabilityText.text = $"{this.curDurability}";
                }
                else
                {
                    DurabilityBackground.gameObject.SetActive(false);
                    DurabilityText.gameObject.SetActive(false);
                }
            }

            if (this.card != null)
            {
                var card0 = this.card as Card;
                if (card0 != null)
                {
                    card0.SetDurability(curdur, maxdur);
                }
            }
        }

        /// <summary>
        /// The badge appears only for a stacking card with more than one modifier in its chain. For
        /// example, a chain of three shows 3, while a single stacking modifier shows nothing.
        /// </summary>
        public void UpdateStackCount()
        {
            if (!XDebug.Verify(StackCountBackground != null && StackCountText != null))
                return;

            if (IsStacking && StackCount > 1)
            {
                StackCountBackground.SetActive(true);
                StackCountText.gameObject.SetActive(true);
                StackCountText.text = $"{this.StackCount}";
            }
            else
            {
                StackCountBackground.SetActive(false);
                StackCountText.gameObject.SetActive(false);
            }
        }


        /// <summary>
        /// Setting the flag immediately recomputes the Actionable highlight.
        /// </summary>
        public void UpdateHasAction(bool hasAction)
        {
            this.hasAction = hasAction;
            this.UpdateActionIndicators();
        }

        /// <summary>
        /// Actionable requires both the stored action flag and at least one currently legal target.
        /// It is applied to the slot's highlighter and to this object's own highlighter when each
        /// is present.
        /// </summary>
        public void UpdateActionIndicators()
        {
            bool t = (this.hasAction && this.HasValidTargets());

            if (this.Slot != null)
            {
                if (XDebug.Verify(Slot.HighlightSelector.ExistsInScene()))
                {
                    Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Actionable, t);
                }
            }

            if (this.highlightSelector != null)
            {
                this.highlightSelector.EnableFlags(HighlightStyleFlags.Actionable, t);
            }
        }

        /// <summary>
        /// Rebuilds the ability-driven persistent fx from the card's current abilities.
        /// OverwriteAbilities calls it after each abilities change.
        /// </summary>
        public void UpdatePersistentFx()
        {
            FxUtil.UpdatePersistentFx(this, this.Abilities, ref this.persistentFxs);
        }

        /// <summary>
        /// Returns false unless normal turn actions are allowed for this player, the simulated
        /// modifier exists and reports CanActivate. It then returns true on the first non-null
        /// target found for any of the modifier's abilities, scanning abilities in index order.
        /// </summary>
        public bool HasValidTargets()
        {
            if (!GameController.CanPerformNormalTurnActions(this.player.Index))
                return false;

            var sgame = GameController.Instance.SGame;
            var splayer = sgame.GetPlayer(this.Player.Index);
            var sartifact = sgame.GetEntity<SPlayerModifier>(this.Iid);
            // A missing simulated modifier returns false without a report, since the entity can
            // legitimately be gone from SGame.
            if (!XDebug.Verify(sgame != null && splayer != null) || sartifact == null)
                return false;

            if (!sartifact.CanActivate(sgame))
                return false;

            var abilities = sartifact.Abilities.GetAbilities(sartifact.CardData);
            for (int i = 0; i < abilities.Length; ++i)
            {
                var targets = sgame.GetTargets(splayer, sartifact, abilities[i], i);
                foreach (var target in targets)
                {
                    if (target != null)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Showing requires a slot: the tooltip target is refreshed and a delayed tooltip is
        /// requested there with a condition that holds while this modifier is not zoomed. Hiding
        /// passes lerp through to the tooltip controller.
        /// </summary>
        public void ShowCardTooltip(bool show, bool lerp = false)
        {
            if (show)
            {
                if (Slot != null)
                {
                    Slot.UpdateTooltipTargetPositionAndRotation();
                    CardTooltipController.ShowDelayed(this, Slot.TooltipTarget, this.card, false, () => !this.IsZoomed,
                        true, true);
                    return;
                }
            }
            else
            {
                CardTooltipController.Hide(this, lerp);
            }
        }
        

        /// <summary>
        /// Targetable is on for any state other than None, and Targeted only for the Targeted
        /// state. The slot's canvas sorting layer is then refreshed.
        /// </summary>
        private void setTargetState(TargetableObject.TargetStateT targetState)
        {
            if (XDebug.Verify(this.highlightSelector != null))
            {
                this.highlightSelector.EnableFlags(HighlightStyleFlags.Targetable, targetState != TargetableObject.TargetStateT.None);
                this.highlightSelector.EnableFlags(HighlightStyleFlags.Targeted, targetState == TargetableObject.TargetStateT.Targeted);
            }

            Slot?.UpdateCanvasSortingLayer();
        }

        /// <summary>
        /// Always selectable; the selection controller decides when selection happens.
        /// </summary>
        public bool IsSelectable(SelectionController controller) => true;

        /// <summary>
        /// Selection shows the tooltip and marks the slot Selected; unselection below reverses
        /// both.
        /// </summary>
        void ISelectableObject.OnSelected(SelectionController controller)
        {
            this.ShowCardTooltip(true, true);

            if (this.Slot != null)
            {
                this.Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
            }
        }

        void ISelectableObject.OnUnselected(SelectionController controller)
        {
            this.ShowCardTooltip(false, true);

            if (this.Slot != null)
            {
                this.Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
            }
        }

        /// <summary>
        /// Zooming and unzooming are always allowed; the pointer handlers also check the targeting
        /// modal state.
        /// </summary>
        public bool CanBeZoomed() => true;

        public bool CanBeUnzoomed() => true;

        /// <summary>
        /// When the tooltip is not already showing this card, the card is first moved to this
        /// modifier's position so the zoom starts from here.
        /// </summary>
        public void Zoom()
        {
            if (!CardTooltipController.CardShown(this.card))
            {
                this.card.SetPosition(transform.position);
            }
            this.card.Zoom();
        }

        /// <summary>
        /// Unzooms the given card on the default layer and returns it to its idle in-play state
        /// once the unzoom completes.
        /// </summary>
        public void Unzoom(BaseCard card)
        {
            if (XDebug.Verify(card != null))
            {
                card.Unzoom(Layers.Default, true, () =>
                {
                    card.GoIdleInPlay();
                });
            }
        }

        /// <summary>
        /// Unzooming is done by clearing the CardZoom modal state.
        /// </summary>
        public void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }
        

        /// <summary>
        /// Ignored until the game controller exists and a front player is set. Hovering selects
        /// this object, applies hover fx for each modifier in the stack, and plays the hover sound
        /// only when the modifier is usable and no targeting is in progress.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
                return;

            SelectionController.FrontPlayer.TrySelect(this);

            var iter = this as PlayerModifier;
            while (iter != null)
            {
                FxUtil.UpdateHoverFx(iter, iter.Abilities, ref this.hoverFxs);
                iter = iter.SubEntity as PlayerModifier;
            }

            if (this.player.IsUiEnabled && this.CanActivate
                && !ModalStates.Instance.IsActive(ModalState.Targeting))
            {
                GlobalSingleton<AudioData>.Instance.GameplayButtonHover?.Play2D();
            }
        }

        /// <summary>
        /// Undoes OnPointerEnter: unselects and clears hover fx along the stack. The guard checks
        /// that the game is valid rather than only instantiated.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
                return;

            SelectionController.FrontPlayer.Unselect(this);

            PlayerModifier iter = this;
            while (iter != null)
            {
                FxUtil.RemoveAllFxs(ref iter.hoverFxs);
                iter = iter.SubEntity as PlayerModifier;
            }
        }

        /// <summary>
        /// Any button starts the long-press coroutine, unless targeting is in progress; OnPointerUp
        /// stops it. Only a left press on a usable modifier plays the click sound.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (this.CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting))
            {
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.tooltipLongClickCoroutine, ShowCardTooltipDelayed());
            }
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if (this.player.IsUiEnabled && this.CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
                {
                    GlobalSingleton<AudioData>.Instance.GameplayButtonClick?.Play2D();
                }
            }
        }

        /// <summary>
        /// Releasing before LongPressSeconds stops the coroutine, so a short press never zooms.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref this.tooltipLongClickCoroutine);
        }

        private UnityEngine.Coroutine tooltipLongClickCoroutine;
        /// <summary>
        /// Waits the long-press time, then rechecks the game, front player and targeting state
        /// because they may have changed during the wait. If all still hold, it selects and zooms.
        /// </summary>
        private IEnumerator ShowCardTooltipDelayed()
        {
            yield return new WaitForSeconds(InputNormalizer.LongPressSeconds);

            if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
                yield break;

            if (this.CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting))
            {
                SelectionController.FrontPlayer.TrySelect(this);
                this.Zoom();
            }
        }

        /// <summary>
        /// A left click on a usable modifier with no targeting in progress hides the tooltip and
        /// starts activation.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            var b = eventData.button;
            if (b == PointerEventData.InputButton.Left)
            {
                if (this.player.IsUiEnabled && this.CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
                {
                    ShowCardTooltip(false);
                    ActivateAbilityFromUi();
                }
            }
        }

        /// <summary>
        /// Returns the index of the first ability triggered by Activate, along with that ability.
        /// When none is found it returns -1 and leaves the ability null.
        /// </summary>
        private int findFirstTriggeredAbility(TriggerSet trigger, out SCardAbility ability)
        {
            ability = null;
            int abilityIndex = -1;
            var abilities = this.card.Abilities.GetAbilities(this.card.CardData);
            for (int i = 0; i < abilities.Length; ++i)
            {
                if (abilities[i].IsTriggered(Trigger.Activate))
                {
                    ability = abilities[i];
                    abilityIndex = i;
                    break;
                }
            }
            return abilityIndex;
        }

        /// <summary>
        /// Tries targeting modes in a fixed order: an inferred target, then library, graveyard and
        /// hand cards, then normal targeting. A pile branch returns once a target player is
        /// deduced, even if that targeting fails to start; when the deduced player is -1 it falls
        /// through to the next mode.
        /// </summary>
        private void ActivateAbilityFromUi()
        {
            var abilityIndex = findFirstTriggeredAbility(Trigger.Activate, out var ability);
            if (abilityIndex == -1)
                return;

            #region TARGETING WITH INFERRED TARGET

            var sgame = GameController.Instance.SGame;
            var splayer = sgame.GetPlayer(this.player.Index);
            var sartifact = sgame.GetEntity<SPlayerModifier>(this.Iid);
            if (!XDebug.Verify(splayer != null && sartifact != null))
                return;

            ActionTarget inferredTarget;
            // When the ability can infer its own target, the action is performed immediately with
            // no player input.
            if (ability.GetInferredTarget(sgame, sartifact, splayer, out inferredTarget))
            {
                PerformActivateAbility(ability, abilityIndex, inferredTarget);
                return;
            }
            # endregion
            #region LIBRARY / GRAVEYARD / HAND TARGETING

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
            {
                int targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, sartifact, splayer);
                if (targetPlayerIndex != -1)
                {
                    var targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                    if (TargetingController.Instance.BeginLibraryTargeting(this.PlayerIdx,
                        this, ability, abilityIndex, targetPlayer, OnEndLibraryTargeting))
                    {
                        // The casting highlight is turned on only when the pile targeting actually
                        // started.
                        this.BeginActivateAbilityTargeting(0.1f);
                    }
                    return;
                }
            }
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
            {
                int targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, sartifact, splayer);
                if (targetPlayerIndex != -1)
                {
                    var targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                    if (TargetingController.Instance.BeginGraveyardTargeting(this.PlayerIdx,
                        this, ability, abilityIndex, targetPlayer, OnEndGraveyardTargeting))
                    {
                        this.BeginActivateAbilityTargeting(0.1f);
                    }
                    return;
                }
            }
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
            {
                int targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, sartifact, splayer);
                if (targetPlayerIndex != -1)
                {
                    var targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                    if (TargetingController.Instance.BeginHandTargeting(this.PlayerIdx,
                        this, ability, abilityIndex, targetPlayer, OnEndHandTargeting))
                    {
                        this.BeginActivateAbilityTargeting(0.1f);
                    }
                    return;
                }
            }
            # endregion
            #region DEFAULT TARGETING

            // Neither an inferred target nor pile targeting applies, so normal on-board targeting
            // starts.
            BeginActivateAbilityTargeting(player, abilityIndex);
            # endregion
        }

        /// <summary>
        /// Sets the PlayerModifierActivateTargeting modal state, which onEndActiveAbilityTargeting
        /// clears, and shows casting. It then starts second-phase spell targeting. The filter
        /// checks each entity against the ability, and the end, enter and exit callbacks handle
        /// completion and preview.
        /// </summary>
        private void BeginActivateAbilityTargeting(Player player, int abilityIndex)
        {
            if (!XDebug.Verify(player != null))
                return;

            ModalStates.Instance.Set(ModalState.PlayerModifierActivateTargeting);
            this.BeginActivateAbilityTargeting(0.1f);

            TargetingController.Instance.StartTargeting(player.Index, this, TargetingStyle.SpellAbilitySecondPhase, true,
                (entity) => AbilityCanTargetEntity(player, abilityIndex, entity),
                x => onEndActiveAbilityTargeting(player, abilityIndex, x.target),
                tgt => onEnterTargetFn(abilityIndex, tgt), onExitTargetFn);
        }

        /// <summary>
        /// Runs only with the extended combat preview option on and a non-null target. A Brand
        /// target maps to NullSEntity. The preview simulates the activate action as the modifier's
        /// controller and is shown only when applying the action returns no error; otherwise a
        /// warning is logged.
        /// </summary>
        private void onEnterTargetFn(int abilityIndex, IEntity target)
        {
            if (!GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview || target == null)
                return;
            
            var sgame = GameController.Instance.SGame;
            var sartifact = sgame.GetEntity<SPlayerModifier>(this.Iid);
            if (!XDebug.Verify(sartifact != null))
                return;

            // A non-Brand target missing from SGame stops the preview.
            ISEntity starget = target.ActionTargetType == ActionTarget.Type.Brand? NullSEntity.Instance : sgame.GetEntity(target.Iid);
            if (starget == null)
                return;

            sgame.ActingPlayer = sartifact.controller;
            var preview = new GameActionPreview(sgame, sgame.ActingPlayer, starget.Lane, true);
            var action = GameAction.BuildActivateAbility(sartifact, starget.BuildActionTarget(), abilityIndex);
            preview.SpecificOnly = false;

            var e = preview.ApplyAction(this.PlayerIdx, action);
            if (!XDebug.VerifyWarn(e == null, "Failed to preview activate player modifier: {0}", e))
                return;

            preview.Show();
        }

        /// <summary>
        /// Clears all persistent fx whose key starts with $preview_, then hides the action preview.
        /// </summary>
        private void hidePreview()
        {
            GameController.Instance.RemoveKeyedPersistentFx((key) => key.StartsWith("$preview_"));
            GameActionPreview.Hide();
        }

        private void onExitTargetFn(IEntity target)
        {
            hidePreview();
        }

        /// <summary>
        /// Always hides the preview and clears the modal state first. A Brand target means the
        /// player cancelled. An unresolved target becomes NullSEntity. If the chosen entity leads
        /// into its owner's library or graveyard, a second targeting step starts there; otherwise
        /// the ability is performed on the chosen target.
        /// </summary>
        private void onEndActiveAbilityTargeting(Player player, int abilityIndex, IEntity target)
        {
            hidePreview();

            if (!XDebug.Verify(player != null))
                return;

            ModalStates.Instance.Clear(ModalState.PlayerModifierActivateTargeting);

            if (target.ActionTargetType == ActionTarget.Type.Brand) // cancel
            {
                CancelActivateAbilityTargeting();
                return;
            }

            var sgame = GameController.Instance.SGame;
            var sartifact = sgame.GetEntity<SPlayerModifier>(this.Iid);
            if (sartifact == null)
                return;

            var playerIndex = player.Index;
            sgame.ActingPlayer = playerIndex;

            var starget = sgame.GetEntity(target.Iid);
            if (starget == null)
                starget = NullSEntity.Instance;

            var abilities = sartifact.Abilities.GetAbilities(sartifact.CardData);
            // Also guards against an ability index that no longer matches the modifier's current
            // ability list.
            if (!XDebug.Verify(abilities != null) || !XDebug.Verify(abilities.IsValidIdx(abilityIndex)))
                return;

            if (AbilityCanTargetCardInTargetLibrary(sgame, playerIndex, abilities, abilityIndex, starget))
            {
                var targetPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
                TargetingController.Instance.BeginLibraryTargeting(playerIndex,
                    this, abilities[abilityIndex], abilityIndex, targetPlayer, OnEndLibraryTargeting);
            }
            else if (AbilityCanTargetCardInTargetGraveyard(sgame, playerIndex, sartifact, abilities, abilityIndex, starget))
            {
                var targetPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
                TargetingController.Instance.BeginGraveyardTargeting(playerIndex,
                    this, abilities[abilityIndex], abilityIndex, targetPlayer, OnEndGraveyardTargeting);
            }
            else
            {
                PerformActivateAbility(abilities[abilityIndex], abilityIndex, target);
            }
        }


        #region DragTargeting
        /// <summary>
        /// Drag targeting starts only for a usable modifier, and the style is chosen from the
        /// card's activate targeting style. Every other path clears eventData.pointerDrag, which
        /// leaves the event system with no object to drag.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            int abilityIndex = this.findFirstTriggeredAbility(Trigger.Activate, out _);
            if (this.player.IsUiEnabled && this.CanActivate)
            {
                Player targetPlayer;
                var targetingStyle = this.card.GetTargetingStyle(Trigger.Activate, out targetPlayer);
                switch (targetingStyle)
                {
                    case CardTargetingStyle.TargetingController:
                        this.BeginActivateAbilityTargeting(0.1f);
                        TargetingController.Instance.StartDragTargeting(GameController.GetActiveController(this),
                            this, TargetingStyle.SpellAbility, true,
                            (entity) => AbilityCanTargetEntity(this.player, abilityIndex, entity),
                            args => onEndActiveAbilityTargeting(this.player, abilityIndex, args.target),
                            tgt => onEnterTargetFn(abilityIndex, tgt), onExitTargetFn);
                        break;
                    case CardTargetingStyle.CardInGraveyard:
                        // With a known target player the graveyard case does not drag; otherwise
                        // it drags like the TargetingController case.
                        if (targetPlayer != null) // should already be handled in TargetingController.BeginGraveyardTargeting
                        {
                            eventData.pointerDrag = null;
                            break;
                        }
                        this.BeginActivateAbilityTargeting(0.1f);
                        TargetingController.Instance.StartDragTargeting(GameController.GetActiveController(this),
                            this, TargetingStyle.SpellAbility, true,
                            (entity) => AbilityCanTargetEntity(this.player, abilityIndex, entity),
                            args => onEndActiveAbilityTargeting(this.player, abilityIndex, args.target),
                            tgt => onEnterTargetFn(abilityIndex, tgt), onExitTargetFn);
                        break;
                    // These styles have no board target to drag to.
                    case CardTargetingStyle.None:
                    case CardTargetingStyle.CardInHand:
                        eventData.pointerDrag = null;
                        break;
                    default:
                        XDebug.LogWarning("Unhandled targeting style: {0}", targetingStyle);
                        eventData.pointerDrag = null;
                        break;
                }
                return;
            }
            eventData.pointerDrag = null;
        }

        /// <summary>
        /// Empty because TargetingController follows the pointer once drag targeting starts.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        /// <summary>
        /// Marks the slot as casting. Targeting lines are shown only for actions that are not local
        /// UI actions, when casting arrows are enabled and the card data asks for a targeting line.
        /// </summary>
        public void BeginActivateAbilityTargeting(float animLength, IEnumerable<ISEntity> targets = null, bool isLocalUIAction = false)
        {
            this.Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            if (!isLocalUIAction && GameController.Instance.ShowCastingArrows
                && this.CardData.TargetingLine)
            {
                this.ShowTargetingLines(Player, targets);
            }
        }

        /// <summary>
        /// Reverses BeginActivateAbilityTargeting and also removes any combat preview.
        /// </summary>
        public void EndActivateAbilityTargeting(float animLength)
        {
            this.Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
            TargetingController.Instance.CancelCastingArrows(this.Iid);
            this.hidePreview();
        }

        public void CancelActivateAbilityTargeting()
        {
            EndActivateAbilityTargeting(0.1f);
        }

        /// <summary>
        /// A null target list from the pile selectors means the choice was cancelled. A non-null
        /// list, even an empty one, is performed with the failure callback passed through.
        /// </summary>
        private void OnEndHandTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail)
        {
            if (targets != null)
            {
                PerformActivateAbility(ability, abilityIndex, targets, onFail);
            }
            else
            {
                CancelActivateAbilityTargeting();
            }
        }

        private void OnEndGraveyardTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail)
        {
            if (targets != null)
            {
                PerformActivateAbility(ability, abilityIndex, targets, onFail);
            }
            else
            {
                CancelActivateAbilityTargeting();
            }
        }

        private void OnEndLibraryTargeting(SCardAbility ability, int abilityIndex, List<ActionTarget> targets, Action<string> onFail)
        {
            if (targets != null)
            {
                PerformActivateAbility(ability, abilityIndex, targets, onFail);
            }
            else
            {
                CancelActivateAbilityTargeting();
            }
        }

        /// <summary>
        /// Converts the chosen view entity into an action target and performs with a single target.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, IEntity target)
        {
            PerformActivateAbility(ability, abilityIndex, target.BuildActionTarget());
        }

        /// <summary>
        /// Sets the acting player to whoever controls this object now, builds an activate action
        /// for the simulated modifier and hands it to GamePerformer with the optional failure
        /// callback.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget target, Action<string> onFail = null)
        {
            var sgame = GameController.Instance.SGame;
            var sartifact = GameController.Instance.SGame.GetEntity<SPlayerModifier>(this.Iid);
            if (!XDebug.Verify(sartifact != null))
                return;

            sgame.ActingPlayer = GameController.GetActiveController(this);

            var action = GameAction.BuildActivateAbility(sartifact, target, abilityIndex);
            GamePerformer.Instance.Perform(this.Player, action, true, true, onFail: onFail);
        }

        /// <summary>
        /// Resolves each view entity to its simulated entity. Entities that cannot be found are
        /// reported and dropped, so the action may get fewer targets than were chosen.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail)
        {
            var starget = new List<ISEntity>(targets.Count);
            foreach (var add in targets)
            {
                var is0 = GameController.Instance.SGame.GetEntity(add.Iid);
                if (XDebug.Verify(is0 != null))
                    starget.Add(is0);
            }
            PerformActivateAbility(ability, abilityIndex, starget.ToArray().BuildActionTargets(), onFail);
        }

        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, IEnumerable<ActionTarget> targets, Action<string> onFail)
        {
            PerformActivateAbility(ability, abilityIndex, targets.ToArray(), onFail);
        }

        /// <summary>
        /// Builds the multi-target activate action from this modifier's own action target. Unlike
        /// the single-target overload, it does not set the acting player.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget[] targets, Action<string> onFail)
        {
            var sartifact = GameController.Instance.SGame.GetEntity<SPlayerModifier>(this.Iid);
            if (!XDebug.Verify(sartifact != null))
                return;

            var action = GameAction.BuildActivateAbility(sartifact.BuildActionTarget(), targets, abilityIndex);
            GamePerformer.Instance.Perform(this.player, action, true, true, onFail: onFail);
        }
        #endregion  /// Drag Targeting

        #region ICardContainer
        /// <summary>
        /// The card is held in the card field rather than a logical list, so logical add and remove
        /// do nothing.
        /// </summary>
        void ICardContainer.AddLogical(BaseCard card)
        {
        }

        void ICardContainer.RemoveLogical(BaseCard card)
        {
        }

        /// <summary>
        /// Visually the card sits under the slot's tooltip target, which requires Slot to be set.
        /// </summary>
        void ICardContainer.AddVisual(BaseCard card, int index = -1)
        {
            card.transform.SetParent(this.Slot.TooltipTarget);
        }

        void ICardContainer.RemoveVisual(BaseCard card)
        {
            card.transform.parent = null;
        }

        /// <summary>
        /// The only card this container holds is at index 0; any other card is reported as -1.
        /// </summary>
        int ICardContainer.LogicalIndex(BaseCard card)
        {
            return this.card == card ? 0 : -1;
        }

        int ICardContainer.VisualIndex(BaseCard card)
        {
            return this.card == card ? 0 : -1;
        }
        
        void ICardContainer.Select(BaseCard card, SelectionController selector)
        {
        }

        void ICardContainer.Unselect(BaseCard card, SelectionController selector)
        {
        }

        bool ICardContainer.SelectNext(int dir)
        {
            return false;
        }

        /// <summary>
        /// The card is placed at the slot's tooltip target when there is a slot, otherwise at this
        /// object's transform, always at unit scale.
        /// </summary>
        void ICardContainer.GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            if (this.Slot != null)
                this.Slot.GetTooltipTargetPositionAndRotation(out pos, out rot);
            else
            {
                pos = transform.position;
                rot = transform.rotation;
            }
            sca = Vector3.one;
        }

        void ICardContainer.GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            pos = transform.position;
            rot = transform.rotation;
            // Placeholders use this object's transform with a fixed scale of 70 by 55 by 1.
            sca = new Vector3(70, 55, 1);
        }

        Node ICardContainer.PlaceholderParent => transform;

        #endregion
        
        /// <summary>
        /// Usable only when normal turn actions are allowed for this player, the tutorial permits
        /// it and the simulated modifier exists and reports that it can activate.
        /// </summary>
        public bool CanActivate
        {
            get
            {
                if (!GameController.CanPerformNormalTurnActions(this.player.Index))
                    return false;
                
                if (!TutorialController.CanActivate(this))
                    return false;

                var sgame = GameController.Instance.SGame;
                var instance = sgame.GetEntity<SPlayerModifier>(this.Iid);
                return instance != null && instance.CanActivate(sgame);
            }
        }

        /// <summary>
        /// Updates the card's abilities when a card is held, then rebuilds persistent fx to match.
        /// </summary>
        public void OverwriteAbilities(SAbilities source)
        {
            if (this.Card != null)
                this.Card.OverwriteAbilities(source);
            this.UpdatePersistentFx();
        }


        #region PRESENTATION SEQUENCES
        
        /// <summary>
        /// Values are captured when the step is queued and applied later in the callback. Because
        /// stacked modifiers share a slot, the callback walks the chain at the slot to find the
        /// matching iid. A negative delta plays the damage fx, and a positive one plays the repair
        /// fx when that prefab exists. For example, delta -2 with dur 3 shows 3 and plays damage;
        /// delta 0 only updates the number.
        /// </summary>
        public static void SequenceModifyDurability(SGame sgame, SPlayerModifier sartifact, int delta, int dur, Presentation presentation)
        {
            if (!presentation.IsActive)
                return;

            if (sartifact == null)
                return;
            int playerIndex = sartifact.GetPlayerIdx(sgame);

            var playerLockIid = sgame.GetPlayer(playerIndex).Iid;
            var artifactIid = sartifact.Iid;
            var slotIndex = sartifact.SlotIndex;
            var maxdur = sartifact.MaxDurability;

            var duration = 0.5f;
            presentation.Sequence(playerLockIid, PresentationChannel.PlayerModifiers, 0, duration, () =>
            {
                if (XDebug.Verify(GameController.Instance.Players.IsValidIdx(playerIndex)))
                {
                    var controller = GameController.GetPlayer(playerIndex);
                    if (controller != null && XDebug.Verify(controller.PlayerModifierSlots != null)
                        && XDebug.Verify(controller.PlayerModifierSlots.IsValidIdx(slotIndex))
                        && XDebug.Verify(controller.PlayerModifiers != null)
                        && XDebug.Verify(controller.PlayerModifiers.IsValidIdx(slotIndex)))
                    {
                        var artifact = controller.GetPlayerModifier(slotIndex);
                        while (artifact != null && artifact.HasCard)
                        {
                            if (artifact.Iid == artifactIid)
                            {
                                artifact.UpdateDurability(dur, maxdur);

                                if (delta < 0)
                                {
                                    FxRoot.PlayFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.ArtifactDamageFx, new FxParams(artifact, artifact));
                                }
                                else if (delta > 0 && GlobalSingleton<GameDatabase>.Instance.prefabs.ArtifactRepairFx != null)
                                {
                                    FxRoot.PlayFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.ArtifactRepairFx, new FxParams(artifact, artifact));
                                }
                            }

                            artifact = artifact.SubEntity as PlayerModifier;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Each listed iid is looked up directly. A visible modifier gets its durability text set
        /// to 0 when it has durability, plus the generic destroy fx when requested. It is then
        /// banished or sent to the graveyard with its recorded abilities. The player's modifiers
        /// are shifted once after the whole list.
        /// </summary>
        public static void SequenceDestroyPlayerModifier(SGame sgame, int playerIndex, List<SPlayerModifier.PlayerModifierToDestroy> toDestroy, bool banish, Presentation presentation, bool playGenericDestroyFx = false)
        {
            if (!presentation.IsActive)
                return;

            if (toDestroy == null || toDestroy.Count <= 0)
                return;

            var playerLockIid = sgame.GetPlayer(playerIndex).Iid;

            var duration = 0.5f;
            presentation.Sequence(playerLockIid, PresentationChannel.PlayerModifiers, 0, duration, () =>
            {
                if (!XDebug.Verify(GameController.Instance.Players.IsValidIdx(playerIndex)))
                    return;

                var controller = GameController.GetPlayer(playerIndex);
                if (!XDebug.Verify(controller != null && controller.PlayerModifierSlots != null && controller.PlayerModifiers != null))
                    return;

                foreach (var info in toDestroy)
                {
                    var artifact = GameController.Instance.TryGetObject<PlayerModifier>(info.iid);
                    if (XDebug.Verify(artifact != null && artifact.Iid == info.iid)
                        && XDebug.Verify(artifact.PlayerIdx == playerIndex))
                    {
                        if (artifact.isActiveAndEnabled)
                        {
                            if (artifact.HasDurability)
                            {
                                artifact.DurabilityText.text = "0";
                            }

                            if (playGenericDestroyFx)
                                FxRoot.PlayFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.ArtifactDestroyFx, new FxParams(artifact, artifact));
                        }

                        if (banish)
                            artifact.BanishFromGame();
                        else
                            artifact.SendToGraveyard(info.abilities);
                    }
                }

                controller.ShiftPlayerModifiers();
            });
        }

        /// <summary>
        /// Nothing happens when the presentation is inactive. Otherwise it blocks the player's
        /// modifier channel and every channel of the card for 0.1 seconds, and queues a step that
        /// places the modifier in the slot once the card object exists.
        /// </summary>
        public static void SequenceAddPlayerModifier(IID iid, IID cardIid, SPlayer splayer, int slotIndex, Presentation presentation)
        {
            if (!XDebug.Verify(splayer != null && presentation != null))
                return;

            if (presentation.IsActive)
            {
                int playerIndex = splayer.Index;
                float duration = 0.1f;
                
                presentation.Block(splayer.Iid, PresentationChannel.PlayerModifiers, 0, duration);
                presentation.Block(cardIid, PresentationChannel.All, 0, duration);

                presentation.Sequence(iid, PresentationChannel.All, 0, duration, () =>
                {
                    if (!XDebug.Verify(GameController.Instance.Players.IsValidIdx(playerIndex)))
                        return;

                    var controller = GameController.GetPlayer(playerIndex);
                    var card = GameController.Instance.GetObject<BaseCard>(cardIid);
                    if (XDebug.Verify(controller != null)
                        && XDebug.Verify(card != null))
                    {
                        controller.SetPlayerModifier(iid, cardIid, slotIndex);
                    }
                });
            }
        }

        #endregion


        /// <summary>
        /// A Card is recorded with the tracker as banished, revealed to all players, before the
        /// normal removal runs.
        /// </summary>
        public void BanishFromGame()
        {
            if (this.card != null)
            {
                var card0 = this.card as Card;
                if (card0 != null)
                {
                    GameController.TrackCard(card0.OwnerIndex, card0.OwnerIndex, card0.Iid, card0.CardGuid, card0.BurnState, card0.CardFlags, GameController.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
                }
            }

            this.RemoveFromGame();
        }

        /// <summary>
        /// Clears this object's fx, asks the owning player to destroy this modifier, then removes a
        /// Card from the game.
        /// </summary>
        public void RemoveFromGame()
        {
            FxUtil.RemoveAllFxs(ref this.persistentFxs);
            FxUtil.RemoveAllFxs(ref this.hoverFxs);

            if (this.player != null)
            {
                this.player.DestroyPlayerModifier(this);
            }

            if (this.card != null)
            {
                var card0 = this.card as Card;
                if (card0 != null)
                {
                    card0.RemoveFromGame();
                }
            }
        }

        /// <summary>
        /// Detaches the card from this container. The tooltip is hidden and, unless the card is
        /// zoom-locked, the card is shown at this modifier's position; then zoom tracking is
        /// released.
        /// </summary>
        private void removeCard()
        {
            this.ShowCardTooltip(false);

            if (!this.card.ZoomLocked)
            {
                this.card.ShowCard(ignoreEffectiveZoom: false);
                this.card.SetPosition(transform.position);
            }

            this.card.SetContainerZoomAware(null);
        }

        /// <summary>
        /// Same teardown as RemoveFromGame, but for a Card the final abilities are written before
        /// the card goes to the graveyard, so it carries them there.
        /// </summary>
        public void SendToGraveyard(SAbilities abilities)
        {
            FxUtil.RemoveAllFxs(ref this.persistentFxs);
            FxUtil.RemoveAllFxs(ref this.hoverFxs);

            if (this.player != null)
            {
                this.player.DestroyPlayerModifier(this);
            }

            if (this.card != null)
            {
                var card0 = this.card as Card;
                if (card0 != null)
                {
                    this.OverwriteAbilities(abilities);
                    removeCard();
                    card0.SendToGraveyard();
                }
            }
        }

        /// <summary>
        /// Removes the modifier from the player's slots and shifts the remaining ones. Unless
        /// zoom-locked, the card is shown at this position. The card then takes the post-return
        /// abilities, is set up again and is released from this container.
        /// </summary>
        public void ReturnFromPlay(SAbilities postReturnAbilities)
        {
            this.ShowCardTooltip(false);
            
            this.Player.DestroyPlayerModifier(this);
            this.Player.ShiftPlayerModifiers();
            if (!this.card.ZoomLocked)
            {
                if (XDebug.Verify(this.card.gameObject != null))
                {
                    this.card.ShowCard(ignoreEffectiveZoom: false);
                    this.card.SetPosition(transform.position);
                }
            }
            this.OverwriteAbilities(postReturnAbilities);
            this.Card.Setup();
            this.Card.SetContainerZoomAware(null);
        }
        

        /// <summary>
        /// Moves the modifier from one controller's slot to another. A stacked sub-modifier left
        /// behind is reactivated and put in the old slot; the old controller's modifiers are then
        /// shifted. The moved modifier takes the new action flag, energy and abilities, and its
        /// stack is rebuilt from newSubEntity, which is parented under it and hidden.
        /// </summary>
        public static void StealArtifact(int oldControllerIndex, int newControllerIndex, int slotIndex, IID iid, SAbilities abilities,
            bool action, int energy, IID newSubEntityIid, IID subPlayerModifierIid, SAbilities subPlayerModifierAbilities)
        {
            var oldController = GameController.GetPlayer(oldControllerIndex);
            var newController = GameController.GetPlayer(newControllerIndex);
            var artifact = GameController.Instance.GetObject<PlayerModifier>(iid);
            var newSubEntity = GameController.Instance.TryGetObject<PlayerModifier>(newSubEntityIid);
            if (XDebug.Verify(artifact != null && oldController != null && newController != null
                && artifact.PlayerIdx == oldControllerIndex))
            {
                PlayerModifier subPlayerModifier = null;
                if (subPlayerModifierIid.IsValid)
                {
                    subPlayerModifier = GameController.Instance.GetObject<PlayerModifier>(subPlayerModifierIid);
                    if (subPlayerModifier != null)
                    {
                        subPlayerModifier.SetActive(true);
                        subPlayerModifier.OverwriteAbilities(subPlayerModifierAbilities);
                    }
                }

                // When the destination slot already holds a modifier that becomes the stolen one's
                // sub-entity, the slot is emptied before placement.
                if (newSubEntity != null)
                    newController.SetPlayerModifier(null, slotIndex);

                var oldSlotIndex = artifact.Slot.SlotIndex;
                oldController.SetPlayerModifier(null, oldSlotIndex);
                newController.SetPlayerModifier(artifact, slotIndex);
                // The old slot is cleared first so the artifact can move, then refilled with the
                // revealed sub-modifier, or left empty when there is none.
                oldController.SetPlayerModifier(subPlayerModifier, oldSlotIndex);
                oldController.ShiftPlayerModifiers();
                artifact.UpdateHasAction(action);
                artifact.UpdateEnergy(energy);
                artifact.Player.UpdateCreatureActionIndicators();
                artifact.Player.UpdatePlayerModifierActionIndicators();
                artifact.OverwriteAbilities(abilities);
                artifact.SubEntity = null;
                if (newSubEntity != null)
                {
                    artifact.SubEntity = newSubEntity;
                    newSubEntity.transform.SetParent(artifact.transform);
                    newSubEntity.SetActive(false);
                }
                artifact.UpdateStackCount();
            }
        }



        /// <summary>
        /// Compares before and after simulations. A stealth creature gives an unknown text. A
        /// missing after-state becomes bounce if the card is in its owner's hand or library, death
        /// if in the graveyard, otherwise banish. A changed card GUID shows transform. A durability
        /// loss always shows, and a gain only with showPositive: 4→1 shows -3 and 2→5 shows +3,
        /// while an unchanged value shows nothing. Not alive shows death.
        /// </summary>
        public void ShowCombatPreview(SGame beforeSGame, SPlayerModifier before, SGame afterSGame, SPlayerModifier after, bool showPositive, bool stealthCreatureExists)
        {
            if (stealthCreatureExists)
            {
                this.ShowCombatPreviewText(Localization.Get("CombatPreviewUnknown"));
                return;
            }

            BrisaTec.IID oldiid = before.SCard.Iid;
            var bcontroller = before.SCard.owner;

            if (after == null)
            {
                var a = afterSGame.GetPlayer(bcontroller);
                if (a != null)
                {
                    if (a.hand.FindIndex(ii => ii.Iid == oldiid) >= 0
                        || a.Library.Contains(oldiid))
                    {
                        ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.CombatPreviewBounce);
                        return;
                    }
                    else if (a.Graveyard.Contains(oldiid))
                    {
                        ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.Death);
                        return;
                    }
                }

                ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.Banish);
                return;
            }
            else if (after.IsAlive)
            {
                if (before.SCard.CardData.guid != after.SCard.CardData.guid)
                {
                    ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.Transform);
                    return;
                }
                else
                {
                    int durDelta = after.Durability - before.Durability;

                    if (durDelta < 0
                        || (durDelta > 0 && showPositive))
                    {
                        ShowCombatPreviewText((durDelta > 0 ? "+" : "")+durDelta);
                        return;
                    }
                }
            }
            else
            {
                ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.Death);
            }
        }

        /// <summary>
        /// The text object is created once under CombatPreviewTarget and reused. Its local position
        /// starts from the prefab's position and is raised by half the computed text height along
        /// its rotated up axis, so the text grows from its base.
        /// </summary>
        void ShowCombatPreviewText(string text)
        {
            var prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CombatPreviewText;
            if (this.combatPreviewText == null)
            {
                this.combatPreviewText = UnityEngine.Object.Instantiate(prefab, this.CombatPreviewTarget, false);
            }

            this.combatPreviewText.gameObject.layer = Layers.AboveOverlay;
            this.combatPreviewText.Text = text;
            this.combatPreviewText.ComputeTypogenicTextHeight(out float textHeight);
            this.combatPreviewText.transform.localPosition = prefab.transform.position + (this.combatPreviewText.transform.localRotation * new Vector3(0, textHeight / 2, 0));
            this.combatPreviewText.gameObject.SetActive(true);

            LerpToggle.TryEnable(combatPreviewText.GetComponent<LerpToggleTypogenic>(), true, this.combatPreviewDisableFrame != Time.frameCount);
        }

        /// <summary>
        /// Creates the symbol once under CombatPreviewTarget and returns the cached instance
        /// afterwards.
        /// </summary>
        MeshRenderer GetOrCreateCombatPreviewSymbol()
        {
            if (this.combatPreviewSymbol == null)
            {
                this.combatPreviewSymbol = UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CombatPreviewSymbol, this.CombatPreviewTarget, false);
            }
            return this.combatPreviewSymbol;
        }

        /// <summary>
        /// Swaps the symbol's material for the chosen outcome and raises it to the AboveOverlay
        /// layer before showing it.
        /// </summary>
        void ShowCombatPreviewSymbol(Material material)
        {
            var symbol = this.GetOrCreateCombatPreviewSymbol();
            symbol.gameObject.layer = Layers.AboveOverlay;
            symbol.material = material;
            LerpToggle.TryEnable(this.combatPreviewSymbol.GetComponent<LerpToggleMesh>(), true, this.combatPreviewDisableFrame != Time.frameCount);
            symbol.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides whichever preview objects exist and records the frame, which the show methods
        /// compare against.
        /// </summary>
        public void HideCombatPreview()
        {
            if (this.combatPreviewText != null)
                this.combatPreviewText.gameObject.SetActive(false);

            if (this.combatPreviewSymbol != null)
                this.combatPreviewSymbol.gameObject.SetActive(false);

            this.combatPreviewDisableFrame = Time.frameCount;
        }
        

        /// <summary>
        /// Falls back to UnknownPlayerModifier and GUID.Invalid when no card is held.
        /// </summary>
        public override string ToString()
        { 
            var name = "UnknownPlayerModifier";
            var guid = GUID.Invalid;
            if (this.card != null)
            {
                name = card.Name;
                guid = card.CardGuid;
            }
            return $"PlayerModifier({name}[{guid}])@{iid}";
        }
    }
}
