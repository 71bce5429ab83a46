/*
 * A warning panel, shown as a login notification, that lets a guest register either through a
 * website form or through Google or Facebook OAuth. Show requests a link code from the client
 * controller once and disables the OAuth buttons until the code arrives. The callback stores the
 * code and re-enables the buttons. Each OAuth button builds its URL on click from the player
 * profile details panel and passes in the stored code.
 */
namespace BrisaTec.Ccg
{
	using System;
	using System.Text;
	using BrisaTec.Util;

	using Object = UnityEngine.Object;

	public class RegisterWarningPanel : XPanel
	{
		public ProxyButton BackButton;
		public ProxyButton RegisterButton;

		public ProxyButton RegisterGoogleButton;
		public ProxyButton RegisterFacebookButton;

		private string linkCode;

		private static readonly GUID NotificationGuid = new GUID(1087711092680551396ul);

		public static void ShowPanel()
		{
			// Goes through LoginNotificationPanel so this panel is loaded and stacked like any
			// other login notification; the result of TryShow is ignored.
			LoginNotificationPanel.TryShow(NotificationGuid);
		}

		protected override void Start()
		{
			base.Start();

			ProxyButton.VerifySetButtonClickHandler(this.BackButton, this.onBackClicked);
			ProxyButton.VerifySetButtonClickHandler(this.RegisterButton, this.onRegisterButtonClicked);
			ProxyButton.VerifySetOpenUrl(this.RegisterGoogleButton, () => this.getRegisterOAuthUrl(OAuthProvider.Google));
			ProxyButton.VerifySetOpenUrl(this.RegisterFacebookButton, () => this.getRegisterOAuthUrl(OAuthProvider.Facebook));
		}

		private void onRegisterButtonClicked()
		{
			// Opens the registration page first, then pops this panel.
			this.onRegisterButtonPointerClick();
			MainMenu2.Instance.PopPanel(EPanel.LoginNotification, true);
		}

		private string getRegisterOAuthUrl(OAuthProvider oauthProvider)
		{
			// Creates the profile details panel and fills it with the current profile data before
			// asking it for the OAuth link URL.
			PlayerProfileDetailsPanel.Instantiate(
				MainMenu2.Instance.PlayerProfileDetailsPanelPrefab,
				MainMenu2.Instance.LoadInPanelParent,
				EPanel.PlayerProfileDetails,
				ModalState.MainMenuLoadInPanel);

			var playerProfileData = GlobalSingleton<ClientController>.Instance.GetPlayerProfileData();
			PlayerProfileDetailsPanel.Instance.UpdateProfileData(playerProfileData, "CollectionPanel");
			return PlayerProfileDetailsPanel.Instance.GetOAuthLinkUrl(oauthProvider, this.linkCode);
		}

		private void OnLinkOAuthBrowserLinkCodeReceived(XResult<string> linkResult)
		{
			if (linkResult.IsFaulted)
			{
				// On failure the code stays null and the OAuth buttons stay disabled until a later
				// Show requests the code again.
				return;
			}

			this.linkCode = linkResult.Result;
			ProxyButton.VerifySetButtonInteractable(this.RegisterGoogleButton, true);
			ProxyButton.VerifySetButtonInteractable(this.RegisterFacebookButton, true);
		}

		private void onBackClicked()
		{
			MainMenu2.Instance.PopPanel(EPanel.LoginNotification, true);
		}

		public override void Show(bool immediate)
		{
			// Once a code is held, later shows reuse it and leave the buttons as they are.
			if (this.linkCode == null)
			{
				GlobalSingleton<ClientController>.Instance.LinkOAuthBrowser(this.OnLinkOAuthBrowserLinkCodeReceived);

				ProxyButton.VerifySetButtonInteractable(this.RegisterGoogleButton, false);
				ProxyButton.VerifySetButtonInteractable(this.RegisterFacebookButton, false);
			}

			base.Show(immediate);
		}

		private void onRegisterButtonPointerClick()
		{
			PlayerData playerData = GlobalSingleton<ClientController>.Instance.PlayerData;

			StringBuilder urlBuilder = new StringBuilder();
			// The account id and the guest register token are appended as URL key-value pairs
			// after the '?' of the RegisterGuest path.
			HttpUtil.AppendUrlKeyValue(urlBuilder, "accountId", playerData.AccountId.value.ToString());
			HttpUtil.AppendUrlKeyValue(urlBuilder, "guestRegisterToken", playerData.GuestRegisterToken);

			string url = SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterGuest?") + urlBuilder;
			GlobalSingleton<ClientController>.Instance.OpenUrl(url);
		}
	}
}
