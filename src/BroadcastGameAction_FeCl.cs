/*
 * Carries one game-history action node for the game named by GameId, sent as
 * EMessage.BroadcastGameAction with a token; the private constructor sets no token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class BroadcastGameAction_FeCl : NetMessage
    {
        public DBID GameId;
        public GameHistory.GameActionNode Node;

        private BroadcastGameAction_FeCl() : base(EMessage.BroadcastGameAction) { }
        public BroadcastGameAction_FeCl(ulong token, DBID gameId, GameHistory.GameActionNode node) : base(EMessage.BroadcastGameAction, token)
        {
            GameId = gameId;
            Node = node;
        }
    }
}
