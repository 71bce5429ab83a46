/*
 * A message of kind EMessage.GauntletGetState that carries one whole GauntletState together with
 * its token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GauntletGetState_FeCl : NetMessage
    {
        public GauntletState State;

        private GauntletGetState_FeCl() : base(EMessage.GauntletGetState) { }
        public GauntletGetState_FeCl(ulong token, GauntletState state) : base(EMessage.GauntletGetState, token) { State = state; }
    }
}
