/*
 * A gauntlet action message for the next bout: it fixes the action to EAction.Next with value 1
 * and adds a GameSetup and a gauntlet stage.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GauntletActionNextBout_FeCl : GauntletAction_FeCl
    {
        public GameSetup GameSetup;
        public GauntletState.GauntletStage Stage;

        private GauntletActionNextBout_FeCl() { }
        public GauntletActionNextBout_FeCl(ulong token, GameSetup gameSetup, GauntletState.GauntletStage stage) : base(token, GauntletState.EAction.Next, 1)
        {
            GameSetup = gameSetup;
            Stage = stage;
        }
    }
}
