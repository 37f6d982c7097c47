namespace Core
{
    /// <summary>
    /// Answer to a request for a temporary login code: whether the server sent one to the email
    /// address, and its message for the user.
    /// </summary>
    public class GenerateLoginCodeFromEmailResponse
    {
        public bool Successful { get; set; }

        public string Message { get; set; }
    }
}
