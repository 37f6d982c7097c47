namespace Core
{
    /// <summary>
    /// Answer to a login with the product's API. ProfileID is -1 when the login was refused.
    /// IsPremium and HasExtendedPermissions are the server's purchase checks for the profile.
    /// </summary>
    public class SollavanLoginResponse
    {
        public int ProfileID { get; set; } = -1;

        public string DisplayName { get; set; }

        public string EmailAddress { get; set; }

        public string AccessKey { get; set; }

        public bool IsPremium { get; set; }

        public bool HasExtendedPermissions { get; set; }

        /// <summary>
        /// True when the profile is linked to an Apple Id.
        /// </summary>
        public bool AppleIdConnected { get; set; }

        public string Message { get; set; }
    }
}
