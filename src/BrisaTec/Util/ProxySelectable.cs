using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public static class ProxySelectable
	{
		/// <summary>
		/// Gives the proxy's instance explicit navigation: down/right go to next, up/left to previous.
		/// A neighbour that is a proxy selectable stands for its proxy's instance. Does nothing
		/// before the instance exists.
		/// </summary>
		public static void UpdateNavigation<T>(ProxyPrefabBase<T> proxy, Selectable next, Selectable previous) where T : Selectable
		{
			if (proxy == null || !proxy.IsInstantiated)
				return;

			Selectable nextTarget = Resolve(next);
			Selectable previousTarget = Resolve(previous);
			if (nextTarget == null && previousTarget == null)
				return;

			Navigation navigation = proxy.Instance.navigation;
			navigation.mode = Navigation.Mode.Explicit;
			navigation.selectOnDown = nextTarget;
			navigation.selectOnRight = nextTarget;
			navigation.selectOnUp = previousTarget;
			navigation.selectOnLeft = previousTarget;
			proxy.Instance.navigation = navigation;
		}

		/// <summary>
		/// The selectable navigation should reach for s: the instance behind a proxy selectable, else s.
		/// </summary>
		public static Selectable Resolve(Selectable s)
		{
			if (s == null)
				return null;
			IProxyPrefab proxy = s.GetComponent<IProxyPrefab>();
			if (proxy != null)
			{
				Selectable target = proxy.ProxyInstance as Selectable;
				if (target != null)
					return target;
			}
			return s;
		}
	}
}
