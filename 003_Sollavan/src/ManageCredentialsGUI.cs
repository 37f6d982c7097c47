using System;
using System.Drawing;
using System.Windows.Forms;
using Core;

namespace Sollavan
{
	/// <summary>
	/// User name and password kept for one store (the wallet key). The password is never shown:
	/// the box stays empty and a new one replaces the stored one on Save.
	/// </summary>
	public class ManageCredentialsGUI : Form
	{
		private readonly ApplicationLogic _applicationController;
		private readonly string _walletKey;

		private Label WalletLabel;
		private Label WalletDescription;
		private Label UsernameLabel;
		private TextBox Username;
		private Label PasswordLabel;
		private TextBox Password;
		private Button SaveButton;
		private Button RemoveButton;
		private Button CloseCredentialsButton;

		public ManageCredentialsGUI(ApplicationLogic applicationController, string walletKey)
		{
			_applicationController = applicationController;
			_walletKey = walletKey;
			InitializeComponent();
		}

		private void ManageCredentialsGUILoad(object sender, EventArgs e)
		{
			var data = _applicationController.GetManagedCredentialsData(_walletKey);
			if (data == null)
			{
				// No wallet info is known for this key, so there is nothing to manage.
				WalletLabel.Text = _walletKey;
				WalletDescription.Text = "No login is kept for this store.";
				Username.Enabled = Password.Enabled = SaveButton.Enabled = RemoveButton.Enabled = false;
				return;
			}

			Text = "Login for " + data.WalletInfo.Label;
			WalletLabel.Text = data.WalletInfo.Label + (string.IsNullOrEmpty(data.WalletInfo.Domain) ? "" : " (" + data.WalletInfo.Domain + ")");
			WalletDescription.Text = data.WalletInfo.Description;
			Username.Text = data.Username;
			RemoveButton.Enabled = !string.IsNullOrEmpty(data.Username);
		}

		private void SaveButtonClick(object sender, EventArgs e)
		{
			if (Username.Text.Trim().Length == 0 || Password.Text.Length == 0)
			{
				GUIHelper.ShowMessage("Login", "Please enter both your user name and your password.", MessageType.Exclamation, MessageButtons.Ok);
				return;
			}
			_applicationController.UpdateManagedCredentials(_walletKey, Username.Text.Trim(), Password.Text);
			Close();
		}

		private void RemoveButtonClick(object sender, EventArgs e)
		{
			if (GUIHelper.ShowMessageAndGetResponse("Remove login", "Remove the stored user name and password?", MessageType.Question, MessageButtons.OkCancel) == MessageResult.Ok)
			{
				_applicationController.RemoveManagedCredentials(_walletKey);
				Close();
			}
		}

		private void CloseCredentialsButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			WalletLabel = new Label { Location = new Point(12, 12), AutoSize = true, Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold) };
			WalletDescription = new Label { Location = new Point(12, 32), Size = new Size(320, 40) };
			UsernameLabel = new Label { Text = "User name:", Location = new Point(12, 81), AutoSize = true };
			Username = new TextBox { Location = new Point(100, 78), Size = new Size(230, 20) };
			PasswordLabel = new Label { Text = "Password:", Location = new Point(12, 107), AutoSize = true };
			Password = new TextBox { Location = new Point(100, 104), Size = new Size(230, 20), UseSystemPasswordChar = true };
			RemoveButton = new Button { Text = "Remove", Location = new Point(12, 140), Size = new Size(75, 23) };
			RemoveButton.Click += RemoveButtonClick;
			SaveButton = new Button { Text = "Save", Location = new Point(174, 140), Size = new Size(75, 23) };
			SaveButton.Click += SaveButtonClick;
			CloseCredentialsButton = new Button { Text = "Close", Location = new Point(255, 140), Size = new Size(75, 23) };
			CloseCredentialsButton.Click += CloseCredentialsButtonClick;

			AcceptButton = SaveButton;
			CancelButton = CloseCredentialsButton;
			ClientSize = new Size(342, 175);
			Controls.AddRange(new Control[] { WalletLabel, WalletDescription, UsernameLabel, Username, PasswordLabel, Password, RemoveButton, SaveButton, CloseCredentialsButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ManageCredentialsGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Store login";
			Load += new EventHandler(ManageCredentialsGUILoad);
		}
	}
}
