/*
 * Lists the filters held by ApplicationLogic in a details ListView and lets the user add, remove
 * or clear them. Every change goes through ApplicationLogic and is followed by RefreshList, which
 * rebuilds the whole list. The last column runs FilterManager.TestFilter for each filter against
 * the current playlist. The combo boxes for what a filter matches on and how it matches are filled
 * from the two label dictionaries and read back by SelectedIndex, so those parts of a filter are
 * chosen by position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// The filter list: ignore (exclude) and follow (include) filters on artist, remixer, label or
	/// genre, with add, remove and clear. Each change is saved at once through ApplicationLogic
	/// and applies to the tracks fetched from then on; the count column shows how many tracks on
	/// the playlist now each filter would keep out.
	/// </summary>
	public class FiltersGUI : Form
	{
		/// <summary>
		/// A Dictionary's Keys and Values enumerate in matching order, so KeyCombo item i (filled
		/// from Values) is turned back into Keys.ElementAt(i) when adding. Every filter listed must
		/// have one of these keys, as RefreshList looks its label up with the indexer.
		/// </summary>
		private static readonly Dictionary<FilterKey, string> KeyLabels = new Dictionary<FilterKey, string>
		{
			{ FilterKey.TrackArtist, "Artist" },
			{ FilterKey.TrackRemixer, "Remixer" },
			{ FilterKey.TrackPublishingLabel, "Label" },
			{ FilterKey.TrackGenre, "Genre" }
		};

		private static readonly Dictionary<FilterType, string> TypeLabels = new Dictionary<FilterType, string>
		{
			{ FilterType.OneWhereEquals, "is" },
			{ FilterType.OneWhichContains, "contains" }
		};

		private readonly ApplicationLogic _applicationController;

		private ListView FiltersList;
		private ComboBox ActionCombo;
		private ComboBox KeyCombo;
		private ComboBox TypeCombo;
		private TextBox ValueTextbox;
		private Button AddButton;
		private Button RemoveButton;
		private Button ClearButton;
		private Button CloseButton;

		public FiltersGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void FiltersGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.FilterSettings);
			RefreshList();
		}

		/// <summary>
		/// The playlist is read once and handed to TestFilter for each filter. Each row's Tag keeps
		/// the filter object itself, so RemoveButtonClick can pass the same instances back.
		/// </summary>
		private void RefreshList()
		{
			var playlist = _applicationController.GetPlaylistArray();
			FiltersList.BeginUpdate();
			FiltersList.Items.Clear();
			foreach (var filter in _applicationController.GetFilters())
			{
				var item = new ListViewItem(new[]
				{
					filter.IsInclude() ? "Follow" : "Ignore",
					KeyLabels[filter.Key],
					TypeLabels[filter.Type],
					filter.Value,
					FilterManager.TestFilter(filter, playlist).ToString()
				}) { Tag = filter };
				FiltersList.Items.Add(item);
			}
			FiltersList.EndUpdate();
		}

		private void AddButtonClick(object sender, EventArgs e)
		{
			if (string.IsNullOrWhiteSpace(ValueTextbox.Text))
			{
				GUIHelper.ShowMessage("Filters", "Enter the name or word to filter on.", MessageType.Information, MessageButtons.Ok);
				return;
			}
			// Index 0 of ActionCombo is Ignore. For example, Follow, Label, contains and " Foo "
			// become TrackFilter(TrackPublishingLabel, "include", "Foo", OneWhichContains).
			var filter = new TrackFilter(KeyLabels.Keys.ElementAt(KeyCombo.SelectedIndex),
				ActionCombo.SelectedIndex == 0 ? "exclude" : "include",
				ValueTextbox.Text.Trim(),
				TypeLabels.Keys.ElementAt(TypeCombo.SelectedIndex));
			_applicationController.AddFilters(new List<TrackFilter> { filter });
			ValueTextbox.Clear();
			RefreshList();
		}

		private void RemoveButtonClick(object sender, EventArgs e)
		{
			var selected = FiltersList.SelectedItems.Cast<ListViewItem>().Select(i => (TrackFilter)i.Tag).ToList();
			if (selected.Count > 0)
			{
				_applicationController.RemoveFilters(selected);
				RefreshList();
			}
		}

		private void ClearButtonClick(object sender, EventArgs e)
		{
			if (GUIHelper.ShowMessageAndGetResponse("Confirm clear all", "Are you sure you want to remove every filter, including the artists and labels you follow?",
				MessageType.Question, MessageButtons.OkCancel) == MessageResult.Ok)
			{
				// Filters are emptied first and then persisted, so what is saved is the empty
				// list.
				_applicationController.RemoveAllFilters();
				_applicationController.PersistFilters();
				RefreshList();
			}
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			FiltersList = new ListView { Location = new Point(12, 12), Size = new Size(500, 260), View = View.Details, FullRowSelect = true, HideSelection = false };
			FiltersList.Columns.Add("Action", 60);
			FiltersList.Columns.Add("On", 70);
			FiltersList.Columns.Add("Match", 60);
			FiltersList.Columns.Add("Value", 210);
			FiltersList.Columns.Add("Playlist tracks kept out", 95);

			ActionCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 284), Width = 70 };
			ActionCombo.Items.AddRange(new object[] { "Ignore", "Follow" });
			ActionCombo.SelectedIndex = 0;
			KeyCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(88, 284), Width = 80 };
			KeyCombo.Items.AddRange(KeyLabels.Values.ToArray<object>());
			KeyCombo.SelectedIndex = 0;
			TypeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(174, 284), Width = 70 };
			TypeCombo.Items.AddRange(TypeLabels.Values.ToArray<object>());
			TypeCombo.SelectedIndex = 0;
			ValueTextbox = new TextBox { Location = new Point(250, 284), Width = 181 };
			AddButton = new Button { Text = "Add", Location = new Point(437, 283), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			AddButton.Click += AddButtonClick;
			RemoveButton = new Button { Text = "Remove selected", Location = new Point(12, 320), Size = new Size(110, 23), UseVisualStyleBackColor = true };
			RemoveButton.Click += RemoveButtonClick;
			ClearButton = new Button { Text = "Clear all", Location = new Point(128, 320), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			ClearButton.Click += ClearButtonClick;
			CloseButton = new Button { Text = "Close", Location = new Point(437, 320), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			CloseButton.Click += CloseButtonClick;

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(524, 354);
			Controls.AddRange(new Control[] { FiltersList, ActionCombo, KeyCombo, TypeCombo, ValueTextbox, AddButton, RemoveButton, ClearButton, CloseButton });
			AcceptButton = AddButton;
			CancelButton = CloseButton;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FiltersGUI";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Filters";
			Load += FiltersGUILoad;
		}
	}
}
