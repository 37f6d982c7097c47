using System;
using System.Drawing;
using System.Windows.Forms;
using Core;

namespace Sollavan
{
	/// <summary>
	/// Applies a fix support gave out as a code. The fix runs as a background job; its progress
	/// lines arrive through FixActionEvent on the job thread and are appended to the box.
	/// MainGUI keeps one instance, so the lines of the last run stay until the next one starts.
	/// </summary>
	public class ApplyFixGUI : Form
	{
		private delegate void FixActionCallback(FixActionCode code, string message);

		private readonly ApplicationLogic _applicationController;

		private Label CodeLabel;
		private TextBox FixCode;
		private Button ApplyButton;
		private TextBox FixProgress;
		private Button CloseFixButton;

		public ApplyFixGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
			_applicationController.FixActionEvent += ApplicationControllerFixAction;
		}

		private void ApplyButtonClick(object sender, EventArgs e)
		{
			if (FixCode.Text.Trim().Length == 0)
			{
				GUIHelper.ShowMessage("Apply fix", "Please enter the fix code support gave you.", MessageType.Exclamation, MessageButtons.Ok);
				return;
			}

			// False means another job is running; the job manager has already said so.
			if (_applicationController.ApplyFix(FixCode.Text.Trim()))
			{
				ApplyButton.Enabled = false;
			}
		}

		private void ApplicationControllerFixAction(FixActionCode code, string message)
		{
			if (InvokeRequired)
			{
				FixActionCallback d = ApplicationControllerFixAction;
				BeginInvoke(d, code, message);
				return;
			}

			if (code == FixActionCode.Started)
			{
				FixProgress.Clear();
			}
			FixProgress.AppendText(message);
			if (code == FixActionCode.Finished)
			{
				ApplyButton.Enabled = true;
			}
		}

		private void CloseFixButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_applicationController.FixActionEvent -= ApplicationControllerFixAction;
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			CodeLabel = new Label { Text = "Fix code:", Location = new Point(12, 15), AutoSize = true };
			FixCode = new TextBox { Location = new Point(80, 12), Size = new Size(200, 20) };
			ApplyButton = new Button { Text = "Apply", Location = new Point(290, 10), Size = new Size(75, 23) };
			ApplyButton.Click += ApplyButtonClick;
			FixProgress = new TextBox { Location = new Point(12, 42), Size = new Size(353, 150), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
			CloseFixButton = new Button { Text = "Close", Location = new Point(290, 202), Size = new Size(75, 23) };
			CloseFixButton.Click += CloseFixButtonClick;

			AcceptButton = ApplyButton;
			CancelButton = CloseFixButton;
			ClientSize = new Size(377, 235);
			Controls.AddRange(new Control[] { CodeLabel, FixCode, ApplyButton, FixProgress, CloseFixButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ApplyFixGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Apply fix";
		}
	}
}
