using System;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// CardPack component for building and displaying card packs.
	/// </summary>
	public class CardPack : MonoBehaviour,
		IPointerDownHandler, IPointerUpHandler, IBeginDragHandler,
		IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerEnterHandler,
		IPointerExitHandler
	{
		// Public members

		/// <summary>CardPack animator</summary>
		public Animator Animator;

		/// <summary>CardPack tracking tooltip</summary>
		public TextTooltip Tooltip;

		/// <summary>The parent of the card pack art</summary>
		public Transform ArtParent;

		/// <summary>CardPack art reference</summary>
		public GameObject Art;

		/// <summary>The CardPack item type Guid</summary>
		public GUID ItemTypeGuid;

		/// <summary>Card spawn target for the card pack</summary>
		public Transform CardSpawnTarget;

		/// <summary>
		/// Not set anywhere in this class; callers own it and use it to track whether the pack has
		/// been moved to its socket.
		/// </summary>
		public bool MovedToSocket{ get; set; }
		public bool Opened;


		// Private members

		// The CarPack Animator hash ids
		private static int animatorParamDragging = Animator.StringToHash("Dragging");
		/// <summary>
		/// Hashes are computed once per type so SetBool/SetTrigger never rehash strings; names must
		/// match parameters on both the pack and the art animators.
		/// </summary>
		private static int animatorParamZipToSocket = Animator.StringToHash("ZipToSocket");
		private static int animatorParamThreatenOpen = Animator.StringToHash("ThreatenOpen");
		private static int animatorParamOpen = Animator.StringToHash("Open");
		private static int animatorParamHide = Animator.StringToHash("Hide");
		private static int animatorParamShow = Animator.StringToHash("Show");

		/// <summary>
		/// Found under Art during Initialize; stays null when there is no art, and then every
		/// animator call drives only the pack Animator.
		/// </summary>
		private Animator artAnimator;


		// Events

		public event EventHandler<PointerEventArgs> OnPointerDownEvent;
		public event EventHandler<PointerEventArgs> OnPointerUpEvent;
		public event EventHandler<PointerEventArgs> OnBeginDragEvent;
		public event EventHandler<PointerEventArgs> OnDragEvent;
		public event EventHandler<PointerEventArgs> OnEndDragEvent;
		public event EventHandler<PointerEventArgs> OnPointerClickEvent;
		public event EventHandler<PointerEventArgs> OnPointerEnterEvent;
		public event EventHandler<PointerEventArgs> OnPointerExitEvent;
		public event EventHandler OnOpenedEvent;
		public event EventHandler AnimatedShown;
		public event EventHandler AnimatedHidden;

		/// <summary>
		/// Null for any item type other than the core booster pack, which stops Initialize from
		/// loading art.
		/// </summary>
		public string ItemTypeName
		{
			get
			{
				string itemName = null;

				// Only the core pack is mapped; a new pack type needs a branch here and a prefab
				// under "CardPacks/<name>".
				if(ItemTypeGuid == Item.CoreBoosterPack)
				{
					itemName = "Core";
				}

				return itemName;
			}
		}


		// Public methods

		/// <summary>
		/// Initialize the CardPack with the given <paramref name="itemTypeGuid"/>.
		/// </summary>
		/// <param name="itemTypeGuid">Item type guid.</param>
		public void Initialize(GUID itemTypeGuid)
		{
			this.ItemTypeGuid = itemTypeGuid;

			string itemName = ItemTypeName;

			// Art assigned in the inspector is kept; a prefab is loaded only when there is none
			// and the type has a name, so calling this twice does not spawn a second copy.
			if(itemName != null && Art == null)
			{
				GameObject prefab = AssetBundleLoader.Instance.Load<GameObject>("CardPacks/" + itemName);

				Art = Instantiate(prefab, ArtParent, false);

				Art.name = "Art";

				// The art's animation events reach this pack through CardPackArt, so the
				// back-reference must be set before any open animation plays.
				CardPackArt art = Art.GetComponentInChildren<CardPackArt>();

				if(XDebug.Verify(art != null))
				{
					art.CardPack = this;
				}
			}

			// Runs for art set in the inspector as well as for loaded art, so both get their
			// animator picked up.
			if(Art != null)
			{
				artAnimator = Art.gameObject.GetComponentInChildren<Animator>();
			}
		}


		/// <summary>
		/// Raises the destroy event.
		/// </summary>
		void OnDestroy()
		{
			// Dropping subscribers stops late pointer or animation callbacks from reaching
			// listeners that outlive this object. OnPointerDownEvent, OnPointerUpEvent,
			// AnimatedShown and AnimatedHidden are left as they are.
			OnBeginDragEvent = null;
			OnDragEvent = null;
			OnEndDragEvent = null;
			OnPointerClickEvent = null;
			OnPointerEnterEvent = null;
			OnPointerExitEvent = null;
			OnOpenedEvent = null;
		}


		/// <summary>
		/// Threatens to open the card pack.
		/// </summary>
		/// <param name="threaten">value to input into animator</param>
		public void ThreatenOpen(bool threaten)
		{
			SetAnimatorParam(animatorParamThreatenOpen, threaten);
		}


		/// <summary>
		/// Sets animator state to open.
		/// </summary>
		public void AnimateOpen()
		{
			SetAnimatorTrigger(animatorParamOpen);
		}


		/// <summary>
		/// Called when CardPack is opened.
		/// </summary>
		public void OnOpened()
		{
			OnOpenedEvent?.Invoke(this, EventArgs.Empty);
		}


		/// <summary>
		/// Sets animator state for showing.
		/// </summary>
		public void AnimateShow()
		{
			// The bool is set before Play so the state entered already sees Show as true. The same
			// hash is passed to Play, so each controller needs a state named "Show".
			SetAnimatorParam(animatorParamShow, true);
			if(Animator != null)
			{
				Animator.Play(animatorParamShow);
			}
			if(artAnimator != null)
			{
				artAnimator.Play(animatorParamShow);
			}
		}


		/// <summary>
		/// Called when show animation is complete.
		/// </summary>
		public void OnAnimateShown()
		{
			AnimatedShown?.Invoke(this, EventArgs.Empty);
			// Show is cleared only after listeners have run, so a handler can still read it as
			// set.
			SetAnimatorParam(animatorParamShow, false);
		}


		/// <summary>
		/// Sets animator for hide state.
		/// </summary>
		public void AnimateHide()
		{
			SetAnimatorParam(animatorParamHide, true);
		}


		/// <summary>
		/// Called when hide animation is complete.
		/// </summary>
		public void OnAnimateHidden()
		{
			AnimatedHidden?.Invoke(this, EventArgs.Empty);
			// Same order as OnAnimateShown: listeners run first, then Hide is cleared.
			SetAnimatorParam(animatorParamHide, false);
		}


		/// <summary>
		/// Sets animator for drag state.
		/// </summary>
		/// <param name="dragging">value to pass to animator</param>
		public void AnimateDragging(bool dragging)
		{
			SetAnimatorParam(animatorParamDragging, dragging);
		}


		/// <summary>
		/// Sets animator for zip state.
		/// </summary>
		/// <param name="zipToSocket">value to pass to animator</param>
		public void AnimateZipToSocket(bool zipToSocket)
		{
			SetAnimatorParam(animatorParamZipToSocket, zipToSocket);
		}


		/// <summary>
		/// Sets animator value for pack and art.
		/// </summary>
		/// <param name="param">Parameter.</param>
		/// <param name="value">If set to <c>true</c> value.</param>
		private void SetAnimatorParam(int param, bool value)
		{
			// Animator must be assigned; unlike artAnimator it is not null-checked here.
			this.Animator.SetBool(param, value);

			if(artAnimator != null)
			{
				artAnimator.SetBool(param, value);
			}
		}


		/// <summary>
		/// Sets animator trigger for pack and art.
		/// </summary>
		/// <param name="param">Parameter.</param>
		private void SetAnimatorTrigger(int param)
		{
			this.Animator.SetTrigger(param);

			if(artAnimator != null)
			{
				artAnimator.SetTrigger(param);
			}
		}


		// Pointer events


		/// <summary>
		/// Handles the pointer down event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnPointerDown(PointerEventData eventData)
		{
			OnPointerDownEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Down, eventData));
		}


		/// <summary>
		/// Handles the pointer up event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnPointerUp(PointerEventData eventData)
		{
			OnPointerUpEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Up, eventData));
		}


		/// <summary>
		/// Handles the begin drag event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnBeginDrag(PointerEventData eventData)
		{
			OnBeginDragEvent?.Invoke(this, new PointerEventArgs(PointerEventType.BeginDrag, eventData));
		}


		/// <summary>
		/// Handles the drag event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnDrag(PointerEventData eventData)
		{
			OnDragEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Drag, eventData));
		}


		/// <summary>
		/// Handles the end drag event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnEndDrag(PointerEventData eventData)
		{
			OnEndDragEvent?.Invoke(this, new PointerEventArgs(PointerEventType.EndDrag, eventData));
		}


		/// <summary>
		/// Handles the pointer click event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnPointerClick(PointerEventData eventData)
		{
			OnPointerClickEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Click, eventData));
		}


		/// <summary>
		/// Handles the pointer enter event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnPointerEnter(PointerEventData eventData)
		{
			OnPointerEnterEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Enter, eventData));
		}


		/// <summary>
		/// Handles the pointer exit event.
		/// </summary>
		/// <param name="eventData">Pointer event data.</param>
		public void OnPointerExit(PointerEventData eventData)
		{
			OnPointerExitEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Exit, eventData));
		}
	}
}
