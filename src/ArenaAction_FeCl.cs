/*
 * Arena action message with one action kind and one integer value. Its parameterless constructor
 * is protected so that derived messages can chain to it.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class ArenaAction_FeCl : NetMessage
    {
        public ArenaState.EAction Action;
        public int Value;

        protected ArenaAction_FeCl() : base(EMessage.ArenaAction) { }
        public ArenaAction_FeCl(ulong token, ArenaState.EAction action, int value) : base(EMessage.ArenaAction, token)
        {
            Action = action;
            Value = value;
        }
    }
}
