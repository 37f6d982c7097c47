using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Core
{
    /// <summary>
    /// Holds the session key each store hands out, by datasource name, for preview URLs of the
    /// form SESSION[source]:url that carry a __SESSION-KEY__ token (see
    /// DatasourceManager.GetSessionPreviewUrl).
    /// </summary>
    public static class SessionManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object KeysLock = new object();
        private static readonly Dictionary<string, string> SessionKeys = new Dictionary<string, string>();

        /// <summary>
        /// The key stored for the source, or null when it has none.
        /// </summary>
        public static string GetSessionKey(string sourceName)
        {
            lock (KeysLock)
            {
                string key;
                if (SessionKeys.TryGetValue(sourceName, out key))
                    return key;
            }
            LogWriter.Debug("No session key for [" + sourceName + "]");
            return null;
        }

        public static void SetSessionKey(string sourceName, string sessionKey)
        {
            lock (KeysLock)
            {
                SessionKeys[sourceName] = sessionKey;
            }
        }

        public static void ClearSessionKeys()
        {
            lock (KeysLock)
            {
                SessionKeys.Clear();
            }
        }
    }
}
