/*
 * Builds the shortlist's right-click menu afresh on each opening and routes the clicks of its
 * entries, plus those of the main menus, toolbar buttons and tabs, to the application controller
 * in _applicationController. Menu entries carry their payload in Tag (a track, a list of tracks, a
 * TrackFilter or a URL string), so each click handler only casts Tag back and forwards it. Sort
 * handlers are refused while a background job runs, and they empty both list views before asking
 * the controller to re-sort. Methods that may be called from worker threads re-enter themselves on
 * the UI thread through Invoke before touching controls. Startup dialogs, storage migration,
 * updates and the switch to the remote window are sequenced from the form's Shown event and button
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using APICommon;
using Core;
using Core.Analytics;
using APICommon.Common;
using Sollavan.Properties;
using Microsoft.AppCenter.Crashes;

namespace Sollavan
{
    public partial class MainGUI : Form
    {
        /// <summary>
        /// Rebuilds the whole menu each time it opens. listViewItem and the selection collection
        /// are taken from sender only when it has those types; otherwise they come from
        /// ShortlistTrackList's current selection. The first selected row drives the single-track
        /// entries (share, get more by, follow, links, play, tag). The whole selection drives
        /// Remove and Clear offline preview.
        /// </summary>
        private void ShortlistContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            var listViewItem = sender as ListViewItem;
            if (ShortlistTrackList.SelectedItems.Count > 0)
            {
                listViewItem = ShortlistTrackList.SelectedItems[0];
            }
            var selectedListViewItemCollection = sender as ListView.SelectedListViewItemCollection;
            if (ShortlistTrackList.SelectedItems.Count > 0)
            {
                selectedListViewItemCollection = ShortlistTrackList.SelectedItems;
            }

            // With no row found, the else branch cancels the opening, so no menu appears.
            if (listViewItem != null)
            {
                // Every item below is newly created, so clearing first stops entries from earlier
                // openings from piling up.
                ShortlistContextMenuStrip.Items.Clear();
                DLL_Track track = listViewItem.Tag as DLL_Track;

                // Filled for the multi-track actions. An entry is null for any row whose Tag is
                // not a DLL_Track, because the as cast yields null.
                List<DLL_Track> tracksFromSelection = new List<DLL_Track>();

                if (selectedListViewItemCollection != null)
                {
                    foreach (ListViewItem item in selectedListViewItemCollection)
                    {
                        tracksFromSelection.Add(item.Tag as DLL_Track);
                    }
                }
                else
                {
                    // This fallback is used only when there is no selection collection, in which
                    // case the list holds just the chosen track.
                    tracksFromSelection.Add(track);
                }

                // The share entry is added whether or not track is null, and its handler forwards
                // whatever Tag holds.
                var shareButton = new ToolStripButton { Text = "Share", AutoSize = true, Tag = track };
                shareButton.Click += ShareMenuButtonClick;
                ShortlistContextMenuStrip.Items.Add(shareButton);

                var getMoreBy = new ToolStripMenuItem { Text = "Get more by" };
                ShortlistContextMenuStrip.Items.Add(getMoreBy);

                if (track != null && !string.IsNullOrEmpty(track.Artist))
                {
                    var getMoreByArtist = new ToolStripButton { Text = "Artist \"" + track.Artist + "\"", Tag = track };
                    getMoreByArtist.Click += new EventHandler(GetMoreByArtistMenuButtonClick);
                    getMoreBy.DropDownItems.Add(getMoreByArtist);
                }

                // Labels equal to "Direct from artist" or "Soundcloud" get no get-more entry. The
                // Follow submenu below applies no such exclusion, so those labels can still be
                // followed.
                if ((track != null) && !string.IsNullOrEmpty(track.PublishingLabel) && !track.PublishingLabel.Equals("Direct from artist") && !track.PublishingLabel.Equals("Soundcloud"))
                {
                    var getMoreBySource = new ToolStripButton { Text = "Label \"" + track.PublishingLabel + "\"", Tag = track };
                    getMoreBySource.Click += new EventHandler(GetMoreByLabelMenuButtonClick);
                    getMoreBy.DropDownItems.Add(getMoreBySource);
                }

                // A hidden item keeps the submenu non-empty when neither the artist nor the label
                // entry was added, without showing anything extra.
                var dummyButton = new ToolStripButton { Text = "DummyButton", Visible = false };
                getMoreBy.DropDownItems.Add(dummyButton);

                var follow = new ToolStripMenuItem { Text = "Follow" };
                ShortlistContextMenuStrip.Items.Add(follow);

                if (track != null && !string.IsNullOrEmpty(track.Artist))
                {
                    // Each follow entry stores a TrackFilter in Tag, built from the track field,
                    // the "include" action, the value and an exact-match type.
                    // IncludeFilterMenuButtonClick receives that filter from Tag when the entry is
                    // clicked.
                    var followingArtist = new TrackFilter(FilterKey.TrackArtist, "include", track.Artist, FilterType.OneWhereEquals);
                    var followArtist = new ToolStripButton { Text = "Artist \"" + track.Artist + "\"", Tag = followingArtist };
                    followArtist.Click += new EventHandler(IncludeFilterMenuButtonClick);
                    follow.DropDownItems.Add(followArtist);
                }

                if (track != null && !string.IsNullOrEmpty(track.Remixer))
                {
                    var followingRemixer = new TrackFilter(FilterKey.TrackRemixer, "include", track.Remixer, FilterType.OneWhereEquals);
                    var followRemixer = new ToolStripButton { Text = "Remixer \"" + track.Remixer + "\"", Tag = followingRemixer };
                    followRemixer.Click += new EventHandler(IncludeFilterMenuButtonClick);
                    follow.DropDownItems.Add(followRemixer);
                }

                if ((track != null) && !string.IsNullOrEmpty(track.PublishingLabel))
                {
                    var followingLabel = new TrackFilter(FilterKey.TrackPublishingLabel, "include", track.PublishingLabel, FilterType.OneWhereEquals);
                    var followLabel = new ToolStripButton { Text = "Label \"" + track.PublishingLabel + "\"", Tag = followingLabel };
                    followLabel.Click += new EventHandler(IncludeFilterMenuButtonClick);
                    follow.DropDownItems.Add(followLabel);
                }

                // This is a second hidden item, for the Follow submenu. It covers a track that has
                // no artist, remixer or label.
                dummyButton = new ToolStripButton { Text = "DummyButton", Visible = false };
                follow.DropDownItems.Add(dummyButton);

                var seeItOn = new ToolStripMenuItem { Text = "See it on", AutoSize = true };
                ShortlistContextMenuStrip.Items.Add(seeItOn);
                // Creates one entry per source. The controller builds each URL while the menu is
                // built, so clicking only has to open the stored string.
                if ((track != null) && (track.Sources != null))
                {
                    foreach (var source in track.Sources)
                    {
                        var button = new ToolStripButton
                        {
                            Text = source.Source,
                            Width = 80,
                            AutoSize = true,
                            Tag = _applicationController.BuildSeeItOnURL(source)
                        };
                        button.Click += new EventHandler(SeeItOnMenuButtonClick);
                        seeItOn.DropDownItems.Add(button);
                    }
                }

                var findItOn = new ToolStripMenuItem { Text = "Find it on", AutoSize = true };
                ShortlistContextMenuStrip.Items.Add(findItOn);

                // The order is fixed: custom link 0, custom link 1, one entry per find-friendly
                // datasource, then the remaining custom links. Indexing [0] and [1] requires
                // GetCustomFindItOnLinks to return at least two entries. Example: with four custom
                // links and datasources A and B, the submenu reads link0, link1, A, B, link2,
                // link3. All of these entries use SeeItOnMenuButtonClick as their click handler.
                if ((track != null) && (track.Sources != null))
                {
                    var button = new ToolStripButton
                    {
                        Text = _applicationController.GetCustomFindItOnLinks()[0].Label,
                        Tag = _applicationController.GetCustomFindItOnLinks()[0].GetURL(track)
                    };
                    button.Click += new EventHandler(SeeItOnMenuButtonClick);
                    findItOn.DropDownItems.Add(button);
                    button = new ToolStripButton
                    {
                        Text = _applicationController.GetCustomFindItOnLinks()[1].Label,
                        Tag = _applicationController.GetCustomFindItOnLinks()[1].GetURL(track)
                    };
                    button.Click += new EventHandler(SeeItOnMenuButtonClick);
                    findItOn.DropDownItems.Add(button);

                    foreach (var source in _applicationController.GetFindFriendlyDatasources())
                    {
                        button = new ToolStripButton
                        {
                            Text = source.GetName(),
                            Width = 80,
                            AutoSize = true,
                            Tag = source.BuildFindItOnURL(track)
                        };
                        button.Click += new EventHandler(SeeItOnMenuButtonClick);
                        findItOn.DropDownItems.Add(button);
                    }

                    // Starts at 2 because the first two custom links were already placed ahead of
                    // the datasources. With only two links, the loop body never runs.
                    for (int i = 2; i < _applicationController.GetCustomFindItOnLinks().Length; i++)
                    {
                        button = new ToolStripButton
                        {
                            Text = _applicationController.GetCustomFindItOnLinks()[i].Label,
                            Tag = _applicationController.GetCustomFindItOnLinks()[i].GetURL(track)
                        };
                        button.Click += new EventHandler(SeeItOnMenuButtonClick);
                        findItOn.DropDownItems.Add(button);
                    }
                }

                // The remaining actions need a track. Without one, the menu ends up holding only
                // Share and the four submenus.
                if (track != null)
                {
                    var playFromHere = new ToolStripButton { Text = "Play from here", AutoSize = true, Tag = track };
                    playFromHere.Click += new EventHandler(ShortlistPlayMenuButtonClick);
                    ShortlistContextMenuStrip.Items.Add(playFromHere);

                    var recheckPrice = new ToolStripButton { Text = "Recheck Prices", AutoSize = true, Tag = track };
                    recheckPrice.Click += new EventHandler(RecheckPricesMenuButtonClick);
                    ShortlistContextMenuStrip.Items.Add(recheckPrice);

                    var tag = new ToolStripButton { Text = "Tag", AutoSize = true, Tag = track };
                    tag.Click += new EventHandler(ShortlistTagMenuButtonClick);
                    ShortlistContextMenuStrip.Items.Add(tag);

                    // Remove and Clear offline preview get the whole selection list as Tag, unlike
                    // the entries above, which use only the first row's track.
                    var remove = new ToolStripButton { Text = "Remove", AutoSize = true, Tag = tracksFromSelection };
                    remove.Click += new EventHandler(ShortlistRemoveMenuButtonClick);
                    ShortlistContextMenuStrip.Items.Add(remove);

                    var clearPreloaded = new ToolStripButton { Text = "Clear offline preview", Tag = tracksFromSelection };
                    clearPreloaded.Click += new EventHandler(ClearPreloadMenuButtonClick);
                    // Enablement is decided by the first track's preload state alone, even though
                    // the action receives the whole selection.
                    if (!track.IsPreloaded())
                    {
                        clearPreloaded.Enabled = false;
                    }

                    ShortlistContextMenuStrip.Items.Add(clearPreloaded);

                    var cancel = new ToolStripButton { Text = "Cancel", AutoSize = true };
                    cancel.Click += new EventHandler(ShortlistCancelMenuButtonClick);
                    ShortlistContextMenuStrip.Items.Add(cancel);
                }

                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Repeats the checks that decided whether this entry was built, so a Tag without a usable
        /// label does nothing.
        /// </summary>
        private void GetMoreByLabelMenuButtonClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button != null)
            {
                DLL_Track track = button.Tag as DLL_Track;
                if ((track != null) && !string.IsNullOrEmpty(track.PublishingLabel))
                {
                    _applicationController.GetMoreByPublishingLabel(track.PublishingLabel);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the label handler. It does nothing unless Tag is a track
        /// with a non-empty artist.
        /// </summary>
        private void GetMoreByArtistMenuButtonClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button != null)
            {
                DLL_Track track = button.Tag as DLL_Track;
                if ((track != null) && !string.IsNullOrEmpty(track.Artist))
                {
                    _applicationController.GetMoreByArtist(track.Artist);
                }
            }
        }

        private void ShareMenuButtonClick(object sender, EventArgs e)
        {
            // The direct cast assumes sender is a ToolStripButton. The Tag may be null, and it is
            // passed on unchanged.
            var trackToShare = ((ToolStripButton)sender).Tag as DLL_Track;
            ShareTrackOnFacebook(trackToShare);
        }

        /// <summary>
        /// Wraps the single clicked track in a one-element list, unlike the parameterless
        /// RecheckPrices call in PerformRecheckPrices.
        /// </summary>
        private void RecheckPricesMenuButtonClick(object sender, EventArgs e)
        {
            DLL_Track track = ((ToolStripButton)sender).Tag as DLL_Track;
            _applicationController.RecheckPrices(new List<DLL_Track> { track });
        }

        /// <summary>
        /// Serves both the See it on and the Find it on entries. Tag holds the URL prepared when
        /// the menu was built. Both list selections are cleared afterwards, whether or not sender
        /// was a button.
        /// </summary>
        private void SeeItOnMenuButtonClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button != null)
            {
                var url = button.Tag as string;
                _applicationController.OpenSeeItOnUrl(url);
            }

            ShortlistTrackList.SelectedItems.Clear();
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// Has the same shape as SeeItOnMenuButtonClick, but hands the URL to OpenFindItOnUrl
        /// instead.
        /// </summary>
        private void FindItOnMenuButtonClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button != null)
            {
                var url = button.Tag as string;
                _applicationController.OpenFindItOnUrl(url);
            }

            ShortlistTrackList.SelectedItems.Clear();
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// After the controller starts playback from this track, both refreshes run so the
        /// shortlist view and the shared track-list controls show the new playing state.
        /// </summary>
        private void ShortlistPlayMenuButtonClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button != null)
            {
                DLL_Track track = button.Tag as DLL_Track;
                _applicationController.PlayFromShortlistTrack(track);

                UpdateShortlistGUI();
                UpdateTrackListGUIControls();
            }

            ShortlistTrackList.SelectedItems.Clear();
        }

        private void ShortlistTagMenuButtonClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button != null)
            {
                var track = button.Tag as DLL_Track;
                var taggingUI = new TaggingGUI(track, _applicationController);
                // ShowDialog blocks until the tagging window closes, so the selection is cleared
                // only after tagging ends.
                taggingUI.ShowDialog();
            }

            ShortlistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// A one-track list goes through RemoveTrackFromShortlist, and a longer one through
        /// RemoveTracksFromShortlist. The two calls pass different values for their first flag
        /// (false and true respectively). A null or empty list removes nothing. Example:
        /// right-clicking with three rows selected gives Tag a three-item list and takes the
        /// multi-track path.
        /// </summary>
        private void ShortlistRemoveMenuButtonClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button != null)
            {
                var tracks = button.Tag as List<DLL_Track>;
                if (tracks != null && tracks.Count > 0)
                {
                    if (tracks.Count == 1)
                    {
                        _applicationController.RemoveTrackFromShortlist(tracks[0], false, true);
                    }
                    else
                    {
                        _applicationController.RemoveTracksFromShortlist(tracks, true, true);
                    }
                }
            }

            ShortlistTrackList.SelectedItems.Clear();
        }

        private void ShortlistCancelMenuButtonClick(object sender, EventArgs e)
        {
            ShortlistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// The shared controls are refreshed first. Then the columns are fitted, and a screen view
        /// is reported to analytics, for whichever list is now in front.
        /// </summary>
        private void TrackListTabsSelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTrackListGUIControls();

            if (PlaylistIsFocussed())
            {
                AlignPlaylistColumnsToFit();
                AppClient.ViewScreen(Core.Analytics.Screen.Playlist);
            }
            else
            {
                AlignShortlistColumnsToFit();
                AppClient.ViewScreen(Core.Analytics.Screen.Shortlist);
            }
        }

        private void PreloadToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.PreloadTracks();
        }

        private void GetLatestToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(-1);
        }

        private void GetLatestFollowedToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(-1);
        }

        private void SkipButtonClick(object sender, EventArgs e)
        {
            // A click is ignored while a skip is already in progress, so repeated clicks cannot
            // start a second skip. The amount comes from the controller's player-button setting,
            // and the fast-listen timer is reset after the skip is requested.
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                // Expecting the player to change to the next track
                _applicationController.SkipCurrentTrack(_applicationController.GetPlayerButtonSkipAmount());
                _applicationController.ResetFastListenTimer();
            }
        }

        /// <summary>
        /// Moves playlist playback from this form's player to the remote window's player. The
        /// position and play state are read before anything is stopped. The playlist is rebound to
        /// the remote player, and playback resumes from the cursor only if it was playing; the
        /// saved position is applied after that play call. The volume is copied across, and
        /// continuous play is enabled on the newly bound player.
        /// </summary>
        private void RemoteButtonClick(object sender, EventArgs e)
        {
            // The playlist is made the active list first, so the rebinding and cursor playback
            // below act on it.
            _applicationController.SetActiveTrackList(TrackListType.Playlist);
            _remoteWindow = new RemoteGUI(_applicationController);
            // This form is hidden while the remote window is shown.
            Visible = false;

            double playTime = _mediaPlayer.GetCurrentMediaPosition();
            bool wasPlaying = _mediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing);

            if (wasPlaying)
            {
                _applicationController.StopPlaylistPlaying();
            }

            _applicationController.BindPlaylistMediaPlayer(_remoteWindow.MediaPlayer);

            if (wasPlaying)
            {
                _applicationController.PlayPlaylistFromCursor();
                _remoteWindow.MediaPlayer.SetCurrentMediaPosition(playTime);
            }

            _remoteWindow.MediaPlayer.SetMediaVolume(_mediaPlayer.GetMediaVolume());
            _applicationController.SetContinuousPlay(_applicationController.GetPlaylistMediaPlayer(), true);

            DLL_Track track = _applicationController.GetCurrentPlaylistTrack();
            if (track != null)
            {
                // Removes the playing highlight from the current playlist row, passing its
                // listened flag for the style to restore.
                DeHighlightTrackListItem(FindPlaylistGUIItemByTrack(track), track.Listened);
            }

            UpdateTabHeadings();

            // ShowDialog blocks while the remote window is open, so ReturnFromRemoteGUI runs only
            // after it closes.
            _remoteWindow.ShowDialog();

            ReturnFromRemoteGUI(_remoteWindow);
        }

        /// <summary>
        /// When enabling, the skip-count buffer is invalidated before fast listen is switched on.
        /// Disabling leaves the buffer untouched. The tab headings are refreshed after either
        /// change.
        /// </summary>
        private void FastListenCheckedChanged(object sender, EventArgs e)
        {
            if (FastListen.Checked)
            {
                _applicationController.InvalidateFastListenSkipCountBuffer();
            }

            _applicationController.EnableFastListen(FastListen.Checked);

            UpdateTabHeadings();
        }

        private void ClearListenedToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The playlist view is rebuilt only when the controller returns true from the clear.
            if (_applicationController.ClearListenedPlaylistTracks())
            {
                RebuildGUIPlaylist();
                UpdateTrackListGUIControls();
            }
        }

        private void CancelJobButtonClick(object sender, EventArgs e)
        {
            // Only marks the running job to stop. The button is disabled after the request is
            // made.
            if (BackgroundJobManager.IsProcessing(false))
            {
                BackgroundJobManager.MarkToStop();
                CancelJobButton.Enabled = false;
            }
        }

        private void AboutToolStripMenuItemClick(object sender, EventArgs e)
        {
            var aboutui = new AboutGUI();
            aboutui.ShowDialog();
        }

        /// <summary>
        /// Runs when the form is first shown. It closes the splash screen and pumps pending UI
        /// events before any modal dialog appears. If the update check returns true, nothing else
        /// here runs. Otherwise, either storage migration starts in the background, skipping the
        /// normal startup path, or post-startup tasks run. Those are followed by the first-run
        /// wizard, one informational dialog, startup checks and database error reporting. The
        /// auto-sync indicators are refreshed on both branches.
        /// </summary>
        private void MainGUIShown(object sender, EventArgs e)
        {
            SplashScreen.UpdateStatus("Done");
            SplashScreen.CloseScreen();

            UpdateAccountConnectionLabels();
            Application.DoEvents();

            // check but don't proceed if update downloaded
            if (!_applicationController.CheckForUpdates())
            {
                // When migration is required, the message is shown before the background migration
                // starts. Post-startup tasks, the wizard and startup checks are all skipped on
                // this path.
                if (_applicationController.StorageMigrationRequired())
                {
                    GUIHelper.ShowMessage("Storage migration", "Some of your data needs to be migrated into a new format which may take some time depending on how much data there is to migrate.\n\nPlease do not switch off your computer or shutdown Trackhunter until it has finished or you may lose some of your data permanently.", MessageType.Information, MessageButtons.Ok);
                    _applicationController.StartBackgroundMigrateStorage();
                }
                else
                {
                    _applicationController.DoPostStartupTasks();

                    bool applicationRunBefore = _applicationController.HasApplicationRunBefore();
                    // The wizard runs only on a first run with initialised data access. A first
                    // run with a failed database skips it and reaches the fatal message below
                    // instead.
                    if (!applicationRunBefore && ApplicationLogic.DataAccessIsInitialised)
                    {
                        ShowConfigurationWizard(true);
                    }

                    // At most one of these dialogs appears. The in-app message is fetched only
                    // when there is no what's-new text.
                    string whatsNewText = _applicationController.GetWhatsNewText(applicationRunBefore, true);
                    if (!string.IsNullOrEmpty(whatsNewText))
                    {
                        var whatsNewGUI = new WhatsNewGUI(whatsNewText, _applicationController.GetApplicationSettings().PreviousVersion);
                        whatsNewGUI.ShowDialog();
                    }
                    else
                    {
                        var inAppMessage = _applicationController.GetInAppMessage();
                        if(inAppMessage != null)
                        {
                            var inAppMessageWindow = new InAppMessageGUI(_applicationController, inAppMessage);
                            inAppMessageWindow.ShowDialog();
                        }
                    }

                    _applicationController.StartupChecks();

                    // A reset database and a database that failed to load are reported separately.
                    // Only the failed case reveals the apply-fix menu item.
                    if (_applicationController.DatabaseWasReset)
                    {
                        GUIHelper.ShowMessage(
                        "Fatal",
                        "The database was corrupt and has been fixed, please send an application report to support from the help menu so we can investigate.",
                        MessageType.Error,
                        MessageButtons.Ok);
                    }
                    else if (!ApplicationLogic.DataAccessIsInitialised)
                    {
                        GUIHelper.ShowMessage(
                        "Fatal",
                        "There has been a fatal problem loading the database that couldn't be corrected, please send an application report to support from the help menu so we can try to save your data.",
                        MessageType.Error,
                        MessageButtons.Ok);

                        applyFixToolStripMenuItem.Enabled = true;
                        applyFixToolStripMenuItem.Visible = true;
                    }

                }

                // The local-changes indicator is shown only when auto-sync is active and local
                // changes exist.
                UpdateAutoSyncLocalChangesImageBox(_applicationController.IsAutoSyncActive() && _applicationController.AutoSyncLocalChangesExist());
                UpdateAutoSyncImageButtonState();
            }
        }

        private void MarkAllAsListenedToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Nothing changes unless the user answers Yes and the controller returns true. Only
            // then is the playlist view rebuilt.
            var result = GUIHelper.ShowMessageAndGetResponse("Confirm mark all as listened", "Are you sure you want to mark all your playlist as listened?", MessageType.Question, MessageButtons.YesNo);

            if (result == MessageResult.Yes)
            {
                if (_applicationController.MarkAllPlaylistListened(true))
                {
                    RebuildGUIPlaylist();
                }
            }
        }

        /// <summary>
        /// Closing either context menu drops that list's selection, whether or not an entry was
        /// clicked.
        /// </summary>
        private void PlaylistContextMenuStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            PlaylistTrackList.SelectedItems.Clear();
        }

        private void ShortlistContextMenuStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            ShortlistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// Brings the preload, sort and shortlist-dependent items up to date each time the Tracks
        /// menu opens. The followed-tracks entry is enabled only while the controller reports that
        /// something is followed.
        /// </summary>
        private void TracksToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            UpdatePreloadMenuItemStatus();
            UpdateSortMenuCheckedState();
            UpdateShortlistBasedControls();

            getLatestFollowedToolStripMenuItem.Enabled = _applicationController.IsFollowingSomething();
        }

        /// <summary>
        /// When called off the UI thread, it re-invokes itself synchronously through Invoke. On the
        /// UI thread, it enables the buy and recheck actions only when the shortlist view has at
        /// least one row. The preview button follows the controller's connection check instead.
        /// </summary>
        private delegate void UpdateShortlistBasedControlsCallback();
        private void UpdateShortlistBasedControls()
        {
            if (InvokeRequired)
            {
                UpdateShortlistBasedControlsCallback d = UpdateShortlistBasedControls;
                Invoke(d, new object[] { });
            }
            else
            {
                var shortlistHasTracks = ShortlistTrackList.Items.Count > 0;

                buyShortlistToolStripMenuItem.Enabled = shortlistHasTracks;
                recheckPricesToolStripMenuItem1.Enabled = shortlistHasTracks;
                BuyShortlistButton.Enabled = shortlistHasTracks;
                RecheckPricesButton.Enabled = shortlistHasTracks;
                PreviewInSpotifyButton.Enabled = _applicationController.IsConnectedToSpotify(true);
            }
        }

        /// <summary>
        /// Uses the same Invoke pattern. Three separate counts come from the controller: one per
        /// list for the buttons, and the combined count for the menu item. Example: counts of 3 and
        /// 5 with a combined count of 8 produce "Listen Offline (3)", "Listen Offline (5)" and
        /// "Listen &amp;Offline (8 to load)". The &amp; marks O as the menu access key.
        /// </summary>
        private delegate void UpdatePreloadMenuItemStatusCallback();
        public void UpdatePreloadMenuItemStatus()
        {

            if (InvokeRequired)
            {
                UpdatePreloadMenuItemStatusCallback d = UpdatePreloadMenuItemStatus;
                Invoke(d, new object[] { });
            }
            else
            {
                int playlistPreloadCount = _applicationController.GetPlaylistNonPreloadedTracksCount();
                int shortlistPreloadCount = _applicationController.GetShortlistNonPreloadedTracksCount();
                int totalPreloadCount = _applicationController.GetCombinedNonPreloadedTracksCount();

                ListenOfflinePlaylistButton.Text = $"Listen Offline ({playlistPreloadCount.ToString()})";
                ListenOfflineShortlistButton.Text = $"Listen Offline ({shortlistPreloadCount.ToString()})";
                preloadToolStripMenuItem1.Text = $"Listen &Offline ({totalPreloadCount.ToString()} to load)";
            }
        }

        /// <summary>
        /// Unchecks every sort item first, then checks the one whose key string matches the
        /// controller's current key. An unrecognised key leaves none checked. The direction items
        /// compare against "asc" and "desc", so any other value leaves both unchecked. This method
        /// has no Invoke guard, so it must be called on the UI thread.
        /// </summary>
        public void UpdateSortMenuCheckedState()
        {
            byTitleToolStripMenuItem.Checked = false;
            byArtistToolStripMenuItem.Checked = false;
            byLabelToolStripMenuItem.Checked = false;
            byGenreToolStripMenuItem.Checked = false;
            byReleaseDateToolStripMenuItem.Checked = false;
            byTimeAddedToolStripMenuItem.Checked = false;
            byBPMToolStripMenuItem.Checked = false;
            bySourceToolStripMenuItem.Checked = false;

            switch (_applicationController.GetCurrentTracklistSortKey())
            {
                case "Title":
                    byTitleToolStripMenuItem.Checked = true;
                    break;
                case "Artist":
                    byArtistToolStripMenuItem.Checked = true;
                    break;
                case "PublishingLabel":
                    byLabelToolStripMenuItem.Checked = true;
                    break;
                case "Genres":
                    byGenreToolStripMenuItem.Checked = true;
                    break;
                case "ReleaseDate":
                    byReleaseDateToolStripMenuItem.Checked = true;
                    break;
                case "DateTimeAdded":
                    byTimeAddedToolStripMenuItem.Checked = true;
                    break;
                case "BPM":
                    byBPMToolStripMenuItem.Checked = true;
                    break;
                case "Sources":
                    bySourceToolStripMenuItem.Checked = true;
                    break;
            }

            ascendingToolStripMenuItem.Checked = _applicationController.GetCurrentTracklistSortOrder().Equals("asc");
            descendingToolStripMenuItem.Checked = _applicationController.GetCurrentTracklistSortOrder().Equals("desc");
        }

        private void RecheckPricesToolStripMenuItemClick(object sender, EventArgs e)
        {
            PerformRecheckPrices();
        }

        private void PerformRecheckPrices()
        {
            _applicationController.RecheckPrices();
        }

        private void TrackListSelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTrackListGUIControls();
        }

        public void ExitApplication()
        {
            Application.Exit();
        }

        /// <summary>
        /// When CloseApplication returns false, the close is cancelled and the form stays open.
        /// </summary>
        private void MainGUIClosing(object sender, FormClosingEventArgs e)
        {
            if (!_applicationController.CloseApplication())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Disables the timer before advancing. The two list-type checks each read the active type
        /// afresh, and each pairs the play call with that list's view refresh. When the remote
        /// window is visible, only its title bar is refreshed. Otherwise the main form's headings
        /// and controls are.
        /// </summary>
        private void PlayNextTrackTimerTick()
        {
            _applicationController.EnablePlayNextTrackTimer(false);

            if (_applicationController.GetActiveTrackListType().Equals(TrackListType.Playlist))
            {
                _applicationController.PlayNextPlaylistTrack();
                UpdatePlaylistGUI();
            }

            if (_applicationController.GetActiveTrackListType().Equals(TrackListType.Shortlist))
            {
                _applicationController.PlayNextShortlistTrack();
                UpdateShortlistGUI();
            }

            if ((_remoteWindow != null) && _remoteWindow.Visible)
            {
                _remoteWindow.UpdateTitleBar();
            }
            else
            {
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
        }

        private void NotifyUserOfUpdate()
        {
            // The splash screen is closed before the modal notice is shown.
            SplashScreen.CloseScreen();
            GUIHelper.ShowMessage(
                   "New version available",
                   "A new version of Trackhunter is available, Trackhunter will download the update and will need to restart to apply the changes",
                   MessageType.Information,
                   MessageButtons.Ok);
        }

        /// <summary>
        /// The background job display is finished, paused and cleaned up before InstallUpdate is
        /// called.
        /// </summary>
        private void DownloadUpdateFinished()
        {
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
            _applicationController.InstallUpdate();
        }

        /// <summary>
        /// Reacts after the modal settings window closes, using the change flags it exposes. The
        /// fast listen interval is the controller's skip delay multiplied by 1000, so a delay of 5
        /// becomes 5000. International changes refresh geolocation and exchange rates. The
        /// shortlist is rebuilt after either a format change or an international change.
        /// </summary>
        private void GeneralToolStripMenuItemClick(object sender, EventArgs e)
        {
            var settingsUI = new SettingsGUI(_applicationController);
            settingsUI.ShowDialog();

            if (settingsUI.FastPreviewSettingsChanged || settingsUI.PlayerSettingsChanged)
            {
                _applicationController.RecalculatePlaylistSkipBuffer();
                _applicationController.UpdateFastListenInterval(_applicationController.GetFastListenSkipDelay() * 1000);
                UpdateTabHeadings();
            }

            if (settingsUI.InternationalSettingsChanged)
            {
                _applicationController.SetupGeoLocation();
                _applicationController.RefreshExchangeRates();
            }

            if (settingsUI.MusicFormatSettingsChanged || settingsUI.InternationalSettingsChanged)
            {
                RebuildGUIShortlist();
            }
        }

        private void FiltersToolStripMenuItemClick(object sender, EventArgs e)
        {
            var filtersUI = new FiltersGUI(_applicationController);
            filtersUI.ShowDialog();
        }

        private void SourcesToolStripMenuItemClick(object sender, EventArgs e)
        {
            ShowSourcesSettingsUI();
        }

        /// <summary>
        /// Uses the same Invoke pattern as the other UI callbacks, so it can be called from any
        /// thread.
        /// </summary>
        private void ClearPlaylistGUI()
        {
            if (InvokeRequired)
            {
                ClearPlaylistGUICallback d = ClearPlaylistGUI;
                Invoke(d, new object[] { });
            }
            else
            {
                PlaylistTrackList.Items.Clear();
            }
        }

        /// <summary>
        /// Mirrors ClearPlaylistGUI for the shortlist view.
        /// </summary>
        private void ClearShortlistGUI()
        {
            if (InvokeRequired)
            {
                ClearShortlistGUICallback d = ClearShortlistGUI;
                Invoke(d, new object[] { });
            }
            else
            {
                ShortlistTrackList.Items.Clear();
            }
        }

        /// <summary>
        /// Each sort handler does nothing while a background job is processing. Otherwise it
        /// empties both list views and passes the controller a key string.
        /// UpdateSortMenuCheckedState later matches that same string to check the menu item.
        /// </summary>
        private void ByTitleToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Title");
            }
        }

        private void ByArtistToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Artist");
            }
        }

        private void ByLabelToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("PublishingLabel");
            }
        }

        private void ByGenreToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Genres");
            }
        }

        private void ByReleaseDateToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("ReleaseDate");
            }
        }

        private void ByTimeAddedToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("DateTimeAdded");
            }
        }

        private void ByBPMToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("BPM");
            }
        }

        /// <summary>
        /// This is the last of the key handlers. "Sources" here must match the case label in
        /// UpdateSortMenuCheckedState for the menu check to follow.
        /// </summary>
        private void BySourceToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Sources");
            }
        }

        /// <summary>
        /// Changes only the sort direction, using the "asc" and "desc" strings that
        /// UpdateSortMenuCheckedState compares.
        /// </summary>
        private void AscendingToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsByOrder("asc");
            }
        }

        private void DescendingToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsByOrder("desc");
            }
        }

        /// <summary>
        /// Forwards the track to the controller's sharing call. This is the path the Share menu
        /// entry uses.
        /// </summary>
        private void ShareTrackOnFacebook(DLL_Track trackToShare)
        {
            _applicationController.ShareTrackOnFacebook(trackToShare);
        }
    }
}
