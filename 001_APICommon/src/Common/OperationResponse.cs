namespace APICommon.Common
{
    /// <summary>
    /// Answer of an API operation: whether it succeeded and a message. For the application profile
    /// update the message carries the piggybacked server data as XML (ProfileUpdatePiggybackResponse).
    /// </summary>
    public class OperationResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public override string ToString()
        {
            return string.Format("OperationResponse Success[{0}] Message[{1}]", Success, Message);
        }
    }
}
