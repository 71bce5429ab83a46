/*
 * Configures a spawned TutorialInfoBox from serialized settings: after the base proxy initialises
 * the instance, the alignment, the localized string for TextKey and the arrow direction are copied
 * onto it.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TutorialInfoBoxProxy : ProxyPrefabBase<TutorialInfoBox>
	{
		public TextAlignment		Alignment = TextAlignment.Center;
		public string				TextKey;
		public TutorialHintInfoArrow
									ArrowDir;

		protected override void InitializeInstance(GameObject proxyInstance)
		{
			base.InitializeInstance(proxyInstance);
			updateInstanceProps();
		}

		private void updateInstanceProps()
		{
			// Does nothing until an instance exists.
			if (IsInstantiated) {
				Instance.Alignment = Alignment;
				Instance.Text = Localization.Get(TextKey);
				Instance.SetActiveArrows(ArrowDir);
			}
		}
	}
}
