/*
 * A panel whose go button closes the login notification and then opens the store with a request
 * for the starter pack display name.
 */
namespace BrisaTec.Ccg
{
	using BrisaTec.Util;

	public class StarterPackNotificationPanel : XPanel
	{
		public const string StarterPackDisplayName = "StarterPack";

		public ProxyButton GoButton;

		protected override void Start()
		{
			base.Start();
			ProxyButton.VerifySetButtonClickHandler(this.GoButton, this.OnGoButtonClicked);
		}

		private void OnGoButtonClicked()
		{
			MainMenu2.Instance.PopPanel(EPanel.LoginNotification, true);
			MainMenu2.Instance.ShowPanel(EPanel.Store, false, new ShowStoreRequest(StarterPackDisplayName));
		}
	}
}
