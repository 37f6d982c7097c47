/*
 * Each time the form is shown, it loads the conversation on a pool thread, and ShowMessages
 * redraws it on the UI thread. Sending also posts on a pool thread, and MessageSent reloads the
 * conversation when the send worked. Both callbacks return early once the form is disposed or has
 * no handle, because the reply can arrive after the form has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Core;
using Core.Analytics;
using Core.InAppMessaging;

namespace Sollavan
{
	/// <summary>
	/// The support chat: the conversation with the support team, oldest first, and a box to write
	/// to them. The server calls run on a worker thread and their answers are drawn with Invoke.
	/// </summary>
	public class ChatGUI : Form
	{
		private readonly string _chatUserId;
		private RichTextBox MessagesTextbox;
		private TextBox NewMessageTextbox;
		private Button SendButton;
		private Button RefreshButton;
		private Button CloseButton;
		private Label StatusLabel;

		/// <param name="chatUserId">The chat id stored once the user has chatted; empty before the
		/// first message, when the id is derived from this instance as the server expects.</param>
		public ChatGUI(string chatUserId)
		{
			// A null chat id and an empty one both fall back to the derived id.
			_chatUserId = string.IsNullOrEmpty(chatUserId) ? ChatManager.GetSafeUserId(ApplicationLogic.ApplicationInstanceId) : chatUserId;
			InitializeComponent();
		}

		/// <summary>
		/// MainGUI keeps one instance and shows it again, so it is brought up to date on every showing.
		/// </summary>
		private void ChatGUIVisibleChanged(object sender, EventArgs e)
		{
			if (!Visible)
			{
				return;
			}
			AppClient.ViewScreen(Core.Analytics.Screen.Chat);
			LoadMessages();
		}

		private void LoadMessages()
		{
			StatusLabel.Text = "Getting messages..";
			// Only ShowMessages turns this back on, so repeated clicks can't queue overlapping
			// loads.
			RefreshButton.Enabled = false;
			ThreadPool.QueueUserWorkItem(state =>
			{
				var messages = ChatManager.GetMessages(_chatUserId);
				ShowMessages(messages);
			});
		}

		private void ShowMessages(List<ChatMessage> messages)
		{
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => ShowMessages(messages)));
				return;
			}

			// The whole conversation is redrawn on each load.
			MessagesTextbox.Clear();
			foreach (var message in messages)
			{
				// A message from any sender id other than this user's is shown as from Support.
				var fromUser = message.SenderId == _chatUserId;
				// The font set before each append styles that text: the header is bold and the
				// body uses the box's own font.
				MessagesTextbox.SelectionFont = new Font(MessagesTextbox.Font, FontStyle.Bold);
				MessagesTextbox.AppendText((fromUser ? "You" : "Support") + "  " + message.Sent.ToShortDateString() + " " + message.Sent.ToShortTimeString() + Environment.NewLine);
				MessagesTextbox.SelectionFont = MessagesTextbox.Font;
				MessagesTextbox.AppendText(message.Text + Environment.NewLine + Environment.NewLine);
			}
			MessagesTextbox.ScrollToCaret();
			StatusLabel.Text = messages.Count == 0 ? "No messages yet. Write to us below." : "";
			RefreshButton.Enabled = true;
		}

		private void SendButtonClick(object sender, EventArgs e)
		{
			// Read here on the UI thread; the worker only gets the captured string.
			var text = NewMessageTextbox.Text.Trim();
			if (text.Length == 0)
			{
				return;
			}

			// MessageSent turns the button back on whether or not the message was sent.
			SendButton.Enabled = false;
			StatusLabel.Text = "Sending..";
			ThreadPool.QueueUserWorkItem(state =>
			{
				var sent = ChatManager.SendMessage(_chatUserId, text);
				MessageSent(sent);
			});
		}

		private void MessageSent(bool sent)
		{
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => MessageSent(sent)));
				return;
			}

			SendButton.Enabled = true;
			if (sent)
			{
				// The box is cleared only on success, so a message that failed stays there to be
				// sent again.
				NewMessageTextbox.Clear();
				LoadMessages();
			}
			else
			{
				StatusLabel.Text = "The message could not be sent. Please try again.";
			}
		}

		private void RefreshButtonClick(object sender, EventArgs e)
		{
			LoadMessages();
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			MessagesTextbox = new RichTextBox
			{
				Location = new Point(12, 12),
				Size = new Size(460, 260),
				ReadOnly = true,
				BackColor = SystemColors.Window,
				Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
			};
			StatusLabel = new Label { Location = new Point(12, 276), Size = new Size(460, 18), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
			NewMessageTextbox = new TextBox
			{
				Location = new Point(12, 298),
				Size = new Size(372, 50),
				Multiline = true,
				Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
			};
			SendButton = new Button { Text = "Send", Location = new Point(392, 298), Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			RefreshButton = new Button { Text = "Refresh", Location = new Point(12, 356), Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			CloseButton = new Button { Text = "Close", Location = new Point(392, 356), Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			SendButton.Click += SendButtonClick;
			RefreshButton.Click += RefreshButtonClick;
			CloseButton.Click += CloseButtonClick;

			SuspendLayout();
			ClientSize = new Size(484, 390);
			Controls.AddRange(new Control[] { MessagesTextbox, StatusLabel, NewMessageTextbox, SendButton, RefreshButton, CloseButton });
			CancelButton = CloseButton;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Chat with support";
			VisibleChanged += ChatGUIVisibleChanged;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
