// Stand-in for the game server's account part: login, reconnect, and the account's data.
using System.Text;

namespace BrisaTec.Ccg.ServerStandIn
{
    public sealed partial class GameServer
    {
        partial void registerAccounts()
        {
            handlers[EMessage.LoginWithPassword] = (s, m) =>
            {
                var login = (LoginWithPasswordMessage)m;
                string password = login.Password != null ? Encoding.UTF8.GetString(login.Password) : null;
                Account account;
                lock (sync)
                    account = Accounts.FirstOrDefault(a => a.Email == login.Email && a.Password == password);
                if (account == null)
                    return Send(s, new ErrorMessage(m.Token, "InvalidLogin"), false);
                BindSession(s, account);
                return Send(s, new LoginResponseMessage(m.Token, account.Id, login.RememberMe ? account.LoginToken : null, s.ReconnectToken, false), false);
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
    }
}
