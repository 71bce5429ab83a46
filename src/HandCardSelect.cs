/*
 * Carries one player's select or unselect of a card in some player's hand between client and
 * server. The constructor that takes a player and a card records player indices and the card's
 * Iid. On the server, Validate checks the event and SPerform accepts it without changing anything.
 * On a client, Perform looks up the players, hand and card again and calls the selecting player's
 * SelectionController.
 */
using BrisaTec;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// This game event is unique in that it is a client-side event, that can update a UI display,
    /// however it modifies no game-state other than a 'Selected' flag that could be considered
    /// a UI state rather than game-state.
    /// </summary>
    [System.Serializable]
    [Readable]
    internal class HandCardSelect : IGameEvent
    {
        public int SelectingPlayerIndex;
        public int CardOwnerIndex;
        public IID CardIid;
        public bool Selected;

        /// <summary>
        /// Sets the indices to -1 and the Iid to IID.Invalid, so an event that was never filled in
        /// fails Validate, because no sender index of 0 or more can equal -1; Clone also starts
        /// from this constructor.
        /// </summary>
        public HandCardSelect()
        {
            this.SelectingPlayerIndex = -1;
            this.CardOwnerIndex = -1;
            this.CardIid = IID.Invalid;
            this.Selected = false;
        }

        public bool Broadcast { get { return true; } }

        public bool IsNetReliable() { return false; }

        public bool CanPerformDuringReplay { get { return true; } }

        public int ThrottleCost { get { return 1; } }

        /// <summary>
        /// Stores indices and the Iid rather than the objects themselves, so Perform has to resolve
        /// them again against the current game.
        /// </summary>
        public HandCardSelect(Player selectingPlayer, Card card, bool selected)
        {
            this.SelectingPlayerIndex = selectingPlayer.Index;
            this.CardOwnerIndex = card.Owner.Index;
            this.CardIid = card.Iid;
            this.Selected = selected;
        }

        /// <summary>
        /// Any lookup that fails ends the method with no effect; player lookups also log a warning
        /// through GetPlayerOrLog, but a missing hand or card logs nothing.
        /// </summary>
        public void Perform()
        {
            Player selectingPlayer = this.GetPlayerOrLog(this.SelectingPlayerIndex);
            if (selectingPlayer == null || selectingPlayer.SelectionController == null)
            {
                return;
            }

            Player cardOwner = this.GetPlayerOrLog(this.CardOwnerIndex);
            if (cardOwner == null || cardOwner.Hand == null)
            {
                return;
            }

            // The card is searched for only in the owner's hand, so a card that has already left
            // the hand is ignored.
            Card card = cardOwner.Hand.GetCardInHand(this.CardIid);
            if (card == null)
            {
                return;
            }

            if (this.Selected)
            {
                selectingPlayer.SelectionController.TrySelect(card);
            }
            else
            {
                selectingPlayer.SelectionController.Unselect(card);
            }
        }

        private Player GetPlayerOrLog(int playerIndex)
        {
            Player player = GameController.GetPlayer(playerIndex);
            if (player == null)
            {
                XDebug.LogWarning("{0} - Failed to get player index {1}", this, playerIndex);
            }

            return player;
        }

        /// <summary>
        /// Returns true without touching the server game or the history.
        /// </summary>
        public bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history, bool isLive, bool isLocal)
        {
            return true;
        }

        public bool Validate(SGame sgame, IServerPlayer serverPlayer)
        {
            if (sgame == null || serverPlayer == null)
            {
                return false;
            }

            // Example: if the sender's account maps to player 1 but the event names player 0, the
            // event is rejected, so a client can send selections only on its own behalf.
            int senderIndex = sgame.GetPlayer(serverPlayer.AccountId);
            if (senderIndex < 0 || senderIndex != this.SelectingPlayerIndex)
            {
                return false;
            }

            // Requires that an SCard entity with this Iid exists in the server game.
            SCard card = sgame.GetEntity<SCard>(this.CardIid);
            if (card == null)
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return $"{nameof(HandCardSelect)}(SelectingPlayer: {this.SelectingPlayerIndex}, CardOwner: {this.CardOwnerIndex}, CardIid: {this.CardIid})";
        }

        /// <summary>
        /// Builds the copy through the parameterless constructor, then overwrites all four fields.
        /// </summary>
        public IGameEvent Clone()
        {
            return new HandCardSelect
            {
                SelectingPlayerIndex = this.SelectingPlayerIndex,
                CardOwnerIndex = this.CardOwnerIndex,
                CardIid = this.CardIid,
                Selected = this.Selected
            };
        }
    }
}
