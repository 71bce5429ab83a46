/*
 * Carries a GameAction network message: one player's action with its game id, its index in the
 * history, PreChecksum and PostChecksum values and a move count. The public constructor passes a
 * token to the base, while the private one sets only the message type.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GameActionMessage_FeCl : NetMessage
    {
        public DBID GameId;
        /// <summary>Position of the action in the game's history.</summary>
        public int GameActionIndex;
        public int PlayerIndex;
        public GameAction Action;
        public uint PreChecksum;
        public uint PostChecksum;
        public int MovesConsidered;

        private GameActionMessage_FeCl() : base(EMessage.GameAction) { }
        public GameActionMessage_FeCl(ulong token, DBID gameId, int gameActionIndex, int playerIndex, GameAction action, uint preChecksum, uint postChecksum, int movesConsidered) : base(EMessage.GameAction, token)
        {
            GameId = gameId;
            GameActionIndex = gameActionIndex;
            PlayerIndex = playerIndex;
            Action = action;
            PreChecksum = preChecksum;
            PostChecksum = postChecksum;
            MovesConsidered = movesConsidered;
        }
    }
}
