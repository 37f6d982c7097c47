/*
 * Runs a manual device sync through a package file in one dialog that is reused for both
 * directions. MainGUI calls SetDirection, then shows the form. VisibleChanged then relabels and
 * resets the controls and refills the transfer methods, and picking a method refills the data
 * types offered. Start captures the choices on the UI thread and hands a closure to
 * BackgroundJobManager. Progress arrives through the static SyncHelper.SyncProgressUpdate event,
 * and the job's result string arrives through SyncFinished. Both are marshalled back with
 * BeginInvoke. While a job runs, every input is disabled and closing is refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;
using Core.SyncLogic;

namespace Sollavan
{
	/// <summary>
	/// Manual sync between devices through a package file: Send writes the chosen lists, filters
	/// and settings of this device to a file the user picks; Receive reads such a file back,
	/// merging it into this device's data or overwriting it. One instance serves both directions
	/// (MainGUI sets the direction before each showing). The work runs as a background job; its
	/// progress and end come back through Invoke.
	/// </summary>
	public class SyncGUI : Form
	{
		private SyncDirection _direction = SyncDirection.Send;
		/// <summary>
		/// True from StartSyncJob until SyncFinished runs on the UI thread, and FormClosing cancels
		/// while it is set.
		/// </summary>
		private bool _inProgress;
		private Label MethodLabel;
		private ComboBox MethodCombo;
		private GroupBox DataTypesGroup;
		private CheckedListBox DataTypesList;
		private GroupBox WriteActionGroup;
		private RadioButton MergeRadio;
		private RadioButton OverwriteRadio;
		private Label FileLabel;
		private TextBox FileTextbox;
		private Button BrowseButton;
		private ProgressBar Progress;
		private Label StatusLabel;
		private Button StartButton;
		private Button CloseButton;

		public SyncGUI()
		{
			InitializeComponent();
			// The subscription is to a static event, so SyncProgressUpdate can fire when this form
			// has no handle yet.
			SyncHelper.SyncProgressUpdate += SyncProgressUpdate;
		}

		/// <summary>
		/// Send or Receive; the controls follow on the next showing.
		/// </summary>
		public void SetDirection(SyncDirection direction)
		{
			_direction = direction;
		}

		/// <summary>
		/// MainGUI keeps one instance and shows it again, so it is brought up to date on every showing.
		/// </summary>
		private void SyncGUIVisibleChanged(object sender, EventArgs e)
		{
			// VisibleChanged also fires on hiding, and there is nothing to refresh then.
			if (!Visible)
			{
				return;
			}
			var sending = _direction == SyncDirection.Send;
			Text = sending ? "Send lists to another device" : "Receive lists from another device";
			StartButton.Text = sending ? "Send" : "Receive";
			DataTypesGroup.Visible = sending;
			WriteActionGroup.Visible = !sending;
			FileLabel.Text = sending ? "Save package to:" : "Package file:";
			FileTextbox.Text = "";
			Progress.Value = 0;
			StatusLabel.Text = "";

			// Clearing sets SelectedIndex to -1, so setting it to 0 always raises
			// SelectedIndexChanged, which fills the data-type list for the first method.
			MethodCombo.Items.Clear();
			foreach (var method in SyncHelper.GetTransferMethods())
			{
				MethodCombo.Items.Add(new MethodItem(method));
			}
			if (MethodCombo.Items.Count > 0)
			{
				MethodCombo.SelectedIndex = 0;
			}
			SetControlsEnabled(true);
		}

		private void MethodComboSelectedIndexChanged(object sender, EventArgs e)
		{
			DataTypesList.Items.Clear();
			var item = MethodCombo.SelectedItem as MethodItem;
			if (item == null)
			{
				return;
			}
			// Every data type the method supports starts checked, so by default Send includes all
			// of them.
			foreach (var dataType in SyncHelper.GetDataTypeCapabilities(item.Method))
			{
				DataTypesList.Items.Add(dataType, true);
			}
		}

		private void BrowseButtonClick(object sender, EventArgs e)
		{
			// The cast gives both branches a common type, so one using block disposes whichever
			// dialog was made.
			FileDialog dialog = _direction == SyncDirection.Send ? (FileDialog)new SaveFileDialog() : new OpenFileDialog();
			using (dialog)
			{
				dialog.Filter = "All files (*.*)|*.*";
				dialog.FileName = FileTextbox.Text;
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					FileTextbox.Text = dialog.FileName;
				}
			}
		}

		private void StartButtonClick(object sender, EventArgs e)
		{
			var item = MethodCombo.SelectedItem as MethodItem;
			var file = FileTextbox.Text.Trim();
			if (item == null || file.Length == 0)
			{
				StatusLabel.Text = "Choose how to transfer and which file to use.";
				return;
			}
			// Nothing starts while BackgroundJobManager reports a job already processing.
			if (BackgroundJobManager.IsProcessing(true))
			{
				return;
			}

			// The method, file, data types and write action are read here on the UI thread,
			// because the closure runs on the job's thread and must not touch controls.
			var method = item.Method;
			if (_direction == SyncDirection.Send)
			{
				// The items were added as SyncDataType values, so the cast holds, and their string
				// forms make up the "Sent ..." message.
				var dataTypes = DataTypesList.CheckedItems.Cast<SyncDataType>().ToList();
				if (dataTypes.Count == 0)
				{
					StatusLabel.Text = "Choose at least one thing to send.";
					return;
				}
				StartSyncJob("Sending sync package..", () =>
				{
					var sent = SyncHelper.SendSyncPackage(file, method, dataTypes);
					return sent ? "Sent " + string.Join(", ", dataTypes) + " to " + file : "The package could not be written.";
				});
			}
			else
			{
				var writeAction = OverwriteRadio.Checked ? SynchWriteAction.Overwrite : SynchWriteAction.Merge;
				StartSyncJob("Receiving sync package..", () =>
				{
					var applied = SyncHelper.ReceiveSyncPackage(file, method, writeAction);
					// A null result from ReceiveSyncPackage marks a failure. Otherwise it lists
					// what was applied.
					return applied != null ? "Received " + string.Join(", ", applied) : "The package could not be read.";
				});
			}
		}

		private void StartSyncJob(string jobName, Func<string> work)
		{
			_inProgress = true;
			SetControlsEnabled(false);
			Progress.Value = 0;
			StatusLabel.Text = jobName;

			BackgroundJobManager.StartJob(() =>
			{
				string result;
				try
				{
					result = work();
				}
				catch (Exception ex)
				{
					// An exception from the work becomes the status text, so the dialog is always
					// re-enabled.
					result = "Sync failed: " + ex.Message;
				}
				// The job is finished before the controls come back, so a new Start is not refused
				// by IsProcessing.
				BackgroundJobManager.FinishJob();
				SyncFinished(result);
			}, jobName);
		}

		private void SyncFinished(string result)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => SyncFinished(result)));
				return;
			}
			_inProgress = false;
			SetControlsEnabled(true);
			StatusLabel.Text = result;
		}

		private void SyncProgressUpdate(int percentComplete, string message)
		{
			// BeginInvoke needs a window handle, so updates are dropped for a form that has never
			// been shown or has been disposed.
			if (!IsHandleCreated || IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => SyncProgressUpdate(percentComplete, message)));
				return;
			}
			// Clamped to the bar's 0–100 range, since an out-of-range Value throws. For example,
			// 130 shows as 100 and -5 shows as 0.
			Progress.Value = Math.Max(0, Math.Min(100, percentComplete));
			StatusLabel.Text = message;
		}

		private void SetControlsEnabled(bool enabled)
		{
			MethodCombo.Enabled = enabled;
			DataTypesList.Enabled = enabled;
			MergeRadio.Enabled = enabled;
			OverwriteRadio.Enabled = enabled;
			FileTextbox.Enabled = enabled;
			BrowseButton.Enabled = enabled;
			StartButton.Enabled = enabled;
			// Close is disabled too, which together with the FormClosing check keeps the window
			// open during a job.
			CloseButton.Enabled = enabled;
		}

		private void SyncGUIFormClosing(object sender, FormClosingEventArgs e)
		{
			// The job writes into the lists; the window stays until it has finished.
			e.Cancel = _inProgress;
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Both group boxes sit at the same place. VisibleChanged shows only the one that fits the
		/// direction.
		/// </summary>
		private void InitializeComponent()
		{
			MethodLabel = new Label { Text = "Transfer as:", Location = new Point(12, 15), AutoSize = true };
			MethodCombo = new ComboBox { Location = new Point(110, 12), Width = 290, DropDownStyle = ComboBoxStyle.DropDownList };
			MethodCombo.SelectedIndexChanged += MethodComboSelectedIndexChanged;

			DataTypesList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
			DataTypesGroup = new GroupBox { Text = "Send", Location = new Point(12, 42), Size = new Size(388, 120) };
			DataTypesGroup.Controls.Add(DataTypesList);

			MergeRadio = new RadioButton { Text = "Merge with the lists on this device", Location = new Point(12, 22), AutoSize = true, Checked = true };
			OverwriteRadio = new RadioButton { Text = "Overwrite the lists on this device", Location = new Point(12, 48), AutoSize = true };
			WriteActionGroup = new GroupBox { Text = "Receive", Location = new Point(12, 42), Size = new Size(388, 120) };
			WriteActionGroup.Controls.Add(MergeRadio);
			WriteActionGroup.Controls.Add(OverwriteRadio);

			FileLabel = new Label { Location = new Point(12, 175), AutoSize = true };
			FileTextbox = new TextBox { Location = new Point(12, 195), Width = 300 };
			BrowseButton = new Button { Text = "Browse..", Location = new Point(320, 193), Width = 80 };
			BrowseButton.Click += BrowseButtonClick;

			Progress = new ProgressBar { Location = new Point(12, 230), Size = new Size(388, 18), Minimum = 0, Maximum = 100 };
			StatusLabel = new Label { Location = new Point(12, 252), Size = new Size(388, 34) };

			StartButton = new Button { Location = new Point(232, 292), Width = 80 };
			StartButton.Click += StartButtonClick;
			CloseButton = new Button { Text = "Close", Location = new Point(320, 292), Width = 80 };
			CloseButton.Click += CloseButtonClick;

			SuspendLayout();
			ClientSize = new Size(412, 326);
			Controls.AddRange(new Control[] { MethodLabel, MethodCombo, DataTypesGroup, WriteActionGroup, FileLabel, FileTextbox, BrowseButton, Progress, StatusLabel, StartButton, CloseButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			VisibleChanged += SyncGUIVisibleChanged;
			FormClosing += SyncGUIFormClosing;
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// A transfer method shown by its label.
		/// </summary>
		private class MethodItem
		{
			/// <summary>
			/// ToString supplies the combo box text through SyncHelper, while the item keeps the
			/// method value itself.
			/// </summary>
			public readonly SyncTransferMethod Method;

			public MethodItem(SyncTransferMethod method)
			{
				Method = method;
			}

			public override string ToString()
			{
				return SyncHelper.GetTransferMethodLabel(Method);
			}
		}
	}
}
