namespace Core
{
    /// <summary>
    /// What the program shows of a wallet's credentials: the key, the wallet information and the
    /// user name (empty when none is stored). The password never leaves CredentialsManager this way.
    /// </summary>
    public class PublicCredentialModel
    {
        public string WalletKey { get; private set; }

        public CredentialsWalletInfo WalletInfo { get; private set; }

        public string Username { get; private set; }

        public PublicCredentialModel(string walletKey, CredentialsWalletInfo walletInfo, string username)
        {
            WalletKey = walletKey;
            WalletInfo = walletInfo;
            Username = username;
        }
    }
}
