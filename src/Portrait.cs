/*
 * Drives one player's portrait in a match. Init takes the Player and sets up the name colour,
 * portrait art, sticker, health widget, path icon, flair and a hidden disconnect countdown, and it
 * must run before the methods that depend on Player. Targeting state comes in through a callback
 * handed to the TargetableObject. That state is copied to the Animator and to the canvas sorting,
 * which IsAboveOverlay reads back. A disconnect starts a coroutine that rewrites the countdown
 * text, hover is passed to the front SelectionController, and a click opens a context menu that is
 * created once and reused. The zoom members report that the portrait can never be zoomed and do
 * nothing.
 */
using BrisaTec.Util;
using System.Collections;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BrisaTec;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class Portrait : MonoBehaviour, ISelectableObject, IZoomableObject, IPointerEnterHandler,  IPointerExitHandler, IPointerClickHandler
	{
		/// <summary>
		/// Set only by Init; SetSticker returns early and OnPointerClick ignores clicks while it is
		/// still null.
		/// </summary>
		public Player Player { get; private set; }

		/// <summary>
		/// Cached in Awake; ShowDisconnectedEffect checks it for null, so a portrait without an
		/// Animator still updates its text.
		/// </summary>
		public Animator Animator { get; private set; }

        public TextMeshProUGUI nameText;
        public GameObject healthObject;

        public RawImage portraitImage;
        public GameObject portraitFlair;
        public GameObject portraitSticker;

        public Canvas portraitCanvas;
        /// <summary>
        /// Passed with the portrait GUID to ArtDatabase.GetUVRect when the image's UV rectangle is
        /// chosen.
        /// </summary>
        public float aspectRatio = 1.0f;

        public bool flipped;
        public FxRoot turnIndicatorFx;
        public FxRoot TurnIndicatorFx { get { return turnIndicatorFx; } }
        /// <summary>
        /// Init switches each of these off, and ShowHitFx toggles them off and then on.
        /// </summary>
        public GameObject[] hitFxs;
        public PathIcon pathIcon;
        public PathIcon PathIcon { get { return pathIcon; } }

        public PortraitContextMenu ContextMenuPrefab;
        public RectTransform ContextMenuTarget;
        /// <summary>
        /// Created on the first click by instantiateContextMenu and reused after that.
        /// </summary>
        public PortraitContextMenu ContextMenu { get; set; }

        public PortraitHealth Health { get; private set; }
        public TextMeshPro DisconnectedTimeRemainingText { get; private set; }
        public RawImage Sticker { get; private set; }

        public GameObject staticObject;

        /// <summary>
        /// Player must be assigned first: SetSticker, reached through SetPortrait, returns early
        /// while Player is null, and Health and the path icon are initialised with it.
        /// </summary>
        public void Init(Player player)
		{
            Player = player;

			// Find our own Targetable on these.
			TargetableObject targetable = gameObject.GetComponent<TargetableObject>();
			// Without a TargetableObject on this object, setTargetState is never registered, so
			// the Animator and canvas sorting never receive target state.
			if (targetable != null)
			{
                // SET UP TARGETING
                targetable.Init(Player);
                targetable.InitSetTargetStateAction(setTargetState);
			}


			if (XDebug.Verify(nameText != null, "Missing name text"))
			{
                nameText.text = Player.SetupData.name;

                // Flags are checked in priority order, so a player with both the Champion and
                // Developer bits gets the champion colour; with none of the three set, the default
                // colour is used.
                if ((Player.SetupData.flags & PlayerSetupFlags.Champion) != 0)
                {
                    nameText.color = GameDatabase.UiData.PortraitNameColorChampion;
                }
                else if ((Player.SetupData.flags & PlayerSetupFlags.Developer) != 0)
                {
                    nameText.color = GameDatabase.UiData.PortraitNameColorDeveloper;
                }
                else if ((Player.SetupData.flags & PlayerSetupFlags.QMode) != 0)
                {
                    nameText.color = GameDatabase.UiData.PortraitNameColorQMode;
                }
                else
                {
                    nameText.color = GameDatabase.UiData.PortraitNameColorDefault;
                }
			}

			// Set up the portrait and border images.
			SetPortrait(player.SetupData.portrait);

			// set up the health UI
			if (healthObject != null)
			{
				// Health is only looked up when healthObject is assigned; ShowDamageEffect
				// verifies it before use.
				Health = healthObject.GetComponentInChildrenCreateProxies<PortraitHealth>();
				if (XDebug.Verify(Health != null))
				{
					Health.Init(Player);
				}
			}

			if (XDebug.Verify(hitFxs != null, "Missing hit fx"))
			{
				// Every hit effect starts hidden, and ShowHitFx turns them on.
				foreach (GameObject hitFx in hitFxs)
				{
					hitFx.SetActive(false);
				}
			}

			// setup the path icon
			if (pathIcon != null)
			{
				pathIcon.Init(player);
			}

			if (XDebug.Verify(staticObject != null))
			{
				// The countdown text sits under staticObject and stays hidden until
				// ShowDisconnectedEffect reports a positive grace period.
				DisconnectedTimeRemainingText = staticObject.GetComponentInChildrenCreateProxies<TextMeshPro>();
				if (XDebug.Verify(DisconnectedTimeRemainingText != null))
				{
					DisconnectedTimeRemainingText.gameObject.SetActive(false);
				}
			}

			SetPortraitFlair(player.SetupData.portraitFrame);
		}

		/// <summary>
		/// Can be called again after Init to swap the art; the sticker is only refreshed once
		/// Player is set.
		/// </summary>
		public void SetPortrait(GUID portrait)
		{
			SetupArt(portraitImage, portrait, false, aspectRatio);
			SetSticker(portrait);
		}

		private void SetSticker(GUID portrait)
		{
			if (Player == null)
			{
				return;
			}

			var wdb = MTSingleton<WorldDatabase>.Instance;
			// Missing portrait data, or a portrait without a sticker table, leaves any existing
			// sticker as it was.
			var portraitData = wdb.GetPlayerPortrait(portrait);
			if (portraitData == null
			    || portraitData.Stickers == null)
			{
				return;
			}

			StickerData stickerData = null;
			// Stickers are keyed by cardback parts: the trim entry wins, and the background entry
			// is tried only when the trim has no entry or maps to null.
			if (!portraitData.Stickers.TryGetValue(Player.SetupData.cardback.CardbackTrim, out stickerData)
			    || stickerData == null)
			{
				portraitData.Stickers.TryGetValue(Player.SetupData.cardback.CardbackBackground, out stickerData);
			}
			// The name is required because the texture is loaded from a path under Stickers/ built
			// from it.
			if (stickerData == null
			    || !XDebug.Verify(!string.IsNullOrEmpty(stickerData.name)))
			{
				return;
			}

			if (!XDebug.Verify(portraitSticker != null && GameDatabase.Instance.prefabs.Sticker != null))
			{
				return;
			}

			var texture = CardUtil.LoadTexture("Stickers/" + stickerData.name,
				ArtTextureQuality.Default);
			if (!XDebug.Verify(texture != null))
			{
				return;
			}

			// The sticker object is created once under portraitSticker and reused; later calls
			// only change its texture and layout.
			if (Sticker == null)
			{
				Sticker = GameObject.Instantiate(GameDatabase.Instance.prefabs.Sticker,
					portraitSticker.transform);
			}

			if (!XDebug.Verify(Sticker != null))
			{
				return;
			}

			Sticker.texture = texture;
			var stickerRectTr = Sticker.GetComponent<RectTransform>(); 
			if (XDebug.Verify(stickerRectTr != null))
			{
				// A zero size falls back to 100 and the sign is dropped, so x = -80, y = 0 gives
				// an 80 by 100 rectangle; the sign of x is used below to mirror the image.
				var sx = XMath.Abs(stickerData.x == 0 ? 100 : stickerData.x); 
				var sy = XMath.Abs(stickerData.y == 0 ? 100 : stickerData.y); 
				stickerRectTr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sx);
				stickerRectTr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, sy);
				stickerRectTr.localPosition = new Vector2(stickerData.xoffs, stickerData.yoffs);
			}

			Sticker.transform.localEulerAngles = new Vector3(0, 0, stickerData.rot);
			// A negative x mirrors the sticker horizontally, so x = -80 gives a scale of (-1, 1,
			// 1).
			Sticker.transform.localScale = new Vector3(stickerData.x >= 0 ? 1 : -1, 1, 1);
		}

		/// <summary>
		/// Existing children are destroyed first, so repeated calls replace the flair. An invalid
		/// or unknown GUID, or an asset that is not a GameObject, leaves the slot empty.
		/// </summary>
		public void SetPortraitFlair(GUID portraitFlairGuid)
		{
			if (XDebug.Verify(portraitFlair != null))
			{
				portraitFlair.DestroyChildren();
				var portraitFlairs = MTSingleton<WorldDatabase>.Instance.GetPortraitFlairs();

				if (portraitFlairGuid.IsValid
				    && portraitFlairs.ByGuid.TryGetValue(portraitFlairGuid, out var portraitFlairData))
				{
					var portraitFlairPrefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<UnityEngine.Object>(portraitFlairData.Prefab);

					if (portraitFlairPrefab is GameObject)
					{
						GameObject.Instantiate(portraitFlairPrefab as GameObject, portraitFlair.transform);
					}
				}
			}
		}

        public void Awake()
		{
			Animator = GetComponent<Animator>();
		}

		/// <summary>
		/// Takes the image as a parameter. An invalid GUID or a texture that fails to load leaves
		/// the image's current texture and UV rect unchanged.
		/// </summary>
		public static void SetupArt(RawImage image, GUID portraitGuid, bool flipX, float aspectRatio)
		{
            if (XDebug.Verify(image != null, "Missing image") && portraitGuid.IsValid)
            {

                var art = CardUtil.LoadTexture(portraitGuid, ArtTextureQuality.Default);
                if (art != null)
                {
                    image.texture = art;
                    image.uvRect = ArtDatabase.Instance.GetUVRect(portraitGuid, art, aspectRatio, flipX);
                }
            }
        }
		#region Targeting


		/// <summary>
		/// Targetable and Targeted lift the portrait above the overlay, but only while the
		/// TargetingDarken modal state is active. The sorting layer is set to AboveOverlay on every
		/// call, and overrideSorting alone decides whether it takes effect.
		/// </summary>
		private void setTargetState(TargetableObject.TargetStateT targetState)
		{
			Animator.SetBool("Targetable", targetState != TargetableObject.TargetStateT.Untargetable);
			Animator.SetBool("Targeted", targetState == TargetableObject.TargetStateT.Targeted);
            if (XDebug.Verify(portraitCanvas != null))
            {
                bool useAbove = (targetState == TargetableObject.TargetStateT.Targetable ||
                                 targetState == TargetableObject.TargetStateT.Targeted)
                                && ModalStates.Instance.IsActive(ModalState.TargetingDarken);
                portraitCanvas.overrideSorting = useAbove;
                portraitCanvas.sortingLayerID = SortingLayers.AboveOverlay;
            }
		}
		#endregion
		
		#region Disconnected
		
		/// <summary>
		/// Holds the running countdown so ShowDisconnectedEffect can stop the earlier one before
		/// starting another.
		/// </summary>
		private Coroutine disconnectedTimerUpdateCo;

		/// <summary>
		/// The text is shown only for a positive grace period and is written once straight away,
		/// with negative values clamped to 0. The live countdown starts only when disconnected,
		/// with the period converted to milliseconds, so 30.5 s becomes 30500 ms.
		/// </summary>
		public void ShowDisconnectedEffect(bool isConnected, float disconnectedGracePeriodRemaining)
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref disconnectedTimerUpdateCo);

			if (DisconnectedTimeRemainingText != null)
			{
				DisconnectedTimeRemainingText.gameObject.SetActive(disconnectedGracePeriodRemaining > 0);
				updateDisconnectedTime(Mathf.Max(0, disconnectedGracePeriodRemaining));
				if (!isConnected)
				{
					MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref disconnectedTimerUpdateCo, disconnectedTimerUpdate((long)(disconnectedGracePeriodRemaining * 1000),
					                                                                                                        XTime.Milliseconds));
				}
			}

			if (Animator != null)
			{
				Animator.SetBool("Disconnected", !isConnected);
			}
		}

        private void updateDisconnectedTime(float disconnectedGracePeriodRemaining)
		{
			if (XDebug.Verify(DisconnectedTimeRemainingText != null))
			{
				// Hours are not shown: 65 s gives 1:05, and 3700 s gives 1:40 because
				// TimeSpan.Minutes counts only the minutes within the hour.
				var timeAway = System.TimeSpan.FromSeconds(disconnectedGracePeriodRemaining);
				DisconnectedTimeRemainingText.text = string.Format("{0}:{1}", timeAway.Minutes, timeAway.Seconds.ToString("D2"));
			}
		}

		/// <summary>
		/// remainingTime and startTime are milliseconds on the XTime clock. Every 0.1 s the time
		/// left is clamped to between 0 and remainingTime and redrawn, and 0:00 is written once the
		/// deadline passes.
		/// </summary>
		private IEnumerator disconnectedTimerUpdate(long remainingTime, long startTime)
		{
			var delay = new WaitForSeconds(0.1f);
			while (XTime.Milliseconds < startTime + remainingTime)
			{
				var time = XMath.Clamp(remainingTime - (XTime.Milliseconds - startTime), 0, remainingTime);
				updateDisconnectedTime(time / 1000f);
				yield return delay;
			}

			updateDisconnectedTime(0);
		}
		#endregion

		#region Health effects
		/// <summary>
		/// Switching each effect off and then on again replays effects that start on activation,
		/// even if they are still active from the last hit.
		/// </summary>
		public void ShowHitFx()
		{
			if (hitFxs != null)
			{
				foreach (GameObject hitFx in hitFxs)
				{
					hitFx.SetActive(false);
					hitFx.SetActive(true);
				}
			}
		}

		/// <summary>
		/// Only forwards to PortraitHealth, which is null if Init found no health object.
		/// </summary>
		public void ShowDamageEffect(int newHealth, int healthDelta)
		{
			if (XDebug.Verify(Health != null))
			{
				Health.ShowHealthEffect(newHealth, healthDelta);
			}
		}
		#endregion

		#region State

		/// <summary>
		/// Not selectable while the modal states disable selection; during targeting, only a valid
		/// target for this player can be selected.
		/// </summary>
		public bool IsSelectable(SelectionController controller)
		{
			return !ModalStates.Instance.IsSelectionDisabled() && (!SceneSingleton<TargetingController>.Instance.IsTargeting || SceneSingleton<TargetingController>.Instance.IsValidTarget(Player));
		}

		void ISelectableObject.OnSelected(SelectionController controller)
		{
		}

		void ISelectableObject.OnUnselected(SelectionController controller)
		{
		}

		#endregion

		#region Zoom
		/// <summary>
		/// Zoom is not supported: these members report false, and Zoom and Unzoom do nothing.
		/// </summary>
		public bool IsZoomed
		{
			get { return false; }
		}

		public bool CanBeZoomed()
		{
			return false;
		}

		public bool CanBeUnzoomed()
		{
			return false;
		}

		public void Zoom()
		{
		}

		public void Unzoom()
		{
		}
		#endregion
		#region PointerEvents
		/// <summary>
		/// Hover selects the portrait through the front SelectionController, and exit unselects it;
		/// both do nothing outside a game or when there is no front player.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
			// If not in a game, get out of here.
			if (!SceneSingleton<GameController>.IsInstantiated
			  || SelectionController.FrontPlayer is null)
			{
				return;
			}

			// In a game.  Ask to select us.
			SelectionController.FrontPlayer.TrySelect(this);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			// If not in a game, get out of here.
			if (!GameController.IsGameValid
			  || SelectionController.FrontPlayer is null)
			{
				return;
			}

			// In a game.  Ask to unselect us.
			SelectionController.FrontPlayer.Unselect(this);
		}

		/// <summary>
		/// A click opens this portrait's menu only when no modal state or tutorial is active and no
		/// player in the game already has an active context menu.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData)
		{
			// Ignore if the game is not valid or this portrait is not assigned to a player.
			if (!GameController.IsGameValid
				|| Player == null)
			{
				return;
			}
			
			// Cancel if there are any modal states or if the tutorial is active.
			if (ModalStates.Instance.IsActive()
				|| TutorialController.IsTutorialActive())
			{
				return;
			}
			
			// Ignore if there is an active context menu for any player.
			foreach (var player in SceneSingleton<GameController>.Instance.Players)
			{
				if (player.HasActiveContextMenu)
				{
					return;
				}
			}
			
			// Instantiate the context menu;
			instantiateContextMenu();
			
			// Open the menu;
			if (ContextMenu != null)
			{
				// Show is called on the cached menu each time, so reopening reuses the instance
				// created on the first click.
				ContextMenu.Show(false);
			}
		}

		private void instantiateContextMenu()
		{
			// If it's already instantiated, just return.
			if (ContextMenu != null)
			{
				return;
			}
			
			// Create a new instance.
			ContextMenu = PortraitContextMenu.Instantiate(this);
		}
		#endregion

		/// <summary>
		/// True only in the state that setTargetState produces when it lifts the portrait above the
		/// darkening overlay.
		/// </summary>
		public bool IsAboveOverlay
		{
			get { return portraitCanvas != null && portraitCanvas.overrideSorting && portraitCanvas.sortingLayerID == SortingLayers.AboveOverlay;}
		}
	}
}
