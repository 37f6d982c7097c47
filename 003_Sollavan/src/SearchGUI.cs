/*
 * Collects artist, title and label and hands them to ApplicationLogic as one SearchCriteria. On
 * Load, the Search button is enabled only when GetDatasourceLabelsForSearching returns at least
 * one source. A click trims the three texts, stops with a hint when all are empty, and closes the
 * form only if SearchForTracks returns true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// Search window: artist, title and label, filled in with the last search. Search starts the
	/// background search over the stores used for searching and closes the window; the tracks
	/// found go to the playlist.
	/// </summary>
	public class SearchGUI : Form
	{
		private readonly ApplicationLogic _applicationController;

		private TextBox ArtistTextbox;
		private TextBox TitleTextbox;
		private TextBox LabelTextbox;
		private Label SourcesLabel;
		private Button SearchButton;
		private Button CancelSearchButton;

		public SearchGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void SearchGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.Search);

			var lastSearch = _applicationController.LastSearch;
			ArtistTextbox.Text = lastSearch.Artist ?? "";
			TitleTextbox.Text = lastSearch.Title ?? "";
			LabelTextbox.Text = lastSearch.Label ?? "";

			var sources = _applicationController.GetDatasourceLabelsForSearching();
			// Joins the source labels for display, e.g. two sources give "Searching: A, B".
			SourcesLabel.Text = sources.Count > 0
				? "Searching: " + string.Join(", ", sources)
				: "No sources are set to be used when searching (see Settings, Sources).";
			// Search is also the AcceptButton, so while it is disabled, pressing Enter starts no
			// search either.
			SearchButton.Enabled = sources.Count > 0;
		}

		private void SearchButtonClick(object sender, EventArgs e)
		{
			var criteria = new SearchCriteria(ArtistTextbox.Text.Trim(), TitleTextbox.Text.Trim(), LabelTextbox.Text.Trim());
			// The check runs on the trimmed texts, so boxes holding only spaces count as empty and
			// show the hint.
			if (criteria.Artist.Length == 0 && criteria.Title.Length == 0 && criteria.Label.Length == 0)
			{
				GUIHelper.ShowMessage("Search", "Enter an artist, a title or a label to search for.", MessageType.Information, MessageButtons.Ok);
				return;
			}

			// Refused (false) while another job runs; the window stays open so it can be tried again.
			if (_applicationController.SearchForTracks(criteria))
			{
				Close();
			}
		}

		private void CancelSearchButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			ArtistTextbox = new TextBox { Location = new Point(70, 12), Width = 300 };
			TitleTextbox = new TextBox { Location = new Point(70, 40), Width = 300 };
			LabelTextbox = new TextBox { Location = new Point(70, 68), Width = 300 };
			SourcesLabel = new Label { Location = new Point(12, 100), Size = new Size(360, 30) };
			SearchButton = new Button { Text = "Search", Location = new Point(214, 136), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			SearchButton.Click += SearchButtonClick;
			CancelSearchButton = new Button { Text = "Cancel", Location = new Point(295, 136), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			CancelSearchButton.Click += CancelSearchButtonClick;

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(384, 170);
			Controls.Add(new Label { Text = "Artist:", Location = new Point(12, 15), AutoSize = true });
			Controls.Add(new Label { Text = "Title:", Location = new Point(12, 43), AutoSize = true });
			Controls.Add(new Label { Text = "Label:", Location = new Point(12, 71), AutoSize = true });
			Controls.Add(ArtistTextbox);
			Controls.Add(TitleTextbox);
			Controls.Add(LabelTextbox);
			Controls.Add(SourcesLabel);
			Controls.Add(SearchButton);
			Controls.Add(CancelSearchButton);
			AcceptButton = SearchButton;
			CancelButton = CancelSearchButton;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SearchGUI";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Search";
			Load += SearchGUILoad;
		}
	}
}
