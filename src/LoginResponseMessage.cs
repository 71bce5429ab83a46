/*
 * Holds the server's answer to a login: the account id, a login token marked as a password field,
 * a reconnect token and whether two-factor is required.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class LoginResponseMessage : NetMessage
    {
        public DBID AccountId;
        [PasswordField]
        public string LoginToken;
        public ulong ReconnectToken;
        public bool TwoFactorRequired;

        private LoginResponseMessage() : base(EMessage.LoginResponse) { }
        /// <summary>
        /// Unlike the private constructor, this one passes the token through to the base message
        /// along with the message type.
        /// </summary>
        public LoginResponseMessage(ulong token, DBID accountId, string loginToken, ulong reconnectToken, bool twoFactorRequired) : base(EMessage.LoginResponse, token)
        {
            AccountId = accountId;
            LoginToken = loginToken;
            ReconnectToken = reconnectToken;
            TwoFactorRequired = twoFactorRequired;
        }
    }
}
