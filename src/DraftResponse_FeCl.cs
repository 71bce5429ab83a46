/*
 * Reply to a draft pick: it uses the same DraftPick message type as the request and carries the
 * draft response with the request's token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class DraftResponse_FeCl : NetMessage
    {
        public DraftResponse Response;

        private DraftResponse_FeCl() : base(EMessage.DraftPick) { }
        public DraftResponse_FeCl(ulong token, DraftResponse response) : base(EMessage.DraftPick, token) { Response = response; }
    }
}
