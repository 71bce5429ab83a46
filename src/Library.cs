using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
    using Util;

    /// <summary>
    /// Acts as a card container with no single card of its own: the container members report no
    /// card, and the deck's visible cards live in knownCards.
    /// </summary>
    public class Library : Entity, IEntity, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ICardContainer, ISelectableObject, IZoomableObject {

        /// <summary>
        /// Zoom progress of the card wheel view; only Idle lets SetKnownList rebuild the known
        /// cards immediately and lets Zoom start.
        /// </summary>
        enum State {
            Idle,
            Zooming,
            Zoomed,
            Unzooming,
        }
    
        public IID Iid => iid;
        /// <summary>
        /// Text form used in log and mismatch messages, built from the player index on each read.
        /// </summary>
        public string Desc => $"Player[{Player.Index}].Deck";
        public int PlayerIdx => Player.Index;
        public Player Player { get; private set; } // Game will set the player

        // ICardContainer implementation
        public Player Owner => Player;
        /// <summary>
        /// The library as a whole never exposes a single card through the container interface, so
        /// HasCard, Card, CardGuid and CardData are all empty values.
        /// </summary>
        public bool HasCard => false;
        public BaseCard Card => null;
        public GUID CardGuid => GUID.Invalid;
        public CardData CardData => null;
        public int Lane => -1;
        public ActionTarget.Type ActionTargetType => ActionTarget.Type.Library;
        public ActionTarget BuildActionTarget() => ActionTarget.BuildLibrary( this );
        /// <summary>
        /// Returns a freshly constructed SAbilities on every read; the library itself carries no
        /// abilities.
        /// </summary>
        public SAbilities Abilities => new SAbilities();
        public MonoBehaviour ToMonoBehaviour() => this;
        public Transform Transform => transform;
        public override IEntity IEntity => this;

        /// <summary>
        /// Public so it shows in the inspector, but Init overwrites it with zDelta * 0.01, which is
        /// -0.0066 per missing card.
        /// </summary>
        public float perCardOffs;
        
        public TypogenicText            countText;
        public LerpToggle               CountTextLerpToggle;

        /// <summary>
        /// Stack is moved along its local z by UpdateStack to make the deck look thinner as cards
        /// leave; the other transforms are world-space targets for card animations and the tooltip.
        /// </summary>
        public Transform                Stack;
        public Transform                TopCardTarget;
        public Transform                DrawTopCardTarget;
        public Transform                InsertBottomCardTarget;
        public Transform                CardTooltipTarget;
        /// <summary>
        /// Added to BottomTarget to give the first waypoint of the bottom-insertion path, so cards
        /// swing out to the side before sliding under the stack.
        /// </summary>
        public Vector3                  BottomTargetSideOffset;

        /// <summary>
        /// Exposes the live list, not a copy; callers see later rebuilds by SetKnownList.
        /// </summary>
        public List<Card>          KnownCards => knownCards;

        public GameObject               Model;
        public LerpToggle               TargetableHighlight;
        public LerpToggle               TargetedHighlight;
        /// <summary>
        /// Walks from this object's TargetableObject to its modal selection canvas and returns that
        /// canvas's RectTransform; returns null when either link is missing, with XDebug.Verify
        /// reporting the gap.
        /// </summary>
        public RectTransform            PointerHitRect {
            get {
                TargetableObject tobj = GetComponent<TargetableObject>();
                if( XDebug.Verify( tobj != null ) ) {
                    if( XDebug.Verify( tobj.modalSelectionCanvas != null ) ) {
                        RectTransform rt = tobj.modalSelectionCanvas.GetComponent<RectTransform>();
                        XDebug.Verify( rt != null );
                        return rt;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Shorthands over state used by the zoom and tooltip logic.
        /// </summary>
        bool Zoomed => state == State.Zoomed;
        bool Zooming => state == State.Zooming;
        bool Unzooming => state == State.Unzooming;
        bool Idle => state == State.Idle;

        /// <summary>
        /// Checks only that the card is a Card; it records nothing, as the known list is filled by
        /// SetKnownList.
        /// </summary>
        public void AddLogical( BaseCard baseCard ) {
            Card card = baseCard as Card;
            XDebug.Verify( card != null );
        }

        /// <summary>
        /// If the card is shown in the card wheel, removes it from the wheel so the wheel does not
        /// keep showing a card that has logically left the library.
        /// </summary>
        public void RemoveLogical( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if( !XDebug.Verify( card != null ) ) {
                return;
            }

            //  cannot use card.OwningCardWheel() because the PendingActions to remove the card from the
            //  wheel may not have been applied yet.
            if( card.IsInCardWheel() ) {
                // The CardWheel property returns null unless the global wheel's source is this
                // library, so the Verify below fires if a wheel card belongs to a wheel opened by
                // something else.
                CardWheel cardWheel = CardWheel;
                if( XDebug.Verify( cardWheel != null ) ) {
                    // remove from the card wheel
                    cardWheel.RemoveCard( card );
                }
            }
        }

        /// <summary>
        /// Reparents with worldPositionStays true so the card keeps its current world pose and any
        /// running animation continues from where it is; scale and layer are reset to the library
        /// defaults. The index argument is not used for placement.
        /// </summary>
        public void AddVisual( BaseCard baseCard, int index ) {
            Card card = baseCard as Card;
            if( !XDebug.Verify( card != null ) ) {
                return;
            }

            card.transform.SetParent( transform, true );
            card.transform.localScale = Vector3.one;
            card.SetLayer( Layers.Default );
        }

        /// <summary>
        /// Detaching to the scene root only happens when this library really is the card's visual
        /// container; otherwise the Verify reports it and nothing changes.
        /// </summary>
        public void RemoveVisual( BaseCard card ) {
            if( XDebug.Verify( card.VisualContainer == this ) ) {
                // detach from parent:
                card.transform.SetParent( null );
                // card logical index will be cleared by BaseCard.SetVisualContainer()
            }
        }

        /// <summary>
        /// Position in knownCards, or -1 when the card is not a Card or is not among the known
        /// cards (List.IndexOf returns -1 for a miss). VisualIndex uses the same lookup, so both
        /// indices always agree.
        /// </summary>
        public int LogicalIndex( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if( !XDebug.Verify( card != null ) ) {
                return -1;
            }

            return knownCards.IndexOf( card );
        }

        public int VisualIndex( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if( !XDebug.Verify( card != null ) ) {
                return -1;
            }

            return knownCards.IndexOf( card );
        }

        public void Select( BaseCard card, SelectionController selector ) {
            // Nothing particular we do on card selection
        }

        public void Unselect( BaseCard card, SelectionController selector ) {
            // Nothing particular we do on card deselection
        }

        /// <summary>
        /// Reports through XDebug.Verify(false) on every call and never moves the selection.
        /// </summary>
        public bool SelectNext( int dir ) {
            //  due to the latency in state changes to the logical containers,
            //  the selector should not be relying on the logical containers 
            XDebug.Verify( false );
            return false;
        }

        public Transform PlaceholderParent => transform;

        /// <summary>
        /// Also reports on every call, but still fills the out values with a usable fallback: the
        /// draw target position, the library's rotation and unit scale.
        /// </summary>
        public void GetCardPosition( BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca ) {
            //  due to the latency in state changes to the logical containers,
            //  the selector should not be relying on the logical containers 
            XDebug.Verify( false );
            pos = DrawTarget;
            rot = transform.rotation;
            sca = Vector3.one;
        }

        public void GetCardPosition( Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca ) {
            //  due to the latency in state changes to the logical containers,
            //  the selector should not be relying on the logical containers 
            XDebug.Verify( false );
            // Delegates to the BaseCard overload with the placeholder's card, so one call reports
            // twice.
            GetCardPosition( placeholder.card, out pos, out rot, out sca );
        }

        /// <summary>
        /// Returns the global card wheel only while its Source is this library, compared by
        /// reference through the object cast; a wheel opened for another source, or no
        /// GameController, reads as null.
        /// </summary>
        public CardWheel CardWheel {
            get {
                if( GameController.Instance == null ) {
                    return null;
                }

                CardWheel cardWheel = GameController.Instance.CardWheel;
                if( cardWheel == null || cardWheel.Source != (object) this ) {
                    return null;
                }
                return cardWheel;
            }
        }

        /// <summary>
        /// Reads the CardWheel property twice; both reads resolve to the same wheel within one
        /// call.
        /// </summary>
        private bool IsCardWheelActive => ( CardWheel != null ) && CardWheel.IsActive;

        /// <summary>
        /// Count is the full deck size as reported by the game, set only through SetCount;
        /// KnownCount is just the subset instantiated as known cards, so KnownCount can be less
        /// than Count.
        /// </summary>
        public int Count { get; private set; }
        public int KnownCount => knownCards.Count;
        public Vector3 DrawTarget => DrawTopCardTarget.position;
        public Vector3 BottomTarget => InsertBottomCardTarget.position;
        public Vector3 BottomTargetSide => BottomTarget + BottomTargetSideOffset;

        /// <summary>
        /// Stack depth is scaled against fullCardCount: each card short of 100 moves the stack by
        /// perCardOffs. At 100 or more cards the stack sits at zBase; at 0 it sits at zBase - 0.66.
        /// </summary>
        const float     zDelta = -0.66f;
        const int       fullCardCount = 100;
        
        IID             iid;

        State           state = State.Idle;
        readonly List<Card> knownCards = new List<Card>();

        /// <summary>
        /// Local z of Stack captured in Init; all stack positions are offsets from it.
        /// </summary>
        float           zBase;
        bool            pointerInside;
        /// <summary>
        /// Time.time of the most recent press, compared in OnPointerClick.
        /// </summary>
        float           pointerDownTime;

        /// <summary>
        /// Handle of the hover delay coroutine, kept so a new hover or an exit can stop the old one
        /// first.
        /// </summary>
        Coroutine requestLibraryCountTextDelayedCoroutine;
        /// <summary>
        /// Whether the low-count warning text is on; it changes only in updateShowCountLow, which
        /// gives it hysteresis between two thresholds.
        /// </summary>
        bool showCountLow;

        /// <summary>
        /// Latest known list that arrived while not Idle; a newer one overwrites an older one, and
        /// SetIdle applies and clears it.
        /// </summary>
        List<STuple<SLibCard, SCardAbility[]>> pendingKnownList;


        /// <summary>
        /// Player and iid must be assigned before SetCount, because UpdateStack returns early while
        /// Player is null and createDepletionCard reads Player.Index.
        /// </summary>
        public void Init( Player player, IID iid, int cardsInLibrary ) {
            this.iid = iid;
            Player = player;
            base.Init();


            // zBase and perCardOffs are set before SetCount so the first UpdateStack places the
            // stack against the right base and step.
            if( XDebug.Verify( Stack != null ) ) {
                zBase = Stack.transform.localPosition.z;
            }

            this.perCardOffs = zDelta * 0.01f;


            // UpdateStack may skip this if the game state is not ready yet; the next SetCount
            // repositions the stack.
            SetCount( cardsInLibrary );

            // Registers this library with the GameController so it can be found like other game
            // entities.
            GameController.AddEntity( this );

            // beware: this ordering is important. Don't move above zBase or perCardOffs initialization...
            // fire next frame, so that we are sure that all objects are created
            MonoBehaviourUtil.DoNextFrame( this, () => {
                // note that player may have died this frame, but the game object may still exist if the game over animation
                // has not played
                CardUtil.SetupCardback( Player.SetupData.cardback, Model.GetComponent<Renderer>() );
            } );

            // The TargetableObject calls back into setTargetState to drive the two highlight
            // toggles.
            TargetableObject tobj = GetComponent<TargetableObject>();
            if( XDebug.Verify( tobj != null ) ) {
                tobj.InitSetTargetStateAction( setTargetState );
            }
        }

        /// <summary>
        /// The single place Count changes; every change immediately refreshes the stack, model,
        /// text and warning.
        /// </summary>
        public void SetCount( int count ) {

            Count = count;

            UpdateStack();
        }

        /// <summary>
        /// Recomputes the visuals from Count alone. Example: Count 40 gives cardsClamped 40,
        /// cardsRemoved 60 and z = zBase - 0.396; Count 250 clamps to 100 and z = zBase; a negative
        /// Count clamps to 0 like an empty deck.
        /// </summary>
        public void UpdateStack() {

            // notice: we may receive update requests well after we are gone (especially when the game is over)
            //         if Presentation did not manage to "catch up"
            if( Player == null || !GameController.IsInstantiated || GameController.Instance.SGame == null ) {
                return;
            }

            int cardsClamped = XMath.Clamp( Count, 0, fullCardCount );
            int cardsRemoved = fullCardCount - cardsClamped;

            if( XDebug.Verify( Model != null ) ) {
                // The deck model is hidden at zero (or below) and shown otherwise.
                MonoBehaviourUtil.SetGameObjectActive( Model, Count > 0 );
            }

            Stack.localPosition = new Vector3( 0.0f, 0.0f, zBase + ( perCardOffs * cardsRemoved ) );
            // The text shows the raw Count, not the clamped value.
            countText.Text = Count.ToString();

            // Warning hysteresis: it turns on at or below the low threshold, turns off only above
            // the high threshold, and between the two keeps its previous state. With a low of 5
            // and a high of 10, dropping to 5 shows it, rising to 8 keeps it, and rising to 11
            // hides it.
            if( Count <= GameDatabase.Instance.uiData.LibraryWarningThresholdLow ) {
                updateShowCountLow( true );
                
                // Once the deck is empty, the tooltip is switched to a depletion card, when the
                // card database defines one.
                if( Count == 0 && CardDatabase.Instance.DepletionCardData != null ) {
                    CardTooltipController.UpdateCard( this, CardTooltipTarget, createDepletionCard() );
                }
            } else if( Count > GameDatabase.Instance.uiData.LibraryWarningThresholdHigh ) {
                updateShowCountLow( false );
            }
        }

        /// <summary>
        /// Asks the simulation's player object for a depletion card built with argument 0; returns
        /// null if that player cannot be found.
        /// </summary>
        SCard createDepletionCard() {
            SPlayer splayer = GameController.Instance.SGame.GetPlayer( Player.Index );
            if( !XDebug.Verify( splayer != null ) ) {
                return null;
            }

            return splayer.CreateDepletionCard( 0 );
        }

        /// <summary>
        /// Replaces the known cards with freshly built ones. While zooming, zoomed or unzooming,
        /// the list is only stored, because the wheel may be holding the current known cards;
        /// SetIdle applies it later.
        /// </summary>
        public void SetKnownList( List<STuple<SLibCard, SCardAbility[]>> list ) {
            if( !Idle ) {
                pendingKnownList = list;
                return;
            }

            clearKnownList();

            if( XDebug.Verify( list != null ) ) {
                foreach( STuple<SLibCard, SCardAbility[]> tuple in list ) {
                    SLibCard slibCard = tuple.Item1;
                    SCardAbility[] abilityOverrides = tuple.Item2;

                    // Each known card is instantiated at the draw target, given the library's
                    // rotation, initialised with its revealed flags, and set to the
                    // idle-in-library state.
                    CardData cardData = CardDatabase.Instance.GetCardData( slibCard.Guid );
                    Card card = BrisaTec.Ccg.Card.Instantiate( cardData );
                    if( XDebug.Verify( card != null ) ) {
                        card.transform.position = DrawTarget;
                        card.transform.rotation = transform.rotation;

                        card.Init( slibCard.iid, cardData, slibCard.BurnState, Player.Index, slibCard.Flags, slibCard.revealed, slibCard.revealed, true, false );
                        card.SetState( CardState.IdleInLibrary );

                        // make a temporary card and set up the tooltip meter
                        SGame sgame = GameController.Instance.SGame;
                        // A throwaway simulation card in the Library zone is built only to work
                        // out ability overrides: it gets the persisted out-of-play abilities and
                        // the scenario's init-card event, and its abilities are copied to the
                        // visual card only when an override results.
                        SCard deckCard = new SCard( sgame, cardData.guid, Player.Index, TargetZone.Library, CardFlags.None, false, false );
                        if( deckCard != null ) {
                            deckCard.revealedStealth = deckCard.revealed = sgame.AllPlayersRevealedFlags;
                            if( abilityOverrides != null ) {
                                deckCard.AddPersistOutOfPlayAbilities( abilityOverrides );
                            }
                            ScenarioScript.FireEvent( GameScriptContext.InitCard( sgame, deckCard ) );
                            if( deckCard.Abilities.HasOverride ) {
                                card.OverwriteAbilities( deckCard );
                            }
                        }

                        // might be redundant with the init code, but better safe than sorry:
                        GameController.TrackCard( Owner.Index, PlayerIdx, card.Iid, cardData.guid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Library );
                        // ClearIid must come after TrackCard, which reads card.Iid; afterwards the
                        // card is hidden, appended in list order and owned by this library.
                        card.ClearIid();
                        card.gameObject.SetActive( false );
                        knownCards.Add( card );
                        card.SetContainer( this );
                    }
                }
                
                // The tooltip follows knownCards[0]. With no known cards but a non-empty deck the
                // tooltip is hidden; with an empty deck it is left to the depletion card set by
                // UpdateStack.
                if( knownCards.Count > 0 ) {
                    setTooltipCard( knownCards[0] );
                } else if ( Count > 0 ) {
                    setTooltipCard( null );
                }
            }
        }

        /// <summary>
        /// Schedules the old known cards for destruction only when this library's wheel exists and
        /// is inactive, and never for zoom-locked cards; in every other case the list is just
        /// emptied and the card objects are left where they are.
        /// </summary>
        void clearKnownList() {
            if( CardWheel != null && !CardWheel.IsActive ) {
                foreach( Card card in knownCards ) {
                    if( !card.ZoomLocked ) {
                        card.SetState( CardState.PendingDestruction );
                        GameController.Instance.ScheduleForDestruction( card.gameObject );
                    }
                }
            }

            knownCards.Clear();
        }

        /// <summary>
        /// Builds a fresh visual card at the draw target, facing DrawTopCardTarget rather than the
        /// library, and sets this library as its logical container. Returns null if the card data
        /// is missing or instantiation fails.
        /// </summary>
        public Card InstantiateCardAtTop( IID iid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags, CardTracker.TrackedZone zone, bool addToGame = true, bool decrementCount = false ) {
            CardData cardData = CardDatabase.Instance.GetCardData( cardGuid );
            if( !XDebug.Verify( cardData != null ) ) {
                return null;
            }

            Card card = BrisaTec.Ccg.Card.Instantiate( cardData );
            if( !XDebug.Verify( card != null ) ) {
                return null;
            }

            card.transform.position = DrawTarget;
            card.transform.rotation = DrawTopCardTarget.rotation;

            card.Init( iid, cardData, burnState, Player.Index, flags, revealed, revealedStealth, true, addToGame );
            card.SetLogicalContainer( this );

            // With decrementCount the deck shrinks by one and the card is tracked with the
            // NoChange zone.
            if( decrementCount ) {
                SetCount( Count - 1 );
                GameController.TrackCard( Player.Index, Player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.NoChange );
            }

            return card;
        }

        /// <summary>
        /// The draw sound is optional (null-conditional), then the card is created with
        /// decrementCount true, so every draw lowers Count by one.
        /// </summary>
        public Card DrawCard( IID iid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags, bool addToGame = true ) {
            AudioData.Instance.GameplayCardDraw?.Play( transform.position );

            // Create the new card
            return InstantiateCardAtTop( iid, cardGuid, burnState, revealed, revealedStealth, flags, CardTracker.TrackedZone.Hand, addToGame, true );
        }

        /// <summary>
        /// Captures only iids, so the queued step resolves the card when it runs, not when it is
        /// queued. pnode is declared first so the lambda can capture the variable and pass the node
        /// on, letting finishAdd release it when the card lands. Nothing is queued while the
        /// presentation is inactive.
        /// </summary>
        public static void SendCardToTop( Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength ) {
            if( presentation.IsActive ) {
                IID playerIid = splayer.Iid;
                IID cardIid = scard.Iid;
                
                PresentationNode pnode = null;
                pnode = presentation.Sequence( playerIid, PresentationChannel.Library, time, animLength, false, () => {
                    Card card = GameController.Instance.TryGetObject<Card>( cardIid );
                    if( !XDebug.Verify( card != null ) ) {
                        XDebug.Log( "Unable to get card iid: {0}", cardIid );
                        return;
                    }

                    card.Owner.Library.AnimateAddCardTop( card, animLength, incrementCount: true, pnode: pnode );
                } );
    
            }
        }

        /// <summary>
        /// Same pattern as SendCardToTop, ending in the two-step bottom insertion.
        /// </summary>
        public static void SendCardToBottom( Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength ) {
            if( presentation.IsActive ) {
                IID playerIid = splayer.Iid;
                IID cardIid = scard.Iid;
                
                PresentationNode pnode = null;
                pnode = presentation.Sequence( playerIid, PresentationChannel.Library, time, animLength, false, () => {
                    Card card = GameController.Instance.TryGetObject<Card>( cardIid );
                    if( !XDebug.Verify( card != null ) ) {
                        XDebug.Log( "Unable to get card iid: {0}", cardIid );
                        return;
                    }

                    card.Owner.Library.AnimateAddCardBottom( card, animLength, incrementCount: true, pnode: pnode );
                } );
            
            }
        }

        /// <summary>
        /// Same pattern again; the shuffled path animates to the draw target like the top path and
        /// skips the visual container for ephemeral cards.
        /// </summary>
        public static void SendCardToDeckShuffled( Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength ) {
            if( presentation.IsActive ) {
                IID playerIid = splayer.Iid;
                IID cardIid = scard.Iid;
                
                PresentationNode pnode = null;
                pnode = presentation.Sequence( playerIid, PresentationChannel.Library, time, animLength, false, () => {
                    Card card = GameController.Instance.TryGetObject<Card>( cardIid );
                    if( !XDebug.Verify( card != null ) ) {
                        XDebug.Log( "Unable to get card iid: {0}", cardIid );
                        return;
                    }

                    card.Owner.Library.AnimateAddCardShuffled( card, animLength, incrementCount: true, pnode: pnode );
                } );
            
            }
        }

        /// <summary>
        /// The known list is computed now, from the front player's point of view, while the player
        /// is resolved by index only when the step runs; the step has zero duration.
        /// </summary>
        public static void PresentKnownList( Presentation presentation, SPlayer splayer, float time = 0f ) {
            if( presentation.IsActive ) {
                IID playerIid = splayer.Iid;
                int ownerIdx = splayer.Index;

                List<STuple<SLibCard, SCardAbility[]>> list = splayer.library.GetKnownList( GameController.Instance.FrontPlayerIdx );

                presentation.Sequence( playerIid, PresentationChannel.Library, time, 0.0f, () => {
                    Player player = GameController.GetPlayer( ownerIdx );
                    if( XDebug.Verify( player != null && player.Library != null ) ) {
                        player.Library.SetKnownList( list );
                    }
                } );
            }
        }

        /// <summary>
        /// A card with an iid is first recorded as in the library (or banished), then removed from
        /// the entity registry and stripped of its iid so it can no longer be looked up.
        /// Zoom-locked cards skip the animation and finish at once.
        /// </summary>
        public void AnimateAddCardTop( Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null ) {

            if( card.Iid != IID.Invalid ) {
                GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library );
                GameController.RemoveEntity( card.Iid );
                card.ClearIid();
            }

            if( card.ZoomLocked ) {
                finishAdd( card, incrementCount, banish, pnode );
                return;
            }

            // Every player's selection is cleared before the card changes container.
            SelectionController.AllPlayersUnselect( card );
            card.SetVisualContainer( this );
    
            // A positive length animates to the draw target and finishes in the completion
            // callback; zero or less snaps there and finishes in the same call.
            if( animLength > 0 ) {
                card.BeginAnimating();
                AnimPath.Animate( card.gameObject, DrawTarget, transform.rotation, animLength, () => {
                    finishAdd( card, incrementCount, banish, pnode );
                } );
            } else {
                card.SetPosition( DrawTarget );
                card.transform.rotation = transform.rotation;
                finishAdd( card, incrementCount, banish, pnode );
            }
        }

        /// <summary>
        /// Same steps as AnimateAddCardTop, except ephemeral cards never take this library as their
        /// visual container.
        /// </summary>
        public void AnimateAddCardShuffled( Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null ) {
            if( card.Iid != IID.Invalid ) {
                GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library );
                GameController.RemoveEntity( card.Iid );
                card.ClearIid();
            }

            if( card.ZoomLocked ) {
                finishAdd( card, incrementCount, banish, pnode );
                return;
            }
            
            SelectionController.AllPlayersUnselect( card );
            if( !card.IsEphemeral ) {
                card.SetVisualContainer( this );
            }
    
            if( animLength > 0 ) {
                card.BeginAnimating();
                AnimPath.Animate( card.gameObject, DrawTarget, transform.rotation, animLength, () => {
                    finishAdd( card, incrementCount, banish, pnode );
                } );
            } else {
                card.SetPosition( DrawTarget );
                card.transform.rotation = transform.rotation;
                finishAdd( card, incrementCount, banish, pnode );
            }
        }

        /// <summary>
        /// Same steps again, except the card travels along a two-node path: to BottomTargetSide
        /// with time animLength * 0.5, then to BottomTarget with time animLength, as passed to
        /// AnimPath.Node.
        /// </summary>
        public void AnimateAddCardBottom( Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null ) {

            if( card.Iid != IID.Invalid ) {
                GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library );
                GameController.RemoveEntity( card.Iid );
                card.ClearIid();
            }

            if( card.ZoomLocked ) {
                finishAdd( card, incrementCount, banish, pnode );
                return;
            }

            SelectionController.AllPlayersUnselect( card );
            if( !card.IsEphemeral ) {
                card.SetVisualContainer( this );
            }
    
            if( animLength > 0 ) {
                card.BeginAnimating();

                AnimPath.Animate( card.gameObject, new [] {
                    new AnimPath.Node( BottomTargetSide, transform.rotation, animLength * 0.5f ),
                    new AnimPath.Node( BottomTarget, transform.rotation, animLength )
                }, () => {
                    finishAdd( card, incrementCount, banish, pnode );
                } );
            } else {
                card.SetPosition( BottomTarget );
                card.transform.rotation = transform.rotation;
                finishAdd( card, incrementCount, banish, pnode );
            }
        }

        /// <summary>
        /// Decides where an arriving card ends up, in this order: an active wheel of this library
        /// takes it; otherwise a banished card leaves the game; otherwise a known card is parked;
        /// otherwise the object is destroyed while the count still rises. Returns early, without
        /// releasing pnode, once the game is no longer active.
        /// </summary>
        void finishAdd( Card card, bool incrementCount, bool banish, PresentationNode pnode ) {
            if( !GameController.IsActive ) {
                return;
            }
            var cardWheel = CardWheel;
            if( cardWheel != null && cardWheel.IsActive ) {
                // A card accepted by the wheel does not raise Count.
                if( cardWheel.AddCard( card ) ) {
                    XDebug.Log( "CardWheel active, setting incrementCount to false!" );
                    incrementCount = false;
                }
            } else if( banish ) {
                card.BanishFromGame();
                // Banished cards also leave Count unchanged.
                incrementCount = false;
            } else if( knownCards.Contains( card ) ) {
                returnKnownCardToLibrary( card );
            } else {
                XDebug.Log( "ScheduleForDestruction: {0}", card );
                card.SetState( CardState.PendingDestruction );
                GameController.Instance.ScheduleForDestruction( card.gameObject );
            }

            // Example: a card sent to the top of a 12-card deck with incrementCount true, not
            // banished and not known, is destroyed as an object and Count becomes 13.
            if( incrementCount ) {
                SetCount( Count + 1 );
            }

            // Releasing the node lets the presentation move past this step.
            if( pnode != null ) {
                pnode.released = true;
            }
        }

        /// <summary>
        /// state must be Idle before SetKnownList runs, otherwise it would store the list again
        /// instead of applying it.
        /// </summary>
        void SetIdle() {
            state = State.Idle;

            if( pendingKnownList != null ) {
                SetKnownList( pendingKnownList );
                pendingKnownList = null;
            }
        }

        /// <summary>
        /// Puts a returning known card back into the hidden idle state; tracking is updated only
        /// when both its iid and guid are valid.
        /// </summary>
        void returnKnownCardToLibrary( Card card ) {
            card.SetState( CardState.IdleInLibrary );
            if( card.Iid != IID.Invalid && card.CardGuid != GUID.Invalid ) {
                GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Library );
            }

            card.gameObject.SetActive( false );
            // The caller has checked that the card is in knownCards, so knownCards[0] exists here.
            if( card == knownCards[0] ) {
                setTooltipCard( card );
            }

            // The flag becomes true when any known card's visual container is something other than
            // this library, so SetIdle runs only when every known card is back.
            bool allCardsReturned = false;
            foreach( Card c in knownCards ) {
                if( c.VisualContainer != this ) {
                    allCardsReturned = true;
                    break;
                }
            }
            if( !allCardsReturned ) {
                // all cards have been returned to library idle state:
                SetIdle();
            }
        }

        /// <summary>
        /// No shuffle animation is played; the node is released at once so the presentation does
        /// not stall.
        /// </summary>
        public void AnimateShuffle( PresentationNode pnode = null ) {
            if( pnode != null ) {
                pnode.released = true;
            }
        }

        /// <summary>
        /// A null card hides the tooltip rather than clearing its content.
        /// </summary>
        void setTooltipCard( Card card ) {
            if( card == null ) {
                ShowCardTooltip( false );
                return;
            }

            CardTooltipController.UpdateCard( this, CardTooltipTarget, card );
        }

        /// <summary>
        /// With cards left, shows a clone of the first known card after a delay, kept only while
        /// the pointer stays inside, the wheel is not zoomed and Count stays positive; with cards
        /// left but none known, shows nothing. With zero (or fewer) cards, shows the depletion card
        /// if one is defined.
        /// </summary>
        void ShowCardTooltip( bool show, bool lerp = true ) {
            if( show ) {
                if( Count > 0 ) {
                    BaseCard card = null;
                    if( knownCards.Count > 0 ) {
                        card = knownCards[0];
                        if( card != null ) {
                            CardTooltipController.ShowDelayed( this, CardTooltipTarget, card, clone: true, stillShow: () => pointerInside && !Zoomed && Count > 0 );
                        }
                    }
                } else if( CardDatabase.Instance.DepletionCardData != null ) {
                    CardTooltipController.ShowDelayed( this, CardTooltipTarget, createDepletionCard(),
                        stillShow: () => pointerInside && Count == 0
                    );
                }
            } else {
                CardTooltipController.Hide( this, lerp );
            }
        }

        #region Zoom Implementation
        public bool IsZoomed => Zoomed;

        /// <summary>
        /// Zooming needs an idle library with at least one known card; unzooming is allowed while
        /// zooming or zoomed.
        /// </summary>
        public bool CanBeZoomed() => state == State.Idle && KnownCount > 0;
        public bool CanBeUnzoomed() => state == State.Zooming || state == State.Zoomed;

        public bool IsSelectable( SelectionController controller ) => true;
        
        public void OnSelected( SelectionController controller ) {
        }

        public void OnUnselected( SelectionController controller ) {
        }

        /// <summary>
        /// Reads the global wheel directly because its source is not yet this library. Starts only
        /// when idle, with known cards, and with a wheel that is not already active; the tooltip is
        /// hidden in every case.
        /// </summary>
        public void Zoom() {
            ShowCardTooltip( false );

            CardWheel cardWheel = GameController.Instance.CardWheel;
            if( Idle && KnownCount > 0 && cardWheel != null && !cardWheel.IsActive ) {
                state = State.Zooming;

                cardWheel.ClearValues();
                cardWheel.TitleTextLocalized = Localization.Get( "Deck" );
                cardWheel.TargetingMode = TargetingMode.None;

                // The handlers advance the state when the wheel finishes animating in and start
                // the return of cards when it closes.
                cardWheel.OnAnimatedIn += OnZoomed;
                cardWheel.OnClose += UnzoomCardWheel;

                cardWheel.SetLeftRightLabels( null, Localization.Get( "LibraryTop" ) );
                // Known cards are shown in reverse list order, with this library as the wheel's
                // source.
                cardWheel.Show( CardWheelType.LibraryZoom, this, Enumerable.Reverse( knownCards ), null, true );
            }
        }

        /// <summary>
        /// Completes the Zooming to Zoomed step when the wheel has animated in.
        /// </summary>
        public void OnZoomed( object cardWheel, EventArgs args ) {
            if( XDebug.Verify( Zoomed || Zooming ) ) {
                state = State.Zoomed;
            }
        }

        /// <summary>
        /// On wheel close, an empty wheel returns straight to Idle. Otherwise each card still
        /// visually in the wheel and active is unselected and animated to the top without raising
        /// Count; each one passes through finishAdd, and returnKnownCardToLibrary calls SetIdle
        /// once all known cards are back.
        /// </summary>
        void UnzoomCardWheel( object cardWheelObj, CardWheel.SelectionEventArgs args ) {
            CardWheel cardWheel = CardWheel;
            if( XDebug.Verify( cardWheel != null ) ) {
                if( cardWheel.CardCount <= 0 ) {
                    // no cards remaining to pop out...
                    SetIdle();
                    return;
                }

                // make card wheel pop cards back into the library
                foreach( Card card in cardWheel.Cards ) {
                    if( card.VisualContainer == cardWheel && card.gameObject.activeSelf ) {
                        cardWheel.ControllingPlayer.SelectionController.Unselect( card );

                        AnimateAddCardTop( card, cardWheel.AnimateInTime, false );
                    }
                }
            }
        }
    
        /// <summary>
        /// Sets Unzooming first, then cancels the wheel only if it is active and belongs to this
        /// library.
        /// </summary>
        public void Unzoom() {
            if( XDebug.Verify( Zoomed || Zooming ) ) {
                state = State.Unzooming;
                if( IsCardWheelActive ) {
                    CardWheel.Cancel();
                }
            }
        }

        /// <summary>
        /// A card inside this library's active wheel is unzoomed by the wheel; any other card
        /// unzooms itself back to the idle-in-library state and refreshes the stack when done.
        /// </summary>
        public void Unzoom( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if( XDebug.Verify( card != null ) ) {
                if( IsCardWheelActive && card.IsInCardWheel() ) {
                    // remove card from CardWheel and animate it back to Library
                    CardWheel.Unzoom( card );
                } else {
                    SelectionController.AllPlayersUnselect( card );
                    card.Unzoom( CardState.IdleInLibrary, Layers.Default, hideCardDuringUnzoom: false, endFn: UpdateStack );
                }
            }
        }
        #endregion

        #region EventHandling
        /// <summary>
        /// Hover selects the library for the front player; the tooltip and the delayed count text
        /// only start when no targeting is in progress. The old delay coroutine is stopped first so
        /// only one runs.
        /// </summary>
        public void OnPointerEnter( PointerEventData eventData ) {

            if( !GameController.IsInstantiated || SelectionController.FrontPlayer == null ) {
                return;
            }

            SelectionController.FrontPlayer.TrySelect( this );

            if( TargetingController.IsInstantiated && !TargetingController.Instance.IsTargeting ) {
                pointerInside = true;
                ShowCardTooltip( true );
                cancelRequestLibraryCountTextDelayed();
                requestLibraryCountTextDelayedCoroutine = StartCoroutine( requestLibraryCountTextDelayed() );
            }
        }

        /// <summary>
        /// Selection is kept while zoomed, so the wheel stays tied to the library. The requested
        /// count text is hidden unless the low-count warning is on, which keeps the warning visible
        /// after the pointer leaves.
        /// </summary>
        public void OnPointerExit( PointerEventData eventData ) {
            // Graceful/idempotent shutdown:
            if( !GameController.IsGameValid || SelectionController.FrontPlayer == null ) {
                return;
            }

            if( !Zoomed ) {
                SelectionController.FrontPlayer.Unselect( this );
            }

            pointerInside = false;

            ShowCardTooltip( false );
            cancelRequestLibraryCountTextDelayed();
            if( !showCountLow ) {
                hideRequestedLibraryCountText();
            }
        }

        public void OnPointerDown( PointerEventData eventData ) {
            pointerDownTime = Time.time;
        }

        public void OnPointerUp( PointerEventData eventData ) {
        }

        /// <summary>
        /// prevTargeting is read before TrySelect, so the double-tap check uses the targeting state
        /// from before this click. Example: with a sensitivity of 0.3 s, a press at 10.0 and a
        /// click at 10.2 give 0.2 &lt; 0.3 and open the wheel.
        /// </summary>
        public void OnPointerClick( PointerEventData eventData ) {

            if( !GameController.IsInstantiated || SelectionController.FrontPlayer == null ) {
                return;
            }

            bool prevTargeting = TargetingController.Instance.IsTargeting;
            SelectionController.FrontPlayer.TrySelect( this );
            // pointerDownTime holds Time.time at press, a value in seconds since start, so the
            // time elapsed since the press is compared against the double-tap sensitivity.
            if( !prevTargeting && Time.time - pointerDownTime < GameDatabase.Instance.uiData.DoubleTapTimeSensitivity ) {
                // Double tapped library -- Switch to cardwheel
                Zoom();
            }
        }
        #endregion
        
        /// <summary>
        /// Acts only when the value changes. Both turning on and turning off use the low-count fade
        /// time.
        /// </summary>
        void updateShowCountLow( bool showCountLow ) {
            if( this.showCountLow != showCountLow ) {
                this.showCountLow = showCountLow;
                if( showCountLow ) {
                    CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeLow;
                    CountTextLerpToggle.gameObject.SetActive( true );
                    CountTextLerpToggle.IsOn = true;
                } else {
                    CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeLow;
                    setCountTextLerpToggleOff();
                }
            }
        }

        /// <summary>
        /// When the toggle reports on but its ConversionProportion is approximately zero, nothing
        /// is waited for and the object is deactivated at once. Otherwise the completion handler is
        /// subscribed before the fade-out starts, so the end of the fade is always seen.
        /// </summary>
        void setCountTextLerpToggleOff() {
            if( CountTextLerpToggle.IsOn && Mathf.Approximately( CountTextLerpToggle.ConversionProportion, 0f ) ) {
                onCountTextLerpComplete( false );
            } else {
                CountTextLerpToggle.OnLerpComplete += onCountTextLerpComplete;
                CountTextLerpToggle.IsOn = false;
            }
        }

        void onCountTextLerpComplete( object sender, LerpCompleteArgs args ) {
            onCountTextLerpComplete( args.IsOn );
        }

        /// <summary>
        /// Only a lerp that ends off unsubscribes the handler and deactivates the text; a lerp that
        /// ends on leaves both in place.
        /// </summary>
        void onCountTextLerpComplete( bool isOn ) {
            if( !isOn ) {
                CountTextLerpToggle.OnLerpComplete -= onCountTextLerpComplete;
                CountTextLerpToggle.gameObject.SetActive( false );
            }
        }

        /// <summary>
        /// Hover-requested display uses its own fade time, separate from the low-count warning.
        /// </summary>
        void requestLibraryCountText() {
            CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeRequested;
            CountTextLerpToggle.gameObject.SetActive( true );
            CountTextLerpToggle.IsOn = true;
        }

        void hideRequestedLibraryCountText() {
            CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeRequested;
            setCountTextLerpToggleOff();
        }

        /// <summary>
        /// Waits the configured hover delay and shows the count only if the pointer is still
        /// inside; OnPointerExit stops it early.
        /// </summary>
        IEnumerator requestLibraryCountTextDelayed() {
            yield return new WaitForSeconds( GameDatabase.Instance.uiData.LibraryTextHoverDelay );
            if( pointerInside ) {
                requestLibraryCountText();
            }
        }

        void cancelRequestLibraryCountTextDelayed() {
            this.SafeStopCoroutine( ref requestLibraryCountTextDelayedCoroutine );
        }

        /// <summary>
        /// Refreshes each known card's text and the tooltip entry held for it.
        /// </summary>
        public void RefreshCardText() {
            foreach( Card card in knownCards ) {
                card.RefreshCardText();
                CardTooltipController.RefreshCardText( this, card.Iid, card.CardData );
            }
        }

        /// <summary>
        /// Makes sure no tooltip owned by this library outlives it.
        /// </summary>
        void OnDestroy() {
            CardTooltipController.Hide( this );
        }

        /// <summary>
        /// Maps the target state to the two highlights: None turns both off, Targetable turns on
        /// only the targetable one, Targeted turns on both.
        /// </summary>
        void setTargetState( TargetableObject.TargetStateT targetState ) {
            if( !XDebug.Verify( TargetableHighlight != null && TargetedHighlight != null ) ) {
                return;
            }

            switch( targetState ) {
                case TargetableObject.TargetStateT.None:
                    TargetableHighlight.IsOn = false;
                    TargetedHighlight.IsOn = false;
                    break;
                case TargetableObject.TargetStateT.Targetable:
                    TargetableHighlight.IsOn = true;
                    TargetedHighlight.IsOn = false;
                    break;
                case TargetableObject.TargetStateT.Targeted:
                    TargetableHighlight.IsOn = true;
                    TargetedHighlight.IsOn = true;
                    break;
                default:
                    XDebug.LogWarning( "Unhandled target state" );
                    break;
            }
        }


        /// <summary>
        /// Compares the presented Count with the simulation's count only when no phase state is
        /// current; during a phase it returns true without checking.
        /// </summary>
        public bool Validate( SGame sgame, SLibrary slibrary ) {
            if( sgame.CurrentPhaseState == null ) {
                if( !XDebug.Verify( Count == slibrary.Count, "Player {0} Library mismatch (Presentation:{1}  SGame:{2})", Player.Desc, Count, slibrary.Count ) ) {
                    return false;
                }
            }

            return true;
        }
    }
}
