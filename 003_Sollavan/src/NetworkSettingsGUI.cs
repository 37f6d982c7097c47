using System;
using System.Drawing;
using System.Windows.Forms;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// Proxy settings. They are stored on Save; MainGUI reads NetworkSettingsChanged and then
	/// sets the proxy up.
	/// </summary>
	public class NetworkSettingsGUI : Form
	{
		private readonly ApplicationLogic _applicationController;

		private CheckBox UseProxy;
		private Label ProxyAddressLabel;
		private TextBox ProxyAddress;
		private Label ProxyUsernameLabel;
		private TextBox ProxyUsername;
		private Label ProxyPasswordLabel;
		private TextBox ProxyPassword;
		private Button SaveButton;
		private Button CancelNetworkButton;

		public bool NetworkSettingsChanged { get; private set; }

		public NetworkSettingsGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void NetworkSettingsGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.NetworkSettings);

			var settings = _applicationController.GetApplicationSettings();
			UseProxy.Checked = settings.UseProxy;
			ProxyAddress.Text = settings.ProxyAddress ?? "";
			ProxyUsername.Text = settings.ProxyUsername ?? "";
			ProxyPassword.Text = settings.ProxyPassword ?? "";
			UpdateProxyControls();
		}

		private void UpdateProxyControls()
		{
			ProxyAddress.Enabled = UseProxy.Checked;
			ProxyUsername.Enabled = UseProxy.Checked;
			ProxyPassword.Enabled = UseProxy.Checked;
		}

		private void UseProxyCheckedChanged(object sender, EventArgs e)
		{
			UpdateProxyControls();
		}

		private void SaveButtonClick(object sender, EventArgs e)
		{
			if (UseProxy.Checked && ProxyAddress.Text.Trim().Length == 0)
			{
				GUIHelper.ShowMessage("Proxy", "Please enter the address of the proxy.", MessageType.Exclamation, MessageButtons.Ok);
				return;
			}

			var settings = _applicationController.GetApplicationSettings();
			string address = ProxyAddress.Text.Trim();
			string username = ProxyUsername.Text.Trim();
			string password = ProxyPassword.Text;

			NetworkSettingsChanged = settings.UseProxy != UseProxy.Checked
				|| (settings.ProxyAddress ?? "") != address
				|| (settings.ProxyUsername ?? "") != username
				|| (settings.ProxyPassword ?? "") != password;

			if (NetworkSettingsChanged)
			{
				settings.UseProxy = UseProxy.Checked;
				settings.ProxyAddress = address;
				settings.ProxyUsername = username;
				settings.ProxyPassword = password;
				_applicationController.SetAndSaveApplicationSettings(settings);
			}
			Close();
		}

		private void CancelNetworkButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			UseProxy = new CheckBox { Text = "Connect through a proxy", Location = new Point(12, 12), AutoSize = true };
			UseProxy.CheckedChanged += UseProxyCheckedChanged;
			ProxyAddressLabel = new Label { Text = "Address:", Location = new Point(12, 43), AutoSize = true };
			ProxyAddress = new TextBox { Location = new Point(100, 40), Size = new Size(230, 20) };
			ProxyUsernameLabel = new Label { Text = "User name:", Location = new Point(12, 69), AutoSize = true };
			ProxyUsername = new TextBox { Location = new Point(100, 66), Size = new Size(230, 20) };
			ProxyPasswordLabel = new Label { Text = "Password:", Location = new Point(12, 95), AutoSize = true };
			ProxyPassword = new TextBox { Location = new Point(100, 92), Size = new Size(230, 20), UseSystemPasswordChar = true };
			SaveButton = new Button { Text = "Save", Location = new Point(174, 125), Size = new Size(75, 23) };
			SaveButton.Click += SaveButtonClick;
			CancelNetworkButton = new Button { Text = "Cancel", Location = new Point(255, 125), Size = new Size(75, 23) };
			CancelNetworkButton.Click += CancelNetworkButtonClick;

			AcceptButton = SaveButton;
			CancelButton = CancelNetworkButton;
			ClientSize = new Size(342, 158);
			Controls.AddRange(new Control[] { UseProxy, ProxyAddressLabel, ProxyAddress, ProxyUsernameLabel, ProxyUsername, ProxyPasswordLabel, ProxyPassword, SaveButton, CancelNetworkButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "NetworkSettingsGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Network settings";
			Load += new EventHandler(NetworkSettingsGUILoad);
		}
	}
}
