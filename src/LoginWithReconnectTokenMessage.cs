/*
 * Client request to resume a session with a reconnect token, naming the account and the game along
 * with its action count, a checksum and the last received sequence number.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 250)]
    public class LoginWithReconnectTokenMessage : NetMessage
    {
        public DBID AccountId;
        public ulong ReconnectToken;
        public DBID GameId;
        /// <summary>
        /// These three values are sent with the game id so the receiver can compare them with its
        /// own record of that game and of the messages sent.
        /// </summary>
        public int GameActionCount;
        public uint GameChecksum;
        public ulong LastRecvSeq;

        private LoginWithReconnectTokenMessage() : base(EMessage.LoginWithReconnectToken) { }
        public LoginWithReconnectTokenMessage(DBID accountId, ulong reconnectToken, DBID gameId, int gameActionCount, uint gameChecksum, ulong lastRecvSeq) : this()
        {
            AccountId = accountId;
            ReconnectToken = reconnectToken;
            GameId = gameId;
            GameActionCount = gameActionCount;
            GameChecksum = gameChecksum;
            LastRecvSeq = lastRecvSeq;
        }
    }
}
