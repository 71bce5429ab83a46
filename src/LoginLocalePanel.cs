/*
 * Shows a locale dropdown on the login screen and refills it each time the panel is shown and
 * whenever the server's approved-locales string changes.
 */
namespace BrisaTec.Ccg
{
	using BrisaTec.Util;

	public class LoginLocalePanel : XPanel
	{
		public ProxyDropdown LocaleDropdownProxy;

		private string lastApprovedLocales;

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			this.Initialize();
		}

		private void Initialize()
		{
			// If the proxy is not yet instantiated, this retries on the next frame through the
			// main menu; without a main menu, Verify fails and no retry is scheduled.
			if (this.LocaleDropdownProxy.IsInstantiated)
			{
				OptionsGamePanel.InitializeLocaleDropdown(this.LocaleDropdownProxy);
			}
			else if (XDebug.Verify(MainMenu2.IsInstantiated))
			{
				MonoBehaviourUtil.DoNextFrame(MainMenu2.Instance, this.Initialize);
			}
		}

		private void Update()
		{
			if (SiteConfig.ServerInstance != null && this.lastApprovedLocales != SiteConfig.ServerInstance.ApprovedLocales)
			{
				this.lastApprovedLocales = SiteConfig.ServerInstance.ApprovedLocales;
				this.Initialize();
			}
		}
	}
}
