using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// The Apple ID account of the user. Sign in with Apple has no profile endpoint: the identity
    /// (id and email) comes from the signed identity token in the sign-in reply, the name only
    /// from the first sign-in. Profile and tokens live in a persisted state object, reloaded on
    /// construction and saved after each change.
    /// </summary>
    public class AppleIdManager : BaseAPIManager, IThirdPartyAPILoginManager
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IAuthManager _authenticationManager;
        private readonly IStateManager<AppleIdState> _stateManager;
        private readonly WebClientWrapper.IWebClient _webClient;
        private readonly string _tempFilePath;
        private AppleIdState _state;

        public AppleIdManager(IAuthManager authManager, IStateManager<AppleIdState> stateManager, WebClientWrapper.IWebClient webClient, string tempFilePath)
        {
            _authenticationManager = authManager;
            _stateManager = stateManager;
            _webClient = webClient;
            _tempFilePath = tempFilePath;

            _state = _stateManager.LoadState();
            _authenticationManager.InitialiseState(_state.AuthorisationState);
        }

        public string ApiName
        {
            get { return "AppleId"; }
        }

        public string Id
        {
            get { return _state.Id; }
        }

        public string DisplayName
        {
            get { return _state.DisplayName; }
        }

        public string Email
        {
            get { return _state.Email; }
        }

        /// <summary>
        /// Apple gives no profile picture.
        /// </summary>
        public string AvatarPath
        {
            get { return string.IsNullOrEmpty(_state.Avatar) ? null : _state.Avatar; }
        }

        /// <summary>
        /// Connected means a token was issued and the identity (id and email) is known.
        /// </summary>
        public bool IsConnected
        {
            get { return _authenticationManager.HasAccessToken && !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Email); }
        }

        public string AuthorisationURL
        {
            get { return _authenticationManager.AuthorisationURL; }
        }

        public string AuthorisationRedirectURL
        {
            get { return _authenticationManager.RedirectURL; }
        }

        public string AuthorisationErrorRedirectURL
        {
            get { return _authenticationManager.ErrorRedirectURL; }
        }

        /// <summary>
        /// The reply is JSON with AccessToken, RefreshToken, Expires, IdToken and, on the first
        /// sign-in only, DisplayName. Fails with ErrorCode "MissingEmail" when the identity token
        /// carries no email address.
        /// </summary>
        public AuthenticationResult SetupAuthentication(string authorisationRequestResult)
        {
            var result = new AuthenticationResult { Successful = false, ErrorCode = string.Empty };
            try
            {
                var reply = JObject.Parse(authorisationRequestResult);
                var accessToken = (string)reply["AccessToken"];
                var refreshToken = (string)reply["RefreshToken"];
                var expires = reply["Expires"] != null ? (int)reply["Expires"] : 3600;
                var claims = ReadIdentityTokenClaims((string)reply["IdToken"]);
                if (string.IsNullOrEmpty(accessToken) || claims == null || string.IsNullOrEmpty((string)claims["sub"]))
                {
                    result.ErrorCode = "InvalidPayload";
                    return result;
                }

                var email = (string)claims["email"];
                if (string.IsNullOrEmpty(email))
                {
                    result.ErrorCode = "MissingEmail";
                    return result;
                }

                _authenticationManager.RegisterAccessTokens(accessToken, refreshToken, expires);
                _state.Id = (string)claims["sub"];
                _state.Email = email;
                var displayName = (string)reply["DisplayName"];
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    _state.DisplayName = displayName;
                }
                else if (string.IsNullOrEmpty(_state.DisplayName))
                {
                    _state.DisplayName = email.Split('@')[0];
                }

                SaveState();
                result.Successful = true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed reading Apple Id sign-in reply"));
                result.ErrorCode = "InvalidPayload";
            }
            return result;
        }

        public void Disconnect()
        {
            _state = new AppleIdState();
            _authenticationManager.Clear();
            SaveState();
        }

        private void SaveState()
        {
            _state.AuthorisationState = _authenticationManager.AuthState;
            _stateManager.SaveState(_state);
        }

        /// <summary>
        /// Reads the claims (middle part) of the JWT identity token; null when it is missing or
        /// malformed.
        /// </summary>
        private static JObject ReadIdentityTokenClaims(string idToken)
        {
            if (string.IsNullOrEmpty(idToken))
            {
                return null;
            }
            var parts = idToken.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        }
    }
}
