// A clickable sprite in the 3D scene (e.g. a card's gallery button) that runs its click action.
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
