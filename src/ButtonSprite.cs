/*
 * Runs OnClick on a left-button pointer click; other buttons, or no OnClick set, do nothing.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class ButtonSprite : MonoBehaviour, IPointerClickHandler
	{
		public Action OnClick { get; set; }

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && OnClick != null)
				OnClick();
		}
	}
}
