namespace APICommon.Common
{
    /// <summary>
    /// Outcome of sending an application report; Message is shown to the user.
    /// </summary>
    public class SendCrashReportResult
    {
        public bool Successful { get; set; }

        public string Message { get; set; }
    }
}
