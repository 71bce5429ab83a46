/*
 * A GetTwitchToken message carrying only the base NetMessage data; the private constructor sets
 * the message type without a token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 50)]
    public class TwitchTokenGet_ClFe : NetMessage
    {
        private TwitchTokenGet_ClFe() : base(EMessage.GetTwitchToken) { }
        public TwitchTokenGet_ClFe(ulong token) : base(EMessage.GetTwitchToken, token) { }
    }
}
