/*
 * A row of an XScrollList that passes left-button clicks to its owning list. Its enter, exit and
 * OnEnable hooks are empty, for subclasses to override.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
	public class XScrollListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{
		public XTextLabel Label;
		public int Value;

		public XScrollList List { get; set; }

		private bool interactable = true;

		public virtual bool Interactable
		{
			get { return interactable; }
			set { interactable = value; }
		}

		protected virtual void OnEnable()
		{
		}

		public virtual void OnPointerEnter(PointerEventData eventData)
		{
		}

		public virtual void OnPointerExit(PointerEventData eventData)
		{
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			// A null eventData counts as a left click.
			if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
				return;
			// A click on an item that is disabled or has no List does nothing.
			if (!Interactable || List == null)
				return;
			List.ItemClicked(this);
		}
	}
}
