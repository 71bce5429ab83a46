/*
 * A panel whose back button pops the LoginNotification panel off the main menu's panel stack.
 */
namespace BrisaTec.Ccg
{
	using BrisaTec.Util;

	public class AccountUnverifiedWarningPanel : XPanel
	{
		public ProxyButton BackButton;

		protected override void Start()
		{
			base.Start();
			ProxyButton.VerifySetButtonClickHandler(this.BackButton, this.onBackClicked);
		}

		private void onBackClicked()
		{
			MainMenu2.Instance.PopPanel(EPanel.LoginNotification, true);
		}
	}
}
