/*
 * A network message of kind EMessage.GameError carrying a game id, a count of game actions, the
 * checksums taken before and after an action, and a sync counter, built together with a token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 200)]
    public class GameErrorMessage_ClFe : NetMessage
    {
        public DBID GameId;
        public int GameActionCount;
        public uint PreChecksum;
        public uint PostChecksum;
        public int GameSyncCounter;

        /// <summary>
        /// The parameterless constructor sets only the message kind and leaves every field at its
        /// default.
        /// </summary>
        private GameErrorMessage_ClFe() : base(EMessage.GameError) { }
        public GameErrorMessage_ClFe(ulong token, DBID gameId, int gameActionCount, uint preChecksum, uint postChecksum, int gameSyncCounter) : base(EMessage.GameError, token)
        {
            GameId = gameId;
            GameActionCount = gameActionCount;
            PreChecksum = preChecksum;
            PostChecksum = postChecksum;
            GameSyncCounter = gameSyncCounter;
        }
    }
}
