/*
 * Lets the player choose a deck's art, edit its name and pick its cardback background and trim,
 * then writes those choices back to the deck. Show hides the deck editor, runs the one-time setup
 * in Start, fills the scroll view with candidate art slugs and turns on the panels. The three
 * toggles switch between the art scroll view and the shared cardback selector. Scrolling to a slug
 * records CurrentDeckArtSelection and updates the preview. OK copies the art, a valid changed name
 * and the cardback onto the deck, marking the editor modified for each change, while Cancel and
 * the top bar back button write nothing; both paths then hide this panel and show the deck editor
 * again.
 */
using System ;
using System.Collections.Generic ;

using UnityEngine ;
using UnityEngine.UI ;
using UnityEngine.Events ;

using BrisaTec ;
using BrisaTec.Util ;
using BrisaTec.Ccg ;



namespace BrisaTec.Ccg
{
    //=================================================================================================================
    public class ArtSelectorUi : MonoBehaviour
    //=================================================================================================================
    {
        public DeckEditorUi DeckEditorUi ;

        public GameObject TopBarOverlay ;

        public Color      DeckNameColor = Color.white ;
        public GameObject LayoutParent ;

        public GameObject NamePanel ;

        public DeckSlug DeckSlugPrefab ;
        public DeckManagerScrollView ScrollView ;

        public ProxyInputField NameField ;

        public ProxyButton OKButton ;
        public ProxyButton CancelButton ;

        public ProxyToggle SelectDeckArtButton ;
        public ProxyToggle SelectCardBackButton ;
        public ProxyToggle SelectCardTrimButton ;

        public CardbackSelectionUi CardbackSelection ;

        public RawImage DeckArtPreview ;

        /// <summary>
        /// Set only by onScrollViewSelect from the current slug; OnClickOk applies it to the deck
        /// only when it is not GUID.Invalid and differs from the deck's current art.
        /// </summary>
        public GUID CurrentDeckArtSelection ;

                                                          /// <summary>
                                                          /// The deck being edited, set by Show before
                                                          /// initSlugs reads it; OnClickOk writes the chosen
                                                          /// art, name and cardback straight onto this object.
                                                          /// </summary>
                                                          private Deck deck ;
                                                          /// <summary>
                                                          /// Guards the one-time setup in Start, which runs
                                                          /// both from Unity and from every Show call; without
                                                          /// it the handlers would be added again on each Show.
                                                          /// </summary>
                                                          private bool started ;
                                                          /// <summary>
                                                          /// True when Start finds any visible cardback of the
                                                          /// background type, locked or unlocked; it decides
                                                          /// whether the cardback toggle can be clicked.
                                                          /// </summary>
                                                          private bool hasShownCardMaterials ;
                                                          /// <summary>
                                                          /// Same test as above for the trim cardback type,
                                                          /// deciding whether the trim toggle can be clicked.
                                                          /// </summary>
                                                          private bool hasShownCardTrims ;
        /// <summary>
        /// The list handed to ScrollView.Init in Start; initSlugs searches it by DeckArt after
        /// adding slugs through the scroll view, and the index it finds is used as a scroll
        /// position.
        /// </summary>
        private List< DeckSlug > artslugs = new List< DeckSlug >() ;


        /// <summary>
        /// Found among the parents in Start; stays null until then, which makes
        /// GetCanvasScaleFactor return 1.
        /// </summary>
        private Canvas canvas ;

        //=============================================================================================================
        public float GetCanvasScaleFactor()
        //=============================================================================================================
        {
            // Eh, its probably an assumption... But I would think its a fair one, considering how screen space computes
            // and why we even have a screen size factor to begin with here.
            float factor = 1 ;
            if( canvas != null )
            {
                // Scale is the canvas height over a reference height of 500, so a canvas 1000
                // units tall gives a factor of 2 and one 250 units tall gives 0.5.
                factor = canvas.gameObject.GetComponent< RectTransform >().rect.height / 500 ;
            }
            return factor ;
        }
        //=============================================================================================================
        private void Start()
        //=============================================================================================================
        {
            // Show calls Start directly, so this block must run only once; the interactable
            // updates after the block still run on every call.
            if( !started )
            {
                // The assignment happens inside the check, so canvas is stored even if the check
                // fails.
                XDebug.Verify( (canvas = gameObject.GetComponentInParent< Canvas >()) != null ) ;

                                                                        if( XDebug.Verify( ScrollView != null ) )
                                                                        {
                                                                              // With auto-select on, scrolling picks the slug
                                                                              // under the view, and the OnSelect subscription then
                                                                              // updates the selection and preview through
                                                                              // onScrollViewSelect.
                                                                              ScrollView.AutoSelectOnScroll = true ;
                                                                              ScrollView.Init( artslugs ) ;
                                                                              ScrollView.OnSelect += onScrollViewSelect ;
                                                                        }
                if( XDebug.Verify( NameField != null ) )
                {
                    // Limits names to 40 characters, filters each typed character through
                    // onDeckNameValidateInput, and re-checks the whole name on every edit through
                    // onNameChanged.
                    NameField.Instance.characterLimit = 40 ;
                    NameField.Instance.onValidateInput = onDeckNameValidateInput ;
                    NameField.Instance.onValueChanged.AddListener( onNameChanged ) ;
                }
                ProxyButton.VerifySetButtonClickHandler( OKButton, OnClickOk ) ;
                ProxyButton.VerifySetButtonClickHandler( CancelButton, OnClickCancel ) ;

                                                         // Each toggle handler acts only when its toggle
                                                         // turns on; a toggle turning off does nothing, so
                                                         // the tab switch is done by the toggle that was
                                                         // turned on.
                                                         ProxyToggle.VerifySetValueChangedAction( SelectDeckArtButton, (value) =>
                                                                                                                                    {
                                                                                                                                    if (value)
                                                                                                                                    {
                                                                                                                                    OnSelectDeckArtButton();
                                                                                                                                    }
                                                                                                                                    } );
                                                         ProxyToggle.VerifySetValueChangedAction( SelectCardBackButton, (value) =>
                                                                                                                                    {
                                                                                                                                    if (value)
                                                                                                                                    {
                                                                                                                                    OnSelectCardMaterialButton();
                                                                                                                                    }
                                                                                                                                    } ) ;
                // Computed once in the first Start; later calls reuse the stored result when
                // setting the toggle states below.
                hasShownCardMaterials = CardbackSelectionUi.GetVisibleUnlockedCardbacks( CardbackType.Background ).Count > 0 ||
                                        CardbackSelectionUi.GetVisibleLockedCardbacks  ( CardbackType.Background ).Count > 0 ;

                                                         ProxyToggle.VerifySetValueChangedAction( SelectCardTrimButton, (value) =>
                                                                                                                                    {
                                                                                                                                    if (value)
                                                                                                                                    {
                                                                                                                                    OnSelectCardTrimButton();
                                                                                                                                    }
                                                                                                                                    } ) ;
                hasShownCardTrims = CardbackSelectionUi.GetVisibleUnlockedCardbacks( CardbackType.Trim ).Count > 0 ||
                                    CardbackSelectionUi.GetVisibleLockedCardbacks  ( CardbackType.Trim ).Count > 0 ;

                // Called without the null check used for the other fields.
                CardbackSelection.Init();

                started = true ;
            }

            // The art toggle can always be clicked; the two cardback toggles only when Start found
            // cardbacks of their type.
            ProxyToggle.VerifySetInteractable( SelectDeckArtButton, true                  ) ;
            ProxyToggle.VerifySetInteractable( SelectCardBackButton, hasShownCardMaterials ) ;
            ProxyToggle.VerifySetInteractable( SelectCardTrimButton, hasShownCardTrims     ) ;
        }
        //=============================================================================================================
        public void Show( Deck deck )
        //=============================================================================================================
        {
            if( XDebug.Verify( LayoutParent != null ) )
            {
                                                LayoutParent.SetActive( true ) ;
            }
            // Running Start here ensures the handlers and scroll view are set up before slugs are
            // built, even when Unity has not yet started this object because it was inactive until
            // the SetActive call below.
            Start() ;
            // Must be stored before initSlugs, which builds the slugs from this deck.
            this.deck = deck ;
            if( XDebug.Verify( DeckEditorUi != null ) )
            {
                                    DeckEditorUi.Hide() ;
            }
            initSlugs() ;
            if( XDebug.Verify( NameField != null && deck != null ) )
            {
                                   // Setting the text raises onValueChanged, so onNameChanged also
                                   // sets the nav button state from the loaded name.
                                   NameField.Instance.text = deck.Name ;
            }
            gameObject.SetActive( true ) ;

                if( XDebug.Verify( NamePanel != null ) )
                {
                        NamePanel.SetActive( true ) ;
                }

            // The back button cancels the edit, which is why its tooltip reads "Cancel"; tooltips
            // already showing are cleared.
            TopBar.SetNavButton( NavButtonType.Back, OnBackButtonPressed ) ;

            if( XDebug.Verify( SceneSingleton< TopBar >.IsInstantiated && SceneSingleton< TopBar >.Instance.BackButton != null ) )
            {
                SceneSingleton< TopBar >.Instance.BackButton.Tooltip = "Cancel" ;
            }
            TooltipManager< UITooltip >.Clear() ;
            if( XDebug.Verify( TopBarOverlay != null ) )
            {
                                   TopBarOverlay.SetActive( true ) ;
            }

            // Preselects the deck's current cardback so OnClickOk only reports a change when the
            // player picks a different one.
            if( XDebug.Verify( CardbackSelection != null ) && deck != null )
            {
                                             CardbackSelection.SetSelectedCardback( deck.Cardback ) ;
            }
            if( XDebug.Verify( SelectDeckArtButton != null ) )
            {
                                      // Turning the art toggle on runs OnSelectDeckArtButton, so
                                      // each Show opens on the art scroll view with the cardback
                                      // selector hidden.
                                      SelectDeckArtButton.isOn = true ;
            }
        }
        //=============================================================================================================
        public void Hide()
        //=============================================================================================================
        {
            gameObject.SetActive( false ) ;
            if( XDebug.Verify( NamePanel != null ) )
            {
                                       NamePanel.SetActive( false ) ;
            }
            if( XDebug.Verify( TopBarOverlay != null ) )
            {
                                     TopBarOverlay.SetActive( false ) ;
            }
            if( XDebug.Verify( CardbackSelection != null ) )
            {
                                             CardbackSelection.Hide() ;
            }

            TooltipManager< UITooltip >.Clear() ;
            // Re-enables the nav button, which onNameChanged may have disabled while the name was
            // invalid.
            TopBar.SetNavButtonInteractable( true ) ;

            if( XDebug.Verify( LayoutParent != null ) )
            {
                                          LayoutParent.SetActive( false ) ;
            }
        }
        //=============================================================================================================
        private void initSlugs()
        //=============================================================================================================
        {
            // Removes the slugs from the previous Show before the new set is added.
            ScrollView.Clear() ;
            // The art to scroll to: the deck's own art, or Globals.NewDeckArt when there is no
            // deck or its art is GUID.Invalid.
            GUID currentArt = GUID.Invalid;
            if( XDebug.Verify( deck != null ) )
            {
                currentArt = deck.Art;
            }
            if( currentArt == GUID.Invalid )
            {
                currentArt = Globals.NewDeckArt;
            }

            // With no deck, no slugs are added; the view is still shown and the search below finds
            // nothing.
            if( deck != null )
            {
                // Option 0 - the default deck art - always start with this
                ScrollView.AddSlug( DeckSlugPrefab ).Init( null, DBID.Invalid, deck.Name, Color.white, Globals.NewDeckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags );

                // Now, find a set of unique cards in the deck - must go through all of them
                HashSet< GUID > uniqueDeckArtSet = new HashSet< GUID >() ;

                // Walks every card in the database and keeps those the deck holds at least one
                // copy of; HashSet.Add returns false for an art already seen, so each valid card
                // art gets one slug, in database order.
                foreach( var pair in CardDatabase.Instance.byguid )
                {
                    if( deck.GetCardCount( pair.Key ) > 0 )
                    {
                        if( pair.Value.deckArt.IsValid )
                        {
                            if( uniqueDeckArtSet.Add( pair.Value.deckArt ) )
                            {
                                                                                   ScrollView.AddSlug( DeckSlugPrefab ).Init( null, DBID.Invalid, deck.Name, Color.white, pair.Value.deckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags );
                            }
                        }
                    }
                }

                // Now, see if there is a pathmodifier attached and add it to the list as well
                if( deck.PathPlayerModifier.IsValid && !CardDatabase.Instance.Relics.IsDefaultRelic( deck.PathPlayerModifier ) )
                {
                    CardData pathModifierCardData = CardDatabase.Instance.GetCardData( deck.PathPlayerModifier, "" );
                    if( pathModifierCardData != null )
                    {
                        if( pathModifierCardData.deckArt.IsValid )
                        {
                                                                                             ScrollView.AddSlug( DeckSlugPrefab ).Init( null, DBID.Invalid, deck.Name, Color.white, pathModifierCardData.deckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags );
                        }
                    }
                }
            }

            // Update position of the slugs
            ScrollView.Show( true ) ;
            // First slug whose art matches; -1 when none does, in which case the view is not
            // scrolled.
            int index = artslugs.FindIndex( ( ii ) => { return ii.DeckArt == currentArt ; } ) ;

            if( index >= 0 )
            {
                ScrollView.ScrollTo( index, true ) ;
            }
        }
        //=============================================================================================================
        private void OnClickOk()
        //=============================================================================================================
        {
            // Art is applied only after a slug has been selected and when it differs from the
            // deck's art; SetModified is called for each field that changes, so up to three times
            // per OK.
            if( XDebug.Verify( deck != null ) && deck.Art != CurrentDeckArtSelection && CurrentDeckArtSelection != GUID.Invalid )
            {
                                     DeckEditorUi.SetModified() ;
                deck.Art = CurrentDeckArtSelection;
            }
            // The name must pass Deck.ValidateDeckName and differ under a case-sensitive compare,
            // so renaming "Fire" to "fire" counts as a change.
            if( XDebug.Verify( deck != null ) && Deck.ValidateDeckName( NameField.Instance.text ) && string.Compare( deck.Name, NameField.Instance.text, false ) != 0 )
            {
                                     DeckEditorUi.SetModified() ;
                deck.Name = NameField.Instance.text ;
            }

            // Apply changes made to cardback selection
            if( XDebug.Verify( deck != null ) && !deck.Cardback.Equals( CardbackSelection.SelectedCardback ) )
            {
                DeckEditorUi.SetModified() ;
                deck.Cardback = CardbackSelection.SelectedCardback ;
            }

            // This panel is hidden before the deck editor is shown again, the same order as in
            // OnClickCancel.
            Hide() ;

            if( XDebug.Verify( DeckEditorUi != null ) )
            {
                 DeckEditorUi.Show() ;
            }
        }
        //=============================================================================================================
        private void OnClickCancel()
        //=============================================================================================================
        {
            Hide() ;
            if( XDebug.Verify( DeckEditorUi != null ) )
            {
                                  DeckEditorUi.Show() ;
            }
        }
        //=============================================================================================================
        private void OnBackButtonPressed()
        //=============================================================================================================
        {
            // Back behaves exactly as Cancel, so leaving through the top bar discards every
            // change.
            OnClickCancel() ;
        }
        //=============================================================================================================
        private void OnSelectDeckArtButton()
        //=============================================================================================================
        {
            ScrollView.gameObject.SetActive( true ) ;                                              // This makes the entire scroll view viewable
            // The scroll view is reactivated because the cardback tabs deactivate its whole
            // GameObject.
            ScrollView.Show( false ) ;

            CardbackSelection.Hide() ;
        }
        //=============================================================================================================
        private void OnSelectCardMaterialButton()
        //=============================================================================================================
        {
            // Background and trim share one selector, told which cardback type to list.
            ScrollView.gameObject.SetActive( false ) ;                                          // This makes the entire scroll view not visible
            CardbackSelection.Show( CardbackType.Background ) ;
        }
        //=============================================================================================================
        private void OnSelectCardTrimButton()
        //=============================================================================================================
        {
            ScrollView.gameObject.SetActive( false ) ;                                          // This makes the entire scroll view not visible
            CardbackSelection.Show( CardbackType.Trim ) ;
        }
        //=============================================================================================================
        private char onDeckNameValidateInput( string text, int charIndex, char ch )
        //=============================================================================================================
        {
            // Characters missing from Globals.DeckNameAllowedCharacters return '\0', which makes
            // the input field drop the typed character.
            if( Globals.DeckNameAllowedCharacters.IndexOf( ch ) < 0  ) { return '\0' ; }

            return ch ;
        }
        //=============================================================================================================
        private void onNameChanged( string str )
        //=============================================================================================================
        {
            if( XDebug.Verify( NameField != null ) )
            {
                                                       // The nav button is only clickable while the whole
                                                       // name is valid; Hide sets it back to clickable.
                                                       TopBar.SetNavButtonInteractable( Deck.ValidateDeckName( NameField.Instance.text ) ) ;
            }
        }
        //=============================================================================================================
        private void onScrollViewSelect()
        //=============================================================================================================
        {
            DeckSlug slug = ScrollView.CurrentSlug ;
            // CurrentSlug can be null, in which case the selection and preview keep their previous
            // values.
            if( slug != null )
            {
                CurrentDeckArtSelection = slug.DeckArt;
                if( XDebug.Verify( DeckArtPreview != null ) )
                {
                    // The preview shows the new art texture cropped to the rectangle ArtDatabase
                    // gives for that art.
                    Texture2D tex = CardUtil.LoadTexture( slug.DeckArt, ArtTextureQuality.Default );
                    DeckArtPreview.texture = tex;
                    DeckArtPreview.uvRect = ArtDatabase.Instance.GetUVRect( slug.DeckArt, tex );
                }   // Show rect display frame of new art
            }
        }
    }
}
