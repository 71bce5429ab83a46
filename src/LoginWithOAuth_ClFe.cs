/*
 * Client request to log in through an OAuth provider, carrying the provider, the user id there,
 * the code (a password field) and the build platform, with a MaxLen of 5000.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 5000)]
    public class LoginWithOAuth_ClFe : NetMessage
    {
        public OAuthProvider OAuthProvider;
        public string OAuthUserId;
        [PasswordField]
        public string OAuthCode;
        public string GameBuildPlatform;

        /// <summary>
        /// The public constructor chains here, so the base gets only the message type and no token.
        /// </summary>
        private LoginWithOAuth_ClFe() : base(EMessage.LoginWithOAuth) { }
        public LoginWithOAuth_ClFe(OAuthProvider oauthProvider, string oauthUserId, string oauthCode, string gameBuildPlatform) : this()
        {
            OAuthProvider = oauthProvider;
            OAuthUserId = oauthUserId;
            OAuthCode = oauthCode;
            GameBuildPlatform = gameBuildPlatform;
        }
    }
}
