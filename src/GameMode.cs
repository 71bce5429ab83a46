/*
 * Game formats: free-for-all, two-headed giant teams, scenarios and player-versus-environment.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
    public enum GameMode
    {
        FreeForAll,
        TwoHeadedGiant,
        Scenario,
        Pve,
    }
}
