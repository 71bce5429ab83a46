/*
 * Runs a modal card-selection wheel. A caller sets it up while it is Inactive (ClearValues, then
 * TargetingMode, ControlFlags, validators and title), and Show moves the given cards into the
 * scroll content, flies them in, and switches to Active once no card is still animating, showing
 * the chosen buttons. While Active, Update tracks the pointer to hover cards through the
 * controlling player's SelectionController, and clicks select or toggle cards by TargetingMode and
 * raise SelectionChanged. Closing by button, cancel, overlay end or scroll-down restores the cards
 * and snapshots the card and selection lists for OnClose handlers. It then empties everything and
 * deactivates, so state cycles Inactive, AnimatingIn, Active, AnimatingOut and back to Inactive.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using Moona;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Layers = BrisaTec.Ccg.Layers;
using static BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Acts only as a visual container: the logical add and remove calls just log errors and
    /// LogicalIndex returns -1, so each card keeps its own logical container while it is shown
    /// here.
    /// </summary>
    public class CardWheel : MonoBehaviour, ICardContainer, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        public Canvas Canvas; // The canvas this wheel renders to
        public CardWheelScroll CardScroll;
        public RectTransform Background;  // The background
        public RectTransform TitleBackground;  // The title background
        public RectTransform ButtonBackground;  // The button background
        public TypogenicText TitleTextTypogenic;  // Displays the title of the wheel (for mulligan that's the "You have 7 cards. Mulligan?")
        public Text LeftLabel;
        public Text RightLabel;
        public float AnimateBetweenCardDelay;
        public float Interval = 235f; // How tall the cards are.
        public float AnimateInTime = 0.3f;
        public float RearrangeTime = 0.1f;
        public Vector3 CardScale = new Vector3(192f, 192f, 100f);

        // Transform parameters
        public float Side = 1.0f;
        public float RMult = 0.5f;  // Also hurts to change this very much.
        public float XSplay = 2f;  // Change these two at your own risk.
        public float ZSplay = 0.5f;

        /// <summary>
        /// Squared speed below which an undragged scroll is stopped in Update; it is compared with
        /// velocity.sqrMagnitude, so 0.01 corresponds to a speed of 0.1.
        /// </summary>
        public float VelocityThreshold = 0.01f;

        public ProxyButton OkayButton;
        public ProxyButton CancelButton;
        public ProxyButton Custom0Button;
        public ProxyButton Custom1Button;
        public ProxyButton Custom2Button;
        /// <summary>
        /// Returns null when the clicked card may be targeted, or an error message that showError
        /// displays; a null delegate lets every card be targeted.
        /// </summary>
        public Func<Card, string> CanTarget;
        public TypogenicText ErrorText;
        public float ErrorTextFadeSec;
        public float ErrorTextFadeDelaySec;
        public Color ErrorTextColor;

        /// <summary>
        /// When set, each validator decides whether its button is interactable; when null, the
        /// button is enabled whenever the controlling player's UI is enabled. The matching
        /// On...ValidatorChanged method must be called to evaluate it again.
        /// </summary>
        public Func<bool> IsOkayValid;
        public Func<bool> IsCustom0Valid;
        public Func<bool> IsCustom1Valid;
        public Func<bool> IsCustom2Valid;

        public int ReferenceWidth = 1600;
        public int ReferenceHeight = 1000;
        public int IdealWidth = 1600;
        /// <summary>
        /// Live selection in pick order; Toggle mode evicts from index 0 once TargetsMax is
        /// reached, so the oldest pick goes first.
        /// </summary>
        private readonly List<Card> selectedCards = new List<Card>();
        private bool overlayEnabled = true;
        /// <summary>
        /// Decides both whether TryCancel may close the wheel and which modal state the wheel
        /// registers under.
        /// </summary>
        private bool overlayClickCancels = true;

        private bool isDragging;
        private TargetingMode targetingMode;
        private CardWheelControlFlags controlFlags;
        /// <summary>
        /// Invoked for each card just before its fly-in starts, in wheel order.
        /// </summary>
        public Action<Card> OnBeginAnimateCard;
        /// <summary>
        /// Yields the button fields; HideButtons walks this sequence to deactivate each of them.
        /// </summary>
        public IEnumerable<ProxyButton> Buttons
        {
            get
            {
                yield return OkayButton;
                yield return CancelButton;
                yield return Custom0Button;
                yield return Custom1Button;
                yield return Custom2Button;
                yield return Custom2Button;
            }
        }

        /// <summary>
        /// Canvases re-layered while a card zoom or the settings menu is open, each with its
        /// original values, so RestoreOverriddenCanvasSortingLayers can put them back.
        /// </summary>
        private readonly List<OverriddenCanvasSortingLayer> OverriddenCanvasSortingLayers = new List<OverriddenCanvasSortingLayer>();

        /// <summary>
        /// How does the card wheel react to targeting selection?
        /// </summary>
        public TargetingMode TargetingMode
        {
            get { return targetingMode; }
            set
            {
                // The assignment happens only when Verify returns true, so a change made while the
                // wheel is showing is dropped and the old mode is kept.
                if (Verify(Inactive, "Must be setup before adding cards"))
                {
                    targetingMode = value;
                }
            }
        }

        /// <summary>
        /// In Toggle mode, the most cards that may be selected at once; 0 or less means no limit.
        /// Unlike the other setup properties, this setter has no state guard.
        /// </summary>
        public int TargetsMax { get; set; }

        /// <summary>
        /// What buttons are made visible in the wheel.
        /// </summary>
        public CardWheelControlFlags ControlFlags
        {
            get { return controlFlags; }
            set
            {
                if (Verify(Inactive, "Must be setup before adding cards"))
                {
                    controlFlags = value;
                }
            }
        }

        /// <summary>
        /// Gets or starts the chain of events when a selection changes. Use the Event arguments to get additional information.
        /// </summary>
        public event EventHandler<CardWheelSelectionChangedArgs> SelectionChanged;

        /// <summary>
        /// Gets the currently selected cards.
        /// </summary>
        public IEnumerable<Card> SelectedCards
        {
            get
            {
                // Reads the snapshot taken during close, not the live list. It is non-null only
                // while OnClose handlers run and is null at every other time.
                return resultSelectedCards;
            }
        }

        /// <summary>
        /// Gets the first selected card.
        /// </summary>
        public Card SelectedCardFirst
        {
            get { return resultSelectedCards == null || resultSelectedCards.Count <= 0 ? null : resultSelectedCards[0]; }
        }

        /// <summary>
        /// Gets the number of selected cards.
        /// </summary>
        public int SelectedCardCount
        {
            get { return resultSelectedCards == null ? 0 : resultSelectedCards.Count; }
        }

        /// <summary>
        /// Gets the number of selected cards being tracked by the card wheel controller.
        /// </summary>
        public int InternalSelectedCardCount
        {
            // Counts the live selection, so it is meaningful while the wheel is open, unlike
            // SelectedCardCount.
            get { return selectedCards.Count; }
        }

        /// <summary>
        /// Returns true if a card is selected.
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public bool IsSelected(Card card)
        {
            return resultSelectedCards != null && resultSelectedCards.Contains(card);
        }


        /// <summary>
        /// Gets the cards under control in the wheel.
        /// </summary>
        public IEnumerable<Card> Cards
        {
            get { return resultCards; }
        }

        /// <summary>
        /// Gets the number of cards under control.
        /// </summary>
        public int CardCount
        {
            // Reads resultCards with no null check; resultCards is assigned only while OnClose
            // handlers run.
            get { return resultCards.Count; }
        }

        /// <summary>
        /// Returns true if the indicated card is in the card wheel.
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public bool IsInCardWheel(Card card)
        {
            // Checks the live list and also requires AnimatingIn or Active, so a card counts as
            // outside the wheel once closing has begun.
            return IsActive && cards.IndexOf(card) >= 0;
        }

        public bool IsDragging
        {
            get { return isDragging; }
        }

        public bool OverlayEnabled
        {
            get { return overlayEnabled; }
        }

        /// <summary>
        /// Setting a null or empty title hides the title background as well.
        /// </summary>
        public string TitleTextLocalized
        {
            get { return TitleTextTypogenic.Text; }
            set
            {
                TitleTextTypogenic.Text = value;
                if (Verify(TitleBackground != null))
                {
                    TitleBackground.gameObject.SetActive(!string.IsNullOrEmpty(value));
                }
            }
        }

        /// <summary>
        /// Gets or sets the event chain to call when the card wheel is closing. Provides information about why the card wheel closed.
        /// </summary>
        public event EventHandler<SelectionEventArgs> OnClose;
        public event EventHandler OnAnimatedIn;
        public bool OverlayClickCancels
        {
            get { return overlayClickCancels; }
            set
            {
                if (Verify(Inactive, "Must be setup before adding cards"))
                {
                    overlayClickCancels = value;
                }
            }
        }

        /// <summary>
        /// Who undertakes selection event changes.
        /// </summary>
        private SelectionController SelectionController
        {
            // Hover selection goes through the controlling player, so ControllingPlayer must be
            // non-null whenever the pointer is tracked.
            get { return ControllingPlayer.SelectionController; }
        }

        public CardWheelType CardWheelType { get; private set; }

        /// <summary>
        /// The player who last interacted with the cards in the wheel.
        /// </summary>
        // If one player draws a spell you will need to change this variable
        // before you can click on it. Just change it to the player you want
        // to influence a card in the wheel.
        public Player ControllingPlayer;

        /// <summary>
        /// While true, AddCard only reports whether the card is already present, without adding it
        /// or rearranging.
        /// </summary>
        bool initializing;

        State state = State.Inactive;

        /// <summary>
        /// Live cards in wheel order; a card's index here is its visual index and its slot in
        /// CardScroll. Null until the first Show.
        /// </summary>
        internal List<Card> cards;
        /// <summary>
        /// Copies made in CloseNoClearModal for OnClose handlers and set back to null right after
        /// those handlers run.
        /// </summary>
        private List<Card> resultSelectedCards;
        private List<Card> resultCards;
        /// <summary>
        /// Last mouse position seen by Update; it is compared each frame so hover work runs only on
        /// movement, and it is reused when the wheel becomes Active.
        /// </summary>
        private Vector3 lastPointerPosition;
        /// <summary>
        /// Optional predicate from Show; AddCard accepts only cards that pass it.
        /// </summary>
        private Func<Card, bool> sourceFilter;
        /// <summary>
        /// The canvas on Background, if any; it is included among the canvases re-layered during a
        /// zoom.
        /// </summary>
        private Canvas backgroundCanvas;
        /// <summary>
        /// Flags handed to OnClose handlers.
        /// </summary>
        private CardWheelControlFlags CloseReason;
        /// <summary>
        /// Set by rearrange and cleared by checkReady once no card is animating; pointer hover is
        /// ignored while it is set.
        /// </summary>
        private bool rearranging;
        /// <summary>
        /// Time of the last init, read by the overlay click action.
        /// </summary>
        private float initTime;
        /// <summary>
        /// Screen size that ScaleWidth last applied; 0 at first, so the first check always resizes.
        /// </summary>
        protected int screenWidth;
        protected int screenHeight;

        public bool IsActive
        {
            get { return state == State.Active || state == State.AnimatingIn; }
        }
        bool AnimatingIn
        {
            get { return state == State.AnimatingIn; }
        }
        public bool Active
        {
            get { return state == State.Active; }
        }
        bool AnimatingOut
        {
            get { return state == State.AnimatingOut; }
        }
        public bool Inactive
        {
            get { return state == State.Inactive; }
        }

        /// <summary>
        /// Cancellable wheels register as CardWheel, and the rest as CardWheelModal.
        /// </summary>
        ModalState ModalState
        {
            get { return OverlayClickCancels ? ModalState.CardWheel : ModalState.CardWheelModal; }
        }

        /// <summary>
        /// Gets the container of the cards provided to the card wheel. This isn't necessarily the LogicalContainer.
        /// </summary>
        public ICardContainer Source
        {
            get; private set;
        }

        /// <summary>
        /// Gives CardScroll its back reference during Awake, ahead of Start.
        /// </summary>
        void Awake()
        {
            if (Verify(CardScroll != null))
            {
                CardScroll.Init(this);
            }
        }

        void Start()
        {
            // Hides a wheel that starts without having been shown; if Show already ran, cards is
            // set and the wheel stays visible.
            if (cards == null)
            {
                gameObject.SetActive(false);
            }

            if (Verify(Background != null))
            {
                backgroundCanvas = Background.GetComponent<Canvas>(); // Can be null
            }
        }

        /// <summary>
        /// Each frame it damps leftover scroll, resizes on screen changes, waits for animations to
        /// settle, and then handles pointer hover and the scroll-down gesture.
        /// </summary>
        void Update()
        {
            // Stop when velocity gets so slow it's undetectable
            if (isDragging == false && CardScroll != null)
            {
                if (CardScroll.velocity.sqrMagnitude < VelocityThreshold)
                {
                    CardScroll.velocity = Vector2.zero;
                }
            }

            // ScaleWidth returns true only when the screen size changed and the canvas was
            // resized, so the layout is recomputed just then.
            if (ScaleWidth())
            {
                if (Verify(CardScroll != null) && cards != null)
                {
                    CardScroll.Rearrange();
                }
            }

            // Until every card has finished animating, hover and scroll input are skipped;
            // checkReady also performs the AnimatingIn to Active switch.
            if (rearranging || AnimatingIn)
            {
                if (!checkReady())
                {
                    return;
                }
            }

            if (!Application.isFocused)
            {
                return;
            }

            // Hover and scroll-to-close are suspended while a card is zoomed.
            if (!ModalStates.Instance.IsActive(BrisaTec.Ccg.ModalState.CardZoom))
            {
                // If the application doesn't have focus cursor events continue to generate

                Vector3 pos = Input.mousePosition;
                // Only pointer movement triggers hover selection, so a still pointer keeps the
                // current selection.
                if (lastPointerPosition != pos)
                {
                    lastPointerPosition = pos;

                    OnPointerMove(pos);
                }

                if (Input.GetAxis("Mouse ScrollWheel") < 0) // Scrolling down closes the wheel
                {
                    TryCancel();
                }
            }
        }

        /// <summary>
        /// Returns false while any card that is not zoom-locked is still animating. Once none are
        /// animating, it clears rearranging and, if the wheel was animating in, switches to Active,
        /// shows the buttons and fires OnAnimatedIn.
        /// </summary>
        bool checkReady()
        {
            foreach (Card card in cards)
            {
                // If a card is zoomed, it will stay done until it's released (presumably) causing us to always block until we see the button for unzoom
                if (!card.ZoomLocked && card.Animating)
                {
                    return false;
                }
            }

            rearranging = false;
            if (AnimatingIn)
            {
                state = State.Active;
                // Hover is refreshed here because pointer moves during the fly-in were ignored,
                // since OnPointerMove requires Active.
                UpdateFromMousePosition(lastPointerPosition);
                ShowButtons();
                raiseOnAnimatedIn();
            }

            return true;
        }

        /// <summary>
        /// Resets every setup option, delegate and event subscriber to its default and points
        /// ControllingPlayer back at the game's front player. It works only while Inactive and must
        /// run before the setup properties are set, because it overwrites them.
        /// </summary>
        public void ClearValues()
        {
            if (!Verify(state == State.Inactive, "Invalid state: {0}. Expected Inactive", state))
            {
                return;
            }

            // These go through the guarded setters, which succeed because state is Inactive here.
            TargetingMode = TargetingMode.None;
            TargetsMax = 0;
            ControlFlags = CardWheelControlFlags.None;
            OverlayClickCancels = true;

            TitleTextLocalized = string.Empty;
            OkayButton.Text = Localization.Get("OK");
            CancelButton.Text = Localization.Get("Cancel");

            ErrorText.Text = "";

            IsOkayValid = null;
            IsCustom0Valid = null;
            IsCustom1Valid = null;
            IsCustom2Valid = null;
            CanTarget = null;

            selectedCards.Clear();
            ControllingPlayer = SceneSingleton<GameController>.Instance.FrontPlayer;

            // Subscribers from the previous use are dropped so they cannot fire for the next
            // wheel.
            OnClose = null;
            SelectionChanged = null;
            OnAnimatedIn = null;
            OnBeginAnimateCard = null;
            sourceFilter = null;

            if (Verify(LeftLabel != null && RightLabel != null))
            {
                LeftLabel.gameObject.SetActive(false);
                RightLabel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Starts a session: it records the source, activates the object, soft-resets the game, and
        /// registers the modal overlay with OnOverlayEnd as its end callback. It then copies the
        /// cards, resets the selection and snapshots, hides the buttons, and reparents each card
        /// into the scroll content above the overlay. It returns false and changes nothing unless
        /// the wheel is Inactive and has a CardScroll.
        /// </summary>
        private bool init(CardWheelType wheelType, ICardContainer source, Func<Card, bool> sourceFilter, IEnumerable<Card> cards)
        {
            bool result = false;
            // If the card wheel is inactive
            if (Verify(state == State.Inactive && CardScroll != null))
            {
                Source = source;

                // The card wheel root game object must be active
                gameObject.SetActive(true);

                initTime = Time.time;
                SceneSingleton<GameController>.Instance.SoftReset(GameController.SoftResetStyle.CardWheel);
                // Establish the game overlay and provide the callback when it completes
                ModalStates.Instance.Set(ModalState, this, OnOverlayEnd);

                // The click action reports whether the wheel opened less than
                // DoubleClickTimeSensitivity seconds ago; with 0.3, a click 0.1 s after init gives
                // true and one at 0.5 s gives false. It is registered under CardWheel even when
                // this wheel uses CardWheelModal.
                ModalStates.Instance.SetClickAction(ModalState.CardWheel, () =>
                {
                    return Time.time - initTime < GameDatabase.UiData.DoubleClickTimeSensitivity;
                });

                this.CardWheelType = wheelType;
                // State becomes AnimatingIn before the cards move, so IsInCardWheel already
                // reports them.
                state = State.AnimatingIn;

                this.sourceFilter = sourceFilter;
                // A private copy, so later changes to the caller's sequence do not affect the
                // wheel.
                this.cards = new List<Card>(cards);
                selectedCards.Clear();
                resultCards = null;
                resultSelectedCards = null;

                // Scrolling starts at the left end.
                CardScroll.horizontalNormalizedPosition = 0.0f;

                HideButtons();
                // Resize check before layout; ScaleWidth does nothing when the screen size is
                // unchanged.
                ScaleWidth();

                // Subscribed here and unsubscribed in CloseNoClearModal, so each show adds exactly
                // one handler.
                ModalStates.Instance.Changed += OnModalStatesChanged;

                int layer = Layers.AboveOverlay;

                initializing = true;

                for (int ii = 0; ii < this.cards.Count; ++ii)
                {
                    Card card = this.cards[ii];

                    // Each card's loop index becomes its visual slot, matching the index used
                    // later for its fly-in.
                    card.BeginAnimating();
                    card.SetVisualContainer(this, ii);
                    card.transform.SetParent(CardScroll.content);
                    card.SetLayer(layer);
                    card.SetCastsShadows(true);
                    card.UpdateCastableHighlight();
                }

                // The content size is set once, after all cards are parented.
                CardScroll.SetSize();

                initializing = false;

                // Refreshes the castable highlights of the controlling player's hand after the
                // wheel has taken its cards.
                if (ControllingPlayer != null)
                {
                    ControllingPlayer.Hand.UpdateCastableHighlights();
                }

                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sizes the wheel canvas to cover the camera's visible area at the current aspect ratio.
        /// It returns false and changes nothing when Canvas or its camera is missing, the screen
        /// size is unchanged, or either dimension is zero.
        /// </summary>
        private bool ScaleWidth()
        {
            // Sanity check
            if (!Verify(Canvas != null) ||
                (screenWidth == Screen.width && screenHeight == Screen.height) ||
                (Screen.width == 0 || Screen.height == 0))
            {
                return false;
            }

            Camera worldCamera = Canvas.worldCamera;
            if (!Verify(worldCamera != null))
            {
                return false;
            }

            screenWidth = Screen.width;
            screenHeight = Screen.height;

            // Calculate the native units that the card wheel should take up
            // From https://forum.unity.com/threads/convert-world-space-unit-size-to-screen-size.276710/
            float height;
            if (worldCamera.orthographic)
            {
                height = worldCamera.orthographicSize * 2f;
            }
            else
            {
                // For a perspective camera, the visible height at the wheel's depth is
                // 2·z·tan(fov/2); for example, z = 10 and fov = 60 give 2·10·0.577 ≈ 11.5 units.
                height = 2f * transform.localPosition.z * Mathf.Tan(Mathf.Deg2Rad * worldCamera.fieldOfView * 0.5f);
            }
            // Dividing by the canvas scale converts world units to canvas units; a height of 10 at
            // scale 0.01 becomes 1000, and at a 1600×1000 screen the width becomes 1600.
            height /= Canvas.transform.localScale.x;
            float width = height * screenWidth / screenHeight;

            // Resize the card wheel canvas
            RectTransform rect = Canvas.GetComponent<RectTransform>();
            if (Verify(rect != null))
            {
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }

            return true;
        }

        /// <summary>
        /// Each label is shown with its text when the text is non-empty and hidden otherwise;
        /// leaving out rightLabel hides the right label.
        /// </summary>
        public void SetLeftRightLabels(string leftLabel, string rightLabel = null)
        {
            if (Verify(LeftLabel != null))
            {
                if (!string.IsNullOrEmpty(leftLabel))
                {
                    LeftLabel.gameObject.SetActive(true);
                    LeftLabel.text = leftLabel;
                }
                else
                {
                    LeftLabel.gameObject.SetActive(false);
                }
            }

            if (Verify(RightLabel != null))
            {
                if (!string.IsNullOrEmpty(rightLabel))
                {
                    RightLabel.gameObject.SetActive(true);
                    RightLabel.text = rightLabel;
                }
                else
                {
                    RightLabel.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Builds the title from a localization root key plus a suffix chosen by the target range,
        /// prefixed with the card's localized name and ": " when cardguid is valid. The suffix is
        /// None when targetsMax is 0, Single for exactly 1, Multi when min equals max above 1,
        /// Range when min &gt; 0 differs from max, and Max when min is 0; for example, min 0 and
        /// max 3 give rootKey+"Max" with argument 3.
        /// </summary>
        public void SetInstructions(string rootKey, GUID cardguid, int targetsMin, int targetsMax)
        {
            if (!Verify(!string.IsNullOrEmpty(rootKey)))
            {
                return;
            }

            string instructionKey = rootKey;
            List<object> args = new List<object>();
            string cardName = "";
            if (cardguid != GUID.Invalid)
            {
                CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
                if (Verify(cardData != null))
                {
                    cardName = Localization.Get(cardData.name) + ": ";
                }
            }
            // The None case passes no format arguments.
            if (targetsMax == 0)
            {
                instructionKey = rootKey + "None";
                TitleTextLocalized = Localization.Get(rootKey + "None");
            }
            else if (targetsMin == targetsMax)
            {
                if (targetsMax == 1)
                {
                    instructionKey = rootKey + "Single";
                    args.Add(targetsMin);
                }
                else
                {
                    instructionKey = rootKey + "Multi";
                    args.Add(targetsMin);
                }
            }
            else
            {
                if (targetsMin > 0)
                {
                    instructionKey = rootKey + "Range";
                    args.Add(targetsMin);
                    args.Add(targetsMax);
                }
                else
                {
                    instructionKey = rootKey + "Max";
                    args.Add(targetsMax);
                }
            }

            // When the suffixed key has no entry, it falls back to the root key formatted with
            // both min and max.
            if (Localization.TryGet(instructionKey, out string text))
            {
                TitleTextLocalized = cardName + Localization.GetFormatted(instructionKey, args.ToArray());
            }
            else
            {
                TitleTextLocalized = cardName + Localization.GetFormatted(rootKey, targetsMin, targetsMax);
            }
        }

        /// <summary>
        /// Shows the card wheel with the indicated cards. The delay option works well with hand cards because the player dragging then releasing the card can trip the buttons and exit the wheel.
        /// </summary>
        /// <param name="wheelType"></param>
        /// <param name="cards"></param>
        /// <param name="delay">Option to establish a small delay before animating the moving cards</param>
        public void Show(CardWheelType wheelType, ICardContainer source, IEnumerable<Card> cards, Func<Card, bool> sourceFilter = null, bool delay = false)
        {
            // The sound and the fly-in run only when init succeeded, which needs the wheel to have
            // been Inactive.
            if (init(wheelType, source, sourceFilter, cards))
            {
                MSound card_wheel_open_sound = GlobalSingleton<AudioData>.Instance.GameplayCardWheelOpen;
                if (card_wheel_open_sound != null)
                {
                    card_wheel_open_sound.Play2D(0.0f, -1.0f, 1.0f, 0.0f);
                }

                // The delayed path staggers the starts by AnimateBetweenCardDelay; with 5 cards
                // and 0.05 s, the cards start at 0, 0.05, 0.1, 0.15 and 0.2 s.
                if (delay)
                {
                    StartCoroutine(animateInOverFixedTimeDelay());
                }
                else
                {
                    animateInOverFixedTime();
                }
            }
        }

        /// <summary>
        /// Removes a card from this wheel and rearranges the wheel with the remaining cards.
        /// If the card isn't in the wheel, nothing happens.
        /// If you remove the last card, the wheel is canceled.
        /// </summary>
        /// <param name="card"></param>
        public void RemoveCard(Card card)
        {
            // The card is restored and dropped from the selection before it leaves the list, and a
            // wheel left empty is cancelled rather than rearranged. No SelectionChanged event is
            // raised for the removal.
            restoreCard(card);
            selectedCards.Remove(card);
            cards.Remove(card);

            if (cards.Count > 0)
            {
                rearrange();
            }
            else
            {
                Cancel();
            }
        }

        /// <summary>
        /// Returns true if a card was added, or if the card is already in the wheel.
        /// </summary>
        /// <param name="card"></param>
        public bool AddCard(Card card)
        {
            // A card already present is set up again only if it is no longer parented to the
            // scroll content, and it keeps its index. During init nothing is added, and a card
            // rejected by the filter returns dup. A zoom-locked card is recorded in the list but
            // left where it is, without a rearrange.
            bool dup = IsInCardWheel(card);
            if (!initializing && (!dup || card.transform.parent != CardScroll.content))
            {
                if (sourceFilter == null || sourceFilter(card))
                {
                    // With 4 cards, a new card takes index 4, while a card already present keeps
                    // its existing index.
                    int index = dup ? cards.IndexOf(card) : cards.Count;
                    if (!dup)
                    {
                        cards.Add(card);
                    }
                    if (!card.ZoomLocked)
                    {
                        // Any running animation is stopped before the card is reparented and laid
                        // out again.
                        AnimPath.Cancel(card.gameObject);
                        card.SetVisualContainer(this, index);
                        card.transform.SetParent(CardScroll.content);
                        card.SetLayer(Layers.AboveOverlay);
                        card.SetCastsShadows(true);
                        card.UpdateCastableHighlight();

                        rearrange();
                    }
                    return true;
                }
            }

            return dup;
        }

        /// <summary>
        /// Sets rearranging so Update pauses hover until checkReady sees every card settled.
        /// </summary>
        void rearrange()
        {
            rearranging = true;
            if (Verify(CardScroll != null) && cards != null)
            {
                CardScroll.SetSize();
                CardScroll.Rearrange();
            }
        }

        /// <summary>
        /// Starts every card's fly-in in the same frame; when each path ends,
        /// onAnimateInCardComplete sets that card's state to CardWheel.
        /// </summary>
        void animateInOverFixedTime()
        {
            for (int ii = 0; ii < cards.Count; ++ii)
            {
                Card card = cards[ii];
                if (OnBeginAnimateCard != null)
                {
                    OnBeginAnimateCard(card);
                }

                // The lambda captures the per-iteration local card, so each callback gets its own
                // card.
                CardScroll.RepositionCard(cards[ii], ii, AnimateInTime, true, () => onAnimateInCardComplete(card));
            }
        }

        /// <summary>
        /// Coroutine version that waits AnimateBetweenCardDelay after each card, including the
        /// last.
        /// </summary>
        IEnumerator animateInOverFixedTimeDelay()
        {
            for (int ii = 0; ii < cards.Count; ++ii)
            {
                Card card = cards[ii];
                if (OnBeginAnimateCard != null)
                {
                    OnBeginAnimateCard(card);
                }

                CardScroll.RepositionCard(cards[ii], ii, AnimateInTime, true, () => onAnimateInCardComplete(card));

                yield return new WaitForSeconds(AnimateBetweenCardDelay);
            }
        }

        void onAnimateInCardComplete(Card card)
        {
            card.SetState(CardState.CardWheel);
        }

        /// <summary>
        /// Attempt to close with no selection active, only if OverlayClickCancels is enabled.
        /// </summary>
        public void TryCancel()
        {
            // Cancels only when OverlayClickCancels is on and every card's CardWheel flag is true;
            // if any card reports false, the request is ignored. When cards is still null, nothing
            // blocks the cancel.
            if (OverlayClickCancels)
            {
                bool enabled = true;
                if (cards != null)
                {
                    foreach (Card card in cards)
                    {
                        if (!card.CardWheel)
                        {
                            enabled = false;
                            break;
                        }
                    }
                }

                if (enabled)
                {
                    Cancel();
                }
            }
        }

        /// <summary>
        /// Close with cancel reason.
        /// </summary>
        public void Cancel()
        {
            // Ignored while the wheel is closing or closed, so repeated cancels close only once.
            if (state != State.AnimatingOut && state != State.Inactive)
            {
                Close(CardWheelControlFlags.Cancel);
            }
        }

        /// <summary>
        /// Close as the result of a hard reset. 
        /// </summary>
        public void HardClose()
        {
            // The reason combines Cancel and HardClose, so OnClose handlers can tell a hard close
            // from a normal cancel.
            if (state != State.AnimatingOut && state != State.Inactive)
            {
                Close(CardWheelControlFlags.Cancel | CardWheelControlFlags.HardClose);
            }
        }

        /// <summary>
        /// Closes first and then clears this wheel's modal state. If clearing the modal leads to
        /// OnOverlayEnd, the state is already Inactive and no second close happens.
        /// </summary>
        void Close(CardWheelControlFlags closeReason)
        {
            if (state != State.AnimatingOut && state != State.Inactive)
            {
                CloseNoClearModal(closeReason);
                ModalStates.Instance.Clear(ModalState);
            }
        }

        /// <summary>
        /// Stops any animation and turns the card face back on.
        /// </summary>
        void restoreCard(BaseCard card)
        {
            if (card != null)
            {
                AnimPath.Cancel(card.gameObject);
                card.IsFaceDisabled = false;
                card.UpdateFaceActive(); //sets visual based on enabled & target state
            }
        }

        /// <summary>
        /// OnOverlayEnd calls this directly, so that path closes without clearing the modal; Close
        /// adds the clear afterwards.
        /// </summary>
        void CloseNoClearModal(CardWheelControlFlags closeReason)
        {
            if (state == State.AnimatingOut || state == State.Inactive)
            {
                return;
            }

            MSound card_wheel_close_sound = GlobalSingleton<AudioData>.Instance.GameplayCardWheelClose;
            if (card_wheel_close_sound != null)
            {
                card_wheel_close_sound.Play2D(0.0f, -1.0f, 1.0f, 0.0f);
            }

            // AnimatingOut is set before handlers run, so Close or Cancel calls made from them are
            // ignored.
            state = State.AnimatingOut;

            CloseReason = closeReason;
            foreach (Card card in cards)
            {
                restoreCard(card);
                if (card.VisualContainer == this)
                {
                    card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
                }
            }

            // The snapshots are taken before handlers run so that SelectedCards, Cards and their
            // counts can be read inside OnClose; they are set back to null right after.
            resultCards = new List<Card>(cards);
            resultSelectedCards = new List<Card>(selectedCards);

            RestoreOverriddenCanvasSortingLayers();
            ModalStates.Instance.Changed -= OnModalStatesChanged;

            raiseOnClose();
            cards.Clear();
            resultCards = null;
            selectedCards.Clear();
            resultSelectedCards = null;
            sourceFilter = null;
            // Deactivation and Inactive come last, so an OnClose handler that calls Show still
            // finds AnimatingOut, and init refuses.
            gameObject.SetActive(false);
            state = State.Inactive;
        }

        /// <summary>
        /// Callback registered with the modal overlay in init. It closes without clearing the modal
        /// when the wheel is still open, and refreshes the hand highlights whatever the state.
        /// </summary>
        void OnOverlayEnd()
        {
            switch (state)
            {
                case State.AnimatingIn:
                case State.Active:
                    CloseNoClearModal(CardWheelControlFlags.Cancel);
                    break;
                case State.Inactive:
                    // Setup from a card called something? We don't want to clear the modal we just set.
                    break;
                case State.AnimatingOut:
                    // Changed on card wheel close? Leave it.
                    break;
            }

            if (Verify(ControllingPlayer != null))
            {
                ControllingPlayer.Hand.UpdateCastableHighlights();
            }
        }

        /// <summary>
        /// Logical membership stays with the card's own container; these calls only log.
        /// </summary>
        void ICardContainer.AddLogical(BaseCard card)
        {
            LogError("CardWheel is not a logical contianer");
        }

        void ICardContainer.RemoveLogical(BaseCard card)
        {
            LogError("CardWheel is not a logical contianer");
        }

        public Transform PlaceholderParent
        {
            get { return CardScroll.content; }
        }

        /// <summary>
        /// Accepts only cards whose visual container is already this wheel, and reparents them
        /// keeping their world position.
        /// </summary>
        void ICardContainer.AddVisual(BaseCard card, int index)
        {
            if (Verify(card.VisualContainer == this))
            {
                card.transform.SetParent(CardScroll.content, true);
                rearrange();
            }
        }

        /// <summary>
        /// Detaches the card to the scene root, keeping its world position; it stays in cards until
        /// RemoveCard or a close.
        /// </summary>
        void ICardContainer.RemoveVisual(BaseCard card)
        {
            if (Verify(card != null))
            {
                restoreCard(card);
                card.transform.SetParent(null, true);
            }
        }

        /// <summary>
        /// Hovering only plays a sound; click handlers keep the selection separately in
        /// selectedCards.
        /// </summary>
        void ICardContainer.Select(BaseCard card, SelectionController selector)
        {
            MSound sfx_card_hover_on = GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn;
            if (sfx_card_hover_on == null)
            {
                return;
            }
            sfx_card_hover_on.Play2D(0.0f, -1.0f, 1.0f, 0.0f);
        }

        /// <summary>
        /// Returns false for every direction, so stepping between cards never moves here.
        /// </summary>
        bool ICardContainer.SelectNext(int dir)
        {
            return false;
        }

        void ICardContainer.Unselect(BaseCard card, SelectionController selector)
        {
            MSound sfx_card_hover_off = GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff;
            if (sfx_card_hover_off == null)
            {
                return;
            }
            sfx_card_hover_off.Play2D(0.0f, -1.0f, 1.0f, 0.0f);
        }

        /// <summary>
        /// Passes the card's index in the wheel to CardScroll; a card not in the wheel gives index
        /// -1.
        /// </summary>
        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            CardScroll.GetCardPosition(cards.IndexOf(card as Card), out pos, out rot, out sca);
        }

        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            Verify(placeholder.card != null);
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        /// <summary>
        /// -1 for every card, since the wheel holds no logical order.
        /// </summary>
        public int LogicalIndex(BaseCard card)
        {
            return -1;
        }

        public int VisualIndex(BaseCard card)
        {
            return cards == null ? -1 : cards.IndexOf(card as Card);
        }

        /// <summary>
        /// When the unzoom finishes, the card returns to the CardWheel state, casts shadows again
        /// and drops its placeholder.
        /// </summary>
        public void Unzoom(BaseCard baseCard)
        {
            Card card = baseCard as Card;
            if (Verify(card != null))
            {
                card.Unzoom(Layers.AboveOverlay, false, () =>
                {
                    card.SetState(CardState.CardWheel);
                    card.SetCastsShadows(true);
                    card.DestroyPlaceholder();
                });
            }
        }

        /// <summary>
        /// Returns every card still visually owned by this wheel, setting the given state. With
        /// returnRest, each card goes to its logical container at its logical index, or 0 when it
        /// has none; otherwise it goes to no container. It iterates over a copy so the list can
        /// change during the loop.
        /// </summary>
        public void RemoveAll(CardState returnState, bool returnSelected = true, bool returnRest = true)
        {
            if (cards != null)
            {
                foreach (Card card in new List<Card>(cards))
                {
                    if (card.VisualContainer == this)
                    {
                        card.SetState(returnState);
                        if (returnRest)
                        {
                            int index = card.LogicalContainer == null ? 0 : card.LogicalContainer.LogicalIndex(card);
                            card.SetVisualContainer(card.LogicalContainer, index);
                        }
                        else
                        {
                            card.SetVisualContainer(null, 0);
                        }
                    }
                }
                cards.Clear();
            }
            selectedCards.Clear();
        }

        /// <summary>
        /// Subscribers are removed after one raise, so each handler fires for a single close.
        /// </summary>
        private void raiseOnClose()
        {
            if (OnClose != null)
            {
                OnClose(this, new SelectionEventArgs(CloseReason));
            }
            OnClose = null;
        }

        /// <summary>
        /// Raised once per show with Cancel in the args, after which its subscribers are removed.
        /// </summary>
        private void raiseOnAnimatedIn()
        {
            if (OnAnimatedIn != null)
            {
                OnAnimatedIn(this, new SelectionEventArgs(CardWheelControlFlags.Cancel));
            }
            OnAnimatedIn = null;
        }

        /// <summary>
        /// Hover is ignored until the wheel is Active and while it is rearranging.
        /// </summary>
        void OnPointerMove(Vector3 position)
        {
            if (state != State.Active || rearranging)
            {
                return;
            }

            UpdateFromMousePosition(position);
        }

        /// <summary>
        /// A wheel card under the pointer is hover-selected, and anything else clears the
        /// controlling player's selection.
        /// </summary>
        void UpdateFromMousePosition(Vector3 position)
        {
            Card card = getCardFromScreenPosition(position);
            if (card != null && cards.Contains(card))
            {
                SelectionController.TrySelect(card);
            }
            else
            {
                SelectionController.Clear();
            }
        }

        /// <summary>
        /// Raycasts from the main camera through the mouse and keeps the nearest hit that belongs
        /// to a Card. A hit on a card outside the wheel still counts as nearest but yields null, so
        /// such a card in front hides wheel cards behind it.
        /// </summary>
        Card getCardFromScreenPosition(Vector3 position)
        {
            RaycastHit[] raycasts = Physics.RaycastAll(Camera.main.ScreenPointToRay(Input.mousePosition), float.MaxValue);
            if (raycasts != null)
            {
                float closest = float.MaxValue;
                Card result = null;
                foreach (RaycastHit hit in raycasts)
                {
                    Card card = hit.transform.GetComponentInParent<Card>();
                    if (card != null)
                    {
                        if (VisualIndex(card) < 0)
                        {
                            card = null; // Only return cards in the wheel
                        }

                        if (hit.distance < closest)
                        {
                            result = card;
                            closest = hit.distance;
                        }
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Adds without a duplicate check; the click paths call Clear or test Contains first.
        /// </summary>
        void Select(Card card)
        {
            if (!Verify(VisualIndex(card) >= 0))
            {
                Log("CardWheel.Select() card not in wheel: {0}", card);
                return;
            }

            selectedCards.Add(card);
            card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, true);

            MSound sfx_card_select_on = GlobalSingleton<AudioData>.Instance.GameplayCardSelectOn;
            if (sfx_card_select_on == null)
            {
                return;
            }
            sfx_card_select_on.Play2D(0.0f, -1.0f, 1.0f, 0.0f);
        }

        void SelectAndRaise(Card card)
        {
            if (!Verify(VisualIndex(card) >= 0))
            {
                Log("CardWheel.SelectAndRaise() card not in wheel: {0}", card);
                return;
            }

            Select(card);
            RaiseSelectionAdded(card);
        }

        void Unselect(Card card)
        {
            selectedCards.Remove(card);
            card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);

            MSound sfx_card_select_off = GlobalSingleton<AudioData>.Instance.GameplayCardSelectOff;
            if (sfx_card_select_off == null)
            {
                return;
            }
            sfx_card_select_off.Play2D(0.0f, -1.0f, 1.0f, 0.0f);
        }

        void UnselectAndRaise(Card card)
        {
            Unselect(card);
            RaiseSelectionRemoved(card);
        }

        /// <summary>
        /// Drops the live selection and its highlights without raising events; callers raise their
        /// own.
        /// </summary>
        void Clear()
        {
            foreach (Card card in selectedCards)
            {
                card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
            }
            selectedCards.Clear();
        }

        /// <summary>
        /// Animates the message through two nodes: the full ErrorTextColor over
        /// ErrorTextFadeDelaySec, then a fully transparent copy over ErrorTextFadeSec, with the
        /// scale unchanged.
        /// </summary>
        private void showError(string error)
        {
            ErrorText.Text = error;
            ErrorText.SetColor(ErrorTextColor);
            Color transColor = ErrorTextColor;
            transColor.a = 0.0f;
            AnimPath.Animate(ErrorText.gameObject, new AnimPath.Node[]
            {
                new AnimPath.Node(ErrorTextColor, ErrorText.transform.localScale, ErrorTextFadeDelaySec),
                new AnimPath.Node(transColor, ErrorText.transform.localScale, ErrorTextFadeSec)
            }, null, AnimPath.PathFlags.Default);
        }

        #region EventSystem callbacks
        public void OnPointerClick(PointerEventData eventData)
        {
            if (cards == null)
            {
                return;
            }

            Card card = null;
            // A click that ends a drag is ignored, so scrolling does not pick cards.
            if (!eventData.dragging)
            {
                card = getCardFromScreenPosition(eventData.position);
                if (card != null)
                {
                    if (VisualIndex(card) < 0)
                    {
                        Log("Clicked a card that isn't in the wheel.");
                    }
                    else
                    {
                        switch (TargetingMode)
                        {
                            // In None mode, clicks can only zoom.
                            case TargetingMode.None:
                                {
                                    TryDoubleClickZoom(eventData);
                                }
                                break;
                            case TargetingMode.Single:
                                // In Single mode, a double click zooms instead of selecting.
                                if (!TryDoubleClickZoom(eventData))
                                {
                                    // Just select the one card
                                    if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
                                    {
                                        // hadSelection is true only with more than one prior pick,
                                        // in which case one Reset event stands in for individual
                                        // removes. With zero or one prior pick, a Remove for the
                                        // old card, if any, comes before the Add: prior [A] and a
                                        // click on B give Remove(A) then Add(B).
                                        bool hadSelection = selectedCards.Count > 1;
                                        Card oldSelected = selectedCards.Count > 0 ? selectedCards[0] : null;

                                        string error;
                                        // A null CanTarget result means the card is allowed;
                                        // otherwise the error text is shown.
                                        if (CanTarget == null || (error = CanTarget(card)) == null)
                                        {
                                            Clear();
                                            Select(card);
                                            if (hadSelection)
                                            {
                                                RaiseSelectionReset();
                                            }
                                            else
                                            {
                                                if (oldSelected != null)
                                                {
                                                    RaiseSelectionRemoved(oldSelected); // No need for the raise in this case
                                                }
                                                RaiseSelectionAdded(card);
                                            }
                                        }
                                        else if (error != null)
                                        {
                                            showError(error);
                                        }
                                    }
                                }
                                break;
                            case TargetingMode.Toggle:
                                // Toggling is skipped while a card is zoomed, but the double-click
                                // check below still runs.
                                if (!ModalStates.Instance.IsActive(BrisaTec.Ccg.ModalState.CardZoom))
                                {
                                    // Just toggle the one card
                                    if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
                                    {
                                        break;
                                    }

                                    if (selectedCards.Contains(card))
                                    {
                                        UnselectAndRaise(card);
                                    }
                                    else
                                    {
                                        string error = null;
                                        if (CanTarget == null || (error = CanTarget(card)) == null)
                                        {
                                            // Evicts the oldest picks until there is room; with
                                            // TargetsMax 2, [A, B] and a click on C give Remove(A)
                                            // then Add(C), leaving [B, C].
                                            while (TargetsMax > 0 && selectedCards.Count >= TargetsMax)
                                            {
                                                UnselectAndRaise(selectedCards[0]);
                                            }
                                            SelectAndRaise(card);
                                        }
                                        else
                                        {
                                            showError(error);
                                        }
                                    }
                                }

                                TryDoubleClickZoom(eventData);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the front player's double-click check reports 2 for this card within
        /// DoublePressTimeSensitivity, zooming or unzooming it when possible. It returns false
        /// otherwise, or when there is no game controller or front player.
        /// </summary>
        bool TryDoubleClickZoom(PointerEventData eventData)
        {
            if (!SceneSingleton<GameController>.IsInstantiated || BrisaTec.Ccg.SelectionController.FrontPlayer == null)
            {
                return false;
            }

            Card card = getCardFromScreenPosition(eventData.position);
            if (VisualIndex(card) < 0)
            {
                return false;
            }

            float clickThresholdSec = InputNormalizer.DoublePressTimeSensitivity;
            if (BrisaTec.Ccg.SelectionController.FrontPlayer.CheckDoubleClick(card, clickThresholdSec) == 2)
            {
                if (card.CanBeZoomed())
                {
                    card.Zoom();
                }
                else if (card.CanBeUnzoomed())
                {
                    card.Unzoom();
                }
                return true;
            }
            return false;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerUp(PointerEventData eventData)
        {
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
        }

        /// <summary>
        /// The drag flag only brackets a drag; Update leaves scroll inertia alone while it is set.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            isDragging = true;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            isDragging = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
        }
        #endregion

        /// <summary>
        /// Puts back each recorded canvas's sorting layer, object layer and camera, then empties
        /// the record so a second call does nothing.
        /// </summary>
        private void RestoreOverriddenCanvasSortingLayers()
        {
            foreach (OverriddenCanvasSortingLayer osl in OverriddenCanvasSortingLayers)
            {
                Canvas c = osl.Canvas;
                c.sortingLayerID = osl.OriginalSortingLayer;
                c.gameObject.layer = osl.OriginalLayer;
                c.worldCamera = osl.OriginalCamera;
            }
            OverriddenCanvasSortingLayers.Clear();
        }

        Transform ICardContainer.transform
        {
            get { return base.transform; }
        }

        /// <summary>
        /// The controller decides when the card wheel is forcibly closed as the result of another action, i.e. a targeting state.
        /// </summary>
        public bool CloseOnSoftReset()
        {
            return CardWheelType != CardWheelType.Undefined && CardWheelType != CardWheelType.LibraryZoom;
        }

        /// <summary>
        /// When a card zoom or the settings menu opens, canvases under the wheel that sort on their
        /// own (override sorting, root canvases, or the background canvas) are recorded and moved
        /// to the Default layer, the Default sorting layer and the main camera, and the whole
        /// hierarchy goes to Default. When it closes, the hierarchy returns to AboveOverlay and the
        /// canvases are restored.
        /// </summary>
        private void OnModalStatesChanged(object sender, ModalStateChangedArgs args)
        {
            ModalState state = args.State;

            switch (state)
            {
                case BrisaTec.Ccg.ModalState.CardZoom:
                case BrisaTec.Ccg.ModalState.SettingsMenu:
                    if (args.Set)
                    {
                        // A set keeps a canvas that matches more than one condition from being
                        // recorded twice.
                        HashSet<Canvas> changedCanvases = new HashSet<Canvas>();
                        foreach (Canvas canvas in GetComponentsInChildren<Canvas>(true))
                        {
                            if (canvas.overrideSorting || canvas.isRootCanvas || canvas == backgroundCanvas)
                            {
                                changedCanvases.Add(canvas);
                            }
                        }

                        foreach (Canvas canvas in changedCanvases)
                        {
                            OverriddenCanvasSortingLayers.Add(new OverriddenCanvasSortingLayer(canvas));
                            canvas.gameObject.layer = Layers.Default;
                            canvas.sortingLayerName = "Default";
                            canvas.worldCamera = Camera.main;
                        }

                        CcgUtil.SetLayerRecursively(gameObject, Layers.Default);
                    }
                    else
                    {
                        CcgUtil.SetLayerRecursively(gameObject, Layers.AboveOverlay);
                        RestoreOverriddenCanvasSortingLayers();
                    }
                    break;
            }

            // On any CardZoom change, the controlling player's selected card is put back above the
            // overlay; this runs after the recursive layer change above, so it wins.
            if (args.State == ModalState.CardZoom)
            {
                Card card = SelectionController.SelectedObject as Card;
                if (card != null)
                {
                    card.SetLayer(Layers.AboveOverlay);
                }
            }
        }

        void HideButtons()
        {
            if (Verify(ButtonBackground != null))
            {
                ButtonBackground.gameObject.SetActive(false);
            }

            foreach (ProxyButton b in Buttons)
            {
                b.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Activates the Ok, Custom0, Custom1, Custom2 and Cancel buttons as ControlFlags select
        /// them, re-running each validator except Cancel's. The background is shown only when at
        /// least one button is chosen.
        /// </summary>
        void ShowButtons()
        {
            // Setup the control buttons
            HideButtons();
            bool showButtons = false;
            List<ProxyButton> buttonOrder = new List<ProxyButton>();
            if ((ControlFlags & CardWheelControlFlags.Ok) != 0)
            {
                buttonOrder.Add(OkayButton);
                OnOkayValidatorChanged();
                showButtons = true;
            }

            if ((ControlFlags & CardWheelControlFlags.Custom0) != 0)
            {
                buttonOrder.Add(Custom0Button);
                OnCustom0ValidatorChanged();
                showButtons = true;
            }

            if ((ControlFlags & CardWheelControlFlags.Custom1) != 0)
            {
                buttonOrder.Add(Custom1Button);
                OnCustom1ValidatorChanged();
                showButtons = true;
            }

            if ((ControlFlags & CardWheelControlFlags.Custom2) != 0)
            {
                buttonOrder.Add(Custom2Button);
                OnCustom2ValidatorChanged();
                showButtons = true;
            }

            if ((ControlFlags & CardWheelControlFlags.Cancel) != 0)
            {
                buttonOrder.Add(CancelButton);
                showButtons = true;
            }

            if (showButtons)
            {
                if (Verify(ButtonBackground != null))
                {
                    ButtonBackground.gameObject.SetActive(true);
                }
            }

            for (int ii = 0; ii < buttonOrder.Count; ++ii)
            {
                buttonOrder[ii].gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Button handlers ignore clicks while the controlling player is missing or its UI is
        /// disabled.
        /// </summary>
        public void OnOkayClicked()
        {
            if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
            {
                Close(CardWheelControlFlags.Ok);
            }
        }

        public void OnCancelClicked()
        {
            if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
            {
                Cancel();
            }
        }

        public void OnCustom0Clicked()
        {
            if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
            {
                Close(CardWheelControlFlags.Custom0);
            }
        }

        public void OnCustom1Clicked()
        {
            if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
            {
                Close(CardWheelControlFlags.Custom1);
            }
        }

        public void OnCustom2Clicked()
        {
            if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
            {
                Close(CardWheelControlFlags.Custom2);
            }
        }

        /// <summary>
        /// Call this whenever the condition behind IsOkayValid may have changed; ShowButtons calls
        /// it when the wheel becomes Active.
        /// </summary>
        public void OnOkayValidatorChanged()
        {
            OkayButton.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled && (IsOkayValid == null || IsOkayValid());
        }

        public void OnCustom0ValidatorChanged()
        {
            Custom0Button.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled && (IsCustom0Valid == null || IsCustom0Valid());
        }

        public void OnCustom1ValidatorChanged()
        {
            Custom1Button.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled && (IsCustom1Valid == null || IsCustom1Valid());
        }

        public void OnCustom2ValidatorChanged()
        {
            Custom2Button.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled && (IsCustom2Valid == null || IsCustom2Valid());
        }

        /// <summary>
        /// Reset args carry no card, and they still pass through the UI-enabled check in
        /// RaiseSelectionChanged.
        /// </summary>
        void RaiseSelectionReset()
        {
            RaiseSelectionChanged(CardWheelSelectionChangedArgs.Reset());
        }

        /// <summary>
        /// The index is the card's current position in cards.
        /// </summary>
        void RaiseSelectionRemoved(Card card)
        {
            if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
            {
                return;
            }

            int index = VisualIndex(card);
            if (!Verify(index >= 0))
            {
                LogWarning("RaiseSelectionRemoved() invalid card index: {0}", index);
            }
            RaiseSelectionChanged(CardWheelSelectionChangedArgs.Remove(card, index));
        }

        /// <summary>
        /// Not raised for a card outside the wheel.
        /// </summary>
        void RaiseSelectionAdded(Card card)
        {
            if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
            {
                return;
            }

            int index = VisualIndex(card);
            if (!Verify(index >= 0))
            {
                LogWarning("RaiseSelectionAdded() invalid card index: {0}", index);
                return;
            }

            RaiseSelectionChanged(CardWheelSelectionChangedArgs.Add(card, index));
        }

        /// <summary>
        /// Every selection event is suppressed while the controlling player is missing or its UI is
        /// disabled.
        /// </summary>
        void RaiseSelectionChanged(CardWheelSelectionChangedArgs args)
        {
            if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
            {
                return;
            }

            if (SelectionChanged != null)
            {
                SelectionChanged(this, args);
            }
        }

        /// <summary>
        /// Carries the close reason to OnClose handlers, and Cancel to OnAnimatedIn handlers.
        /// </summary>
        public class SelectionEventArgs : EventArgs
        {
            public readonly CardWheelControlFlags SelectionControlFlags;

            public SelectionEventArgs(CardWheelControlFlags selectionControlFlags)
            {
                SelectionControlFlags = selectionControlFlags;
            }
        }

        /// <summary>
        /// Lifecycle of the wheel; only Inactive accepts setup and Show.
        /// </summary>
        enum State
        {
            Inactive,
            AnimatingIn,
            Active,
            AnimatingOut
        }

        /// <summary>
        /// Original sorting layer, object layer and camera, captured before a canvas is re-layered
        /// for a zoom.
        /// </summary>
        private struct OverriddenCanvasSortingLayer
        {
            public readonly Canvas Canvas;
            public readonly int OriginalSortingLayer;
            public readonly int OriginalLayer;
            public readonly Camera OriginalCamera;

            public OverriddenCanvasSortingLayer(Canvas canvas)
            {
                Canvas = canvas;
                OriginalLayer = canvas.gameObject.layer;
                OriginalSortingLayer = canvas.sortingLayerID;
                OriginalCamera = canvas.worldCamera;
            }
        }
    }
}
