namespace BrisaTec.Ccg
{
    public static class CardTypeVisible
    {
        /// <summary>
        /// The first type past the visible ones: a type compares below this when it is a card
        /// that can be seen in play.
        /// </summary>
        public const CardType Last = CardType.Player;
    }
}
