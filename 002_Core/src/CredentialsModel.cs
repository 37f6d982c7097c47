using System;

namespace Core
{
    /// <summary>
    /// A user name and password the user keeps for one wallet key (a store login used by a
    /// datasource).
    /// </summary>
    [Serializable]
    public class CredentialsModel
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public CredentialsModel()
        {
        }

        public CredentialsModel(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public bool HasCredentials()
        {
            return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);
        }
    }
}
