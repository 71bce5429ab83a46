using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class FramePointerData
	{
		private static FramePointerData current;

		private int frame = -1;
		private readonly List<RaycastResult> raycastResults = new List<RaycastResult>();
		private bool physicsDone;
		private RaycastHit physicsHit;

		/// <summary>
		/// The data of the current frame; refreshed lazily when the frame changes.
		/// </summary>
		public static FramePointerData Current
		{
			get
			{
				if (current == null)
					current = new FramePointerData();
				if (current.frame != Time.frameCount)
					current.reset();
				return current;
			}
		}

		private void reset()
		{
			frame = Time.frameCount;
			raycastResults.Clear();
			physicsDone = false;
			physicsHit = new RaycastHit();

			EventSystem eventSystem = EventSystem.current;
			if (eventSystem != null)
			{
				PointerEventData data = new PointerEventData(eventSystem);
				data.position = Input.mousePosition;
				eventSystem.RaycastAll(data, raycastResults);
			}
		}

		/// <summary>
		/// Event-system raycast results under the pointer, nearest first.
		/// </summary>
		public List<RaycastResult> GetRaycastResults()
		{
			return raycastResults;
		}

		/// <summary>
		/// The nearest T among the hit objects and their parents.
		/// </summary>
		public T GetPointerOverObject<T>() where T : Component
		{
			foreach (RaycastResult result in raycastResults)
			{
				if (result.gameObject == null)
					continue;
				T found = result.gameObject.GetComponentInParent<T>();
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Physics hit of the main camera's ray through the pointer (empty hit when nothing is hit).
		/// </summary>
		public RaycastHit GetMainCameraPhysicsRaycastHit()
		{
			if (!physicsDone)
			{
				physicsDone = true;
				Camera camera = Camera.main;
				if (camera != null)
				{
					RaycastHit hit;
					if (Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out hit))
						physicsHit = hit;
				}
			}
			return physicsHit;
		}
	}
}
