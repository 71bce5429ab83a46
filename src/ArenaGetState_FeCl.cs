/*
 * Carries a whole ArenaState under the arena get-state message type, together with the token
 * passed by the sender.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class ArenaGetState_FeCl : NetMessage
    {
        public ArenaState State;

        private ArenaGetState_FeCl() : base(EMessage.ArenaGetState) { }
        public ArenaGetState_FeCl(ulong token, ArenaState state) : base(EMessage.ArenaGetState, token) { State = state; }
    }
}
