/*
 * Drives the game's account flows end to end against an in-process GameServer. Each test starts
 * the program up to its login screen, works the menu's panels as a user would (typing into fields,
 * clicking buttons, dismissing dialogs), then checks both the client's state and what the server
 * recorded. Replies and UI changes arrive only as frames run, through EngineLoop.RunFrame or
 * through Engine.RunUntil with a frame budget. The server object outlives a Restart, so its
 * received-message log covers both starts of a test, and several asserts count on that. The tests
 * share the engine's static state, which is why they sit in one xUnit collection and do not run in
 * parallel.
 */
using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The account jobs from the login screen against the in-process GameServer: the start runs
    /// as the program does with ClientSettings' URLs pointed at the server, then the login
    /// screen's panels are used as a user uses them.
    /// </summary>
    [Collection("Engine")]
    public class AccountJobTests : OnlineClient
    {
        /// <summary>
        /// Frame budget for each start: at the engine's 1/60 s per frame, 3600 frames give
        /// Program.Run 60 seconds of game time to reach the login screen.
        /// </summary>
        private const int Frames = 3600;

        /// <summary>
        /// Looked up on every use rather than cached, so after Restart, whose EngineLoop.Reset
        /// destroys every object, these follow whatever instance the new start made.
        /// </summary>
        private static MainMenu2 Menu { get { return MainMenu2.Instance; } }
        private static ClientController Client { get { return ClientController.Instance; } }

        /// <summary>The start up to MainMenu2's login screen.</summary>
        private void StartToLoginScreen(bool freshEngine = true)
        {
            // Only Restart passes false, and it has already reset the engine itself before calling
            // this.
            NewProcess(freshEngine);
            // A start counts as reached only when Program.Run returns 0; any other result fails
            // the test here, before any panel is used.
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
        }

        /// <summary>As a user on the login panel: e-mail, password, remember me, Login.</summary>
        private static void TypeAndClickLogin(string email, string password, bool rememberMe = false)
        {
            // The first screen may be the login-or-guest choice. Its Login button leads to the
            // login panel, and the wait below covers both routes.
            if (Menu.LoginOrContinueAsGuestPanel.IsActive)
                StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.LoginButton.Instance);
            Assert.True(Engine.RunUntil(() => Menu.LoginPanel.IsActive), "no login panel");
            Menu.LoginPanel.EmailField.Instance.text = email;
            Menu.LoginPanel.PasswordField.Instance.text = password;
            // A click flips the toggle, so it is clicked only when its state differs from the
            // wanted one.
            if (Menu.LoginPanel.RememberMeToggle.isOn != rememberMe)
                StandAloneClient.Click(Menu.LoginPanel.RememberMeToggle.Instance);
            // One frame runs between filling the fields and clicking, so the panel's Update and
            // LateUpdate see the new values before Login is pressed.
            EngineLoop.RunFrame();
            StandAloneClient.Click(Menu.LoginPanel.LoginButton.Instance);
        }

        /// <summary>Lets the replies to the menu's login requests (player data, inventory) arrive, as a user waits for them.</summary>
        private static void Settle()
        {
            // The condition is never true, so the wait cannot end early on it, and its result is
            // ignored.
            Engine.RunUntil(() => false, 1);
        }

        private static bool MainMenuShowsTheAccount()
        {
            // The three are tracked separately, so a login can hold before the player data or the
            // Main panel has followed; all three must hold.
            return Client.IsLoggedIn && Client.HasPlayerData && Client.CurrentPanel == EPanel.Main;
        }

        /// <summary>
        /// A rejected password brings up the InvalidLogin dialog. Dismissing it returns to the
        /// login panel with the e-mail kept and the password emptied, and the right password then
        /// logs in from that same panel.
        /// </summary>
        [Fact]
        public void AWrongPasswordShowsTheErrorAndTheLoginPanelAgain()
        {
            StartToLoginScreen();
            TypeAndClickLogin(GameServer.Email, "wrong password");
            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText != null, 20), "no error dialog");
            Assert.Equal(Localization.Get("InvalidLogin"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));

            // The failure message names the panel the client ended on, so a wrong destination
            // shows in the output.
            Assert.True(Engine.RunUntil(() => Menu.LoginPanel.IsActive, 5), "not back on the login panel, but on " + Client.CurrentPanel);
            Assert.Equal(EPanel.Login, Client.CurrentPanel);
            Assert.Equal(GameServer.Email, Menu.LoginPanel.EmailField.Text);
            Assert.Equal("", Menu.LoginPanel.PasswordField.Text);
            Assert.False(Client.IsLoggedIn);

            // There is no restart between the attempts: this call starts on the login panel
            // itself, so its first branch is skipped.
            TypeAndClickLogin(GameServer.Email, GameServer.Password);
            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu after the right password");
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>A later start of the program on the same machine: the engine anew, PlayerPrefs kept.</summary>
        private void Restart()
        {
            EngineLoop.Reset();
            StartToLoginScreen(freshEngine: false);
        }

        /// <summary>
        /// Blocking fetch that checks an opened URL is served by the in-process server.
        /// GetStringAsync fails on a non-success status, and .Result surfaces that as an
        /// AggregateException, which fails the test.
        /// </summary>
        private static string Fetch(string url)
        {
            using (var http = new System.Net.Http.HttpClient())
                return http.GetStringAsync(url).Result;
        }

        /// <summary>
        /// Play as guest opens the terms dialog, its Terms of Service link opens the server's legal
        /// page, and Agree creates the guest, logs it in and saves its id and password in
        /// PlayerPrefs. After a Restart, the button offers to continue as that guest and logs in
        /// with the saved credentials.
        /// </summary>
        [Fact]
        public void PlayAsGuestAgreesToTheTermsCreatesTheGuestAndALaterStartLogsInAsIt()
        {
            StartToLoginScreen();
            Assert.Equal("MainMenu_PlayAsGuest", Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Text);
            StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Instance);
            Assert.True(Engine.RunUntil(() => Menu.TermsOfServicePrivacyPolicyDialog.IsActive(), 20), "no terms dialog");
            // A frame passes after the dialog becomes active and before its link is clicked.
            EngineLoop.RunFrame();
            StandAloneClient.Click(Menu.TermsOfServicePrivacyPolicyDialog.TermsOfService.Instance);
            Assert.Equal(server.BaseUrl + "Legal/TermsOfService", Application.LastOpenedUrl);
            Assert.Contains("TermsOfService", Fetch(Application.LastOpenedUrl));
            StandAloneClient.Click(Menu.TermsOfServicePrivacyPolicyDialog.AgreeButton.Instance);

            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu as a guest");
            // Last() is the most recently created account, which is the new guest, since this test
            // creates no other.
            GameServer.Account guest = server.Accounts.Last();
            Assert.True(guest.Player.IsGuestAccount);
            Assert.True(Client.PlayerData.IsGuestAccount);
            Assert.Equal(guest.Id.ToString(), PlayerPrefs.GetString("GuestAccountId"));
            Assert.Equal(guest.Password, PlayerPrefs.GetString("GuestAccountPassword"));

            Restart();
            // The changed label shows that the saved guest credentials were found at this start.
            Assert.Equal("MainMenu_ContinueAsGuest", Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Text);
            StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Instance);
            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu as the saved guest");
            // The new guest logs in right after its creation, and again at the later start.
            Assert.Equal(new[] { guest.Id, guest.Id }, server.ReceivedOf<LoginAsGuestMessage_ClFe>().Select(l => l.AccountId));
            Assert.Equal(guest.Id, Client.LoginInfo.AccountId);
            // Exactly one guest creation across both starts: the later start reused the saved
            // guest instead of making another.
            Assert.Single(server.ReceivedOf<CreateGuestAccount_ClFe>());
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// Disposing the server before the start leaves nothing to answer. The guest request ends
        /// in the connect-failed dialog, and after it the user is back at the choice, with the
        /// terms dialog not left open.
        /// </summary>
        [Fact]
        public void PlayAsGuestWithNoServerSaysSoAndShowsTheChoiceAgain()
        {
            server.Dispose();
            StartToLoginScreen();
            StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Instance);
            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText != null, 30), "no dialog");
            Assert.Equal(Localization.Get("MainMenu_ConnectFailed"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            Assert.True(Engine.RunUntil(() => Menu.LoginOrContinueAsGuestPanel.IsActive, 5), "the login-or-guest choice is gone");
            Assert.False(Menu.TermsOfServicePrivacyPolicyDialog.gameObject.activeSelf);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// A code set for the default account makes the server demand it. The password login leaves
        /// the client in LoggingInTFA with the TFA panel up, and submitting the code as typed text
        /// completes the login.
        /// </summary>
        [Fact]
        public void AnAccountWithTwoFactorAsksForTheCodeInTheTfaPanel()
        {
            server.TwoFactorCodes[server.Default] = 246810;
            StartToLoginScreen();
            TypeAndClickLogin(GameServer.Email, GameServer.Password);
            Assert.True(Engine.RunUntil(() => Menu.TFAPanel.IsActive, 20), "no two-factor panel");
            Assert.Equal(ConnectionState.LoggingInTFA, Client.ConnectionState);
            EngineLoop.RunFrame();
            Menu.TFAPanel.PasscodeField.text = "246810";
            StandAloneClient.Click(Menu.TFAPanel.SubmitButton.Instance);

            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu after the code");
            // Exactly one two-factor message arrives, carrying the typed text as a number:
            // "246810" arrives as 246810.
            Assert.Equal(246810, Assert.Single(server.ReceivedOf<LoginWithTwoFactorMessage>()).Code);
            Assert.Equal(server.AccountId, Client.LoginInfo.AccountId);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// With remember me, the first start logs in with the password. After Restart, the program
        /// logs in by itself with the token the server issued.
        /// </summary>
        [Fact]
        public void RememberMeLogsInWithTheSavedTokenAtTheNextStart()
        {
            StartToLoginScreen();
            TypeAndClickLogin(GameServer.Email, GameServer.Password, rememberMe: true);
            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu");

            Restart();
            // The saved token logs in by itself; the known-user panel, which shows the saved name and portrait, is not shown meanwhile without them.
            Assert.False(Menu.LoginKnownUser.IsActive, "the known-user panel shows, named '" + Menu.LoginKnownUser.PlayerName.text + "'");
            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "the next start did not log in by itself");
            LoginWithTokenMessage login = Assert.Single(server.ReceivedOf<LoginWithTokenMessage>());
            Assert.Equal(server.AccountId, login.AccountId);
            Assert.Equal(server.LoginToken, login.LoginToken);
            // Single across both starts, since the server's log spans the Restart: only the first
            // start sent a password.
            Assert.Single(server.ReceivedOf<LoginWithPasswordMessage>());
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>As a user: the sign-up form's fields, then Register.</summary>
        private static void FillAndRegister(string email, string password, string confirm, bool agree)
        {
            // The birthday is 14 May 1990 (dropdown value 5 captions May, as the month-list test
            // shows) and is the same in every submission, so it never draws an error.
            RegisterInGamePanel form = RegisterInGamePanel.Instance;
            form.EmailInputField.Instance.text = email;
            form.PlayerNameInputField.Instance.text = "NewPlayer";
            form.PasswordInputField.Instance.text = password;
            form.PasswordConfirmInputField.Instance.text = confirm;
            form.BirthdayDayInputField.Instance.text = "14";
            form.BirthdayMonthDropdown.Value = 5;
            form.BirthdayYearInputField.Instance.text = "1990";
            if (form.TermsOfServicePrivacyPolicyToggle.isOn != agree)
                StandAloneClient.Click(form.TermsOfServicePrivacyPolicyToggle.Instance);
            EngineLoop.RunFrame();
            StandAloneClient.Click(form.RegisterButton.Instance);
        }

        /// <summary>
        /// Options after the first are compared with the twelve invariant-culture month names.
        /// .NET's MonthNames has a thirteenth, empty entry, hence Take(12). Because of the extra
        /// first option, picking index 5 lands on MonthNames[4], "May".
        /// </summary>
        [Fact]
        public void TheSignUpFormsMonthListReadsTheMonthsNames()
        {
            StartToLoginScreen();
            // Used only to reach the login panel; Register account is clicked right after the
            // Login click with empty fields.
            TypeAndClickLogin("", "");
            StandAloneClient.Click(Menu.LoginPanel.RegisterAccountButton);
            Assert.True(Engine.RunUntil(() => RegisterInGamePanel.IsInstantiated && RegisterInGamePanel.Instance.IsActive(), 5), "no sign-up form");
            UnityEngine.UI.Dropdown months = RegisterInGamePanel.Instance.BirthdayMonthDropdown.Instance;
            MenuScreenTests.Pick(months, 5);
            Assert.Equal(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12), months.options.Skip(1).Select(o => o.text));
            Assert.Equal("May", months.captionText.text);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void RegisterInGameChecksTheFormThenLogsInWithTheNewAccountsToken()
        {
            StartToLoginScreen();
            TypeAndClickLogin("", "");
            StandAloneClient.Click(Menu.LoginPanel.RegisterAccountButton);
            Assert.True(Engine.RunUntil(() => RegisterInGamePanel.IsInstantiated && RegisterInGamePanel.Instance.IsActive(), 5), "no sign-up form");
            EngineLoop.RunFrame();

            // Every checked field but the birthday is wrong here: the e-mail is the default
            // account's, "short" draws a password error, "other" does not match, and the terms are
            // not agreed.
            FillAndRegister(GameServer.Email, "short", "other", agree: false);
            RegisterInGamePanel form = RegisterInGamePanel.Instance;
            Assert.True(Engine.RunUntil(() => form.EmailErrors.text != "", 20), "no errors");
            // The error text is set before it is visible. The second wait requires both the form
            // and the e-mail error line to be on screen.
            Assert.True(Engine.RunUntil(() => form.IsActive() && form.EmailErrors.gameObject.activeInHierarchy, 5), "the form does not show its errors");
            Assert.Contains("already registered", form.EmailErrors.text);
            Assert.NotEmpty(form.PasswordErrors.text);
            Assert.NotEmpty(form.PasswordConfirmErrors.text);
            Assert.NotEmpty(form.TermsOfServicePrivacyPolicyErrors.text);
            Assert.Empty(form.BirthdayErrors.text);
            Assert.False(Client.IsLoggedIn);

            // Cancelled while the site's settings are on their way, the sign-up sends nothing.
            var stalled = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            stalled.Start();
            string siteConfigUrl = MTSingleton<ClientSettings>.Instance.SiteConfigUrl;
            MTSingleton<ClientSettings>.Instance.SiteConfigUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)stalled.LocalEndpoint).Port + "/SiteConfig";
            int accounts = server.Accounts.Count;
            FillAndRegister("new.player@example.com", "a long password", "a long password", agree: true);
            StandAloneClient.Click(CancelModalPanel.Instance.CancelButton.Instance);
            // The real URL is back in place before the next submission, so that one fetches the
            // real site config.
            MTSingleton<ClientSettings>.Instance.SiteConfigUrl = siteConfigUrl;
            stalled.Stop();
            // Two frames for anything the cancelled sign-up might still send; the server's account
            // count must stay unchanged.
            Engine.RunUntil(() => false, 2);
            Assert.Equal(accounts, server.Accounts.Count);
            Assert.False(Client.IsLoggedIn);

            FillAndRegister("new.player@example.com", "a long password", "a long password", agree: true);
            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu after signing up");
            GameServer.Account account = server.Accounts.Last();
            Assert.Equal("new.player@example.com", account.Email);
            Assert.Equal(account.Id, Client.LoginInfo.AccountId);
            // The sign-up's login used the new account's token, and it is the only token login in
            // this test.
            Assert.Equal(account.LoginToken, Assert.Single(server.ReceivedOf<LoginWithTokenMessage>()).LoginToken);
            Assert.Equal("NewPlayer", Client.PlayerData.Name);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// An unverified guest changes its e-mail from the notice. Server and client both hold the
        /// new address, the message box names it, and the profile's pending button resends to it.
        /// That gives two mails to the new address but only one EmailValidation request from the
        /// client.
        /// </summary>
        [Fact]
        public void AnUnverifiedGuestChangesItsEmailAndHasTheVerificationSentAgain()
        {
            GameServer.Account guest = UnverifiedGuestStarted();

            EmailChangedFromTheNotice();
            Assert.Equal(Localization.GetFormatted("MainMenu_UnverifiedDesc", "new@example.com"), Menu.MessageBox.Text);
            Assert.Equal("new@example.com", guest.Email);
            Assert.Equal("new@example.com", Client.PlayerData.Email);
            Menu.MessageBox.Button0.Instance.Click();

            // The profile's registration-pending notice sends the verification again.
            GuestAccountRegisterPendingButton pending = Menu.PlayerProfile.GetComponentInChildren<GuestAccountRegisterPendingButton>();
            Assert.NotNull(pending);
            Assert.Equal(Localization.GetFormatted("MainMenu_GuestRegisterPending", "new@example.com"), pending.Label.text);
            pending.ResendButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText != null, 20), "no dialog after resending");
            Assert.Equal(Localization.GetFormatted("MainMenu_UnverifiedDesc", "new@example.com"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            Assert.Equal(new[] { "new@example.com", "new@example.com" }, server.VerificationMailsSent);
            Assert.Single(server.ReceivedOf<EmailValidation_ClFe>());
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// On each pass the e-mail change is repeated; the OK label must read in the current
        /// language and must be hidden along with the box. The finally block sets English back, so
        /// later tests in the process do not start in Spanish.
        /// </summary>
        [Fact]
        public void TheMessageBoxsOkHidesWithTheBoxAndReadsTheLanguageShownIn()
        {
            UnverifiedGuestStarted();
            try
            {
                // The e-mail changed from the unverified notice, in English, in Spanish and in English again; the options' language list switches between them.
                foreach ((string language, string ok) in new[] { ((string)null, "OK"), ("Español", "ACEPTAR"), ("English", "OK") })
                {
                    // The first pass has no language and keeps the locale the start left.
                    if (language != null)
                    {
                        // The escape menu may still be open from the previous pass, so settings is
                        // clicked only when it is not.
                        if (!Menu.EscapeMenu.gameObject.activeInHierarchy)
                            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.SettingsButton));
                        EngineLoop.RunFrame();
                        Menu.EscapeMenu.Options.Instance.Click();
                        Assert.True(Engine.RunUntil(() => OptionsPanel.Instance != null && OptionsPanel.Instance.gameObject.activeInHierarchy, 5), "no options");
                        OptionsGamePanel game = OptionsPanel.Instance.GetComponentInChildren<OptionsGamePanel>(true);
                        // FindIndex gives -1 when no option has that text.
                        game.LocaleDropdown.Value = game.LocaleDropdown.Instance.options.FindIndex(o => o.text == language);
                        // Only the switch to Spanish brings up a notice here, and it must be
                        // dismissed before the options close.
                        if (language == "Español")
                        {
                            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText != null, 15), "no notice");
                            Assert.True(StandAloneClient.ClickDialog(0));
                        }
                        OptionsPanel.Instance.CloseButton.Instance.Click();
                        Settle();
                    }
                    EmailChangedFromTheNotice();
                    Assert.Equal(ok, Menu.MessageBox.Button0.Instance.GetComponentInChildren<UnityEngine.UI.Text>().text);
                    Menu.MessageBox.Button0.Instance.Click();
                    Assert.True(Engine.RunUntil(() => !Menu.MessageBox.IsActive, 5), "the message box stays");
                    Assert.False(Menu.MessageBox.Button0.gameObject.activeInHierarchy, "its OK stays on screen");
                }
            }
            finally
            {
                Localization.Instance.Locale = Localization.English;
                Localization.Instance.LoadStringTable(null, null, Localization.English, false, null, true, false, null);
            }
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ResetPasswordOpensTheWebsitesForgotPasswordPage()
        {
            StartToLoginScreen();
            TypeAndClickLogin(GameServer.Email, "");
            StandAloneClient.Click(Menu.LoginPanel.ResetPasswordButton);
            Assert.True(Engine.RunUntil(() => ResetPasswordPanel.IsInstantiated && ResetPasswordPanel.Instance.IsActive(), 5), "no reset password panel");
            ResetPasswordPanel.Instance.EmailInputField.Instance.text = GameServer.Email;
            // The login screen fetched the site config meanwhile.
            Assert.True(Engine.RunUntil(() => SiteConfig.ServerInstance != null, 5));
            StandAloneClient.Click(ResetPasswordPanel.Instance.ResetButton.Instance);

            Assert.Equal(server.BaseUrl + "Account/ForgotPassword?email=" + Uri.EscapeDataString(GameServer.Email), Application.LastOpenedUrl);
            Assert.Contains("ForgotPassword", Fetch(Application.LastOpenedUrl));
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// A guest that signed up on the website and has not verified its address yet, played from the
        /// start with the credentials an earlier start saved: the main menu with its unverified notice.
        /// </summary>
        private GameServer.Account UnverifiedGuestStarted()
        {
            // The account gets the guest and pending-verification flags, and its player record
            // carries the same e-mail as the account.
            GameServer.Account guest = server.CreateAccount("old@example.com", "guest password", "Guest1");
            guest.Player.SetFlag(PlayerDataStatusFlags.IsGuestAccount, true);
            guest.Player.SetFlag(PlayerDataStatusFlags.IsAccountPendingVerification, true);
            guest.Player.Email = guest.Email;
            // PlayerPrefs are written after NewProcess and before Program.Run, so the start finds
            // them as if an earlier start had saved them.
            NewProcess();
            PlayerPrefs.SetString("GuestAccountId", guest.Id.ToString());
            PlayerPrefs.SetString("GuestAccountPassword", guest.Password);
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Instance);
            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu as the guest");
            Assert.True(Engine.RunUntil(() => Menu.AccountUnverifiedPanel.IsActive, 5), "no unverified notice");
            // Lets the remaining login replies arrive before callers act on the menu.
            Settle();
            return guest;
        }

        /// <summary>The unverified notice's Resend, then new@example.com submitted on the change e-mail panel: the message box shows.</summary>
        private void EmailChangedFromTheNotice()
        {
            // Whatever its name says, this button is expected to open the change e-mail panel,
            // where the new address is then submitted.
            Menu.AccountUnverifiedPanel.ResendEmailButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => Menu.ChangeEmailPanel.IsActive, 5), "no change e-mail panel");
            Menu.ChangeEmailPanel.EmailField.Instance.text = "new@example.com";
            Menu.ChangeEmailPanel.SubmitButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => Menu.MessageBox.IsActive, 20), "no message box");
        }

        /// <summary>From the login screen to the main menu with the default account, the replies settled.</summary>
        private void LogInFromTheLoginScreen()
        {
            StartToLoginScreen();
            TypeAndClickLogin(GameServer.Email, GameServer.Password);
            Assert.True(Engine.RunUntil(MainMenuShowsTheAccount, 20), "no main menu");
            Settle();
        }

        /// <summary>
        /// In the main menu, the escape menu's Concede button logs out after a confirmation. The
        /// server drops the session, the client forgets its token, and the login panel keeps the
        /// e-mail.
        /// </summary>
        [Fact]
        public void LogOutFromTheEscapeMenuEndsTheSessionAndShowsTheLoginPanel()
        {
            LogInFromTheLoginScreen();
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.SettingsButton));
            // Waits until Concede can be clicked, not merely until it exists.
            Assert.True(Engine.RunUntil(() => Menu.EscapeMenu.Concede.Instance.IsInteractable(), 5), "no escape menu");
            Menu.EscapeMenu.Concede.Instance.Click();
            Assert.Equal(Localization.Get("MainMenu_LogoutConfirmation"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));

            // The null check keeps the wait from throwing while no menu instance exists.
            Assert.True(Engine.RunUntil(() => MainMenu2.Instance != null && MainMenu2.Instance.LoginPanel.IsActive, 20), "no login panel after logging out");
            Assert.False(Client.IsLoggedIn);
            // The logout can reach the server after the panel has changed, hence its own wait.
            Assert.True(Engine.RunUntil(() => server.HasReceived(EMessage.Logout), 5), "no logout sent");
            Assert.Null(server.Default.Session);
            Assert.Null(Client.LoginInfo.Token);
            Assert.Equal(GameServer.Email, Menu.LoginPanel.EmailField.Text);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// Closing the server's connections puts the client into reconnecting. Data pushed
        /// meanwhile (40 more gold) must reach it after it logs back in with its reconnect token,
        /// with no message box shown and the Main panel kept.
        /// </summary>
        [Fact]
        public void ADroppedConnectionReconnectsAndWhatTheServerSentMeanwhileArrives()
        {
            LogInFromTheLoginScreen();
            server.CloseConnections();
            Assert.True(Engine.RunUntil(() => Client.IsReconnecting, 10), "the drop went unnoticed");
            // Sent while the client is away: kept by the server until the reconnect acknowledges it.
            server.Player.Gold += 40;
            // Wait blocks until the push task completes, so the message is held by the server
            // before any further frame runs.
            server.Push(server.Default, new PlayerDataMessage(0, server.Player)).Wait();

            Assert.True(Engine.RunUntil(() => Client.ConnectionState == ConnectionState.LoggedIn && TopBar.Instance.GoldCounter.TargetValue == server.Player.Gold, 20), "no reconnect or no resent data");
            Assert.Equal(server.AccountId, Assert.Single(server.ReceivedOf<LoginWithReconnectTokenMessage>()).AccountId);
            Assert.Equal(EPanel.Main, Client.CurrentPanel);
            Assert.False(Menu.MessageBox.IsActive);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// After login, exactly one ping has arrived with a positive time, and no warning
        /// mentioning "ping" was logged on any thread.
        /// </summary>
        [Fact]
        public void PingsAreAnsweredInOrder()
        {
            var warnings = new List<string>();
            // The threaded callback can fire on any thread, so the list is locked on each add and
            // on the final read.
            Application.LogCallback listen = (message, stack, type) => { if (type == LogType.Warning) lock (warnings) warnings.Add(message); };
            Application.logMessageReceivedThreaded += listen;
            try
            {
                LogInFromTheLoginScreen();
                PingMessage_ClFe ping = Assert.Single(server.ReceivedOf<PingMessage_ClFe>());
                Assert.True(ping.Time > 0);
            }
            finally
            {
                // Removed in finally, so the handler does not outlive this test even when an
                // assert fails.
                Application.logMessageReceivedThreaded -= listen;
            }
            lock (warnings)
                Assert.DoesNotContain(warnings, w => w.Contains("ping"));
            Assert.Equal(ConnectionState.LoggedIn, Client.ConnectionState);
        }

        /// <summary>
        /// With the game unavailable, the login shows the server's status text as it is, returns to
        /// the login-or-guest choice and leaves no session on the server.
        /// </summary>
        [Fact]
        public void DuringMaintenanceTheLoginShowsTheMaintenanceMessage()
        {
            server.IsGameAvailable = false;
            server.MaintenanceStatus = "Back in an hour.";
            StartToLoginScreen();
            TypeAndClickLogin(GameServer.Email, GameServer.Password);
            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText != null, 20), "no dialog");
            Assert.Equal("Back in an hour.", GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            Assert.True(Engine.RunUntil(() => Menu.LoginOrContinueAsGuestPanel.IsActive, 5), "not back on the login screen");
            Assert.False(Client.IsLoggedIn);
            Assert.Null(server.Default.Session);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// A deck name changed on the server before the deck menu opens must show in the list,
        /// which shows the list came from a GetDeckList request. RetrieveDeck and RetrieveAllDecks
        /// are then called directly, as the editor and the crafting panel call them.
        /// </summary>
        [Fact]
        public void TheDeckMenuFetchesTheAccountsDecksOnline()
        {
            LogInFromTheLoginScreen();
            // Another device renamed a deck meanwhile.
            Deck deck = server.Player.DeckList.Decks[0];
            deck.Name = "Renamed Elsewhere";
            PlayMenuTests.ClickWhereItLies(Menu.PlayerProfile.DeckButton);
            Assert.True(Engine.RunUntil(() => DeckManager.IsInstantiated && DeckManager.Instance.GetComponentsInChildren<DeckSlug>().Any(d => d.Name.text == deck.Name), 10),
                "the deck list does not show the server's deck names");
            Assert.True(server.HasReceived(EMessage.GetDeckList));

            // DeckManager's Edit fetches the deck before the editor opens it; the crafting panel's
            // unmake confirmation fetches all decks.
            Deck fetched = null;
            bool? all = null;
            // The callbacks fill these; null means no reply yet, and the wait ends when both have
            // arrived.
            Client.RetrieveDeck(deck.Dbid, d => fetched = d);
            Client.RetrieveAllDecks(ok => all = ok);
            Assert.True(Engine.RunUntil(() => fetched != null && all != null, 10), "no deck replies");
            Assert.Equal(deck.Name, fetched.Name);
            Assert.Equal(deck.Cards.Count, fetched.Cards.Count);
            Assert.True(all);
            Assert.True(server.HasReceived(EMessage.GetDeck) && server.HasReceived(EMessage.GetAllDecks));
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// Closed is set through the type, so its value can carry over from another test. It is
        /// cleared first so the announcement shows at login, and the close button must set it
        /// again.
        /// </summary>
        [Fact]
        public void TheServersAnnouncementShowsAtLoginUntilClosed()
        {
            server.Announcement = new TitleTextPair("Patch notes", "New cards this week.");
            MainMenu2.CServerAnnouncementPanel.Closed = false;
            LogInFromTheLoginScreen();

            Assert.True(Menu.ServerAnnouncements.IsActive, "no announcement");
            Assert.Equal("Patch notes", Menu.ServerAnnouncements.Title.text);
            Assert.Equal("New cards this week.", Menu.ServerAnnouncements.Text.text);
            Menu.ServerAnnouncements.CloseButton.Instance.Click();
            Assert.True(MainMenu2.CServerAnnouncementPanel.Closed);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// The saved guest logs in straight to the LoginNotification panel showing the register
        /// warning. Back sends an acknowledgement whose GUID resolves to RegisterWarning, the
        /// server counts one display, and the panel leaves the client's panel stack.
        /// </summary>
        [Fact]
        public void TheLoginNoticeTheServerPicksShowsAndItsDismissalIsAcknowledged()
        {
            // A guest with a win and no sign-up pending gets the register notice.
            GameServer.Account guest = server.CreateAccount(null, "guest password", "Guest1");
            guest.Player.SetFlag(PlayerDataStatusFlags.IsGuestAccount, true);
            guest.Player.PlayStats.WinsByMatchType = new Dictionary<MatchType, int> { { MatchType.Versus, 1 } };
            NewProcess();
            PlayerPrefs.SetString("GuestAccountId", guest.Id.ToString());
            PlayerPrefs.SetString("GuestAccountPassword", guest.Password);
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            StandAloneClient.Click(Menu.LoginOrContinueAsGuestPanel.PlayAsGuestButton.Instance);
            // The notice shows instead of the Main panel, so MainMenuShowsTheAccount would not
            // hold here.
            Assert.True(Engine.RunUntil(() => Client.IsLoggedIn && Client.CurrentPanel == EPanel.LoginNotification, 20), "no login notice over the menu");
            RegisterWarningPanel notice = Menu.LoadInPanelParent.GetComponentInChildren<RegisterWarningPanel>();
            Assert.True(notice.IsActive());
            EngineLoop.RunFrame();

            notice.BackButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => server.HasReceived(EMessage.LoginNotification), 5), "no acknowledgement");
            GUID registerWarning = Assert.Single(server.ReceivedOf<LoginNotificationAcknowledged_ClFe>()).LoginNotificationDataGuid;
            Assert.Equal("RegisterWarning", MTSingleton<LoginNotificationDatabase>.Instance.Get(registerWarning).Name);
            // The server logs a message before its handler has run: wait for the count.
            Assert.True(Engine.RunUntil(() => guest.Player.PlayerLoginNotificationData.TryGetValue(registerWarning, out var seen) && seen.DisplayCount == 1, 5), "the acknowledgement is not counted");
            Assert.False(Client.PanelStack.Contains(EPanel.LoginNotification));
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>
        /// The e-mail and password overload of Program.Run logs in during the start itself, so the
        /// client is on Main when it returns. The gold set on the server before the start reaches
        /// the top bar's counter, and the deck names match the server's.
        /// </summary>
        [Fact]
        public void TheStartLogsInWithEmailAndPasswordAndTheMenuShowsTheAccount()
        {
            NewProcess();
            server.Player.Gold = 1234;
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));

            Assert.Equal(ConnectionState.LoggedIn, Client.ConnectionState);
            Assert.Equal(EPanel.Main, Client.CurrentPanel);
            Assert.Equal(server.AccountId, Client.LoginInfo.AccountId);
            Assert.Equal(1234, TopBar.Instance.GoldCounter.TargetValue);
            // Assert.Equal on sequences compares element by element, so the deck names must also
            // come in the server's order.
            Assert.Equal(server.Player.DeckList.Decks.Select(d => d.Name), Client.PlayerData.DeckList.Decks.Select(d => d.Name));
            Assert.True(server.HasReceived(EMessage.GetInventory));
            StandAloneClient.AssertNoErrors();
        }
    }
}
