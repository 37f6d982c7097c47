using System;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Logs this app instance into the product's API and keeps the login state the server answered
    /// with. The login and purchase flags are only ever set from a login answer of the server.
    /// </summary>
    public static class SollavanApiLoginManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const int LoginTimeoutSeconds = 30;

        private static readonly object LoginLock = new object();

        public static bool IsLoggedIn { get; private set; }

        public static bool IsConnectedToAppleId { get; private set; }

        /// <summary>
        /// Purchase check: true only when the server's last login answer said so.
        /// </summary>
        public static bool IsPremium { get; private set; }

        /// <summary>
        /// Purchase check: true only when the server's last login answer said so.
        /// </summary>
        public static bool HasExtendedPermissions { get; private set; }

        private static string LoginUrl(string path)
        {
            return ApiUtils.ApiUrl("/Login" + path);
        }

        /// <summary>
        /// Asks the server to send a temporary login code to the email address.
        /// </summary>
        public static GenerateLoginCodeFromEmailResponse GenerateLoginCodeFromEmail(string emailAddress, string applicationInstanceId)
        {
            try
            {
                var request = new GenerateLoginCodeRequest { EmailAddress = emailAddress, ApplicationInstanceId = applicationInstanceId };
                var response = ApiUtils.SendRestRequest<GenerateLoginCodeRequest, GenerateLoginCodeFromEmailResponse>(LoginUrl("/GenerateCode"), "POST",
                    request, true, false, LoginTimeoutSeconds);
                return response ?? new GenerateLoginCodeFromEmailResponse { Successful = false, Message = "Empty response from server" };
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed requesting login code for email", ex);
                return new GenerateLoginCodeFromEmailResponse { Successful = false, Message = "Couldn't reach the Sollavan server, please try again later" };
            }
        }

        /// <summary>
        /// Logs in with an email address and the temporary code the server sent to it.
        /// </summary>
        public static SollavanLoginResponse LoginWithEmailAndTempLoginCode(string emailAddress, string tempLoginCode, string applicationInstanceId, long profileId)
        {
            var request = new EmailLoginRequest
            {
                EmailAddress = emailAddress,
                TempLoginCode = tempLoginCode,
                ApplicationInstanceId = applicationInstanceId,
                ProfileId = profileId,
                LoginMethod = (int)SocialLoginMethod.TempLoginCode
            };
            return Login(LoginUrl("/EmailWithCode"), request);
        }

        /// <summary>
        /// Logs in with an email address this app instance has already logged in with.
        /// </summary>
        public static SollavanLoginResponse LoginWithEmail(string emailAddress, string applicationInstanceId, long profileId, int loginMethod)
        {
            var request = new EmailLoginRequest
            {
                EmailAddress = emailAddress,
                ApplicationInstanceId = applicationInstanceId,
                ProfileId = profileId,
                LoginMethod = loginMethod
            };
            return Login(LoginUrl("/Email"), request);
        }

        /// <summary>
        /// Logs in with the identity of a connected third-party account (Facebook, Spotify, Apple Id).
        /// </summary>
        public static SollavanLoginResponse LoginWithThirdPartyAPI(string apiName, string thirdPartyId, string displayName, string emailAddress,
            string applicationInstanceId, long profileId, int loginMethod)
        {
            var request = new ThirdPartyLoginRequest
            {
                ApiName = apiName,
                ThirdPartyId = thirdPartyId,
                DisplayName = displayName,
                EmailAddress = emailAddress,
                ApplicationInstanceId = applicationInstanceId,
                ProfileId = profileId,
                LoginMethod = loginMethod
            };
            return Login(LoginUrl("/ThirdParty"), request);
        }

        private static SollavanLoginResponse Login<TRequest>(string url, TRequest request)
        {
            SollavanLoginResponse response;
            try
            {
                response = ApiUtils.SendRestRequest<TRequest, SollavanLoginResponse>(url, "POST", request, true, false, LoginTimeoutSeconds);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Login to Sollavan API failed [" + url + "]", ex);
                response = null;
            }

            if (response == null)
            {
                response = new SollavanLoginResponse { ProfileID = -1 };
            }

            ApplyLoginResponse(response);
            return response;
        }

        /// <summary>
        /// The only place the login state is set: from the server's answer. A refused or failed
        /// login leaves the instance logged out with no purchase rights.
        /// </summary>
        private static void ApplyLoginResponse(SollavanLoginResponse response)
        {
            lock (LoginLock)
            {
                var loggedIn = response.ProfileID > -1;
                IsLoggedIn = loggedIn;
                IsConnectedToAppleId = loggedIn && response.AppleIdConnected;
                IsPremium = loggedIn && response.IsPremium;
                HasExtendedPermissions = loggedIn && response.HasExtendedPermissions;
            }
            LogWriter.Info(string.Format("Sollavan API login state LoggedIn[{0}] AppleId[{1}] Premium[{2}] ExtendedPermissions[{3}]",
                IsLoggedIn, IsConnectedToAppleId, IsPremium, HasExtendedPermissions));
        }

        #region request bodies
        public class GenerateLoginCodeRequest
        {
            public string EmailAddress { get; set; }
            public string ApplicationInstanceId { get; set; }
        }

        public class EmailLoginRequest
        {
            public string EmailAddress { get; set; }
            public string TempLoginCode { get; set; }
            public string ApplicationInstanceId { get; set; }
            public long ProfileId { get; set; }
            public int LoginMethod { get; set; }
        }

        public class ThirdPartyLoginRequest
        {
            public string ApiName { get; set; }
            public string ThirdPartyId { get; set; }
            public string DisplayName { get; set; }
            public string EmailAddress { get; set; }
            public string ApplicationInstanceId { get; set; }
            public long ProfileId { get; set; }
            public int LoginMethod { get; set; }
        }
        #endregion
    }
}
