/*
 * A Selectable that, once it is selected, hands the event system's selection to the instance held
 * by a ProxyPrefabBase on the same object, when that proxy and its instance exist.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public class ProxySelectable<T> : Selectable where T : Selectable
	{
		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			ProxyPrefabBase<T> proxy = GetComponent<ProxyPrefabBase<T>>();
			if (proxy == null || proxy.Instance == null || EventSystem.current == null)
				return;
			EventSystem.current.SetSelectedGameObject(proxy.Instance.gameObject);
		}
	}
}
