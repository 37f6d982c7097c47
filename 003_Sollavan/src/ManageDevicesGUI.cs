using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Analytics;
using Sollavan.Properties;

namespace Sollavan
{
	/// <summary>
	/// The devices linked to the user's profile, most recently used first, with a button to unlink
	/// the selected one. The list is asked for on a worker thread; it arrives through
	/// GetAccountDevicesEndedEvent and is drawn with Invoke.
	/// </summary>
	public class ManageDevicesGUI : Form
	{
		private readonly ApplicationLogic _applicationController;
		private ListView DevicesListView;
		private ImageList PlatformImages;
		private Label StatusLabel;
		private Button RemoveButton;
		private Button RefreshButton;
		private Button CloseButton;

		public ManageDevicesGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
			_applicationController.GetAccountDevicesEndedEvent += GetAccountDevicesEnded;
		}

		/// <summary>
		/// MainGUI keeps one instance and shows it again, so it is brought up to date on every showing.
		/// </summary>
		private void ManageDevicesGUIVisibleChanged(object sender, EventArgs e)
		{
			if (!Visible)
			{
				return;
			}
			AppClient.ViewScreen(Core.Analytics.Screen.ManageDevices);
			RequestDevices();
		}

		private void RequestDevices()
		{
			DevicesListView.Items.Clear();
			RemoveButton.Enabled = false;
			if (!_applicationController.IsConnectedToSollavanAPI(false))
			{
				StatusLabel.Text = "Log in (Get started with email) to see the devices of your profile.";
				return;
			}
			StatusLabel.Text = "Getting your devices..";
			_applicationController.GetAccountDevices();
		}

		private void GetAccountDevicesEnded(int responseCode, List<ProfileDevicesDataModel> devices)
		{
			// The answer may come after the window was closed.
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => GetAccountDevicesEnded(responseCode, devices)));
				return;
			}

			DevicesListView.Items.Clear();
			if (responseCode != 200 || devices == null)
			{
				StatusLabel.Text = "Could not get your devices" + (responseCode > 0 ? " (server answered " + responseCode + ")." : ": no answer from the server.");
				return;
			}

			// ApplicationLogic hands the list over sorted, most recently used first.
			foreach (var device in devices)
			{
				var item = new ListViewItem(device.IsCurrentDevice ? "This device" : device.PlatformIdentifier, PlatformImageKey(device.PlatformIdentifier))
				{
					Tag = device
				};
				item.SubItems.Add(device.Version);
				item.SubItems.Add(device.FirstSeen.ToShortDateString());
				item.SubItems.Add(device.LastUsed.ToShortDateString() + " " + device.LastUsed.ToShortTimeString());
				DevicesListView.Items.Add(item);
			}
			StatusLabel.Text = devices.Count + " device" + (devices.Count == 1 ? "" : "s") + " linked to your profile.";
		}

		/// <summary>
		/// The platform identifier starts with the platform's short name (e.g. "WIN:Microsoft Windows NT ...").
		/// </summary>
		private static string PlatformImageKey(string platformIdentifier)
		{
			var platform = (platformIdentifier ?? "").ToUpperInvariant();
			if (platform.StartsWith("WIN"))
			{
				return "Windows";
			}
			if (platform.StartsWith("MAC") || platform.StartsWith("OSX"))
			{
				return "Mac";
			}
			if (platform.StartsWith("IOS") || platform.StartsWith("IPHONE") || platform.StartsWith("IPAD"))
			{
				return "iOS";
			}
			return "Unknown";
		}

		private void DevicesListViewSelectedIndexChanged(object sender, EventArgs e)
		{
			// The device asking can't unlink itself from here.
			RemoveButton.Enabled = DevicesListView.SelectedItems.Count == 1
				&& !((ProfileDevicesDataModel)DevicesListView.SelectedItems[0].Tag).IsCurrentDevice;
		}

		private void RemoveButtonClick(object sender, EventArgs e)
		{
			if (DevicesListView.SelectedItems.Count != 1)
			{
				return;
			}
			var device = (ProfileDevicesDataModel)DevicesListView.SelectedItems[0].Tag;
			if (GUIHelper.ShowMessageAndGetResponse("Manage devices", "Remove this device from your profile?\n\n" + device.PlatformIdentifier + " (last used " + device.LastUsed.ToShortDateString() + ")",
				MessageType.Question, MessageButtons.YesNo) != MessageResult.Yes)
			{
				return;
			}

			if (_applicationController.RemoveDeviceFromAccount(device.ApplicationInstanceId))
			{
				RequestDevices();
			}
			else
			{
				StatusLabel.Text = "The device could not be removed.";
			}
		}

		private void RefreshButtonClick(object sender, EventArgs e)
		{
			RequestDevices();
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			PlatformImages = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
			PlatformImages.Images.Add("Windows", Resources.PlatformIcon_Windows);
			PlatformImages.Images.Add("Mac", Resources.PlatformIcon_Mac);
			PlatformImages.Images.Add("iOS", Resources.PlatformIcon_iOS);
			PlatformImages.Images.Add("Unknown", Resources.PlatformIcon_Unknown);

			DevicesListView = new ListView
			{
				Location = new Point(12, 12),
				Size = new Size(520, 200),
				View = View.Details,
				FullRowSelect = true,
				MultiSelect = false,
				HideSelection = false,
				SmallImageList = PlatformImages,
				Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
			};
			DevicesListView.Columns.Add("Device", 220);
			DevicesListView.Columns.Add("Version", 80);
			DevicesListView.Columns.Add("First seen", 90);
			DevicesListView.Columns.Add("Last used", 120);
			DevicesListView.SelectedIndexChanged += DevicesListViewSelectedIndexChanged;

			StatusLabel = new Label { Location = new Point(12, 220), Size = new Size(520, 20), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
			RemoveButton = new Button { Text = "Remove device", Location = new Point(12, 245), Width = 110, Enabled = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			RefreshButton = new Button { Text = "Refresh", Location = new Point(130, 245), Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			CloseButton = new Button { Text = "Close", Location = new Point(452, 245), Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			RemoveButton.Click += RemoveButtonClick;
			RefreshButton.Click += RefreshButtonClick;
			CloseButton.Click += CloseButtonClick;

			SuspendLayout();
			ClientSize = new Size(544, 280);
			Controls.AddRange(new Control[] { DevicesListView, StatusLabel, RemoveButton, RefreshButton, CloseButton });
			CancelButton = CloseButton;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Manage devices";
			VisibleChanged += ManageDevicesGUIVisibleChanged;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
