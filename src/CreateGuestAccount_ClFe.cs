/*
 * Client message asking for a guest account, carrying the build platform and attribution data with
 * a request token; it is marked Readable with MaxLen 1024.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 1024)]
    public class CreateGuestAccount_ClFe : NetMessage
    {
        public string GameBuildPlatform;
        public AttributionData AttributionData;

        private CreateGuestAccount_ClFe() : base(EMessage.CreateGuestAccount) { }
        public CreateGuestAccount_ClFe(ulong token, string gameBuildPlatform, AttributionData attributionData) : base(EMessage.CreateGuestAccount, token)
        {
            GameBuildPlatform = gameBuildPlatform;
            AttributionData = attributionData;
        }
    }
}
