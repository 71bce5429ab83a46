/*
 * A panel for linking the current session to an account by email and password. InstantiateAndShow
 * creates the single instance once, from a prefab or as a bare object, wires its buttons and shows
 * it with modal state. Submit checks the fields and registers a response handler whose token goes
 * out with the request. The handler then clears the pending flag, and on success it closes the
 * panel. Closing pops the main menu panel and hides the panel, and the shown flag keeps that hide
 * to once.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class LinkRegisterRhinoAccount : XPanel
    {
        /// <summary>
        /// The one live panel: set by the first Awake or creation, and cleared only when that same
        /// object is destroyed.
        /// </summary>
        private static LinkRegisterRhinoAccount instance;
        public static LinkRegisterRhinoAccount Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        public ProxyInputField EmailInputField;
        public ProxyInputField PasswordInputField;
        public ProxyInputField PasswordConfirmInputField;
        public ProxyButton LinkButton;
        public ProxyButton BackButton;
        public Text ErrorText;

        private bool shown;
        private bool requestPending;

        public static void InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            // Only the first call creates and wires the panel; later calls just show the existing
            // one again.
            if (instance == null)
            {
                LinkRegisterRhinoAccount prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.LinkRegisterRhinoAccount;
                if (prefab != null)
                {
                    instance = Instantiate(prefab, parent, false);
                }
                else
                {
                    // A bare panel has no fields assigned, so initialize wires nothing and errors
                    // surface as dialogs.
                    GameObject go = new GameObject("LinkRegisterRhinoAccount", typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    instance = go.AddComponent<LinkRegisterRhinoAccount>();
                }
                instance.initialize();
            }
            instance.show(pushed, immediate);
        }

        protected override void Awake()
        {
            base.Awake();
            // A second panel does not replace the registered one.
            if (instance == null)
            {
                instance = this;
            }
        }

        protected override void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// The handlers are attached once, on creation, so repeated shows do not stack them.
        /// </summary>
        private void initialize()
        {
            if (LinkButton != null)
            {
                LinkButton.SetButtonClickHandler(() => Submit());
            }
            if (BackButton != null)
            {
                BackButton.SetButtonClickHandler(close);
            }
        }

        private void show(bool pushed, bool immediate)
        {
            // Marks the panel shown, so HideIfVisible runs its cleanup once per show.
            shown = true;
            setError(null);
            base.Show(immediate);
            // Registers the modal state with close as the callback, so leaving the modal state
            // goes through the same path as the Back button.
            ClientController.SetModalStateForPanel(EPanel.LinkRegisterRhinoAccountPanel, ModalState.LinkRegisterRhinoAccountPanel, this, pushed, close);
        }

        /// <summary>
        /// Checks the fields and sends the link request; the answer closes the panel (success) or
        /// shows its error. Returns false when nothing was sent.
        /// </summary>
        public bool Submit()
        {
            // Only one request may be in flight; a new submit waits for the answer.
            if (requestPending)
            {
                return false;
            }
            // The email is trimmed, but the passwords are compared exactly as typed.
            string email = EmailInputField != null ? (EmailInputField.Text ?? string.Empty).Trim() : string.Empty;
            string password = PasswordInputField != null ? PasswordInputField.Text : string.Empty;
            // Without a confirm field, the confirmation equals the password, so the match check
            // passes.
            string confirm = PasswordConfirmInputField != null ? PasswordConfirmInputField.Text : password;
            // Only a non-empty string containing '@' passes; for example, "a@b" passes and "ab"
            // fails.
            if (email.Length == 0 || !email.Contains("@"))
            {
                setError(Localization.Get("InvalidEmail"));
                return false;
            }
            if (string.IsNullOrEmpty(password))
            {
                setError(Localization.Get("InvalidPassword"));
                return false;
            }
            if (password != confirm)
            {
                setError(Localization.Get("PasswordsDoNotMatch"));
                return false;
            }
            ClientController client = GlobalSingleton<ClientController>.Instance;
            // A standalone or logged-out client cannot send, so the failure is shown as a dialog
            // instead of the field error.
            if (client == null || client.IsStandAlone || !client.IsLoggedIn)
            {
                GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                return false;
            }
            setError(null);
            // The flag is set before registering and sending, so a second click during the round
            // trip is refused.
            requestPending = true;
            ulong token = client.RegisterMessageHandler(this, (response, context) =>
            {
                requestPending = false;
                // An ErrorMessage shows its localized text; any other reply that is not a
                // SuccessMessage shows a generic error.
                if (response is ErrorMessage error)
                {
                    setError(Localization.TryLocalize(error.Error));
                }
                else if (response is SuccessMessage)
                {
                    close();
                }
                else
                {
                    setError(Localization.Get("InternalError"));
                }
            });
            // The token from RegisterMessageHandler ties the reply to the handler above.
            client.Send(new LinkRegisterRhinoAccount_ClFe(token, email, password));
            return true;
        }

        /// <summary>
        /// Null clears the error text. Without a text field, only non-empty errors are shown, and
        /// they appear as dialogs.
        /// </summary>
        private void setError(string error)
        {
            if (ErrorText != null)
            {
                ErrorText.text = error ?? string.Empty;
            }
            else if (!string.IsNullOrEmpty(error))
            {
                GameDialog.ShowOk(error);
            }
        }

        private void close()
        {
            // The main menu is only asked to pop the panel when it exists; the panel is hidden in
            // either case.
            if (SceneSingleton<MainMenu2>.IsInstantiated)
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LinkRegisterRhinoAccountPanel);
            }
            HideIfVisible(true, false);
        }

        /// <summary>
        /// Does nothing unless the panel is shown. Otherwise it clears or suppresses the modal
        /// state, passing popped through, and then hides.
        /// </summary>
        public void HideIfVisible(bool popped, bool immediate)
        {
            if (!shown)
            {
                return;
            }
            shown = false;
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.LinkRegisterRhinoAccountPanel, this, popped);
            base.Hide(immediate);
        }
    }
}
