/*
 * Lets the player choose one path relic and one power relic as the deck's player modifiers, using
 * two RelicSelectionScroll lists. InstantiateAndShow creates the panel hidden and links it to the
 * DeckEditorUi. Start then sets up the scrolls and buttons, registers the RelicSelection modal
 * state with a callback that hides the panel, and shows it. OK writes both selections to the deck
 * editor when they changed, and both buttons close the panel by clearing the modal state. Zooming
 * a card from either list turns off scrolling on both lists and shows an overlay until the card
 * returns.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class RelicSelectionPanel : XPanel
    {
        public RelicSelectionScroll PathsScroll;
        public RelicSelectionScroll PowersScroll;

        public GameObject ZoomOverlay;

        public Transform ZoomTarget;

        public ProxyButton OkButton;
        public ProxyButton CancelButton;

        public Margin DefaultScrollViewMargin;
        public Vector2 DefaultCardCell;

        public ParticleSystem NewCardVfx;
        public MObject SelectSound;
        public MObject PressSound;
        public MObject ReleaseSound;
        public MObject HoverSound;

        /// <summary>
        /// These forwarding properties return null, or false for AllowPhantom, until a DeckEditorUi
        /// has been set by InstantiateAndShow.
        /// </summary>
        public HashSet<GUID> Relics => DeckEditor != null ? DeckEditor.Relics : null;

        public Deck Deck => DeckEditor != null ? DeckEditor.Deck : null;

        public CardFilters Filter => DeckEditor != null ? DeckEditor.CollectionUi.Filters : null;

        public bool AllowPhantom => DeckEditor != null ? DeckEditor.AllowOverInclude : false;

        private BaseEditorCard zoomedCard = null;

        private DeckEditorUi DeckEditor = null;

        public static RelicSelectionPanel InstantiateAndShow(DeckEditorUi deckEditorUi, bool immediate = false)
        {
            if (!XDebug.Verify(deckEditorUi != null && deckEditorUi.RelicSelectionPanelPrefab != null && deckEditorUi.LoadInParent != null))
            {
                return null;
            }

            // The panel is hidden at once and then activated, so its Start can run. Start performs
            // the visible, animated Show.
            RelicSelectionPanel relicSelectionPanel = Instantiate(deckEditorUi.RelicSelectionPanelPrefab, deckEditorUi.LoadInParent);

            if (!XDebug.Verify(relicSelectionPanel != null))
            {
                return null;
            }

            relicSelectionPanel.DeckEditor = deckEditorUi;
            relicSelectionPanel.Hide(true);
            relicSelectionPanel.gameObject.SetActive(true);

            return relicSelectionPanel;
        }

        private void init()
        {
            if (XDebug.Verify(PathsScroll != null))
            {
                PathsScroll.Init(this, CardType.Path);
                // The path list's selection arrow points left and the power list's points right.
                PathsScroll.PathCardSelectionArrowDirectionFlags = EditorPathCardGraphic.SelectionArrowDirectionFlags.Left;
            }

            if (XDebug.Verify(PowersScroll != null))
            {
                PowersScroll.Init(this, CardType.Power);
                PowersScroll.PathCardSelectionArrowDirectionFlags = EditorPathCardGraphic.SelectionArrowDirectionFlags.Right;
            }

            ProxyButton.VerifySetButtonClickHandler(OkButton, clickOk);
            ProxyButton.VerifySetButtonClickHandler(CancelButton, clickCancel);
        }

        protected override void Start()
        {
            init();

            // The modal state is registered only when it is not already active, so an existing
            // RelicSelection state is not replaced. Clearing the state runs its callback, which
            // hides the panel.
            if (!ModalStates.Instance.IsActive(ModalState.RelicSelection))
            {
                ModalStates.Instance.Set(ModalState.RelicSelection, this, () => Hide(false));
            }

            if (ZoomOverlay != null)
            {
                ZoomOverlay.SetActive(false);
            }

            Show(false);
        }

        public override void Show(bool immediate = false)
        {
            // Both lists refresh their selection every time the panel is shown, so they reflect
            // the deck's current state.
            base.Show(immediate);

            if (XDebug.Verify(PathsScroll != null))
            {
                PathsScroll.RefreshSelection();
            }

            if (XDebug.Verify(PowersScroll != null))
            {
                PowersScroll.RefreshSelection();
            }
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
        }

        private void hide()
        {
            // The panel is not hidden directly here. Hiding is left to the callback registered
            // with the modal state in Start.
            ModalStates.Instance.Clear(ModalState.RelicSelection);
        }

        private void clickOk()
        {
            // Both lists must have a selection. The deck editor is only updated when either GUID
            // differs from the deck's current one, and the list is always ordered path first, then
            // power.
            if (XDebug.Verify(PathsScroll.SelectedCard != null && PowersScroll.SelectedCard != null))
            {
                if (XDebug.Verify(Deck != null))
                {
                    if (Deck.PathPlayerModifier != PathsScroll.SelectedCard.Guid || Deck.PowerPlayerModifier != PowersScroll.SelectedCard.Guid)
                    {
                        DeckEditor.SetPlayerModifiers(new List<GUID>() {PathsScroll.SelectedCard.Guid, PowersScroll.SelectedCard.Guid});
                    }
                }
            }

            // The panel closes whether or not anything was written, so pressing OK with a missing
            // selection acts like Cancel.
            hide();
        }

        private void clickCancel()
        {
            hide();
        }

        public void Zoom(BaseEditorCard baseCard)
        {
            if (baseCard.CanBeZoomed())
            {
                // Scrolling is turned off on both lists, not just the zoomed card's list. The
                // overlay is shown so a click on it can send the card back.
                PathsScroll.DisableScrolling();
                PowersScroll.DisableScrolling();

                if (ZoomOverlay != null)
                {
                    ZoomOverlay.SetActive(true);
                }

                zoomedCard = baseCard;

                // The start position and scale are captured so the unzoom step can return the card
                // to them. The rotation it returns to is the panel's own.
                Vector3 originalPosition = baseCard.transform.position;
                Vector3 originalScale = baseCard.transform.lossyScale;

                ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () => unzoom(baseCard, originalPosition, originalScale));

                baseCard.SetActive(true);
                baseCard.Zoom(ZoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed);
            }
        }

        public void OnClickZoomOverlay()
        {
            if (zoomedCard != null && zoomedCard.CanBeUnzoomed())
            {
                ModalStates.Instance.Clear(ModalState.CardZoom);
            }
            else if (ModalStates.Instance.IsActive(ModalState.Gallery))
            {
                SceneSingleton<GalleryController>.Instance.GalleryEnd();
            }
        }

        private void unzoom(BaseEditorCard card, Vector3 pos, Vector3 sca)
        {
            card.Unzoom(pos, this.transform.rotation, sca, GameDatabase.Instance.uiData.EditorUnzoomSpeed, b => onUnzoomed(card));
        }

        private void onUnzoomed(BaseEditorCard card)
        {
            // The card's own container is notified first, so the list it came from can restore its
            // state. The lists' scrolling is then enabled again, and they re-check the card under
            // the pointer so hover highlighting matches where the pointer now is.
            card.container.OnUnzoomed(card);
            card.SetActive(false);
            zoomedCard = null;

            if (ZoomOverlay != null)
            {
                ZoomOverlay.SetActive(false);
            }

            PathsScroll.EnableScrolling();
            PathsScroll.RefreshCardUnderPointer();

            PowersScroll.EnableScrolling();
            PowersScroll.RefreshCardUnderPointer();
        }

        private void OnGUI()
        {
            if (Event.current.type == EventType.ScrollWheel)
            {
                // Scrolling the wheel back returns a zoomed card, or ends an active gallery when
                // the card cannot be unzoomed.
                if (Input.GetAxis("Mouse ScrollWheel") < 0)
                {
                    if (zoomedCard != null && zoomedCard.CanBeUnzoomed())
                    {
                        ModalStates.Instance.Clear(ModalState.CardZoom);
                    }
                    else if (ModalStates.Instance.IsActive(ModalState.Gallery))
                    {
                        SceneSingleton<GalleryController>.Instance.GalleryEnd();
                    }
                }
            }

            //| Not going to bother with mouse wheel zoom here //|
        }
    }
}
