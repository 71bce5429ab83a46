using System;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Slugs show a card compactly in deck lists. The slug owns a copy of the card (Card),
    /// parented under it and kept hidden until it is zoomed. SourceCard is the card of the grid
    /// view the slug stands for (null when the slug was made from card data only). Pointer and
    /// drag events go to SlugContainer with the slug.
    /// </summary>
    public class BaseCardSlug : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public Image Art;
        public Image Background;
        public Canvas Canvas;
        public TextMeshProUGUI Name;
        public GameObject FocusHighlight;

        protected Material artMaterialInstance;

        public BaseEditorCard Card { get; protected set; }
        public BaseEditorCard SourceCard { get; protected set; }
        public CardData CardData { get; protected set; }
        public ISlugContainer SlugContainer { get; set; }
        public bool IsFocused { get; private set; }
        public bool IsZoomed { get; private set; }

        public bool IsPathSlug
        {
            get { return CardData != null && (CardData.type == CardType.Path || CardData.type == CardType.Power); }
        }

        /// <summary>
        /// Height over width of the art strip.
        /// </summary>
        public virtual float ArtInverseAspectRatio
        {
            get { return GameDatabase.Instance.uiData.SlugArtInverseAspectRatio; }
        }

        /// <summary>
        /// Makes the slug's card copy. Subclasses pick the prefab (editor card or path card).
        /// </summary>
        public virtual BaseEditorCard InstantiateCard(CardData cardData)
        {
            return EditorCard.InstantiateEditorCard(cardData.IsFullArt, transform);
        }

        /// <summary>
        /// Sets the slug up from card data alone: a single owned copy, no source card.
        /// </summary>
        public void Init(CardData cardData)
        {
            if (!XDebug.Verify(cardData != null))
                return;

            SourceCard = null;
            BaseEditorCard card = createCard(cardData, new EditorCardInfo(cardData.guid, 1, true, true, false), null);
            Card = card;
            if (card != null)
                Init(card);
            else
                initFrom(cardData, null);
        }

        /// <summary>
        /// Sets the slug up for a card of a grid view: the slug's copy takes the card's counts,
        /// ownership and phantom state. Subclasses extend this; it also runs for the slug's own
        /// copy when the slug is made from card data.
        /// </summary>
        public virtual void Init(BaseEditorCard baseCard)
        {
            if (!XDebug.Verify(baseCard != null && baseCard.CardData != null))
                return;

            // The slug's own copy (Init from card data) stands for no grid card.
            if (baseCard == Card)
            {
                initFrom(baseCard.CardData, baseCard);
                return;
            }

            if (SourceCard != baseCard || Card == null || CardData != baseCard.CardData)
            {
                CardData cardData = baseCard.CardData;
                EditorCardInfo source = baseCard.info;
                EditorCardInfo info = new EditorCardInfo(cardData.guid, source != null ? source.Count : 1u,
                    baseCard.IsOwned, baseCard.AllowGallery, baseCard.Phantom);
                if (source != null)
                {
                    info.CountInDeck = source.CountInDeck;
                    info.CountInCollection = source.CountInCollection;
                    info.isNew = source.isNew;
                    info.index = source.index;
                }
                SourceCard = baseCard;
                initFrom(cardData, createCard(cardData, info, baseCard.container));
            }
        }

        private BaseEditorCard createCard(CardData cardData, EditorCardInfo info, IEditorCardContainer container)
        {
            if (Card != null && Card.CardData == cardData)
            {
                Card.info = info;
                Card.container = container;
                Card.Setup(true);
                return Card;
            }

            if (Card != null)
            {
                Destroy(Card.gameObject);
                Card = null;
            }

            BaseEditorCard card = InstantiateCard(cardData);
            if (!XDebug.Verify(card != null))
                return null;

            card.info = info;
            card.container = container;
            card.transform.localPosition = Vector3.zero;
            card.SetState(BaseEditorCard.State.Idle);
            card.Setup(true);
            card.gameObject.SetActive(false);
            return card;
        }

        private void initFrom(CardData cardData, BaseEditorCard card)
        {
            CardData = cardData;
            Card = card;

            if (Name != null)
            {
                string name = Localization.Get(cardData.name);
                Name.text = string.IsNullOrEmpty(name) ? cardData.name : name;
            }

            Vector3 cardSize = card != null ? card.CardSize : GameDatabase.UiData.CardSize;
            adjustCardSize(ref cardSize);

            setupArt();
        }

        /// <summary>
        /// Fits the slug to the card: by default the slug's height follows its width and a path
        /// slug's art strip ratio (a power slug, its art square, is a path slug's size, as the draft
        /// gives both one cell), and cardSize is scaled to the slug's width. Slugs with their own
        /// layout size override this with nothing.
        /// </summary>
        protected virtual void adjustCardSize(ref Vector3 cardSize)
        {
            RectTransform rectTransform = transform as RectTransform;
            if (rectTransform == null || cardSize.x <= 0f)
                return;

            float width = rectTransform.rect.width;
            if (width <= 0f)
                return;

            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, width * GameDatabase.Instance.uiData.PathSlugArtInverseAspectRatio);
            cardSize *= width / cardSize.x;
        }

        private void setupArt()
        {
            if (Art == null || CardData == null)
                return;

            if (artMaterialInstance == null && Art.material != null)
            {
                // Each slug gets its own art material so count masks and greying stay per slug.
                artMaterialInstance = new Material(Art.material);
                Art.material = artMaterialInstance;
            }

            if (artMaterialInstance != null && CardData.art.IsValid)
            {
                Texture2D texture = CardUtil.LoadTexture(CardData.art, ArtTextureQuality.Default);
                if (texture != null)
                {
                    artMaterialInstance.SetTexture("_MainTex", texture);
                    ArtDatabase.Instance.SetMaterialTextureOffsetScale(artMaterialInstance, texture, CardData.art, ArtInverseAspectRatio);
                }
            }
        }

        /// <summary>
        /// Re-applies the art and makes the Image rebuild with it.
        /// </summary>
        public void Redraw()
        {
            setupArt();

            if (Art != null)
            {
                bool enabled = Art.enabled;
                Art.enabled = false;
                Art.enabled = enabled;
            }
        }

        public bool ContainsPoint(Vector3 screenPoint)
        {
            RectTransform rectTransform = transform as RectTransform;
            if (rectTransform == null || !isActiveAndEnabled)
                return false;

            Camera camera = null;
            // A nested canvas (the slug's own, its list's) is drawn as its root canvas is.
            Canvas canvas = (Canvas != null ? Canvas : GetComponentInParent<Canvas>())?.rootCanvas;
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                camera = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;

            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, screenPoint, camera);
        }

        #region Focus
        public void Focus()
        {
            Focus(true);
        }

        public void Unfocus()
        {
            Focus(false);
        }

        /// <summary>
        /// Focusing tells the container which slug now has focus (the container unfocuses the
        /// previous one). The card's tooltips follow the focus.
        /// </summary>
        public void Focus(bool value)
        {
            if (value && SlugContainer != null)
            {
                if (!SlugContainer.CanFocus)
                    return;
                SlugContainer.SetFocusSlug(this);
            }

            IsFocused = value;
            if (FocusHighlight != null)
                FocusHighlight.SetActive(value);
        }
        #endregion

        #region Zoom
        /// <summary>
        /// Shows the slug's card at the slug and zooms it onto zoomTarget. Returns the zoomed card
        /// (null when the slug has none).
        /// </summary>
        public BaseEditorCard Zoom(Transform zoomTarget, CardInfoPanel cardInfoPanel, float zoomTime, Action<BaseEditorCard, bool> onZoom)
        {
            BaseEditorCard card = Card;
            if (!XDebug.Verify(card != null && zoomTarget != null))
                return null;

            IsZoomed = true;
            card.transform.localPosition = Vector3.zero;
            card.gameObject.SetActive(true);
            card.Zoom(zoomTarget, cardInfoPanel, zoomTime, b =>
            {
                if (onZoom != null)
                    onZoom(card, b);
            });
            return card;
        }

        /// <summary>
        /// Sends the card back into the slug, then hides it and calls OnUnzoomed.
        /// </summary>
        public void Unzoom()
        {
            BaseEditorCard card = Card;
            if (card == null || !IsZoomed)
                return;

            Vector3 position = transform.position;
            Vector3 scale = card.transform.parent != null
                ? Vector3.Scale(card.transform.parent.lossyScale, card.transform.localScale)
                : card.transform.lossyScale;
            float time = GameDatabase.Instance.uiData.EditorUnzoomSpeed;

            card.Unzoom(position, transform.rotation, scale, time, b =>
            {
                IsZoomed = false;
                if (card != null)
                {
                    card.transform.localPosition = Vector3.zero;
                    card.gameObject.SetActive(false);
                }
                OnUnzoomed();
            });
        }

        public virtual void OnUnzoomed()
        {
        }
        #endregion

        #region Pointer events
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (SlugContainer != null)
                SlugContainer.OnPointerEnter(eventData, this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (SlugContainer != null)
                SlugContainer.OnPointerExit(eventData, this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (SlugContainer != null)
                SlugContainer.OnPointerClick(eventData, this);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
                SlugContainer.OnInitializePotentialDrag(eventData, this);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
                SlugContainer.OnBeginDrag(eventData, this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
                SlugContainer.OnDrag(eventData, this);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
                SlugContainer.OnEndDrag(eventData, this);
        }
        #endregion

        /// <summary>
        /// Called by the subclasses' OnDestroy: frees the per-slug art material.
        /// </summary>
        protected void onDestroy()
        {
            if (artMaterialInstance != null)
            {
                Destroy(artMaterialInstance);
                artMaterialInstance = null;
            }
            if (SlugContainer != null && IsFocused)
                SlugContainer.SetFocusSlug(null);
        }
    }
}
