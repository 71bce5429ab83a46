/*
 * Client request to log in again with a stored login token for the given account, a password
 * field, plus the build platform.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 1000)]
    public class LoginWithTokenMessage : NetMessage
    {
        public DBID AccountId;
        [PasswordField]
        public string LoginToken;
        public string GameBuildPlatform;

        private LoginWithTokenMessage() : base(EMessage.LoginWithToken) { }
        public LoginWithTokenMessage(DBID accountId, string loginToken, string gameBuildPlatform) : this()
        {
            AccountId = accountId;
            LoginToken = loginToken;
            GameBuildPlatform = gameBuildPlatform;
        }
    }
}
