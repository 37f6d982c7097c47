using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using APICommon.Common;
using log4net;

namespace Core.InAppMessaging
{
    /// <summary>
    /// The support chat. A user's chat id is derived from the app instance id (so the instance id
    /// itself is never shown to the support team) and the messages go through the product's API.
    /// </summary>
    public static class ChatManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const int ChatTimeoutSeconds = 10;

        /// <summary>
        /// The unread count is asked for at most this often; in between the last answer is used.
        /// </summary>
        private static readonly TimeSpan UnreadCountRefreshInterval = TimeSpan.FromSeconds(60);

        private static readonly object CountLock = new object();
        private static int _unreadMessageCount;
        private static DateTime _unreadCountFetched = DateTime.MinValue;

        private static string ChatUrl(string path)
        {
            return ApiUtils.ApiUrl("/Chat" + path);
        }

        /// <summary>
        /// The chat id for an app instance: "sv" and the first 24 hex digits of the SHA-256 of the id.
        /// </summary>
        public static string GetSafeUserId(string applicationInstanceId)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(applicationInstanceId ?? string.Empty));
                var hex = new StringBuilder("sv");
                for (var i = 0; i < 12; i++)
                {
                    hex.Append(hash[i].ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// True when the server has a chat user for this app instance (it has chatted before).
        /// </summary>
        public static bool DoesUserExist(string applicationInstanceId)
        {
            if (!ApiUtils.ApplicationInstanceIdIsValid(applicationInstanceId))
            {
                return false;
            }
            try
            {
                var response = ApiUtils.SendRestRequest<ChatUserRequest, OperationResponse>(ChatUrl("/UserExists"), "POST",
                    new ChatUserRequest { ChatUserId = GetSafeUserId(applicationInstanceId) }, true, false, ChatTimeoutSeconds);
                return response != null && response.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Warn("Failed checking chat user: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Number of the support team's messages this instance has not read yet.
        /// </summary>
        public static int UnreadMessageCount
        {
            get
            {
                lock (CountLock)
                {
                    if (DateTime.Now - _unreadCountFetched >= UnreadCountRefreshInterval
                        && ApiUtils.ApplicationInstanceIdIsValid(ApplicationLogic.ApplicationInstanceId))
                    {
                        _unreadCountFetched = DateTime.Now;
                        try
                        {
                            _unreadMessageCount = ApiUtils.SendRestRequest<ChatUserRequest, int>(ChatUrl("/UnreadCount"), "POST",
                                new ChatUserRequest { ChatUserId = GetSafeUserId(ApplicationLogic.ApplicationInstanceId) }, true, false, ChatTimeoutSeconds);
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Warn("Failed getting unread chat message count: " + ex.Message);
                        }
                    }
                    return _unreadMessageCount;
                }
            }
        }

        /// <summary>
        /// All messages of the user's chat, oldest first; the server marks them read. Empty when
        /// the server can't be reached.
        /// </summary>
        public static List<ChatMessage> GetMessages(string chatUserId)
        {
            try
            {
                var messages = ApiUtils.SendRestRequest<ChatUserRequest, List<ChatMessage>>(ChatUrl("/Messages"), "POST",
                    new ChatUserRequest { ChatUserId = chatUserId }, true, false, ChatTimeoutSeconds) ?? new List<ChatMessage>();
                lock (CountLock)
                {
                    _unreadMessageCount = 0;
                    _unreadCountFetched = DateTime.Now;
                }
                return messages;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed getting chat messages", ex);
                return new List<ChatMessage>();
            }
        }

        /// <summary>
        /// Sends a message from the user to the support team; the server creates the chat user on
        /// the first message. True when the server stored it.
        /// </summary>
        public static bool SendMessage(string chatUserId, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            try
            {
                var response = ApiUtils.SendRestRequest<SendChatMessageRequest, OperationResponse>(ChatUrl("/Send"), "POST",
                    new SendChatMessageRequest { ChatUserId = chatUserId, Text = text }, true, false, ChatTimeoutSeconds);
                return response != null && response.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed sending chat message", ex);
                return false;
            }
        }

        /// <summary>
        /// Forgets the cached unread count at shutdown.
        /// </summary>
        public static void Cleanup()
        {
            lock (CountLock)
            {
                _unreadMessageCount = 0;
                _unreadCountFetched = DateTime.MinValue;
            }
        }

        public class ChatUserRequest
        {
            public string ChatUserId { get; set; }
        }

        public class SendChatMessageRequest
        {
            public string ChatUserId { get; set; }
            public string Text { get; set; }
        }
    }
}
