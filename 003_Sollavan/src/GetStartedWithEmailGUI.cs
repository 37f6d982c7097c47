using System;
using System.Drawing;
using System.Windows.Forms;
using Core;

namespace Sollavan
{
	/// <summary>
	/// Sign-in with an email address: the user asks for a login code, the server sends it to that
	/// address, and the code typed back logs the program in. Both steps run as background jobs
	/// whose finished events arrive on the job's thread, so they are marshalled with Invoke.
	/// </summary>
	public class GetStartedWithEmailGUI : Form
	{
		private readonly ApplicationLogic _applicationController;
		private Label EmailLabel;
		private TextBox EmailTextbox;
		private Button SendCodeButton;
		private Label CodeLabel;
		private TextBox CodeTextbox;
		private Button LoginButton;
		private Label StatusLabel;
		private Button CloseButton;

		public GetStartedWithEmailGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
			_applicationController.GenerateLoginCodeFinishedEvent += GenerateLoginCodeFinished;
			_applicationController.LoginWithEmailFinishedEvent += LoginWithEmailFinished;
		}

		/// <summary>
		/// MainGUI keeps one instance and shows it again, so it is brought up to date on every showing.
		/// </summary>
		private void GetStartedWithEmailGUIVisibleChanged(object sender, EventArgs e)
		{
			if (!Visible)
			{
				return;
			}
			CodeTextbox.Text = "";
			StatusLabel.Text = "Enter your email address and we'll send you a login code.";
			SetCodeStepEnabled(false);
			SendCodeButton.Enabled = true;
		}

		private void SetCodeStepEnabled(bool enabled)
		{
			CodeLabel.Enabled = enabled;
			CodeTextbox.Enabled = enabled;
			LoginButton.Enabled = enabled;
		}

		private void SendCodeButtonClick(object sender, EventArgs e)
		{
			if (_applicationController.GenerateLoginCodeFromEmailAddress(EmailTextbox.Text.Trim()))
			{
				SendCodeButton.Enabled = false;
				StatusLabel.Text = "Requesting a login code..";
			}
			else
			{
				StatusLabel.Text = "Please enter a valid email address (or wait for the current job to finish).";
			}
		}

		private void GenerateLoginCodeFinished(GenerateLoginCodeFromEmailResponse result)
		{
			// The answer may come after the window was closed.
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => GenerateLoginCodeFinished(result)));
				return;
			}

			SendCodeButton.Enabled = true;
			if (result != null && result.Successful)
			{
				StatusLabel.Text = string.IsNullOrEmpty(result.Message) ? "A login code has been sent to your email address." : result.Message;
				SetCodeStepEnabled(true);
				CodeTextbox.Focus();
			}
			else
			{
				StatusLabel.Text = "Could not send a login code" + (result != null && !string.IsNullOrEmpty(result.Message) ? ": " + result.Message : ".");
			}
		}

		private void LoginButtonClick(object sender, EventArgs e)
		{
			if (_applicationController.LoginWithEmailAddress(EmailTextbox.Text.Trim(), CodeTextbox.Text.Trim()))
			{
				LoginButton.Enabled = false;
				StatusLabel.Text = "Logging in..";
			}
			else
			{
				StatusLabel.Text = "Please enter the email address and the code you were sent.";
			}
		}

		private void LoginWithEmailFinished(bool result)
		{
			// The answer may come after the window was closed.
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => LoginWithEmailFinished(result)));
				return;
			}

			LoginButton.Enabled = true;
			if (result)
			{
				StatusLabel.Text = "You are logged in.";
				Close();
			}
			else
			{
				// A failed login holds further attempts back for a while (ApplicationLogic's throttle).
				StatusLabel.Text = "That code was not accepted. Check it, or request a new one and try again in a minute.";
			}
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			EmailLabel = new Label { Text = "Email address:", Location = new Point(12, 15), AutoSize = true };
			EmailTextbox = new TextBox { Location = new Point(110, 12), Width = 220 };
			SendCodeButton = new Button { Text = "Send code", Location = new Point(340, 10), Width = 90 };
			CodeLabel = new Label { Text = "Login code:", Location = new Point(12, 49), AutoSize = true };
			CodeTextbox = new TextBox { Location = new Point(110, 46), Width = 220 };
			LoginButton = new Button { Text = "Log in", Location = new Point(340, 44), Width = 90 };
			StatusLabel = new Label { Location = new Point(12, 80), Size = new Size(418, 40) };
			CloseButton = new Button { Text = "Close", Location = new Point(340, 125), Width = 90, DialogResult = DialogResult.Cancel };

			SendCodeButton.Click += SendCodeButtonClick;
			LoginButton.Click += LoginButtonClick;
			CloseButton.Click += CloseButtonClick;

			SuspendLayout();
			ClientSize = new Size(442, 160);
			Controls.AddRange(new Control[] { EmailLabel, EmailTextbox, SendCodeButton, CodeLabel, CodeTextbox, LoginButton, StatusLabel, CloseButton });
			AcceptButton = SendCodeButton;
			CancelButton = CloseButton;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Get started with email";
			VisibleChanged += GetStartedWithEmailGUIVisibleChanged;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
