/*
 * Minimal deck contract: the card total, a per-GUID count, a logged per-card maximum, and adding
 * cards limited by rarity unless told otherwise.
 */
using System.Collections.Immutable;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface IDeck
    {
        uint Count { get; }
        uint GetCardCount(GUID cardguid);
        bool SetCardMax(ILog log, GUID cardguid, uint num);
        uint AddCard(GUID cardguid, uint num, bool limitByRarity = true);
    }
}
