// Stand-in for the game server's account part: logins (password, two-factor, token, guest), the website's sign-up and pages, e-mail, log out, reconnect, login notices, and the account's data.
using System.Net;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg.ServerStandIn
{
    public sealed partial class GameServer
    {
        /// <summary>The addresses a verification e-mail went to, in order.</summary>
        public readonly List<string> VerificationMailsSent = new List<string>();

        /// <summary>The accounts that ask for a second step at login, with the code they take.</summary>
        public readonly Dictionary<Account, int> TwoFactorCodes = new Dictionary<Account, int>();

        // Sessions that gave a right password and wait for the code: the account and its remember-me.
        private readonly Dictionary<Session, KeyValuePair<Account, bool>> pendingTwoFactor = new Dictionary<Session, KeyValuePair<Account, bool>>();

        // The decks and collection (as sent) each session's last fetch found.
        private readonly Dictionary<Session, string> decksSent = new Dictionary<Session, string>();

        partial void registerAccounts()
        {
            // The website's pages the client opens in a browser.
            foreach (string page in new[] { "/Legal/TermsOfService", "/Legal/PrivacyPolicy", "/Account/ForgotPassword" })
                routes[page] = context =>
                {
                    Respond(context, 200, "<html><body><h1>" + page + "</h1></body></html>", "text/html");
                    return Task.CompletedTask;
                };
            routes["/Account/RegisterJsonGame"] = register;
            routes["/Account/RegisterGuest"] = registerGuest;
            handlers[EMessage.LoginWithPassword] = (s, m) =>
            {
                var login = (LoginWithPasswordMessage)m;
                string password = login.Password != null ? Encoding.UTF8.GetString(login.Password) : null;
                Account account = find(a => a.Email == login.Email && a.Password == password);
                if (account != null && IsGameAvailable && TwoFactorCodes.ContainsKey(account))
                {
                    // The second step: the code is asked for before the session is bound.
                    lock (sync)
                        pendingTwoFactor[s] = new KeyValuePair<Account, bool>(account, login.RememberMe);
                    return Send(s, new LoginResponseMessage(m.Token, account.Id, null, 0, true), false);
                }
                return logIn(s, m, account, login.RememberMe);
            };
            handlers[EMessage.LoginWithTwoFactor] = (s, m) =>
            {
                KeyValuePair<Account, bool> pending;
                lock (sync)
                    pendingTwoFactor.TryGetValue(s, out pending);
                if (pending.Key == null)
                    return Send(s, new ErrorMessage(m.Token, "InvalidLogin"), false);
                // A wrong code: the code is asked for again, as at first.
                if (TwoFactorCodes[pending.Key] != ((LoginWithTwoFactorMessage)m).Code)
                    return Send(s, new LoginResponseMessage(m.Token, pending.Key.Id, null, 0, true), false);
                lock (sync)
                    pendingTwoFactor.Remove(s);
                return logIn(s, m, pending.Key, pending.Value);
            };
            handlers[EMessage.LoginWithToken] = (s, m) =>
            {
                var login = (LoginWithTokenMessage)m;
                return logIn(s, m, find(a => a.Id == login.AccountId && a.LoginToken == login.LoginToken), true);
            };
            handlers[EMessage.CreateGuestAccount] = (s, m) =>
            {
                Account guest = CreateAccount(null, Guid.NewGuid().ToString("N"), "Guest" + Accounts.Count);
                guest.Player.SetFlag(PlayerDataStatusFlags.IsGuestAccount, true);
                // The register notice's website sign-up names the guest by its id and this token.
                guest.Player.GuestRegisterToken = Guid.NewGuid().ToString("N");
                return Send(s, new CreateGuestAccountResponseMessage_FeCl(m.Token, guest.Id, guest.Password), false);
            };
            handlers[EMessage.LoginAsGuest] = (s, m) =>
            {
                var login = (LoginAsGuestMessage_ClFe)m;
                return logIn(s, m, find(a => a.Id == login.AccountId && a.Password == login.Password && a.Player.IsGuestAccount), true);
            };
            handlers[EMessage.LoginWithReconnectToken] = async (s, m) =>
            {
                var reconnect = (LoginWithReconnectTokenMessage)m;
                Connection c = s.Connection;
                ulong received;
                if (!AdoptSession(c, reconnect.AccountId, reconnect.ReconnectToken, reconnect.LastRecvSeq, out received))
                {
                    await Send(s, new ErrorMessage(m.Token, "InvalidReconnectToken"), false).ConfigureAwait(false);
                    return;
                }
                await Send(c.Session, new ReconnectResponseMessage(m.Token, received, c.Session.ReconnectToken), false).ConfigureAwait(false);
                await ResendUnacknowledged(c.Session).ConfigureAwait(false);
            };
            handlers[EMessage.Logout] = (s, m) =>
            {
                Account account = s.Account;
                lock (sync)
                {
                    if (s.Account != null && s.Account.Session == s)
                        s.Account.Session = null;
                    s.Account = null;
                }
                // His followers hear he went offline, as when his connection closes without Log Out.
                return account != null && !account.Online ? notifyFollowers(account, SocialNotify.Logout) : Task.CompletedTask;
            };
            handlers[EMessage.LoginNotification] = (s, m) =>
            {
                // A notice the client showed on its own (the register prompt's) may be the account's first.
                if (s.Account.Player.PlayerLoginNotificationData == null)
                    s.Account.Player.PlayerLoginNotificationData = new Dictionary<GUID, PlayerLoginNotificationData>();
                SLoginNotificationController.AcknowledgeNotification(XDebug.LogInstance, ((LoginNotificationAcknowledged_ClFe)m).LoginNotificationDataGuid, s.Account.Player);
                return Task.CompletedTask;
            };
            handlers[EMessage.ChangeEmail] = (s, m) =>
            {
                string email = ((ChangeEmailMessage_ClFe)m).Email;
                if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                    return Send(s, new ErrorMessage(m.Token, "InvalidEmail"), true);
                if (find(a => a.Email == email && a != s.Account) != null)
                    return Send(s, new ErrorMessage(m.Token, Globals.ErrorEmailInUseKey), true);
                s.Account.Email = email;
                s.Account.Player.Email = email;
                VerificationMailsSent.Add(email);
                return Send(s, new SuccessMessage(m.Token), true);
            };
            handlers[EMessage.EmailValidation] = (s, m) =>
            {
                if (string.IsNullOrEmpty(s.Account.Email) || !s.Account.Player.IsAccountPendingVerification)
                    return Send(s, new ErrorMessage(m.Token, "InternalError"), true);
                VerificationMailsSent.Add(s.Account.Email);
                return Send(s, new SuccessMessage(m.Token), true);
            };
            handlers[EMessage.GetInventory] = (s, m) => Send(s, new InventoryGetResponse_FeCl(m.Token, s.Account.Player.Inventory), true);
            // The collection and the decks come back in the account's PlayerData, the reply the client reads for them.
            // Any player data re-shows the menu's current panel (the deck manager then fetches again), so a fetch
            // carries it only when the decks or the collection changed since the session's last fetch.
            Func<Session, NetMessage, Task> fetch = (s, m) =>
            {
                string decks = Json.Write(s.Account.Player.DeckList, WireFlags) + Json.Write(s.Account.Player.Collection, WireFlags);
                string sent;
                lock (sync)
                {
                    decksSent.TryGetValue(s, out sent);
                    decksSent[s] = decks;
                }
                return Send(s, decks == sent ? new SuccessMessage(m.Token) : (NetMessage)new PlayerDataMessage(m.Token, s.Account.Player), true);
            };
            handlers[EMessage.GetCollection] = handlers[EMessage.GetDeckList] = handlers[EMessage.GetAllDecks] = fetch;
            handlers[EMessage.GetDeck] = (s, m) =>
            {
                var deckId = (DBID)m.GetType().GetField("Dbid").GetValue(m);
                if (!s.Account.Player.DeckList.Decks.Any(d => d.Dbid == deckId))
                    return Send(s, new ErrorMessage(m.Token, "InvalidDeck"), true);
                return fetch(s, m);
            };
        }

        /// <summary>
        /// The website's in-game sign-up: the form's fields checked one by one, 400 with
        /// {errors:{field:[...]}} when any fails, else the new account's id and login token.
        /// </summary>
        private async Task register(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            Dictionary<string, object> form;
            string error;
            if (context.Request.HttpMethod != "POST" || !Json.Parse(body, out form, out error) || form == null)
            {
                Respond(context, 400, "{\"errors\":{\"\":[\"The form could not be read.\"]}}");
                return;
            }
            string email, userName, password, passwordConfirm;
            long year, month, day;
            bool agreed;
            Json.TryGetValue(form, "email", out email, out error);
            Json.TryGetValue(form, "userName", out userName, out error);
            Json.TryGetValue(form, "password", out password, out error);
            Json.TryGetValue(form, "passwordConfirm", out passwordConfirm, out error);
            Json.TryGetValue(form, "agreeTosEula", out agreed, out error);

            var errors = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                errors["email"] = new List<object> { "Enter a valid e-mail address." };
            else if (find(a => a.Email == email) != null)
                errors["email"] = new List<object> { "This e-mail address is already registered." };
            if (string.IsNullOrWhiteSpace(userName))
                errors["userName"] = new List<object> { "Enter a player name." };
            if (string.IsNullOrEmpty(password) || password.Length < 8)
                errors["password"] = new List<object> { "The password needs at least 8 characters." };
            if (password != passwordConfirm)
                errors["passwordConfirm"] = new List<object> { "The passwords do not match." };
            if (!Json.TryGetValue(form, "dobYear", out year, out error) || !Json.TryGetValue(form, "dobMonth", out month, out error)
                || !Json.TryGetValue(form, "dobDay", out day, out error) || !DateTime.TryParse(year + "-" + month + "-" + day, out _))
                errors["dobYear"] = new List<object> { "Enter your date of birth." };
            if (!agreed)
                errors["agreeTosEula"] = new List<object> { "Agree to the terms of service and the privacy policy." };
            if (errors.Count > 0)
            {
                Respond(context, 400, Json.Write(new Dictionary<string, object> { { "errors", errors } }));
                return;
            }

            Account account = CreateAccount(email, password, userName);
            var user = new Dictionary<string, object> { { "id", account.Id.ToString() }, { "gameLoginToken", account.LoginToken } };
            Respond(context, 200, Json.Write(new Dictionary<string, object> { { "userDataBasic", user } }));
        }

        /// <summary>
        /// The website's sign-up of a guest (the register notice opens it with the guest's id and
        /// register token): its form, then on the e-mail posted the guest keeps playing as a guest
        /// whose address waits for verification, and a verification mail goes to it.
        /// </summary>
        private async Task registerGuest(HttpListenerContext context)
        {
            string id = context.Request.QueryString["accountId"], token = context.Request.QueryString["guestRegisterToken"];
            Account guest = find(a => a.Id.value.ToString() == id && a.Player.IsGuestAccount && a.Player.GuestRegisterToken == token && token != null);
            if (guest == null)
            {
                Respond(context, 404, "<html><body>Unknown guest.</body></html>", "text/html");
                return;
            }
            if (context.Request.HttpMethod != "POST")
            {
                Respond(context, 200, "<html><body><form method=\"post\"><input name=\"email\" type=\"email\"><button>Register</button></form></body></html>", "text/html");
                return;
            }
            string email;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                email = System.Web.HttpUtility.ParseQueryString(await reader.ReadToEndAsync().ConfigureAwait(false))["email"];
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || find(a => a.Email == email) != null)
            {
                Respond(context, 400, "<html><body>Enter an e-mail address not yet registered.</body></html>", "text/html");
                return;
            }
            Respond(context, 200, "<html><body>Check your e-mail to verify " + WebUtility.HtmlEncode(email) + ".</body></html>", "text/html");
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                guest.Email = guest.Player.Email = email;
                guest.Player.SetFlag(PlayerDataStatusFlags.IsAccountPendingVerification, true);
                VerificationMailsSent.Add(email);
                await Push(guest, new PlayerDataMessage(0, guest.Player)).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        private Account find(Func<Account, bool> match)
        {
            lock (sync)
                return Accounts.FirstOrDefault(match);
        }

        /// <summary>The login's answer: InvalidLogin for no account, else the session bound to it (with its login token when remembered).</summary>
        private async Task logIn(Session s, NetMessage m, Account account, bool remember)
        {
            if (!IsGameAvailable || account == null)
            {
                await Send(s, new ErrorMessage(m.Token, !IsGameAvailable ? "ServerMaintenance" : "InvalidLogin"), false).ConfigureAwait(false);
                return;
            }
            BindSession(s, account);
            await Send(s, new LoginResponseMessage(m.Token, account.Id, remember ? account.LoginToken : null, s.ReconnectToken, false), false).ConfigureAwait(false);
            // The login notice the shared notification code picks for this account, if any.
            GUID notice = SLoginNotificationController.GetNextNotification(XDebug.LogInstance, true, account.Player, Settings);
            if (notice.IsValid)
                await Send(s, new LoginNotificationMessage_FeCl(notice), true).ConfigureAwait(false);
        }
    }
}
