// The start's shapes for the screens of the online economy and the login: what their prefabs hold beyond their fields.
using UnityEngine;

namespace BrisaTec.Ccg.Start
{
    public static class OnlineShapes
    {
        public static void Register()
        {
            // The rewards display's portrait animator carries the portrait it shows; the display covers the canvas it
            // opens in, taking the click that goes on across it.
            SceneKit.Shape<RewardsController>(rewards =>
            {
                if (rewards.PortraitAnimator != null && rewards.PortraitAnimator.GetComponent<RewardsControllerPortrait>() == null)
                    SceneKit.Add<RewardsControllerPortrait>(rewards.PortraitAnimator.gameObject);
                MenuShapes.FillsItsParent((RectTransform)rewards.transform);
                if (rewards.GetComponent<BrisaTec.Util.TouchableGraphic>() == null)
                    rewards.gameObject.AddComponent<BrisaTec.Util.TouchableGraphic>();
            });
            // The account panels the login opens at the screen's middle (the LoadInPanelParent) hold their parts in columns
            // around it: the reset-password panel's in one, the sign-up form's in two, the Connecting box's Cancel under its text.
            SceneKit.Shape<ResetPasswordPanel>(panel => Column(new Vector3(0f, 110f), 110f, panel.EmailInputField, panel.ResetButton, panel.BackButton));
            SceneKit.Shape<CancelModalPanel>(panel => panel.CancelButton.transform.localPosition = new Vector3(0f, -150f));
            SceneKit.Shape<TermsOfServicePrivacyPolicyDialog>(dialog =>
            {
                dialog.transform.localPosition = BoardShapes.ScreenMiddle;
                Column(new Vector3(0f, 165f), 110f, dialog.TermsOfService, dialog.PrivacyPolicy, dialog.BackButton, dialog.AgreeButton);
            });
        }

        /// <summary>
        /// The main menu's login panels, shown before the menu proper, each with its parts in columns at the screen's middle
        /// (clear of the menu's buttons at its left edge and the TopBar), apart from the panel each fades out over: the
        /// login-or-guest choice below the middle, the known user's and the two-factor panel's above it, the login panel's
        /// fields and Login left of them and its other buttons right of them; the language list at the bottom right.
        /// </summary>
        public static void Login(MainMenu2 menu)
        {
            Vector3 middle = BoardShapes.ScreenMiddle;
            Column(middle + new Vector3(0f, -240f), 110f, menu.LoginOrContinueAsGuestPanel.LoginButton, menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton);
            Column(middle + new Vector3(0f, 160f), 110f, menu.LoginKnownUser.LoginButton, menu.LoginKnownUser.SwitchUserButton);
            Column(middle + new Vector3(0f, 160f), 110f, menu.TFAPanel.PasscodeField, menu.TFAPanel.SubmitButton, menu.TFAPanel.BackButton);
            MainMenu2.CLoginPanel login = menu.LoginPanel;
            Column(middle + new Vector3(-200f, 160f), 110f, login.EmailField, login.PasswordField, login.RememberMeToggle, login.LoginButton, login.BackButton);
            Column(middle + new Vector3(200f, 160f), 110f, login.ResetPasswordButton, login.RegisterAccountButton, login.LoginWithGoogleButton, login.LoginWithFacebookButton, login.QuitButton);
            menu.LoginLocalePanel.transform.localPosition = middle + new Vector3(640f, -420f);
        }

        /// <summary>The parts one under the other, the first at top, step apart.</summary>
        public static void Column(Vector3 top, float step, params Component[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
                parts[i].transform.localPosition = top + Vector3.down * step * i;
        }
    }
}
