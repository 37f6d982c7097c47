/*
 * Shows one InAppMessage: the Load handler fills in the content link and adds one button per
 * action. Marking the message read and reporting an action both go through ApplicationLogic.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace Sollavan
{
	/// <summary>
	/// A message from the server: its page opens in the browser from the link, and each of its
	/// action buttons opens that button's address. The message is marked read when shown and
	/// the button pressed is reported as the action taken.
	/// </summary>
	public class InAppMessageGUI : Form
	{
		private readonly ApplicationLogic _applicationController;
		private readonly InAppMessage _message;

		private Label MessageLabel;
		private LinkLabel ContentLink;
		private FlowLayoutPanel ActionButtonsPanel;
		private Button CloseMessageButton;

		public InAppMessageGUI(ApplicationLogic applicationController, InAppMessage message)
		{
			_applicationController = applicationController;
			_message = message;
			InitializeComponent();
		}

		private void InAppMessageGUILoad(object sender, EventArgs e)
		{
			ContentLink.Text = _message.ContentUrl ?? "";
			// A null or empty ContentUrl hides the link rather than showing an empty one.
			ContentLink.Visible = !string.IsNullOrEmpty(_message.ContentUrl);

			if (_message.ActionButtons != null)
			{
				foreach (var action in _message.ActionButtons)
				{
					var button = new Button { Text = action.Label, AutoSize = true, Tag = action };
					button.Click += ActionButtonClick;
					ActionButtonsPanel.Controls.Add(button);
				}
			}

			// This runs on Load, so a message counts as read once shown, whether or not any button
			// is pressed.
			_applicationController.MarkInAppMessageRead(_message);
		}

		private void ContentLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			NetworkHelper.OpenURLInBrowser(_message.ContentUrl);
		}

		private void ActionButtonClick(object sender, EventArgs e)
		{
			var action = (InAppMessageActionButton)((Button)sender).Tag;
			// The action is recorded by its label before anything opens. One without an address is
			// still recorded and closes the window.
			_applicationController.MarkInAppMessageActionTaken(_message, action.Label);
			if (!string.IsNullOrEmpty(action.Url))
			{
				NetworkHelper.OpenURLInBrowser(action.Url);
			}
			Close();
		}

		private void CloseMessageButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			MessageLabel = new Label { Text = "There is a new message for you:", Location = new Point(12, 12), AutoSize = true };
			ContentLink = new LinkLabel { Location = new Point(12, 35), Size = new Size(460, 40) };
			ContentLink.LinkClicked += ContentLinkClicked;
			ActionButtonsPanel = new FlowLayoutPanel { Location = new Point(12, 80), Size = new Size(460, 35) };
			CloseMessageButton = new Button { Text = "Close", Location = new Point(397, 125), Size = new Size(75, 23) };
			CloseMessageButton.Click += CloseMessageButtonClick;

			CancelButton = CloseMessageButton;
			ClientSize = new Size(484, 158);
			Controls.AddRange(new Control[] { MessageLabel, ContentLink, ActionButtonsPanel, CloseMessageButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "InAppMessageGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Message";
			Load += new EventHandler(InAppMessageGUILoad);
		}
	}
}
