/*
 * Carries the numeric two-factor code the client sends after a login that required one.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class LoginWithTwoFactorMessage : NetMessage
    {
        public int Code;

        private LoginWithTwoFactorMessage() : base(EMessage.LoginWithTwoFactor) { }
        public LoginWithTwoFactorMessage(int code) : this() { Code = code; }
    }
}
