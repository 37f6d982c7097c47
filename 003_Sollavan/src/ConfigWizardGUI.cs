/*
 * InitializeComponent builds the pages once, adding the Welcome and Timespan steps only for first
 * use, and Back and Next walk them by index through _pages. Load fills the lists from
 * ApplicationLogic and preselects the saved choices. The Genres page is rebuilt each time it is
 * entered, because its genres depend on the stores ticked before it. Next checks the Sources and
 * Genres pages by Name before moving on, and on the last page Finish writes everything through
 * ApplicationLogic and closes the form.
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
	/// Configuration wizard: which stores and genres to get music from, the recording quality
	/// prices are shown for and, on first use, how far back the first fetch goes. Nothing is saved
	/// until Finish. The last page can ask MainGUI to open the Get Music window once this closes.
	/// </summary>
	public class ConfigWizardGUI : Form
	{
		private readonly ApplicationLogic _applicationController;
		private readonly bool _showFirstUseTabs;
		/// <summary>
		/// Kept in the same order as Pages.TabPages, so Pages.SelectedIndex indexes into it.
		/// </summary>
		private readonly List<TabPage> _pages = new List<TabPage>();
		private readonly Dictionary<TabPage, Core.Analytics.Screen> _pageScreens = new Dictionary<TabPage, Core.Analytics.Screen>();
		/// <summary>
		/// Maps a store key to its display name; the lists carry the key as each item's value.
		/// </summary>
		private SortedDictionary<string, string> _datasourceNames;
		/// <summary>
		/// Maps each saved store key to its genres; it pre-ticks the stores and drives the first
		/// genre fill.
		/// </summary>
		private SortedDictionary<string, List<string>> _selectedDatasourcesAndGenres;

		private TabControl Pages;
		private CheckedListBox SourcesList;
		private CheckedListBox GenresList;
		private ListBox QualityList;
		private ListBox TimespanList;
		private CheckBox OpenDigCheckbox;
		private Button BackButton;
		private Button NextButton;

		/// <summary>
		/// Set when the user finished with "get some music now" ticked.
		/// </summary>
		public bool OpenDigUIOnClose { get; private set; }

		public ConfigWizardGUI(ApplicationLogic applicationController, bool showFirstUseTabs)
		{
			_applicationController = applicationController;
			_showFirstUseTabs = showFirstUseTabs;
			InitializeComponent();
		}

		private void ConfigWizardGUILoad(object sender, EventArgs e)
		{
			_datasourceNames = _applicationController.GetAvailableDatasourceNames();
			_selectedDatasourcesAndGenres = _applicationController.GetSelectedDatasourcesAndGenres();
			foreach (var datasource in _datasourceNames)
			{
				SourcesList.Items.Add(new Option(datasource.Value, datasource.Key), _selectedDatasourcesAndGenres.ContainsKey(datasource.Key));
			}

			var preferLossless = _applicationController.GetApplicationSettings().bPreferredFormatIsLossless;
			foreach (var quality in _applicationController.GetRecordingQualityOptions())
			{
				QualityList.Items.Add(new Option(quality.Key, quality.Value));
				// Example: when lossless is not preferred, the "lossy" item gives true != false
				// and is selected; when it is preferred, any other item is. If several items
				// match, the last one stays selected.
				if (quality.Value.Equals("lossy") != preferLossless)
				{
					QualityList.SelectedIndex = QualityList.Items.Count - 1;
				}
			}

			// Compared in whole days, truncated on both sides, so a 7.5-day timespan matches a
			// 7-day option.
			var defaultDays = (int)_applicationController.GetApplicationSettings().DefaultFetchTimespan.TotalDays;
			foreach (var timespan in _applicationController.GetInitialFetchTimespanOptions())
			{
				TimespanList.Items.Add(new Option(timespan.Key, timespan.Value));
				if ((int)timespan.Value.TotalDays == defaultDays)
				{
					TimespanList.SelectedIndex = TimespanList.Items.Count - 1;
				}
			}

			OpenDigCheckbox.Checked = _showFirstUseTabs;
			ShowPage(0);
		}

		private void ShowPage(int index)
		{
			if (_pages[index].Name == "Genres")
			{
				FillGenres();
			}
			Pages.SelectedIndex = index;
			BackButton.Enabled = index > 0;
			NextButton.Text = index == _pages.Count - 1 ? "Finish" : "Next >";
			AppClient.ViewScreen(_pageScreens[_pages[index]]);
		}

		/// <summary>
		/// Genres of the ticked stores; a genre starts ticked when it is active in one of them
		/// now, and keeps the user's tick when coming back to the page.
		/// </summary>
		private void FillGenres()
		{
			var ticked = new HashSet<string>(GenresList.CheckedItems.Cast<string>());
			// An empty list counts as not filled yet, which also happens when the stores ticked
			// last time had no genres.
			var firstFill = GenresList.Items.Count == 0;
			var datasources = SelectedDatasourceNames();
			GenresList.Items.Clear();
			foreach (var genre in _applicationController.GetAvailableGenresForSpecifiedDatasources(datasources))
			{
				// Later fills keep the user's ticks, and genres new to the list start unticked.
				var check = firstFill
					? GenreManager.GenreIsSelectedInADatasource(genre, datasources, _selectedDatasourcesAndGenres)
					: ticked.Contains(genre);
				GenresList.Items.Add(genre, check);
			}
		}

		private List<string> SelectedDatasourceNames()
		{
			// These are store keys, not display names.
			return SourcesList.CheckedItems.Cast<Option>().Select(o => (string)o.Value).ToList();
		}

		private void BackButtonClick(object sender, EventArgs e)
		{
			// Going back skips the page checks.
			ShowPage(Pages.SelectedIndex - 1);
		}

		private void NextButtonClick(object sender, EventArgs e)
		{
			var page = _pages[Pages.SelectedIndex];
			if (page.Name == "Sources" && SourcesList.CheckedItems.Count == 0)
			{
				GUIHelper.ShowMessage("Sources", "Choose at least one source to get music from.", MessageType.Information, MessageButtons.Ok);
				return;
			}
			if (page.Name == "Genres" && GenresList.CheckedItems.Count == 0)
			{
				GUIHelper.ShowMessage("Genres", "Choose at least one genre.", MessageType.Information, MessageButtons.Ok);
				return;
			}
			if (Pages.SelectedIndex < _pages.Count - 1)
			{
				ShowPage(Pages.SelectedIndex + 1);
			}
			else
			{
				Finish();
			}
		}

		private void Finish()
		{
			_applicationController.SetPreferredDatasourceGenres(SelectedDatasourceNames(), GenresList.CheckedItems.Cast<string>().ToList());
			if (_showFirstUseTabs)
			{
				// This runs only in first-use mode, the only mode with a Timespan page; with
				// nothing selected there, the saved timespan stays as it was.
				_applicationController.SetApplicationRunBefore(true);
				if (TimespanList.SelectedItem != null)
				{
					_applicationController.SetPreferredFetchTimespan((TimeSpan)((Option)TimespanList.SelectedItem).Value);
				}
			}
			// Saves the settings, with the run-before flag set above.
			if (QualityList.SelectedItem != null)
			{
				_applicationController.SetPreferredMusicFormat((string)((Option)QualityList.SelectedItem).Value);
			}
			OpenDigUIOnClose = OpenDigCheckbox.Checked;
			Close();
		}

		/// <summary>
		/// A list entry showing its label and carrying the value ApplicationLogic takes.
		/// </summary>
		private class Option
		{
			public readonly string Label;
			public readonly object Value;

			public Option(string label, object value)
			{
				Label = label;
				Value = value;
			}

			/// <summary>
			/// List boxes show an item's ToString, so the label is what appears.
			/// </summary>
			public override string ToString()
			{
				return Label;
			}
		}

		private void AddPage(string name, string heading, Control content, Core.Analytics.Screen screen)
		{
			// The Name is what ShowPage and NextButtonClick test.
			var page = new TabPage(name) { Name = name, Padding = new Padding(8) };
			content.Dock = DockStyle.Fill;
			page.Controls.Add(content);
			// The heading is added after the Fill content so it docks first and takes the top
			// strip.
			page.Controls.Add(new Label { Text = heading, Dock = DockStyle.Top, Height = 40 });
			Pages.TabPages.Add(page);
			_pages.Add(page);
			// This is the screen reported to analytics whenever ShowPage shows the page.
			_pageScreens[page] = screen;
		}

		/// <summary>
		/// The order of the AddPage calls below is the order of the steps.
		/// </summary>
		private void InitializeComponent()
		{
			// The tabs are steps: the strip is hidden and Back/Next move between them.
			Pages = new TabControl { Dock = DockStyle.Fill, Appearance = TabAppearance.FlatButtons, ItemSize = new Size(0, 1), SizeMode = TabSizeMode.Fixed };
			SourcesList = new CheckedListBox { CheckOnClick = true };
			GenresList = new CheckedListBox { CheckOnClick = true };
			QualityList = new ListBox();
			TimespanList = new ListBox();
			OpenDigCheckbox = new CheckBox { Text = "Get some music now", AutoSize = true };

			if (_showFirstUseTabs)
			{
				AddPage("Welcome", "Welcome. The next few steps choose where your music comes from.",
					new Label { Text = "Pick the stores and genres you like, and the quality you buy in. You can change all of these later from Settings." },
					Core.Analytics.Screen.ConfigWizardWelcome);
			}
			AddPage("Sources", "Which stores should new music come from?", SourcesList, Core.Analytics.Screen.ConfigWizardSources);
			AddPage("Genres", "Which genres do you want?", GenresList, Core.Analytics.Screen.ConfigWizardGenres);
			AddPage("Quality", "Which recording quality do you buy? Prices are shown for it.", QualityList, Core.Analytics.Screen.ConfigWizardQuality);
			if (_showFirstUseTabs)
			{
				AddPage("Timespan", "How far back should the first fetch of new releases go?", TimespanList, Core.Analytics.Screen.ConfigWizardQuality);
			}
			var digPanel = new Panel();
			digPanel.Controls.Add(OpenDigCheckbox);
			AddPage("Dig", "All set. Press Finish to save.", digPanel, Core.Analytics.Screen.ConfigWizardDig);

			BackButton = new Button { Text = "< Back", Size = new Size(75, 23), Location = new Point(236, 6), UseVisualStyleBackColor = true };
			BackButton.Click += BackButtonClick;
			NextButton = new Button { Text = "Next >", Size = new Size(75, 23), Location = new Point(317, 6), UseVisualStyleBackColor = true };
			NextButton.Click += NextButtonClick;
			var buttonsPanel = new Panel { Dock = DockStyle.Bottom, Height = 36 };
			buttonsPanel.Controls.Add(BackButton);
			buttonsPanel.Controls.Add(NextButton);

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(404, 340);
			Controls.Add(Pages);
			Controls.Add(buttonsPanel);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ConfigWizardGUI";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Configuration wizard";
			Load += ConfigWizardGUILoad;
		}
	}
}
