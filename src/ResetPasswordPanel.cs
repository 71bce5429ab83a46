/*
 * Lazily created singleton panel whose reset button opens the website's forgot-password page, with
 * the e-mail typed so far added to the address. InstantiateAndShow builds the panel once, from the
 * game database prefab or else a bare RectTransform object, wires its buttons in initialize, then
 * shows it and registers its modal state with ClientController. close pops the panel from the main
 * menu and hides it. The shown flag makes hiding idempotent, so the modal state is cleared or
 * suppressed only once per show.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ResetPasswordPanel : XPanel
    {
        private static ResetPasswordPanel instance;
        public static ResetPasswordPanel Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        public const string ResetPasswordPath = "/Account/ForgotPassword";

        public ProxyInputField EmailInputField;
        public ProxyButton ResetButton;
        public ProxyButton BackButton;

        private bool shown;

        public static void InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            if (instance == null)
            {
                ResetPasswordPanel prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.ResetPasswordPanel;
                if (prefab != null)
                {
                    instance = Instantiate(prefab, parent, false);
                }
                else
                {
                    // With no prefab a bare object still gives a working singleton, but its button
                    // and field references stay unassigned; BackButton and EmailInputField are
                    // null-checked for this case.
                    GameObject go = new GameObject("ResetPasswordPanel", typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    instance = go.AddComponent<ResetPasswordPanel>();
                }
                instance.initialize();
            }
            instance.show(pushed, immediate);
        }

        protected override void Awake()
        {
            base.Awake();
            // Only the first panel to wake claims the singleton; a later copy never replaces it.
            if (instance == null)
            {
                instance = this;
            }
        }

        protected override void OnDestroy()
        {
            // Clears the singleton only when this copy owns it, so destroying a stray copy cannot
            // drop the live panel.
            if (instance == this)
            {
                instance = null;
            }
            base.OnDestroy();
        }

        private void initialize()
        {
            ProxyButton.VerifySetOpenUrl(ResetButton, () => GetResetPasswordUrl());
            if (BackButton != null)
            {
                BackButton.SetButtonClickHandler(close);
            }
        }

        /// <summary>
        /// The site's reset page, with the e-mail entered so far; null (after an error dialog)
        /// when the site config has not been loaded.
        /// </summary>
        public string GetResetPasswordUrl()
        {
            if (SiteConfig.ServerInstance == null)
            {
                GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                return null;
            }
            string url = SiteConfig.Instance.GetWebsiteUrl(ResetPasswordPath);
            string email = EmailInputField != null ? EmailInputField.Text : null;
            if (!string.IsNullOrEmpty(email))
            {
                url += (url.Contains("?") ? "&" : "?") + "email=" + Uri.EscapeDataString(email.Trim());
            }
            return url;
        }

        private void show(bool pushed, bool immediate)
        {
            shown = true;
            base.Show(immediate);
            // close is handed over as the dismiss callback, so leaving the modal state pops and
            // hides the panel the same way the back button does.
            ClientController.SetModalStateForPanel(EPanel.ResetPasswordPanel, ModalState.ResetPasswordPanel, this, pushed, close);
        }

        private void close()
        {
            if (SceneSingleton<MainMenu2>.IsInstantiated)
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ResetPasswordPanel);
            }
            HideIfVisible(true);
        }

        public void HideIfVisible(bool popped)
        {
            // Protects against a second hide, e.g. close followed by another HideIfVisible,
            // clearing the modal state twice.
            if (!shown)
            {
                return;
            }
            shown = false;
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.ResetPasswordPanel, this, popped);
            base.Hide(false);
        }
    }
}
