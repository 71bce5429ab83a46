/*
 * Drives the cardback picker, which edits one component of a deck cardback at a time: the
 * background material or the trim. Show sets which component is edited and fills the scroll view.
 * The list starts with a default entry, then the unlocked cardbacks of that type, then the locked
 * ones. Selecting an unlocked entry makes it the current cardback, updates the preview and
 * refreshes the favorite toggle. Toggling favorite sends a SetOptionMessage and re-enables the
 * toggle when the reply arrives. Every selection, locked or not, rewrites the caption, which for a
 * locked cardback can include how many matches unlock it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CardbackSelectionUi : MonoBehaviour
    {
        public CardbackScrollView ScrollView;
        public CardbackSlug CardbackSlugPrefab;
        public CardbackSlug PreviewSlug;
        public LerpToggleCanvasGroup FavoriteCanvasToggle;
        public XToggle FavoriteToggle;
        public Text FavoriteText;
        public Text CardbackCaption;

        /// <summary>
        /// Full cardback being edited, holding both components; only the component chosen by
        /// currentCardbackType is changed by this picker.
        /// </summary>
        private DeckCardback currentCardback;
        /// <summary>
        /// Chooses which component the list, favorite toggle and caption refer to (Background or
        /// Trim).
        /// </summary>
        private CardbackType currentCardbackType;
        /// <summary>
        /// Handed to the scroll view in Init and searched in initSlugs to find the index of the
        /// entry matching currentCardback.
        /// </summary>
        private List<CardbackSlug> cardbackSlugs = new List<CardbackSlug>();

        /// <summary>
        /// Lets both Awake and Show call Init while the setup runs once; Show calls Init before
        /// activating the object, so setup can happen before Awake.
        /// </summary>
        private bool initialized = false;

        void Awake()
        {
            Init();
        }

        public void Init() 
        {
            if ( !initialized )
            {
                initialized = true;

                if ( XDebug.Verify( ScrollView != null ) )
                {
                    ScrollView.AutoSelectOnScroll = true;
                    ScrollView.Init(cardbackSlugs);
                    // Subscribed only once thanks to the initialized guard, so onSelect is never
                    // attached twice.
                    ScrollView.OnSelect += onSelect;
                }

                if ( XDebug.Verify( FavoriteCanvasToggle != null ) )
                {
                    // The favorite panel starts active but snapped to its 0 end;
                    // updateFavoriteButtonState later sets IsOn for the current selection.
                    FavoriteCanvasToggle.SetGameObjectActive(true);
                    FavoriteCanvasToggle.SnapTo(0);
                }
            }
        }

        /////////////////////////////////////////////////////////////////////
        // Summary:
        //     Sets up the preview card's cardback
        public void SetSelectedCardback( DeckCardback cardback )
        {
            // Changes only the stored cardback and the preview; the list is rebuilt from it on the
            // next Show.
            currentCardback = cardback;

            if ( XDebug.Verify( PreviewSlug != null ) )
                PreviewSlug.SetCardback(currentCardback);
        }

        public void Update()
        {
        }

        public DeckCardback SelectedCardback { get { return currentCardback; } }

        /////////////////////////////////////////////////////////////////////
        public void Show( CardbackType selectionType )
        {
            Init();

            currentCardbackType = selectionType;

            // Rebuilds the list for the requested component before the object becomes visible.
            initSlugs();

            this.gameObject.SetActive(true);
        }

        public void Hide()
        {
            this.gameObject.SetActive(false);

            // Removes the slugs so the next Show starts from an empty list, and turns the favorite
            // panel off.
            ScrollView.Clear();

            if ( XDebug.Verify( FavoriteCanvasToggle != null ) )
                 FavoriteCanvasToggle.IsOn = false;
        }

        /////////////////////////////////////////////////////////////////////
        private void SelectCardbackType( CardbackType type )
        {
            currentCardbackType = type;

            initSlugs();
        }

        /// <summary>
        /// Adds one entry to the list: the current cardback with the component for the active type
        /// replaced by guid, marked locked when unlocked is false.
        /// </summary>
        private void addCardbackSlugToScrollView( BrisaTec.GUID guid, bool unlocked )
        {
            var slug = ScrollView.AddSlug(CardbackSlugPrefab);

            if ( XDebug.Verify( slug != null ) )
            {
                // The component not being edited keeps its value from currentCardback, so each
                // entry previews the choice combined with the other current component.
                var cardBack = currentCardback;

                switch(currentCardbackType)
                {
                    case CardbackType.Background:
                        cardBack.CardbackBackground = guid;
                        break;

                    case CardbackType.Trim:
                        cardBack.CardbackTrim = guid;
                        break;
                }

                slug.Init(cardBack, unlocked);
            }
        }

        private void updateFavoriteButtonState()
        {
            // True when the edited component equals the same component of the player's favorite
            // cardback held by ClientController.
            var isCurrentFavorite = ( currentCardbackType == CardbackType.Background && currentCardback.CardbackBackground == ClientController.Instance.FavoriteCardback.CardbackBackground ) || 
                                    ( currentCardbackType == CardbackType.Trim && currentCardback.CardbackTrim == ClientController.Instance.FavoriteCardback.CardbackTrim );

            // True when the edited component is set to a real cardback rather than GUID.Invalid
            // (the default entry).
            var hasAComponent =     ( currentCardbackType == CardbackType.Background && currentCardback.CardbackBackground != BrisaTec.GUID.Invalid ||
                                        currentCardbackType == CardbackType.Trim && currentCardback.CardbackTrim != BrisaTec.GUID.Invalid ); 

            // The panel is hidden only for the default entry while it is also the favorite; for
            // example, Background with both current and favorite background Invalid gives
            // isCurrentFavorite true, hasAComponent false, so showFavorite is false.
            var showFavorite = isCurrentFavorite == false || hasAComponent;

            if ( XDebug.Verify( FavoriteCanvasToggle != null ) )
            {
                FavoriteCanvasToggle.SetGameObjectActive(true);
                FavoriteCanvasToggle.IsOn = showFavorite;
            }

            if ( showFavorite )
            {
                if ( XDebug.Verify( FavoriteToggle != null ) )
                {
                    // The listener is detached while isOn is set, so if that assignment raises
                    // onValueChanged it does not send a favorite request to the server.
                    FavoriteToggle.onValueChanged.RemoveListener( this.onCardbackFavoriteToggle );
                    FavoriteToggle.isOn = isCurrentFavorite;
                    FavoriteToggle.onValueChanged.AddListener( this.onCardbackFavoriteToggle );
                }
            }

            // The label text names the component being edited.
            switch(currentCardbackType)
            {
                case CardbackType.Background:
                    UITextUtility.VerifySetText( FavoriteText, Localization.Get("FavoriteCardbackMaterial"));
                    break;

                case CardbackType.Trim:
                    UITextUtility.VerifySetText( FavoriteText, Localization.Get("FavoriteCardbackTrim"));
                    break;
            }
        }

        private void onCardbackFavoriteToggle( bool value )
        {
            // Blocks further toggling until the server reply handler below re-enables it.
            FavoriteToggle.interactable = false;

            // The handler re-enables the toggle and, when the reply names one of the two favorite
            // options, refreshes the toggle state from the new data.
            var messageId = ClientController.Instance.RegisterMessageHandler(  this, 
                                                                                (umsg, tok) => 
                                                                                { 
                                                                                    FavoriteToggle.interactable = true;

                                                                                    var ccmsg = umsg as SetOptionMessage;
                                                                                    if ( XDebug.Verify( ccmsg != null ) )
                                                                                    {
                                                                                        if ( XDebug.Verify( !string.IsNullOrEmpty(ccmsg.Option) ) )
                                                                                        {
                                                                                            if ( XDebug.Verify( string.Compare( ccmsg.Option, "favcardbackmaterial" ) == 0 ||
                                                                                                                string.Compare( ccmsg.Option, "favcardbacktrim" ) == 0 ) )
                                                                                            {
                                                                                                updateFavoriteButtonState();   
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }  );
            switch(currentCardbackType)
            {
                case CardbackType.Background:
                    // Turning the toggle off sends GUID.Invalid, clearing the favorite for this
                    // component; turning it on sends the current component's GUID value as a long.
                    var background = value ? currentCardback.CardbackBackground : BrisaTec.GUID.Invalid;
                    ClientController.SendEx( new SetOptionMessage( messageId, "favcardbackmaterial", (long)background.value));
                    break;

                case CardbackType.Trim:
                    var trim = value ? currentCardback.CardbackTrim : BrisaTec.GUID.Invalid;
                    ClientController.SendEx( new SetOptionMessage( messageId, "favcardbacktrim", (long)trim.value) );
                    break;
            }
        }

        public static List<BrisaTec.GUID> GetVisibleUnlockedCardbacks(CardbackType type)
        {
            // Lists cardback GUIDs of the given type that the player may use: all of them for a
            // mob, otherwise only those in UnlockedCardbacks.
            var availableCardbacks = new List<BrisaTec.GUID>();
            var cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();

            // First, for Mobs, all cardbacks are available
            foreach ( var cardback in cardbacks )
            {
                if ( cardback.Type != type )
                    continue;

                // Avalable due to being Unlocked
                if ( ClientController.Instance.IsMob || ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(cardback.Guid) )
                {
                    availableCardbacks.Add(cardback.Guid);
                }
            }

            // Partners also get the database's partner background or trim for the matching type,
            // added once and only when it is not GUID.Invalid.
            if ( ClientController.Instance.IsPartner )
            {
                // In addition, if the player is a partner and um something is not null
                // Add it to the avaiable cardback list. AS LONG AS its not already in the list..
                if ( ( type == CardbackType.Background ) &&
                        ( cardbacks.PartnerCardback != BrisaTec.GUID.Invalid ) &&
                        ( !availableCardbacks.Contains(cardbacks.PartnerCardback) ) )
                {
                    availableCardbacks.Add(cardbacks.PartnerCardback);
                }

                if ( ( type == CardbackType.Trim ) &&
                    ( cardbacks.PartnerCardtrim != BrisaTec.GUID.Invalid ) && 
                    ( !availableCardbacks.Contains(cardbacks.PartnerCardtrim) ) )
                {
                    availableCardbacks.Add(cardbacks.PartnerCardtrim);
                }
            }                

            return availableCardbacks;
        }

        public static List<BrisaTec.GUID> GetVisibleLockedCardbacks(CardbackType type)
        {
            // Lists cardback GUIDs of the given type to show as locked: for a mob every one of the
            // type, otherwise non-hidden ones not in UnlockedCardbacks.
            var availableCardbacks = new List<BrisaTec.GUID>();
            var cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();

            // For non-mobs, cardbacks that are not available to player are
            // added to the list of visible cardbacks.
            foreach ( var cardback in cardbacks )
            {
                if ( cardback.Type != type )
                    continue;

                // Not avalable
                if ( ClientController.Instance.IsMob || (!cardback.Hidden && !ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(cardback.Guid)) )
                {
                    availableCardbacks.Add(cardback.Guid);
                }
            }

            return availableCardbacks;
        }

        private void initSlugs( bool scrollToCurrent = true )
        {
            // Order of the list: default entry with the component cleared, then unlocked
            // cardbacks, then locked ones.
            ScrollView.Clear();

            // Add the "normal" cardback
            var slug = ScrollView.AddSlug(CardbackSlugPrefab);
            if ( XDebug.Verify( slug != null ) )
            {
                // The default entry is always unlocked and shows the current cardback with the
                // edited component set to GUID.Invalid.
                var cardback = currentCardback;

                switch(currentCardbackType)
                {
                    case CardbackType.Background:
                        cardback.CardbackBackground = BrisaTec.GUID.Invalid;
                        break;

                    case CardbackType.Trim:
                        cardback.CardbackTrim = BrisaTec.GUID.Invalid;
                        break;
                }

                slug.Init(cardback, true);
            }

            // A GUID from both lists is added only once, as unlocked; for a mob both lists hold
            // every cardback of the type, so all entries end up unlocked.
            var addedSet = new HashSet<GUID>();

            foreach ( var guid in GetVisibleUnlockedCardbacks(currentCardbackType) )
            {
                if ( !addedSet.Contains(guid) )
                {
                    addedSet.Add(guid);
                    addCardbackSlugToScrollView(guid, true);
                }
            }

            foreach ( var guid in GetVisibleLockedCardbacks(currentCardbackType) )
            {
                if ( !addedSet.Contains(guid) )
                {
                    addedSet.Add(guid);
                    addCardbackSlugToScrollView(guid, false);
                }
            }

            // Finds the entry equal to currentCardback; if none matches, index is -1 and the view
            // is shown without snapping.
            var index = cardbackSlugs.FindIndex(entry => entry.Cardback.Equals(currentCardback) );

            ScrollView.Show(true);

            if ( scrollToCurrent && index >= 0 )
                ScrollView.SnapTo(index);
        }

        private void onSelect()
        {
            // A locked entry does not change currentCardback, the preview or the favorite toggle;
            // only its caption is shown.
            var item = ScrollView.CurrentSlug;

            if ( item != null )
            {
                if ( !item.IsLocked )
                {
                    currentCardback = item.Cardback;

                    updateFavoriteButtonState();
                    
                    if ( XDebug.Verify( PreviewSlug != null ) )
                        PreviewSlug.SetCardback(item.Cardback);
                }

                setCaption(item.Cardback);
            }
        }

        /// <summary>
        /// Builds the caption for the selected entry from the component of the active type, falling
        /// back to the default name when it is unset or unknown.
        /// </summary>
        private void setCaption( DeckCardback cardback )
        {
            if ( XDebug.Verify( CardbackCaption != null ) )
            {
                bool isTrim = currentCardbackType == CardbackType.Trim;

                // Figure out if there are any rewards for the currentcardback
                var guid = isTrim ? cardback.CardbackTrim : cardback.CardbackBackground;

                CardbackData cardbackData = null;
                // GUID.Invalid (the default entry) skips the lookup, leaving cardbackData null so
                // the default caption is used.
                if ( guid != BrisaTec.GUID.Invalid )
                    MTSingleton<WorldDatabase>.Instance.TryGetCardback(guid, out cardbackData);

                if ( cardbackData == null )
                {
                    var defaultCardbackString = Localization.Get("DefaultCardback");   
                    var captionString = Localization.GetFormatted( isTrim ? "CardTrim" : "CardMaterial", defaultCardbackString);

                    CardbackCaption.text = captionString;
                    return;
                }
                else
                {
                    var cardbackString        = Localization.Get(cardbackData.Name);
                    
                    var captionString = Localization.GetFormatted( isTrim ? "CardTrim" : "CardMaterial", cardbackString);
                    
                    // Mobs treat every cardback as unlocked; others need the GUID in
                    // UnlockedCardbacks.
                    var isLocked = !ClientController.Instance.IsMob && !ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(guid);
                    int matchesToUnlock = -1;

                    if ( isLocked )    
                    {
                        // A value of 0 or more adds the match count to the caption; -1 keeps the
                        // plain caption.
                        matchesToUnlock = MTSingleton<WorldDatabase>.Instance.FindPlayerMaatReward( Rewards.Type.Cardback, guid );
                    }

                    if ( matchesToUnlock >= 0 )
                    {
                        CardbackCaption.text = Localization.GetFormatted( "CardbackSelectionCaption", captionString, matchesToUnlock );
                    }
                    else
                    {
                        CardbackCaption.text = captionString;
                    }
                    return;
                }
            }
        }  
    }
}
