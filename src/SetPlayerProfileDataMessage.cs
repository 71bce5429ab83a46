/*
 * A tokened network message that sets the player's profile portrait and portrait frame, each given
 * as a GUID, marked Readable with a MaxLen of 120.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 120)]
    public class SetPlayerProfileDataMessage : NetMessage
    {
        public GUID Portrait;
        public GUID PortraitFrame;

        private SetPlayerProfileDataMessage() : base(EMessage.SetPlayerProfileData) { }
        public SetPlayerProfileDataMessage(ulong token, GUID portrait, GUID portraitFrame) : base(EMessage.SetPlayerProfileData, token)
        {
            Portrait = portrait;
            PortraitFrame = portraitFrame;
        }
    }
}
