using System;

namespace Core.InAppMessaging
{
    /// <summary>
    /// One message of the support chat between a user and the support team.
    /// </summary>
    public class ChatMessage
    {
        public string MessageId { get; set; }

        /// <summary>
        /// Chat user id of the sender; the support team's messages carry the support id.
        /// </summary>
        public string SenderId { get; set; }

        public string Text { get; set; }

        public DateTime Sent { get; set; }

        public ChatMessageType Type { get; set; }

        public bool Read { get; set; }
    }
}
