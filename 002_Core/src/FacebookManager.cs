/*
 * Handles Facebook login, profile lookup and share dialogs, keeping every persistent value in a
 * FacebookState that the constructor loads and that only SaveState writes back. Login takes two
 * calls on the same instance: GetLoginUrl embeds a random state string made once per instance, and
 * PerformLogin later checks the redirect data against it before it stores the token and asks the
 * Graph API for id, name, email and avatar. The share methods only build dialog URLs and pass them
 * to OpenWebDialogEvent subscribers; with no subscriber nothing happens. Graph error replies are
 * read by CheckForError, and an expired-token error raises AccessTokenExpiredEvent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Core.WebClientWrapper;
using log4net;
using System.Web;
using APICommon.Common;
using Core.ThirdPartyAPI;
using Core.WebDialog;
using Core.Generic;

namespace Core
{
    public class FacebookManager : BaseAPIManager, IThirdPartyAPILoginManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string ApiName => "Facebook";

        private const string ApplicationId = "YOUR_FACEBOOK_APP_ID";
        /// <summary>
        /// Used as the redirect target for login, both share dialogs and logout, and its host is
        /// what URLIsFacebookCancelLoginUrl compares against.
        /// </summary>
        public const string RedirectUrl = "https://www.sollavan.example/connected";

        // Facebook Permissions. See https://developers.facebook.com/docs/facebook-login/permissions/
        const string PermissionsScope = "email";
        
        /// <summary>
        /// Link placed in the application share dialog built by
        /// GetFacebookShareApplicationWebDialog.
        /// </summary>
        const string ShareSollaVanLinkTarget = "https://www.sollavan.example";

        /// <summary>
        /// Filled lazily by GetAuthCodeRequestState and never reset, so every login URL from this
        /// instance carries the same value, and PerformLogin accepts only a response carrying it.
        /// </summary>
        private string _authCodeRequestState;  // Random string unique to this session


        private const string FacebookGraphUrlRoot = "https://graph.facebook.com/v6.0/";  // https://developers.facebook.com/docs/graph-api/changelog
        private const string FacebookDialogUrlRoot = "https://www.facebook.com/v6.0/dialog";  // https://developers.facebook.com/docs/graph-api/changelog

        private readonly FacebookState _facebookState;
        private readonly DataAccessManager _dataAccessManager;

        private static readonly TimeSpan ResetSharedRecentlyTimespan = new TimeSpan(30, 0, 0, 0);  // Reset after 30 days
        /// <summary>
        /// Incremented by ShareSollavanWithDialog when a WebException escapes it, and set back to
        /// zero by RegisterAccessToken; IsFirstBadRequest reads it.
        /// </summary>
        private int _deauthorisedCount;  // Used to verify that na 'Invalid Access Token' request error is consistent across multiple calls
        private readonly string _tempFilePath;
        /// <summary>
        /// Set by PerformLogin when a login returns no email address and cleared by a complete
        /// login; while it is true GetLoginUrl adds auth_type=rerequest.
        /// </summary>
        private bool _emailPermsDeclinedByUser;

        public FacebookManager(DataAccessManager dataAccessManager, string tempFilePath)
        {
            LogWriter.Debug("Setting up FacebookManager");
            _dataAccessManager = dataAccessManager;

            // Get Facebook data from file
            LogWriter.Debug("Loading Facebook state");
            // The loaded state is the single store every other member reads and changes.
            _facebookState = _dataAccessManager.LoadFacebookState();
            _tempFilePath = tempFilePath;

            // Will we be able to post successfully with no access token?
            LogWriter.Debug("Checking whether to reset application shared state");
            // Clears the shared marker once it is 30 or more days old. Example: shared 31 days ago
            // gives a date plus 30 days that is already past, so it resets, while 29 days ago is
            // kept. A never-shared state holds DateTime.MinValue, passes this test and is reset
            // again, which leaves it as it was.
            if(_facebookState.ApplicationSharedDateTime.Add(ResetSharedRecentlyTimespan) <= DateTime.Now)
            {
                LogWriter.Debug("Resetting shared state");
                _facebookState.ResetApplicationSharedState();
            }
            LogWriter.Debug("Finished setting up FacebookManager");
        }

        #region Login and Authentication

        private string GetAuthCodeRequestState()
        {
            // The first call creates a 10-character random string and stores it; later calls
            // return that same string, so the URL and the check in PerformLogin agree.
            return _authCodeRequestState ?? (_authCodeRequestState = Utils.RandomString(10));
        }

        /// <param name="expires">Time in seconds till token expires.  </param>
        /// <returns>Whether the token was registered or not.</returns>
        private bool RegisterAccessToken(string accessToken, string expires)
        {
            int expiresInt;
            // A non-numeric or missing expiry rejects the token before anything is stored, leaving
            // the previous token and expiry untouched.
            if(!int.TryParse(expires, out expiresInt))
            {
                return false;
            }

            _facebookState.SetAccessToken(accessToken);
            // The expiry is relative to the local clock. Example: expires "3600" at 10:00 gives an
            // expiry of 11:00, after which FacebookState treats the token as invalid.
            _facebookState.SetAccessTokenExpireTime(DateTime.Now.AddSeconds(expiresInt));
            // A new token clears the bad-request count, so IsFirstBadRequest is true again.
            _deauthorisedCount = 0;
            return true;
        }

        public bool IsFirstBadRequest()
        {
            // True until ShareSollavanWithDialog has seen a WebException since the last token was
            // registered.
            return _deauthorisedCount <= 0;
        }

        public bool IsLoggedIn()
        {
            // Logged in means a profile id is known and the token is non-empty and not past its
            // expiry; IsConnected needs only the profile id.
            var loggedIn = _facebookState.IsLoggedIn();
            LogWriter.Debug("Checking whether logged into Facebook: IsLoggedIn[" + loggedIn + "]");
            return loggedIn;
        }

        bool IThirdPartyAPILoginManager.IsConnected => IsConnected();

        public bool IsConnected()
        {
            // True whenever a profile id is stored, even if the token has expired or been cleared.
            var userIsConnected = _facebookState.IsConnected();
            LogWriter.Debug("Checking whether connected to Facebook: IsConnected[" + userIsConnected + "]"); 
            return userIsConnected;
        }

        public bool HasExpiredAccessToken()
        {
            // True only when a profile id and a token are both stored but the token is empty or
            // past its expiry, which separates an expired session from one that never logged in.
            return _facebookState.HasExpiredToken();
        }

        #endregion

        #region Facebook URLS

        public string GetFanpageUrl()
        {
            return "http://www.facebook.com/sollavanapp";
        }

        public string GetLoginUrl()
        {
            // After a login that came back without an email, rerequest makes the dialog ask again
            // for the declined permission instead of reusing the earlier refusal.
            var reRequestAuth = _emailPermsDeclinedByUser ? "&auth_type=rerequest" : "";
            // response_type=token makes the token come back directly in the redirect data that
            // PerformLogin and LoginIsLikely parse; the state value ties that response to this
            // instance.
            return FacebookDialogUrlRoot + "/oauth?client_id=" + ApplicationId + "&redirect_uri=" + Utils.URLEncode(RedirectUrl) + "&state=" + GetAuthCodeRequestState() + "&response_type=token&display=popup&scope=" + PermissionsScope + reRequestAuth;
        }

        // https://developers.facebook.com/docs/graph-api/reference/user/picture?locale=en_US
        public string GetProfilePictureUrl()
        {
            if(_facebookState != null)
            {
                // Built from the stored profile id, so FetchBasicData stores the new id before
                // calling this.
                return FacebookGraphUrlRoot + _facebookState.GetProfileId() + "/picture?type=square";
            }

            return null;
        }

        /// <summary>
        /// We don't need to do anything other than let the webview navigate away from this page, so we can
        /// refresh this window and continue to use the database manager
        /// </summary>
        internal bool URLIsFacebookCancelLoginUrl(string url)
        {
            var loadedUrl = new URLStructure(url);
            var facebookConnectedUrl = new URLStructure(FacebookManager.RedirectUrl);
            // Only the host is compared, not the path. A redirect carrying
            // error_reason=user_denied counts as a cancel; any other error_reason, or none,
            // returns false.
            if (loadedUrl.Host.Equals(facebookConnectedUrl.Host) && loadedUrl.Parameters.ContainsKey("error_reason") && loadedUrl.Parameters["error_reason"].Equals("user_denied"))
            {
                return true;
            }

            return false;
        }

        #endregion

        public void ShareTrackWithDialog(string trackName, string targetUrl)
        {
            LogWriter.Debug("Sharing track [" + trackName + "] URL[" + targetUrl + "]");

            var dialogUrl = FacebookDialogUrlRoot + "/feed";
            // The track's URL and the redirect are URL-encoded so their own query characters do
            // not break this query string.
            var strFeedDialogQuery = string.Format("app_id={0}&display=popup&link={1}&redirect_uri={2}",
                ApplicationId, Utils.URLEncode(targetUrl), Utils.URLEncode(RedirectUrl));  // Still needed otherwise get 'Sorry app is not responding' URL: &display=page 

            var webDialog = new WebDialogSpec
            {
                URL = dialogUrl + "?" + strFeedDialogQuery,
                Action = WebDialogActions.FacebookShare,
                Title = "Share Track On Facebook"
            };

            // Only builds and announces the dialog; the result of the share is not read here.
            RaiseOpenDialogEvent(webDialog);
        }

        public void ShareSollavanWithDialog()
        {
            try
            {
                // A WebException here can only come from an OpenWebDialogEvent subscriber, because
                // building the dialog spec makes no network call.
                RaiseOpenDialogEvent(GetFacebookShareApplicationWebDialog());
            }
            catch(WebException)
            {
                // Counted before rethrowing, so the caller still sees the exception and
                // IsFirstBadRequest turns false for later checks.
                _deauthorisedCount++;
                throw;
            }
        }

        public WebDialogSpec GetFacebookShareApplicationWebDialog()
        {
            // The intention of this dialog is to raise awareness of sollavan in a Facebook manner, it's not 
            // meant to just be a 'that worked' message as it causes someone else's wall to be filled up.

            LogWriter.Debug("Sharing Sollavan URL[" + ShareSollaVanLinkTarget + "]");
            
            // Same feed-dialog query as ShareTrackWithDialog, but the link is the fixed
            // application link rather than a track URL.
            var dialogUrl = FacebookDialogUrlRoot + "/feed";
            var strFeedDialogQuery = string.Format("app_id={0}&display=popup&link={1}&redirect_uri={2}",
                ApplicationId, Utils.URLEncode(ShareSollaVanLinkTarget), Utils.URLEncode(RedirectUrl));  // Still needed otherwise get 'Sorry app is not responding' URL: &display=page 


            // https://developers.facebook.com/docs/sharing/reference/feed-dialog
            return new WebDialogSpec
            {
                URL = dialogUrl + "?" + strFeedDialogQuery,
                Action = WebDialogActions.FacebookShare,
                Title = "Share Sollavan on Facebook"
            };
        }

        public delegate void OpenWebDialogEventHandler(WebDialogSpec webDialogSpec);
        /// <summary>
        /// The single path by which dialogs leave this class; subscribers receive the finished
        /// WebDialogSpec.
        /// </summary>
        public event OpenWebDialogEventHandler OpenWebDialogEvent;

        private void RaiseOpenDialogEvent(WebDialogSpec webDialogSpec)
        {
            // With no subscriber the dialog is dropped without error.
            if(OpenWebDialogEvent != null)
            {
                OpenWebDialogEvent(webDialogSpec);
            }
        }

        /// <summary>
        /// Raised only from CheckForError when the Graph API reports an expired token.
        /// </summary>
        public event ApplicationLogic.EmptyEventHandler AccessTokenExpiredEvent;
        private void RaiseAccessTokenExpiredEvent()
        {
            if (AccessTokenExpiredEvent != null)
            {
                AccessTokenExpiredEvent();
            }
        }

        internal void ClearLogin()
        {
            // Clears the token, expiry, profile id, name and avatar path, but keeps the email and
            // the shared marker.
            _facebookState.ClearLoggedInState();
        }

        /// <summary>
        /// Logging out might not be so clear-cut.
        /// 1) You might need to stay logged-in through the website for the application
        ///    to continue sharing new tracks
        /// 2) Logging out may have implications if you have given rights to control your 
        ///    entire wall/account. 'Who can see content posted by you in the future: Friends'. 
        ///    If this is the case maybe we don't want to log out of the application because
        ///    it may post details into someone else's wall.
        /// </summary>
        public string GetLogoutUrl()
        {
            // The current access token goes in the query, and after logout the browser is sent to
            // RedirectUrl.
            return "https://www.facebook.com/logout.php?next=" + Utils.URLEncode(RedirectUrl) + "&access_token=" + _facebookState.GetAccessToken();
        }

        private string BuildBasicDataUrl()
        {
            // Asks for id, email, name and picture, with commas encoded as %2C. The token is
            // appended last so FetchBasicData can cut it off the logged URL by splitting on
            // "&access_token=".
            return FacebookGraphUrlRoot + "me?fields=id%2Cemail%2Cname%2Cpicture&access_token=" + _facebookState.GetAccessToken();
        }

        #region Wrappers

        /// <summary>
        /// These properties, for IThirdPartyAPILoginManager, read straight from the stored state
        /// through the matching Get methods.
        /// </summary>
        public string DisplayName => GetUsersName();
        public string GetUsersName()
        {
            return _facebookState.GetProfileName();
        }

        public string Email => GetUsersEmailAddress();
        public string GetUsersEmailAddress()
        {
            return _facebookState.GetProfileEmailAddress();
        }

        public string Id => GetUserId();
        public string GetUserId()
        {
            return _facebookState.GetProfileId();
        }

        public string AvatarPath => GetUserAvatarPath();
        public string GetUserAvatarPath()
        {
            if (IsConnected())
            {
                // A path that is empty or points to a deleted file is dropped and the profile is
                // fetched again, which costs a network call on this read.
                if (string.IsNullOrEmpty(_facebookState.ProfileAvatarPath) || !File.Exists(_facebookState.ProfileAvatarPath))
                {
                    _facebookState.ProfileAvatarPath = null;
                    // If the fetch fails, the path stays null and the check below returns null.
                    FetchBasicData();
                }
            }

            // Reached also when not connected, in which case any stored path is returned without
            // checking that the file exists.
            if (string.IsNullOrEmpty(_facebookState.ProfileAvatarPath))
            {
                return null;
            }

            return _facebookState.ProfileAvatarPath;
        }

        #endregion
        /// <summary>
        /// Returns the deserialized error when the reply has an "error" property and null
        /// otherwise; the caller treats any non-null result as a failure.
        /// </summary>
        private FacebookRequestError CheckForError(JObject responseObject)
        {
            var errorToken = responseObject["error"];
            if (errorToken != null)
            {
                // ToObject maps JSON keys onto properties by name, which is why
                // FacebookRequestError uses the lowercase Graph API key names.
                var error = errorToken.ToObject<FacebookRequestError>();
                // Any error object is returned, so FetchBasicData stops; only code 190 with subcode
                // 463, an expired token, also raises the expired event.
                if (error != null && error.code == 190 && error.error_subcode == 463)  // See https://developers.facebook.com/docs/authentication/server-side/#expiredtokens for expired tokens
                {
                    RaiseAccessTokenExpiredEvent();
                }
                return error;
            }

            return null;
        }

        private bool FetchBasicData()
        {
            LogWriter.Debug("Fetching basic profile data");
            // Without a token there is nothing to authorise the Graph call, so it returns false
            // without a request.
            if (_facebookState.GetAccessToken() != null)
            {
                string getBasicDataUrl = BuildBasicDataUrl();
                // Logs only the part before the token, so the token never reaches the log.
                LogWriter.Debug(string.Format("Fetching from URL[{0}]", getBasicDataUrl.Split(new[] { "&access_token=" }, StringSplitOptions.None)[0]));
                try
                {
                    var client = new WebClientExImpl();
                    // Only WebException is caught below, so a reply that is not a JSON object
                    // leaves this method as an exception from ParseJson.
                    var result = JSONHelper.ParseJson(client.DownloadString(getBasicDataUrl));
                    var error = CheckForError(result);
                    // An error reply leaves the stored profile fields unchanged.
                    if (error != null)
                    {
                        return false;
                    }
                    var id = (string)result["id"];
                    var name = (string)result["name"];
                    // PermissionsScope holds "email", so this reads the email field; it is null
                    // when the user declined that permission.
                    var email = (string)result[PermissionsScope];

                    _facebookState.SetProfileId(id);
                    _facebookState.SetProfileName(name);
                    _facebookState.SetProfileEmail(email);
                    LogWriter.Debug(string.Format("Got ID[{0}] Name[{1}] Email[{2}]", id, name, email));
                    var avatarUrl = GetProfilePictureUrl();
                    // The avatar URL depends on the id stored just above; the value returned by
                    // CacheAvatar becomes the stored avatar path, saved in the temp folder under a
                    // fixed file name.
                    _facebookState.ProfileAvatarPath = CacheAvatar(client, avatarUrl, Path.Combine(_tempFilePath, "facebookAvatar.jpg"));
                    return true;
                }
                catch (WebException)
                {
                    // Network failures report false rather than throw, and fields already written
                    // above keep their new values.
                    return false;
                }
            }

            LogWriter.Debug("Can't fetch, no access token");
            return false;
        }

        internal FacebookLoginResult PerformLogin(string responseData)
        {
            LogWriter.Debug("Performing Facebook Login from response data");
            // The redirect data is parsed as a query string whose keys and values may still be
            // URL-encoded, hence the decoding below.
            var responseParams = Utils.ParseQueryString(responseData);

            if (LogWriter.IsDebugEnabled)
            {
                foreach (var key in responseParams.AllKeys)
                {
                    var decodedKey = Utils.URLDecode(key);
                    // The token value is masked with *** so it is never written to the log, even
                    // at debug level.
                    LogWriter.Debug(string.Format("Key[{0}] Value[{1}]", decodedKey, decodedKey == "access_token" ? "***" : Utils.URLDecode(responseParams[key])));
                }
            }

            // Only the state is URL-decoded before comparison, because it is compared with the raw
            // random string this instance generated.
            var state = Utils.URLDecode(responseParams["state"]);
            var accessToken = responseParams["access_token"];
            var expires = responseParams["expires_in"];
            LogWriter.Debug(string.Format("State[{0}] AccessToken[{1}] Expires[{2}]", state, accessToken != null ? "***" : null, expires));

            // All three values must be present; a response missing any of them fails without
            // touching stored state.
            if (state != null && accessToken != null && expires != null)
            {
                // A state from another instance or another login attempt fails here, so the login
                // must be finished by the manager that built the URL.
                if (state.Equals(GetAuthCodeRequestState()))
                {
                    LogWriter.Debug("SUCCESS AccessToken [***] Expires [" + expires + "]");
                    // The token is stored first because FetchBasicData reads it to build the Graph
                    // request.
                    if (RegisterAccessToken(accessToken, expires) && FetchBasicData())
                    {
                        LogWriter.Debug("Hello, " + GetUsersName());
                        if (string.IsNullOrEmpty(GetUsersEmailAddress()))
                        {
                            // Missing email is treated as a failed login: the flag makes the next
                            // login URL re-request the permission, and ClearLogin drops the
                            // just-stored token and profile.
                            _emailPermsDeclinedByUser = true;
                            ClearLogin();
                            return new FacebookLoginResult
                            {
                                LoginSuccessful = false,
                                ErrorCode = "MissingEmail"
                            };
                        }

                        // A complete login clears the flag so later login URLs no longer force a
                        // re-request.
                        _emailPermsDeclinedByUser = false;
                        return new FacebookLoginResult
                        {
                            LoginSuccessful = true
                        };
                    }

                    // Reached when the expiry is not a number or the profile fetch failed.
                    LogWriter.Debug("Failed getting basic data");
                    return new FacebookLoginResult
                    {
                        LoginSuccessful = false
                    };
                }
                else
                {
                    // Logs both the received and the expected state value.
                    LogWriter.Debug("Invalid AuthState[" + state + "] should be [" + GetAuthCodeRequestState() + "]");
                    return new FacebookLoginResult
                    {
                        LoginSuccessful = false
                    };
                }
            }
            else
            {
                LogWriter.Debug("authState, accessToken or expires ARE NULL");
                return new FacebookLoginResult
                {
                    LoginSuccessful = false
                };
            }
        }

        /// <summary>
        /// A cheaper check than PerformLogin: it only looks for the three keys and does not
        /// validate the state, the token or the expiry.
        /// </summary>
        public bool LoginIsLikely(string responseData)
        {
            var responseParams = Utils.ParseQueryString(responseData);
            return responseParams.AllKeys.Contains("state") && responseParams.AllKeys.Contains("access_token") && responseParams.AllKeys.Contains("expires_in");
        }

        public void SaveState()
        {
            LogWriter.Debug("Saving Facebook state");
            // Nothing in this class writes the state except this call, so login, profile and
            // shared-marker changes persist only when a caller invokes it.
            _dataAccessManager.SaveFacebookState(_facebookState);
        }
    }

    /// <summary>
    /// ErrorCode is set only to "MissingEmail" by PerformLogin; other failures leave it null.
    /// </summary>
    class FacebookLoginResult
    {
        public bool LoginSuccessful { get; set; }
        public string ErrorCode { get; set; }
    }

    /// <summary>
    /// Target of CheckForError's ToObject call; the lowercase property names must match the Graph
    /// API error keys.
    /// </summary>
    class FacebookRequestError
    {
        //     {
        //         "error": {
        //             "message": "(#190) Error validating access token: Session has expired on Thursday, 13-Dec-12 21:00:00 PST. The current time is Thursday, 13-Dec-12 21:02:38 PST.",
        //             "type": "OAuthException",
        //             "code": 190,
        //             "error_subcode": 463, 
        //             "fbtrace_id": "FgztL0e+VVL"
        //         }
        //     }
        public string message { get; set; }
        public string type { get; set; }
        /// <summary>
        /// CheckForError treats code 190 together with error_subcode 463 as an expired token; a
        /// missing subcode deserialises to 0.
        /// </summary>
        public int code { get; set; }
        public int error_subcode { get; set; }
        public string fbtrace_id { get; set; }
    }
}
