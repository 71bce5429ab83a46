/*
 * Phases a game can be in and the stages of ending a turn. In both enums None is 0, the value of
 * an unset field, and the real members start at 1.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public enum GamePhaseT
    {
        None = 0,
        Play,
        EndTurn,
        Divination,
        DivinationAndDraw,
        DrawCardAndShuffle,
        ActivateTargetedAbility,
        GameOver,
        Pillage,
        DiscardEffect,
        DefyDeath,
        PlayCardOutOfTurn
    }

    public enum EndTurnStage
    {
        None = 0,
        Ready,
        Hard,
        Timer
    }
}
