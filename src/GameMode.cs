using BrisaTec;
using BrisaTec.Debugging;

namespace BrisaTec.Ccg
{
    public enum GameMode
    {
        FreeForAll,
        TwoHeadedGiant,
    }
}
