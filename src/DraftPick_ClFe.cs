/*
 * Client request to pick a card in a draft, sent with a token and naming the round, the card's
 * Guid and an index.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 120)]
    public class DraftPick_ClFe : NetMessage
    {
        public int Round;
        public GUID CardGuid;
        public int Index;

        private DraftPick_ClFe() : base(EMessage.DraftPick) { }
        public DraftPick_ClFe(ulong token, int round, GUID cardGuid, int index) : base(EMessage.DraftPick, token)
        {
            Round = round;
            CardGuid = cardGuid;
            Index = index;
        }
    }
}
