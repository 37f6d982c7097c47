/*
 * Supplies the streaming service's client id, secret, token endpoint and redirect paths to
 * OAuthManager. The base class uses these for the Basic auth header and for the refresh-token post
 * in RefreshAccessToken.
 */
using System;

namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// Sign-in and tokens for the streaming service (authorisation code flow).
    /// </summary>
    public class SpotifyOAuthManager : OAuthManager
    {
        private const string SpotifyClientId = "YOUR_SPOTIFY_CLIENT_ID";
        private const string SpotifyClientSecret = "YOUR_SPOTIFY_CLIENT_SECRET";
        /// <summary>
        /// The scopes are separated by spaces, and EscapeDataString turns each space into %20 in
        /// the authorisation URL.
        /// </summary>
        private const string Scopes = "user-read-private user-read-email playlist-read-private playlist-modify-public playlist-modify-private";

        public SpotifyOAuthManager(WebClientWrapper.IWebClient webClient) : base(webClient)
        {
        }

        protected override string ClientId => SpotifyClientId;

        protected override string ClientSecret => SpotifyClientSecret;

        protected override string TokenEndpoint => "https://accounts.spotify.com/api/token";

        public override string RedirectURL => RedirectHost + "/spotify/authorised";

        public override string ErrorRedirectURL => RedirectHost + "/spotify/cancelled";

        public override string AuthorisationURL
        {
            get
            {
                // show_dialog=true makes the service show its consent page even for a user who has
                // already approved the app.
                return "https://accounts.spotify.com/authorize?client_id=" + Uri.EscapeDataString(ClientId) +
                       "&response_type=code&redirect_uri=" + Uri.EscapeDataString(RedirectURL) +
                       "&scope=" + Uri.EscapeDataString(Scopes) + "&show_dialog=true";
            }
        }
    }
}
