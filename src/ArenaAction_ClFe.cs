/*
 * Arena action message with one action kind and one integer value, under the arena action message
 * type with a small declared maximum length.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class ArenaAction_ClFe : NetMessage
    {
        public ArenaState.EAction Action;
        public int Value;

        private ArenaAction_ClFe() : base(EMessage.ArenaAction) { }
        public ArenaAction_ClFe(ulong token, ArenaState.EAction action, int value) : base(EMessage.ArenaAction, token)
        {
            Action = action;
            Value = value;
        }
    }
}
