using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Core;
using Microsoft.AppCenter.Analytics;
using APICommon.Common;

namespace Sollavan
{
    public partial class MainGUI : Form
    {
        #region Form Events
        
        // CONTEXT MENU STRIP EVENTS
        private void PlaylistContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            // retrieve the control from which the click event was triggered
            var selectedListViewItem = sender as ListViewItem;

            // go through the selection if more than 1 item is selected instead
            if (PlaylistTrackList.SelectedItems.Count > 0) {
                // The first selected row wins over whatever the opening event passed in. When
                // nothing is selected, the cast of sender is kept, and if that is null the whole
                // menu is cancelled further down.
                selectedListViewItem = PlaylistTrackList.SelectedItems[0];
            }

            var selectedListViewItems = sender as ListView.SelectedListViewItemCollection;

            // go through the selection if more than 1 item is selected instead
            if (PlaylistTrackList.SelectedItems.Count > 0) {
                selectedListViewItems = PlaylistTrackList.SelectedItems;
            }

            // check if a listviewitem was clicked
            // if it wasn't we don't have to initialize the right mouse context menu
            if (selectedListViewItem != null) {
                // start off by clearing out previous context-specific entries has been added to the context menu
                PlaylistContextMenuStrip.Items.Clear();

                // retrieve the tag for the track if a single track was clicked
                var trackMetadata = selectedListViewItem.Tag as DLL_Track;

                // The strip has just been emptied and is rebuilt from scratch on every opening, so
                // no entry survives from the previous track. Entries tagged with trackList act on
                // every selected row. Entries tagged with trackMetadata act only on the first
                // selected row.
                var trackList = new List<DLL_Track>();

                // add all tracks if more than 1 track was selected
                if (selectedListViewItems != null) {
                    foreach (ListViewItem item in selectedListViewItems) {
                        trackList.Add(item.Tag as DLL_Track);
                    }
                } else {
                    // When there is no selection collection, the single clicked track is wrapped
                    // in a list, so the bulk handlers always receive a List<DLL_Track>.
                    trackList.Add(trackMetadata);
                }

                // build the context menu strip for the selected track
                if (trackMetadata != null) {
                    // share option
                    var ShareButton = new ToolStripButton {
                        Text = "Share", 
                        AutoSize = true,
                        Tag = trackMetadata
                    };
                    ShareButton.Click += ShareMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(ShareButton);

                    ////
                    // More by ...
                    ////
                    var MoreByButton = new ToolStripMenuItem { Text = "Get more by" };
                    PlaylistContextMenuStrip.Items.Add(MoreByButton);

                    // track artist
                    if (!string.IsNullOrEmpty(trackMetadata.Artist))
                    {
                        var GetMoreByArtistButton = new ToolStripButton
                        {
                            Text = "Artist \"" + trackMetadata.Artist + "\"",
                            Tag = trackMetadata
                        };
                        GetMoreByArtistButton.Click += GetMoreByArtistMenuButtonClick;
                        MoreByButton.DropDownItems.Add(GetMoreByArtistButton);
                    }

                    // track publishing label - skip special labels
                    if (!string.IsNullOrEmpty(trackMetadata.PublishingLabel)
                        && !trackMetadata.PublishingLabel.Equals("Direct from artist")
                        && !trackMetadata.PublishingLabel.Equals("Soundcloud"))
                    {
                        // "Direct from artist" and "Soundcloud" labels get no "Get more by" entry.
                        // Follow and Ignore below still offer them, because those checks only test
                        // for empty.
                        var GetMoreByLabelButton = new ToolStripButton
                        {
                            Text = "Label \"" + trackMetadata.PublishingLabel + "\"",
                            Tag = trackMetadata
                        };
                        GetMoreByLabelButton.Click += GetMoreByLabelMenuButtonClick;
                        MoreByButton.DropDownItems.Add(GetMoreByLabelButton);
                    }

                    // dummy
                    var GetMoreByDummyButton = new ToolStripButton { Text = "DummyButton", Visible = false };
                    // This hidden item keeps the drop-down non-empty when neither the artist nor
                    // the label entry qualifies.
                    MoreByButton.DropDownItems.Add(GetMoreByDummyButton);

                    ////
                    // Follow ...
                    ////
                    var FollowButton = new ToolStripMenuItem
                    {
                        Text = "Follow"
                    };
                    PlaylistContextMenuStrip.Items.Add(FollowButton);

                    // track artist
                    if (!String.IsNullOrEmpty(trackMetadata.Artist))
                    {
                        // construct the filter
                        var includeArtistFilter = new TrackFilter(
                            FilterKey.TrackArtist, "include", trackMetadata.Artist, FilterType.OneWhereEquals);

                        // build the menu item
                        var IncludeArtistFilterButton = new ToolStripButton
                        {
                            Text = "Artist \"" + trackMetadata.Artist + "\"",
                            Tag = includeArtistFilter
                        };
                        // Follow and Ignore entries are built from the same key and value and
                        // differ only in "include" versus "exclude". The two click handlers treat
                        // them differently.
                        IncludeArtistFilterButton.Click += IncludeFilterMenuButtonClick;
                        FollowButton.DropDownItems.Add(IncludeArtistFilterButton);
                    }

                    // track remixer
                    if (!String.IsNullOrEmpty(trackMetadata.Remixer))
                    {
                        // construct the filter
                        var includeRemixerFilter = new TrackFilter(
                            FilterKey.TrackRemixer, "include", trackMetadata.Remixer, FilterType.OneWhereEquals);

                        // build the menu item
                        var IncludeRemixerFilterButton = new ToolStripButton
                        {
                            Text = "Remixer \"" + trackMetadata.Remixer + "\"",
                            Tag = includeRemixerFilter
                        };
                        IncludeRemixerFilterButton.Click += IncludeFilterMenuButtonClick;
                        FollowButton.DropDownItems.Add(IncludeRemixerFilterButton);
                    }

                    // track publishing label
                    if (!String.IsNullOrEmpty(trackMetadata.PublishingLabel))
                    {
                        // construct the filter
                        var includePublishingLabelFilter = new TrackFilter(
                            FilterKey.TrackPublishingLabel, "include", trackMetadata.PublishingLabel, FilterType.OneWhereEquals);

                        // build the menu item
                        var IncludePublishingLabelFilterButton = new ToolStripButton
                        {
                            Text = "Label \"" + trackMetadata.PublishingLabel + "\"",
                            Tag = includePublishingLabelFilter
                        };
                        IncludePublishingLabelFilterButton.Click += IncludeFilterMenuButtonClick;
                        FollowButton.DropDownItems.Add(IncludePublishingLabelFilterButton);
                    }

                    // dummy
                    var FollowDummyButton = new ToolStripButton { Text = "DummyButton", Visible = false };
                    FollowButton.DropDownItems.Add(FollowDummyButton);

                    ////
                    // Ignore ...
                    ////
                    var IgnoreButton = new ToolStripMenuItem
                    {
                        Text = "Ignore"
                    };
                    PlaylistContextMenuStrip.Items.Add(IgnoreButton);

                    // track artist
                    if (!String.IsNullOrEmpty(trackMetadata.Artist))
                    {
                        // construct the filter
                        var excludeArtistFilter = new TrackFilter(
                            FilterKey.TrackArtist, "exclude", trackMetadata.Artist, FilterType.OneWhereEquals);

                        // build the menu item
                        var ExcludeArtistFilterButton = new ToolStripButton
                        {
                            Text = string.Format("Artist \"{0}\" ({1})",
                                trackMetadata.Artist,
                                FilterManager.TestFilter(excludeArtistFilter, _applicationController.GetPlaylistArray())),
                            Tag = excludeArtistFilter
                        };
                        // The bracketed number is whatever TestFilter returns for this filter
                        // against the current playlist. It is recomputed for every Ignore entry on
                        // every opening, so the cost grows with playlist size times entry count.
                        // Follow entries show no such number.
                        ExcludeArtistFilterButton.Click += ExcludeFilterMenuButtonClick;
                        IgnoreButton.DropDownItems.Add(ExcludeArtistFilterButton);
                    }

                    // track remixer
                    if (!String.IsNullOrEmpty(trackMetadata.Remixer))
                    {
                        // construct the filter
                        var excludeRemixerFilter = new TrackFilter(
                            FilterKey.TrackRemixer, "exclude", trackMetadata.Remixer, FilterType.OneWhereEquals);

                        // build the menu item
                        var ExcludeRemixerFilterButton = new ToolStripButton
                        {
                            Text = string.Format("Remixer \"{0}\" ({1})",
                                trackMetadata.Remixer,
                                FilterManager.TestFilter(excludeRemixerFilter, _applicationController.GetPlaylistArray())),
                            Tag = excludeRemixerFilter
                        };
                        ExcludeRemixerFilterButton.Click += ExcludeFilterMenuButtonClick;
                        IgnoreButton.DropDownItems.Add(ExcludeRemixerFilterButton);
                    }

                    // track publishing label
                    if (!String.IsNullOrEmpty(trackMetadata.PublishingLabel))
                    {
                        // construct the filter
                        var excludePublishingLabelFilter = new TrackFilter(
                            FilterKey.TrackPublishingLabel, "exclude", trackMetadata.PublishingLabel, FilterType.OneWhereEquals);

                        // build the menu item
                        var ExcludePublishingLabelFilterButton = new ToolStripButton
                        {
                            Text = string.Format("Label \"{0}\" ({1})",
                                trackMetadata.PublishingLabel,
                                FilterManager.TestFilter(excludePublishingLabelFilter, _applicationController.GetPlaylistArray())),
                            Tag = excludePublishingLabelFilter
                        };
                        ExcludePublishingLabelFilterButton.Click += ExcludeFilterMenuButtonClick;
                        IgnoreButton.DropDownItems.Add(ExcludePublishingLabelFilterButton);
                    }

                    // track genres
                    if (trackMetadata.Genres.Count > 0) {
                        // Genres is read without a null check, so every track reaching this menu
                        // must carry a non-null Genres collection. Each genre gets its own Ignore
                        // entry.
                        foreach (string trackGenre in trackMetadata.Genres) {
                            // construct the filter
                            var excludeGenreFilter = new TrackFilter(
                                FilterKey.TrackGenre, "exclude", trackGenre, FilterType.OneWhereEquals);

                            // build the menu item
                            var ExcludeGenreFilterButton = new ToolStripButton
                            {
                                Text = string.Format("Genre \"{0}\" ({1})",
                                    trackGenre,
                                    FilterManager.TestFilter(excludeGenreFilter, _applicationController.GetPlaylistArray())),
                                Tag = excludeGenreFilter
                            };
                            ExcludeGenreFilterButton.Click += ExcludeFilterMenuButtonClick;
                            IgnoreButton.DropDownItems.Add(ExcludeGenreFilterButton);
                        }
                    }

                    // dummy
                    IgnoreButton.DropDownItems.Add(FollowDummyButton);

                    ////
                    // See it on ...
                    ////
                    var SeeItOnButton = new ToolStripMenuItem
                    {
                        Text = "See it on"
                    };
                    PlaylistContextMenuStrip.Items.Add(SeeItOnButton);

                    // retrieve all SeeItOn links, build them and add them to the list
                    if (trackMetadata.Sources != null) {
                        // The "See it on" parent is added even when Sources is null, in which case
                        // its drop-down stays empty. Each entry carries its ready-built URL in Tag
                        // for the click handler.
                        foreach (DLL_TrackSource source in trackMetadata.Sources) {
                            var SeeItOnMenuButton = new ToolStripButton {
                                Text = source.Source,
                                Tag = _applicationController.BuildSeeItOnURL(source)
                            };
                            SeeItOnMenuButton.Click += SeeItOnMenuButtonClick;
                            SeeItOnButton.DropDownItems.Add(SeeItOnMenuButton);
                        }
                        SeeItOnButton.DropDownItems.Add(FollowDummyButton);
                    }

                    ////
                    // Find it on ...
                    ////
                    var FindItOnButton = new ToolStripMenuItem
                    {
                        Text = "Find it on",
                        AutoSize = true
                    };
                    PlaylistContextMenuStrip.Items.Add(FindItOnButton);

                    // retrieve all FindItOn links, build them and add them to the list;
                    if (trackMetadata.Sources != null) {
                        // Custom links 0 and 1 are indexed directly, so GetCustomFindItOnLinks
                        // must return at least two entries. The order is: custom 0 and 1, then the
                        // datasource links, then custom links from index 2 on. All of them are
                        // only built when Sources is non-null, even though the URLs come from
                        // trackMetadata.
                        var FindBeatportButton = new ToolStripButton {
                            Text = _applicationController.GetCustomFindItOnLinks()[0].Label,
                            Tag = _applicationController.GetCustomFindItOnLinks()[0].GetURL(trackMetadata)
                        };
                        FindBeatportButton.Click += FindItOnMenuButtonClick;
                        FindItOnButton.DropDownItems.Add(FindBeatportButton);

                        var FindTraxsourceButton = new ToolStripButton {
                            Text = _applicationController.GetCustomFindItOnLinks()[1].Label,
                            Tag = _applicationController.GetCustomFindItOnLinks()[1].GetURL(trackMetadata)
                        };
                        FindTraxsourceButton.Click += FindItOnMenuButtonClick;
                        FindItOnButton.DropDownItems.Add(FindTraxsourceButton);

                        // all the find it on links that apply
                        foreach (TrackDatasource trackDatasource in _applicationController.GetFindFriendlyDatasources()) {
                            ToolStripButton findItOnMenuButton = new ToolStripButton {
                                Text = trackDatasource.GetName(),
                                Width = 80,
                                AutoSize = true,
                                Tag = trackDatasource.BuildFindItOnURL(trackMetadata)
                            };
                            findItOnMenuButton.Click += FindItOnMenuButtonClick;
                            FindItOnButton.DropDownItems.Add(findItOnMenuButton);
                        }

                        // copying the remaining find it on links
                        for (int nb = 2; nb < _applicationController.GetCustomFindItOnLinks().Length; nb++) {
                            // Starts at 2 because indices 0 and 1 were already placed ahead of the
                            // datasource links.
                            var FindItOnMenuButton = new ToolStripButton {
                                Text = _applicationController.GetCustomFindItOnLinks()[nb].Label,
                                Tag = _applicationController.GetCustomFindItOnLinks()[nb].GetURL(trackMetadata)
                            };
                            FindItOnMenuButton.Click += FindItOnMenuButtonClick;
                            FindItOnButton.DropDownItems.Add(FindItOnMenuButton);
                        }
                    }

                    ////
                    // Preview on Spotify
                    ////
                    var PreviewOnSpotifyButton = new ToolStripButton
                    {
                        Text = "Preview on Spotify",
                        Tag = trackList
                    };
                    PreviewOnSpotifyButton.Click += PreviewOnSpotifyMenuButtonClick;
                    // The connection check runs on every opening. Without a connection the entry
                    // stays visible but greyed out.
                    PreviewOnSpotifyButton.Enabled = _applicationController.IsConnectedToSpotify(true);
                    PlaylistContextMenuStrip.Items.Add(PreviewOnSpotifyButton);

                    ////
                    // Play from here
                    ////
                    var PlayButton = new ToolStripButton
                    {
                        Text = "Play from here",
                        Tag = trackMetadata
                    };
                    PlayButton.Click += PlayMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(PlayButton);

                    ////
                    // Mark selection as not listened to?
                    ////
                    var MarkUnlistenedButton = new ToolStripButton
                    {
                        Text = "Mark as Not listened",
                        Tag = trackList
                    };
                    MarkUnlistenedButton.Click += MarkUnlistenedMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(MarkUnlistenedButton);

                    ////
                    // Clear offline preview
                    ////
                    var ClearPreloadButton = new ToolStripButton
                    {
                        Text = "Clear offline preview",
                        Tag = trackList
                    };
                    ClearPreloadButton.Click += ClearPreloadMenuButtonClick;
                    // Only the first selected track is checked. The enabled entry still passes the
                    // whole selection to ClearPreloads.
                    if (!trackMetadata.IsPreloaded()) {
                        ClearPreloadButton.Enabled = false;
                    }
                    PlaylistContextMenuStrip.Items.Add(ClearPreloadButton);

                    ////
                    // Remove from playlist
                    ////
                    var RemovePlaylistTrackButton = new ToolStripButton
                    {
                        Text = "Remove",
                        AutoSize = true,
                        Tag = trackList
                    };
                    RemovePlaylistTrackButton.Click += RemovePlaylistTrackMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(RemovePlaylistTrackButton);

                    ////
                    // Add to shortlist
                    ////
                    var LikeButton = new ToolStripButton
                    {
                        Text = "Add to Shortlist",
                        Tag = trackList
                    };
                    LikeButton.Click += LikeMenuButtonClick;
                    PlaylistContextMenuStrip.Items.Add(LikeButton);
                }

                ////
                // Cancel
                ////
                var CancelButton = new ToolStripButton
                {
                    Text = "Cancel",
                };
                // Cancel has no click handler; choosing it just closes the strip. When
                // trackMetadata is null it is the only entry shown.
                PlaylistContextMenuStrip.Items.Add(CancelButton);
            } else {
                // With no row to act on, the opening is cancelled so that no stale or empty menu
                // appears.
                e.Cancel = true;
            }
        }

        private void PreviewOnSpotifyMenuButtonClick(object sender, EventArgs e) {
            // find the corresponding control
            var item = sender as ToolStripButton;

            // if we have the control and we have a track
            if (item != null) {
                var trackList = item.Tag as List<DLL_Track>;

                if (trackList != null && trackList.Count > 0) {
                    _applicationController.PreviewTracksInSpotify(trackList);
                }
            }
        }

        private void RemovePlaylistTrackMenuButtonClick(object sender, EventArgs e)
        {
            // find the corresponding control
            var item = sender as ToolStripButton;

            // if we have the control and we have a track
            if (item != null) {
                var trackList = item.Tag as List<DLL_Track>;

                if (trackList != null && trackList.Count > 0) {
                    // The single and bulk removal calls take different flag sets, so a one-track
                    // selection goes through the single call.
                    if (trackList.Count == 1) {
                        // remove a single track from the playlist
                        _applicationController.RemoveTrackFromPlaylist(trackList[0], true, true);
                    } else {
                        // remove multiple tracks from the playlist
                        _applicationController.RemoveTracksFromPlaylist(trackList, true, true, true, false);
                    }
                }
            }
        }

        private void MarkUnlistenedMenuButtonClick(object sender, EventArgs e) {
            // find the corresponding control
            var item = sender as ToolStripButton;

            // if we have the control and we have a track
            if (item != null) {
                var trackList = item.Tag as List<DLL_Track>;
                if (trackList != null && trackList.Count > 0) {
                    // start off with marking the selected tracks as unlistened
                    _applicationController.MarkPlaylistTracksAsNotListened(trackList, true);

                    // ... and updating the GUI for each track
                    foreach (var track in trackList) {
                        // The model is updated first, so each row redraw reads the new listened
                        // state. Rows are found by the track ID built from the track.
                        UpdateGUIPlaylistItem(StringHelper.GetTrackID(track), UpdateTracklistItemType.UPDATE_LISTENED_PLAYLIST);
                    }
                }
            }
        }

        private void ClearPreloadMenuButtonClick(object sender, EventArgs e) {
            // find the corresponding control
            var item = sender as ToolStripButton;

            // if we have the control and we have the track
            if (item != null) {
                var trackList = item.Tag as List<DLL_Track>;
                if (trackList != null && trackList.Count > 0) {
                    // start clearing out preloaded content
                    _applicationController.ClearPreloads(trackList);
                }
            }
        }
        
        private void PlayMenuButtonClick(object sender, EventArgs e)
        {
            // find the corresponding control
            var item = sender as ToolStripButton;

            // if we have the control, play from the attached track
            if (item != null) {
                var track = item.Tag as DLL_Track;

                // Play, then refresh the list, the counts in the tab headings and the button
                // states, in that order, so every refresh sees the new current track.
                _applicationController.PlayFromPlaylistTrack(track);
                UpdatePlaylistGUI();

                // refresh telling me how many tracks are left
                UpdateTabHeadings();

                // refresh the track boundaries
                UpdateTrackListGUIControls();
            }

            // remove the selection of the listview
            PlaylistTrackList.SelectedItems.Clear();
        }

        private void LikeMenuButtonClick(object sender, EventArgs e)
        {
            // find the corresponding control
            var item = sender as ToolStripButton;

            // if we have the control, add the attached tracks to the shortlist
            if (item != null) {
                var trackList = item.Tag as List<DLL_Track>;

                if (trackList != null) {
                    _applicationController.LikePlaylistTracks(trackList, true);
                }
            }

            // remove the selection of the listview
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// While a background filter job is running, the click is dropped, not queued. The
        /// selection is cleared either way.
        /// </summary>
        private void ExcludeFilterMenuButtonClick(object sender, EventArgs e)
        {
            // don't filter until filter processing is finished
            if (!BackgroundJobManager.IsProcessing(true)) {
                // find the corresponding control
                var item = sender as ToolStripButton;

                // if we have the control, apply the attached filter
                if (item != null) {
                    var trackFilter = item.Tag as TrackFilter;

                    // Ignore adds the filter and re-filters the playlist straight away. Follow
                    // below only adds the filter. Both then rebuild the list view from the
                    // controller's state.
                    _applicationController.AddFilterAndFilterPlaylist(trackFilter);
                    RebuildGUIPlaylist();
                }
            }
            
            // remove the selection of the listview
            PlaylistTrackList.SelectedItems.Clear();
        }

        private void IncludeFilterMenuButtonClick(object sender, EventArgs e) {
            // don't filter until filter processing is finished
            if (!BackgroundJobManager.IsProcessing(true)) {
                // find the corresponding control
                var item = sender as ToolStripButton;

                // if we have the control, apply the attached filter
                if (item != null) {
                    var trackFilter = item.Tag as TrackFilter;
                    
                    // Adds the include filter without re-filtering the current playlist.
                    _applicationController.AddFilter(trackFilter);
                    RebuildGUIPlaylist();
                }
            }

            // remove the selection of the listview
            PlaylistTrackList.SelectedItems.Clear();
        }
        
        
        #endregion

        #region Form GUI Updates

        /// <summary>
        /// Control.Invoke runs the delegate on the UI thread and blocks the caller until it
        /// returns. This lets background threads read the selected tab, but it waits forever if the
        /// UI thread is itself waiting on that caller.
        /// </summary>
        private delegate bool PlaylistIsFocussedCallback();

        private bool PlaylistIsFocussed()
        {
            // Tabs are compared by their "PlaylistTab" key, so renaming the tab page key breaks
            // focus detection everywhere below.
            if (InvokeRequired) {
                var d = new PlaylistIsFocussedCallback(PlaylistIsFocussed);
                return (bool) Invoke(d, new object[] {});
            } else {
                return TrackListTabs.SelectedTab == TrackListTabs.TabPages["PlaylistTab"];
            }
        }

        private delegate bool ShortlistIsFocussedCallback();

        private bool ShortlistIsFocussed()
        {
            if (InvokeRequired) {
                var d = new ShortlistIsFocussedCallback(ShortlistIsFocussed);
                return (bool) Invoke(d, new object[] {});
            } else {
                return TrackListTabs.SelectedTab == TrackListTabs.TabPages["ShortlistTab"];
            }
        }

        /// <summary>
        /// Retrieve a single track when the tracklist type is provided as a parameter
        /// </summary>
        /// <param name="trackListType"></param>
        /// <returns></returns>
        private DLL_Track GetTrackFromSelectedTrackListItem(TrackListType trackListType)
        {
            // Only the first selected row counts. Null comes back when nothing is selected or for
            // any other list type.
            switch (trackListType) {
                case TrackListType.Playlist:
                    if (PlaylistTrackList.SelectedItems.Count > 0) {
                        return PlaylistTrackList.SelectedItems[0].Tag as DLL_Track;
                    }
                    
                    break;
                case TrackListType.Shortlist:
                    if (ShortlistTrackList.SelectedItems.Count > 0) {
                        return ShortlistTrackList.SelectedItems[0].Tag as DLL_Track;
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// A press is ignored while the previous skip is still completing. The fast listen timer is
        /// stopped around the track change and restarted afterwards, so it never fires mid-switch.
        /// Playlist and shortlist are checked separately, but only one tab can be selected at a
        /// time.
        /// </summary>
        private void NextPlayButtonClick(object sender, EventArgs e)
        {
            // don't repeat a next if the previous next is still being finalized...
            if (_applicationController.IsSkippingCurrentTrack()) return;
            
            // stop the fast listen timer while we're playing the next track tracks
            _applicationController.StopFastListenTimer();

            // check if the current UI tab is the playlist tab
            if (PlaylistIsFocussed()) {
                // fetch the actual instead of visual selection, but don't clear viual seletion
                var selectedTrack = GetTrackFromSelectedTrackListItem(TrackListType.Playlist);
                
                // play the selected track as a priority (e.g. skip)
                if (selectedTrack != null) {
                    _applicationController.PlayFromPlaylistTrack(selectedTrack);
                    // A remaining selection would make the next press replay that track instead of
                    // advancing, so it is cleared once used.
                    PlaylistTrackList.SelectedItems.Clear(); // to nullify the priority
                } else {
                    _applicationController.PlayNextPlaylistTrack();
                }
                
                UpdatePlaylistGUI();
            }

            // check if the current UI tab is the shortlist tab
            if (ShortlistIsFocussed()) {
                var selectedTrack = GetTrackFromSelectedTrackListItem(TrackListType.Shortlist);
                
                // play the selected track as a priority (e.g. skip)
                if (selectedTrack != null) {
                    _applicationController.PlayFromShortlistTrack(selectedTrack);
                    // Same rule as the playlist: a selection is played once, then cleared so that
                    // Next resumes normal order.
                    ShortlistTrackList.SelectedItems.Clear(); // to nullify the priority
                } else {
                    _applicationController.PlayNextShortlistTrack();
                }
                
                UpdateShortlistGUI();
            }

            // start up the fast listen timer again after playing the next track
            _applicationController.ResetFastListenTimer();

            // refresh tabs telling me how many tracks are left
            UpdateTabHeadings();

            // refresh whatever is visible in this window
            UpdateTrackListGUIControls();
        }

        private void PreviousButtonClick(object sender, EventArgs e)
        {
            // Same re-entry guard as Next. Previous ignores the selection and always steps back
            // from the current track.
            if (_applicationController.IsSkippingCurrentTrack()) return;
            
            // stop the fast listen timer while we're playing the tracks
            _applicationController.StopFastListenTimer();

            // check if the current UI tab is the playlist tab
            if (PlaylistIsFocussed()) {
                _applicationController.PlayPreviousPlaylistTrack();
                UpdatePlaylistGUI();
            }

            // check if the current UI tab is the shortlist tab
            if (ShortlistIsFocussed()) {
                _applicationController.PlayPreviousShortlistTrack();
                UpdateShortlistGUI();
            }

            // start up the fast listen timer again after playing the next track
            _applicationController.ResetFastListenTimer();

            // refresh whatever is visible in this window
            UpdateTrackListGUIControls();
        }

        /// <summary>
        /// One button with two meanings. On the playlist tab it adds to the shortlist; on the
        /// shortlist tab it removes. The selection takes priority, and the current track is only
        /// the fallback.
        /// </summary>
        private void LikeRemoveButtonClick(object sender, EventArgs e)
        {
            // check if the current UI tab is the playlist tab
            if (PlaylistIsFocussed()) {
                // if one or more tracks are selected, get all selected tracks and add them to the shortlist
                if (PlaylistTrackList.SelectedItems.Count > 0) {
                    var trackList = new List<DLL_Track>();
                    
                    foreach (ListViewItem selectedTrackItem in PlaylistTrackList.SelectedItems) {
                        trackList.Add(selectedTrackItem.Tag as DLL_Track);
                    }
                    
                    _applicationController.LikePlaylistTracks(trackList, true);
                }

                // fall back to the trackmetadata assigned to the playlist button if no tracks were selected
                else {
                    // Only reached with a current track in normal use, because
                    // UpdateTrackListGUIControls disables this button when nothing is selected and
                    // no track is current.
                    _applicationController.LikeCurrentPlaylistTrack();
                }
            }

            // check if the current UI tab is the shortlist tab
            if (ShortlistIsFocussed()) {
                // if one or more tracks are selected
                if (ShortlistTrackList.SelectedItems.Count > 0) {
                    var trackList = new List<DLL_Track>();

                    // get all the selected tracks
                    foreach (ListViewItem selectedTrackItem in ShortlistTrackList.SelectedItems) {
                        // One selected track goes through the single-track removal, and more than
                        // one through the bulk call, which takes different flags.
                        trackList.Add(selectedTrackItem.Tag as DLL_Track);
                    }
                    
                    // if there's only one item selected
                    if (trackList.Count == 1) {
                        // remove a single track from the shortlist
                        _applicationController.RemoveTrackFromShortlist(trackList[0], false, true);
                    } else {
                        // otherwise remove the tracks in bulk
                        _applicationController.RemoveTracksFromShortlist(trackList, true, true);
                    }
                }

                // fall back to the trackmetadata assigned to the shortlist button if no tracks were selected
                else {
                    // GetCurrentShortlistTrack can be null before anything on the shortlist has
                    // played. The button is disabled in that state only if the controls were
                    // refreshed.
                    _applicationController.RemoveTrackFromShortlist(_applicationController.GetCurrentShortlistTrack(), false, true);
                }
            }
        }
        
        public delegate void UpdateTabHeadingsCallback();

        public void UpdateTabHeadings()
        {
            if (InvokeRequired) {
                UpdateTabHeadingsCallback d = UpdateTabHeadings;
                Invoke(d, new object[] {});
            } else {
                string remainingPlaylistTimeString =
                    _applicationController.GetRemainingPlaylistTimeString();

                // Example: 12 unlistened of 40 tracks gives "Playlist (12/40)   " followed by the
                // remaining time string.
                TrackListTabs.TabPages["PlaylistTab"].Text = "Playlist ("
                                                                     + _applicationController.GetPlaylistUnlistenedTrackCount().ToString() + "/"
                                                                     + _applicationController.GetPlaylistTrackCount().ToString() + ")   "
                                                                     + remainingPlaylistTimeString;
                TrackListTabs.TabPages["ShortlistTab"].Text = "Shortlist ("
                                                                      + _applicationController.GetShortlistTrackCount().ToString() + ")";
            }
        }

        private delegate void AlignPlaylistColumnsToFitCallback();

        private void AlignPlaylistColumnsToFit()
        {
            if (InvokeRequired) {
                AlignPlaylistColumnsToFitCallback d = AlignPlaylistColumnsToFit;
                Invoke(d, new object[] {});
            } else {
                // Column 1 is the stretching column. It takes whatever width the other columns
                // leave, so the view needs at least two columns here.
                if (PlaylistTrackList.Columns.Count > 0) {
                    PlaylistTrackList.Columns[1].Width = GetHorizontalSpaceAvailableForTracklist(PlaylistTrackList, 1);
                }
            }
        }

        private delegate void AlignShortlistColumnsToFitCallback();

        private void AlignShortlistColumnsToFit()
        {
            if (InvokeRequired) {
                AlignShortlistColumnsToFitCallback d = AlignShortlistColumnsToFit;
                Invoke(d, new object[] {});
            } else {
                if (ShortlistTrackList.Columns.Count > 0) {
                    ShortlistTrackList.Columns[1].Width = GetHorizontalSpaceAvailableForTracklist(ShortlistTrackList, 1);
                    // Unlike the playlist version, the shortlist repaints immediately after
                    // resizing.
                    ShortlistTrackList.Refresh();
                }
            }
        }

        private int GetHorizontalSpaceAvailableForTracklist(ListView oContainer, int columnToResize)
        {
            // Example: a 600px view with other columns of 16, 100 and 80px leaves 600 − 196 − 25 =
            // 379 for column 1. No lower bound is applied for narrow windows.
            var spaceAvailable = oContainer.Width;
            for (var i = 0; i < oContainer.Columns.Count; i++) {
                if (i != columnToResize) {
                    spaceAvailable -= oContainer.Columns[i].Width;
                }
            }

            // 25 is a compensation for column 0 size (16px) + bleed width(5px) + 4px extra
            return spaceAvailable - 25;
        }

        public delegate void UpdateTrackListGUIControlsCallback();

        /// <summary>
        /// Enables or disables the GUI controls related to track playing.
        /// </summary>
        public void UpdateTrackListGUIControls()
        {
            // Everything below runs on the UI thread, so the focus checks inside take their direct
            // branch.
            if (InvokeRequired) {
                UpdateTrackListGUIControlsCallback d = UpdateTrackListGUIControls;
                Invoke(d, new object[] {});
            } else {
                if (PlaylistIsFocussed()) {
                    LikeRemoveButton.Text = "Add to Shortlist";
                    
                    // The active list can differ from the focused tab. These controls show only
                    // when the playlist tab is focused and the playlist is also the list being
                    // played.
                    RemoteButton.Visible = _applicationController.GetActiveTrackListType().Equals(TrackListType.Playlist);
                    UpdateSkipArtistLabelButtonsVisibility(_applicationController.GetActiveTrackListType().Equals(TrackListType.Playlist));

                    // for the playlist, set the play button to "play" if no track was played yet and to "next" if it was
                    if (_applicationController.GetCurrentPlaylistTrack() == null) {
                        // No current track means nothing has been played yet, so Previous and Skip
                        // have nothing to act on.
                        NextButton.Text = "Play >";
                        PreviousButton.Enabled = false;
                        SkipButton.Enabled = false;
                    } else {
                        NextButton.Text = "Next >>";
                        PreviousButton.Enabled = true;
                        SkipButton.Enabled = true;
                    }

                    // if there are tracks in the playlist, enable the next button
                    NextButton.Enabled = _applicationController.GetPlaylistTrackCount() != 0;
                    // The artist and label skip controls follow the playlist count. On the
                    // shortlist they are hidden instead.
                    EnableSkipArtistLabelButtons(_applicationController.GetPlaylistTrackCount() != 0);

                    // if no tracks are selected (load the metadata of the first track), disable the keep/remove button
                    if (PlaylistTrackList.SelectedItems.Count == 0 && _applicationController.GetCurrentPlaylistTrack() == null) {
                        // With no selection and no current track, Add to Shortlist would have no
                        // track to use.
                        LikeRemoveButton.Enabled = false;
                    } else {
                        LikeRemoveButton.Enabled = true;
                    }
                }

                if (ShortlistIsFocussed()) {
                    LikeRemoveButton.Text = "Remove";
                    
                    // The remote and skip-by-artist or skip-by-label controls belong to the
                    // playlist only.
                    RemoteButton.Visible = false;
                    UpdateSkipArtistLabelButtonsVisibility(false);

                    // for the shortlist, set the play button to "play" if no track was played yet and to "next" if it was
                    if (_applicationController.GetCurrentShortlistTrack() == null) {
                        NextButton.Text = "Play >";
                        PreviousButton.Enabled = false;
                        SkipButton.Enabled = false;
                    } else {
                        NextButton.Text = "Next >>";
                        PreviousButton.Enabled = true;
                        SkipButton.Enabled = true;
                    }

                    // if there are tracks in the shortlist, enable the next button
                    NextButton.Enabled = _applicationController.GetShortlistTrackCount() != 0;

                    // if no tracks are selected (load the metadata of the first track), disable the keep/remove button
                    if (ShortlistTrackList.SelectedItems.Count == 0 && _applicationController.GetCurrentShortlistTrack() == null) {
                        // Same rule for Remove: it needs either a selection or a current shortlist
                        // track.
                        LikeRemoveButton.Enabled = false;
                    } else {
                        LikeRemoveButton.Enabled = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// The four skip controls are shown or hidden together, so the buttons and their checkboxes
        /// never get out of step.
        /// </summary>
        private void UpdateSkipArtistLabelButtonsVisibility(bool visible) {
            NextArtistButton.Visible = visible;
            IgnoreArtistWhenSkippingCheckbox.Visible = visible;

            NextLabelButton.Visible = visible;
            IgnoreLabelWhenSkippingCheckbox.Visible = visible;
        }
        
        private void EnableSkipArtistLabelButtons(bool enabled) {
            NextArtistButton.Enabled = enabled;
            IgnoreArtistWhenSkippingCheckbox.Enabled = enabled;

            NextLabelButton.Enabled = enabled;
            IgnoreLabelWhenSkippingCheckbox.Enabled = enabled;
        }
        
        /// <summary>
        /// Copies the stored skip settings onto the checkboxes. The settings are the source of
        /// truth.
        /// </summary>
        private void UpdateSkipArtistLabelCheckboxState() {
            var applicationSettings = _applicationController.GetApplicationSettings();
            
            IgnoreArtistWhenSkippingCheckbox.Checked = applicationSettings.IgnoreArtistWhenSkipping;
            IgnoreLabelWhenSkippingCheckbox.Checked = applicationSettings.IgnoreLabelWhenSkipping;
        }
        #endregion
    }
}
