namespace APICommon.Common
{
    /// <summary>
    /// Outcome of ApiUtils.SendShortlistData; Message holds the server's reason on failure.
    /// </summary>
    public class SendShortlistDataResult
    {
        public bool Successful { get; set; }

        public string Message { get; set; }
    }
}
