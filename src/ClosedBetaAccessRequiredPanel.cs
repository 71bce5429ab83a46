/*
 * Panel telling the player that closed beta access is needed, driven by the main menu's panel
 * stack through the static show and hide entries. The first show creates a single shared instance
 * from the prefab under the menu's load-in parent. Showing sets the game dialog modal state for
 * it, and hiding clears or suppresses that state. Both buttons pop the panel from the stack, and
 * the access button also opens the website's closed beta page.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ClosedBetaAccessRequiredPanel : XPanel
    {
        /// <summary>
        /// Shared across calls and created on the first PanelStackShow.
        /// </summary>
        private static XPanel instance;

        public ProxyButton GetAccessButton;
        public ProxyButton BackButton;

        protected override void Start()
        {
            base.Start();

            // The delegate pops the panel, then returns the URL to open.
            ProxyButton.VerifySetOpenUrl(GetAccessButton, () =>
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ClosedBetaAccessRequiredPanel, true, false);
                return SiteConfig.Instance.GetWebsiteUrl("/ClosedBeta");
            });

            ProxyButton.VerifySetButtonClickHandler(BackButton, () =>
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ClosedBetaAccessRequiredPanel, true, false);
            });
        }

        public static void PanelStackShow(bool pushed, bool immediate, object unusedParam)
        {
            if (instance == null)
            {
                instance = Instantiate<ClosedBetaAccessRequiredPanel>(GlobalSingleton<GameDatabase>.Instance.prefabs.ClosedBetaAccessRequiredPanel, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent);
            }
            if (XDebug.Verify(instance != null))
            {
                ClientController.SetModalStateForPanel(EPanel.ClosedBetaAccessRequiredPanel, ModalState.GameDialog, instance, pushed, null);
                instance.Show(immediate);
            }
        }

        public static void PanelStackHide(bool popped, bool immediate)
        {
            if (instance != null)
            {
                // popped decides between clearing and suppressing the modal state.
                ClientController.ClearOrSuppressModalStateForPanel(ModalState.GameDialog, instance, popped);

                // Only an active panel is hidden, and the transition sound plays only when the
                // panel was popped.
                if (instance.IsActive())
                {
                    if (popped)
                    {
                        GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D();
                    }
                    instance.Hide(immediate);
                }
            }
        }
    }
}
