namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// Outcome of turning a sign-in reply into tokens and a profile. ErrorCode is never null
    /// (callers compare it with Equals); "MissingEmail" means the service gave no email address.
    /// </summary>
    public class AuthenticationResult
    {
        public bool Successful { get; set; }

        public string ErrorCode { get; set; } = string.Empty;
    }
}
