/*
 * Lets the user read the terms of service and privacy policy through buttons that open website
 * pages. Agreeing creates and logs in a guest account, while going back returns to the
 * login-or-guest choice. Both actions remove this dialog from the main menu first.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class TermsOfServicePrivacyPolicyDialog : XPanel
    {
        public ProxyButton TermsOfService;
        public ProxyButton PrivacyPolicy;
        public ProxyButton BackButton;
        public ProxyButton AgreeButton;

        protected override void Start()
        {
            base.Start();
            
            // The page paths are resolved against the site URL from SiteConfig.
            var termsOfServiceUrl = SiteConfig.Instance.GetWebsiteUrl("/Legal/TermsOfService");
            ProxyButton.VerifySetOpenUrl(TermsOfService, termsOfServiceUrl);

            var privacyPolicyUrl = SiteConfig.Instance.GetWebsiteUrl("/Legal/PrivacyPolicy");
            ProxyButton.VerifySetOpenUrl(PrivacyPolicy, privacyPolicyUrl);

            ProxyButton.VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
            ProxyButton.VerifySetButtonClickHandler(AgreeButton, onAgreeButtonClicked);
        }

        private void onBackButtonClicked()
        {
            // The dialog is popped first, and then the previous login choice is shown again.
            MainMenu2.Instance.PopPanel(EPanel.TermsOfServicePrivacyPolicy, true, false);
            MainMenu2.Instance.ShowPanel(EPanel.LoginOrContinueAsGuest, false, null);
        }

        private void onAgreeButtonClicked()
        {
            MainMenu2.Instance.PopPanel(EPanel.TermsOfServicePrivacyPolicy, true, false);
            // Guest account creation starts only once the user agrees.
            MainMenu2.Instance.CreateAndLoginToGuestAccount();
        }
    };
}
