/*
 * A message with no fields that asks to log out.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 50)]
    public class LogoutMessage : NetMessage
    {
        public LogoutMessage() : base(EMessage.Logout) { }
    }
}
