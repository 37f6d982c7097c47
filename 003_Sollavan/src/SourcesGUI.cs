/*
 * Copies the per-source option flags and suppressed-genre flags from ApplicationLogic into two
 * nested dictionaries keyed by source name. Selecting a source fills the genre list and both
 * option boxes from those copies, and the check handlers write edits back into them for the
 * selected source. Save passes both dictionaries to SetDatasourceUserSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// Sources settings: for each store the genres fetched from it, and whether it is used when
	/// searching and when rechecking prices. Changes are made on copies and handed to
	/// ApplicationLogic on Save; Cancel leaves the settings as they were.
	/// </summary>
	public class SourcesGUI : Form
	{
		/// <summary>
		/// Key names in each source's option dictionary; Load, the selection handler and
		/// OptionCheckedChanged all use these same strings.
		/// </summary>
		private const string UseWhenSearching = "UseWhenSearching";
		private const string UseWhenRecheckingPrices = "UseWhenRecheckingPrices";

		private readonly ApplicationLogic _applicationController;
		/// <summary>
		/// Maps source name to option key to flag. Load builds new inner dictionaries, so edits
		/// never touch the controller's dictionaries before Save.
		/// </summary>
		private readonly SerializableDictionary<string, SerializableDictionary<string, bool>> _datasourceSettings = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
		private readonly SerializableDictionary<string, SerializableDictionary<string, bool>> _supressedGenres = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
		/// <summary>
		/// Kept in the same order as SourcesList's items, so a list index picks its datasource.
		/// </summary>
		private List<TrackDatasource> _datasources;
		/// <summary>
		/// True while the selection handler fills the controls; both change handlers return early
		/// while it is set.
		/// </summary>
		private bool _showingSource;

		private ListBox SourcesList;
		private CheckedListBox GenresList;
		private CheckBox UseWhenSearchingCheckbox;
		private CheckBox UseWhenRecheckingPricesCheckbox;
		private Button SaveButton;
		private Button CancelChangesButton;

		public SourcesGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void SourcesGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.SourceSettings);

			foreach (var source in _applicationController.GetDatasourceSettings())
			{
				_datasourceSettings[source.Key] = new SerializableDictionary<string, bool>();
				foreach (var setting in source.Value)
				{
					_datasourceSettings[source.Key][setting.Key] = setting.Value;
				}
			}
			foreach (var source in _applicationController.GetSupressedGenresState())
			{
				_supressedGenres[source.Key] = new SerializableDictionary<string, bool>();
				foreach (var genre in source.Value)
				{
					_supressedGenres[source.Key][genre.Key] = genre.Value;
				}
			}

			_datasources = _applicationController.GetAllDatasources();
			foreach (var datasource in _datasources)
			{
				SourcesList.Items.Add(datasource.GetLabel());
			}
			if (SourcesList.Items.Count > 0)
			{
				// Selecting index 0 raises SelectedIndexChanged, which fills the genres and
				// options for the first source.
				SourcesList.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Returns the source's inner dictionary, first storing an empty one if it is missing, so
		/// callers can write into it directly. Merely selecting a source therefore adds an empty
		/// entry that Save passes on.
		/// </summary>
		private SerializableDictionary<string, bool> SettingsOf(string datasourceName, SerializableDictionary<string, SerializableDictionary<string, bool>> settings)
		{
			if (!settings.ContainsKey(datasourceName))
			{
				settings[datasourceName] = new SerializableDictionary<string, bool>();
			}
			return settings[datasourceName];
		}

		private void SourcesListSelectedIndexChanged(object sender, EventArgs e)
		{
			if (SourcesList.SelectedIndex < 0)
			{
				return;
			}
			var datasource = _datasources[SourcesList.SelectedIndex];
			var name = datasource.GetName();
			var supressed = SettingsOf(name, _supressedGenres);
			var settings = SettingsOf(name, _datasourceSettings);

			// Filling the controls raises their change events; they are ignored until done.
			_showingSource = true;
			GenresList.Items.Clear();
			foreach (var genre in datasource.GetAllGenres().Keys)
			{
				bool isSupressed;
				// A genre is shown checked unless it is recorded as suppressed; a missing entry or
				// false both mean checked.
				GenresList.Items.Add(genre, !(supressed.TryGetValue(genre, out isSupressed) && isSupressed));
			}
			bool value;
			UseWhenSearchingCheckbox.Enabled = datasource.CanSearch;
			// When the source lacks the capability, its box is disabled and unchecked, whatever
			// flag is stored.
			UseWhenSearchingCheckbox.Checked = datasource.CanSearch && settings.TryGetValue(UseWhenSearching, out value) && value;
			UseWhenRecheckingPricesCheckbox.Enabled = datasource.CanRecheckPrices;
			UseWhenRecheckingPricesCheckbox.Checked = datasource.CanRecheckPrices && settings.TryGetValue(UseWhenRecheckingPrices, out value) && value;
			_showingSource = false;
		}

		private void GenresListItemCheck(object sender, ItemCheckEventArgs e)
		{
			if (_showingSource || SourcesList.SelectedIndex < 0)
			{
				return;
			}
			var supressed = SettingsOf(_datasources[SourcesList.SelectedIndex].GetName(), _supressedGenres);
			// ItemCheck fires before the item's state changes, so e.NewValue gives the new state;
			// an unchecked genre is stored as suppressed.
			supressed[(string)GenresList.Items[e.Index]] = e.NewValue != CheckState.Checked;
		}

		private void OptionCheckedChanged(object sender, EventArgs e)
		{
			if (_showingSource || SourcesList.SelectedIndex < 0)
			{
				return;
			}
			var settings = SettingsOf(_datasources[SourcesList.SelectedIndex].GetName(), _datasourceSettings);
			// Both keys are written whichever box changed, taking the on-screen states. For
			// example, a disabled, unchecked box stores false even if true was loaded.
			settings[UseWhenSearching] = UseWhenSearchingCheckbox.Checked;
			settings[UseWhenRecheckingPrices] = UseWhenRecheckingPricesCheckbox.Checked;
		}

		private void SaveButtonClick(object sender, EventArgs e)
		{
			_applicationController.SetDatasourceUserSettings(_datasourceSettings, _supressedGenres);
			Close();
		}

		private void CancelChangesButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			SourcesList = new ListBox { Location = new Point(12, 28), Size = new Size(160, 290) };
			SourcesList.SelectedIndexChanged += SourcesListSelectedIndexChanged;
			GenresList = new CheckedListBox { Location = new Point(184, 28), Size = new Size(220, 230), CheckOnClick = true };
			GenresList.ItemCheck += GenresListItemCheck;
			UseWhenSearchingCheckbox = new CheckBox { Text = "Use when searching", Location = new Point(184, 268), AutoSize = true };
			UseWhenSearchingCheckbox.CheckedChanged += OptionCheckedChanged;
			UseWhenRecheckingPricesCheckbox = new CheckBox { Text = "Use when rechecking prices", Location = new Point(184, 292), AutoSize = true };
			UseWhenRecheckingPricesCheckbox.CheckedChanged += OptionCheckedChanged;
			SaveButton = new Button { Text = "Save", Location = new Point(248, 330), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			SaveButton.Click += SaveButtonClick;
			CancelChangesButton = new Button { Text = "Cancel", Location = new Point(329, 330), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			CancelChangesButton.Click += CancelChangesButtonClick;

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(416, 364);
			Controls.Add(new Label { Text = "Sources:", Location = new Point(12, 10), AutoSize = true });
			Controls.Add(new Label { Text = "Genres to get:", Location = new Point(184, 10), AutoSize = true });
			Controls.Add(SourcesList);
			Controls.Add(GenresList);
			Controls.Add(UseWhenSearchingCheckbox);
			Controls.Add(UseWhenRecheckingPricesCheckbox);
			Controls.Add(SaveButton);
			Controls.Add(CancelChangesButton);
			CancelButton = CancelChangesButton;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SourcesGUI";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Sources";
			Load += SourcesGUILoad;
		}
	}
}
