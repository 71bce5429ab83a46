/*
 * A countable, cloneable collection of cards keyed by GUID, holding a uint count for each and
 * tracking which cards are new; enumerating yields pairs of GUID and count.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface ICardCollection : IEnumerable<KeyValuePair<GUID, uint>>
    {
        /// <summary>
        /// Count and UniqueCount are separate totals, so two copies of one card count twice in one
        /// but once in the other.
        /// </summary>
        uint Count { get; }
        uint UniqueCount { get; }

        uint GetCardCount(GUID cardguid);
        uint GetCardCountAllVariants(GUID cardguid);
        bool AddCard(GUID cardguid, uint num);
        bool SetCardCount(GUID cardguid, uint num);
        bool RemoveCard(GUID cardguid, uint num);

        bool GetIsNew(GUID cardguid);
        void SetIsNew(GUID cardguid, bool value);
        bool ClearNew();

        /// <summary>
        /// Clone returns an ICardCollection, so callers get a collection through the interface
        /// type.
        /// </summary>
        ICardCollection Clone();
    }
}
