/*
 * A network message that sets a named option to a long value; one constructor leaves the token
 * unset through the private constructor, the other passes a token to the base.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 250)]
    public class SetOptionMessage : NetMessage
    {
        public string Option;
        public long Value;

        private SetOptionMessage() : base(EMessage.SetOption) { }
        public SetOptionMessage(string option, long value) : this() { Option = option; Value = value; }
        public SetOptionMessage(ulong token, string option, long value) : base(EMessage.SetOption, token) { Option = option; Value = value; }
    }
}
