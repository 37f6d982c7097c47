/*
 * Holds one notification: its type, its text and a timestamp read from the local clock when the
 * two-argument constructor runs; the empty constructor leaves every property at its default.
 */
using System;

namespace Core.Notifications
{
	[Serializable]
	public class NotificationMessage
	{
		public DateTime MessageTime { get; set; }
		public NotificationMessageType MessageType { get; set; }
		public string Message { get; set; }

		public NotificationMessage() { }

		public NotificationMessage(NotificationMessageType type, string message)
		{
			this.MessageTime = DateTime.Now;
			this.MessageType = type;
			this.Message = message;
		}
	}
}
