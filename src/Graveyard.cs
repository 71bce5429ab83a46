using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	#region Graveyard

	// <summary>
	// <para>Holds a player's graveyard stack. Clicking it lays the cards out in the card wheel,
	// and the graveyard handles putting them back when the wheel closes.</para>
	// </summary>
	public class Graveyard : Entity, IEntity,
		UnityEngine.EventSystems.IPointerEnterHandler,
		UnityEngine.EventSystems.IPointerExitHandler,
		UnityEngine.EventSystems.IPointerClickHandler,
		UnityEngine.EventSystems.IPointerDownHandler,
		UnityEngine.EventSystems.IPointerUpHandler,
		ICardContainer, ISelectableObject, IZoomableObject
	{
		#region members

		public Transform Stack;
		public GameObject Model;
		public Transform topCardTarget;
		public Transform CardTooltipTarget;

		public LerpToggle TargetableHighlight;
		public LerpToggle TargetedHighlight;

		public TypogenicText CountText;
		public LerpToggleBase CountLerp;

		/// <summary>
		/// This must be non-zero, because Start divides the collider depth by it.
		/// </summary>
		public int expectedMaxGraveyardCount = 100;
		public float moveHeight = 1;

		private readonly List<Card> cards = new List<Card>();
		private readonly List<Card> tempCards = new List<Card>();

		private IID iid;
		private Player owner;
		private State state = State.Idle;
		private bool pointerInside = false;
		private float perCardOff = 0f;
		private float stackBaseOffset;

		#region enum State

		private enum State
		{
			Idle,
			Zooming,
			Zoomed,
			Unzooming
		}

		#endregion
		#endregion

		#region properties

		public IID Iid { get { return this.iid; } }
		public string Desc { get { return String.Format("Player[{0}].Boneyard", owner.Index); } }
		public int PlayerIdx { get { return owner.Index; } }

		// Graveyards don't have their own cards:
		public bool HasCard { get { return false; } }
		public BaseCard Card { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		public CardData CardData { get { return null; } }

		public int Lane { get { return -1; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Graveyard; } }
		public ActionTarget BuildActionTarget() { return ActionTarget.BuildGraveyard( this ); }

		public SAbilities Abilities { get { return default(SAbilities); } }

		public MonoBehaviour ToMonoBehaviour() { return this; }
		public Transform Transform { get { return transform; } }
		public override IEntity IEntity { get { return this; } }

		public new RectTransform PointerHitRect
		{
			get
			{
				var targetable = GetComponent<TargetableObject>();
				if( XDebug.Verify( targetable != null ) )
				{
					if( XDebug.Verify( targetable.modalSelectionCanvas != null ) )
					{
						var rect = targetable.modalSelectionCanvas.GetComponent<RectTransform>();
						XDebug.Verify( rect != null );
						return rect;
					}
				}
				return null;
			}
		}

		public int CardCount { get { return cards.Count; } }
		public Player Owner { get { return owner; } }
		public List<Card> Cards { get { return cards; } }

		private bool Zoomed { get { return state == State.Zoomed; } }
		private bool Zooming { get { return state == State.Zooming; } }
		private bool Unzooming { get { return state == State.Unzooming; } }
		private bool Idle { get { return state == State.Idle; } }

		public CardWheel CardWheel
		{
			get
			{
				if( GameController.Instance == null )
					return null;

				var cardWheel = GameController.Instance.CardWheel;
				// The cast to object makes this a reference comparison, so the shared wheel counts
				// only while this graveyard is its source.
				if( cardWheel == null || cardWheel.Source != (object)this )
					return null;
				return cardWheel;
			}
		}

		private bool IsCardWheelActive { get { return CardWheel != null && CardWheel.IsActive; } }
		#endregion

		/// <summary>
		/// initialize a graveyard for a prelaid player
		/// </summary>
		public void Init(Player player, IID iid)
		{
			owner = player; //set the player before Init() is called since Init sets lighting based off the player team

			this.iid = iid;
			
			Init();

			UpdateStack();

			GameController.AddEntity( this );

			var targetable = GetComponent<TargetableObject>();
			if( XDebug.Verify( targetable != null ) )
				targetable.InitSetTargetStateAction( setTargetState );
		}

		private void Start()
		{
			stackBaseOffset = Stack.transform.localPosition.y;
			float zOff = 0.25f;

			BoxCollider stackCollider = GetComponentInChildren<BoxCollider>(true);

			if ( XDebug.Verify( stackCollider != null ) )
			{
				zOff = stackCollider.size.z;
			}

			// This spreads the collider's depth over the expected maximum count. Piles larger than
			// expectedMaxGraveyardCount keep rising past the collider.
			perCardOff = zOff / expectedMaxGraveyardCount;

			//turn down opacity of count
			if ( CountLerp != null )
			{
				// Once the count has faded fully out, its GameObject is deactivated.
				// ShowCardTooltip reactivates it before fading it back in.
				CountLerp.OnLerpComplete += (obj, args) =>
				{
					LerpToggleBase slown = obj as LerpToggleBase;
					if ( slown != null && slown.IsLerpComplete && !slown.IsOn )
					{
						slown.SetGameObjectActive(false);
					}
				};
				CountLerp.IsOn = false;
			}
		}

		public bool Contains( Card card )
		{
			return Cards.IndexOf( card ) >= 0;
		}

		// <summary>
		// Sends a card to the graveyard.
		// Returns the delay factor, from 0 to X seconds, telling how much the animation took.
		// </summary>
		// <param name="card"></param>
		// <returns></returns>
		public const float DefaultAddTime = -1;
		public float Add( Card card, float time = DefaultAddTime )
		{
			// Ephemeral cards are recorded in the cards list too, so finishAdd can banish them
			// once they land.
			if( !Contains( card ) )
				card.SetLogicalContainer( this );

			//if the card is zoomlocked, it was already moved during revert
			if ( card.ZoomLocked )
			{
				return 0f;
			}

			SelectionController.AllPlayersUnselect(card);
			// The same flags are passed as both revealed masks, so every player can see a card
			// once it is in the graveyard.
			uint allRevealedFlags = GameController.Instance.SGame.AllPlayersRevealedFlags;
			card.SetReveal( allRevealedFlags, allRevealedFlags, false );
			if(!card.IsEphemeral)
				card.SetVisualContainer( this, CardCount );
			card.HideTooltipCollection( true );
			card.UpdateCastableHighlight();

			if (time == DefaultAddTime)
			{
				time = GameDatabase.Instance.uiData.GraveyardAddTimeSec;
			}
			//animate card add
			if ( time > 0 )
			{
				card.BeginAnimating();

				//adjust timings for longer paths
				int numNodes = 2;
				// Flooring the distance at 0.01 keeps the later divisions by movedDistance finite
				// when the card already sits on the target.
				float movedDistance = Vector3.Magnitude( card.transform.position - topCardTarget.transform.position ).Max( 0.01f );
				float seconds = time;
				// The per-node time shrinks as the path gets shorter. For example, time 0.5 over a
				// distance of 2 gives (0.5 − 0.25) / 2 = 0.125 per node and 0.25 in total. Any
				// distance under 1 makes seconds / distance exceed seconds, so the 0.05 floor
				// applies.
				float deatiledTime = ( ( seconds - (seconds / movedDistance) ) / numNodes ).Max( 0.05f );

				float fPercent = 0.5f;

				Vector3 midVert = Vector3.Lerp( card.transform.position, topCardTarget.transform.position, fPercent );
				Quaternion midRot = Quaternion.Slerp( card.transform.rotation, topCardTarget.transform.rotation, fPercent );
				// The arc lift grows with the distance. For example, moveHeight 1 over a distance
				// of 2 lifts the midpoint by 0.5. Distances under 1 give a negative lift, so the
				// midpoint dips below the straight line.
				midVert.y += moveHeight - ( moveHeight / movedDistance );

				float totalTime = deatiledTime*2;
				var path = new[] {
					new AnimPath.Node( midVert, midRot, deatiledTime*1, AnimPath.FieldFlags.None),
					new AnimPath.Node( topCardTarget.transform.position, topCardTarget.transform.rotation, totalTime, AnimPath.FieldFlags.None),
				};

				AnimPath.Animate( card.gameObject, path, () =>
				{
					// finished animating
					finishAdd( card );
				} );

				var sound = GlobalSingleton<AudioData>.Instance.GameplayCardToGraveyard;
				if ( sound != null )
					sound.Play( this.transform );
				// The caller gets the full two-node duration (deatiledTime × 2) to use as its
				// delay. The instant path below returns 0.
				return totalTime;
			}

			//set the position of the card
			card.SetPosition( topCardTarget.transform.position );
			card.transform.rotation = topCardTarget.transform.rotation;

			finishAdd( card );

			return 0f;
		}

		private void finishAdd( Card card )
		{
			//ignore anything if we shut down
			if ( !GameController.IsActive )
			{
				return;
			}

			bool resetTopCard = true;
			var cardWheel = CardWheel;
			// The card may have left the graveyard while it was animating, so membership is
			// checked again when the animation ends.
			if ( Contains( card ) )
			{
				if ( card.IsEphemeral )
				{
					//some sanity checks
					if ( card.Iid != IID.Invalid )
					{
						if ( !XDebug.Verify( GameController.Instance.SGame.GetEntity<SCard>( card.Iid ) == null, "Graveyard.finishAdd() - card still in game" ) )
						{
							return;
						}
					}


					card.BanishFromGame();
					return;
				}
				else
				{
					//this card is staying in the game, record it and set it idle
					card.SetState( CardState.IdleInGraveyard );
					GameController.TrackCard( card.Owner.Index, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Graveyard );
				}

				// If the dropped card is part of an active card wheel, add it into the card wheel as well.
				if ( cardWheel != null && cardWheel.IsActive && cardWheel.AddCard( card ) )
				{
					resetTopCard = false;
				}
			}
			else
			{
				XDebug.Log( string.Format("Aborting Graveyard.finishAdd() for [{0}] - no longer in graveyard", card));
				// While a wheel is open, the stack is not rebuilt for a card that has already
				// left.
				if(cardWheel != null && cardWheel.IsActive)
				{
					resetTopCard = false;
				}
				
			}
			if ( resetTopCard )
			{
				UpdateStack();
			}
		}

		private Card getTopCard()
		{
			// This scans from the end because the last idle card in the list is the most recent
			// one, and it is the one shown on top.
			for(int i = cards.Count - 1; i >= 0; i--)
			{
				var card = cards[i];
				if(XDebug.Verify(card != null) && card.IdleInGraveyard)
				{
					XDebug.Verify( !card.ZoomLocked && !AnimPath.IsAnimating(card.gameObject) );
					return card;
				}
			}
			return null;
		}

		private void UpdateStack()
		{
			int activeCards = 0;
			Card topCard = null;

			//loop through the cards and find the top one
			for ( int i = cards.Count - 1; i >= 0; --i )
				if ( XDebug.Verify( cards[i] != null ) && cards[i].IdleInGraveyard )
				{
					++activeCards;
					if ( topCard == null ) //mark the first instance we see as the top (i.e., most recent) one
					{
						topCard = cards[i];
					}
					else
					{
						//otherwise, deactivate all other cards because only one is visible at a time
						cards[i].gameObject.SetActive( false );
					}
				}
			if ( XDebug.Verify( Model != null ) )
				Model.SetActive( activeCards > 1 );

			// The stack is raised one perCardOff step per card, capped by the idle count. For
			// example, a 0.25 collider depth over 100 expected cards gives 0.0025 per card, so 10
			// idle cards out of 10 sit at base + 9 × 0.0025 = base + 0.0225. With no cards,
			// Min(-1, 0) puts the stack one step below the base.
			float curCardOff = ( stackBaseOffset + ( Mathf.Min( cards.Count - 1, activeCards ) * perCardOff ) );
			Stack.localPosition = new Vector3( Stack.localPosition.x, curCardOff, Stack.localPosition.z );

			if ( topCard != null ) //if there's still at least one card left
			{
				topCard.gameObject.SetActive( true );
				topCard.RefreshCardText();
				topCard.SetPosition( topCardTarget.transform.position );
				topCard.transform.rotation = topCardTarget.transform.rotation;
			}

			setTooltipCard( topCard );

			//don't reset to idle if we're zooming, zoomed, or in the process of unzooming
			if ( activeCards == CardCount )
			{
				state = State.Idle;
			}

			if ( XDebug.Verify( CountText != null ) )
			{
				CountText.Text = CardCount.ToString();
			}

			// The tooltip is reopened here because the top card may have changed while the pointer
			// stayed over the pile.
			if ( pointerInside && state == State.Idle )
			{
				ShowCardTooltip( true, true );
			}
		}

		#region ICardContainer

		Transform ICardContainer.transform { get { return base.transform; } }
		public Transform PlaceholderParent { get { return transform; } }

		public void AddLogical( BaseCard baseCard )
		{
			Card card = baseCard as Card;
			if( !XDebug.Verify( card != null ) )
				return;
			if( !cards.Contains( card ) )
				cards.Add( card );
		}

		public void AddVisual( BaseCard baseCard, int index )
		{
			Card card = baseCard as Card;
			if( !XDebug.Verify( card != null ) )
				return;

			card.transform.SetParent( transform, true );
			card.transform.localScale = Vector3.one;
			card.SetLayer( Layers.Default );
		}

		public void RemoveLogical( BaseCard baseCard )
		{
			Card card = baseCard as Card;
			if( !XDebug.Verify( card != null ) )
				return;
			if( XDebug.Verify( card.LogicalContainer == this ) )
				if( cards.Remove( card ) )
					UpdateStack();

			// If the card we removed was part of the card wheel, then we
			// should inform it so it can potentially cancel its own operation.
			// This is where we remove a card from
			// the graveyard and put it into the card wheel.
			if( card.IsInCardWheel() )
			{
				CardWheel cardWheel = CardWheel;
				if( XDebug.Verify( cardWheel != null ) )
					cardWheel.RemoveCard( card );
			}
		}

		public void RemoveVisual( BaseCard card )
		{
			if( !XDebug.Verify( card.VisualContainer == this ) )
				return;
			card.transform.SetParent( null );
		}
		#endregion

		public bool TryRemove( Card card )
		{
			// Membership is captured before the container is cleared, so the return value reflects
			// whether the card was here.
			bool contains = ( cards.IndexOf( card ) >= 0 );
			card.SetContainerZoomAware( null, 0 );
			return contains;
		}

		public void Bounce( Card card )
		{
			TryRemove( card );

			//if the card is zoomlocked, it was already moved during revert don't move it
			if ( !card.ZoomLocked )
			{
				card.SetPosition( topCardTarget.transform.position );
				card.transform.localRotation = topCardTarget.transform.rotation;
				card.ShowCard( 1f );
			}

			// Setup runs even for zoom-locked cards that were not repositioned.
			card.Setup( null );
		}

		#region unused
		//unused:
		public void Select( BaseCard card, SelectionController selector ) { }

		//unused:
		public void Unselect( BaseCard card, SelectionController selector ) { }

		//unused:
		public bool SelectNext( int dir ) { return false; }

		public int LogicalIndex( BaseCard baseCard )
		{
			Card card = baseCard as Card;
			if( !XDebug.Verify( card != null ) )
				return -1;
			return cards.IndexOf( card );
		}

		public int VisualIndex( BaseCard baseCard )
		{
			Card card = baseCard as Card;
			if( !XDebug.Verify( card != null ) )
				return -1;
			return cards.IndexOf( card );
		}
		#endregion

		#region ICardPositions

		public void GetCardPosition( BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca )
		{
			pos = Vector3.zero;
			rot = Quaternion.identity;
			sca = Vector3.one;
		}

		public void GetCardPosition( Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca )
		{
			XDebug.Verify( placeholder.card != null );
			GetCardPosition( placeholder.card, out pos, out rot, out sca );
		}
		#endregion

		#region IZoomableObject

		public bool IsZoomed { get { return state == State.Zoomed; } }

		public bool CanBeZoomed()
		{
			// Zooming requires the Idle state and at least one card, so it cannot start again
			// mid-animation or on an empty pile.
			return state == State.Idle && CardCount > 0;
		}

		public bool CanBeUnzoomed()
		{
			return state == State.Zooming || state == State.Zoomed;
		}
		#endregion

		#region ISelectableObject

		public bool IsSelectable( SelectionController controller )
		{
			return !BrisaTec.Util.SceneSingleton<TargetingController>.Instance.IsTargeting || BrisaTec.Util.SceneSingleton<TargetingController>.Instance.IsValidTarget( Owner );
		}
		public void OnSelected( SelectionController controller ) { 	}

		public void OnUnselected( SelectionController controller ) {}

		#endregion
		#region zoom

		// <summary>
		// This takes the stack of cards and then lays them out into the "card wheel".
		// </summary>
		public void Zoom()
		{
			ShowCardTooltip( false );
			CardWheel cardWheel = GameController.Instance.CardWheel;
			// The wheel is shared between containers, so zooming starts only when no other source
			// has it open.
			if( Idle && CardCount > 0 && cardWheel != null && !cardWheel.IsActive )
			{
				state = State.Zooming;
				if( XDebug.Verify( Model != null ) )
					Model.SetActive( false );
				// Every card, including those UpdateStack hid, is activated so the wheel can lay
				// them all out.
				foreach( Card card in cards )
				{
					card.SetActive( true );
					card.HideTooltipCollection( true );
				}

				cardWheel.ClearValues();
				cardWheel.TitleTextLocalized = Localization.Get( "Graveyard" );
				cardWheel.TargetingMode = TargetingMode.None;
				// These handlers are subscribed on every zoom. OnZoomed and UnzoomCardWheel are
				// what move the state on and send the cards back.
				cardWheel.OnAnimatedIn += OnZoomed;
				cardWheel.OnClose += UnzoomCardWheel;
				cardWheel.SetLeftRightLabels( Localization.Get( "GraveyardTop" ) );
				// The list is reversed so the wheel shows the most recent card first.
				cardWheel.Show( CardWheelType.GraveyardZoom, this, cards.Reverse<Card>(), null, true );
			}
		}

		public void OnZoomed( object cardWheel, EventArgs args )
		{
			if( XDebug.Verify( Zoomed || Zooming ) )
				state = State.Zoomed;
		}

		private void UnzoomCardWheel( object cardWheelObj, CardWheel.SelectionEventArgs args )
		{
			CardWheel cardWheel = CardWheel;

			if( XDebug.Verify( cardWheel != null ) )
			{
				// An empty wheel has nothing to send back, so the state is reset directly and no
				// UpdateStack runs.
				if( cardWheel.CardCount <= 0 )
				{
					state = State.Idle;
					return;
				}

				foreach( Card card in cardWheel.Cards )
				{
					// At this point, all cards still in the card wheel need
					// to be put back into the graveyard. This operation is
					// used when the user cancels the operation, and we need
					// to put the card we took from it back into their original
					// location.
					if( card.VisualContainer == (ICardContainer)cardWheel && card.gameObject.activeSelf )
					{
						cardWheel.ControllingPlayer.SelectionController.Unselect( card );
						// Each Add animates over the wheel's own animate-in time, and finishAdd
						// rebuilds the stack once the animation ends.
						Add( card, cardWheel.AnimateInTime ); // Warning: Changes the card's IsInCardWheel status in this.RemoveLogical() which is .Remove()
					}
				}

				ShowCardTooltip( false );
			}
		}

		public void Unzoom()
		{
			if( XDebug.Verify( Zoomed || Zooming ) )
			{
				state = State.Unzooming;
				// When the wheel is not active, only the state changes here.
				if( IsCardWheelActive )
					CardWheel.Cancel(); // This will eventually call UpdateStack()
			}
		}

		public void Unzoom( BaseCard baseCard )
		{
			Card card = baseCard as Card;
			if( XDebug.Verify( card != null ) )
			{
				//if it is still in the card wheel, call Unzoom on the card wheel, UpdateStack() is called at the end of that process
				if( card.IsInCardWheel() && IsCardWheelActive )
				{
					CardWheel.Unzoom( card );
				}
				else //... otherwise, call Unzoom on the card, UpdateStack() is called at the end of that process
				{
					card.Unzoom( CardState.IdleInGraveyard, Layers.Default, false, UpdateStack );
				}
			}
		}
		#endregion

		#region pointer events

		public void OnPointerEnter( UnityEngine.EventSystems.PointerEventData eventData )
		{
			if( !GameController.IsInstantiated || SelectionController.FrontPlayer == null )
				return;

			SelectionController.FrontPlayer.TrySelect( this );

			if( !BrisaTec.Util.SceneSingleton<TargetingController>.Instance.IsTargeting )
			{
				pointerInside = true;
				ShowCardTooltip( true );
			}
		}

		public void OnPointerExit( UnityEngine.EventSystems.PointerEventData eventData )
		{
			if( !GameController.IsGameValid || SelectionController.FrontPlayer == null )
				return;

			// While zoomed, the selection is kept even when the pointer leaves the pile.
			if( !Zoomed )
				SelectionController.FrontPlayer.Unselect( this );
			pointerInside = false;
			ShowCardTooltip( false );
		}

		public void OnPointerDown( UnityEngine.EventSystems.PointerEventData eventData ) { }
		public void OnPointerUp( UnityEngine.EventSystems.PointerEventData eventData ) { }

		public void OnPointerClick( UnityEngine.EventSystems.PointerEventData eventData )
		{
			if( !GameController.IsInstantiated || SelectionController.FrontPlayer == null )
				return;

			bool isTargeting = BrisaTec.Util.SceneSingleton<TargetingController>.Instance.IsTargeting;
			
			SelectionController.FrontPlayer.TrySelect( this );
			
			//do not zoom while targeting because the cardwheel will be in an inaccessible state
			if ( ! isTargeting ) 
			{
				Zoom();
			}

		}
		#endregion

		private void setTooltipCard( Card card )
		{
			if( card == null )
				ShowCardTooltip( false, true );
			else
				CardTooltipController.UpdateCard( this, CardTooltipTarget, card );
		}

		public virtual void OnDestroy()
		{
			CardTooltipController.Hide( this, true );
		}

		// <summary>
		// Thisn is called whenever the player points at it and the graveyard isn't zoomed in at the moment.
		// It sets if the graveyard tooltip should be visible, and will also dim/brighten the stack count text.
		// </summary>
		// <param name="show">If show is true, we show the tooltip.  Otherwise we just hide it if we're currently showing it.</param>
		// <param name="lerp">Whether or not to use a lerp opacity effect.  Looks bad in some cases like while zooming.</param>
		private void ShowCardTooltip( bool show, bool lerp = true )
		{
			Card card = null;
			if( show && CardCount > 0 )
			{
				card = getTopCard();
			}
			if( show && CardCount > 0 && card != null )
			{
				// The predicate is checked again when the delay ends, so a tooltip whose pointer
				// has left, or whose pile was zoomed or emptied, is never shown.
				CardTooltipController.ShowDelayed( this, CardTooltipTarget, card, true, () => pointerInside && !Zoomed && CardCount > 0, true, true );
			}
			else
			{
				CardTooltipController.Hide( this, lerp );
			}
			if( CountLerp != null )
			{
				if( show && CardCount > 0 )
				{
					// The object is reactivated before IsOn, because the fade-out handler in Start
					// deactivates it.
					CountLerp.SetGameObjectActive(true);
					CountLerp.IsOn = true;
				}
				else
				{
					CountLerp.IsOn = false;
				}
			}
		}

		// <summary>
		// This function is called when we peek at the graveyard stack or put cards there.
		// It refreshes the text boxes for the card text.
		// </summary>
		public void RefreshCardText()
		{
			foreach( var card in cards )
			{
				card.RefreshCardText();
				CardTooltipController.RefreshCardText( this, card.Iid, card.CardData );
			}
		}

		private void setTargetState( TargetableObject.TargetStateT targetState )
		{
			if( !XDebug.Verify( TargetableHighlight != null && TargetedHighlight != null ) )
				return;
			switch( targetState )
			{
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

			// When the scene is darkened for targeting, a targetable top card is raised above the
			// overlay so it stays visible. Otherwise it goes back to the default layer.
			Card card = getTopCard();
			if( card != null )
			{
				int DesiredLayer;
				if( ( ( targetState == TargetableObject.TargetStateT.Targetable ) || ( targetState == TargetableObject.TargetStateT.Targeted ) ) && ModalStates.Instance.IsActive( ModalState.TargetingDarken ) )
					DesiredLayer = Layers.AboveOverlay;
				else
					DesiredLayer = Layers.Default;
				// The layer is compared first, so the recursive layer change runs only when the
				// layer actually differs.
				if( card.gameObject.layer != DesiredLayer )
					CcgUtil.SetLayerRecursively( card.gameObject, DesiredLayer );
			}
		}

		public void AddTempCard( Card card )
		{
			tempCards.Add( card );
			if( XDebug.Verify( topCardTarget != null ) )
			{
				// Temp cards are parented to the top-card target and are not part of the cards
				// list, so the count, the stack and Validate ignore them.
				card.transform.SetParent( topCardTarget );
				card.transform.localPosition = Vector3.zero;
				card.transform.localRotation = Quaternion.identity;
				card.transform.localScale = Vector3.one;
				card.gameObject.SetActive(true);
			}
		}

		public void DestroyTempCards()
		{
			foreach(Card card in tempCards)
			{
				// Entries whose objects Unity has already destroyed compare equal to null and are
				// skipped.
				if(card != null)
				{
					Destroy( card.gameObject );
				}
			}
			tempCards.Clear();
		}

		public bool Validate( SGraveyard sgraveyard )
		{
			// This function is exceedingly slow due to scanning the nested data structures.  Despite this, it's extremely valuable for verifying that the local and core game logic states are in sync.
			if( !XDebug.Verify( sgraveyard.Count == CardCount, "Player {0} Graveyard count mismatch (Presentation:{1}  SGame:{2})", owner.Desc, CardCount, sgraveyard.Count ) )
				return false;

			Dictionary<IID, SCard> iidToSCard = new Dictionary<IID, SCard>();
			foreach( SCard scard in sgraveyard.Cards )
			{
				XDebug.Verify( !iidToSCard.ContainsKey( scard.Iid ), "Duplicate card in graveyard:{0} IID:{1}", owner.Desc, scard.Iid );
				// Dictionary.Add throws on a duplicate IID, so a duplicate is logged by the Verify
				// above and then aborts the check.
				iidToSCard.Add( scard.Iid, scard );
			}

			// Now verify each Graveyard item, removing items when they match.
			Dictionary<IID, Card> iidToCardCheck = new Dictionary<IID, Card>();
			foreach( Card card in Cards )
			{
				XDebug.Verify( !iidToCardCheck.ContainsKey( card.Iid ), "Duplicate card in graveyard:{0} IID:{1}", owner.Desc, card.Iid );
				// Each presentation card is matched to its core card by IID and checked from this
				// side first. The loop below then checks the reverse direction.
				if( XDebug.Verify( iidToSCard.ContainsKey( card.Iid ), "Graveyard mismatch:{0} missing Card:{1}", owner.Desc, card.Desc ) )
					card.Validate( iidToSCard[card.Iid] );
				// Dictionary.Add throws here too when the same IID appears twice among the
				// presentation cards.
				iidToCardCheck.Add( card.Iid, card );
			}

			foreach( SCard SCard in sgraveyard.Cards )
				if( XDebug.Verify( iidToCardCheck.ContainsKey( SCard.Iid ), "Graveyard mismatch:{0} missing SCard:{1}", owner.Desc, SCard.Desc ) )
					iidToCardCheck[SCard.Iid].Validate( SCard );
			return true;
		}
	}
	#endregion
}
