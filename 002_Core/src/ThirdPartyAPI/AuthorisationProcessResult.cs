namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// Processed says the navigated URL was the sign-in redirect (so the dialog can close);
    /// Authorised says the service accepted the sign-in.
    /// </summary>
    public class AuthorisationProcessResult
    {
        public bool Processed { get; set; }

        public bool Authorised { get; set; }
    }
}
