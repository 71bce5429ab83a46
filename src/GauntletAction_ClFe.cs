/*
 * A small message of kind EMessage.GauntletAction that pairs one EAction with an int value,
 * alongside its token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class GauntletAction_ClFe : NetMessage
    {
        public GauntletState.EAction Action;
        public int Value;

        private GauntletAction_ClFe() : base(EMessage.GauntletAction) { }
        public GauntletAction_ClFe(ulong token, GauntletState.EAction action, int value) : base(EMessage.GauntletAction, token)
        {
            Action = action;
            Value = value;
        }
    }
}
