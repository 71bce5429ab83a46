/*
 * Extension that reports whether any raycast hit in a list is on a given GameObject, compared with
 * Unity's == operator; a null list or object gives false.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public static class RaycastResultExtensions
	{
		public static bool ContainsGameObject(this List<RaycastResult> results, GameObject gameObject)
		{
			if (results == null || gameObject == null)
				return false;
			foreach (RaycastResult result in results)
			{
				if (result.gameObject == gameObject)
					return true;
			}
			return false;
		}
	}
}
