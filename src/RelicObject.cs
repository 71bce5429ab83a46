/*
 * Represents a relic in play as a one-slot card container for a single PathCard, tying its
 * selection, tooltip and zoom to pointer events. Init stores the owner, id and tooltip anchor,
 * registers the relic with GameController and makes itself the card's zoom-aware container.
 * OnDestroy hides the tooltip and unregisters by id. The card field is assigned only in
 * AddLogical, so members that read it depend on that call having happened. Hovering selects the
 * relic and shows a delayed tooltip, leaving unselects it and hides the tooltip, and clicking
 * selects it and zooms the card; after an unzoom, onUnzoom restores the tooltip or shows the card
 * again.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public abstract class RelicObject : Entity, IEntity, ICardContainer, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISelectableObject, IZoomableObject
    {
        /// <summary>
        /// Stays Invalid until Init succeeds, so OnDestroy on an uninitialised relic unregisters
        /// IID.Invalid.
        /// </summary>
        private IID iid = IID.Invalid;

        #region Unity callbacks

        protected virtual void Start()
        {
        }

        #endregion

        #region interface

        public virtual void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
        {
            // On a failed check nothing is stored, registered or activated.
            if (!XDebug.Verify(player != null && card != null))
            {
                return;
            }

            owner = player;
            this.iid = iid;

            // Without a target the anchor stays unset, and AddVisual then parents the card to
            // nothing.
            if (XDebug.Verify(tooltipTarget != null))
            {
                cardTooltipTarget = tooltipTarget;
            }

            GameController.AddEntity(this);

            gameObject.SetActive(true);
            // The card argument is not stored here; the card field comes only from AddLogical.
            card.SetContainerZoomAware(this, 0);
        }

        public virtual void OnDestroy()
        {
            CardTooltipController.Hide(this, true);
            GameController.RemoveEntity(Iid);
        }

        public override IEntity IEntity => this;

        #endregion

        private Player    owner;
        private PathCard  card;
        private Transform cardTooltipTarget;

        public IID    Iid        => iid;
        public string Desc       => $"{Name}[{Iid}]";
        /// <summary>
        /// Reads owner through Controller, so this needs Init to have run first.
        /// </summary>
        public int    PlayerIdx  => Controller.Index;
        public bool   HasCard    => true;
        public BaseCard Card       => card;
        public GUID     CardGuid   => Card != null ? Card.CardGuid : GUID.Invalid;
        public CardData CardData    => Card?.CardData;
        public int      Lane        => -1;
        /// <summary>
        /// Dereferences Card directly, so it needs a card added through AddLogical.
        /// </summary>
        public SAbilities Abilities => Card.Abilities;

        public ActionTarget.Type ActionTargetType
        {
            get
            {
                // A missing card, or a card whose type is not Path, makes the relic count as a
                // Power target.
                if (CardData == null || CardData.type != CardType.Path)
                {
                    return ActionTarget.Type.Power;
                }

                return ActionTarget.Type.Path;
            }
        }

        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.BuildRelic(this);
        }

        public MonoBehaviour ToMonoBehaviour() { return this; }

        public Transform Transform => transform;
        public string    Name      => CardData?.name ?? string.Empty;
        public Player    Controller => owner;
        public Player    Owner      => owner;

        Transform ICardContainer.transform => transform;

        /// <summary>
        /// These flags mirror the held card's state and are all false while no card is held.
        /// </summary>
        private bool Zoomed    => Card != null && Card.Zoomed;
        private bool Zooming   => Card != null && Card.Zooming;
        private bool Unzooming => Card != null && Card.Unzooming;
        private bool Idle      => Card != null && Card.InPlay;
        private bool pointerInside;

        #region ICardContainer_V2

        public void AddLogical(BaseCard baseCard)
        {
            // Only PathCards are accepted; any other card fails the check and leaves the held card
            // unchanged, while a second valid card replaces the first.
            PathCard pathCard = baseCard as PathCard;
            if (!XDebug.Verify(pathCard != null))
            {
                return;
            }

            card = pathCard;
        }

        /// <summary>
        /// Leaves the card field set; only AddLogical changes it.
        /// </summary>
        public void RemoveLogical(BaseCard card)
        {
        }

        public void Select(BaseCard card, SelectionController selector)
        {
        }

        public void Unselect(BaseCard card, SelectionController selector)
        {
        }

        public bool SelectNext(int dir)
        {
            return false;
        }

        /// <summary>
        /// One slot only: the held card is at 0 and any other card gives -1, so with card A held,
        /// LogicalIndex(B) returns -1.
        /// </summary>
        public int LogicalIndex(BaseCard card)
        {
            if (this.card != card)
            {
                return -1;
            }

            return 0;
        }

        public int VisualIndex(BaseCard card)
        {
            if (this.card != card)
            {
                return -1;
            }

            return 0;
        }

        public Transform PlaceholderParent => cardTooltipTarget;

        public void AddVisual(BaseCard card, int index)
        {
            // The card must already be held logically and name this relic as its visual container;
            // index is ignored because there is a single slot.
            if (!XDebug.Verify(card != null && (object)card.VisualContainer == this && Card == card))
            {
                return;
            }

            card.transform.SetParent(cardTooltipTarget);
        }

        public void RemoveVisual(BaseCard card)
        {
            if (!XDebug.Verify(card != null && (object)card.VisualContainer == this && Card == card))
            {
                return;
            }

            // Detaching with a null parent moves the card to the scene root.
            Card.transform.SetParent(null);
        }

        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            CardTooltipController.GetCardPosition(card, cardTooltipTarget, out pos, out rot, out sca);
        }

        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            // A failed check does not stop the call, so the placeholder's card is passed on as it
            // is.
            XDebug.Verify(placeholder.card != null);
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        public void Unzoom(BaseCard card)
        {
            if (XDebug.Verify(card != null && card == Card))
            {
                Unzoom();
            }
        }

        #endregion

        #region IZoomableObject

        public bool IsZoomed => Zoomed;

        public bool CanBeZoomed()   => Idle;
        /// <summary>
        /// True during the zoom animation as well, so a zoom can be reversed before it finishes.
        /// </summary>
        public bool CanBeUnzoomed() => Zooming || Zoomed;

        #endregion

        #region ISelectableObject

        public bool IsSelectable(SelectionController controller)
        {
            return true;
        }

        public virtual void OnSelected(SelectionController controller)
        {
        }

        public virtual void OnUnselected(SelectionController controller)
        {
        }

        #endregion

        #region pointer

        /// <summary>
        /// Default relics and cards whose data is marked Hide get no tooltip, selection or zoom.
        /// </summary>
        private bool allowTooltipCard => card != null && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.CardGuid) && !card.CardData.Hide;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
            {
                return;
            }

            // Set before the tooltip check so the delayed-tooltip condition and onUnzoom can see
            // the hover.
            pointerInside = true;

            // Skipped while the owner's hand holds the pointer, so a card being handled there is
            // not interrupted.
            if (allowTooltipCard && !Owner.Hand.PointerCaptured)
            {
                // switch to highlight mode
                SelectionController.FrontPlayer.TrySelect(this);

                ShowCardTooltip(true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
            {
                return;
            }

            if (allowTooltipCard)
            {
                // While zoomed the relic stays selected; Unzoom handles what follows.
                if (GameController.Instance != null && !Zoomed)
                {
                    SelectionController.FrontPlayer.Unselect(this);
                }

                ShowCardTooltip(false);
            }

            // Cleared only after hiding, even for relics that never showed a tooltip.
            pointerInside = false;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
            {
                return;
            }

            if (allowTooltipCard)
            {
                SelectionController.FrontPlayer.TrySelect(this);

                Zoom();
            }
        }

        #endregion

        protected void ShowCardTooltip(bool show, bool lerp = true)
        {
            if (show)
            {
                // The condition reads pointerInside and Zoomed when the controller evaluates it,
                // not when the call is made.
                CardTooltipController.ShowDelayed(this, cardTooltipTarget, card, false, () => pointerInside && !Zoomed, true, true);
            }
            else
            {
                CardTooltipController.Hide(this, lerp);
            }
        }

        #region zoom

        public void Zoom()
        {
            // Hides the tooltip first so it does not overlap the zoomed card; card is non-null
            // here when reached from a click because allowTooltipCard checked it.
            ShowCardTooltip(false);

            card.Zoom();
        }

        public void Unzoom()
        {
            if (XDebug.Verify(card != null))
            {
                // Returns the card to InPlay on the Default layer and runs onUnzoom when done.
                card.Unzoom(CardState.InPlay, Layers.Default, false, onUnzoom);
            }
        }

        private void onUnzoom()
        {
            // A pointer still over the relic gets the tooltip back; otherwise the card is shown
            // again with zero delay.
            if (pointerInside)
            {
                // restore card tooltip
                ShowCardTooltip(true);
            }
            else
            {
                if (XDebug.Verify(card != null && card.gameObject != null))
                {
                    card.ShowCard(0f, true);
                }
            }
        }

        #endregion

        #region updates

        public virtual void UpdateEnergy(int energy)
        {
            // Energy is written before UpdateText so the refreshed text shows the new value; both
            // need a held card.
            card.Energy = energy;
            card.UpdateText(null);
        }

        /// <summary>
        /// Empty hooks for subclasses.
        /// </summary>
        public virtual void UpdateHasAction(bool hasAction)
        {
        }

        public virtual void UpdateFreeActivations(int freeActivations)
        {
        }

        public void OverwriteAbilities(SAbilities source)
        {
            // Without a held card the new abilities are dropped with no error.
            if (Card != null)
            {
                Card.OverwriteAbilities(source);
            }
        }

        #endregion
    }
}
