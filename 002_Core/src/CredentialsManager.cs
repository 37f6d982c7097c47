using Core.DataAccess;
using log4net;
using System;
using System.Linq;
using System.Reflection;

namespace Core
{
    /// <summary>
    /// Keeps store logins per wallet key, encrypted, in the keyed object storage. Initialise must run
    /// before any other call.
    /// </summary>
    public static class CredentialsManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string StorageKeyPrefix = "Credentials_";

        private static DataAccessManager _dataAccessManager;

        public static void Initialise(DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;
        }

        /// <summary>
        /// The stored credentials of the wallet key, or null when there are none.
        /// </summary>
        public static CredentialsModel GetCredentials(string walletKey)
        {
            return _dataAccessManager.RetrieveObject<CredentialsModel>(StorageKeyPrefix + walletKey, EncryptionHelper.SecretKey);
        }

        /// <summary>
        /// Information on the store whose datasource configuration uses the wallet key; null when no
        /// configuration does.
        /// </summary>
        public static CredentialsWalletInfo GetWalletInfo(string walletKey)
        {
            var config = _dataAccessManager.LoadTrackDatasourceConfigs()
                .FirstOrDefault(c => c != null && string.Equals(c.AuthenticationCredentialsWalletKey, walletKey, StringComparison.Ordinal));
            if (config == null)
            {
                LogWriter.Debug("No datasource uses wallet key [" + walletKey + "]");
                return null;
            }
            return new CredentialsWalletInfo
            {
                WalletKey = walletKey,
                Label = config.Label,
                Description = config.Description,
                Domain = config.BaseDatasourceDomain
            };
        }

        public static bool UpdateCredentials(string walletKey, string username, string password)
        {
            LogWriter.Debug("Updating credentials for wallet key [" + walletKey + "]");
            return _dataAccessManager.StoreObject(new CredentialsModel(username, password), StorageKeyPrefix + walletKey, EncryptionHelper.SecretKey);
        }

        public static bool RemoveCredentials(string walletKey)
        {
            LogWriter.Debug("Removing credentials for wallet key [" + walletKey + "]");
            return _dataAccessManager.StoreObject<CredentialsModel>(null, StorageKeyPrefix + walletKey, EncryptionHelper.SecretKey);
        }
    }
}
