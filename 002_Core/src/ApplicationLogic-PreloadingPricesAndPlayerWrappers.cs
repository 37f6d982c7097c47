/*
 * Runs the long background jobs of ApplicationLogic: fetching pages of tracks from the API into
 * the playlist, preloading previews to disk, rechecking shortlist prices at each datasource,
 * marking playlist tracks found in listening history, and building a Spotify playlist. It also
 * holds the playlist playback wrappers. Public entry points hand a lambda to BackgroundJobManager,
 * and several pass the result of ObjectCopier.Clone instead of the live list. Each worker splits
 * 100 percent into equal steps, polls StopIsPending between steps, raises progress events and
 * calls FinishBackgroundJob once its loop ends. The playback wrappers share _trackFailedToPlay
 * across calls, so a failed track is not marked as listened.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading;
using Core.Analytics;
using Core.AutoSync;
using Core.Notifications;
using Core.OperationResults;
using Core.ThirdPartyAPI;
using log4net;
using APICommon;
using APICommon.Common;
using System.Linq;
using Newtonsoft.Json;
using APICommon.ThirdPartyAPI.Spotify;
using Core.Generic;
using APICommon.TrackComparison;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Track Fetching

        /// <summary>
        /// Fetches one page per pass, starting at offset 0, and pushes each filtered page to the
        /// playlist. The loop ends when progress reaches 100, a stop is pending, or the playlist
        /// reaches MaxTracklistItems. Only "Popular" and "Chart" have a request. Any other
        /// fetchType throws inside the try, is logged there, and ends the loop after one pass that
        /// reports Error. The cast of data to List&lt;string&gt; is also inside that try, so a
        /// wrong type takes the same path.
        /// </summary>
        private void FetchTracksFromAPI(string fetchType, FilterMode filterMode, Object data)
        {
            // This is the running total that decides when the page loop stops. It is reported as
            // an int after each page, so the fraction is dropped.
            double currentProgressbarWidthPercent = 0.0;
            // This starts at 100, so a first page with zero tracks or an exception ends the loop
            // after one pass. Later pages reuse the last computed width when they return nothing.
            double op_widthPercent = 100.00;

            // These totals are summed over pages and given to NotifyUserOfTrackFetchResult once
            // the loop ends. A page is counted only if the loop reaches the end of its pass.
            int newTracks = 0;
            int updatedTracks = 0;
            int alreadyListenedTracks = 0;

            // The offset only moves forward when the server says more tracks remain. After a
            // failed request it stays where it was, so the next pass asks for the same page again.
            int offset = 0;

            LogWriter.Info(string.Format("Getting [{0}] tracks from API", fetchType));

            // This analytics event is sent once per fetch, before any request. An unknown
            // fetchType sends nothing here.
            if (fetchType.Equals("Popular"))
            {
                AppClient.SendEvent(Event.GetPopular);
            }
            else if (fetchType.Equals("Chart"))
            {
                AppClient.SendEvent(Event.GetChartPlaylist);
            }

            // This is set by either StopIsPending check inside the loop. It decides whether
            // GetCancelled or GetFinished is sent, and whether auto-preload runs.
            bool isCancelled = false;

            /* Fetch All Track Pages If Available */
            while (currentProgressbarWidthPercent < 100.00 && !BackgroundJobManager.StopIsPending())
            {
                // The limit is checked before each request, so nothing is fetched when the
                // playlist is already full.
                if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                {
                    ReportMaxTracksLimitReached(TrackListType.Playlist);
                    break;
                }

                // The list stays empty when the request fails or TotalTracks is 0. The
                // listening-history and push steps below still run, on nothing.
                List<DLL_Track> filteredTracks = new List<DLL_Track>();

                // Only the catch below sets this flag, so it records that this page's request
                // failed. It turns the page's reported result into Error.
                bool fetchedTracksFromListeningHistory = false;

                /* Fetch A Page Of Tracks From The Server */
                try
                {
                    GetTracksResponse response;

                    switch (fetchType)
                    {
                        case "Popular":
                            response = ApiUtils.GetPopularTracks((List<string>)data, offset, ApplicationInstanceId);
                            break;
                        case "Chart":
                            response = ApiUtils.GetChartTracks((List<string>)data, offset, ApplicationInstanceId);
                            break;
                        default:
                            throw new NotSupportedException("Unknown fetch type [" + fetchType + "]");
                    }

                    // TotalTracks is the size of the whole result set, not of this page. It drives
                    // both the progress width and the paging.
                    LogWriter.Debug(string.Format("Finished Fetching Tracks From API Count[{0}]", response.TotalTracks));

                    if (response.TotalTracks > 0)
                    {
                        foreach (DLL_Track track in response.Tracks)
                        {
                            // Every fetched track is reset to unlistened and not preloaded before
                            // filtering. Whatever the listening-history step does next starts from
                            // that state.
                            track.Listened = false;
                            track.UnPreload();
                        }

                        // filterMode decides which of the fetched tracks go on to the history
                        // check and the playlist.
                        filteredTracks = _filterManager.FilterTracks(response.Tracks, filterMode);

                        /* Set Progress Bar Progress */
                        op_widthPercent = 100.0 / ((double)response.TotalTracks / (double)ApiUtils.TracksToReturnDuringGet);

                        /* Set Offset For Next Fetch */
                        if (response.TotalTracks > (response.Offset + response.Tracks.Count))
                            offset = response.Offset + ApiUtils.TracksToReturnDuringGet;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the pass goes on with an empty list. Progress still
                    // moves by op_widthPercent, and the page is reported as Error.
                    fetchedTracksFromListeningHistory = true;
                    LogWriter.Error("Exception raised [" + ex.Message + "]");
                }

                // The true argument goes to RemoveOrMarkTracksInListeningHistory. Its
                // TracksAfterProcessing are pushed, and NoOfTracksListened counts toward the
                // already-listened total.
                ProcessTracksForListeningHistoryResult lhResult = 
                    RemoveOrMarkTracksInListeningHistory(filteredTracks, true);

                LogWriter.Debug(string.Format("Processed Tracks for Listening History ListenedCount[{0}]",
                    lhResult.NoOfTracksListened));

                var tracksToPushToPlaylist = lhResult.TracksAfterProcessing;
                var tracksListenedToDontPushToPlaylist = lhResult.NoOfTracksListened;

                PushTracksToListResult pushResult = PushTracksToPlaylist(tracksToPushToPlaylist);
                LogWriter.Debug("Pushed tracks to playlist");

                // A stop found right after the push leaves the loop before this page's counts and
                // progress are recorded. The final notification then leaves out this page's
                // pushes.
                if (BackgroundJobManager.StopIsPending()) 
                {
                    isCancelled = true;
                    break; 
                }

                // The page result is Error when the request failed, Success when anything was
                // added or updated, and Warning when the page changed nothing.
                JobActionResult pushingTracksResult;
                if (fetchedTracksFromListeningHistory)
                {
                    pushingTracksResult = JobActionResult.Error;
                }
                else
                {
                    if ((pushResult.TracksAdded.Count + pushResult.TracksUpdated.Count) > 0)
                    {
                        pushingTracksResult = JobActionResult.Success;
                    }
                    else
                    {
                        pushingTracksResult = JobActionResult.Warning;
                    }
                }

                // This second limit check comes after the push and before the totals are updated.
                // The page that filled the playlist is left out of the notified counts.
                if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                {
                    ReportMaxTracksLimitReached(TrackListType.Playlist);
                    break;
                }

                LogWriter.Info(string.Format("Tracks Added [{0}] Tracks Updated [{1}] Tracks Already Listened [{2}]",
                    pushResult.TracksAdded.Count,
                    pushResult.TracksUpdated.Count,
                    tracksListenedToDontPushToPlaylist));

                newTracks += pushResult.TracksAdded.Count;
                updatedTracks += pushResult.TracksUpdated.Count;
                alreadyListenedTracks += tracksListenedToDontPushToPlaylist;

                currentProgressbarWidthPercent += op_widthPercent;

                /* Update Progress Bar */
                if (TrackUpdateProgressEvent != null)
                {
                    // The event gets the truncated running percentage and this page's result. It
                    // is raised only when a handler is attached.
                    TrackUpdateProgressEvent((int)currentProgressbarWidthPercent, pushingTracksResult);
                }

                // This stop check at the end of a pass only sets the flag. The while condition
                // then ends the loop, so this page's counts are already included.
                if (BackgroundJobManager.StopIsPending()) 
                {
                    isCancelled = true;
                    LogWriter.Info(string.Format("Getting [{0}] tracks from API cancelled", fetchType));
                }
            }

            /* Notify User Of Result Of Fetch */
            LogWriter.Info(string.Format("New Tracks Found [{0}] Tracks Updated [{1}] Tracks Already Listened [{2}]",
                            newTracks, updatedTracks, alreadyListenedTracks));
            // Only the three fetch totals are passed; the last two arguments are always 0 here.
            NotifyUserOfTrackFetchResult(newTracks, updatedTracks, alreadyListenedTracks, 0, 0);

            /* Finish Job */
            FinishBackgroundJob();

            /* Notify UI Of Finished Event */
            RaiseFetchFinishedEvent((newTracks > 0));

            LogWriter.Info("Finished getting [" + fetchType + "] tracks from API");

            if (isCancelled)
            {
                AppClient.SendEvent(Event.GetCancelled);
            }
            else
            {
                AppClient.SendEvent(Event.GetFinished);
            }

            /* Check If Autopreload Enabled, If So Preload All Previews On Playlist + Shortlist */
            if (_appSettings.bAutoPreloadAfterGetLatest && !isCancelled)
            {
                PreloadTracks();
            }
        }

        #endregion

        #region Preloading Datasource Media in Background Job

        /// <summary>
        /// This overload always preloads TrackListType.All and goes through StartOrQueueJob. The
        /// overload below starts a job only when the manager is idle, and otherwise just logs and
        /// drops the request.
        /// </summary>
        public void PreloadTracks()
        {
            LogWriter.Debug("Requesting TrackPreload job");

            BackgroundJobManager.StartOrQueueJob(() =>
            {
                BackgroundPreloadTracks(TrackListType.All);
            }, "PreloadTracks", "Preloading tracks..", true);
        }

        public void PreloadTracks(TrackListType listType)
        {
            LogWriter.Debug("Requesting TrackPreload job");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                /* Start Job */
                BackgroundJobManager.StartJob(() =>
                {
                    BackgroundPreloadTracks(listType);

                }, "Preloading tracks..");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// These raisers check each event for null first, so calling them with no subscriber does
        /// nothing.
        /// </summary>
        internal void RaisePreloadProgressEvent(int progress, string text, JobActionResult jobActionResult, List<PreloadTrack> tracks)
        {
            if (PreloadProgressEvent != null)
            {
                PreloadProgressEvent(progress, text, jobActionResult, tracks);
            }
        }

        internal void RaisePreloadFinishedEvent() {
            
            if (PreloadFinishedEvent != null) {
                PreloadFinishedEvent();
            }
        }

        internal void RaisePlaylistChangedEvent() {

            if (PlaylistChangedEvent != null) {
                PlaylistChangedEvent();
            }
        }

        /// <summary>
        /// Collects the non-preloaded tracks of the chosen lists into PreloadTrack entries. A track
        /// found on both lists becomes one entry tagged with both list types, so it is preloaded
        /// once and then updated in each list's database row. Before each track the loop checks for
        /// a pending stop and for free disk space. It resolves the preview URL if needed, then
        /// skips the track or preloads it depending on content rights.
        /// </summary>
        private void BackgroundPreloadTracks(TrackListType listType)
        {
            // Without a preload directory nothing is attempted and the method returns at once.
            if (string.IsNullOrEmpty(this._envSettings.PreloadDirectory))
            {
                LogWriter.Warn("NOT Preloading, no preload directory set");
                return;
            }

            LogWriter.Debug("Performing Background TrackPreload()");

            /* Get Tracks To Preload */
            List<PreloadTrack> tracksToPreload = new List<PreloadTrack>();

            if (listType.Equals(TrackListType.All) ||
                listType.Equals(TrackListType.Playlist))
            {
                // ToArray works from a snapshot of the manager's non-preloaded tracks, taken
                // before anything is preloaded.
                foreach (DLL_Track dllTrack in this._playlistManager.GetNonPreloadedTracks().ToArray())
                {
                    tracksToPreload.Add(new PreloadTrack()
                    {
                        Track = dllTrack,
                        TrackListTypes = new List<TrackListType>() {TrackListType.Playlist}
                    });
                }
            }

            if (listType.Equals(TrackListType.All) ||
                listType.Equals(TrackListType.Shortlist))
            {
                // Shortlist tracks are matched against entries already gathered from the playlist.
                // The inner loop uses Equals to decide whether a track is shared.
                foreach (DLL_Track dllTrack in this._shortlistManager.GetNonPreloadedTracks().ToArray())
                {
                    bool trackAdded = false;
                    foreach (var tp in tracksToPreload)
                    {
                        // A shared track only gains the Shortlist tag and is not added a second
                        // time.
                        if (tp.Track.Equals(dllTrack))
                        {
                            tp.TrackListTypes.Add(TrackListType.Shortlist);
                            trackAdded = true;
                            break;
                        }
                    }

                    if (!trackAdded)
                    {
                        tracksToPreload.Add(new PreloadTrack()
                        {
                            Track = dllTrack,
                            TrackListTypes = new List<TrackListType>() { TrackListType.Shortlist }
                        });
                    }
                }
            }

            // The cap applies only when batchPreloadAmount is positive. Take keeps the first
            // entries, which are the playlist entries first and then shortlist-only ones. With 30
            // playlist and 10 shortlist-only tracks and a batch of 35, the job keeps the 30
            // playlist tracks and 5 shortlist-only tracks.
            if(_appSettings.batchPreloadAmount > 0
                    && tracksToPreload.Count > _appSettings.batchPreloadAmount)
            {
                tracksToPreload 
                    = tracksToPreload.Take(_appSettings.batchPreloadAmount).ToList();
            }

            LogWriter.Info(string.Format("Preloading [{0}] tracks", tracksToPreload.Count));

            /* Notify UI Of Start Of Background Preload */
            RaisePreloadProgressEvent(0, string.Format("Preloading tracks.. 0 of {0}", tracksToPreload.Count), JobActionResult.Success, null);

            /* Calc Width of Each Track In Playlist */
            double currentProgressbarWidthPercent = 0.0;
            double progressToMoveOnEachTrackPercent = 0.0;

            if (tracksToPreload.Count > 0)
            {
                // For an empty list the width stays 0 instead of dividing by zero, and the loop
                // below does not run.
                progressToMoveOnEachTrackPercent = 100.00 / (double)tracksToPreload.Count;
            }

            bool stoppedDueToLackOfFreeDiskSpace = false;

            int tracksPreloaded = 0;
            // This flag lets the content-rights message appear at most once per job, however many
            // tracks are skipped.
            bool contentRightsWarningMessageDisplayed = false;

            /* Preload Each Track On Playlist and Shortlist */
            foreach (PreloadTrack preloadTrack in tracksToPreload)
            {
                /* Cancel If Requested */
                if (BackgroundJobManager.StopIsPending()) { break; }

                // Free space is read again before every track, so preloading stops as soon as the
                // space falls to the threshold while the job is running.
                long freeSpaceOnPreloadDirectoryInMB
                    = NetworkHelper.GetDiskSpaceFromPathInMB(this._envSettings.PreloadDirectory);

                // Reaching the threshold exactly also stops the job. The user message is shown
                // after the loop, once.
                if (freeSpaceOnPreloadDirectoryInMB <= MinDiskSpaceAllowedInMB)
                {
                    LogWriter.Warn(string.Format("Free space threshold of [{0}]MB reached, " +
                                                 "Freespace on [{1}] is [{2}]MB",
                                                 MinDiskSpaceAllowedInMB, this._envSettings.PreloadDirectory,
                                                 freeSpaceOnPreloadDirectoryInMB));

                    stoppedDueToLackOfFreeDiskSpace = true;
                    break;
                }

                // A failed resolve does not skip the content-rights check. It only makes the track
                // count as an Error result further down.
                bool resolveFailed = false;
                /* If track doesn't have a preview URL yet try to resolve it now */
                if (this._datasourceManager.TrackPreviewUrlNeedsResolving(preloadTrack.Track))
                {
                    LogWriter.Debug("Resolving PreviewURL [" + preloadTrack.Track.GetPreviewURL() + "]");
                    if (!this._datasourceManager.ResolveExtendedTrackData(preloadTrack.Track))
                    {
                        resolveFailed = true;
                        LogWriter.Warn("Failed resolving PreviewURL [" + preloadTrack.Track.GetPreviewURL() + "] for Track[" + preloadTrack.Track.Title + "]");
                    }
                    else
                    {
                        LogWriter.Debug("PostResolve PreviewURL [" + preloadTrack.Track.GetPreviewURL() + "]");
                    }
                }

                bool oneDatasourceHasContentRights = this._datasourceManager.AtLeastOneDatasourceHasContentRights(preloadTrack.Track);

                // A track is skipped only when all three hold: no extended permissions, no
                // datasource with content rights, and no override in the environment settings.
                if ((!HasExtendedPermissions()) && !oneDatasourceHasContentRights //if user doesn't have extended permissions
                        && !this._envSettings.OverrideOfflineContentRightsRestriction)
                {
                    // Skipped tracks add no progress and are not counted. With 4 tracks and one
                    // skipped, the last report is 75 percent and "3 of 4".
                    if (!contentRightsWarningMessageDisplayed)
                    {
                        RaiseShowMessageEvent(
                            "Content Rights",
                            "Some or all the tracks in your list cannot be cached for offline listening due to restricted content rights, only tracks without that restriction will be cached.",
                            MessageType.Exclamation, MessageButtons.Ok);
                        contentRightsWarningMessageDisplayed = true;
                    }
                }
                else
                {
                    JobActionResult jobActionResult;

                    /* Preload Track */
                    if (!resolveFailed && this._playlistManager.PreloadTrack(preloadTrack.Track))
                    {
                        /* Update Track In Database */
                        foreach (TrackListType trackListType in preloadTrack.TrackListTypes)
                        {
                            this._dataAccessManager.UpdateTrackInList(preloadTrack.Track, trackListType, "Preload");
                        }

                        jobActionResult = JobActionResult.Success;
                    }
                    else
                    {
                        jobActionResult = JobActionResult.Error;
                    }

                    // Progress and the count move for failed preloads too. The Error result tells
                    // the UI that the track failed.
                    currentProgressbarWidthPercent = currentProgressbarWidthPercent + progressToMoveOnEachTrackPercent;
                    tracksPreloaded++;

                    /* Notify UI Of Progress */
                    RaisePreloadProgressEvent((int)currentProgressbarWidthPercent,
                        string.Format("Preloading tracks.. {0} of {1}", tracksPreloaded, tracksToPreload.Count),
                        jobActionResult,
                        new List<PreloadTrack>() {preloadTrack}
                        );
                }
            }

            // The disk-space message is raised after the loop, so it appears once even though the
            // check runs per track.
            if (stoppedDueToLackOfFreeDiskSpace)
            {
                LogWriter.Warn(string.Format("Free space threshold of [{0}MB] reached for preload directory, preloading terminated",
                        MinDiskSpaceAllowedInMB));

                /* Warn User */
                RaiseShowMessageEvent("Insufficient storage space remaining",
                                    string.Format("The free space threshold of {0}MB has been reached so no more track previews can be preloaded.\n\nPlease clear up some space before trying to preload any more tracks.", 
                                                MinDiskSpaceAllowedInMB),
                                    MessageType.Exclamation, MessageButtons.Ok);
            }

            /* Complete Progress Bar */
            FinishBackgroundJob();

            /* Notify UI Of Finish */
            RaisePreloadFinishedEvent();

            LogWriter.Debug("Finished Background TrackPreload()");
        }

        #endregion

        #region Rechecking Prices

        /// <summary>
        /// Only starts when the job manager is idle. The worker gets the result of
        /// ObjectCopier.Clone on the shortlist and finds live shortlist items by matching.
        /// </summary>
        public void RecheckPrices()
        {
            LogWriter.Debug("Start RecheckPrices() of all shortlist tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                var clonedShortListTracks = ObjectCopier.Clone(this._shortlistManager.GetTrackList());

                BackgroundJobManager.StartJob(() =>
                {
                    DoRecheckPrices(clonedShortListTracks);
                }, "RecheckPrices", "Rechecking prices..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// Checks only the unlistened playlist tracks, through a cloned list, and starts only when
        /// the job manager is idle.
        /// </summary>
        public void FindPlaylistTracksInListeningHistory()
        {
            LogWriter.Debug("Start FindPlaylistTracksInListeningHistory() of all playlist tracks");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                var playlistTracks = ObjectCopier.Clone(this._playlistManager.GetUnlistenedTracks());

                BackgroundJobManager.StartJob(() =>
                {
                    DoFindPlaylistTracksInListeningHistory(playlistTracks);
                }, "FindPlaylistTracksInListeningHistory", "Finding playlist tracks already heard..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// For each checked track the live playlist item is looked up by match. If the track is no
        /// longer on the playlist it is skipped without adding progress. Items found in the history
        /// are marked listened, sent to the UI and saved. An empty input list runs no pass, and the
        /// notice then reports that none were found.
        /// </summary>
        private void DoFindPlaylistTracksInListeningHistory(List<DLL_Track> tracksToCheck)
        {
            List<DLL_Track> tracksFoundInListeningHistory = new List<DLL_Track>();

            double currentProgressbarWidthPercent = 0.0;
            // Each checked track is worth an equal share, for example 4.0 percent each for 25
            // tracks.
            double progressToMoveOnEachTrackPercent = 100.0 / (double)tracksToCheck.Count;
            int trackCount = 0;
            foreach (DLL_Track tr in tracksToCheck)
            {
                trackCount++;
                LogWriter.Debug(string.Format("{0}/{1} Checking listening history for [{2}][{3}]..",
                            trackCount, tracksToCheck.Count, tr.Artist, tr.Title));

                // Changes go to the live item returned here, not to the cloned track being looped
                // over.
                DLL_Track playlistTrack = this._playlistManager.GetTrackListItemThatMatches(tr);

                if (playlistTrack == null)
                {
                    continue;
                }

                // A track that is not in history still adds progress, reported as a Warning.
                JobActionResult updateResult = JobActionResult.Warning;
                if (this._trackHistoryManager.TrackInHistory(playlistTrack))
                {
                    LogWriter.Debug("Track [" + tr.Artist + "][" + tr.Title + "] found in history");
                    playlistTrack.Listened = true;

                    /* Notify UI Of Update */
                    this.RaiseTracksUpdatedOnPlaylistEvent(new List<DLL_Track>() { playlistTrack });

                    /* Update Track In Database */
                    this._dataAccessManager.UpdateTrackInList(playlistTrack, TrackListType.Playlist, "FindPlaylistTracksInListeningHistory");

                    // The Contains check keeps one entry per live item, so the count stays right
                    // even when two clones match the same playlist track.
                    if (!tracksFoundInListeningHistory.Contains(playlistTrack))
                        tracksFoundInListeningHistory.Add(playlistTrack);

                    updateResult = JobActionResult.Success;
                }

                currentProgressbarWidthPercent = currentProgressbarWidthPercent + progressToMoveOnEachTrackPercent;
                RaiseJobFrameUpdateEvent(null, (int)currentProgressbarWidthPercent, updateResult, true);

                // The stop check comes after the progress update, so a cancelled run still counts
                // the track it was on.
                if (BackgroundJobManager.StopIsPending()) { break; }
            }

            /* Show Notification */
            string notification = tracksFoundInListeningHistory.Count == 0 ? "No tracks already heard on playlist" :
                "Found " + tracksFoundInListeningHistory.Count.MakePlural("track") + " on playlist already heard, marked as listened";
            RaiseShowNotificationMessageEvent(NotificationMessageType.Important, notification);

            /* Finish Job */
            FinishBackgroundJob();
            LogWriter.Debug("Finished FindPlaylistTracksInListeningHistory()");
        }
        #endregion

        #region Spotify preview
        /// <summary>
        /// Sends the whole shortlist, cloned, with no limit on the count. PreviewTracksInSpotify
        /// below enforces MaxPlaylistTracksToPreviewInSpotify.
        /// </summary>
        public void PreviewShortlistInSpotify()
        {
            LogWriter.Debug("Start PreviewShortlistInSpotify()");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                var tracksToPreview = this._shortlistManager.GetTrackList();

                var clonedTracksToPreview = ObjectCopier.Clone(tracksToPreview);

                BackgroundJobManager.StartJob(() =>
                {
                    DoSpotifyPreview(clonedTracksToPreview);
                }, "PreviewShortlistInSpotify", "Syncing shortlist to Spotify..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        public void PreviewTracksInSpotify(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Start PreviewTracksInSpotify()");

            if (!BackgroundJobManager.IsProcessing(true))
            {
                // An oversized list is refused with a message before any job starts or any clone
                // is made.
                if (tracks.Count > MaxPlaylistTracksToPreviewInSpotify)
                {
                    RaiseShowMessageEvent("Too many tracks",
                        string.Format("Please preview a maximum of {0} tracks in Spotify at a time", MaxPlaylistTracksToPreviewInSpotify),
                            MessageType.Error, MessageButtons.Ok);

                    return;
                }

                var clonedTracksToPreview = ObjectCopier.Clone(tracks);

                BackgroundJobManager.StartJob(() =>
                {
                    DoSpotifyPreview(clonedTracksToPreview);
                }, "PreviewTracksInSpotify", "Syncing tracks to Spotify..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }


        #endregion

        /// <summary>
        /// No clone is made here. DoRecheckPrices adds prices, sources and metadata straight to the
        /// track objects of the list passed in.
        /// </summary>
        public void RecheckPrices(List<DLL_Track> tracksToCheck)
        {
            LogWriter.Debug(string.Format("Start RecheckPrices of {0} tracks", tracksToCheck.Count));

            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(() =>
                {
                    DoRecheckPrices(tracksToCheck);
                }, "RecheckPrices", "Rechecking prices..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// For each track still on the shortlist, this first gets a baseline: the current cheapest
        /// accurate price, or 99999 when there is none. It then searches every datasource
        /// registered for rechecking. Each search is retried once with an alternative title.
        /// Prices, first source, genres, cover, bpm and preview URL from a result are merged into
        /// both the given track and the live shortlist item, and a price below the baseline counts
        /// as cheaper. Prices with no format are then removed when at least one price has a format.
        /// </summary>
        private void DoRecheckPrices(List<DLL_Track> tracksToCheck)
        {
            List<DLL_Track> tracksUpdated = new List<DLL_Track>();
            List<TrackDatasource> datasources = _datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true);

            LogWriter.Info(string.Format("Rechecking prices using {0} datasources", datasources.Count));

            double currentProgressbarWidthPercent = 0.0;
            // The width is 100 split over every datasource-and-track check. With 3 datasources and
            // 10 tracks each check adds about 3.33. This assumes the datasource list fetched again
            // for each track has the same count.
            double progressToMoveOnEachDatasourceCheckPercent = 100.00 / (datasources.Count * tracksToCheck.Count);

            int trackCount = 0;
            foreach (var track in tracksToCheck)
            {
                trackCount++;

                LogWriter.Info(string.Format("{0}/{1} Rechecking price on [{2}][{3}]..",
                                    trackCount, tracksToCheck.Count,
                                    track.Artist, track.Title));

                var currentCheapestPriceForPlaylistTrack = this._datasourceManager.GetCheapestAccuratePrice(
                                track, this._appSettings.bPreferredFormatIsLossless, this._appSettings.CurrencyCode, false);
                // This stays as the baseline when there is no current price or its datasource is
                // missing, so any price found then counts as cheaper.
                double currentCheapestPriceValue = 99999.00;

                if (currentCheapestPriceForPlaylistTrack != null)
                {
                    // The stored cheapest price is turned into an accurate value by the datasource
                    // named in its Source, using the lossless preference and currency code.
                    var currentCheapestDatasource = this._datasourceManager.GetRegisteredDatasourceByName(currentCheapestPriceForPlaylistTrack.Source);
                    if (currentCheapestDatasource != null)
                    {
                        currentCheapestPriceValue = currentCheapestDatasource.BuildAccuratePrice(
                            currentCheapestPriceForPlaylistTrack,
                            this._appSettings.bPreferredFormatIsLossless,
                            this._appSettings.CurrencyCode);

                        LogWriter.Debug("CurrentCheapest[" + currentCheapestPriceForPlaylistTrack.Source + ", " +
                            currentCheapestPriceValue.ToString() + "]");
                    }
                    else {

                        LogWriter.Warn(string.Format("Datasource[{0}] missing when rechecking prices",
                            currentCheapestPriceForPlaylistTrack.Source));
                    }
                }

                DLL_TrackPrice cheapestPriceFound = null;
                TrackDatasource cheapestDatasourceFound = null;

                // A track no longer on the shortlist is skipped entirely. It adds no progress, so
                // the bar can end short of 100.
                var trackFromShortlist = this._shortlistManager.GetTrackListItemThatMatches(track);

                if (trackFromShortlist != null)
                {
                    foreach (TrackDatasource datasource in this._datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true))
                    {
                        LogWriter.Info("Checking prices at [" + datasource.GetName() + "]");

                        bool retryWithDataRedirect = false;
                        // The search uses a clone, so rewriting the title for the retry does not
                        // change the track being updated.
                        var trackToSearch = ObjectCopier.Clone(track);
                        DLL_Track trackData;

                        // The datasource is searched at most twice. If the first search returns
                        // null or throws ContentFetchException, the title is changed through
                        // TransformTitleToAlternativeSearchTitle and searched again. If the new
                        // title equals the old one, there is no second search. A second null ends
                        // the loop because retryWithDataRedirect is already set.
                        while (true) {
                            try {
                                trackData = datasource.SearchRecheckPricesTrackData(trackToSearch, this._appSettings.VoteForUnavailableTracks);
                            }
                            catch (ContentFetchException)
                            {
                                trackData = null;
                            }

                            //retry
                            if (!retryWithDataRedirect 
                                && trackData == null)
                            {
                                retryWithDataRedirect = true;
                                var dataRedirectedTrack = TrackComparisonManager.TransformTitleToAlternativeSearchTitle(trackToSearch.Title);
                                if (dataRedirectedTrack.Equals(trackToSearch.Title)) break;

                                trackToSearch.Title = dataRedirectedTrack;
                            }
                            else
                            {
                                break;
                            }

                        }

                        JobActionResult datasourceResult;
                        if (trackData != null)
                        {
                            // A result with no price below the baseline is reported as Warning.
                            // Success needs at least one cheaper price.
                            datasourceResult = JobActionResult.Warning;
                            foreach (var tp in trackData.Prices)
                            {
                                track.AddPrice(tp);
                                trackFromShortlist.AddPrice(tp);

                                LogWriter.Debug("Checked [" + tp.Source + "] Base[" + tp.Price.ToString() + "] Accurate[" +
                                    this._datasourceManager.GetRegisteredDatasourceByName(tp.Source).BuildAccuratePrice(
                                        tp,
                                        this._appSettings.bPreferredFormatIsLossless,
                                        this._appSettings.CurrencyCode).ToString() + "]..");

                                // Each price is compared with the baseline, not with earlier
                                // finds, so cheapestPriceFound ends up as the last price seen
                                // below the baseline.
                                if (datasource.BuildAccuratePrice(tp, this._appSettings.bPreferredFormatIsLossless, this._appSettings.CurrencyCode) <
                                    currentCheapestPriceValue)
                                {
                                    cheapestPriceFound = tp;
                                    cheapestDatasourceFound = datasource;
                                    datasourceResult = JobActionResult.Success;
                                }
                            }

                            // Only the first source entry of the result is added to the two
                            // tracks.
                            track.AddSource(trackData.Sources[0].Source, trackData.Sources[0].URL);
                            trackFromShortlist.AddSource(trackData.Sources[0].Source, trackData.Sources[0].URL);

                            if (trackData.Genres.Count > 0)
                            {
                                Utils.AddGenresToTrack(track, trackData.Genres);
                                Utils.AddGenresToTrack(trackFromShortlist, trackData.Genres);
                            }

                            // A cover is copied only when the shortlist item has none, so an
                            // existing cover is kept.
                            if (!string.IsNullOrEmpty(trackData.CoverURL) && string.IsNullOrEmpty(trackFromShortlist.CoverURL))
                            {
                                trackFromShortlist.CoverURL = trackData.CoverURL;
                                track.CoverURL = trackData.CoverURL;
                            }

                            // A bpm of 0 or less in the result never overwrites the stored value.
                            if (trackData.Bpm > 0)
                            {
                                if (!trackFromShortlist.Bpm.Equals(trackData.Bpm))
                                {
                                    trackFromShortlist.Bpm = trackData.Bpm;
                                    track.Bpm = trackData.Bpm;
                                }
                            }

                            // The preview URL is replaced only by a non-empty one that differs
                            // from the shortlist item's.
                            if (!string.IsNullOrEmpty(trackData.PreviewURL) &&
                                !trackFromShortlist.PreviewURL.Equals(trackData.PreviewURL))
                            {
                                trackFromShortlist.PreviewURL = trackData.PreviewURL;
                                track.PreviewURL = trackData.PreviewURL;
                            }

                            /* Notify Of Track Updated */
                            this.RaiseTracksUpdatedOnShortlistEvent(new List<DLL_Track>() { trackFromShortlist });

                            /* Update Track In Database */
                            this._dataAccessManager.UpdateTrackInList(trackFromShortlist, TrackListType.Shortlist, "RecheckPrices");

                            // Each updated shortlist item is listed once. The list goes to
                            // AutoSyncManager when the run ends, including a cancelled run.
                            if (!tracksUpdated.Contains(trackFromShortlist)) tracksUpdated.Add(trackFromShortlist);
                        }
                        else
                        {
                            LogWriter.Debug("Checked [" + datasource.GetName() + "] NO trackdata found");

                            datasourceResult = JobActionResult.Warning;
                        }

                        currentProgressbarWidthPercent += progressToMoveOnEachDatasourceCheckPercent;
                        if (RecheckPricesProgressEvent != null) RecheckPricesProgressEvent((int)currentProgressbarWidthPercent, datasourceResult);

                        // This break only leaves the datasource loop. The check further down also
                        // leaves the track loop, before the format cleanup runs.
                        if (BackgroundJobManager.StopIsPending()) { break; }
                    }

                    if (cheapestPriceFound != null)
                    {
                        LogWriter.Info("Cheaper price found [" + cheapestPriceFound.Source + ", " +
                            cheapestDatasourceFound.BuildAccuratePrice(
                                cheapestPriceFound, 
                                this._appSettings.bPreferredFormatIsLossless, 
                                this._appSettings.CurrencyCode).ToString() + "]");
                    }
                    else
                    {
                        LogWriter.Info("No cheaper price found");
                    }

                    if (BackgroundJobManager.StopIsPending()) { break; }

                    /* Remove Unknown Formats */
                    var priceWithoutFormatList = new List<DLL_TrackPrice>();
                    // Prices without a format are removed only if at least one priced entry has a
                    // format. With 3 prices and one unformatted, 2 remain; with all 3 unformatted,
                    // all are kept. The removal and save apply to the given track, not to the
                    // shortlist item.
                    foreach (var trackPrice in track.Prices)
                    {
                        if (string.IsNullOrEmpty(trackPrice.Format))
                        {
                            priceWithoutFormatList.Add(trackPrice);
                        }
                    }
                    if (track.Prices.Count > priceWithoutFormatList.Count)
                    {
                        foreach (var trackPrice in priceWithoutFormatList)
                        {
                            track.Prices.Remove(trackPrice);
                        }

                        this._dataAccessManager.UpdateTrackInList(track, TrackListType.Shortlist, "RecheckPrices");
                    }
                }
            }
            
            // The analytics event is sent only for a run that was not stopped.
            if (!BackgroundJobManager.StopIsPending())
            {
                AppClient.SendEvent(Event.RecheckPrices);
            }

            /* Record Tracks Updated */
            AutoSyncManager.RecordTracksUpdatedInList(tracksUpdated, TrackListType.Shortlist);

            /* Finish Job */
            FinishBackgroundJob();

            LogWriter.Debug("Finished RecheckPrices()");
        }

        /// <summary>
        /// Needs a Spotify connection and a non-empty list. It creates a playlist and looks up one
        /// Spotify id per track, pausing between lookups. It then writes all ids found into the new
        /// playlist in one call. FinishBackgroundJob runs even when the connection or the playlist
        /// creation fails.
        /// </summary>
        private void DoSpotifyPreview(List<DLL_Track> tracksToPreview)
        {
            List<string> tracks = new List<string>();

            LogWriter.Info(string.Format("Syncing TrackCount[{0}] tracks to Spotify", tracksToPreview.Count));

            if (IsConnectedToSpotify(true) && tracksToPreview.Count > 0)
            {
                double currentProgressbarWidthPercent = 0.0;
                // Each track is an equal step, for example 20 percent each for 5 tracks.
                var spotifyProgressPerStep = 100.0 / tracksToPreview.Count;

                var newPlaylistId = this._spotifyManager.CreateDistinctPlaylist(SpotifyPreviewPlaylistSettings);

                if (!string.IsNullOrEmpty(newPlaylistId))
                {
                    var trackCount = 0;
                    var tracksAddedCount = 0;
                    foreach (var track in tracksToPreview)
                    {
                        trackCount++;

                        // The one-second pause comes before every lookup except the first.
                        if (trackCount > 1)
                        {
                            Thread.Sleep(1000);
                        }

                        LogWriter.Info(string.Format("{0}/{1} Synching track [{2}][{3}]..", 
                            trackCount, tracksToPreview.Count, track.Artist, track.Title));

                        //search for matching track
                        var jobActionResult = JobActionResult.Warning;
                        // The lookup uses only artist and title. An empty or null id means the
                        // track was not found and is reported as a Warning.
                        var spotifyTrackId = this._spotifyManager.GetTrackId(track.Artist, track.Title);
                        
                        if (!string.IsNullOrEmpty(spotifyTrackId))
                        {
                            LogWriter.Info("Track found on Spotify SpotifyId[" + spotifyTrackId + "]");
                            tracks.Add(spotifyTrackId);

                            jobActionResult = JobActionResult.Success;
                            tracksAddedCount++;
                        }

                        currentProgressbarWidthPercent += spotifyProgressPerStep;
                        RaiseJobFrameUpdateEvent(null, (int)currentProgressbarWidthPercent, jobActionResult, true);

                        if (BackgroundJobManager.StopIsPending()) { break; }
                    }

                    // When no track was found at all, the user gets an error message and nothing
                    // is written to the playlist.
                    if (tracksAddedCount > 0)
                    {
                        if (tracks.Count > 0)
                        {
                            //add to playlist
                            if (_spotifyManager.AddTracksToSpotifyPlaylist(newPlaylistId, tracks, replace: true))
                            {
                                RaiseShowNotificationMessageEvent(NotificationMessageType.General, string.Format("{0} tracks added to Spotify",
                                    tracks.Count));
                            }
                            else
                            {
                                RaiseShowMessageEvent("Spotify Preview",
                                    string.Format("Failed adding {0} tracks to Spotify", tracks.Count),
                                            MessageType.Error, MessageButtons.Ok);
                            }
                        }
                        else
                        {
                            RaiseShowNotificationMessageEvent(NotificationMessageType.General, 
                                string.Format("All tracks on Spotify, {0} can't be found",
                                        tracksToPreview.Count-tracksAddedCount));
                        }
                    }
                    else
                    {
                        RaiseShowMessageEvent("Spotify Preview", "Failed finding any tracks on Spotify",
                            MessageType.Error, MessageButtons.Ok);

                    }
                }
            }

            /* Finish Job */
            FinishBackgroundJob();

            LogWriter.Debug("Finished DoSpotifyPreview()");
        }

        #region Playerwrappers
        /* Player On Playlist Controller */
        public void PlayPreviousPlaylistTrack()
        {
            // The flag records whether stepping back failed, so the next PlayNextPlaylistTrack
            // call does not mark that track as listened.
            this._trackFailedToPlay = !this._playlistManager.PlayPreviousTrack(this._appSettings.DontStreamPlayback);

            // Continuous play is set on the playlist player and the playlist becomes the active
            // list whether or not the play succeeded.
            SetContinuousPlay(this._playlistManager.GetPlayer(), true);

            SetActiveTrackList(TrackListType.Playlist);
        }

        public DLL_Track GetPlayingPlaylistTrack()
        {
            return this._playlistManager.GetPlayingTrack();
        }

        public DLL_Track GetPlayingShortlistTrack()
        {
            return this._shortlistManager.GetPlayingTrack();
        }

        /// <summary>
        /// Moves to the next playlist track using the skip settings. When the move fails, it sets
        /// _trackFailedToPlay and calls itself, so the failed track is passed over without being
        /// marked listened.
        /// </summary>
        public void PlayNextPlaylistTrack()
        {
            LogWriter.Debug("Playing the NextPlaylistTrack");

            bool markTrackAsListened = true;

            /* If track before this one in the playlist failed to load, don't mark it as listened since it was never started */
            if (this._trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                markTrackAsListened = false;
                this._trackFailedToPlay = false; //reset it
            }

            /* Play next track */
            bool playTrackResult
                    = this._playlistManager.PlayNextTrack(
                        IsFastListenEnabled(),
                        markIfViewed: false,
                        ignoreArtistWhenSkipping: _appSettings.bMediaPlayerSkipTracksBySameArtist,
                        ignoreMixTitlesOfSkippedTracks: _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                        ignoreSettingDontStreamPlayback: (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback),
                        setAsListened: markTrackAsListened
                        );

            // The recursive call sees the flag just set, so it moves on without marking the failed
            // track as listened.
            if (!playTrackResult)
            {
                this._trackFailedToPlay = true;
                // The message appears only when the setting is on, a track is playing and its
                // preview URL still needs resolving.
                if (_appSettings.bShowMessageOnPlaybackErrors
                        && GetPlayingPlaylistTrack() != null
                        && DatasourceManager.UrlNeedsResolving(GetPlayingPlaylistTrack().GetPreviewURL()))
                {
                    RaiseShowMessageEvent("Player Error", string.Format("The preview URL could not be resolved from it's source []. The source is a broken link."),
                        MessageType.Error, MessageButtons.Ok);
                }

                PlayNextPlaylistTrack();
            }

            SetContinuousPlay(this._playlistManager.GetPlayer(), true);

            SetActiveTrackList(TrackListType.Playlist);

            // _bufferingMessageShown is cleared only after a successful play of a preloaded track
            // while bWarnOnStreamingPlayback, read through LockedAppSettingManager, is true.
            if (!this._trackFailedToPlay
                && this._playlistManager.GetPlayingTrack() != null
                && this._playlistManager.GetPlayingTrack().IsPreloaded()
                && (bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", this._appSettings.bWarnOnStreamingPlayback)) //track was able to start playing
            {
                this._bufferingMessageShown = false;
            }
        }

        /// <summary>
        /// Skips to a track by a different artist. When IgnoreArtistWhenSkipping is set, it first
        /// adds an exclude filter for the playing artist. PlayNextTrack is then always called with
        /// fastListen and ignoreArtistWhenSkipping set to true. A failed move falls back to
        /// PlayNextPlaylistTrack, which uses the regular skip settings.
        /// </summary>
        public void PlayNextArtistPlaylistTrack()
        {
            bool ignoreArtistWhenSkipping = _appSettings.IgnoreArtistWhenSkipping;

            LogWriter.Debug(string.Format("Playing the NextArtistPlaylistTrack &Ignoring[{0}]", ignoreArtistWhenSkipping));

            if (ignoreArtistWhenSkipping)
            {
                //add filter on currently playing artist so we don't play the same song
                if (_playlistManager.GetPlayingTrack() != null
                        && !string.IsNullOrEmpty(_playlistManager.GetPlayingTrack().Artist))
                {
                    // The filter matches the playing track's artist exactly and is added only when
                    // that artist is not empty.
                    AddFilter(new TrackFilter(FilterKey.TrackArtist, "exclude",
                    _playlistManager.GetPlayingTrack().Artist, FilterType.OneWhereEquals));
                }
            }

            bool markTrackAsListened = true;

            /* If track before this one in the playlist failed to load, don't mark it as listened since it was never started */
            if (this._trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                markTrackAsListened = false;
                this._trackFailedToPlay = false; //reset it
            }

            /* Play next track */
            bool playTrackResult
                    = this._playlistManager.PlayNextTrack(fastListen: true,
                        markIfViewed: false,
                        ignoreArtistWhenSkipping: true, /* Play next from a new artist only */
                        ignoreMixTitlesOfSkippedTracks: _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                        ignoreSettingDontStreamPlayback: (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback),
                        setAsListened: markTrackAsListened);

            // The flag is set before the fallback, so PlayNextPlaylistTrack does not mark the
            // failed track as listened.
            if (!playTrackResult)
            {
                this._trackFailedToPlay = true;

                if (_appSettings.bShowMessageOnPlaybackErrors
                        && GetPlayingPlaylistTrack() != null
                        && DatasourceManager.UrlNeedsResolving(GetPlayingPlaylistTrack().GetPreviewURL()))
                {
                    RaiseShowMessageEvent("Player Error", string.Format("The preview URL could not be resolved from it's source []. The source is a broken link."),
                        MessageType.Error, MessageButtons.Ok);
                }

                PlayNextPlaylistTrack();
            }

            SetContinuousPlay(this._playlistManager.GetPlayer(), true);

            SetActiveTrackList(TrackListType.Playlist);

            if (!this._trackFailedToPlay
                && this._playlistManager.GetPlayingTrack() != null
                && this._playlistManager.GetPlayingTrack().IsPreloaded()
                && (bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", this._appSettings.bWarnOnStreamingPlayback)) //track was able to start playing
            {
                this._bufferingMessageShown = false;
            }
        }
        #endregion
    }
}
