using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Filled by CardFilters.ApplyFilter, one card at a time. MatchingCards keeps the order in
    /// which cards were offered; ForCompletion* count every passing card capped at its rarity's
    /// deck limit.
    /// </summary>
    public class CardFilterResult
    {
        public List<EditorCardInfo> MatchingCards = new List<EditorCardInfo>();
        public uint ForCompletionOwned;
        public uint ForCompletionTotal;
    }
}
