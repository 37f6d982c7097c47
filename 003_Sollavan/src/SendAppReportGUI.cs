/*
 * Checks the email address and description with SufficientApplicationReportContextInfo, then
 * starts SendApplicationReportAsync and waits for the finished event. The handler is attached on
 * Load and detached on FormClosed, so a closed form gets no result. While the upload runs, the
 * inputs and Send are disabled. The result handler first moves itself onto the UI thread, then
 * either closes the form or re-enables the inputs for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace Sollavan
{
	/// <summary>
	/// Sends an application report (logs and settings) to support with the user's email
	/// address and a description of the problem. The upload runs as a background job; its
	/// result arrives through SendAppReportFinishedEvent on the job thread.
	/// </summary>
	public class SendAppReportGUI : Form
	{
		/// <summary>
		/// Matches the result handler's signature, so the handler can be passed to BeginInvoke.
		/// </summary>
		private delegate void ReportFinishedCallback(SendCrashReportResult result);

		private readonly ApplicationLogic _applicationController;

		private Label EmailLabel;
		private TextBox EmailAddress;
		private Label DescriptionLabel;
		private TextBox ProblemDescription;
		private Button SendButton;
		private Button CancelReportButton;

		public SendAppReportGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void SendAppReportGUILoad(object sender, EventArgs e)
		{
			EmailAddress.Text = _applicationController.GetApplicationSettings().EmailAddress ?? "";
			// Paired with the removal in SendAppReportGUIFormClosed; without it the controller
			// would keep calling into a closed form.
			_applicationController.SendAppReportFinishedEvent += ApplicationControllerSendAppReportFinished;
		}

		private void SendAppReportGUIFormClosed(object sender, FormClosedEventArgs e)
		{
			_applicationController.SendAppReportFinishedEvent -= ApplicationControllerSendAppReportFinished;
		}

		private void SendButtonClick(object sender, EventArgs e)
		{
			if (!_applicationController.SufficientApplicationReportContextInfo(EmailAddress.Text.Trim(), ProblemDescription.Text.Trim()))
			{
				GUIHelper.ShowMessage("Application report", "Please enter a valid email address and describe the problem in a few words, so support can get back to you.", MessageType.Exclamation, MessageButtons.Ok);
				return;
			}

			// Disabling Send stops a second upload being started before the first result arrives.
			SendButton.Enabled = false;
			EmailAddress.Enabled = false;
			ProblemDescription.Enabled = false;
			SendButton.Text = "Sending..";
			_applicationController.SendApplicationReportAsync(EmailAddress.Text.Trim(), ProblemDescription.Text.Trim());
		}

		private void ApplicationControllerSendAppReportFinished(SendCrashReportResult result)
		{
			// InvokeRequired is true off the UI thread. BeginInvoke queues this same method on the
			// UI thread without making the job thread wait, and the queued call takes the branch
			// below.
			if (InvokeRequired)
			{
				ReportFinishedCallback d = ApplicationControllerSendAppReportFinished;
				BeginInvoke(d, result);
				return;
			}

			if (result.Successful)
			{
				GUIHelper.ShowMessage("Application report", "Your report has been sent, thank you.", MessageType.Information, MessageButtons.Ok);
				Close();
			}
			else
			{
				GUIHelper.ShowMessage("Application report", "The report could not be sent: " + result.Message, MessageType.Error, MessageButtons.Ok);
				// On failure every disabled control and the button text are put back, so the user
				// can correct the input and send again.
				SendButton.Enabled = true;
				EmailAddress.Enabled = true;
				ProblemDescription.Enabled = true;
				SendButton.Text = "Send";
			}
		}

		private void CancelReportButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			EmailLabel = new Label { Text = "Your email address:", Location = new Point(12, 15), AutoSize = true };
			EmailAddress = new TextBox { Location = new Point(130, 12), Size = new Size(300, 20) };
			DescriptionLabel = new Label { Text = "What went wrong:", Location = new Point(12, 42), AutoSize = true };
			ProblemDescription = new TextBox { Location = new Point(12, 60), Size = new Size(418, 150), Multiline = true, ScrollBars = ScrollBars.Vertical };
			SendButton = new Button { Text = "Send", Location = new Point(274, 220), Size = new Size(75, 23) };
			SendButton.Click += SendButtonClick;
			CancelReportButton = new Button { Text = "Cancel", Location = new Point(355, 220), Size = new Size(75, 23) };
			CancelReportButton.Click += CancelReportButtonClick;

			CancelButton = CancelReportButton;
			ClientSize = new Size(442, 253);
			Controls.AddRange(new Control[] { EmailLabel, EmailAddress, DescriptionLabel, ProblemDescription, SendButton, CancelReportButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SendAppReportGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Send application report";
			Load += new EventHandler(SendAppReportGUILoad);
			FormClosed += new FormClosedEventHandler(SendAppReportGUIFormClosed);
		}
	}
}
