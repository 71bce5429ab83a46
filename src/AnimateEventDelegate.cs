/*
 * Bridges animation events to UnityEvents: calling OnEvent1 invokes Event1, and the second
 * component passes itself to listeners so a shared handler knows which instance fired.
 */
using System;

using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
	public class AnimateEventDelegate : MonoBehaviour
	{
		public UnityEvent Event1;

		public void OnEvent1()
		{
			if (Event1 != null)
			{
				Event1.Invoke();
			}
		}
	}



	public class AnimateEventDelegateThis : MonoBehaviour
	{
		private class EventHandler : UnityEvent<AnimateEventDelegateThis>
		{
		}
		public UnityEvent<AnimateEventDelegateThis> Event1 = new EventHandler();

		public void OnEvent1()
		{
			if (Event1 != null)
			{
				Event1.Invoke(this);
			}
		}
	}
}
