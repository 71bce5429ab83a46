/*
 * Builds the store as a single shared panel, with one tile per store display entry, and shows or
 * hides each tile by its offer window and purchase cap. InstantiateAndShow either reuses the
 * existing instance or instantiates the prefab and calls Initialize, which builds the tiles after
 * one fixed update and then calls Show. Show and Close drive a lerp toggle and pass opening,
 * opened, closing and closed notifications to the tiles; the completion handlers unsubscribe
 * themselves. Selection goes through the StoreConfirmation modal state: SelectTile zooms a tile
 * and slides the others aside, and clearing that state runs onStoreConfirmationCleared to put them
 * back.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class StorePanel : UIBehaviour
	{
		/// <summary>
		/// Hashed once so DisplayErrorText can set the animator trigger without hashing the string
		/// on every call.
		/// </summary>
		private static readonly int AnimatorParamDisplayError = Animator.StringToHash("DisplayError");

		/// <summary>
		/// Seconds used both for the selection animation and for sliding tiles back when the
		/// confirmation is cleared.
		/// </summary>
		private const float StoreConfirmAnimationTime = 0.2f;

		public ScrollRect ScrollRect;
		public LerpToggleBase LerpToggle;
		public CanvasGroup CanvasGroup;
		public LerpToggleBase ScrollLeftButtonLerpToggle;
		public LerpToggleBase ScrollRightButtonLerpToggle;
		public GraphicRaycaster ScrollButtonsGraphicRaycaster;
		public Transform SelectedTileTarget;

		public TextMeshProUGUI InfoTitle;
		public TextMeshProUGUI InfoText;
        public Text ErrorText;
        public Animator ErrorTextAnimator;

		public event EventHandler Closed;

		/// <summary>
		/// Tiles in creation order; doSelectAnimation uses each tile's index against the selected
		/// one to pick the side it slides to.
		/// </summary>
		private readonly List<IStoreTile> Tiles = new List<IStoreTile>();
		/// <summary>
		/// Tile currently zoomed for confirmation; set by SelectTile and reset by
		/// onStoreConfirmationCleared.
		/// </summary>
		private IStoreTile selectedTile;
		private Coroutine DeferredInitializeCoroutine;

		public static StorePanel Instance
		{
			get { return instance; }
		}
		public static StorePanel instance;

		public static bool IsInstantiated
		{
			get { return instance != null; }
		}

		/// <summary>
		/// An existing instance is only shown again with the new param. Otherwise the prefab is
		/// instantiated under parent, and Initialize shows it once the tiles are built. A missing
		/// prefab or parent fails verification and nothing is shown.
		/// </summary>
		public static void InstantiateAndShow(Transform parent, bool pushed, object param)
		{
			if (instance != null)
			{
				instance.Show(param);
				return;
			}

			StorePanel prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.StorePanel;
			if (instance == null && XDebug.Verify(prefab != null && parent != null))
				instance = Instantiate(prefab, parent.transform, false);

			if (!XDebug.Verify(instance != null))
				return;

			instance.Initialize(param);
		}

		public void Initialize(object param)
		{
			// The coroutine runs until its first yield, so StaticInitialize on the next line runs
			// before any tile is created.
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DeferredInitializeCoroutine, DeferredInitialize(param));
			StoreActionHandlerCollection.StaticInitialize();
		}

		private IEnumerator DeferredInitialize(object param)
		{
			// Tiles are built, and Show called, only after one fixed update.
			yield return TempObject.WaitForFixedUpdate;

			foreach (StoreDisplayData displayData in MTSingleton<StoreDisplayDatabase>.Instance.Entries)
			{
				IStoreTile storeTile;
				// Entries naming a product prefab load it through the asset bundle loader; the
				// rest use the default store tile prefab. A prefab that cannot be loaded or has no
				// IStoreTile is logged and skipped, so Tiles can have fewer entries than the
				// database.
				if (string.IsNullOrEmpty(displayData.ProductPrefab) == false)
				{
					GameObject productPrefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(displayData.ProductPrefab);
					if (!XDebug.Verify(productPrefab != null))
					{
						XDebug.LogError("Failed to find store tile prefab at: {0}", displayData.ProductPrefab);
						continue;
					}

					GameObject tileObject = GameObject.Instantiate(productPrefab, ScrollRect.content, false);
					// GetComponent returns the first MonoBehaviour on the root object, so the tile
					// script must be that component for the cast to succeed.
					storeTile = tileObject.GetComponent<MonoBehaviour>() as IStoreTile;
					if (!XDebug.Verify(storeTile != null))
					{
						XDebug.LogError("Failed to find IStoreTile script in prefab: {0}", displayData.ProductPrefab);
						continue;
					}

					if (!XDebug.Verify(storeTile != null))
					{
						XDebug.LogError("store tile prefab {0} expected to be of type {1}", tileObject, typeof(IStoreTile));
						Destroy(tileObject.gameObject);
						continue;
					}
				}
				else
				{
					storeTile = GameObject.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.StoreTile, ScrollRect.content, false);
				}

				storeTile.Initialize(this, displayData);

				// Visibility set here is checked again each time Show opens the panel.
				storeTile.SetActive(IsQualifiedToShow(storeTile));

				Tiles.Add(storeTile);
			}

			Show(param);
		}

		/// <summary>
		/// Tiles are hidden without player data. For a SKU, a zero OfferDuration hides it. A
		/// positive duration needs the limited-offer map: a null map hides it, and a recorded start
		/// time must put now inside the window. A SKU with no entry passes that check. A negative
		/// duration skips the window check. A reached purchase cap hides it, and the tile's own
		/// rule decides last.
		/// </summary>
		private bool IsQualifiedToShow(IStoreTile tile)
		{
			if (GlobalSingleton<ClientController>.IsInstantiated == false || GlobalSingleton<ClientController>.Instance.HasPlayerData == false)
				return false;

			StoreSkuData itemSku = tile.StoreDisplayData.ItemLink as StoreSkuData;
			if (itemSku != null)
			{
				Dictionary<GUID, DateTime> storeSkuToLimitedOfferData = GlobalSingleton<ClientController>.Instance.PlayerData.StoreSkuToLimitedOfferData;

				if (itemSku.OfferDuration == TimeSpan.Zero)
					return false;

				if (itemSku.OfferDuration > TimeSpan.Zero)
				{
					if (storeSkuToLimitedOfferData != null)
					{
						DateTime startTime;

						if (storeSkuToLimitedOfferData.TryGetValue(itemSku.Guid, out startTime))
						{
							// Example: duration 2h, start 10:00 UTC, now 12:30 UTC; 12:30 is after
							// 12:00, so the tile is hidden.
							if (DateTime.UtcNow < startTime || DateTime.UtcNow > startTime + itemSku.OfferDuration)
								return false;
						}
					}
					else
					{
						return false;
					}
				}

				// A cap of 0 means no limit. Example: cap 1 and one item already owned gives 1 >=
				// 1, so the tile is hidden.
				if (itemSku.PurchaseCap > 0 && GetPurchaseCount(itemSku.Guid) >= itemSku.PurchaseCap)
					return false;
			}

			return tile.IsQualifiedToShow;
		}

		/// <summary>
		/// Counts purchases as the quantity of the inventory item whose type GUID equals the SKU
		/// GUID, the same item OnPurchaseComplete increments; returns 0 without player data or
		/// without that item.
		/// </summary>
		private int GetPurchaseCount(GUID skuGuid)
		{
			if (!XDebug.Verify(GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.HasPlayerData))
				return 0;

			Item item = GlobalSingleton<ClientController>.Instance.PlayerData.Inventory.GetByTypeGuid(skuGuid);
			if (item == null)
				return 0;

			return item.Quantity;
		}

		public void Show(object param = null)
		{
			SetActive(true);

			// Opening work runs only when the toggle is off. Showing an already open panel only
			// resets tile positions and scrolling and handles the request, without notifying tiles
			// again. Visibility is refreshed before OnStoreOpening.
			if (!LerpToggle.IsOn)
			{
				LerpToggle.SetIsOnWithComplete(true, OnShown);
				LerpToggle.IsOn = true;

				foreach (IStoreTile tile in Tiles)
					tile.SetActive(IsQualifiedToShow(tile));

				foreach (IStoreTile tile in Tiles)
					tile.OnStoreOpening();
			}

			ScrollRect.enabled = true;
			ScrollButtonsGraphicRaycaster.enabled = true;

			// Snaps every tile's anim root back to zero, removing any offsets left by an earlier
			// selection.
			resetTilePositions(0f);
			UpdateScrollButtonVisibility();

			GlobalSingleton<ClientController>.Instance.PaymentHandler.UpdatePaymentConfig();

			// A ShowStoreRequest selects the first tile whose display name equals DisplayTarget.
			// The layout is rebuilt at once and the selection runs on the next frame.
			ShowStoreRequest storeRequest = param as ShowStoreRequest;
			if (storeRequest != null)
			{
				foreach (IStoreTile tile in Tiles)
				{
					if (tile.StoreDisplayData.Name != storeRequest.DisplayTarget)
						continue;

					LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRect.content);

					this.DoNextFrame(() =>
					{
						this.SelectTile(tile);
					});

					break;
				}
			}

			SetInfoText(Localization.Get("Menu_Store"), Localization.Get("MenuTooltip_Store"));
		}

		/// <summary>
		/// Reacts only when the lerp finishes in the on state, and unsubscribes so later lerps do
		/// not call OnStoreOpened again.
		/// </summary>
		private void OnShown(object sender, LerpCompleteArgs args)
		{
			if (args.IsOn)
			{
				LerpToggle.OnLerpComplete -= OnShown;

				foreach (IStoreTile tile in Tiles)
					tile.OnStoreOpened();
			}
		}

		public void Close(bool popped)
		{
			// The confirmation state is cleared before the close lerp starts.
			ModalStates.Instance.Clear(ModalState.StoreConfirmation);
			beginClosing();
		}

		private void beginClosing()
		{
			// Unsubscribes OnShown in case opening has not finished, so a close that interrupts
			// opening does not also report the tiles as opened.
			LerpToggle.OnLerpComplete -= OnShown;

			foreach (IStoreTile tile in Tiles)
				tile.OnStoreClosing();

			LerpToggle.SetIsOnWithComplete(false, OnCloseComplete);
		}

		/// <summary>
		/// When the lerp reaches off, tiles get OnStoreClosed, Closed is raised, and the object is
		/// deactivated until Show turns it on again.
		/// </summary>
		private void OnCloseComplete(object sender, LerpCompleteArgs args)
		{
			if (args.IsOn == false)
			{
				LerpToggle.OnLerpComplete -= OnCloseComplete;

				foreach (IStoreTile tile in Tiles)
					tile.OnStoreClosed();

				if (Closed != null)
					Closed(this, EventArgs.Empty);

				SetActive(false);
			}
		}

		/// <summary>
		/// On success, the SKU's inventory item is created with quantity 0 if absent, then raised
		/// by the purchased quantity, so GetPurchaseCount sees it at once. Example: cap 1 and one
		/// bought gives count 1, the tile no longer qualifies, and if it holds the confirmation
		/// that state is cleared and the tile is told.
		/// </summary>
		public void OnPurchaseComplete(IStoreTile storeTile, PurchaseResult purchaseResult)
		{

			if (purchaseResult.Resolution == PurchaseResult.ResolutionT.Succeeded)
			{
				StoreSkuData itemSkuData = MTSingleton<StoreSkuDatabase>.Instance.Get(storeTile.StoreDisplayData.ItemLinkGuid, "StorePanel.OnPurchaseComplete");

				if (XDebug.Verify(itemSkuData != null))
				{
					Item item = GlobalSingleton<ClientController>.Instance.PlayerData.Inventory.GetByTypeGuid(itemSkuData.Guid);
					if (item == null)
					{
						item = new Item(DBID.Invalid, itemSkuData.Guid, 0);
						GlobalSingleton<ClientController>.Instance.PlayerData.Inventory.Add(item);
					}

					item.Quantity += purchaseResult.Quantity;
				}
			}

			// The confirmation actor is compared to this tile by reference after the cast.
			if (IsQualifiedToShow(storeTile) == false && (object)ModalStates.Instance.GetActorForState<MonoBehaviour>(ModalState.StoreConfirmation) as IStoreTile == storeTile)
			{
				ModalStates.Instance.Clear(ModalState.StoreConfirmation);

				storeTile.OnNotQualifiedToShow();
			}
		}

		public void OnPurchaseOfferExpired(IStoreTile tile)
		{
			tile.SetActive(IsQualifiedToShow(tile));
		}

		public void SetInfoText(string titleKey, string infoKey)
		{
			UITextUtility.VerifySetText(InfoTitle, titleKey);
			UITextUtility.VerifySetText(InfoText, infoKey);
		}

		public void SelectTile(IStoreTile tile)
		{
			// Only one confirmation at a time, and only for zoomable tiles.
			// onStoreConfirmationCleared is registered as the clear callback, and the active state
			// makes UpdateScrollButtonVisibility hide both scroll buttons.
			if (!ModalStates.Instance.IsActive(ModalState.StoreConfirmation) && tile.IsZoomable)
			{
				ModalStates.Instance.Set(ModalState.StoreConfirmation, tile.MonoBehaviour, onStoreConfirmationCleared);
				XDebug.Verify(selectedTile == null);

				selectedTile = tile;
				doSelectAnimation(StoreConfirmAnimationTime);
				tile.Zoom();

				ScrollButtonsGraphicRaycaster.enabled = false;

				UpdateScrollButtonVisibility();
			}
		}

		/// <summary>
		/// Unzooms the selected tile, turns scrolling back on after doSelectAnimation turned it
		/// off, and slides the tiles back over the confirm duration.
		/// </summary>
		private void onStoreConfirmationCleared()
		{
			if (XDebug.Verify(selectedTile != null))
			{
				selectedTile.Unzoom();
				selectedTile = null;
			}

			ScrollRect.enabled = true;
			ScrollButtonsGraphicRaycaster.enabled = true;

			resetTilePositions(StoreConfirmAnimationTime);
			UpdateScrollButtonVisibility();
		}

		public void OnPointerClickBackground()
		{
			// clear confirmation unless we're handling purchase processing
			if (!ModalStates.Instance.IsActive(ModalState.StoreConfirmationProcessing))
				ModalStates.Instance.Clear(ModalState.StoreConfirmation);
		}

		public void OnPointerClick(IStoreTile tile, PointerEventData eventData)
		{
			SelectTile(tile);
		}

		public void DisplayErrorText(string text)
        {
			this.ErrorText.text = text;
			this.ErrorTextAnimator.SetTrigger(StorePanel.AnimatorParamDisplayError);
		}

		public void PageRight()
		{
			// Negative velocity moves the content left, bringing later tiles into view.
			SetScrollRectVelocity(ScrollRect, new Vector2(-PageVelocity, 0f));
		}

		public void PageLeft()
		{
			SetScrollRectVelocity(ScrollRect, new Vector2(PageVelocity, 0f));
		}

		public void OnScrollValueChanged()
		{
			UpdateScrollButtonVisibility();
		}

		/// <summary>
		/// Example: content 2000 wide, viewport 800, content x -600. The scroll offset is 600, so
		/// left shows since 600 &gt; 10, and right shows since 600 &lt; 2000 - 800 - 10 = 1190.
		/// </summary>
		private void UpdateScrollButtonVisibility()
		{
			if (!ModalStates.Instance.IsActive(ModalState.StoreConfirmation))
			{
				ScrollLeftButtonLerpToggle.IsOn = -ScrollRect.content.localPosition.x > 10f;
				ScrollRightButtonLerpToggle.IsOn = -ScrollRect.content.localPosition.x < ScrollRect.content.rect.width - ScrollRect.viewport.rect.width - 10f;
			}
			else
			{
				ScrollLeftButtonLerpToggle.IsOn = false;
				ScrollRightButtonLerpToggle.IsOn = false;
			}
		}

		// clamps the scroll rect position away from extremes so that it can continue its automatic movement
		// and emulate pager behavior. This ensures content transfers between tiles on release of pointer
		private static void SetScrollRectVelocity(ScrollRect scrollRect, Vector2 velocity)
		{
			scrollRect.horizontalNormalizedPosition = Mathf.Clamp(scrollRect.horizontalNormalizedPosition, 0.0001f, 0.9999f);
			scrollRect.velocity = velocity;
		}

		public void SetActive(bool active)
		{
			this.gameObject.SetActive(active);
		}

		/// <summary>
		/// Speed handed to ScrollRect.velocity by PageLeft and PageRight.
		/// </summary>
		public float PageVelocity;

		public float LeftOffset { get; private set; }

		/// <summary>
		/// With SelectedTileTarget set, the target is its world position in the tile's local space
		/// plus the zoom offset. Otherwise it is the viewport rect center plus the offset, taken to
		/// world space and then into tile space.
		/// </summary>
		private void getCenterEndPosition(float viewWidth, RectTransform contentRect, RectTransform tileRectTransform, Vector2 zoomOffset, out Vector3 position)
		{
			if (SelectedTileTarget != null)
			{
				position = tileRectTransform.InverseTransformPoint(SelectedTileTarget.position) + new Vector3(zoomOffset.x, zoomOffset.y);
			}
			else
			{
				position = ScrollRect.viewport.transform.TransformPoint(ScrollRect.viewport.rect.center + zoomOffset);
				position = tileRectTransform.InverseTransformPoint(position);
			}
		}

		/// <summary>
		/// Tiles before the selected index move one viewport width left from their rect x, and
		/// later tiles move one width right, each at the content's vertical center. Example:
		/// viewport 800 and rect x -150 give -950 to the left.
		/// </summary>
		private void getSelectEndPosition(float viewWidth, RectTransform contentRect, RectTransform tileRectTransform, int ii, int center, out Vector3 position)
		{
			position = (ii <= center)
				? new Vector3(tileRectTransform.rect.x - viewWidth, contentRect.rect.center.y, 0)
				: new Vector3(tileRectTransform.rect.x + viewWidth, contentRect.rect.center.y, 0);
		}

		private void doSelectAnimation(float animTime)
		{
			// Stops momentum and disables the ScrollRect so the content cannot move while tiles
			// animate.
			ScrollRect.StopMovement();
			ScrollRect.enabled = false;

			float viewWidth = ScrollRect.viewport.rect.width;
			// If the selected tile is missing from Tiles, verification fails and no tile moves.
			int center = Tiles.FindIndex(tile => tile == selectedTile);

			if (!XDebug.Verify(center >= 0))
				return;

			for (int ii = 0; ii < Tiles.Count; ii++)
			{
				IStoreTile tile = Tiles[ii];

				if (tile == selectedTile)
				{
					Vector3 position;
					getCenterEndPosition(viewWidth, ScrollRect.content, tile.AnimRoot, tile.ZoomOffset, out position);
					AnimPath.Animate(tile.AnimRoot.gameObject, new[] { new AnimPath.Node(position, animTime, AnimPath.FieldFlags.CubicPos) });
				}
				else
				{
					Vector3 position;
					getSelectEndPosition(viewWidth, ScrollRect.content, tile.AnimRoot, ii, center, out position);
					AnimPath.Animate(tile.AnimRoot.gameObject, new[] { new AnimPath.Node(position, animTime, AnimPath.FieldFlags.CubicPos) });
				}
			}
		}

		private void resetTilePositions(float animTime)
		{
			// A positive time animates the tiles back to zero; zero or less snaps them there at
			// once.
			if (animTime > 0f)
			{
				for (int ii = 0; ii < Tiles.Count; ++ii)
				{
					AnimPath.Animate(Tiles[ii].AnimRoot.gameObject, new[] { new AnimPath.Node(Vector3.zero, animTime, AnimPath.FieldFlags.CubicPos) });
				}
			}
			else
			{
				for (int ii = 0; ii < Tiles.Count; ++ii)
					Tiles[ii].AnimRoot.localPosition = Vector3.zero;
			}
		}
	}
}
