namespace Core
{
    /// <summary>
    /// How a login to the product's API proves the identity: with the token of an already
    /// connected account (third-party or a known email on this device), or with a temporary login
    /// code sent to an email address.
    /// </summary>
    public enum SocialLoginMethod
    {
        Token,
        TempLoginCode
    }
}
