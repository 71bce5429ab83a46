// Stand-in for the game server's account part: login, reconnect, and the account's data.
using System.Text;

namespace BrisaTec.Ccg.ServerStandIn
{
    public sealed partial class GameServer
    {
        /// <summary>The accounts that ask for a second step at login, with the code they take.</summary>
        public readonly Dictionary<Account, int> TwoFactorCodes = new Dictionary<Account, int>();

        // Sessions that gave a right password and wait for the code: the account and its remember-me.
        private readonly Dictionary<Session, KeyValuePair<Account, bool>> pendingTwoFactor = new Dictionary<Session, KeyValuePair<Account, bool>>();

        partial void registerAccounts()
        {
            // The website's pages the client opens in a browser.
            foreach (string page in new[] { "/Legal/TermsOfService", "/Legal/PrivacyPolicy", "/Account/ForgotPassword" })
                routes[page] = context =>
                {
                    Respond(context, 200, "<html><body><h1>" + page + "</h1></body></html>", "text/html");
                    return Task.CompletedTask;
                };
            handlers[EMessage.LoginWithPassword] = (s, m) =>
            {
                var login = (LoginWithPasswordMessage)m;
                string password = login.Password != null ? Encoding.UTF8.GetString(login.Password) : null;
                Account account = find(a => a.Email == login.Email && a.Password == password);
                if (account != null && TwoFactorCodes.ContainsKey(account))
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
                if (pending.Key == null || TwoFactorCodes[pending.Key] != ((LoginWithTwoFactorMessage)m).Code)
                    return Send(s, new ErrorMessage(m.Token, "InvalidLogin"), false);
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
            handlers[EMessage.GetPlayerData] = (s, m) => Send(s, new PlayerDataMessage(m.Token, s.Account.Player), true);
            handlers[EMessage.GetInventory] = (s, m) => Send(s, new InventoryGetResponse_FeCl(m.Token, s.Account.Player.Inventory), true);
        }

        private Account find(Func<Account, bool> match)
        {
            lock (sync)
                return Accounts.FirstOrDefault(match);
        }

        /// <summary>The login's answer: InvalidLogin for no account, else the session bound to it (with its login token when remembered).</summary>
        private Task logIn(Session s, NetMessage m, Account account, bool remember)
        {
            if (account == null)
                return Send(s, new ErrorMessage(m.Token, "InvalidLogin"), false);
            BindSession(s, account);
            return Send(s, new LoginResponseMessage(m.Token, account.Id, remember ? account.LoginToken : null, s.ReconnectToken, false), false);
        }
    }
}
