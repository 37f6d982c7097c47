/*
 * Handles the main window's playlist-pruning menu, offline preloading, skip-setting checkboxes and
 * the menu items that open secondary dialogs, passing every action to the shared
 * _applicationController. Each remove-by button stores a category keyword in the shared context
 * menu's Tag and then shows the menu below itself. The menu's Opening handler reads that keyword,
 * rebuilds the items from the controller's current counts, and gives each item its key as Tag.
 * That item's click handler passes the key back to the matching controller removal method. The
 * dialog helpers either keep one form in a field and reopen it, or build a new form on every call.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;
using Core;
using Analytics = Core.Analytics;

namespace Sollavan
{
	public partial class MainGUI : Form
	{
		/// <summary>
		/// Rebuilds the shared menu each time it opens, so the counts shown match the playlist at
		/// that moment. It relies on the caller setting Tag before Show, because Show raises this
		/// event. A Tag that matches no case, or a category with no counts, leaves the menu empty
		/// until the fallback label below is added.
		/// </summary>
		private void PlaylistRemoveByXContextMenuStripOpening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			playlistRemoveByXContextMenuStrip.Items.Clear();
			// A Tag that is not a string becomes null here and matches no case.
			var filter = playlistRemoveByXContextMenuStrip.Tag as string;
			switch (filter)
			{
				case "source":
					foreach (var reason in _applicationController.GetPlaylistSourcesCounts())
					{
						// Each pair's Key is the filter value and its Value is the track count. A
						// key "X" with 12 tracks reads "Remove tracks just from X (12)".
						var reasonText = $"Remove tracks just from {reason.Key} ({reason.Value})";
						// The key goes in Tag so the shared click handler can tell which entry was
						// chosen without parsing the display text.
						var item = new ToolStripButton { Text = reasonText, AutoSize = true, Tag = reason.Key };
						item.Click += SourceMenuButtonClick;
						playlistRemoveByXContextMenuStrip.Items.Add(item);
					}
					break;
				case "genre":
					// The genre menu lists two groups. Tracks whose only genre is the key come
					// first, then tracks tagged with it among other genres. The same genre can
					// appear in both groups, each with its own handler.
					foreach (var genre in _applicationController.GetPlaylistGenreOnlyCounts())
					{
						var genreText = string.Format("Remove tracks that are only \"{0}\" ({1})", genre.Key, genre.Value);
						var item = new ToolStripButton { Text = genreText, AutoSize = true, Tag = genre.Key };
						item.Click += GenreOnlyMenuButtonClick;
						playlistRemoveByXContextMenuStrip.Items.Add(item);
					}
					foreach (var genre in _applicationController.GetPlaylistGenreTaggedCounts())
					{
						var genreText = string.Format("Remove tracks that are tagged \"{0}\" ({1})", genre.Key, genre.Value);
						var item = new ToolStripButton { Text = genreText, AutoSize = true, Tag = genre.Key };
						item.Click += GenreTaggedMenuButtonClick;
						playlistRemoveByXContextMenuStrip.Items.Add(item);
					}
					break;
				case "label":
					foreach (var label in _applicationController.GetPlaylistLabelCounts())
					{
						var labelText = string.Format("Remove tracks on {0} ({1})", label.Key, label.Value);
						var item = new ToolStripButton { Text = labelText, AutoSize = true, Tag = label.Key };
						item.Click += LabelMenuButtonClick;
						playlistRemoveByXContextMenuStrip.Items.Add(item);
					}
					break;
				case "artist":
					foreach (var artist in _applicationController.GetPlaylistArtistCounts())
					{
						var artistText = string.Format("Remove tracks by \"{0}\" ({1})", artist.Key, artist.Value);
						var item = new ToolStripButton { Text = artistText, AutoSize = true, Tag = artist.Key };
						item.Click += ArtistMenuButtonClick;
						playlistRemoveByXContextMenuStrip.Items.Add(item);
					}
					break;
				case "age":
					foreach (var age in _applicationController.GetPlaylistDateCounts())
					{
						var ageText = string.Format("Remove tracks {0} ({1})", age.Key, age.Value);
						var item = new ToolStripButton { Text = ageText, AutoSize = true, Tag = age.Key };
						item.Click += AgeMenuButtonClick;
						playlistRemoveByXContextMenuStrip.Items.Add(item);
					}
					break;
				case "bpm":
					foreach (var bpm in _applicationController.GetPlaylistBpmCounts())
					{
						var bpmText = string.Format("Remove tracks {0} ({1})", bpm.Key, bpm.Value);
						var item = new ToolStripButton { Text = bpmText, AutoSize = true, Tag = bpm.Key };
						item.Click += BpmMenuButtonClick;
						playlistRemoveByXContextMenuStrip.Items.Add(item);
					}
					break;
			}
			// This runs for every category, so any empty menu shows this one label text.
			if (playlistRemoveByXContextMenuStrip.Items.Count == 0)
			{
				var label = new ToolStripLabel { Text = "No single genre tracks", AutoSize = true };
				playlistRemoveByXContextMenuStrip.Items.Add(label);
			}
			// The separator and Cancel button are added in every case, so the menu is never empty.
			// Cancel has no Click handler and starts no removal.
			playlistRemoveByXContextMenuStrip.Items.Add(new ToolStripSeparator());
			var cancelButton = new ToolStripButton { Text = "Cancel", AutoSize = true };
			playlistRemoveByXContextMenuStrip.Items.Add(cancelButton);
		}

		/// <summary>
		/// The removal handlers below share one pattern. Each reads the filter key from the clicked
		/// item's Tag and calls one controller removal method with it and true. They differ only in
		/// which method they call.
		/// </summary>
		private void SourceMenuButtonClick(object sender, EventArgs e)
		{
			var filter = ((ToolStripButton) sender).Tag as string;
			_applicationController.RemoveTracksFromPlaylistBySource(filter, true);
		}

		private void AgeMenuButtonClick(object sender, EventArgs e)
		{
			var filter = ((ToolStripButton)sender).Tag as string;
			_applicationController.RemoveTracksFromPlaylistByAge(filter, true);
		}

		private void BpmMenuButtonClick(object sender, EventArgs e)
		{
			var filter = ((ToolStripButton) sender).Tag as string;
			_applicationController.RemoveTracksFromPlaylistByBpm(filter, true);
		}

		private void GenreOnlyMenuButtonClick(object sender, EventArgs e)
		{
			var filter = ((ToolStripButton) sender).Tag as string;
			_applicationController.RemoveTracksFromPlaylistByOnlyGenre(filter, true);
		}

		private void GenreTaggedMenuButtonClick(object sender, EventArgs e)
		{
			var filter = ((ToolStripButton)sender).Tag as string;
			_applicationController.RemoveTracksFromPlaylistByTaggedGenre(filter, true);
		}

		private void LabelMenuButtonClick(object sender, EventArgs e)
		{
			var filter = ((ToolStripButton)sender).Tag as string;
			_applicationController.RemoveTracksFromPlaylistByLabel(filter, true);
		}

		private void ArtistMenuButtonClick(object sender, EventArgs e)
		{
			var filter = ((ToolStripButton)sender).Tag as string;
			_applicationController.RemoveTracksFromPlaylistByArtist(filter, true);
		}

		private void RemoveBySourceButtonClick(object sender, EventArgs e)
		{
			// The remove-by button handlers below share one pattern and differ only in the keyword
			// they store in Tag.
			var button = (Button)sender;
			// (0, Height) is the button's bottom-left corner in its own coordinates. Converting it
			// to screen coordinates opens the menu just below the button. A 23-pixel-high button
			// whose top-left is at screen (100, 200) gives (100, 223).
			var p = new Point(0, button.Height);
			p = button.PointToScreen(p);
			button.Enabled = false;
			// Tag must be set before Show, because the Opening handler reads it while the menu is
			// being shown.
			playlistRemoveByXContextMenuStrip.Tag = "source";
			playlistRemoveByXContextMenuStrip.Show(p);
			button.Enabled = true;
		}

		private void RemoveByGenreButtonClick(object sender, EventArgs e)
		{
			var button = (Button)sender;
			var p = new Point(0, button.Height);
			p = button.PointToScreen(p);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "genre";
			playlistRemoveByXContextMenuStrip.Show(p);
			button.Enabled = true;
		}

		private void RemoveByLabelButtonClick(object sender, EventArgs e)
		{
			var button = (Button)sender;
			var p = new Point(0, button.Height);
			p = button.PointToScreen(p);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "label";
			playlistRemoveByXContextMenuStrip.Show(p);
			button.Enabled = true;
		}

		private void RemoveByArtistButtonClick(object sender, EventArgs e)
		{
			var button = (Button)sender;
			var p = new Point(0, button.Height);
			p = button.PointToScreen(p);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "artist";
			playlistRemoveByXContextMenuStrip.Show(p);
			button.Enabled = true;
		}

		private void RemoveByAgeButtonClick(object sender, EventArgs e)
		{
			var button = (Button)sender;
			var p = new Point(0, button.Height);
			p = button.PointToScreen(p);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "age";
			playlistRemoveByXContextMenuStrip.Show(p);
			button.Enabled = true;
		}

		private void RemoveByBPMButtonClick(object sender, EventArgs e)
		{
			var button = (Button)sender;
			var p = new Point(0, button.Height);
			p = button.PointToScreen(p);
			button.Enabled = false;
			playlistRemoveByXContextMenuStrip.Tag = "bpm";
			playlistRemoveByXContextMenuStrip.Show(p);
			button.Enabled = true;
		}

		private void ListenOfflinePlaylistButtonClick(object sender, EventArgs e)
		{
			// Preloading starts only when at least one playlist track is not yet preloaded, so a
			// fully preloaded list does nothing.
			if (_applicationController.GetPlaylistNonPreloadedTracksCount() > 0) {
				_applicationController.PreloadTracks(TrackListType.Playlist);
			}
		}

		private void ListenOfflineShortlistButtonClick(object sender, EventArgs e)
		{
			// This is the same guard as for the playlist, using the shortlist's count and list
			// type.
			if (_applicationController.GetShortlistNonPreloadedTracksCount() > 0) {
				_applicationController.PreloadTracks(TrackListType.Shortlist);
			}
		}

		private void IgnoreArtistWhenSkippingCheckboxCheckedChanged(object sender, EventArgs e)
		{
			// The new value is written to the settings object and saved at once, so every check or
			// uncheck is persisted.
			_applicationController.GetApplicationSettings().IgnoreArtistWhenSkipping = this.IgnoreArtistWhenSkippingCheckbox.Checked;
			_applicationController.SaveApplicationSettings();
		}

        private void IgnoreLabelWhenSkippingCheckboxCheckedChanged(object sender, EventArgs e)
        {
            // This follows the same write-then-save order as the artist checkbox, for the label
            // setting.
            _applicationController.GetApplicationSettings().IgnoreLabelWhenSkipping = this.IgnoreLabelWhenSkippingCheckbox.Checked;
            _applicationController.SaveApplicationSettings();
        }

		private void DigToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			ShowDigUI();
		}

		/// <summary>
		/// The menu item and the get-music button both reach the dialog through this method.
		/// </summary>
		private void ShowDigUI()
		{
			// Opens nothing while the background job manager reports that it is processing.
			if (BackgroundJobManager.IsProcessing(true)) {
				return;
			}
			var form = new GetMusicGUI(_applicationController);
			// ShowDialog blocks until the dialog closes, so the flags below hold the user's final
			// choice.
			form.ShowDialog();
			// Only the first set flag is acted on, in this order. The configuration wizard wins
			// over the follow list, which wins over the sources settings.
			if (form.OpenConfigurationWizardOnClose)
			{
				ShowConfigurationWizard(false);
			}
			else if (form.OpenWhoIFollowOnClose)
			{
				ShowWhoIFollowUI();
			}
			else if (form.OpenSourcesSettingsOnClose)
			{
				ShowSourcesSettingsUI();
			}
		}

		private void ShowWhoIFollowUI()
		{
			// A new follow form is created on every call and is not kept in a field.
			var form = new WhoIFollowGUI(_applicationController);
			form.ShowDialog();
		}

		private void ShowApplyFixUI()
		{
			// The form is created on first use and kept in the field. Later calls reopen the same
			// instance, which keeps its state between openings.
			if (_applyFixUI == null) {
				_applyFixUI = new ApplyFixGUI(_applicationController);
			}
			_applyFixUI.ShowDialog();
		}

		private void ShowSourcesSettingsUI()
		{
			var form = new SourcesGUI(_applicationController);
			form.ShowDialog();
		}

		private void ShowManageDevicesUI()
		{
			if (_manageDevicesUI == null) {
				_manageDevicesUI = new ManageDevicesGUI(_applicationController);
			}
			_manageDevicesUI.ShowDialog();
		}

		private void ShowManageCredentialsUI(string walletKey)
		{
			// Unlike the other cached forms, this one is disposed and set back to null after each
			// showing. The next call therefore builds a fresh form with the walletKey passed at
			// that time.
			if (_manageCredentialsUI == null) {
				_manageCredentialsUI = new ManageCredentialsGUI(_applicationController, walletKey);
			}
			_manageCredentialsUI.ShowDialog();
			_manageCredentialsUI.Dispose();
			_manageCredentialsUI = null;
		}

		private void ChatToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			// The chat form is built once with the user ID known at that moment and reused after
			// that, so a later change of ID does not reach it.
			if (_chatUI == null) {
				_chatUI = new ChatGUI(_applicationController.GetChatUserID());
			}
			_chatUI.ShowDialog();
		}

		private void GetMusicButtonClick(object sender, System.EventArgs e)
		{
			ShowDigUI();
		}

		private void WhoIFollowToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			ShowWhoIFollowUI();
		}

		private void AutoSyncImageButtonClick(object sender, System.EventArgs e)
		{
			_applicationController.DoAutoSync();
		}

		private void ApplyFixToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			ShowApplyFixUI();
		}

		private void ManageDevicesToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			ShowManageDevicesUI();
		}

		private void SoundeoToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			// The fixed key selects which stored credential entry the credentials form works with.
			ShowManageCredentialsUI("SoundeoWeb");
		}

		private void ShowStatisticsToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			var form = new StatsGUI();
			form.ShowDialog();
		}

		private void connectToSpotifyToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			// Connect is called only when the controller reports no existing connection, so
			// repeated clicks do not reconnect.
			if (!_applicationController.IsConnectedToSpotify(true)) {
				_applicationController.ConnectToSpotify();
			}
		}

		private void disconnectFromSpotifyToolStripMenuItemClick(object sender, System.EventArgs e)
		{
			// Disconnect is attempted only while a connection is reported.
			if (_applicationController.IsConnectedToSpotify(true)) {
				_applicationController.DisconnectFromSpotify();
			}
		}

		private void MainGUI_Activated(object sender, EventArgs e)
		{
			// Each time the window is activated, a screen view is reported for whichever list has
			// focus, Playlist or otherwise Shortlist.
			Analytics.AppClient.ViewScreen(PlaylistIsFocussed() ? Analytics.Screen.Playlist : Analytics.Screen.Shortlist);
		}

		private void FindTracksAlreadyHeardToolStripMenuItem_Click(object sender, EventArgs e)
		{
			_applicationController.FindPlaylistTracksInListeningHistory();
		}

		private void getStartedWithEmailToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ShowGetStartedWithEmailUI();
		}

		private void ShowGetStartedWithEmailUI()
		{
			if (_getStartedWithEmailUI == null) {
				_getStartedWithEmailUI = new GetStartedWithEmailGUI(_applicationController);
			}
			_getStartedWithEmailUI.ShowDialog();
		}

		private void getStartedWithAppleIDToolStripMenuItemClick(object sender, EventArgs e)
		{
			// This uses the same connect-only-when-disconnected guard as the service menu items
			// above.
			if (!_applicationController.IsConnectedToAppleId(true)) {
				_applicationController.ConnectToAppleId();
			}
		}

		private void disconnectFromAppleIDToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (_applicationController.IsConnectedToAppleId(true)) {
				_applicationController.DisconnectFromAppleId();
			}
		}

		private void myProfileToolStripMenuItemClick(object sender, EventArgs e)
		{
			// Without an email address on record, the click does nothing.
			if (_applicationController.HasEmailAddress) {
				_applicationController.OpenMyProfilePage(); 	
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Owned components are released only on an explicit dispose, not during finalization.
			// The base class is disposed in both cases.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
	}
}
