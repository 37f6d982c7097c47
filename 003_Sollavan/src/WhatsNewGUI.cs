using System;
using System.Drawing;
using System.Windows.Forms;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// Shows the release notes (the WhatsNew.rtf file, so RTF; plain text is shown as it is); the
	/// heading names the version the user came from when there was one.
	/// </summary>
	public class WhatsNewGUI : Form
	{
		private readonly string _text;
		private readonly string _previousVersion;

		private Label HeadingLabel;
		private RichTextBox WhatsNewText;
		private Button OkButton;

		public WhatsNewGUI(string text, string previousVersion)
		{
			_text = text;
			_previousVersion = previousVersion;
			InitializeComponent();
		}

		private void WhatsNewGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.WhatsNew);

			HeadingLabel.Text = string.IsNullOrEmpty(_previousVersion)
				? "What's new in version " + ApplicationLogic.GetCodeVersion()
				: "What's new since version " + _previousVersion;
			var text = _text ?? "";
			if (text.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal))
			{
				WhatsNewText.Rtf = text;
			}
			else
			{
				WhatsNewText.Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
			}
			WhatsNewText.Select(0, 0);
		}

		private void OkButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			HeadingLabel = new Label { Location = new Point(12, 12), AutoSize = true, Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold) };
			WhatsNewText = new RichTextBox { Location = new Point(12, 38), Size = new Size(460, 300), ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Vertical };
			OkButton = new Button { Text = "Ok", Location = new Point(397, 348), Size = new Size(75, 23) };
			OkButton.Click += OkButtonClick;

			AcceptButton = OkButton;
			CancelButton = OkButton;
			ClientSize = new Size(484, 381);
			Controls.AddRange(new Control[] { HeadingLabel, WhatsNewText, OkButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "WhatsNewGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "What's new";
			Load += new EventHandler(WhatsNewGUILoad);
		}
	}
}
