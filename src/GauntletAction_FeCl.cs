/*
 * A message of kind EMessage.GauntletAction holding an EAction and an int value; its protected
 * constructor lets subclasses such as the next-bout and rewards messages build on it.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GauntletAction_FeCl : NetMessage
    {
        public GauntletState.EAction Action;
        public int Value;

        protected GauntletAction_FeCl() : base(EMessage.GauntletAction) { }
        public GauntletAction_FeCl(ulong token, GauntletState.EAction action, int value) : base(EMessage.GauntletAction, token)
        {
            Action = action;
            Value = value;
        }
    }
}
