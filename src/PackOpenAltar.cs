/*
 * Runs the pack-opening altar. A dragged or auto-zipped pack moves to PackSocket while the server
 * is asked for its card GUIDs, and once both the move and the reply are done the pack opens and
 * six slots are dealt cards that the player reveals, zooms and dismisses. The move and the fetch
 * may finish in either order: cardGuids and pack.MovedToSocket together decide which callback
 * opens the pack. Update drives the Done and Next buttons each frame from the slot reveal states
 * plus a delayed safety flag. OnDonePressed hides the slots one by one, OnCardsHidden tears the
 * round down, and Next can start the following pack from the same stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;
using Moona;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Also serves as the IEditorCardContainer for the dealt cards, so most container drag and
	/// pointer hooks are empty and real input goes through the OnPackOpenCard* methods.
	/// </summary>
	public class PackOpenAltar : MonoBehaviour, IEditorCardContainer
	{
		/// <summary>
		/// Seconds after every slot has reached Revealing before the Done button is forced visible,
		/// even if some cards are not yet fully Revealed.
		/// </summary>
		public float	UiDelayAfterPackOpen			= 2.5f;

		/// <summary>
		/// Hashed once here so Animator calls do not repeat string lookups.
		/// </summary>
		private static readonly int animatorParamPackDragging		= Animator.StringToHash("PackDragging");
		private static readonly int animatorParamThreatenOpen		= Animator.StringToHash("ThreatenOpen");
		private static readonly int animatorParamOpen				= Animator.StringToHash("Open");
		private static readonly int animatorParamRevealingCards		= Animator.StringToHash("RevealingCards");
		private static readonly int animatorParamHidingCards		= Animator.StringToHash("HidingCards");

		public Transform PackSocket;
		public PackOpenCard PackOpenCard0;
		public PackOpenCard PackOpenCard1;
		public PackOpenCard PackOpenCard2;
		public PackOpenCard PackOpenCard3;
		public PackOpenCard PackOpenCard4;
		public PackOpenCard PackOpenCard5;
		public Canvas PackOpenCardCanvas;
		public CanvasGroup PackOpenCardCanvasGroup;
		public ProxyButton DoneButton;
		public LerpToggleBase DoneLerpToggle;
		public ProxyButton NextPackButton;
		public LerpToggleBase NextPackLerpToggle;
		public Animator Animator;
		public Transform zoomTarget;

		/// <summary>
		/// Every EditorCard spawned this round, in deal order; ClearCards destroys the cards and
		/// empties the list.
		/// </summary>
		private readonly List<EditorCard> cards = new List<EditorCard>();
		/// <summary>
		/// Shuffled GUIDs from the server, or null while a fetch is outstanding; a non-null value
		/// tells AnimatePackToCenterFinished that the reply has arrived.
		/// </summary>
		private List<BrisaTec.GUID> cardGuids;
		/// <summary>
		/// The six slots in fixed order, built in Start; its length is ExpectedPackCount.
		/// </summary>
		private PackOpenCard[] packOpenCards;
		private BaseEditorCard selectedCard;
		/// <summary>
		/// Number of OnRevealing calls since the last deal; reaching ExpectedPackCount tries to
		/// start the Done-button watchdog.
		/// </summary>
		private int revealingCount;
		private int ExpectedPackCount { get { return packOpenCards.Length; } }
		/// <summary>
		/// Card and time of the last left click, used for double-click detection.
		/// </summary>
		private PackOpenCard lastClickCard;
		private float lastClickTime;
		/// <summary>
		/// Non-null while the delayed safety call is pending, which keeps
		/// TrySetDoneButtonVisableSafety from starting a second one.
		/// </summary>
		private Coroutine doneButtonVisibleWatchDogCoroutine;
		/// <summary>
		/// Set by the watchdog; lets Update show Done before every card is Revealed.
		/// </summary>
		private bool showDoneButtonSafety;

		public BaseEditorCard	SelectedCard
		{
			get { return this.selectedCard; }
			// Only an EditorCard or null is accepted. The previous value moves into
			// LastSelectedCard only when the selection actually changes.
			set
			{
				XDebug.Verify( value == null || value as EditorCard != null );
				if( this.selectedCard != value )
				{
					this.LastSelectedCard	= this.selectedCard;
					this.selectedCard		= value as EditorCard;
				}
			}
		}
		/// <summary>
		/// Written by the SelectedCard setter and by SetLastSelectedCard.
		/// </summary>
		public BaseEditorCard	LastSelectedCard { get; private set; }

		/// <summary>
		/// True when the stack the last pack came from still holds at least one more pack; this
		/// drives the Next button.
		/// </summary>
		private bool hasAnotherPackOfSameType()
		{
			var stack = SceneSingleton<PackOpeningController>.Instance.LastPackOpeningStack;
			return stack != null && stack.Quantity > 0;
		}

		/// <summary>
		/// Collects the slot fields into packOpenCards. Both buttons start snapped hidden, and the
		/// card canvas starts active but invisible and not taking raycasts.
		/// </summary>
		private void Start()
		{
			this.packOpenCards = new PackOpenCard[]
			{
				this.PackOpenCard0,
				this.PackOpenCard1,
				this.PackOpenCard2,
				this.PackOpenCard3,
				this.PackOpenCard4,
				this.PackOpenCard5
			};

			if( XDebug.Verify( DoneLerpToggle != null ) ) DoneLerpToggle.SnapTo( 0 );
			if( XDebug.Verify( NextPackLerpToggle != null ) ) NextPackLerpToggle.SnapTo( 0 );
			if( XDebug.Verify( PackOpenCardCanvas != null ) ) PackOpenCardCanvas.gameObject.SetActive( true );
			if( XDebug.Verify( PackOpenCardCanvasGroup != null ) )
			{
				PackOpenCardCanvasGroup.interactable	= false;
				PackOpenCardCanvasGroup.blocksRaycasts	= false;
				PackOpenCardCanvasGroup.alpha			= 0;
			}
		}

		/// <summary>
		/// Recomputes button visibility every frame. Done shows when no card is zoomed and either
		/// the safety flag is set or all six cards are Revealed; Next also needs another pack in
		/// the stack.
		/// </summary>
		private void Update()
		{
			bool doneButtonVisable = !ModalStates.Instance.IsActive( ModalState.CardZoom ) && ( showDoneButtonSafety || AreAllCardsRevealed() );
			
			if( XDebug.Verify( DoneLerpToggle != null ) && DoneLerpToggle.IsOn != doneButtonVisable ) DoneLerpToggle.IsOn = doneButtonVisable;
			
			bool nextButtonVisable = doneButtonVisable && hasAnotherPackOfSameType();
			if( XDebug.Verify( NextPackLerpToggle != null ) && NextPackLerpToggle.IsOn != nextButtonVisable ) NextPackLerpToggle.IsOn = nextButtonVisable;

			// Holding Space while Next is available and the safety flag is set presses Next and
			// moves timeScale 20% of the way toward 1.5: from 1.0 it goes to 1.5 - 0.8*0.5 = 1.1,
			// then 1.18, then 1.244.
			if( nextButtonVisable && showDoneButtonSafety && Input.GetKey(KeyCode.Space) )
			{
				OnDonePressed( true );
				Time.timeScale = 1.5f - 0.8f * ( 1.5f -Time.timeScale );
			}

			// Any frame without Space restores normal time.
			if (!Input.GetKey(KeyCode.Space))
			{
				Time.timeScale = 1f;
			}
				
		}

		/// <summary>
		/// Only reacts while a PackOpeningStack owns the CardPackDragging state; its dragging pack
		/// is opened by the drag-drop route.
		/// </summary>
		public void OnDropTargetDrop( PointerEventData eventData )
		{
			var actor = ModalStates.Instance.GetActorForState<PackOpeningStack>( ModalState.CardPackDragging );
			if( actor != null )
			{
				AnimatePackToSocketAndOpen( actor.DraggingPack, true);
			}
		}

		/// <summary>
		/// Starts both halves of opening at once: the server fetch and the move to PackSocket.
		/// cardGuids is nulled first so a reply for an earlier pack cannot pass for this one's.
		/// When dropOrClick is true, an eased AnimPath runs over PackToSocketTimeDragDrop seconds;
		/// when false, the pack's own root-motion animation runs, fitted to end at the socket. Both
		/// routes end in AnimatePackToCenterFinished.
		/// </summary>
		public void AnimatePackToSocketAndOpen( CardPack pack, bool dropOrClick )
		{
			if( XDebug.Verify( pack != null ) )
			{
				pack.gameObject.SetLayerRecursively( Layers.AboveOverlay );
				Animator.SetTrigger( animatorParamOpen );
				Animator.SetBool( animatorParamRevealingCards, true );
				cardGuids = null;
				
				// start card fetch
				GlobalSingleton<ClientController>.Instance.OpenPack( 
					pack.ItemTypeGuid, 
					(cardGuids, error) => OnPackDataReceived(pack, cardGuids, error),
					SceneSingleton<PackOpeningController>.Instance.DebugCardFetchDelay);
					
				pack.Opened		= true;
				ModalStates.Instance.Set( ModalState.PackOpening, null );
				
				// Slots are reset before the new cards arrive, so no card state from the previous
				// round carries over.
				foreach( var card in packOpenCards ) card.ResetCard();

				if( dropOrClick )
				{
					pack.AnimateDragging( true );
					AnimPath.Node drop_point 
						= new AnimPath.Node(
							PackSocket.position, 
							PackSocket.rotation, 
							SceneSingleton<PackOpeningController>.Instance.PackToSocketTimeDragDrop );
							
					// The CallFinishOn flags run the finish callback even when the path is
					// cancelled or replaced, or the object is disabled or destroyed, so
					// MovedToSocket is still set.
					AnimPath.Animate( 
						pack.gameObject, 
						drop_point.AsEnmerable(), 
						() => AnimatePackToCenterFinished(pack), 			
						AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | 
						AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | 
						AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn );
					
				}
				else
				{
					var animFitter = pack.Animator.GetBehaviour<RootMotionAnimationFitter>();
					animFitter.DesiredEndPosition	= PackSocket.position;
					animFitter.OnFinishAnimation	= (args) => AnimatePackToCenterFinished(pack);
					pack.AnimateZipToSocket( true );
				}
			}
		}

		/// <summary>
		/// One half of the meeting point with OnPackDataReceived. It marks the move as done and
		/// opens the pack only if the GUIDs are already in; otherwise OnPackDataReceived opens it
		/// when they arrive.
		/// </summary>
		private void AnimatePackToCenterFinished( CardPack pack )
		{
			pack.MovedToSocket = true;
			
			// cards already received?
			if( cardGuids != null ) OpenPackAtAlterCenter( pack );
		}

		/// <summary>
		/// Plays the open sounds, hooks OnPackOpened to the pack's opened event and starts its open
		/// animation. It then readies the altar for a new round: card canvas shown and clickable,
		/// old cards destroyed, safety flag and watchdog reset, and both buttons interactable and
		/// snapped hidden.
		/// </summary>
		private void OpenPackAtAlterCenter( CardPack pack )
		{
			if( XDebug.Verify( pack != null ) )
			{
				GlobalSingleton<AudioData>.Instance.PackOpeningDropPack?.Play2D();
				GlobalSingleton<AudioData>.Instance.PackOpeningOpenPack?.Play2D();
				Animator.SetBool( animatorParamThreatenOpen, false );
				pack.OnOpenedEvent += OnPackOpened;
				pack.AnimateOpen();
				if( XDebug.Verify( PackOpenCardCanvasGroup != null ) )
				{
					PackOpenCardCanvasGroup.interactable	= true;
					PackOpenCardCanvasGroup.blocksRaycasts	= true;
					PackOpenCardCanvasGroup.alpha			= 1;
				}
				ClearCards();
				showDoneButtonSafety = false;
				MonoBehaviourUtil.SafeStopCoroutine( this, ref doneButtonVisibleWatchDogCoroutine );
				if( XDebug.Verify( DoneButton != null ) ) DoneButton.Instance.Interactable = true;
				if( DoneLerpToggle != null ) DoneLerpToggle.SnapTo( 0 );
				if( XDebug.Verify( NextPackButton != null ) )
				{
					NextPackButton.Instance.Interactable = true;
					// The Next button object is active only while the stack still has packs.
					NextPackButton.gameObject.SetActive(hasAnotherPackOfSameType());
				}
				if( NextPackLerpToggle != null ) NextPackLerpToggle.SnapTo( 0 );
			}
		}

		/// <summary>
		/// Fetch callback. On success the GUIDs are stored and shuffled with a clock seed, so slot
		/// order differs on each opening, and the pack opens if it has already reached the socket.
		/// </summary>
		private void OnPackDataReceived(CardPack pack, List<BrisaTec.GUID> cardGuids, string error)
		{
			// abort (e.g. if returning back from PO scene)
			if( gameObject == null || pack == null || pack.gameObject == null ) return;
			
			// No cards came: the error is shown and the altar unblocked, so the player can leave.
			if( !string.IsNullOrEmpty( error ) || cardGuids == null )
			{
				// Clearing PackOpening lifts the modal block. cardGuids stays null, so the
				// finished move will not open the pack.
				ModalStates.Instance.Clear( ModalState.PackOpening );
				GameDialog.ShowOk( Localization.Get( error ?? "InternalError" ) );
				return;
			}
			
			this.cardGuids = cardGuids;
			cardGuids.Shuffle( new Rng( Rng.GetClockSeed() ) );
			// Only slots whose index already exists in cards are bound here; the dealing coroutine
			// binds each slot again to its newly spawned card.
			for( int ii = 0; ii < cardGuids.Count; ii++ )
			{
				if( cards.IsValidIdx( ii ) ) packOpenCards[ii].Initialize( this, cards[ii] );
			}
			
			// check animation flag in case card data is returned a little bit later
			if( pack.MovedToSocket ) OpenPackAtAlterCenter(pack);
		}


		/// <summary>
		/// Runs when the pack's open animation completes and starts dealing; the coroutine removes
		/// this handler.
		/// </summary>
		private void OnPackOpened( object sender, EventArgs args )
		{
			StartCoroutine( SpawnCardsAndMoveToPositionCoroutine( sender as CardPack ) );
		}

		/// <summary>
		/// Deals one card per slot, in order. The first card waits PackCardDelayBeforeDeal and
		/// later ones wait PackCardDelayBetweenDealtCards; each card's path gets the same delay, so
		/// it holds at the spawn point before flying. The modal state moves from PackOpening to
		/// PackOpenRevealCards, and the pack is destroyed after DestroyPackAfterOpenDelay.
		/// </summary>
		private IEnumerator SpawnCardsAndMoveToPositionCoroutine( CardPack pack )
		{
			// Reset on each deal so OnRevealing counts only this round.
			revealingCount         = 0;
			var cardSpawnTarget = Vector3.zero;
			if( XDebug.Verify( pack != null ) ) 
			{
				cardSpawnTarget = pack.CardSpawnTarget.position;
				pack.OnOpenedEvent -= OnPackOpened;
				
				// animate destroy
				StartCoroutine( DestroyPackDelayed( pack ) );
			}
			ModalStates.Instance.Set( ModalState.PackOpenRevealCards, null );
			ModalStates.Instance.Clear( ModalState.PackOpening );
			
			for( int ii = 0; ii < packOpenCards.Length; ++ii )
			{
				var dealDelay = ii == 0 ? SceneSingleton<PackOpeningController>.Instance.PackCardDelayBeforeDeal : SceneSingleton<PackOpeningController>.Instance.PackCardDelayBetweenDealtCards; 
				
				SpawnCardAndMoveToPosition( cardSpawnTarget, ii, dealDelay );
				
				yield return new WaitForSeconds( dealDelay );
			}
		}

		/// <summary>
		/// Creates the card for slot ii from cardGuids[ii] and flies it from the pack's spawn point
		/// to the slot. A failed check skips only that slot.
		/// </summary>
		private void SpawnCardAndMoveToPosition( Vector3 cardSpawnTarget, int ii, float dealDelay )
		{
			var packOpenCard = GetPackOpenCard(ii);
			if( !XDebug.Verify( packOpenCard != null ) ) return;
			if( !XDebug.Verify( cardGuids != null ) ) return;
			if( !XDebug.Verify( cardGuids.IsValidIdx(ii) ) ) return;

			// get card-data
			var cardData    = MTSingleton<CardDatabase>.Instance.GetCardData( cardGuids[ii], "" );
			if( !XDebug.Verify( cardData != null ) ) return;

			// instantiate card
			var editorCard  = InstantiateEditorCard( cardData, cardSpawnTarget, packOpenCard );
			
			var cardGuid = cardGuids[ii];
			editorCard.info = new EditorCardInfo( cardGuid, 1, true );
			editorCard.Setup( false, true );
			
			editorCard.HideCount();

			packOpenCard.SetActive( true );
			packOpenCard.Initialize( this, editorCard );
			packOpenCard.StartAnimatingOutOfPack();
			
			// restore editor card position
			editorCard.transform.localPosition = Vector3.zero;
			
			// animate card egg to card-slot
			packOpenCard.CardRootMotion.position		= cardSpawnTarget;
			// Placing the root at the world spawn point and then reading localPosition converts
			// that point into slot space. The path then runs in local space to Vector3.zero, which
			// is the slot itself.
			var position								= packOpenCard.CardRootMotion.localPosition;
			var rotation								= packOpenCard.CardRootMotion.transform.rotation;
			var scaleStart								= Vector3.one * SceneSingleton<PackOpeningController>.Instance.PackOpenCardScaleStart;
			var scaleEnd								= packOpenCard.CardRootMotion.transform.localScale;
			
			var packOpenedData 							= SceneSingleton<PackOpeningController>.Instance;
			var distance 								= Vector3.Distance( position, Vector3.zero );
			float cardTravelSpeed 						= packOpenedData.PackCardsTravelSpeed;
			// Travel time grows with distance: a spawn point 3 units from the slot at speed 6
			// gives 0.5 s, so the last node lands at dealDelay + 0.5.
			float time									= distance / cardTravelSpeed;
			// Three nodes: appear at the start scale, hold still until dealDelay, then move to the
			// slot while growing to the slot's own scale.
			var path 									= new[]
														  {
															  new AnimPath.Node( position, rotation, scaleStart, 0  ),
															  new AnimPath.Node( position, rotation, scaleStart, dealDelay  ),
															  new AnimPath.Node( Vector3.zero, rotation, scaleEnd, dealDelay + time )
															 };

			AnimPath.Animate( packOpenCard.CardRootMotion.gameObject, path, packOpenCard.OnAnimatedOutOfPack,
							    AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | 
								AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | 
								AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | 
								AnimPath.PathFlags.PositionLocal | AnimPath.PathFlags.EaseIn );
							
			// The deal sound is timed to the moment the card starts moving, shifted by
			// PackCardDealCardSoundOffset.
			MonoBehaviourUtil.DoAfterDelay( this, dealDelay + packOpenedData.PackCardDealCardSoundOffset, 
				() => GlobalSingleton<AudioData>.Instance.PackOpeningDealCard?.Play2D() );
		}

		private IEnumerator DestroyPackDelayed( CardPack pack )
		{
			yield return new WaitForSeconds( SceneSingleton<PackOpeningController>.Instance.DestroyPackAfterOpenDelay );
			if( XDebug.Verify( pack != null ) ) Destroy( pack.gameObject );
		}

		/// <summary>
		/// Builds a face-down card under the slot's CardParent, on the AboveOverlay layer, showing
		/// the favourite cardback. It registers this altar as the card's container and records the
		/// card in cards.
		/// </summary>
		private EditorCard InstantiateEditorCard(CardData cardData, Vector3 spawnTarget, PackOpenCard packOpenCard)
		{
			EditorCard result = EditorCard.InstantiateEditorCard(cardData.IsFullArt, packOpenCard.CardParent);
			result.transform.localScale = Vector3.one;
			result.container = this;
			result.SetActive( true );

			result.gameObject.SetLayerRecursively(Layers.AboveOverlay);

			result.HideCount();
			result.SetupCardback( GlobalSingleton<ClientController>.Instance.FavoriteCardback );
			
			cards.Add(result);
			return result;
		}

		/// <summary>
		/// These checks rely on RevealStateT being ordered by progress; any null slot makes them
		/// false.
		/// </summary>
		public bool AreAllCardsWaitingForRevealOrFurther()
		{
			return packOpenCards.All( c => c != null && c.RevealState >= PackOpenCard.RevealStateT.WaitingForReveal );
		}

		public bool AreAllCardsRevealingOrFurther()
		{
			return packOpenCards.All( c => c != null && c.RevealState >= PackOpenCard.RevealStateT.Revealing );
		}

		public bool AreAllCardsRevealed()
		{
			return packOpenCards.All( c => c != null && c.RevealState == PackOpenCard.RevealStateT.Revealed );
		}

		/// <summary>
		/// Slots without an EditorCard map to CardRarity.Count and are left out; if no card is
		/// Common or Uncommon, the result is true.
		/// </summary>
		public bool AreAllCommonsAndUncommonsRevealed()
		{
			var nonMythicCards	= packOpenCards.Where((PackOpenCard packOpenCard) =>
			{
				var rarity = packOpenCard?.EditorCard?.Rarity ?? CardRarity.Count;
				return rarity == CardRarity.Common || rarity == CardRarity.Uncommon;
			});

			return nonMythicCards.All( c => c.RevealState == PackOpenCard.RevealStateT.Revealed );
		}

		/// <summary>
		/// Called as each card enters Revealing; the sixth call tries to start the Done-button
		/// watchdog.
		/// </summary>
		public void OnRevealing( PackOpenCard revealedCard )
		{
			++revealingCount;
			if( revealingCount >= ExpectedPackCount )
			{
				TrySetDoneButtonVisableSafety();
			}
		}

		public void OnRevealed( PackOpenCard revealedCard )
		{
		}

		/// <summary>
		/// For a card that can be unzoomed, the zoom modal is cleared before the card is destroyed.
		/// </summary>
		private void ClearCards()
		{
			foreach (EditorCard editorCard in cards)
			{
				if( editorCard.CanBeUnzoomed() ) ModalStates.Instance.Clear(ModalState.CardZoom);
				Destroy(editorCard.gameObject);
			}
			cards.Clear();
		}

		/// <summary>
		/// Index-based lookup that returns null when the index is out of range.
		/// </summary>
		private PackOpenCard GetPackOpenCard( int index )
		{
			if( XDebug.Verify( index >= 0 ) && XDebug.Verify( index < packOpenCards.Length ) ) return packOpenCards[index];
			return null;
		}

		/// <summary>
		/// Ignored while a card is zoomed. Disables both buttons, switches the Animator to hiding,
		/// cancels the safety flag and watchdog, then hides the cards; nextPack decides whether the
		/// next pack from the same stack follows.
		/// </summary>
		public void OnDonePressed(bool nextPack)
		{
			if (ModalStates.Instance.IsActive(ModalState.CardZoom)) return;
			if( XDebug.Verify( DoneButton != null ) ) DoneButton.Instance.interactable = false;
			if( XDebug.Verify( NextPackButton != null ) ) NextPackButton.Instance.interactable = false;

			if( XDebug.Verify( Animator != null ) )
			{
				Animator.SetBool( animatorParamHidingCards, true );
				Animator.SetBool( animatorParamRevealingCards, false );
			}
			showDoneButtonSafety = false;
			MonoBehaviourUtil.SafeStopCoroutine( this, ref doneButtonVisibleWatchDogCoroutine );

			StartCoroutine( HideCardsCoroutine(nextPack) );
		}

		/// <summary>
		/// Hides the slots one after another, HideDelayBetweenCards apart. For Next it then waits
		/// NextPackDelay and has the last stack drag and open its next pack.
		/// </summary>
		private IEnumerator HideCardsCoroutine(bool nextPack)
		{
			foreach( var c in packOpenCards )
			{
				c.Hide();
				yield return new WaitForSeconds( SceneSingleton<PackOpeningController>.Instance.HideDelayBetweenCards );
			}

			if (nextPack)
			{
				yield return new WaitForSeconds( SceneSingleton<PackOpeningController>.Instance.NextPackDelay );
				var stack = SceneSingleton<PackOpeningController>.Instance.LastPackOpeningStack;
				stack?.AutoDragAndOpenPack();
			}
		}

		/// <summary>
		/// Tears down the round: cards destroyed, buttons lerped out, canvas hidden, reveal modal
		/// cleared and emptied stacks removed.
		/// </summary>
		public void OnCardsHidden()
		{
			Animator.SetBool( animatorParamHidingCards, false );
			ClearCards();
			if( XDebug.Verify( DoneLerpToggle != null ) ) DoneLerpToggle.LerpTo( 0 );
			if( XDebug.Verify( NextPackLerpToggle != null ) ) NextPackLerpToggle.LerpTo( 0 );
			if( XDebug.Verify( PackOpenCardCanvasGroup != null ) )
			{
				PackOpenCardCanvasGroup.interactable	= false;
				PackOpenCardCanvasGroup.blocksRaycasts	= false;
				PackOpenCardCanvasGroup.alpha			= 0;
			}
			ModalStates.Instance.Clear( ModalState.PackOpenRevealCards );
			SceneSingleton<PackOpeningController>.Instance.CleanupEmptyStacks();
		}

		/// <summary>
		/// Deactivating the slots when a new drag starts hides any cards left over.
		/// </summary>
		public void OnPackDragBegin()
		{
			foreach( var c in packOpenCards )
			{
				c.SetActive( false );
			}
			Animator.SetBool( animatorParamPackDragging, true );
		}

		public void OnPackDragEnd()
		{
			Animator.SetBool( animatorParamPackDragging, false );
		}
        
		/// <summary>
		/// Hovering a dragged pack over the altar puts both the pack and the altar Animator into
		/// the threaten-open pose; OnDropTargetPointerExit reverses it.
		/// </summary>
		public void OnDropTargetPointerEnter( PointerEventData eventData )
		{
			var actor = ModalStates.Instance.GetActorForState<PackOpeningStack>( ModalState.CardPackDragging );
			if( actor != null )
			{
				var pack = actor.DraggingPack;
				if( XDebug.Verify( pack != null ) )
				{
					pack.ThreatenOpen( true );
					OnThreatenOpen( true );
				}
			}
		}

		public void OnDropTargetPointerExit( PointerEventData eventData )
		{
			var actor = ModalStates.Instance.GetActorForState<PackOpeningStack>( ModalState.CardPackDragging );
			if( actor != null )
			{
				var pack = actor.DraggingPack;
				if( XDebug.Verify( pack != null ) )
				{
					pack.ThreatenOpen( false );
					OnThreatenOpen( false );
				}
			}
		}

		public void OnThreatenOpen( bool isThreatenOpen )
		{
			Animator.SetBool( animatorParamThreatenOpen, isThreatenOpen );
		}
		
		/// <summary>
		/// Unselects the previous card before selecting the new one; passing null just clears the
		/// selection.
		/// </summary>
		public void Select( BaseEditorCard card )
		{
			BaseEditorCard previous = this.SelectedCard;

			this.SelectedCard = card;
			if( previous != null ) previous.Unselect();
			if( this.SelectedCard != null ) this.SelectedCard.Select();
		}

		public void OnPointerEnter( PointerEventData eventData, BaseEditorCard card )
		{
		}

		public void OnPointerExit( PointerEventData eventData, BaseEditorCard card )
		{
		}

		public void OnPointerClick( PointerEventData eventData, BaseEditorCard card )
		{
		}
		
		/// <summary>
		/// Ignored while zoomed or while the card is still being pulled from the pack. Hover
		/// selects the card. A waiting common or uncommon flips at once, toward the side of the
		/// card the pointer is on, while Rare or higher only shows a threatened reveal and needs a
		/// press in OnPackOpenCardPointerDown.
		/// </summary>
		public void OnPackOpenCardPointerEnter( PointerEventData data, PackOpenCard packOpenCard )
		{
			if( ModalStates.Instance.IsActive( ModalState.CardZoom ) || packOpenCard == null || packOpenCard.RevealState == PackOpenCard.RevealStateT.PullingFromPack ) return;
			Select( packOpenCard.EditorCard );
			if( packOpenCard.RevealState == PackOpenCard.RevealStateT.WaitingForReveal && packOpenCard.EditorCard != null && packOpenCard.EditorCard.setupAsGuid.IsValid)
			{
				if( packOpenCard.EditorCard.Rarity < CardRarity.Rare )
				{
					// check flip direction
					bool isRight = true;
					// If the screen point cannot be mapped into the card, isRight stays true.
					if( RectTransformUtility.ScreenPointToLocalPointInRectangle( packOpenCard.GetComponent<RectTransform>(), data.position, Camera.main, out var localPos) )
					{
						isRight = (localPos.x > 0);
					}
					packOpenCard.Reveal( isRight );
					TrySetDoneButtonVisableSafety();
				}
				else
				{
					packOpenCard.ThreatenReveal( true );
				}
			}
		}

		/// <summary>
		/// Starts the one-shot watchdog only when none is pending and every slot is at least
		/// Revealing; after UiDelayAfterPackOpen seconds it sets the safety flag.
		/// </summary>
		void TrySetDoneButtonVisableSafety()
		{
			if( doneButtonVisibleWatchDogCoroutine == null &&  AreAllCardsRevealingOrFurther() )
			{
				doneButtonVisibleWatchDogCoroutine = MonoBehaviourUtil.DoAfterDelay( this, UiDelayAfterPackOpen, DoneButtonVisableSafetyCo );
			}
		}
		
		void DoneButtonVisableSafetyCo()
		{
			showDoneButtonSafety = true;
			doneButtonVisibleWatchDogCoroutine = null;
		}

		/// <summary>
		/// Cancels a threatened reveal on a card that is still waiting, and clears the selection.
		/// </summary>
		public void OnPackOpenCardPointerExit( PointerEventData data, PackOpenCard packOpenCard )
		{
			if( ModalStates.Instance.IsActive( ModalState.CardZoom ) ) return;
     
			if( packOpenCard != null && packOpenCard.RevealState == PackOpenCard.RevealStateT.WaitingForReveal ) packOpenCard.ThreatenReveal( false );
			Select( null );
		}

		/// <summary>
		/// A press reveals any waiting card with a valid GUID; this is how Rare and higher cards
		/// get revealed.
		/// </summary>
		public void OnPackOpenCardPointerDown( PointerEventData data, PackOpenCard packOpenCard )
		{
			if( !ModalStates.Instance.IsActive( ModalState.CardZoom ) && packOpenCard != null && packOpenCard.EditorCard != null)
			{				
				if( packOpenCard.EditorCard.Guid.IsValid && packOpenCard.RevealState == PackOpenCard.RevealStateT.WaitingForReveal)
				{
					packOpenCard.Reveal(false);
					TrySetDoneButtonVisableSafety();
				}
			}
		}

		/// <summary>
		/// While a card is zoomed, any click just unzooms. On a revealed card, a second left click
		/// on the same card within DoublePressTimeSensitivity zooms it, and a right click zooms it
		/// at once.
		/// </summary>
		public void OnPackOpenCardPointerClick( PointerEventData eventData, PackOpenCard packOpenCard )
		{
			if( ModalStates.Instance.IsActive( ModalState.CardZoom ) ) ModalStates.Instance.Clear( ModalState.CardZoom );
			else if( packOpenCard.RevealState == PackOpenCard.RevealStateT.Revealed && XDebug.Verify( packOpenCard.EditorCard != null ) )
			{
				if( eventData.button == PointerEventData.InputButton.Left  )
				{
					if( Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickCard == packOpenCard )
					{
						// check double click zoom
						Zoom( packOpenCard );
						ClearDoubleClick();
					}
					else
					{
						lastClickTime = Time.time;
						lastClickCard = packOpenCard;
					}
				}
				else if( eventData.button == PointerEventData.InputButton.Right )
				{
					// right-click zoom right away
					Zoom( packOpenCard );
					ClearDoubleClick();
				}
			}
		}

		/// <summary>
		/// Scrolling down closes the zoom; scrolling up zooms the selected card if it is revealed.
		/// </summary>
		private void OnGUI()
		{
			if( Event.current.type == EventType.ScrollWheel )
			{
				if( Input.GetAxis("Mouse ScrollWheel") < 0 )
				{
					if( ModalStates.Instance.IsActive( ModalState.CardZoom ) )
					{
						ModalStates.Instance.Clear( ModalState.CardZoom );
					}
				}
				else if( Input.GetAxis("Mouse ScrollWheel") > 0 )
				{
					// zoom on selected card (on mouse wheel up)
					if( !ModalStates.Instance.IsActive( ModalState.CardZoom ) && SelectedCard != null )
					{
						var card = GetPackOpenCard( SelectedCard );
						if( card != null && card.RevealState == PackOpenCard.RevealStateT.Revealed ) Zoom( card );
					}
				}
			}
		}
		
		/// <summary>
		/// Records the card's world pose and parent, reparents the card under zoomTarget and
		/// registers CardZoom with an undo action. Clearing CardZoom puts the card back under its
		/// old parent and unzooms it to the recorded pose. When that finishes, the card under the
		/// pointer, if it is not the selected one, is sent a synthetic pointer enter.
		/// </summary>
		private void Zoom(PackOpenCard packOpenCard)
		{
			Vector3 pos					= packOpenCard.EditorCard.transform.position;
			Quaternion rot				= packOpenCard.EditorCard.transform.rotation;
			Vector3 sca					= packOpenCard.EditorCard.transform.lossyScale;
			Transform cardParent		= packOpenCard.EditorCard.transform.parent;

			packOpenCard.EditorCard.transform.SetParent( zoomTarget );
			
			ModalStates.Instance.Set(ModalState.CardZoom, packOpenCard, () =>
			{
				packOpenCard.EditorCard.transform.SetParent( cardParent );
				System.Action<bool> onFinishedUnzoom = (bool b) =>
				{
					packOpenCard.EditorCard.DisableInteractableHighlight();
					packOpenCard.SetHideEffects( false );

					// if the user hovers above an different card before unzoom is finished
					// then the other card will not get the pointer callbacks
					var pointerOverCard	= getPointerOverCard();
					if( pointerOverCard != null && pointerOverCard != SelectedCard ) OnPackOpenCardPointerEnter( new PointerEventData( EventSystem.current ), pointerOverCard ); 
				};
				packOpenCard.EditorCard.Unzoom(pos, rot, sca, GameDatabase.Instance.uiData.EditorUnzoomSpeed, onFinishedUnzoom);
			});
			
			packOpenCard.SetHideEffects( true );
			packOpenCard.EditorCard.Zoom(zoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed, null);
		}

		/// <summary>
		/// Negative infinity makes the next time comparison fail, so the next click starts a new
		/// pair.
		/// </summary>
		void ClearDoubleClick()
		{
			lastClickTime		= float.NegativeInfinity;
			lastClickCard		= null;
		}

		/// <summary>
		/// Returns the first slot whose card contains the pointer, or null.
		/// </summary>
		PackOpenCard getPointerOverCard()
		{
			foreach( var c in packOpenCards )
			{
				if( c.EditorCard != null && c.EditorCard.IsPointerInside() ) return c;
			}
			return null;
		}

		public void OnInitializePotentialDrag( PointerEventData eventData, BaseEditorCard card )
		{
		}

		public void OnBeginDrag( PointerEventData eventData, BaseEditorCard card )
		{
		}

		public void OnDrag( PointerEventData eventData, BaseEditorCard card )
		{
		}

		public void OnEndDrag( PointerEventData eventData, BaseEditorCard card )
		{
		}

		public void OnPointerDown( PointerEventData eventData, BaseEditorCard card )
		{
		}

		public void OnPointerUp( PointerEventData eventData, BaseEditorCard card )
		{
		}

		// no card prefabs here
		public bool IsDraggingCard { get { return false; } }
		public ParticleSystem NewCardVfx { get { return null; } }

		/// <summary>
		/// Puts an unzoomed card back at its parent's origin with no rotation and restores the
		/// overlay layer.
		/// </summary>
		public void OnUnzoomed(BaseEditorCard card)
		{
			if( XDebug.Verify( card != null ) )
			{
				card.transform.localPosition	= Vector3.zero;
				card.transform.localRotation	= Quaternion.identity;
				
				card.gameObject.SetLayerRecursively( Layers.AboveOverlay );
			}
		}

		public bool IsFullyInView(BaseEditorCard card) { return true; }
		public void ScrollToTarget(BaseEditorCard card, bool instant) { }
		public void SetLastSelectedCard( BaseEditorCard card ) { LastSelectedCard = card; }

		/// <summary>
		/// The row and wrap arguments are not used; stepping always wraps around the six slots.
		/// </summary>
		public BaseEditorCard GetPrevCard( BaseEditorCard card, bool row, bool wrap )
		{
			return GetCardWithOffset( card, -1 );
		}

		public BaseEditorCard GetNextCard( BaseEditorCard card, bool row, bool wrap )
		{
			return GetCardWithOffset( card, 1 );
		}

		/// <summary>
		/// Finds the card's slot and steps with wrap-around: from slot 0 with delta -1, (0 - 1 + 6)
		/// % 6 = 5. The result is read from cards, which is filled in deal order, so position 5
		/// there is the card spawned for slot 5 when every earlier spawn succeeded. A position past
		/// cards.Count gives null.
		/// </summary>
		private BaseEditorCard GetCardWithOffset( BaseEditorCard card, int delta )
		{
			var index = IndexOf( card );
			if( index !=  -1 )
			{
				index = ((index + delta) + packOpenCards.Length) % packOpenCards.Length;
				if( index < cards.Count) return cards[index];
			}
			return null;
		}

		/// <summary>
		/// Matches by reference against each slot's EditorCard; returns -1 for null or when no slot
		/// matches.
		/// </summary>
		private int IndexOf( BaseEditorCard card )
		{
			if( card != null )
			{
				for( int ii = 0; ii < packOpenCards.Length; ++ii )
				{
					if( packOpenCards[ii].EditorCard == card ) return ii;
				}
			}
			return -1;
		}

		private PackOpenCard GetPackOpenCard( BaseEditorCard card )
		{
			var ii = IndexOf( card );
			if( ii >= 0 && ii < packOpenCards.Length ) return packOpenCards[ii];
			return null;
		}
		
		/// <summary>
		/// Fixed scale factor of 1.
		/// </summary>
		public float GetCanvasScaleFactor()
		{
			return 1f;
		}
	}
}
