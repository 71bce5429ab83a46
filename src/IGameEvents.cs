/*
 * Event-system handler interfaces for the end of a game, given the winner's index, and the end of
 * a play phase.
 */
using UnityEngine.EventSystems;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface IEndGameHandler : IEventSystemHandler
    {
        void OnEndGame(int winnerIndex);
    }

    public interface IEndPlayPhaseHandler : IEventSystemHandler
    {
        void OnEndPlayPhase();
    }
}
