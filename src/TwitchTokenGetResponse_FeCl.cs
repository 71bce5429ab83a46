using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class TwitchTokenGetResponse_FeCl : NetMessage
    {
        public string Id;
        public string AccessToken;
        /// <summary>Time left before the token expires, counted from when the reply is received.</summary>
        public TimeSpan Expiry;

        private TwitchTokenGetResponse_FeCl() : base(EMessage.GetTwitchToken) { }
        public TwitchTokenGetResponse_FeCl(ulong token, string id, string accessToken, TimeSpan expiry) : base(EMessage.GetTwitchToken, token)
        {
            Id = id;
            AccessToken = accessToken;
            Expiry = expiry;
        }
    }
}
