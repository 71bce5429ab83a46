/*
 * A clickable image that switches between two sprites. A left click inverts the state, redraws the
 * sprite and then raises OnToggled with the new value. OnEnable redraws the sprite so the
 * serialized state is shown. When Image is not assigned, it is taken from the same GameObject on
 * first use.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class SpriteToggle : MonoBehaviour, IPointerClickHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool> { }

		public Image Image;
		public Sprite SpriteOn;
		public Sprite SpriteOff;

		public ToggleEvent OnToggled = new ToggleEvent();

		[SerializeField]
		private bool isOn;

		/// <summary>
		/// Setting it updates the sprite without raising OnToggled.
		/// </summary>
		public bool IsOn
		{
			get { return isOn; }
			set
			{
				isOn = value;
				refresh();
			}
		}

		protected void OnEnable()
		{
			refresh();
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			// Right and middle clicks neither change the state nor raise OnToggled.
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			// The property setter redraws the sprite before listeners run, so they already see the
			// new image.
			IsOn = !isOn;
			OnToggled.Invoke(isOn);
		}

		private void refresh()
		{
			if (Image == null)
				Image = GetComponent<Image>();
			if (Image != null)
				Image.sprite = isOn ? SpriteOn : SpriteOff;
		}
	}
}
