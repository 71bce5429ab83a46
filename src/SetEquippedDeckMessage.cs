/*
 * A tokened network message that names, by DBID, the deck to set as equipped, marked Readable with
 * a MaxLen of 80.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class SetEquippedDeckMessage : NetMessage
    {
        public DBID DeckId;

        private SetEquippedDeckMessage() : base(EMessage.SetEquippedDeck) { }
        public SetEquippedDeckMessage(ulong token, DBID deckId) : base(EMessage.SetEquippedDeck, token) { DeckId = deckId; }
    }
}
