/*
 * Downloads an update file, runs the fast-listen and playback timers, switches between the
 * playlist and shortlist, loads both lists from storage, and fetches new tracks from datasources
 * onto the playlist. Public entry points first check state, such as whether a view is showing or
 * whether the background job manager is busy. They then hand the work to BackgroundJobManager as a
 * delegate, so the load and fetch methods run as background jobs that end with
 * FinishBackgroundJob. Fetched tracks pass through a shared pipeline: listening-history removal,
 * the filter manager, optional compilation removal and PushTracksToPlaylist, with each stage's
 * drop count added to totals that NotifyUserOfTrackFetchResult reports. Load progress is shared
 * through _foregroundJobProgress and _foregoundJobProgressBarStep, which the load jobs reset and
 * TracksLoadedToTrackList advances.
 */
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core.Analytics;
using Core.Notifications;
using Core.OperationResults;
using Core.TrackDatasourceConfiguration;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using APICommon.TrackComparison;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Downloads sourceUrl to targetPath, reporting integer percentages through
        /// DownloadProgressEvent, and returns false after logging if any step throws. A first
        /// request is made only to read ContentLength from its response headers; the body is then
        /// streamed by a second request through an 81920-byte buffer. Progress is reported only
        /// when the length is positive, so a server that sends no length still gets the file
        /// written, but with no progress events. Example: 163840 of 327680 bytes gives 50.
        /// </summary>
        private bool DownloadUpdate(string sourceUrl, string targetPath)
        {
            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)((HttpWebRequest)WebRequest.Create(new Uri(sourceUrl))).GetResponse();
                webResponse.Close();

                long fileSize = webResponse.ContentLength;
                long existLen = 0;

                using (WebClient client = new WebClient())
                {
                    using (System.IO.Stream sourceStream = client.OpenRead(new Uri(sourceUrl)))
                    {
                        using (System.IO.Stream targetStream = new System.IO.FileStream(targetPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        {
                            int bufferSize;
                            byte[] buf = new byte[81920];
                            // sourceStream is checked for null on each pass, and Read returning 0
                            // marks the end of the stream.
                            while (sourceStream != null && (bufferSize = sourceStream.Read(buf, 0, buf.Length)) > 0)
                            {
                                targetStream.Write(buf, 0, bufferSize);
                                existLen += bufferSize;
                                if (fileSize > 0)
                                {
                                    // Double division keeps the fraction from truncating to 0
                                    // before the multiply, and Math.Min caps the value at 100 if
                                    // more bytes arrive than ContentLength announced.
                                    var progressPercentage = (int)Math.Min(100d, (double)existLen / (double)fileSize * 100);
                                    if (DownloadProgressEvent != null)
                                    {
                                        DownloadProgressEvent.Invoke(progressPercentage);
                                    }
                                }
                            }

                            targetStream.Close();
                            targetStream.Dispose();
                        }

                        if (sourceStream != null)
                            sourceStream.Close();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ApplicationLogic.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed downloading update"));
                return false;
            }
        }

        /// <summary>
        /// The timer and the flag are set together; StopFastListenTimer, ResetFastListenTimer and
        /// the tick handler all consult the flag, not the timer.
        /// </summary>
        public void EnableFastListen(bool enabled)
        {
            _fastListenTimer.Enabled = enabled;
            _fastListenModeEnabled = enabled;
        }

        public bool IsFastListenEnabled()
        {
            return _fastListenModeEnabled;
        }

        /// <summary>
        /// Interval is in milliseconds, as for any System.Timers.Timer.
        /// </summary>
        public void UpdateFastListenInterval(double interval)
        {
            _fastListenTimer.Interval = interval;
        }

        public void EnablePlayNextTrackTimer(bool enabled)
        {
            _playNextTrackTimer.Enabled = enabled;
        }

        /// <summary>
        /// Does nothing when fast-listen mode is off, and it leaves the mode flag set, so
        /// ResetFastListenTimer can start the timer again later.
        /// </summary>
        public void StopFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
            }
        }

        /// <summary>
        /// Stopping and starting again restarts the countdown from the full interval, so the next
        /// automatic skip is a whole interval away; with the mode off the timer is left as it is.
        /// </summary>
        public void ResetFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
                _fastListenTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer while the skip runs, then restarts it only if the mode is still on,
        /// since EnableFastListen(false) may have been called in the meantime. The skip amount
        /// comes from the iFastPreviewSkipPercent setting.
        /// </summary>
        private void FastListenTimerTick(object sender, ElapsedEventArgs e)
        {
            _fastListenTimer.Stop();
            SkipCurrentTrack(_appSettings.iFastPreviewSkipPercent);
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Start();
            }
        }

        /// <summary>
        /// Only forwards the tick to PlayNextTrackEvent subscribers; with none attached, the tick
        /// does nothing.
        /// </summary>
        private void PlayNextTrackTimerTick(object sender, ElapsedEventArgs e)
        {
            if (PlayNextTrackEvent != null)
            {
                PlayNextTrackEvent.Invoke();
            }
        }

        /// <summary>
        /// Acts as a one-shot: the timer is disabled first, then the playing track of the active
        /// list is played again, and _trackFailedToPlay records whether PlayTrack returned false.
        /// For any other list type, the flag keeps its previous value.
        /// </summary>
        private void ReplayCurrentTrackTimerTick(object sender, ElapsedEventArgs e)
        {
            _replayCurrentTrackTimer.Enabled = false;

            switch (GetActiveTrackListType())
            {
                case TrackListType.Playlist:
                    _trackFailedToPlay = !_playlistManager.PlayTrack(_playlistManager.GetPlayingTrack(), _appSettings.DontStreamPlayback);
                    break;
                case TrackListType.Shortlist:
                    _trackFailedToPlay = !_shortlistManager.PlayTrack(_shortlistManager.GetPlayingTrack(), _appSettings.DontStreamPlayback);
                    break;
            }
        }

        /// <summary>
        /// Returns the formatted cheapest accurate price in the preferred format and currency. It
        /// falls back to FormatNotAvailableLabel both when no price exists and when formatting
        /// yields null or empty text.
        /// </summary>
        public string GetCheapestPriceForTrackAsString(DLL_Track track)
        {
            var accuratePrice = _datasourceManager.GetCheapestAccuratePrice(track, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode, false);
            if (accuratePrice != null)
            {
                var retVal = _datasourceManager.BuildAccuratePriceString(accuratePrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);
                if (!string.IsNullOrEmpty(retVal))
                {
                    return retVal;
                }
            }
            return ApplicationLogic.FormatNotAvailableLabel;
        }

        public TrackListType GetActiveTrackListType()
        {
            return _activeTracklist;
        }

        /// <summary>
        /// Returns null for any list type other than Playlist and Shortlist, so callers must check
        /// the result before use.
        /// </summary>
        public TrackListManager GetActiveTrackList()
        {
            switch (_activeTracklist)
            {
                case TrackListType.Playlist:
                    return _playlistManager;
                case TrackListType.Shortlist:
                    return _shortlistManager;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The field is stored first, then exactly one manager is marked active and the other
        /// inactive. For any other type, the field changes but neither manager's state does.
        /// </summary>
        public void SetActiveTrackList(TrackListType tracklist)
        {
            _activeTracklist = tracklist;

            switch (_activeTracklist)
            {
                case TrackListType.Playlist:
                    _playlistManager.SetActive();
                    _shortlistManager.SetInactive();
                    break;
                case TrackListType.Shortlist:
                    _playlistManager.SetInactive();
                    _shortlistManager.SetActive();
                    break;
            }
        }

        /// <summary>
        /// Checks there is room for one more filter before doing anything; otherwise the user is
        /// told the limit is reached and the playlist is left untouched. Listened tracks are
        /// cleared and their preloads cleaned up before filtering. The skip buffer is recalculated
        /// afterwards because the playlist contents changed, and the status text is cleared with an
        /// empty string at the end.
        /// </summary>
        public void AddFilterAndFilterPlaylist(TrackFilter filterToAdd)
        {
            if (this.GetFilterManager().IsRoomForNewFilters(1))
            {
                var removedListenedTracks = _playlistManager.ClearListenedTracks();
                CleanupOldPreloads(removedListenedTracks, TrackListType.Playlist);
                BackgroundJobManager.UpdateGUIForJobState("Filtering..");
                _playlistManager.FilterListThenAddFilter(_filterManager, filterToAdd);
                RecalculatePlaylistSkipBuffer();
                BackgroundJobManager.UpdateGUIForJobState("");
            }
            else
            {
                this.RaiseMaxFiltersReachedMessage();
            }
        }

        /// <summary>
        /// Fetching is refused while TrackListsAreDisplayingView is true, and the user gets the
        /// message from RaiseTracksAreInViewMessage instead. daysFrom defaults to -1 and is passed
        /// on unchanged, and FilterMode.Exclude is used here.
        /// </summary>
        public void GetLatestTracks(int daysFrom = -1)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetLatestTracks(FilterMode.Exclude, daysFrom);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Uses the same view guard as GetLatestTracks; the chart requests go to the store-chart
        /// job with FilterMode.Exclude.
        /// </summary>
        public void GetStoreCharts(List<TrackDatasourceConfiguration.StoreChartGetRequest> charts)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetStoreCharts(FilterMode.Exclude, charts);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Uses the same view guard; the genres are handed to the popular-tracks job.
        /// </summary>
        public void GetPopularTracks(List<string> genres)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetPopularTracks(FilterMode.Exclude, genres);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Uses the same view guard; the chart names are handed to the chart-tracks job.
        /// </summary>
        public void GetTracksFromCharts(List<string> charts)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetTracksFromCharts(FilterMode.Exclude, charts);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        public void RaiseTracksAreInViewMessage()
        {
            RaiseShowMessageEvent("Displaying a view", "Not all tracks are being shown on the lists, switch to showing all types before trying to get more.", MessageType.Exclamation, MessageButtons.Ok);
        }

        /// <summary>
        /// Differs from GetLatestTracks only in passing FilterMode.Include. The background job
        /// gives this mode to the filter and datasource managers and uses it to pick the
        /// GetLatestFollowed analytics event.
        /// </summary>
        public void GetLatestFollowedTracks(int daysFrom = -1)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetLatestTracks(FilterMode.Include, daysFrom);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Queues BackgroundGetLatestTracks as a background job with a status label. If the job
        /// manager is busy, the request is only logged and dropped, not queued. The anonymous
        /// delegate captures filterMode and daysFrom, so the job sees the values from this call.
        /// </summary>
        private void StartBackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
        {
            LogWriter.Debug("Getting latest tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(delegate
                {
                    BackgroundGetLatestTracks(filterMode, daysFrom);
                }, "Getting new tracks..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// Uses the same busy check as StartBackgroundGetLatestTracks. The delegate holds a
        /// reference to the chart list, so changing that list before the job runs changes what is
        /// fetched.
        /// </summary>
        private void StartBackgroundGetStoreCharts(FilterMode filterMode, List<TrackDatasourceConfiguration.StoreChartGetRequest> charts)
        {
            LogWriter.Debug("Getting latest store charts");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(delegate
                {
                    BackgroundGetStoreCharts(filterMode, charts);
                }, "Getting store charts..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The status label joins the genre names with commas, e.g. genres house and techno give
        /// "Getting popular house,techno tracks..".
        /// </summary>
        private void StartBackgroundGetPopularTracks(FilterMode filterMode, IEnumerable<string> genres)
        {
            LogWriter.Debug("Getting hot right now tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(delegate
                {
                    FetchTracksFromAPI("Popular", filterMode, genres);
                }, $"Getting popular {String.Join(",", genres)} tracks..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The label shows only the chart count, e.g. 3 charts give "Getting tracks from 3 dj
        /// charts..".
        /// </summary>
        private void StartBackgroundGetTracksFromCharts(FilterMode filterMode, List<string> charts)
        {
            LogWriter.Debug("Getting dj chart tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(delegate
                {
                    FetchTracksFromAPI("Chart", filterMode, charts);
                }, $"Getting tracks from {charts.Count} dj charts..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// Each Raise helper below checks for subscribers before invoking, so raising an event with
        /// no handlers attached does nothing instead of throwing.
        /// </summary>
        internal void RaiseTracksAddedToPlaylistEvent(List<DLL_Track> tracksAdded)
        {
            if (TracksAddedToPlaylistEvent != null)
            {
                TracksAddedToPlaylistEvent.Invoke(tracksAdded);
            }
        }

        internal void RaiseTracksUpdatedOnPlaylistEvent(List<DLL_Track> tracksUpdated)
        {
            TracksUpdatedOnPlaylistEvent?.Invoke(tracksUpdated);
        }

        internal void RaiseTracksUpdatedOnShortlistEvent(List<DLL_Track> tracksUpdated)
        {
            if (TracksUpdatedOnShortlistEvent != null)
            {
                TracksUpdatedOnShortlistEvent.Invoke(tracksUpdated);
            }
        }

        internal void RaiseTracksRemovedFromPlaylistEvent(List<DLL_Track> tracksRemoved)
        {
            if (TracksRemovedFromPlaylistEvent != null)
            {
                TracksRemovedFromPlaylistEvent.Invoke(tracksRemoved);
            }
        }

        internal void RaiseUpdatePlaylistUIEvent()
        {
            if (UpdatePlaylistUIEvent != null)
            {
                UpdatePlaylistUIEvent.Invoke();
            }
        }

        internal void RaiseUpdateShortlistUIEvent()
        {
            if (UpdateShortlistUIEvent != null)
            {
                UpdateShortlistUIEvent.Invoke();
            }
        }

        internal void RaiseRedrawPlaylistUIEvent()
        {
            if (RedrawPlaylistUIEvent != null)
            {
                RedrawPlaylistUIEvent.Invoke();
            }
        }

        internal void RaiseTrackLikedEvent(DLL_Track track)
        {
            if (TrackLikedEvent != null)
            {
                TrackLikedEvent.Invoke(track);
            }
        }

        internal void RaiseTrackUpdatedEvent(DLL_Track track, TrackListType list)
        {
            if (TrackUpdatedEvent != null)
            {
                TrackUpdatedEvent.Invoke(track, list);
            }
        }

        #region LoadTrackListData support methods

        /// <summary>
        /// Adds this batch's share to the load progress. The step is 100 divided by the list's
        /// stored count, so with 200 tracks the step is 0.5 and a batch of 50 moves the value from,
        /// e.g., 25 to 50. Playlist batches raise one added event for the whole batch, while
        /// shortlist batches raise a liked event for each track. Any other list type only advances
        /// the progress value.
        /// </summary>
        private void TracksLoadedToTrackList(List<DLL_Track> tracksAdded, TrackListType list)
        {
            _foregroundJobProgress = (_foregroundJobProgress + (_foregoundJobProgressBarStep * tracksAdded.Count));

            if (list.Equals(TrackListType.Playlist))
            {
                _playlistManager.LoadTracksToList(tracksAdded);
                RaiseTracksAddedToPlaylistEvent(tracksAdded);
                BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", (int)_foregroundJobProgress);
            }
            else if (list.Equals(TrackListType.Shortlist))
            {
                _shortlistManager.LoadTracksToList(tracksAdded);

                foreach (var track in tracksAdded)
                {
                    RaiseTrackLikedEvent(track);
                }

                BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..", (int)_foregroundJobProgress);
            }
        }

        #endregion


        /// <summary>
        /// Resets the view to all file types, so after this load both lists hold every track. When
        /// the job manager is busy, the view field is left unchanged.
        /// </summary>
        public void LoadTrackListData()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                _musicFileTypeInView = MusicFileTypes.All;

                BackgroundJobManager.StartJob(BackgroundLoadTrackListData, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The view type is stored only when the job actually starts; a busy job manager leaves
        /// both the field and the lists unchanged.
        /// </summary>
        public void LoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                _musicFileTypeInView = typeToShow;

                BackgroundJobManager.StartJob(delegate
                {
                    BackgroundLoadViewOfTrackListData(typeToShow);
                }, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// Loads the playlist and then the shortlist, clearing each manager's in-memory list first
        /// and resetting the shared progress before each one. The progress step is 100 over that
        /// list's stored count, and TracksLoadedToTrackList consumes it. At most one
        /// critical-problem message is shown, because the shortlist message is suppressed when the
        /// playlist already failed. FinishBackgroundJob runs whatever the outcome.
        /// </summary>
        private void BackgroundLoadTrackListData()
        {
            _playlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..");
            _foregroundJobProgress = 0.0;
            _foregoundJobProgressBarStep = 100 / (double)_dataAccessManager.GetTrackListCount("Playlist");

            var playlistLoadError = false;

            if (!_playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder))
            {
                playlistLoadError = true;
                RaiseShowMessageEvent("Critical problem",
                    "There was a critical problem while loading your playlist, please send an application report from the Help menu so we can fix the problem and save your data",
                    MessageType.Error, MessageButtons.Ok);
            }

            BackgroundJobManager.UpdateGUIForJobState("");

            // Raised after the playlist load and before the shortlist load starts, whether or not
            // the playlist loaded.
            RaisePlaylistChangedEvent();

            _shortlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..");
            _foregroundJobProgress = 0.0;
            _foregoundJobProgressBarStep = 100 / (double)_dataAccessManager.GetTrackListCount("Shortlist");

            if (!_shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder))
            {
                if (!playlistLoadError)
                    RaiseShowMessageEvent("Critical problem",
                        "There was a critical problem while loading your shortlist, please send an application report from the Help menu so we can fix the problem and save your data",
                        MessageType.Error, MessageButtons.Ok);
            }

            FinishBackgroundJob();
        }

        /// <summary>
        /// Follows the same two-stage load as BackgroundLoadTrackListData but restricted to
        /// typeToShow. LoadTrackList's return values aren't used here, so no critical-problem
        /// message or playlist-changed event is raised.
        /// </summary>
        private void BackgroundLoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            _playlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..");
            _foregroundJobProgress = 0.0;
            _foregoundJobProgressBarStep = 100 / (double)_dataAccessManager.GetTrackListCount("Playlist");

            _playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);
            BackgroundJobManager.UpdateGUIForJobState("");

            _shortlistManager.ClearMemory();
            BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..");
            _foregroundJobProgress = 0.0;
            _foregoundJobProgressBarStep = 100 / (double)_dataAccessManager.GetTrackListCount("Shortlist");

            _shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);

            FinishBackgroundJob();
        }

        /// <summary>
        /// The message includes the MaxTracklistItems value and the list's enum name, e.g.
        /// "...stored on the Playlist has been reached."
        /// </summary>
        private void ReportMaxTracksLimitReached(TrackListType list)
        {
            RaiseShowMessageEvent("Max tracks limit reached",
                "The maximum of " + ApplicationLogic.MaxTracklistItems + " tracks that can be stored on the " + list.ToString() + " has been reached.",
                MessageType.Exclamation, MessageButtons.Ok);
        }

        /// <summary>
        /// Returns the tracks in input order, minus those on releases judged to be compilations.
        /// The decision for each release title is made once, at its first occurrence, by scanning
        /// the whole input. It is then cached in savedrelease (true means compilation), so later
        /// tracks with the same title are just looked up. Titles are matched with exact string
        /// equality.
        /// </summary>
        private static List<DLL_Track> RemoveTracksOnCompilations(List<DLL_Track> tracks)
        {
            var retVal = new List<DLL_Track>();
            var savedrelease = new Dictionary<string, bool>();

            foreach (var track in tracks)
            {
                // A track with no release title is on no compilation.
                if (string.IsNullOrEmpty(track.FromReleaseTitle))
                {
                    retVal.Add(track);
                    continue;
                }

                if (savedrelease.ContainsKey(track.FromReleaseTitle))
                {
                    if (!savedrelease[track.FromReleaseTitle])
                    {
                        retVal.Add(track);
                    }
                }
                else
                {
                    // Counts every track in the input with this title, including the current one,
                    // and collects distinct artists, with CompareArtists deciding when two artist
                    // strings count as the same.
                    var artists = new List<String>();
                    var cnt = 0;

                    // a release with more than 3 tracks by more than 2 distinct
                    // artists is treated as a compilation
                    foreach (var searchTrack in tracks)
                    {
                        if (track.FromReleaseTitle.Equals(searchTrack.FromReleaseTitle))
                        {
                            bool found = false;
                            foreach (var art in artists)
                            {
                                if (TrackComparisonManager.CompareArtists(art, searchTrack.Artist))
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (!found)
                            {
                                artists.Add(searchTrack.Artist);
                            }

                            cnt++;
                        }
                    }

                    // Example: a title with 5 tracks by 3 artists is dropped entirely, while 4
                    // tracks by 2 artists, or 3 tracks by 3 artists, are kept.
                    if (cnt > 3 && artists.Count > 2)
                    {
                        // Only the first track of a compilation reaches this branch. Its siblings
                        // are skipped through the cached true value, so the log line appears once
                        // with the full count.
                        savedrelease.Add(track.FromReleaseTitle, true);
                        LogWriter.Info($"Ignored {cnt} tracks on compilation [{track.FromReleaseTitle}]");
                    }
                    else
                    {
                        savedrelease.Add(track.FromReleaseTitle, false);
                        retVal.Add(track);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Splits the chart requests by type into store-name lists and asks the datasource manager
        /// for the active datasources of each type. It then fetches every chart URL those
        /// datasources expose, Sales charts before Curated. Totals are accumulated by reference
        /// through FetchStoreChartsTracks and reported once at the end.
        /// </summary>
        private void BackgroundGetStoreCharts(FilterMode filterMode, List<TrackDatasourceConfiguration.StoreChartGetRequest> charts)
        {
            int newTracks = 0, tracksAlreadyListened = 0, tracksFilteredOut = 0, tracksOnCompilations = 0, tracksAlreadyOnPlaylist = 0;
            var jobWasAborted = false;

            LogWriter.Info("Getting store charts tracks");

            AppClient.SendEvent(Event.GetStoreCharts);

            var genreStores = new List<String>();

            foreach (var chart in charts)
            {
                if (chart.ChartType.Equals(TrackDatasourceConfig.StoreChartType.Sales))
                {
                    genreStores.Add(chart.StoreName);
                }
            }

            var genreDatasources = _datasourceManager.GetActiveDatasourcesForGetStoreCharts(TrackDatasourceConfig.StoreChartType.Sales, genreStores);

            var globalStores = new List<String>();

            foreach (var chart in charts)
            {
                if (chart.ChartType.Equals(TrackDatasourceConfig.StoreChartType.Curated))
                {
                    globalStores.Add(chart.StoreName);
                }
            }

            var globalDatasources = _datasourceManager.GetActiveDatasourcesForGetStoreCharts(TrackDatasourceConfig.StoreChartType.Curated, globalStores);

            var noOfCharts = 0;

            foreach (var datasource in genreDatasources)
            {
                noOfCharts += datasource.GetChartURLs(TrackDatasourceConfig.StoreChartType.Sales).Count;
            }

            foreach (var datasource in globalDatasources)
            {
                noOfCharts += datasource.GetChartURLs(TrackDatasourceConfig.StoreChartType.Curated).Count;
            }

            // Progress uses integer steps: 3 charts give 33 each, so the bar ends at 99, and more
            // than 100 charts give a step of 0. With no charts, the default of 100 is kept, though
            // neither loop then runs.
            var chartStepIncrementsProgressBy = 100;

            if (noOfCharts > 0)
            {
                chartStepIncrementsProgressBy = 100 / noOfCharts;
            }

            var progressPercentage = (float)0;

            foreach (var datasource in genreDatasources)
            {
                foreach (var kvp in datasource.GetChartURLs(TrackDatasourceConfig.StoreChartType.Sales))
                {
                    // kvp.Key is passed as the genre and kvp.Value as the URL of that chart.
                    var jobResult = FetchStoreChartsTracks(datasource, filterMode, TrackDatasourceConfig.StoreChartType.Sales, kvp.Key, kvp.Value, ref tracksAlreadyListened, ref tracksFilteredOut, ref tracksOnCompilations, ref newTracks, ref tracksAlreadyOnPlaylist);

                    progressPercentage += chartStepIncrementsProgressBy;
                    TrackUpdateProgressEvent?.Invoke((int)progressPercentage, jobResult);

                    // This break leaves only the chart loop; the same check after it leaves the
                    // datasource loop too.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        jobWasAborted = true;
                        break;
                    }
                }

                if (BackgroundJobManager.StopIsPending())
                {
                    jobWasAborted = true;
                    break;
                }
            }

            foreach (var datasource in globalDatasources)
            {
                foreach (var kvp in datasource.GetChartURLs(TrackDatasourceConfig.StoreChartType.Curated))
                {
                    var jobResult = FetchStoreChartsTracks(datasource, filterMode, TrackDatasourceConfig.StoreChartType.Curated, kvp.Key, kvp.Value, ref tracksAlreadyListened, ref tracksFilteredOut, ref tracksOnCompilations, ref newTracks, ref tracksAlreadyOnPlaylist);

                    progressPercentage += chartStepIncrementsProgressBy;
                    TrackUpdateProgressEvent?.Invoke((int)progressPercentage, jobResult);

                    if (BackgroundJobManager.StopIsPending())
                    {
                        jobWasAborted = true;
                        break;
                    }
                }

                if (BackgroundJobManager.StopIsPending())
                {
                    jobWasAborted = true;
                    break;
                }
            }

            FinishBackgroundJob();

            // Reports true only when at least one new track was added; updated tracks don't count.
            RaiseFetchFinishedEvent(newTracks > 0);

            // Analytics record whether the job was cancelled or ran to the end.
            if (jobWasAborted)
            {
                AppClient.SendEvent(Event.GetCancelled);
            }
            else
            {
                AppClient.SendEvent(Event.GetFinished);
            }

            LogWriter.Info($"Finished getting store charts New[{newTracks}] AlreadyOnPlaylist[{tracksAlreadyOnPlaylist}] AlreadyListened[{tracksAlreadyListened}] FilteredOut[{tracksFilteredOut}] OnCompilations[{tracksOnCompilations}]");
            NotifyUserOfTrackFetchResult(newTracks, tracksAlreadyOnPlaylist, tracksAlreadyListened, tracksFilteredOut, tracksOnCompilations);
        }

        /// <summary>
        /// Runs one chart through the pipeline: listened tracks are removed, the filter manager
        /// applies filterMode, compilations are removed when the setting is on, and the rest are
        /// pushed to the playlist. Each stage's drop count, plus the added and updated counts, goes
        /// into the caller's ref counters. Example: 50 fetched, 5 listened and 10 filtered leaves
        /// 35 pushed. The result is Success whenever the chart returned any tracks, even if all
        /// were dropped, and Warning when it returned none.
        /// </summary>
        private JobActionResult FetchStoreChartsTracks(TrackDatasource datasource, FilterMode filterMode, TrackDatasourceConfig.StoreChartType chartType, string genre, string url, ref int listened, ref int filtered, ref int onCompilations, ref int newTracks, ref int alreadyOnPlaylist)
        {
            var tracksFetched = datasource.GetChartTracks(chartType, genre, url);

            var processedTracksResult = RemoveOrMarkTracksInListeningHistory(tracksFetched, true);
            var tracksAfterListeningHistoryRemoval = processedTracksResult.TracksAfterProcessing;

            listened += processedTracksResult.NoOfTracksListened;

            var tracksAfterFilter = _filterManager.FilterTracks(tracksAfterListeningHistoryRemoval, filterMode);
            filtered += (tracksAfterListeningHistoryRemoval.Count - tracksAfterFilter.Count);

            var tracksAfterCompilationsRemoval = _appSettings.ExcludeTracksOnCompilations ? RemoveTracksOnCompilations(tracksAfterFilter) : tracksAfterFilter;
            onCompilations += (tracksAfterFilter.Count - tracksAfterCompilationsRemoval.Count);

            var listPushResult = PushTracksToPlaylist(tracksAfterCompilationsRemoval);

            newTracks += listPushResult.TracksAdded.Count;
            alreadyOnPlaylist += listPushResult.TracksUpdated.Count;

            if (tracksFetched.Count > 0)
            {
                return JobActionResult.Success;
            }

            return JobActionResult.Warning;
        }

        /// <summary>
        /// Builds one notification in which the new-track count always appears and the other parts
        /// appear only when non-zero. Example: 5 new, 0 duplicates, 2 listened, 0 filtered, 0
        /// compilations gives "5 new tracks found, 2 already listened".
        /// </summary>
        private void NotifyUserOfTrackFetchResult(int newTracks, int alreadyOnPlaylist, int listened, int filtered, int onCompilations)
        {
            string notificationText;
            var newText = $"{newTracks} new tracks found";
            var alreadyText = alreadyOnPlaylist > 0 ? $", {alreadyOnPlaylist} duplicates" : "";
            var listenedText = listened > 0 ? $", {listened} already listened" : "";
            var filteredText = filtered > 0 ? $", {filtered} filtered out" : "";
            var onCompilationText = onCompilations > 0 ? $", {onCompilations} excluded from compilations": "";
            notificationText = newText + alreadyText + listenedText + filteredText + onCompilationText;
            RaiseShowNotificationMessageEvent(NotificationMessageType.Important, notificationText);
        }

        /// <summary>
        /// With remove true, tracks found in the listening history are dropped; with false, they
        /// are kept and marked Listened. The second result value is the number dropped (equal to
        /// listened when removing, 0 when marking), and the third is the number found in history.
        /// tracks is enumerated twice, by the loop and by Count(), so it must yield the same items
        /// on both passes.
        /// </summary>
        private ProcessTracksForListeningHistoryResult RemoveOrMarkTracksInListeningHistory(IEnumerable<DLL_Track> tracks, bool remove)
        {
            var tracksAfterProcessing = new List<DLL_Track>();

            var listened = 0;

            foreach (var track in tracks)
            {
                if (_trackHistoryManager.TrackInHistory(track))
                {
                    listened++;
                    if (!remove)
                    {
                        track.Listened = true;
                        tracksAfterProcessing.Add(track);
                    }
                }
                else
                {
                    tracksAfterProcessing.Add(track);
                }
            }

            return new ProcessTracksForListeningHistoryResult(tracksAfterProcessing, tracks.Count() - tracksAfterProcessing.Count, listened);
        }

        /// <summary>
        /// Pushes to the playlist manager, then recalculates the skip buffer because the list
        /// changed. Added and updated events are raised only for non-empty sets, while the
        /// playlist-changed event is always raised, even when nothing was added.
        /// </summary>
        private PushTracksToListResult PushTracksToPlaylist(List<DLL_Track> tracks)
        {
            var listPushResult = _playlistManager.PushTracksToList(tracks, true);

            RecalculatePlaylistSkipBuffer();

            //Fire events
            if (listPushResult.TracksAdded.Count > 0)
            {
                RaiseTracksAddedToPlaylistEvent(listPushResult.TracksAdded);
            }

            if (listPushResult.TracksUpdated.Count > 0)
            {
                RaiseTracksUpdatedOnPlaylistEvent(listPushResult.TracksUpdated);
            }

            RaisePlaylistChangedEvent();

            LogWriter.Info($"Tracks Added [{listPushResult.TracksAdded.Count}] Tracks Updated [{listPushResult.TracksUpdated.Count}]");

            return listPushResult;
        }

        /// <summary>
        /// Pulls chunks from the datasource manager until none remain, a stop is requested, or the
        /// playlist reaches MaxTracklistItems, pushing each chunk onto the playlist. Filtering here
        /// runs before history removal, the reverse of the store-chart order. debugStage marks the
        /// last step reached, so an unexpected exception, which ends the loop, is logged with that
        /// stage. The summary, FinishBackgroundJob and analytics still run afterwards.
        /// </summary>
        private void BackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
        {
            int newTracks = 0, tracksUpdated = 0, tracksAlreadyListened = 0, tracksFiltered = 0, tracksOnCompilations = 0;
            var jobWasAborted = false;

            int debugStage = 0;

            try
            {

                double currentDatasourceProgress = 0;
                // The step is 100 over GetTotalDataChunks, e.g. 25 for 4 chunks; it is added only
                // when the current genre has no more chunks.
                var datasourceStepIncrementsProgressBy = 100d / _datasourceManager.GetTotalDataChunks();

                LogWriter.Info("Getting latest tracks");

                if (filterMode.Equals(FilterMode.Exclude))
                {
                    AppClient.SendEvent(Event.GetLatest);
                }
                else
                {
                    AppClient.SendEvent(Event.GetLatestFollowed);
                }

                debugStage = 1;
                // Cursors are reset so this run starts from each datasource's first chunk rather
                // than where a previous run stopped.
                _datasourceManager.ResetAllCursors();

                while (_datasourceManager.ChunksToFetch() && !BackgroundJobManager.StopIsPending())
                {
                    var currentDatasourceName = "";

                    // Checked before fetching, so a full playlist stops the run without another
                    // request; it is checked again after each push.
                    if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                    {
                        ReportMaxTracksLimitReached(TrackListType.Playlist);
                        break;
                    }

                    var data = new List<DLL_Track>();
                    var exceptionRaised = false;

                    List<DLL_Track> listWithHistoryProcessed;
                    int listenedTracksRemoved;
                    try
                    {
                        // A ContentFetchException from this block leaves data empty and marks the
                        // chunk as Error, but the loop goes on to the next chunk. Any other
                        // exception falls to the outer catch and ends the run.
                        var fetchedData = _datasourceManager.GetNextChunk(filterMode, daysFrom);

                        currentDatasourceName = _datasourceManager.GetCurrentDatasourceName();

                        var tracksAfterFilter = _filterManager.FilterTracks(fetchedData, filterMode);
                        tracksFiltered += fetchedData.Count - tracksAfterFilter.Count;

                        data = _appSettings.ExcludeTracksOnCompilations ? RemoveTracksOnCompilations(tracksAfterFilter) : tracksAfterFilter;
                        tracksOnCompilations += (tracksAfterFilter.Count - data.Count);
                    }
                    catch (ContentFetchException exception)
                    {
                        exceptionRaised = true;
                        ApplicationLogic.LogWriter.Error("Exception raised [" + exception.Message + "]");
                    }

                    debugStage = 2;

                    var processedTracksResult = RemoveOrMarkTracksInListeningHistory(data, true);

                    listWithHistoryProcessed = processedTracksResult.TracksAfterProcessing;
                    listenedTracksRemoved = processedTracksResult.NoOfTracksListened;

                    // For datasources that require following, extended data is resolved only for
                    // tracks not already on the playlist. A stop request breaks this per-track
                    // loop, but the chunk is still pushed before the main loop exits below.
                    if (_datasourceManager.CurrentDatasourceRequiresFollow())
                    {
                        foreach (var track in listWithHistoryProcessed)
                        {
                            if (!_playlistManager.IsTrackInList(track))
                            {
                                _datasourceManager.ResolveExtendedTrackDataUsingCurrentDatasource(track);
                            }

                            if (BackgroundJobManager.StopIsPending())
                            {
                                jobWasAborted = true;
                                break;
                            }
                        }
                    }

                    debugStage = 3;

                    var listPushResult = PushTracksToPlaylist(listWithHistoryProcessed);

                    var addedTracks = listPushResult.TracksAdded.Count;
                    var updatedTracks = listPushResult.TracksUpdated.Count;

                    if (BackgroundJobManager.StopIsPending())
                    {
                        jobWasAborted = true;
                        break;
                    }

                    // The result is Error if the fetch threw, Success if any track was added or
                    // updated, and Warning otherwise.
                    JobActionResult result;

                    if (exceptionRaised)
                    {
                        result = JobActionResult.Error;
                    }
                    else
                    {
                        if (listPushResult.TracksAdded.Count + listPushResult.TracksUpdated.Count > 0)
                        {
                            result = JobActionResult.Success;
                        }
                        else
                        {
                            result = JobActionResult.Warning;
                        }
                    }

                    debugStage = 4;

                    if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                    {
                        ReportMaxTracksLimitReached(TrackListType.Playlist);
                        break;
                    }

                    debugStage = 5;

                    LogWriter.Info($"Tracks Added [{addedTracks}] Tracks Updated [{updatedTracks}] Tracks Already Listened [{listenedTracksRemoved}] Source[{currentDatasourceName}]");

                    debugStage = 6;
                    newTracks += addedTracks;
                    tracksUpdated += updatedTracks;
                    tracksAlreadyListened += listenedTracksRemoved;

                    debugStage = 7;
                    // Progress advances and settings are saved only once the current genre has no
                    // more chunks, not after every chunk.
                    if (!_datasourceManager.GenreHasMore())
                    {
                        currentDatasourceProgress += datasourceStepIncrementsProgressBy;
                        debugStage = 8;
                        SaveApplicationSettings();
                    }

                    debugStage = 9;
                    if (TrackUpdateProgressEvent != null)
                    {
                        TrackUpdateProgressEvent.Invoke((int)currentDatasourceProgress, result);
                    }

                    // Setting the flag here lets the while condition end the loop at its next
                    // check.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        jobWasAborted = true;
                        LogWriter.Info("Getting latest tracks cancelled");
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, $"BackgroundGetLatest DebugStage[{debugStage}]"));
            }

            LogWriter.Info("New Tracks Found [" + newTracks + "] Tracks Updated [" + tracksUpdated + "] Tracks Already Listened [" + tracksAlreadyListened + "]");
            // tracksUpdated fills the duplicates slot of the notification.
            NotifyUserOfTrackFetchResult(newTracks, tracksUpdated, tracksAlreadyListened, tracksFiltered, tracksOnCompilations);
            FinishBackgroundJob();

            RaiseFetchFinishedEvent(newTracks > 0);

            LogWriter.Info("Finished getting latest tracks");

            // Analytics record whether the run was cancelled or finished.
            if (jobWasAborted)
            {
                AppClient.SendEvent(Event.GetCancelled);
            }
            else
            {
                AppClient.SendEvent(Event.GetFinished);
            }
        }
    }
}
