/*
 * A serializable record of a linked account: id, login, preferred name, email, an access token
 * with its expiry, and a refresh token. The public constructor fills every field. The private one
 * leaves the strings null and the expiry at its default.
 */
using System;


namespace BrisaTec.Ccg
{
    [Serializable]
    public class TwitchData
    {
        public string Id;
        public string Login;
        public string PreferredName;
        public string Email;
        public string AccessToken;
        public DateTime AccessTokenExpiry;
        public string RefreshToken;

        private TwitchData()
        {
        }

        public TwitchData(string id, string login, string preferredName, string email, string accessToken, DateTime accessTokenExpiry, string refreshToken)
        {
            Id = id;
            Login = login;
            PreferredName = preferredName;
            Email = email;
            AccessToken = accessToken;
            AccessTokenExpiry = accessTokenExpiry;
            RefreshToken = refreshToken;
        }
    }
}
