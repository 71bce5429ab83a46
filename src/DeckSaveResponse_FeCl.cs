/*
 * Reply to a deck save request, tied to the request by its token and carrying the saved deck.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class DeckSaveResponse_FeCl : NetMessage
    {
        public Deck Deck;

        private DeckSaveResponse_FeCl() : base(EMessage.SaveDeck) { }
        public DeckSaveResponse_FeCl(ulong token, Deck deck) : base(EMessage.SaveDeck, token) { Deck = deck; }
    }
}
