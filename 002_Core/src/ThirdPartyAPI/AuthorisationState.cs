using System;

namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// Token state of one service, stored inside the service's persisted state object.
    /// </summary>
    [Serializable]
    public class AuthorisationState
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// When the access token stops being valid (local time).
        /// </summary>
        public DateTime AccessTokenExpires { get; set; } = DateTime.MinValue;
    }
}
