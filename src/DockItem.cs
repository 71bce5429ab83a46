/*
 * Asks the nearest QuickDock ancestor to rearrange whenever this object is enabled or disabled, so
 * the dock's layout follows which items are shown.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	[RequireComponent(typeof(BrisaTec.Util.XPanel))]
	public class DockItem : UIBehaviour
	{
		protected override void OnEnable()
		{
			rearrangeDock();
		}

		protected override void OnDisable()
		{
			rearrangeDock();
		}

		private void rearrangeDock()
		{
			var dock = GetComponentInParent<QuickDock>();
			if (dock != null)
			{
				dock.Rearrange();
			}
		}
	}
}
