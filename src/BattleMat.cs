/*
 * Plays the optional click effect prefab at the world point where a pointer press on the mat
 * lands.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class BattleMat : MonoBehaviour, IPointerDownHandler
	{
		public FxRoot ClickFxPrefab;
		
		public void OnPointerDown(PointerEventData eventData)
		{
			if (ClickFxPrefab != null)
			{
				// The position comes from the raycast that delivered this press.
				FxEntity hit = new FxEntity(0, eventData.pointerCurrentRaycast.worldPosition, Vector3.zero, Vector3.one);
                FxRoot.PlayFromPrefab(ClickFxPrefab, new FxParams(hit, null));
			}
		}
	}
}
