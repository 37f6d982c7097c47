using System;
using System.Text;
using APICommon.Common;
using Newtonsoft.Json.Linq;

namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// Token handling shared by the OAuth sign-ins: the service's authorisation page redirects
    /// to the product's site, which exchanges the code and shows the tokens to the web dialog;
    /// later the access token is renewed from the refresh token at the service's token endpoint.
    /// </summary>
    public abstract class OAuthManager : IAuthManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Host every sign-in redirects to (the same one FacebookManager.RedirectUrl names).
        /// </summary>
        public const string RedirectHost = "https://www.sollavan.example/connected";

        private readonly WebClientWrapper.IWebClient _webClient;
        private AuthorisationState _state = new AuthorisationState();

        protected OAuthManager(WebClientWrapper.IWebClient webClient)
        {
            _webClient = webClient;
        }

        protected abstract string ClientId { get; }

        protected abstract string ClientSecret { get; }

        protected abstract string TokenEndpoint { get; }

        public abstract string AuthorisationURL { get; }

        public abstract string RedirectURL { get; }

        public abstract string ErrorRedirectURL { get; }

        /// <summary>
        /// True when a valid access token exists, renewing an expired one first when possible.
        /// </summary>
        public bool Authenticated
        {
            get { return HasValidAccessToken || (HasRefreshToken && RefreshAccessToken()); }
        }

        public bool HasAccessToken
        {
            get { return !string.IsNullOrEmpty(_state.AccessToken); }
        }

        public bool HasValidAccessToken
        {
            get { return HasAccessToken && DateTime.Now < _state.AccessTokenExpires; }
        }

        public bool HasRefreshToken
        {
            get { return !string.IsNullOrEmpty(_state.RefreshToken); }
        }

        public string AccessToken
        {
            get { return _state.AccessToken; }
        }

        public string Base64EncodedBasicAuthHeader
        {
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret)); }
        }

        public AuthorisationState AuthState
        {
            get { return _state; }
        }

        public void InitialiseState(AuthorisationState state)
        {
            _state = state ?? new AuthorisationState();
        }

        public void Clear()
        {
            _state = new AuthorisationState();
        }

        public void RegisterAccessTokens(string accessToken, string refreshToken, int expiresIn)
        {
            _state.AccessToken = accessToken;
            // A renewal reply may carry no new refresh token; the old one then stays in use.
            if (!string.IsNullOrEmpty(refreshToken))
            {
                _state.RefreshToken = refreshToken;
            }
            _state.AccessTokenExpires = DateTime.Now.AddSeconds(expiresIn);
        }

        /// <summary>
        /// Posts the refresh token to the token endpoint; false when there is none or the reply
        /// carries no access token.
        /// </summary>
        public bool RefreshAccessToken()
        {
            if (!HasRefreshToken)
            {
                return false;
            }

            try
            {
                _webClient.Headers.Clear();
                _webClient.Headers.Add("Authorization", "Basic " + Base64EncodedBasicAuthHeader);
                _webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                var body = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(_state.RefreshToken) +
                           "&client_id=" + Uri.EscapeDataString(ClientId);
                var response = _webClient.UploadString(TokenEndpoint, body);
                if (string.IsNullOrEmpty(response))
                {
                    return false;
                }

                var reply = JObject.Parse(response);
                var accessToken = (string)reply["access_token"];
                if (string.IsNullOrEmpty(accessToken))
                {
                    LogWriter.Warn("Token refresh at [" + TokenEndpoint + "] returned no access token");
                    return false;
                }

                var expiresIn = reply["expires_in"] != null ? (int)reply["expires_in"] : 3600;
                RegisterAccessTokens(accessToken, (string)reply["refresh_token"], expiresIn);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed refreshing access token at [" + TokenEndpoint + "]"));
                return false;
            }
        }
    }
}
