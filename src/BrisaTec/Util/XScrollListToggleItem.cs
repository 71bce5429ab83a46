using UnityEngine;

namespace BrisaTec.Util
{
	public class XScrollListToggleItem : XScrollListItem
	{
		/// <summary>
		/// Shown while the item is on.
		/// </summary>
		public GameObject CheckMark;

		private bool toggled;

		public bool Toggled
		{
			get { return toggled; }
			set
			{
				toggled = value;
				if (CheckMark != null)
					CheckMark.SetActive(value);
			}
		}

		/// <summary>
		/// Flips the state and returns the new one.
		/// </summary>
		public bool Toggle()
		{
			Toggled = !Toggled;
			return Toggled;
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			if (CheckMark != null)
				CheckMark.SetActive(toggled);
		}
	}
}
