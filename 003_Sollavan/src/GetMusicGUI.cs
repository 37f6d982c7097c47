/*
 * Offers five ways of fetching tracks, one TabPage each, built in InitializeComponent; the lists
 * and combos are filled in the Load handler from what ApplicationLogic reports about the chosen
 * sources and genres. Each Get handler reads the ticked or selected entries, calls the matching
 * ApplicationLogic method and closes the window, except where it finds nothing usable chosen. The
 * small option classes wrap a value with the text a list shows through ToString, and the handlers
 * cast the selected items back to them. The three link handlers only set a flag and close, leaving
 * MainGUI to act on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using APICommon.TrackDatasourceConfig;
using Core;
using Core.Analytics;
using Core.TrackDatasourceConfiguration;

namespace Sollavan
{
	/// <summary>
	/// The Get Music window: one tab per way of finding tracks (latest releases, store charts,
	/// popular tracks, DJ charts, more by the artists and labels shortlisted before). Each Get
	/// button starts the background job in ApplicationLogic and closes the window; MainGUI shows
	/// the job's progress. The links at the bottom close the window and ask MainGUI to open
	/// another one.
	/// </summary>
	public class GetMusicGUI : Form
	{
		private readonly ApplicationLogic _applicationController;

		private TabControl Tabs;
		private ComboBox LatestPeriodCombo;
		private RadioButton LatestAllRadio;
		private RadioButton LatestFollowedRadio;
		private CheckedListBox StoreChartsList;
		private CheckedListBox PopularGenresList;
		private CheckedListBox DJChartGenresList;
		private CheckedListBox DJChartsList;
		private RadioButton MoreByArtistRadio;
		private RadioButton MoreByLabelRadio;
		private ComboBox MoreByOrderCombo;
		private ListBox MoreByList;
		private LinkLabel WizardLink;
		private LinkLabel WhoIFollowLink;
		private LinkLabel SourcesLink;

		/// <summary>
		/// Set when the user asked for the configuration wizard; MainGUI opens it after this closes.
		/// </summary>
		public bool OpenConfigurationWizardOnClose { get; private set; }

		/// <summary>
		/// Set when the user asked for the list of followed artists and labels.
		/// </summary>
		public bool OpenWhoIFollowOnClose { get; private set; }

		/// <summary>
		/// Set when the user asked for the sources settings.
		/// </summary>
		public bool OpenSourcesSettingsOnClose { get; private set; }

		public GetMusicGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void GetMusicGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.GetMusic);

			// The periods of the (hidden) Get Latest menus; -1 is since the last fetch.
			LatestPeriodCombo.Items.AddRange(new object[]
			{
				new PeriodOption("Since last time", -1), new PeriodOption("2 days", 2), new PeriodOption("1 week", 7),
				new PeriodOption("2 weeks", 14), new PeriodOption("1 month", 30), new PeriodOption("3 months", 90)
			});
			LatestPeriodCombo.SelectedIndex = 0;
			// Following-only fetches are offered just when ApplicationLogic reports something
			// followed; otherwise the all-tracks radio, checked by default, stays the only usable
			// choice.
			LatestFollowedRadio.Enabled = _applicationController.IsFollowingSomething();

			var selected = _applicationController.GetSelectedDatasourcesAndGenres();
			// The result maps each chosen source name to its genres. They are flattened and
			// normalised, so a genre below starts ticked only when its text equals one of these
			// normalised keys.
			var chosenGenres = new HashSet<string>(selected.Values.SelectMany(g => g).Select(GenreManager.GetNormalisedGenreKey));
			// Charts are offered for the chosen sources only, as only those are fetched.
			foreach (var datasource in _applicationController.GetAllDatasources().Where(d => d.Configuration != null && selected.ContainsKey(d.GetName())))
			{
				if (datasource.Configuration.CanGetSalesCharts)
				{
					StoreChartsList.Items.Add(new StoreChartOption(datasource, TrackDatasourceConfig.StoreChartType.Sales), true);
				}
				if (datasource.Configuration.CanGetCuratedCharts)
				{
					StoreChartsList.Items.Add(new StoreChartOption(datasource, TrackDatasourceConfig.StoreChartType.Curated), true);
				}
			}

			// Genres on offer are those of the chosen sources (of every source while none is
			// chosen); the chosen genres start ticked.
			var sources = selected.Count > 0 ? selected.Keys.ToList() : _applicationController.GetAvailableDatasourceNames().Keys.ToList();
			// Both genre lists get the same entries and start with the same ticks, but are ticked
			// independently afterwards.
			foreach (var genre in _applicationController.GetAvailableGenresForSpecifiedDatasources(sources))
			{
				PopularGenresList.Items.Add(genre, chosenGenres.Contains(genre));
				DJChartGenresList.Items.Add(genre, chosenGenres.Contains(genre));
			}

			// Index 0 maps to "recent" and index 1 to "count" in LoadMoreByButtonClick.
			MoreByOrderCombo.Items.AddRange(new object[] { "Most recent", "Most shortlisted" });
			MoreByOrderCombo.SelectedIndex = 0;
		}

		private void GetLatestButtonClick(object sender, EventArgs e)
		{
			// Days is -1 for Since last time, otherwise a count of days, passed on unchanged to
			// whichever fetch the radio picks.
			var days = ((PeriodOption)LatestPeriodCombo.SelectedItem).Days;
			if (LatestFollowedRadio.Checked)
			{
				_applicationController.GetLatestFollowedTracks(days);
			}
			else
			{
				_applicationController.GetLatestTracks(days);
			}
			Close();
		}

		private void GetStoreChartsButtonClick(object sender, EventArgs e)
		{
			var charts = StoreChartsList.CheckedItems.Cast<StoreChartOption>().Select(o => o.Request).ToList();
			// With nothing ticked the window just stays open. The Popular tab, by contrast, passes
			// an empty genre list on and closes.
			if (charts.Count > 0)
			{
				_applicationController.GetStoreCharts(charts);
				Close();
			}
		}

		private void GetPopularButtonClick(object sender, EventArgs e)
		{
			_applicationController.GetPopularTracks(PopularGenresList.CheckedItems.Cast<string>().ToList());
			Close();
		}

		private void FindDJChartsButtonClick(object sender, EventArgs e)
		{
			// Finding charts only refills the right-hand list, with every found chart ticked. The
			// window stays open so the user can untick some before getting tracks.
			DJChartsList.Items.Clear();
			foreach (var chart in _applicationController.GetDJChartOptions(DJChartGenresList.CheckedItems.Cast<string>().ToList()))
			{
				DJChartsList.Items.Add(chart, true);
			}
		}

		private void GetDJChartsButtonClick(object sender, EventArgs e)
		{
			// Each ticked chart is passed on as its ToString text, whatever type GetDJChartOptions
			// returned.
			var charts = DJChartsList.CheckedItems.Cast<object>().Select(c => c.ToString()).ToList();
			if (charts.Count > 0)
			{
				_applicationController.GetTracksFromCharts(charts);
				Close();
			}
		}

		private void LoadMoreByButtonClick(object sender, EventArgs e)
		{
			var getMoreByType = MoreByArtistRadio.Checked ? "Artist" : "PublishingLabel";
			var actions = MoreByArtistRadio.Checked
				? _applicationController.GetMoreByArtistOptions(null)
				: _applicationController.GetMoreByPublishingLabelOptions(null);
			var orderBy = MoreByOrderCombo.SelectedIndex == 1 ? "count" : "recent";

			MoreByList.Items.Clear();
			// The placeholder added when nothing comes back is a plain string, so
			// GetMoreByButtonClick's cast to MoreByOption gives null for it and does nothing.
			foreach (var summary in ApplicationLogic.BuildOrderedShortlistedActionSummaryList(actions, getMoreByType, orderBy))
			{
				MoreByList.Items.Add(new MoreByOption(summary));
			}
			if (MoreByList.Items.Count == 0)
			{
				MoreByList.Items.Add("Nothing shortlisted yet");
			}
		}

		private void GetMoreByButtonClick(object sender, EventArgs e)
		{
			var option = MoreByList.SelectedItem as MoreByOption;
			if (option == null)
			{
				return;
			}
			if (MoreByArtistRadio.Checked)
			{
				_applicationController.GetMoreByArtist(option.Summary.Key);
			}
			else
			{
				_applicationController.GetMoreByPublishingLabel(option.Summary.Key);
			}
			Close();
		}

		private void WizardLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			OpenConfigurationWizardOnClose = true;
			Close();
		}

		private void WhoIFollowLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			OpenWhoIFollowOnClose = true;
			Close();
		}

		private void SourcesLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			OpenSourcesSettingsOnClose = true;
			Close();
		}

		private class PeriodOption
		{
			public readonly string Label;
			public readonly int Days;

			public PeriodOption(string label, int days)
			{
				Label = label;
				Days = days;
			}

			public override string ToString()
			{
				return Label;
			}
		}

		private class StoreChartOption
		{
			public readonly StoreChartGetRequest Request;
			private readonly string _text;

			public StoreChartOption(TrackDatasource datasource, TrackDatasourceConfig.StoreChartType chartType)
			{
				Request = new StoreChartGetRequest { StoreName = datasource.GetName(), ChartType = chartType };
				var title = chartType == TrackDatasourceConfig.StoreChartType.Sales
					? datasource.Configuration.SalesChartTitle
					: datasource.Configuration.CuratedChartTitle;
				// A store labelled Shop whose sales chart has no title is listed as "Shop - Sales
				// charts", the enum name followed by charts.
				_text = datasource.GetLabel() + " - " + (string.IsNullOrEmpty(title) ? chartType + " charts" : title);
			}

			public override string ToString()
			{
				return _text;
			}
		}

		private class MoreByOption
		{
			public readonly UserShortlistedActionSummary Summary;

			public MoreByOption(UserShortlistedActionSummary summary)
			{
				Summary = summary;
			}

			public override string ToString()
			{
				// For a key Foo shortlisted 3 times this reads "Foo (3 shortlisted, last " then
				// MostRecent's short date and ")".
				return Summary.Key + " (" + Summary.Count + " shortlisted, last " + Summary.MostRecent.ToShortDateString() + ")";
			}
		}

		private static TabPage AddPage(TabControl tabs, string text, Control content, Button getButton)
		{
			var page = new TabPage(text) { Padding = new Padding(6) };
			content.Dock = DockStyle.Fill;
			getButton.Dock = DockStyle.Bottom;
			// Docking lays controls out from the last added to the first, so the Bottom button
			// added second claims its strip before the Fill content takes what is left. Swapping
			// these two calls would let the content cover the button.
			page.Controls.Add(content);
			page.Controls.Add(getButton);
			tabs.TabPages.Add(page);
			return page;
		}

		private static Button NewButton(string text, EventHandler click)
		{
			var button = new Button { Text = text, Height = 28, UseVisualStyleBackColor = true };
			button.Click += click;
			return button;
		}

		/// <summary>
		/// The same docking order holds here. In the DJ charts panel the genre list docks left
		/// first, then the Find button beside it, then the chart list fills the rest. The form's
		/// links panel docks at the bottom before Tabs fills the remaining space.
		/// </summary>
		private void InitializeComponent()
		{
			Tabs = new TabControl { Dock = DockStyle.Fill };

			// Latest
			LatestPeriodCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(110, 10), Width = 160 };
			LatestAllRadio = new RadioButton { Text = "All new tracks from my sources and genres", Checked = true, Location = new Point(10, 45), AutoSize = true };
			LatestFollowedRadio = new RadioButton { Text = "Only artists and labels I follow", Location = new Point(10, 70), AutoSize = true };
			var latestPanel = new Panel();
			latestPanel.Controls.Add(new Label { Text = "Released in:", Location = new Point(10, 13), AutoSize = true });
			latestPanel.Controls.Add(LatestPeriodCombo);
			latestPanel.Controls.Add(LatestAllRadio);
			latestPanel.Controls.Add(LatestFollowedRadio);
			AddPage(Tabs, "Latest", latestPanel, NewButton("Get latest", GetLatestButtonClick));

			// Store charts
			StoreChartsList = new CheckedListBox { CheckOnClick = true };
			AddPage(Tabs, "Store charts", StoreChartsList, NewButton("Get store charts", GetStoreChartsButtonClick));

			// Popular
			PopularGenresList = new CheckedListBox { CheckOnClick = true };
			AddPage(Tabs, "Popular", PopularGenresList, NewButton("Get popular tracks", GetPopularButtonClick));

			// DJ charts
			DJChartGenresList = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Left, Width = 200 };
			DJChartsList = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Fill };
			var findChartsButton = NewButton("Find charts >", FindDJChartsButtonClick);
			findChartsButton.Dock = DockStyle.Left;
			findChartsButton.Width = 100;
			var djPanel = new Panel();
			djPanel.Controls.Add(DJChartsList);
			djPanel.Controls.Add(findChartsButton);
			djPanel.Controls.Add(DJChartGenresList);
			AddPage(Tabs, "DJ charts", djPanel, NewButton("Get tracks from charts", GetDJChartsButtonClick));

			// More by
			MoreByArtistRadio = new RadioButton { Text = "Artists", Checked = true, Location = new Point(10, 8), Size = new Size(75, 20) };
			MoreByLabelRadio = new RadioButton { Text = "Labels", Location = new Point(90, 8), Size = new Size(75, 20) };
			MoreByOrderCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(170, 6), Width = 130 };
			var loadButton = NewButton("Show", LoadMoreByButtonClick);
			loadButton.Location = new Point(310, 4);
			loadButton.Width = 70;
			var moreByTop = new Panel { Dock = DockStyle.Top, Height = 36 };
			moreByTop.Controls.AddRange(new Control[] { MoreByArtistRadio, MoreByLabelRadio, MoreByOrderCombo, loadButton });
			MoreByList = new ListBox { Dock = DockStyle.Fill };
			var moreByPanel = new Panel();
			moreByPanel.Controls.Add(MoreByList);
			moreByPanel.Controls.Add(moreByTop);
			AddPage(Tabs, "More by", moreByPanel, NewButton("Get more by the selected one", GetMoreByButtonClick));

			WizardLink = new LinkLabel { Text = "Configuration wizard", AutoSize = true, Location = new Point(10, 8) };
			WizardLink.LinkClicked += WizardLinkClicked;
			WhoIFollowLink = new LinkLabel { Text = "Who I follow", AutoSize = true, Location = new Point(160, 8) };
			WhoIFollowLink.LinkClicked += WhoIFollowLinkClicked;
			SourcesLink = new LinkLabel { Text = "Sources settings", AutoSize = true, Location = new Point(270, 8) };
			SourcesLink.LinkClicked += SourcesLinkClicked;
			var linksPanel = new Panel { Dock = DockStyle.Bottom, Height = 30 };
			linksPanel.Controls.AddRange(new Control[] { WizardLink, WhoIFollowLink, SourcesLink });

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(520, 420);
			Controls.Add(Tabs);
			Controls.Add(linksPanel);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "GetMusicGUI";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Get Music";
			Load += GetMusicGUILoad;
		}
	}
}
