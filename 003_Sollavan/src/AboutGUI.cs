using System;
using System.Drawing;
using System.Windows.Forms;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// The program's version and the detailed version information Core collected at startup
	/// (profile and instance ids, library and store configuration versions).
	/// </summary>
	public class AboutGUI : Form
	{
		private Label ProductLabel;
		private Label VersionLabel;
		private TextBox VersionDetails;
		private Button OkButton;

		public AboutGUI()
		{
			InitializeComponent();
		}

		private void AboutGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.AboutApp);

			ProductLabel.Text = Application.ProductName;
			VersionLabel.Text = "Version " + ApplicationLogic.GetCodeVersion();
			// The collected text separates its lines with \n only, which a TextBox does not break on.
			VersionDetails.Text = ApplicationLogic.DetailedVersionInformation.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
		}

		private void OkButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			ProductLabel = new Label { Location = new Point(12, 12), AutoSize = true, Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold) };
			VersionLabel = new Label { Location = new Point(12, 40), AutoSize = true };
			VersionDetails = new TextBox { Location = new Point(12, 65), Size = new Size(360, 200), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
			OkButton = new Button { Text = "Ok", Location = new Point(297, 275), Size = new Size(75, 23) };
			OkButton.Click += OkButtonClick;

			AcceptButton = OkButton;
			CancelButton = OkButton;
			ClientSize = new Size(384, 308);
			Controls.AddRange(new Control[] { ProductLabel, VersionLabel, VersionDetails, OkButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AboutGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "About";
			Load += new EventHandler(AboutGUILoad);
		}
	}
}
