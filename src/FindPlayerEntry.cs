/*
 * Shows one row of the player list for FindPlayerDialog, which binds it through SetData and marks
 * it through SetSelected. The name is coloured by whether the player is interactable and the
 * status line comes from the dialog's selector. Hovering fades a highlight in and out, and a click
 * reports the row's account id back to the owning dialog, which decides the selection.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	public class FindPlayerEntry : XPanel, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{
		public Color NameColorValid = Color.white;
		public Color NameColorInvalid = Color.gray;
		public Text NameText;
		public Text StatusText;
		public LerpToggleCanvasGroup HighlightLerpToggle;
		public LerpToggleCanvasGroup SelectedLerpToggle;

		public FindPlayerDialog Owner
		{
			get;
			private set;
		}

		public string Name
		{
			get;
			private set;
		}

		public DBID AccountId
		{
			get;
			private set;
		}

		protected override void Awake()
		{
			if (XDebug.Verify(HighlightLerpToggle != null))
			{
				// Both overlays start hidden, snapped rather than faded.
				this.HighlightLerpToggle.SnapTo(0);
			}

			if (XDebug.Verify(SelectedLerpToggle != null))
			{
				this.SelectedLerpToggle.SnapTo(0);
			}
		}

		/// <summary>
		/// The dialog rebinds pooled rows, so every call replaces the owner, id, name and status of
		/// whatever player the row showed before.
		/// </summary>
		public void SetData(FindPlayerDialog owner, DBID accountId, string name, bool interactable, string status)
		{
			this.Owner = owner;
			this.Name = name;
			this.AccountId = accountId;
			this.Interactable = interactable;

			if (XDebug.Verify(NameText != null))
			{
				this.NameText.text = name;
				// Rows that are not interactable use the invalid colour, which is grey by default.
				this.NameText.color = interactable ? NameColorValid : NameColorInvalid; 
			}

			if (XDebug.Verify(this.StatusText != null))
			{
				this.StatusText.text = status;
			}
		}

		public void SetSelected(bool selected)
		{
			if (XDebug.Verify(this.SelectedLerpToggle != null))
			{
				this.SelectedLerpToggle.IsOn = selected;
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (XDebug.Verify(this.Owner != null))
			{
				// Selection goes through the owner, which clears any other row before marking this
				// one.
				Owner.SelectPlayer(this.AccountId);
			}

			this.PressSound?.Play2D();
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(this.HighlightLerpToggle != null))
			{
				this.HighlightLerpToggle.IsOn = true;
			}

			this.HoverSound?.Play2D();
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (XDebug.Verify(this.HighlightLerpToggle != null))
			{
				this.HighlightLerpToggle.IsOn = false;
			}

			this.HoverSound?.Play2D();
		}

		public MObject HoverSound;
		public MObject PressSound;
	}
}
