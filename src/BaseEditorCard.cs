/*
 * Drives a card view: it finds its CardData from the GUID in info, builds the name and rules text,
 * loads art at a quality that suits its zoom and active state, and passes every pointer and drag
 * event to its container. The art starts from a low-quality texture. A coroutine then swaps in the
 * detailed level, waiting until at least 100 ms have passed since the last texture load that
 * TextureManager recorded. Zoom and Unzoom animate the transform, step the state through Zooming
 * to Zoomed or Unzooming to Idle, and fire the OnZoom callback once at the end. Show fades the
 * card through a LerpToggle and renders the face to an imposter texture while it fades; the vanity
 * text box fades separately in its own coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

using TMPro;

using Moona;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public abstract class BaseEditorCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IRefreshText, IRefreshFraming
	{
		public enum State
		{
			Idle, Zooming, Zoomed, Unzooming, Dragging, Appear, Disappear
		}

		/// <summary>
		/// Size of texturesArtQualityLevels; each ArtTextureQuality value, cast to int, indexes one
		/// slot.
		/// </summary>
		private const int ArtTextureQualityLevelCount = 2;

		public Renderer InteractableHighlight;
		public MeshRenderer Blank; // a 1x1 transparent texture hiding the quad art but allowing the art to cast shadows
		public MeshRenderer artMesh;
		public MeshRenderer backMesh;
		public TextMeshPro nameText;
		public TextMeshPro typeText;
		public TextMeshPro cardText;
		public ButtonSprite GalleryButton;
		public SpriteRenderer lockSprite;
		public GameObject Face;

		public BoxCollider Collider;
		public UnityEngine.UI.Graphic Touchable;
		public MeshRenderer FaceImposter;
		public LerpToggle LerpToggle;

		/// <summary>
		/// Receives every forwarded pointer and drag event and supplies NewCardVfx and
		/// SelectedCard; while it is null, events are dropped and drags are cancelled.
		/// </summary>
		public IEditorCardContainer container;
		/// <summary>
		/// Holds the card GUID and the per-instance flags (index, new, owned, phantom, gallery);
		/// most properties read and write through it, so it must be set before Setup.
		/// </summary>
		public EditorCardInfo info;
		/// <summary>
		/// GUID that the text and art were last built for; Setup skips rebuilding while it equals
		/// Guid unless forced.
		/// </summary>
		public GUID setupAsGuid;

		/// <summary>
		/// Copy of the container's NewCardVfx, created while IsNew and destroyed when the card
		/// stops being new or the pointer leaves it.
		/// </summary>
		private ParticleSystem newVfx;

		/// <summary>
		/// Captured from the name text's first scale so that repeated setupText calls shrink from
		/// the original instead of compounding; Vector3.zero means it has not been captured yet.
		/// </summary>
		private Vector3 defaultNameTextLocalScale;

		public State state = State.Idle;

		protected float alpha;
		/// <summary>
		/// Per-renderer copy of the art material, created lazily by ArtMaterial and destroyed
		/// whenever a new shared material is assigned or the card is destroyed.
		/// </summary>
		private Material artMaterialInstance;
		private bool forceGrayed = false;
		/// <summary>
		/// Art GUID that the texture cache was filled for; a change clears every cached quality
		/// level.
		/// </summary>
		private GUID lastSetFraming;

		public abstract Vector3 CardSize { get; }
		public abstract float ArtInverseAspectRatio { get; }

		protected abstract IBuildCardTextData getBuildCardTextData();

		public IEditorCardContainer SourceContainer { get; set; }
		public Action<bool> OnZoom { get; set; }
		public Action<BaseEditorCard, bool> OnGalleryFn { get; set; }
		public CardTooltipPosition TooltipPosition { get; set; }
		public string CardTextRichText { get; private set; }
		public GUID BoosterGuid { get; set; } // The identifying GUID of the added booster associated with this card.  Used to track cards added to decks via packs, perhaps when removing a pack later.

		/// <summary>
		/// Every state change re-checks whether the live face or the imposter should be visible.
		/// </summary>
		public void SetState(State state)
		{
			this.state = state;
			UpdateFaceActive();
		}

		public virtual bool IsFullArt => info.IsFullArt;
		/// <summary>
		/// Null while the GUID is invalid. The lookup runs again on every access, so several
		/// getters copy the result into a local before reading it more than once.
		/// </summary>
		public CardData CardData { get { return Guid.IsValid ? CardDatabase.Instance.GetCardData( Guid, "EditorCard" ) : null; } }
		public int Index { get { return info.index; } set { info.index = value; } }
		public bool IsNew { get { return info.isNew; } set { info.isNew = value; } }
		public GUID Guid { get { return info.cardguid; } }
		public bool IsOwned { get { return info.isOwned; } set { info.isOwned = value; } }
		public bool Phantom { get { return info.phantom; } set { info.phantom = value; } }
		/// <summary>
		/// Wild and Event cards never allow the gallery, whatever info.allowGallery says; a missing
		/// CardData also gives false.
		/// </summary>
		public virtual bool AllowGallery
		{
			get
			{
				CardData cardData = CardData;
				return cardData != null && cardData.type != CardType.Wild && cardData.type != CardType.Event && info != null && info.allowGallery;
			}
			set => info.allowGallery = value;
		}
		public string Name { get { CardData cardData = CardData; return cardData == null ? "" : cardData.name; } }
		public CardRarity Rarity { get { CardData cardData = CardData; return cardData == null ? CardRarity.Common : cardData.rarity; } }
		public bool HasTooltipCollection => CardTooltipCollection.HasTooltips(gameObject, CardData, new SAbilities(), CardData.Energy, true);
		public bool IsPathCard { get { CardData cardData = CardData; return cardData != null && cardData.UsePathCard; } }
		public bool IsValidInDeck => CardData != null ? CardData.IsValidInDeck(GlobalSingleton<ClientController>.Instance.GameSettings) : false;

		public bool IsIdle => state == State.Idle;
		public bool IsZoomed => state == State.Zoomed;
		public bool Zooming => state == State.Zooming;
		public bool Zoomed => state == State.Zoomed;
		public bool Unzooming => state == State.Unzooming;

		public virtual float Alpha
		{
			get { return alpha; }
			set
			{
				if (alpha != value)
				{
					alpha = value;
				}
			}
		}

		/// <summary>
		/// Reading through renderer.material gives this card its own material copy, cached so it is
		/// made only once. Assigning a shared material destroys that copy, so the next read clones
		/// the new shared material.
		/// </summary>
		protected Material ArtMaterial
		{
			get
			{
				if (artMaterialInstance == null)
				{
					artMaterialInstance = artMesh.material;
				}
				return artMaterialInstance;
			}
			set
			{
				artMesh.sharedMaterial = value;
				GameObjectUtil.SafeDestroyMaterial( ref artMaterialInstance );
			}
		}

		public void SetCastsShadows(bool castShadows)
		{
			if (castShadows)
			{
				backMesh.shadowCastingMode = ShadowCastingMode.TwoSided; // use backMesh to case shadows from the front and back surfaces
			}
			else
			{
				backMesh.shadowCastingMode = ShadowCastingMode.Off;
			}
		}

		protected void awake()
		{
			SetState(State.Idle);
		}

		private void Start()
		{
			initLerpToggle();
		}

		/// <summary>
		/// Releases what this card created: the art material copy, the lerp-complete subscription
		/// added in initLerpToggle, and the imposter's rendered texture and material.
		/// </summary>
		protected virtual void OnDestroy()
		{
			GameObjectUtil.SafeDestroyMaterial( ref artMaterialInstance );

			if (LerpToggle != null)
				LerpToggle.OnLerpComplete -= onCardLerpComplete;

			if (Imposter != null && Imposter.material != null)
			{
				UnityEngine.Object.Destroy(Imposter.material.mainTexture); // `Destroy` is intended since texture is not persisting.
				Imposter.material.mainTexture = null; // null ref needed to not cause issue when destroying material later.
				UnityEngine.Object.Destroy(Imposter.material);
				Imposter.material = null;
			}
		}

		/// <summary>
		/// Rebuilds art and text only when forced or when the GUID has changed since the last
		/// build, and returns whether that rebuild ran (true even if CardData was null). The
		/// new-card effect, selection highlight, gallery button and text box are reset on every
		/// call. If info is missing or its GUID is invalid, it returns false and does nothing.
		/// </summary>
		public virtual bool Setup( bool force = false, bool unselect = true )
		{
			if ( !XDebug.Verify( info != null && this.Guid.IsValid ) )
				return false;

			bool setupDone = false;
			CardData cardData = CardData;

			if ( force || setupAsGuid != this.Guid )
			{
				setupAsGuid = this.Guid;

				if ( cardData != null )
				{
					setupArt( cardData );

					setupText( cardData );
				}

				setupDone = true;
			}

			SetupNewVfx();

			if ( unselect )
				Unselect();

			// The gallery button stays hidden until SetupGalleryButton runs after the card is
			// fully zoomed.
			GalleryButton.gameObject.SetActive( false );

			
			updateTextBoxEnabled();

			return setupDone;
		}

		public void RefreshText()
		{
			setupText( CardData );
		}

		/// <summary>
		/// Drives the choice between gray and normal shared art material in refreshArtMaterial.
		/// </summary>
		public bool IsGray { get { return ForceGrayed || !IsOwned || Phantom; } }
		public bool ForceGrayed
		{
			get { return forceGrayed; }
			set
			{
				forceGrayed = value;

				// Rebuilds the art at once so the gray or normal material takes effect.
				RefreshArt();
			}
		}

		private float lastTextBoxAlpha = 0;
		private Coroutine refreshArtQualityLevelCoroutine = null;
		/// <summary>
		/// Cached art textures per quality level for lastSetFraming; slot 0 holds the low-quality
		/// texture that setupArt always loads first.
		/// </summary>
		private Texture2D[] texturesArtQualityLevels = new Texture2D[ ArtTextureQualityLevelCount ];


		/// <summary>
		/// Stops any pending detailed load. isActiveAndEnabled is already false here, so the
		/// desired quality is Low unless the card is mid-zoom, and then no texture is dropped. With
		/// Low, the other cached levels are released and the low texture is applied again. This
		/// happens only if that low texture exists, so a card without one keeps its current
		/// textures.
		/// </summary>
		protected virtual void OnDisable()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref refreshArtQualityLevelCoroutine );

			ArtTextureQuality desiredQuality = getDesiredTextureQuality();
			if ( desiredQuality == ArtTextureQuality.Low )
			{
				// Drop higher quality art when switching to low quality inactive state
				Texture2D tex = texturesArtQualityLevels[(int)desiredQuality];

				if ( tex != null )
				{
					// dont allow this texture to be dropped, it is the only one we care about
					for ( int i = 0; i < ArtTextureQualityLevelCount; i++ )
					{
						if ( i != (int)desiredQuality )
							texturesArtQualityLevels[i] = null;
					}

					refreshArtMaterial( tex );
				}
			}

			ShowTextBox( false, true ); // Removing just restores tweak values, shouldn't have a performance hit.
		}

		protected virtual void OnEnable()
		{
			// Art and text box are rebuilt here because setupArt does nothing while the card is
			// inactive.
			updateTextBoxEnabled();
			RefreshArt();
		}

		private bool showingTextBox = false;

		/// <summary>
		/// Waits until at least 100 ms have passed since the last texture load recorded by
		/// TextureManager. It then loads the requested quality and applies it with the shared
		/// material chosen when the load was queued. Finally it stamps the load time so that other
		/// cards space their loads after this one. Example: with LastTextureLoadTime 1000 and now
		/// 1050, waittime is 50, so it sleeps 0.05 s and checks again; at 1150 waittime is -50 and
		/// it loads. A null load leaves the art as it is but still stamps the time.
		/// </summary>
		private IEnumerator onRefreshArtQualityLevel( ArtTextureQuality desiredQuality, GUID framing, Material sharedMaterial )
		{
			for ( ;;)
			{
				long texturetime = GlobalSingleton<TextureManager>.Instance.LastTextureLoadTime + 100;
				long waittime = texturetime - XTime.Milliseconds;

				if ( waittime < 0 )
				{
					Texture2D qualityTex = texturesArtQualityLevels[ (int)desiredQuality ] = CardUtil.LoadTexture( framing, desiredQuality );
					if ( qualityTex != null )
					{
						ArtMaterial = sharedMaterial;
						CardUtil.SetupMeshArt( ArtMaterial, framing, qualityTex, ArtInverseAspectRatio, info.Data.name );
						refreshTextBoxMaterial();
					}

					GlobalSingleton<TextureManager>.Instance.LastTextureLoadTime = XTime.Milliseconds;
					break;
				}

				// Wait short amount of time before trying to load next texture
				yield return new WaitForSecondsRealtime(((float)waittime) / 1000f );
			}
		}

		/// <summary>
		/// Default while zoomed, zooming, unzooming, or active and enabled; Low otherwise, which
		/// means an inactive or disabled card that is not mid-zoom.
		/// </summary>
		protected ArtTextureQuality getDesiredTextureQuality()
		{
			return ( Zoomed || Zooming || Unzooming || isActiveAndEnabled ) ? ArtTextureQuality.Default: ArtTextureQuality.Low;
		}

		/// <summary>
		/// If a texture for the desired quality is cached, it is applied and any pending load
		/// stops. Otherwise the low-quality texture is shown at once, loaded first if needed. When
		/// a higher quality is wanted, one coroutine is started to bring it in later, replacing any
		/// that was running.
		/// </summary>
		protected virtual void setupArt( CardData carddata )
		{
			if ( !isActiveAndEnabled )
				return; // only call setupArt() when the card is active.  Set lastSetFraming to ensure that we reset when the object is activated again

			GUID framing = carddata.art;

			// reset cached textures for new framing
			if ( lastSetFraming != framing )
			{
				lastSetFraming = framing;

				for ( int i = 0; i < ArtTextureQualityLevelCount; ++i )
					texturesArtQualityLevels[ i ] = null;
			}

			ArtTextureQuality quality = getDesiredTextureQuality();

			Texture2D tex = texturesArtQualityLevels[ (int)quality ];
			if ( tex != null ) // If we have art, it was already loaded
			{
				refreshArtMaterial( tex );

				MonoBehaviourUtil.SafeStopCoroutine( this, ref refreshArtQualityLevelCoroutine );
			}
			else if ( tex == null )
			{
				if ( texturesArtQualityLevels[ 0 ] == null )
				{
					// always load LQ art
					texturesArtQualityLevels[ 0 ] = CardUtil.LoadTexture( framing, ArtTextureQuality.Low );
				}

				tex = texturesArtQualityLevels[ 0 ];

				refreshArtMaterial( tex );

				if ( quality != ArtTextureQuality.Low )
				{
					// Load a more detailed texture over time.
					Material sharedMaterial = CardUtil.GetMeshArtMaterial( IsGray, CardData.IsVanity);
					MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref refreshArtQualityLevelCoroutine, onRefreshArtQualityLevel( quality, framing, sharedMaterial ) );
				}
				else
				{
					MonoBehaviourUtil.SafeStopCoroutine( this, ref refreshArtQualityLevelCoroutine );
				}
			}
		}

		/// <summary>
		/// Loads the desired quality synchronously instead of waiting for the spaced coroutine,
		/// applies it and cancels the pending load; if the load returns null, the current art and
		/// coroutine are left untouched.
		/// </summary>
		public void FlushLoadArtQualityLevel()
		{
			GUID framing = CardData.art;
			ArtTextureQuality quality = getDesiredTextureQuality();

			if ( texturesArtQualityLevels[(int)quality] == null )
				texturesArtQualityLevels[(int)quality] = CardUtil.LoadTexture( framing, quality );

			Texture2D tex = texturesArtQualityLevels[ (int)quality ];
			if ( tex != null )
			{
				refreshArtMaterial( tex );

				MonoBehaviourUtil.SafeStopCoroutine( this, ref refreshArtQualityLevelCoroutine );
			}
		}

		/// <summary>
		/// Does nothing while the GUID is invalid or has no card data.
		/// </summary>
		public void RefreshArt()
		{
			if (Guid.IsValid)
			{
				CardData cardData = CardData;
				if (cardData != null)
				{
					setupArt( cardData );
				}
			}
		}

		public void RefreshFraming()
		{
		}

		protected virtual void setupType( CardData carddata )
		{
		}

		/// <summary>
		/// Renames the GameObject and fits the localized uppercase name into its rect. It then lets
		/// subclasses set the type line. Next it builds the rules text through BaseCard.SetupText
		/// with a dummy activation context and no abilities, and keeps the rich text in
		/// CardTextRichText. It ends by applying the current text box alpha again.
		/// </summary>
		private void setupText( CardData carddata )
		{
		    name = ToString();

			if ( nameText != null )
			{
				// Wild cards, and Event cards tagged Boost or Cull, hide their name.
				bool isBoostOrCullCard = ( carddata.type == CardType.Event && ( carddata.HasTag( "Boost" ) || carddata.HasTag( "Cull" ) ) );
				bool showNameText = ( carddata.type != CardType.Wild && !isBoostOrCullCard );

				MonoBehaviourUtil.SetGameObjectActive( nameText, showNameText );

				nameText.text = Localization.Get( CardData.name ).ToUpper();

				if ( defaultNameTextLocalScale == Vector3.zero )
					defaultNameTextLocalScale = nameText.transform.localScale;
				
				// Resetting to the captured scale first makes the shrink below start from the
				// original width each time.
				nameText.transform.localScale = defaultNameTextLocalScale;

				if ( nameText.preferredWidth > 0 )
				{
					// Only the x scale shrinks, and only when the text is wider than its rect:
					// with a rect 2 wide and a preferredWidth of 2.5, shrinkScale is 0.8, so the x
					// scale becomes 80% of the default.
					if ( nameText.preferredWidth > nameText.rectTransform.rect.width )
					{
						float shrinkScale = nameText.rectTransform.rect.width / nameText.preferredWidth;
						Vector3 scale = nameText.transform.localScale;
						scale.x *= shrinkScale;
						nameText.transform.localScale = scale;
					}
				}
			}

			setupType( carddata );

			SActivationContext dummyContext = CardData.CreateDummyActivationContext( CardData );

			BaseCard.SetupText( carddata, dummyContext, 0, 0, carddata.Energy, new SAbilities(), null, null, cardText, getBuildCardTextData(), out string cardTextRichText, out _ );
			CardTextRichText = cardTextRichText;

			refreshTextBoxMaterial();
		}

		/// <summary>
		/// Shown only when the gallery is allowed and the card is fully zoomed.
		/// </summary>
		public void SetupGalleryButton()
		{
			MonoBehaviourUtil.SetGameObjectActive( GalleryButton, AllowGallery && IsZoomed );
		}

		#region NewVfx
		/// <summary>
		/// While IsNew, creates the effect once, centered on the card, and only if the container
		/// provides one; when the card is no longer new, destroys it.
		/// </summary>
		public void SetupNewVfx()
		{
			if ( IsNew )
			{
				// new vfx
				if ( newVfx == null && container.NewCardVfx != null )
				{
					newVfx = Instantiate( container.NewCardVfx, transform );
					newVfx.transform.localPosition = Vector3.zero;
					newVfx.gameObject.SetActive( true );
				}
			}
			else
			{
				if ( newVfx != null )
					Destroy( newVfx.gameObject );
			}
		}
		#endregion NewVfx

		public void SetActive( bool active )
		{
			MonoBehaviourUtil.SetGameObjectActive( this, active );
		}

		public void DisableInteractableHighlight()
		{
			InteractableHighlight.enabled = false;
		}

		/// <summary>
		/// Sets the color on the highlight's own material instance, so each card can carry its own
		/// color.
		/// </summary>
		public void EnableInteractableHighlight( Color highlightColor )
		{
			InteractableHighlight.enabled = true;
			InteractableHighlight.material.color = highlightColor;
		}

		#region MessagingEvents

		#region IPointerDownHandler
		public void OnPointerDown( PointerEventData eventData )
		{
			if ( container != null )
			    container.OnPointerDown( eventData, this );
		}
		#endregion IPointerDownHandler

		#region IPointerUpHandler
		public void OnPointerUp( PointerEventData eventData )
		{
			if ( container != null )
			    container.OnPointerUp( eventData, this );
		}
		#endregion IPointerUpHandler

		#region IPointerClickHandler
		public void OnPointerClick( PointerEventData eventData )
		{
			if ( container != null )
			    container.OnPointerClick( eventData, this );
		}
		#endregion IPointerClickHandler

		#region IPointerEnterHandler
		public void OnPointerEnter( PointerEventData eventData )
		{
			if ( container != null )
				container.OnPointerEnter( eventData, this );
		}
		#endregion IPointerEnterHandler

		#region IPointerExitHandler
		/// <summary>
		/// Leaving the card dismisses the new-card effect and clears the new flag, so one hover
		/// acknowledges it; the exit is then forwarded like the other events.
		/// </summary>
		public void OnPointerExit( PointerEventData eventData )
		{
			if ( newVfx != null )
			{
				Destroy( newVfx.gameObject );
				newVfx = null;
				info.isNew = false;
			}

			if ( container != null )
			    container.OnPointerExit( eventData, this );
		}
		#endregion IPointerExitHandler

		#region IInitializePotentialDragHandler
		public void OnInitializePotentialDrag( PointerEventData eventData )
		{
			if ( container != null )
			    container.OnInitializePotentialDrag( eventData, this );
		}
		#endregion IInitializePotentialDragHandler

		#region IBeginDragHandler
		/// <summary>
		/// With no container, clearing pointerDrag stops the EventSystem from sending drag and
		/// end-drag events for this gesture.
		/// </summary>
		public void OnBeginDrag( PointerEventData eventData )
		{
			if ( container != null )
			    container.OnBeginDrag( eventData, this );
			else
				eventData.pointerDrag = null;
		}
		#endregion IBeginDragHandler

		#region IDragHandler
		public void OnDrag( PointerEventData eventData )
		{
			if ( container != null )
			    container.OnDrag( eventData, this );
		}
		#endregion IDragHandler

		#region IEndDragHandler
		public void OnEndDrag( PointerEventData eventData )
		{
			if ( container != null )
			    container.OnEndDrag( eventData, this );
		}
		#endregion IEndDragHandler
		#endregion MessagingEvents

		#region Selections
		public void Select()
		{
			EnableInteractableHighlight( GameDatabase.Instance.uiData.SelectedHighlightColor );

			updateTextBoxEnabled();
		}

		public void Unselect()
		{
			DisableInteractableHighlight();

			updateTextBoxEnabled();			
		}

		public void Select( bool value )
		{
			if ( value )
				Select();
			else
				Unselect();
		}
		#endregion Selections

		#region Zoom

		/// <summary>
		/// Runs when the Zoom animation ends: marks the card Zoomed and shows the gallery button if
		/// allowed, plus the full-zoom tooltips. OnZoom is cleared before it is invoked, so a
		/// callback that starts another zoom keeps the new callback it sets.
		/// </summary>
		void goZoom()
		{
			SetState( State.Zoomed );
			SetupGalleryButton();

			ShowTooltipCollection(true, true);

			if ( OnZoom != null )
			{
				Action<bool> thisZoom = OnZoom;
				OnZoom = null;
				thisZoom( true );
			}
		}

		/// <summary>
		/// Also switches raycasting on the optional UI graphic so that UI and physics hits agree; a
		/// missing Collider fails verification and nothing changes.
		/// </summary>
		protected void enableCollider( bool value )
		{
			if ( XDebug.Verify( Collider != null ) )
			{
				Collider.enabled = value;
				if ( Touchable != null )
					Touchable.raycastTarget = value;
			}
		}

		protected bool isColliderEnabled { get { return Collider != null && Collider.enabled; } }

		public bool IsPointerInside()
		{
			// Checks this frame's existing raycast results for the collider's object instead of
			// casting again.
			return FramePointerData.Current.GetRaycastResults().ContainsGameObject( Collider.gameObject );
		}

		public virtual bool CanBeZoomed()		=> !ModalStates.Instance.IsActive( ModalState.CardZoom );
		public virtual bool CanBeUnzoomed()		=> Zoomed && !ModalStates.Instance.IsActive( ModalState.Gallery );

		public void Zoom(Transform zoomTarget, CardInfoPanel cardInfoPanel, float zoomTime, Action<bool> onZoom = null)
		{
			Zoom( zoomTarget.position, zoomTarget.rotation, zoomTarget.lossyScale, cardInfoPanel, zoomTime, onZoom );
		}

		/// <summary>
		/// Hides the tooltips and lets the info panel adjust the target position. It then
		/// highlights the card, enters Zooming and reloads the art, so Default quality starts
		/// loading. Next it animates, with goZoom as the completion step. The card stays on the
		/// AboveOverlay layer until goIdle restores Default.
		/// </summary>
		public void Zoom(Vector3 position, Quaternion rotation, Vector3 scale, CardInfoPanel cardInfoPanel, float zoomTime, Action<bool> onZoom = null)
		{
			ShowTooltipCollection(false);

			if (cardInfoPanel != null)
			{
				cardInfoPanel.RepositionCardZoom(ref position, rotation, scale);
			}

			// The local scale is the target world scale divided by the parent's lossy scale: a
			// target of (2,2,2) under a parent of (0.5,0.5,0.5) gives (4,4,4). When the parent's z
			// scale is about zero, every component becomes 0.
			Vector3 lossyScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
			Vector3 zoomScale = new Vector3(
				Mathf.Approximately(0f, lossyScale.z) ? 0f : scale.x / lossyScale.x,
				Mathf.Approximately(0f, lossyScale.z) ? 0f : scale.y / lossyScale.y,
				Mathf.Approximately(0f, lossyScale.z) ? 0f : scale.z / lossyScale.z);

			EnableInteractableHighlight( GameDatabase.Instance.uiData.SelectedHighlightColor );

			SetState( State.Zooming );

			RefreshArt();

			OnZoom = onZoom;
			AnimPath.Animate( gameObject, position, rotation, zoomScale, zoomTime, goZoom );

			CcgUtil.SetLayerRecursively( gameObject, Layers.AboveOverlay );

			AudioData.Instance.GameplayCardZoom?.Play2D();
		}

		/// <summary>
		/// Runs when the Unzoom animation ends: returns to Idle, reloads the art for the new state
		/// and restores the Default layer. It then hides the gallery button and notifies the
		/// container before firing the one-shot OnZoom callback with false.
		/// </summary>
		protected void goIdle()
		{
			SetState( State.Idle );

			RefreshArt();

			CcgUtil.SetLayerRecursively( gameObject, Layers.Default);

			GalleryButton.gameObject.SetActive( false );

			if ( container != null )
				container.OnUnzoomed( this );

			if ( OnZoom != null )
			{
				Action<bool> tmp = OnZoom;
				OnZoom = null;
				tmp( false );
			}
		}

		/// <summary>
		/// Reverses Zoom. It turns the target world scale into a local one, enters Unzooming and
		/// hides the tooltips. It then animates back, finishing in goIdle.
		/// </summary>
		public void Unzoom(Vector3 pos, Quaternion rot, Vector3 sca, float zoomTime, Action<bool> onZoom = null)
		{
			Vector3 parentScale = transform.parent != null
				? transform.parent.lossyScale
				: Vector3.one;

			Vector3 zoomScale = new Vector3(sca.x / parentScale.x, sca.y / parentScale.y, sca.z / parentScale.z);
			SetState( State.Unzooming );

			// This runs after the state change, so IsZoomed is already false and the button is
			// hidden.
			SetupGalleryButton();

			OnZoom = onZoom;
			AnimPath.Animate( gameObject, pos, rot, zoomScale, zoomTime, goIdle );

			ShowTooltipCollection( false );

			AudioData.Instance.GameplayCardUnzoom?.Play2D();
		}

		public bool IsTooltipVisible
		{
			get
			{
				return CardTooltipCollection.IsTooltipVisible( gameObject );
			}
		}

		/// <summary>
		/// A full zoom clears TooltipPosition so no stored position is passed. Every call also
		/// re-checks the vanity text box, which depends on whether tooltips are visible.
		/// </summary>
		public void ShowTooltipCollection( bool value, bool fullZoom = false, bool immediate = false )
		{
			if ( value )
			{
				if ( fullZoom )
					TooltipPosition = null;

				CardTooltipCollection.Show( gameObject, CardData, new SAbilities(), CardData.Energy, 0, true, fullZoom, immediate, TooltipPosition );
			}
			else
			{
				CardTooltipCollection.Hide( gameObject );
			}

			updateTextBoxEnabled( immediate );
		}
		#endregion Zoom

		#region TextBoxFade

		/// <summary>
		/// Does nothing until the GameDatabase singleton exists. It then swaps in the gray or
		/// normal shared material, which drops the old per-card copy. The art is built on a fresh
		/// copy, and the text box alpha is applied again, since vanity cards fade through the art
		/// material.
		/// </summary>
		private void refreshArtMaterial( Texture2D arttex )
		{
			if (!GlobalSingleton<GameDatabase>.IsInstantiated)
			{
				return;
			}

			Material sharedMaterial = CardUtil.GetMeshArtMaterial( IsGray, CardData.IsVanity );

			ArtMaterial = sharedMaterial;

			if ( ArtMaterial != null )
			{
				CardUtil.SetupMeshArt( ArtMaterial, CardData.art, arttex, ArtInverseAspectRatio, info.Data.name );

				refreshTextBoxMaterial();
			}
		}

		private Coroutine textBoxFader;

		/// <summary>
		/// Each frame, moves the text box alpha from its last value toward 1 or 0 by deltaTime
		/// divided by the configured delay, clamped to [0,1]. With a 0.25 s delay at 0.05 s per
		/// frame, each step is 0.2, so a full fade-in takes 5 frames. The clamp makes the alpha
		/// land exactly on the target, which ends the loop.
		/// </summary>
		private IEnumerator updateTextBoxFade()
		{
			float targetAlpha = showingTextBox ? 1f : 0f;
			float alpha = lastTextBoxAlpha;

			do
			{
				float delta = Time.deltaTime / GameDatabase.UiDataCardTextBoxDelay * ( showingTextBox ? 1f : -1f ); // using deltaTime seems to allow non linear jumps
				alpha = XMath.Clamp( alpha + delta, 0f, 1f );

				setTextBoxAlpha( alpha );

				yield return null;
			} 
			while ( alpha != targetAlpha );

			setTextBoxAlpha( targetAlpha );
		}

		/// <summary>
		/// Vanity cards pass the art material so the fade reaches it too; other cards only affect
		/// cardText. The value is stored so a later fade resumes from it.
		/// </summary>
		private void setTextBoxAlpha( float alpha )
		{
			BaseCard.SetTextBoxAlpha( ( CardData != null && CardData.IsVanity ) ? ArtMaterial : null, cardText, alpha );

			lastTextBoxAlpha = alpha;
		}

		/// <summary>
		/// An immediate request, or a configured delay of 0, cancels any fade and sets the alpha at
		/// once. Otherwise nothing happens while the card is inactive (no coroutine can run) or
		/// when the requested state is already the target. In the remaining case, one fade
		/// coroutine replaces any that is running.
		/// </summary>
		public void ShowTextBox( bool show, bool immediate = false )
		{
			bool immediateOverride = GameDatabase.UiDataCardTextBoxDelay == 0f;

			if ( immediate || immediateOverride )
			{
				MonoBehaviourUtil.SafeStopCoroutine( this, ref textBoxFader );

				setTextBoxAlpha( show ? 1f : 0f );

				showingTextBox = show;
				return;
			}

			if (!isActiveAndEnabled || showingTextBox == show)
			{
				return;
			}

			showingTextBox = show;

			setTextBoxAlpha( lastTextBoxAlpha );

			MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref textBoxFader, updateTextBoxFade() );
		}

		// Determines whether to show, hide, or fade in / out, the RichText CardText
		// This is only applicable to vanity cards.  non-vanity cardtext is always visible regardless of card zoom or edit state.
		private void updateTextBoxEnabled( bool immediate = false )
		{
			if ( CardData != null && CardData.IsVanity )
			{
				// Vanity text shows if the client setting forces it, or if the card is selected in
				// its container, shows tooltips or is zoomed; without a ClientController the
				// setting counts as off.
				bool shouldAlwaysShowTextbox = GlobalSingleton<ClientController>.IsInstantiated ? GlobalSingleton<ClientController>.Instance.AlwaysShowPrestigeText : false;
				bool isSelected = ( container != null && container.SelectedCard == this );
				bool shouldShowTextbox = shouldAlwaysShowTextbox || isSelected || IsTooltipVisible || IsZoomed;

				ShowTextBox( shouldShowTextbox, immediate );
			}
			else if ( CardData != null && ( CardData.type == CardType.Wild || CardData.type == CardType.Event ) )
			{
				// Wild and Event cards keep the text box hidden.
				ShowTextBox( false, true );
			}
			else
			{
				// non-prestige cards always show textbox
				ShowTextBox( true, true );
			}
		}

		/// <summary>
		/// After art or text is rebuilt, keeps a hidden text box at 0 and a shown one at its
		/// current fade level.
		/// </summary>
		private void refreshTextBoxMaterial()
		{
			setTextBoxAlpha( showingTextBox ? lastTextBoxAlpha : 0f );
		}

		#endregion TextBoxFade

		#region Locked
		public void ShowLockPlate( bool value = true )
		{
			lockSprite.gameObject.SetActive( value );
		}
		#endregion Locked

		#region Interactable
		public bool Interactable { get { return isColliderEnabled; } }

		/// <summary>
		/// Disabling also unselects, so no highlight remains on a card that can no longer be
		/// clicked.
		/// </summary>
		public void SetInteractable( bool value )
		{
			if ( value )
			    enableCollider( true );
			else
			{
			    Unselect();
			    enableCollider( false );
			}
		}
		#endregion Interactable

		/// <summary>
		/// Opens the gallery for this card only when the gallery is not already open.
		/// </summary>
		public void OnGalleryButtonClicked()
		{
			if ( !SceneSingleton<GalleryController>.Instance.IsActive )
				SceneSingleton<GalleryController>.Instance.Enable( this, null, false );
		}

		public void SetLayer( int layer )
		{
			// The delegate assigns the new layer to each object it is given.
			CcgUtil.SetLayerRecursively( gameObject, layer, delegate ( GameObject obj, int newLayer ) { obj.layer = newLayer; return true; } );
		}

		#region Tutorial

		/// <summary>
		/// Non-zoom tooltips, which keep any stored TooltipPosition.
		/// </summary>
		public void Focus()   => ShowTooltipCollection( true, false, false );
		public void Unfocus() => ShowTooltipCollection( false, false, false );

		#endregion Tutorial


		/// <summary>
		/// The copy is parented under this card with its world transform kept, and its art is
		/// rebuilt at once.
		/// </summary>
		public BaseEditorCard Clone()
		{
			BaseEditorCard editorcard = UnityEngine.Object.Instantiate<GameObject>( gameObject, transform, true ).GetComponent<BaseEditorCard>();
			if ( XDebug.Verify( editorcard != null ) )
				editorcard.RefreshArt();

			return editorcard;
		}

		public override string ToString() { return string.Format( "BaseEditorCard({0})", Name ); }


		#region Imposter
		public MeshRenderer Imposter { get => FaceImposter; }
		/// <summary>
		/// True only while the imposter object itself is active; the live face is hidden during
		/// that time.
		/// </summary>
		public bool IsFaceImposterEnabled { get { return FaceImposter != null && FaceImposter.gameObject != null && FaceImposter.gameObject.activeSelf; } }
		public bool IsFaceDisabled { get; set; }
		protected bool isHidden { get; set; }

		/// <summary>
		/// Fades the card to alpha, clamped to 0..1, through LerpToggle, and activates it first for
		/// any visible alpha. A change is applied only while a lerp is running or the target
		/// differs. Lerps and partial alpha show the face through the imposter. When nothing is
		/// lerping after the change, the completion step runs at once.
		/// </summary>
		public virtual void Show( float alpha, bool lerp )
		{
			if (!XDebug.Verify(gameObject != null))
			{
				return;
			}

			if (!gameObject.activeSelf)
			{
				// This is because if the card hasn't been animated yet, the toggle will have some unexpected value. #18579
				LerpToggle.SnapTo( 0f );
			}

			alpha = Mathf.Clamp01( alpha );

			if ( alpha > 0f )
				SetActive( true );

			if ( LerpToggle.IsLerping || !Mathf.Approximately( alpha, LerpToggle.TargetConversion ) )
			{
				// Lerping from 0 to 1 or 1 to 0
				if ( lerp || ( alpha > 0f && alpha < 1f ) )
					EnableFaceImposter( true );

				if ( !lerp )
					LerpToggle.SnapTo( alpha );
				else
					LerpToggle.LerpTo( alpha );

				if ( !LerpToggle.IsLerping )
					onCardLerpComplete();
			}
			
		}

		/// <summary>
		/// Captures the imposter again, but only when one is already shown.
		/// </summary>
		public void RebuildFaceImposter()
		{
			if ( !IsFaceImposterEnabled )
				return;

			EnableFaceImposter( false );
			EnableFaceImposter( true );
		}

		/// <summary>
		/// Capturing needs the ImposterRenderer; enabling without it falls into the disable branch.
		/// Screen-space captures use the next power of two above half the screen height (1080 gives
		/// 540, then 1024). World-space captures use the on-screen card size and return without
		/// changes when there is no main camera. The face is activated and its text box settled so
		/// the render sees it; UpdateFaceActive then hides the live face behind the imposter.
		/// </summary>
		public void EnableFaceImposter( bool enable, ImposterRenderMode mode = ImposterRenderMode.WorldSpace )
		{
			if ( enable == IsFaceImposterEnabled )
				return;

			if ( enable && SceneSingleton<ImposterRenderer>.IsInstantiated )
			{
				// Make imposter
				Vector3 imposterSize = Vector3.Scale( CardSize,transform.lossyScale );

				int resolution;

				if ( mode == ImposterRenderMode.ScreenSpace )
				{
					resolution = Mathf.NextPowerOfTwo( Screen.height / 2 );
				}
				else
				{
					resolution = computeFaceImposterTextureSize();

					if ( resolution == 0 )
						return;
				}

				Face.SetActive( true );

				updateTextBoxEnabled( true );

				cardText?.ForceMeshUpdate(); // Updates the payload so that we can get a text render imposter capture.

				int pixelsPerContinuousFaceCapture = mode == ImposterRenderMode.WorldSpace ? 128 : ( mode == ImposterRenderMode.ScreenSpace ? 512 : -1 );

				FaceImposter.material.mainTexture = ImposterRenderer.Instance.Render( Face,
					transform.forward, transform.up, imposterSize, resolution, resolution,
					pixelsPerContinuousFaceCapture );

				FaceImposter.gameObject.SetActive( true );
			}
			else
			{
				FaceImposter.gameObject.SetActive( false );

				// free imposter memory
				UnityEngine.Object.Destroy( FaceImposter.material.mainTexture );
				FaceImposter.material.mainTexture = null;
			}

			UpdateFaceActive();
		}


		#endregion Imposter

		#region LerpToggle

		/// <summary>
		/// Only a LerpToggleEditorCard starts fully shown and reports completion to this card;
		/// OnDestroy removes the handler.
		/// </summary>
		private void initLerpToggle()
		{
			if ( !XDebug.Verify( gameObject != null ) )
				return;

			if ( LerpToggle is LerpToggleEditorCard )
			{
				LerpToggle.SnapTo( 1.0f );
				LerpToggle.OnLerpComplete += onCardLerpComplete;
			}
		}

		private void onCardLerpComplete(object sender, LerpCompleteArgs args)
		{
			onCardLerpComplete();
		}

		private Action lerpCompleteAction = null;
		public void SetLerpCompleteAction( Action action )
		{
			lerpCompleteAction = action;
		}

		/// <summary>
		/// A fade to 0 ends with the card deactivated and its imposter freed; reaching 1 swaps the
		/// imposter back for the live face. The action from SetLerpCompleteAction runs after either
		/// case and is kept for later lerps.
		/// </summary>
		private void onCardLerpComplete()
		{
			if (XDebug.Verify(gameObject != null))
			{
				if (LerpToggle.TargetConversion == 0f)
				{
					AnimPath.Cancel(gameObject); // This way we route around any pre-existing animation, otherwise we'll get a huge movement after this function.
					EnableFaceImposter( false );
					SetActive( false );
				}
				else if (LerpToggle.TargetConversion == 1f)
				{
					// lower face
					EnableFaceImposter( false );
				}
			
				lerpCompleteAction?.Invoke();
			}
		}

		/// <summary>
		/// Subclasses may add conditions; the live face is hidden while an imposter, an explicit
		/// disable or the hidden flag applies.
		/// </summary>
		protected virtual bool getDesiredFaceActive()
		{
			return !IsFaceImposterEnabled && !IsFaceDisabled && !isHidden;
		}

		public void UpdateFaceActive()
		{
			bool desiredActive = getDesiredFaceActive();

			if ( desiredActive != Face.gameObject.activeSelf)
				Face.SetActive(desiredActive);
		}


		#endregion LerpToggle

		#region Private

		/// <summary>
		/// Projects the screen center at the card's camera distance, offsets that point by half the
		/// imposter's world height along the camera's up, and doubles the pixel gap to get the
		/// card's on-screen height. The result is rounded up to a power of two: a 90 pixel
		/// half-height gives 180, then 256. Returns 0 when there is no main camera.
		/// </summary>
		private int computeFaceImposterTextureSize()
		{
			if ( Camera.main == null )
				return 0;

			float distanceToCamera = Vector3.Distance( transform.position, Camera.main.transform.position );
			var diameterWorldSpace = new Vector3( .5f, .5f, distanceToCamera );

			var cardCenterWorldSpace = Camera.main.ViewportToWorldPoint(diameterWorldSpace); // widthWorldSpace, heightWorldSpace, distance to camera
			float cardSize = FaceImposter.transform.lossyScale.y;
			var cardUpWorldSpace = cardCenterWorldSpace + ( Camera.main.transform.up * cardSize * .5f ); // Check up
			var centerPixel = Camera.main.WorldToScreenPoint( cardCenterWorldSpace );

			int resolution = Mathf.RoundToInt( Camera.main.WorldToScreenPoint( cardUpWorldSpace ).y - centerPixel.y ) * 2;

			if ( !Mathf.IsPowerOfTwo( resolution ) )
				resolution = Mathf.NextPowerOfTwo( resolution );
			return resolution;
		}
		#endregion Private

	}
}
