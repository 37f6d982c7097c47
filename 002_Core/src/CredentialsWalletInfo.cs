namespace Core
{
    /// <summary>
    /// What the program can tell the user about a wallet key: the store whose datasource
    /// configuration asks for it.
    /// </summary>
    public class CredentialsWalletInfo
    {
        public string WalletKey { get; set; }

        /// <summary>
        /// The store's display label.
        /// </summary>
        public string Label { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The store's site, where the account lives.
        /// </summary>
        public string Domain { get; set; }
    }
}
