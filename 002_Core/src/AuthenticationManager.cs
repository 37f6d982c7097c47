using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Logs a datasource's content fetcher in to its store before fetching, once per background
    /// job: a successful login is remembered until ClearAuthenticationSessions is called when the
    /// job finishes.
    /// </summary>
    public static class AuthenticationManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object SessionsLock = new object();
        private static readonly Dictionary<ContentFetcher, HashSet<string>> AuthenticatedSessions = new Dictionary<ContentFetcher, HashSet<string>>();

        /// <summary>
        /// Posts the authentication parameters to the URL through the fetcher (so its cookies hold
        /// the session), with __USERNAME__ and __PASSWORD__ replaced by the credentials. True when
        /// the response contains the success criteria, or when this fetcher is already logged in
        /// at the URL in the current session.
        /// </summary>
        public static bool Authenticate(ContentFetcher contentFetcher, string authenticationUrl,
            List<SerializableKeyValuePair<string, string>> authenticationHeaders,
            List<SerializableKeyValuePair<string, string>> authenticationParameters,
            CredentialsModel credentials, string successCriteria)
        {
            lock (SessionsLock)
            {
                HashSet<string> urls;
                if (AuthenticatedSessions.TryGetValue(contentFetcher, out urls) && urls.Contains(authenticationUrl))
                {
                    LogWriter.Debug("Already authenticated at [" + authenticationUrl + "]");
                    return true;
                }
            }

            var parameters = new NameValueCollection();
            if (authenticationParameters != null)
            {
                foreach (var parameter in authenticationParameters)
                {
                    var value = parameter.Value ?? string.Empty;
                    value = value.Replace("__USERNAME__", credentials.Username ?? string.Empty);
                    value = value.Replace("__PASSWORD__", credentials.Password ?? string.Empty);
                    parameters.Add(parameter.Key, value);
                }
            }

            if (authenticationHeaders != null)
                contentFetcher.AddHeaders(authenticationHeaders);

            LogWriter.Info("Authenticating at [" + authenticationUrl + "] Username[" + credentials.Username + "]");
            var response = contentFetcher.Authenticate(authenticationUrl, parameters);
            // The login is not repeated before each later fetch of this fetcher.
            contentFetcher.ClearAuthentication();

            var authenticated = !string.IsNullOrEmpty(response)
                && (string.IsNullOrEmpty(successCriteria) || response.Contains(successCriteria));
            LogWriter.Info("Authentication at [" + authenticationUrl + "] Successful[" + authenticated + "]");

            if (authenticated)
            {
                lock (SessionsLock)
                {
                    if (!AuthenticatedSessions.ContainsKey(contentFetcher))
                        AuthenticatedSessions.Add(contentFetcher, new HashSet<string>());
                    AuthenticatedSessions[contentFetcher].Add(authenticationUrl);
                }
            }

            return authenticated;
        }

        /// <summary>
        /// Forgets every login, so the next fetch that needs one logs in again.
        /// </summary>
        public static void ClearAuthenticationSessions()
        {
            lock (SessionsLock)
            {
                LogWriter.Debug("Clearing [" + AuthenticatedSessions.Count + "] authentication sessions");
                AuthenticatedSessions.Clear();
            }
            SessionManager.ClearSessionKeys();
        }
    }
}
