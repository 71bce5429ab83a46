/*
 * Message of type OpenPack carrying the GUIDs of the cards an opened pack gave, plus the token
 * passed to its base.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class PackOpenResponse_FeCl : NetMessage
    {
        public List<GUID> Cards;

        private PackOpenResponse_FeCl() : base(EMessage.OpenPack) { }
        public PackOpenResponse_FeCl(ulong token, List<GUID> cards) : base(EMessage.OpenPack, token) { Cards = cards; }
    }
}
