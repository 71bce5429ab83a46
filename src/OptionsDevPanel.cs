/*
 * A developer options panel that, each time it is shown, loads the login-on-disk toggle from
 * ClientController and attaches a listener that writes toggle changes back through SetLoginOnDisk.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class OptionsDevPanel : XPanel
	{
		public InputField AddGoldField = null;
		public Button AddGoldButton = null;
		public InputField AddEssenceField = null;
		public Button AddEssenceButton = null;
		public InputField AddExpField = null;
		public Button AddExpButton = null;
		public Button GrantAllCardsButton = null;
		public Button ClearPlayerDataButton = null;
		public InputField DailyMissionSetName = null;
		public InputField DailyMissionSetIndex = null;
		public Button DailyMissionSetButton = null;
		public InputField DailyMissionSetProgressName = null;
		public InputField DailyMissionSetProgressValue = null;
		public Button DailyMissionSetProgressButton = null;
		public InputField DailyMissionTimerDelta = null;
		public Button DailyMissionTimerButton = null;
		public InputField EmblemSetInputField = null;
		public Button EmblemSetButton = null;
		public Button WeeklyChestCooldownResetButton = null;
		public Toggle LoginOnDiskToggle = null;
		public Button DevMenuButton = null;
		public ProxyInputField GrantPurchaseOptionInputField = null;
		public ProxyButton GrantPurchaseOptionButton = null;

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);

			// The toggle is synced only when it is assigned; otherwise Verify reports it and the
			// step is skipped.
			if (XDebug.Verify(null != LoginOnDiskToggle))
			{
				// The current value is assigned before this call adds its listener, so the
				// assignment does not invoke that new listener.
				LoginOnDiskToggle.isOn = ClientController.Instance.LoginOnDisk;
				LoginOnDiskToggle.onValueChanged.AddListener((value) => ClientController.Instance.SetLoginOnDisk(value));
			}
		}

		/// <summary>
		/// Only forwards to the base panel; the toggle listener is left attached.
		/// </summary>
		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}
	}
}
