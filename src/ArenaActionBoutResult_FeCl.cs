/*
 * Arena action message reporting a bout's outcome: stage, win and loss counts, the resulting arena
 * state and the change in energy. It is always built as a Result action with token 0 and Value 1.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class ArenaActionBoutResult_FeCl : ArenaAction_FeCl
    {
        public ArenaState.ArenaStage Stage;
        public int Wins;
        public int Losses;
        public ArenaState.EState State;
        public int EnergyDelta;

        private ArenaActionBoutResult_FeCl() { }
        public ArenaActionBoutResult_FeCl(ArenaState.ArenaStage stage, int wins, int losses, ArenaState.EState state, int energyDelta) : base(0, ArenaState.EAction.Result, 1)
        {
            Stage = stage;
            Wins = wins;
            Losses = losses;
            State = state;
            EnergyDelta = energyDelta;
        }
    }
}
