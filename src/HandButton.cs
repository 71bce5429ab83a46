/*
 * Wraps the Button on the same object. SetClickAction replaces its listeners with the given
 * action, and UpdateCount shows a number in the Count label.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class HandButton : MonoBehaviour
	{
		public Text Count;

		private Button button;

		public void SetClickAction(UnityEngine.Events.UnityAction action)
		{
			if (XDebug.Verify((button = GetComponent<Button>()) != null))
			{
				button.onClick.RemoveAllListeners();
				button.onClick.AddListener(action);
			}
		}

		public void UpdateCount(int count)
		{
			if (XDebug.Verify(Count != null))
			{
				Count.text = count.ToString();
			}
		}
	}
}
