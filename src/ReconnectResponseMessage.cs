/*
 * Message of kind LoginWithReconnectToken carrying a last received sequence number and a reconnect
 * token alongside the request token; the private parameterless constructor sets only the message
 * kind.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class ReconnectResponseMessage : NetMessage
    {
        public ulong LastRecvSeq;
        public ulong ReconnectToken;

        private ReconnectResponseMessage() : base(EMessage.LoginWithReconnectToken) { }
        public ReconnectResponseMessage(ulong token, ulong lastRecvSeq, ulong reconnectToken) : base(EMessage.LoginWithReconnectToken, token)
        {
            LastRecvSeq = lastRecvSeq;
            ReconnectToken = reconnectToken;
        }
    }
}
