/*
 * Client request to log in with email and password, where the password travels as a byte array
 * marked as a password field, plus a remember-me flag and the build platform.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 1000)]
    public class LoginWithPasswordMessage : NetMessage
    {
        public string Email;
        [PasswordField]
        public byte[] Password;
        public bool RememberMe;
        public string GameBuildPlatform;

        private LoginWithPasswordMessage() : base(EMessage.LoginWithPassword) { }
        public LoginWithPasswordMessage(string email, byte[] password, bool rememberMe, string gameBuildPlatform) : this()
        {
            Email = email;
            Password = password;
            RememberMe = rememberMe;
            GameBuildPlatform = gameBuildPlatform;
        }
    }
}
