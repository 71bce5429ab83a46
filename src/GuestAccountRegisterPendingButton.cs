/*
 * Shows a notice naming the guest player's registered email, with a button that resends the
 * verification email. The object hides itself whenever there is no guest email, and OnEnable
 * refreshes that state each time it is shown. A click sets the sending flag and disables the
 * button until the client controller reports back. The reply then opens a dialog and refreshes the
 * notice.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class GuestAccountRegisterPendingButton : MonoBehaviour
    {
        public Text Label;
        public ProxyButton ResendButton;

        /// <summary>
        /// True while a resend request is outstanding; it keeps the button disabled and blocks a
        /// second request.
        /// </summary>
        private bool sending;

        private void Awake()
        {
            ProxyButton.VerifySetButtonClickHandler(ResendButton, onResendClicked);
        }

        private void OnEnable()
        {
            OnEmailUpdated();
        }

        /// <summary>Shows the notice while the player is a guest with a registered email, else hides it.</summary>
        public void OnEmailUpdated()
        {
            string email = pendingEmail();
            bool show = !string.IsNullOrEmpty(email);
            // SetActive is only called on a change. Hiding here also stops this object from
            // running further OnEnable refreshes until something activates it again.
            if (gameObject.activeSelf != show)
            {
                gameObject.SetActive(show);
            }
            if (show && Label != null)
            {
                Label.text = Localization.GetFormatted("MainMenu_GuestRegisterPending", email);
            }
            // The button is interactable only while the notice shows and no resend is in flight.
            if (ResendButton != null)
            {
                ProxyButton.VerifySetButtonInteractable(ResendButton, show && !sending);
            }
        }

        /// <summary>
        /// Returns null when there is no controller, no player data or no guest account. This makes
        /// an empty result the single test for hiding the notice.
        /// </summary>
        private static string pendingEmail()
        {
            if (!GlobalSingleton<ClientController>.IsInstantiated)
            {
                return null;
            }
            ClientController cc = GlobalSingleton<ClientController>.Instance;
            if (cc.PlayerData == null || !cc.HasPlayerData || !cc.PlayerData.IsGuestAccount)
            {
                return null;
            }
            return cc.PlayerData.Email;
        }

        private void onResendClicked()
        {
            // A repeated click while sending, or one made after the player stopped being a guest,
            // does nothing.
            if (sending || string.IsNullOrEmpty(pendingEmail()))
            {
                return;
            }
            sending = true;
            // The refresh runs after the flag is set, so the button is already disabled when the
            // request goes out.
            OnEmailUpdated();
            GlobalSingleton<ClientController>.Instance.ResendAccountVerificationEmail(error =>
            {
                // The flag is cleared before the dialog opens, so the refresh below re-enables the
                // button.
                sending = false;
                GameDialog.ShowOk(error == null
                    ? Localization.GetFormatted("MainMenu_UnverifiedDesc", pendingEmail())
                    : Localization.Get(error));
                // This uses Unity's destroyed-object check. The reply can arrive after the notice
                // has been destroyed, and then only the dialog is shown.
                if (this != null)
                {
                    OnEmailUpdated();
                }
            });
        }
    }
}
