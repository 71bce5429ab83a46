using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;

namespace BrisaTec.Ccg {
	/// <summary>
	/// This allows a Button to only register a click if it happens within a circle located in the centre of the button's bounds.
	/// Otherwise the click passes through to the next canvas underneath.
	///
	/// Attach to a button and adjust its size to match whatever you want. The circle will be sized to match the smallest dimension.
	/// </summary>
	public class CanvasRaycastFilterCircle : MonoBehaviour, ICanvasRaycastFilter {
		float radius;
		RectTransform rectTransform;

		void Awake() {
			rectTransform = GetComponent<RectTransform>();
		}

		void OnEnable() {
			updateRadius();
		}

		void OnRectTransformDimensionsChange() {
			// Skip while rectTransform is unset so updateRadius's check is not hit.
			if (rectTransform != null) {
				updateRadius();
			}
		}

		void updateRadius() {
			if (XDebug.Verify(rectTransform != null)) {
				var minDimension = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
				// A 200 by 120 rect gives a radius of 60.
				radius = minDimension * 0.5f;
			}
		}

		public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) {
			Vector2 local;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, eventCamera, out local);
			// Local space has its origin at the pivot, so the circle is centred on the pivot; a
			// point exactly on the edge counts as a hit.
			return local.magnitude <= radius;
		}
	}
}
