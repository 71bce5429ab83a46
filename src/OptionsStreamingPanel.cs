/*
 * Drives a settings panel where a logged-in player links a Twitch account through a browser and
 * switches streaming on or off. Show requests a link code if none is held or the held one is 30
 * minutes old. It then refreshes the link button, the two canvas groups and the toggle, and
 * registers for the message sent when the browser link completes. The code callback stores the
 * link code and its fetch time, and the URL builder reads that code.
 */
using BrisaTec.Util;
using System;
using System.Text;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Streaming options
    /// </summary>
    public class OptionsStreamingPanel : XPanel
    {
        public ProxyToggle EnableStreaming;
        public ProxyButton LinkAccountButton;
        
        public UnityEngine.CanvasGroup EnableStreamingCanvasGroup;
        public UnityEngine.CanvasGroup StreamDetailsCanvasGroup;

        /// <summary>
        /// Kept across shows so a recent code is reused; null with MinValue means no code is held.
        /// </summary>
        private string LinkCode = null;
        private DateTime LinkCodeTime = DateTime.MinValue;

        protected override void Awake()
        {
            base.Awake();

            // The URL is passed as a delegate rather than a fixed string, and the button starts
            // disabled until a link code arrives.
            ProxyButton.VerifySetOpenUrl(LinkAccountButton, getLinkAccountUrl);
            ProxyButton.VerifySetButtonInteractable(LinkAccountButton, false);
            ProxyToggle.VerifySetValueChangedAction(EnableStreaming, onEnableStreamingValueChanged);
        }

        private bool isTwitchLinkedOAuthProvider
        {
            get
            {
                return ClientController.IsInstantiated
                    && ClientController.Instance.HasPlayerData
                    && (ClientController.Instance.PlayerData.LinkedOAuthProviders != null)
                    && ClientController.Instance.PlayerData.LinkedOAuthProviders.Contains(OAuthProvider.Twitch);
            }
        }

        private void updateEnableStreamingToggle()
        {
            if (XDebug.Verify(EnableStreaming != null))
            {
                // This checks only that the overlay controller exists and player data is loaded;
                // whether Twitch is actually linked is checked inside the value below.
                bool isTwitchLinked = (TwitchOverlayController.IsInstantiated
                    && ClientController.IsInstantiated
                    && ClientController.Instance.HasPlayerData);

                ProxyToggle.VerifySetInteractable(EnableStreaming, isTwitchLinked);

                // When the toggle is not interactable its current value is left as it was.
                if (isTwitchLinked)
                {
                    EnableStreaming.isOn = TwitchOverlayController.Instance.IsStreamingEnabled
                        && ClientController.Instance.IsLoggedIn
                        && isTwitchLinkedOAuthProvider;
                }
            }
        }

        private void updateEnableLinkButton()
        {
            // Linking is offered only while a code is held, the player is logged in with data, and
            // Twitch is not yet a linked provider.
            bool isTwitchLinked = (LinkCode != null
                && ClientController.Instance.HasPlayerData
                && ClientController.Instance.IsLoggedIn
                && !isTwitchLinkedOAuthProvider);

            ProxyButton.VerifySetButtonInteractable(LinkAccountButton, isTwitchLinked);
            // With no code held this is false even if Twitch is linked, so the enable group is
            // shown and the details group hidden.
            bool isStreamingLinked = LinkCode != null
                && ClientController.Instance.HasPlayerData
                && ClientController.Instance.IsLoggedIn
                && isTwitchLinkedOAuthProvider;
            if (XDebug.Verify(EnableStreamingCanvasGroup != null))
            {
                EnableStreamingCanvasGroup.gameObject.SetActive(!isStreamingLinked);
            }

            if (XDebug.Verify(StreamDetailsCanvasGroup != null))
            {
                StreamDetailsCanvasGroup.gameObject.SetActive(isStreamingLinked);
            }
        }

        public override void Show(bool immediate = false)
        {
            base.Show(immediate: immediate);

            tryGetLinkCode();
            updateEnableLinkButton();
            updateEnableStreamingToggle();

            ClientController.Instance.MessageHandler.Register(EMessage.LinkOAuthProviderBrowserLinked, onOAuthProviderBrowserLinked);
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate: immediate);
        }

        private void tryGetLinkCode()
        {
            // A code fetched 29 minutes ago is reused; at 30 minutes or more a new one is
            // requested.
            if ((LinkCode == null) || (DateTime.UtcNow >= (LinkCodeTime + TimeSpan.FromMinutes(30))))
            {
                ClientController.Instance.LinkOAuthBrowser(onLinkOAuthBrowserLinkCodeReceived);
            }
        }

        private void onLinkOAuthBrowserLinkCodeReceived(XResult<string> linkCode)
        {
            if (linkCode.Success)
            {
                LinkCode = linkCode.Result;
                LinkCodeTime = DateTime.UtcNow;
            }
            else
            {
                // Clearing on failure disables the link button and makes the next Show request a
                // fresh code.
                LinkCode = null;
                LinkCodeTime = DateTime.MinValue;
            }

            updateEnableLinkButton();
        }


        private string getLinkAccountUrl()
        {
            // The path already ends in "?", so the pair appended below forms the query string.
            string url = HttpUtil.PrefixWithHttpOrHttpsIfMissing(SiteConfig.Instance.GetWebsiteUrl("/Account/Twitch?"));

            StringBuilder sb = new StringBuilder();
            HttpUtil.AppendUrlKeyValue(sb, "LinkCode", LinkCode);

            return url + sb;
        }

        private void onOAuthProviderBrowserLinked(NetMessage untypedMessage)
        {
            // Other message types reaching this handler are only logged.
            if (untypedMessage is LinkOAuthProviderBrowserLinked_FeCl)
            {
                updateEnableLinkButton();
                updateEnableStreamingToggle();
            }
            else
            {
                XDebug.LogWarning<NetMessage>("Unhandled message: {0}", untypedMessage);
            }
        }

        private void onEnableStreamingValueChanged(bool isOn)
        {
            // The toggle's value is written straight to the overlay controller's streaming flag.
            TwitchOverlayController.Instance.IsStreamingEnabled = isOn;
        }
    }
}
