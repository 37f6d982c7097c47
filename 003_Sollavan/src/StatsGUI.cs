/*
 * Fills a statistics window from StatsHelper when it loads: listening-history track count and
 * dates, the last automatic sync time, a rebuilt table of last fetch times, and a list of
 * notifications. The Load handler drives all of it. The Activated handler reports a screen view to
 * AppClient. A DateTime.MinValue from StatsHelper is treated throughout as "no value" and replaced
 * with a message.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Core;
using Core.Analytics;
using System.Collections.Generic;
using APICommon;
using System.Globalization;
using Core.Notifications;

namespace Sollavan
{
	public class StatsGUI : Form
	{
		private System.ComponentModel.IContainer components;
		private Button OkButton;
		private TableLayoutPanel HistoryLayoutTable;
		private Label HistoryTrackCountLabel;
		private Label HistoryAgeLabel;
		private Label TracksInHistory;
		private Label HistoryAge;
		/// <summary>
		/// Replaced by a freshly built panel in DrawLatestFetchTimesTable, so the designer instance
		/// and its "Entries:" row are discarded once the form loads.
		/// </summary>
		private TableLayoutPanel LastFetchLayoutTable;
		private Label label1;
		private Label LastFetchEntries;
		private Label label2;
		private Label HistoryRecent;
		private GroupBox groupBox1;
		private GroupBox groupBox2;
		private TableLayoutPanel tableLayoutPanel2;
		private Label label3;
		private Label LastAutoSyncTime;
		private GroupBox LastFetchTimesContainer;
		private RichTextBox richTextBox1;
		private GroupBox groupBox3;
		private TextBox NotificationsTextbox;

		public StatsGUI()
		{
			InitializeComponent();
		}

		private void OkButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void StatsGUILoad(object sender, EventArgs e)
		{
			// Selecting all text first makes SelectionAlignment apply to every paragraph of the
			// fixed message, since alignment affects only the current selection.
			richTextBox1.SelectAll();
			richTextBox1.SelectionAlignment = HorizontalAlignment.Center;

			var historyData = StatsHelper.GetListenHistoryData();
			
			// With zero tracks, the count label gets a placeholder and both date labels are
			// emptied, so the designer's "." text does not remain.
			if (historyData.ListeningTrackCount > 0)
			{
				TracksInHistory.Text = historyData.ListeningTrackCount.ToString(CultureInfo.InvariantCulture);
				// A date equal to DateTime.MinValue shows an error text. Any other date shows its
				// long form followed by the friendly age in brackets.
				HistoryAge.Text = historyData.OldestTrack.Equals(DateTime.MinValue) 
					? "Problem getting oldest track data" 
					: historyData.OldestTrack.ToLongDateString() + " (" + StatsHelper.GetFriendlyAgeString(historyData.OldestTrack) + ")";
				HistoryRecent.Text = historyData.MostRecentTrack.Equals(DateTime.MinValue) 
					? "Problem getting most recent track data" 
					: historyData.MostRecentTrack.ToLongDateString() + " (" + StatsHelper.GetFriendlyAgeString(historyData.MostRecentTrack) + ")";
			}
			else
			{
				TracksInHistory.Text = "No tracks in history yet";
				HistoryAge.Text = "";
				HistoryRecent.Text = "";
			}

			// MinValue here means no sync has been recorded, giving "No sync yet".
			var lastSyncDate = StatsHelper.GetLastAutoSyncTime();
			LastAutoSyncTime.Text = !lastSyncDate.Equals(DateTime.MinValue) 
				? lastSyncDate.ToLongDateString() + " "+ lastSyncDate.ToShortTimeString() 
				: "No sync yet";

			DrawLatestFetchTimesTable();
			GetNotifications();
		}

		private void GetNotifications()
		{
			var notifications = StatsHelper.GetNotifications();

			foreach (var message in notifications)
			{
				// Each notification becomes one line of the form "date time - message", appended
				// in the order StatsHelper returns them. The textbox is never cleared first.
				string msg = message.MessageTime.ToShortDateString() + " " + message.MessageTime.ToShortTimeString() + " - " + message.Message + Environment.NewLine;
				NotificationsTextbox.AppendText(msg);
			}
		}

		private void DrawLatestFetchTimesTable()
		{
			var latestTimes = StatsHelper.GetLastFetchTimesData();

			// The old table is detached before a replacement is built with two columns: a key
			// column taking the remaining width and a fixed 160-pixel date column.
			LastFetchTimesContainer.Controls.Remove(LastFetchLayoutTable);

			LastFetchLayoutTable = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				AutoScroll = true,
				GrowStyle = TableLayoutPanelGrowStyle.AddRows,

			};

			LastFetchLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			LastFetchLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));


			// Controls.Add without a cell position fills cells left to right, so each label pair
			// lands in one row. AddRows lets the panel grow as pairs arrive, and each data row
			// gets a 20-pixel height.
			foreach (var latestTime in latestTimes)
			{
				LastFetchLayoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));

				var l = new Label {
					Text = latestTime.FriendlyKey, 
					Anchor = AnchorStyles.Left, 
					AutoSize = true,
					Margin = new Padding(20, 3, 3, 3)
				};
				// The font is forced to Regular because the new panel sets no font and would
				// otherwise inherit the bold font of the group box.
				l.Font = new Font(l.Font, FontStyle.Regular);
				LastFetchLayoutTable.Controls.Add(l);

				Label l2 = new Label
				{
					Text = latestTime.LastFetchDate.ToLongDateString() + " " + latestTime.LastFetchDate.ToShortTimeString(), 
					Anchor = AnchorStyles.Left, 
					AutoSize = true,
					Tag = latestTime.RawKey
				};
				l2.Font = new Font(l2.Font, FontStyle.Regular);
				LastFetchLayoutTable.Controls.Add(l2);

			}

			// With no entries, a placeholder label and an empty partner fill one row so the table
			// is not blank.
			if (latestTimes.Count == 0)
			{
				var l = new Label
				{
					Text = "No last fetch times recorded",
					Anchor = AnchorStyles.Left,
					AutoSize = true,
					Margin = new Padding(20, 3, 3, 3)
				};
				l.Font = new Font(l.Font, FontStyle.Regular);
				LastFetchLayoutTable.Controls.Add(l);
			
				var l2 = new Label
				{
					Text = "",
					Anchor = AnchorStyles.Left,
					AutoSize = true,
				};
				LastFetchLayoutTable.Controls.Add(l2);
			}

			// These two empty labels always add one trailing blank row after the data.
			LastFetchLayoutTable.Controls.Add(new Label
			{
				Text = "",
				Anchor = AnchorStyles.Left,
				AutoSize = true
			});

			LastFetchLayoutTable.Controls.Add(new Label
			{
				Text = "",
				Anchor = AnchorStyles.Left,
				AutoSize = true
			});

			LastFetchTimesContainer.Controls.Add(LastFetchLayoutTable);
			LastFetchLayoutTable.Refresh();
		}

		private void StatsGUI_Activated(object sender, EventArgs e)
		{
			// Activated fires each time the window gains focus, so one showing of the form can
			// report the screen view more than once.
			AppClient.ViewScreen(Core.Analytics.Screen.Statistics);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			OkButton = new Button();
			HistoryLayoutTable = new TableLayoutPanel();
			HistoryTrackCountLabel = new Label();
			TracksInHistory = new Label();
			label2 = new Label();
			HistoryRecent = new Label();
			HistoryAgeLabel = new Label();
			HistoryAge = new Label();
			LastFetchLayoutTable = new TableLayoutPanel();
			label1 = new Label();
			LastFetchEntries = new Label();
			groupBox1 = new GroupBox();
			groupBox2 = new GroupBox();
			tableLayoutPanel2 = new TableLayoutPanel();
			label3 = new Label();
			LastAutoSyncTime = new Label();
			LastFetchTimesContainer = new GroupBox();
			richTextBox1 = new RichTextBox();
			groupBox3 = new GroupBox();
			NotificationsTextbox = new TextBox();
			HistoryLayoutTable.SuspendLayout();
			LastFetchLayoutTable.SuspendLayout();
			groupBox1.SuspendLayout();
			groupBox2.SuspendLayout();
			tableLayoutPanel2.SuspendLayout();
			LastFetchTimesContainer.SuspendLayout();
			groupBox3.SuspendLayout();
			SuspendLayout();
			// 
			// OkButton
			// 
			OkButton.Location = new Point(581, 642);
			OkButton.Margin = new Padding(2, 2, 2, 2);
			OkButton.Name = "OkButton";
			OkButton.Size = new Size(56, 23);
			OkButton.TabIndex = 2;
			OkButton.Text = "Ok";
			OkButton.UseVisualStyleBackColor = true;
			OkButton.Click += new EventHandler(OkButtonClick);
			// 
			// HistoryLayoutTable
			// 
			HistoryLayoutTable.ColumnCount = 2;
			HistoryLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22.41936f));
			HistoryLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 77.58064f));
			HistoryLayoutTable.Controls.Add(HistoryTrackCountLabel, 0, 0);
			HistoryLayoutTable.Controls.Add(TracksInHistory, 1, 0);
			HistoryLayoutTable.Controls.Add(label2, 0, 1);
			HistoryLayoutTable.Controls.Add(HistoryRecent, 1, 1);
			HistoryLayoutTable.Controls.Add(HistoryAgeLabel, 0, 2);
			HistoryLayoutTable.Controls.Add(HistoryAge, 1, 2);
			HistoryLayoutTable.Dock = DockStyle.Fill;
			HistoryLayoutTable.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
			HistoryLayoutTable.Location = new Point(3, 16);
			HistoryLayoutTable.Margin = new Padding(2, 2, 2, 2);
			HistoryLayoutTable.Name = "HistoryLayoutTable";
			HistoryLayoutTable.RowCount = 4;
			HistoryLayoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
			HistoryLayoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
			HistoryLayoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
			HistoryLayoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
			HistoryLayoutTable.Size = new Size(620, 85);
			HistoryLayoutTable.TabIndex = 0;
			// 
			// HistoryTrackCountLabel
			// 
			HistoryTrackCountLabel.Anchor = AnchorStyles.Right;
			HistoryTrackCountLabel.AutoSize = true;
			HistoryTrackCountLabel.Location = new Point(46, 5);
			HistoryTrackCountLabel.Margin = new Padding(2, 0, 2, 0);
			HistoryTrackCountLabel.Name = "HistoryTrackCountLabel";
			HistoryTrackCountLabel.Size = new Size(91, 13);
			HistoryTrackCountLabel.TabIndex = 0;
			HistoryTrackCountLabel.Text = "Number of tracks:";
			// 
			// TracksInHistory
			// 
			TracksInHistory.Anchor = AnchorStyles.Left;
			TracksInHistory.AutoSize = true;
			TracksInHistory.Location = new Point(141, 5);
			TracksInHistory.Margin = new Padding(2, 0, 2, 0);
			TracksInHistory.Name = "TracksInHistory";
			TracksInHistory.Size = new Size(10, 13);
			TracksInHistory.TabIndex = 2;
			TracksInHistory.Text = ".";
			// 
			// label2
			// 
			label2.Anchor = AnchorStyles.Right;
			label2.AutoSize = true;
			label2.Location = new Point(70, 29);
			label2.Name = "label2";
			label2.Size = new Size(66, 13);
			label2.TabIndex = 4;
			label2.Text = "Most recent:";
			// 
			// HistoryRecent
			// 
			HistoryRecent.Anchor = AnchorStyles.Left;
			HistoryRecent.AutoSize = true;
			HistoryRecent.Location = new Point(142, 29);
			HistoryRecent.Name = "HistoryRecent";
			HistoryRecent.Size = new Size(10, 13);
			HistoryRecent.TabIndex = 5;
			HistoryRecent.Text = ".";
			// 
			// HistoryAgeLabel
			// 
			HistoryAgeLabel.Anchor = AnchorStyles.Right;
			HistoryAgeLabel.AutoSize = true;
			HistoryAgeLabel.Location = new Point(97, 53);
			HistoryAgeLabel.Margin = new Padding(2, 0, 2, 0);
			HistoryAgeLabel.Name = "HistoryAgeLabel";
			HistoryAgeLabel.Size = new Size(40, 13);
			HistoryAgeLabel.TabIndex = 1;
			HistoryAgeLabel.Text = "Oldest:";
			// 
			// HistoryAge
			// 
			HistoryAge.Anchor = AnchorStyles.Left;
			HistoryAge.AutoSize = true;
			HistoryAge.Location = new Point(141, 53);
			HistoryAge.Margin = new Padding(2, 0, 2, 0);
			HistoryAge.Name = "HistoryAge";
			HistoryAge.Size = new Size(10, 13);
			HistoryAge.TabIndex = 3;
			HistoryAge.Text = ".";
			// 
			// LastFetchLayoutTable
			// 
			LastFetchLayoutTable.AutoScroll = true;
			LastFetchLayoutTable.AutoSize = true;
			LastFetchLayoutTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			LastFetchLayoutTable.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
			LastFetchLayoutTable.ColumnCount = 2;
			LastFetchLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.73137f));
			LastFetchLayoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 85.26863f));
			LastFetchLayoutTable.Controls.Add(label1, 0, 0);
			LastFetchLayoutTable.Controls.Add(LastFetchEntries, 1, 0);
			LastFetchLayoutTable.Dock = DockStyle.Fill;
			LastFetchLayoutTable.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
			LastFetchLayoutTable.Location = new Point(3, 16);
			LastFetchLayoutTable.Margin = new Padding(2, 2, 2, 2);
			LastFetchLayoutTable.Name = "LastFetchLayoutTable";
			LastFetchLayoutTable.RowCount = 1;
			LastFetchLayoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 170f));
			LastFetchLayoutTable.Size = new Size(620, 163);
			LastFetchLayoutTable.TabIndex = 0;
			// 
			// label1
			// 
			label1.Anchor = AnchorStyles.Right;
			label1.AutoSize = true;
			label1.Location = new Point(46, 79);
			label1.Margin = new Padding(2, 0, 2, 0);
			label1.Name = "label1";
			label1.Size = new Size(42, 13);
			label1.TabIndex = 0;
			label1.Text = "Entries:";
			// 
			// LastFetchEntries
			// 
			LastFetchEntries.Anchor = AnchorStyles.Left;
			LastFetchEntries.AutoSize = true;
			LastFetchEntries.Location = new Point(93, 79);
			LastFetchEntries.Margin = new Padding(2, 0, 2, 0);
			LastFetchEntries.Name = "LastFetchEntries";
			LastFetchEntries.Size = new Size(10, 13);
			LastFetchEntries.TabIndex = 1;
			LastFetchEntries.Text = ".";
			// 
			// groupBox1
			// 
			groupBox1.Controls.Add(HistoryLayoutTable);
			groupBox1.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			groupBox1.Location = new Point(9, 132);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new Size(626, 104);
			groupBox1.TabIndex = 4;
			groupBox1.TabStop = false;
			groupBox1.Text = "Listening history";
			// 
			// groupBox2
			// 
			groupBox2.Controls.Add(tableLayoutPanel2);
			groupBox2.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			groupBox2.Location = new Point(9, 459);
			groupBox2.Name = "groupBox2";
			groupBox2.Size = new Size(626, 55);
			groupBox2.TabIndex = 5;
			groupBox2.TabStop = false;
			groupBox2.Text = "AutoSync";
			// 
			// tableLayoutPanel2
			// 
			tableLayoutPanel2.ColumnCount = 2;
			tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21.77419f));
			tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78.22581f));
			tableLayoutPanel2.Controls.Add(label3, 0, 0);
			tableLayoutPanel2.Controls.Add(LastAutoSyncTime, 1, 0);
			tableLayoutPanel2.Dock = DockStyle.Fill;
			tableLayoutPanel2.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
			tableLayoutPanel2.Location = new Point(3, 16);
			tableLayoutPanel2.Name = "tableLayoutPanel2";
			tableLayoutPanel2.RowCount = 2;
			tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
			tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			tableLayoutPanel2.Size = new Size(620, 36);
			tableLayoutPanel2.TabIndex = 0;
			// 
			// label3
			// 
			label3.Anchor = AnchorStyles.Right;
			label3.AutoSize = true;
			label3.Location = new Point(54, 5);
			label3.Name = "label3";
			label3.Size = new Size(77, 13);
			label3.TabIndex = 0;
			label3.Text = "Last sync time:";
			// 
			// LastAutoSyncTime
			// 
			LastAutoSyncTime.Anchor = AnchorStyles.Left;
			LastAutoSyncTime.AutoSize = true;
			LastAutoSyncTime.Location = new Point(137, 5);
			LastAutoSyncTime.Name = "LastAutoSyncTime";
			LastAutoSyncTime.Size = new Size(10, 13);
			LastAutoSyncTime.TabIndex = 1;
			LastAutoSyncTime.Text = ".";
			// 
			// LastFetchTimesContainer
			// 
			LastFetchTimesContainer.Controls.Add(LastFetchLayoutTable);
			LastFetchTimesContainer.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			LastFetchTimesContainer.Location = new Point(9, 258);
			LastFetchTimesContainer.Name = "LastFetchTimesContainer";
			LastFetchTimesContainer.Size = new Size(626, 182);
			LastFetchTimesContainer.TabIndex = 6;
			LastFetchTimesContainer.TabStop = false;
			LastFetchTimesContainer.Text = "Get Latest last fetch times";
			// 
			// richTextBox1
			// 
			richTextBox1.BorderStyle = BorderStyle.None;
			richTextBox1.DetectUrls = false;
			richTextBox1.Font = new Font("Calibri", 14f, FontStyle.Bold, GraphicsUnit.Point, 0);
			richTextBox1.ForeColor = Color.Green;
			richTextBox1.Location = new Point(9, 13);
			richTextBox1.Name = "richTextBox1";
			richTextBox1.ReadOnly = true;
			richTextBox1.Size = new Size(626, 100);
			richTextBox1.TabIndex = 7;
			richTextBox1.Text = "I'm testing the demand for a statistics feature.\n\nPlease use the Feedback option on the main screen to tell me what statistics you want and how you would use them.";
			// 
			// groupBox3
			// 
			groupBox3.Controls.Add(NotificationsTextbox);
			groupBox3.Font = new Font("Microsoft Sans Serif", 7.875f, FontStyle.Bold, GraphicsUnit.Point, 0);
			groupBox3.Location = new Point(12, 529);
			groupBox3.Margin = new Padding(2, 2, 2, 2);
			groupBox3.Name = "groupBox3";
			groupBox3.Padding = new Padding(2, 2, 2, 2);
			groupBox3.Size = new Size(620, 103);
			groupBox3.TabIndex = 8;
			groupBox3.TabStop = false;
			groupBox3.Text = "Notifications";
			// 
			// NotificationsTextbox
			// 
			NotificationsTextbox.Dock = DockStyle.Fill;
			NotificationsTextbox.Location = new Point(2, 14);
			NotificationsTextbox.Margin = new Padding(2, 2, 2, 2);
			NotificationsTextbox.Multiline = true;
			NotificationsTextbox.Name = "NotificationsTextbox";
			NotificationsTextbox.ReadOnly = true;
			NotificationsTextbox.Size = new Size(616, 87);
			NotificationsTextbox.TabIndex = 0;
			// 
			// StatsGUI
			// 
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(648, 675);
			Controls.Add(groupBox3);
			Controls.Add(richTextBox1);
			Controls.Add(LastFetchTimesContainer);
			Controls.Add(groupBox2);
			Controls.Add(groupBox1);
			Controls.Add(OkButton);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Margin = new Padding(2, 2, 2, 2);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "StatsGUI";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Statistics";
			Activated += new EventHandler(StatsGUI_Activated);
			Load += new EventHandler(StatsGUILoad);
			HistoryLayoutTable.ResumeLayout(false);
			HistoryLayoutTable.PerformLayout();
			LastFetchLayoutTable.ResumeLayout(false);
			LastFetchLayoutTable.PerformLayout();
			groupBox1.ResumeLayout(false);
			groupBox2.ResumeLayout(false);
			tableLayoutPanel2.ResumeLayout(false);
			tableLayoutPanel2.PerformLayout();
			LastFetchTimesContainer.ResumeLayout(false);
			LastFetchTimesContainer.PerformLayout();
			groupBox3.ResumeLayout(false);
			groupBox3.PerformLayout();
			ResumeLayout(false);
		}
	}
}
