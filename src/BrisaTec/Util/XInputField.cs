using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
	public class XInputField : InputField
	{
		/// <summary>
		/// Shown while the field has text and EnableClearTextButton is set; clicking it empties the
		/// field.
		/// </summary>
		public Button ClearTextButton;

		private bool enableClearTextButton;

		public InputField InputField
		{
			get { return this; }
		}

		public bool Interactable
		{
			get { return interactable; }
			set { interactable = value; }
		}

		public bool EnableClearTextButton
		{
			get { return enableClearTextButton; }
			set
			{
				enableClearTextButton = value;
				updateClearTextButton(text);
			}
		}

		/// <summary>
		/// Forwards the field's changes and end of editing to the proxy's serialized events.
		/// </summary>
		public void AddEvents(XInputFieldEvents events)
		{
			if (events == null)
				return;
			onValueChanged.AddListener(events.onValueChanged.Invoke);
			onEndEdit.AddListener(events.onEndEdit.Invoke);
		}

		protected override void Awake()
		{
			base.Awake();
			onValueChanged.AddListener(updateClearTextButton);
			if (ClearTextButton != null)
				ClearTextButton.onClick.AddListener(clearText);
			updateClearTextButton(text);
		}

		private void clearText()
		{
			text = string.Empty;
			updateClearTextButton(text);
		}

		private void updateClearTextButton(string value)
		{
			if (ClearTextButton != null)
				ClearTextButton.gameObject.SetActive(enableClearTextButton && !string.IsNullOrEmpty(value));
		}
	}
}
