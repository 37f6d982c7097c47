/*
 * Drives playback and list editing for the playlist and shortlist, then handles file tagging,
 * settings persistence and shutdown. Each playback method calls the matching list manager, records
 * a failed start in _trackFailedToPlay, turns on continuous play for that manager's player and
 * makes that list the active one. The filtered removal methods scan the playlist and collect
 * matches. They pass a single match to the confirm-by-title path and several matches to the
 * batched path, which can run as a background job. CloseApplication blocks exit while work is
 * running or the user declines, and only then does CleanupApplication persist the managers, run
 * housekeeping and optionally install an update. CleanupPreloads and CleanupCoverArt delete cached
 * files that no track in either list refers to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon.Common;
using Core.Analytics;
using Core.AutoSync;
using Core.InAppMessaging;
using Core.Notifications;
using Event = Core.Analytics.Event;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region PLAYBACK

        /// <summary>
        /// Play next playlist track and mark current track listened
        /// </summary>
        public void PlayNextLabelPlaylistTrack()
        {
            // When this setting is on and a track is playing, the skipped track's publishing label
            // becomes an exclude filter of type OneWhereEquals. A null or empty label adds no
            // filter.
            var ignoreLabel = _appSettings.IgnoreLabelWhenSkipping;
            LogWriter.Debug($"Playing the NextLabelPlaylistTrack &Ignoring[{ignoreLabel}]");
            
            //ignore this track next time if requested
            if (ignoreLabel && _playlistManager.GetPlayingTrack() != null)
            {
                var labelKey = _playlistManager.GetPlayingTrack().PublishingLabel;
                if (!string.IsNullOrEmpty(labelKey))
                    AddFilter(new TrackFilter(FilterKey.TrackPublishingLabel, "exclude", labelKey, FilterType.OneWhereEquals));
            }

            // Starts true and is cleared only when the previous start failed. Resetting
            // _trackFailedToPlay at the same time means one failure suppresses the listened mark
            // for one skip only.
            var bMarkTrackListened = true;

            //don't mark current track listened since it didn't play
            if (_trackFailedToPlay)
            {
                LogWriter.Debug("Previous track failed to play so not marking it as listened");
                bMarkTrackListened = false;
                _trackFailedToPlay = false;
            }

            // DontStreamPlayback is read through LockedAppSettingManager with the in-memory
            // setting as the fallback value. The last argument carries the listened decision made
            // above.
            if (!_playlistManager.PlayNextTrack(true, true, false, _appSettings.bMediaPlayerSkipMixesOfSameTrack,
                (bool) LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback),
                bMarkTrackListened))
                {
                    // The flag is set before falling through to PlayNextPlaylistTrack, so the next
                    // skip through this method will not mark the failed track as listened.
                    _trackFailedToPlay = true;

                    // The error dialog needs three things: the setting is enabled, a track is
                    // still reported as playing, and its preview URL still needs resolving.
                    if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null &&
                        DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
                        RaiseShowMessageEvent("Player Error",
                            "The preview URL could not be resolved from it's source []. The source is a broken link.",
                            MessageType.Error, MessageButtons.Ok);

                    // PlayNextPlaylistTrack is a separate method from this label-aware one, so it
                    // does not add a label filter at this point.
                    PlayNextPlaylistTrack();
                }

            //enable timer if in playlist mode and preview is playing
            SetContinuousPlay(_playlistManager.GetPlayer(), true);

            // After the playlist is made active, _bufferingMessageShown is reset only when the
            // start succeeded, a track is playing, it reports IsPreloaded and the
            // warn-on-streaming setting is on.
            SetActiveTrackList(TrackListType.Playlist);

            //Show message if track is being streamed
            if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded() &&
                (bool) LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
                _bufferingMessageShown = false;
        }

        /// <summary>
        /// Play track from playlist, mark current track listened and set active track list to playlist
        /// </summary>
        /// <param name="trackToPlayFrom"></param>
        public void PlayFromPlaylistTrack(DLL_Track trackToPlayFrom)
        {
            // This method makes the playlist active and enables continuous play before starting
            // playback. The shortlist variants start playback first.
            SetActiveTrackList(TrackListType.Playlist);

            SetContinuousPlay(_playlistManager.GetPlayer(), true);

            // The flag is the inverse of PlayFromTrack's result. This path reads
            // _appSettings.DontStreamPlayback directly, not through the locked setting lookup used
            // by the next-track paths.
            _trackFailedToPlay = !_playlistManager.PlayFromTrack(trackToPlayFrom, _appSettings.DontStreamPlayback);
        }

        /// <summary>
        /// Play previous shortlist track. To do clears out current, plays previous track and sets the active track list to the shortlist
        /// </summary>
        public void PlayPreviousShortlistTrack()
        {
            // A false result from PlayPreviousTrack leaves _trackFailedToPlay set, which the
            // playlist skip path later reads to avoid marking a track listened.
            _trackFailedToPlay = !_shortlistManager.PlayPreviousTrack(_appSettings.DontStreamPlayback);

            //enable timer if in shortlist mode and preview is playing
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            //alternate active track lists so most recent played updates the GUI
            SetActiveTrackList(TrackListType.Shortlist);
        }

        /// <summary>
        /// Play next shortlist track
        /// </summary>
        public void PlayNextShortlistTrack()
        {
            // The fast-listen state is the first argument. The final argument is false here, where
            // the playlist path passes its listened decision. The returned value is not stored, so
            // _trackFailedToPlay keeps whatever value it already had.
            _shortlistManager.PlayNextTrack(IsFastListenEnabled(), false, false, false,
                (bool) LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback),
                false);

            //enable timer if in shortlist mode and preview is playing
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            //alternate active track lists so most recent played updates the GUI
            SetActiveTrackList(TrackListType.Shortlist);
        }

        /// <summary>
        /// Play track from shortlist
        /// </summary>
        /// <param name="trackToPlayFrom"></param>
        public void PlayFromShortlistTrack(DLL_Track trackToPlayFrom)
        {
            // Same failure recording as the playlist variant, but the shortlist becomes active
            // after playback starts.
            _trackFailedToPlay = !_shortlistManager.PlayFromTrack(trackToPlayFrom, _appSettings.DontStreamPlayback);

            //enable timer if in shortlist mode and preview is playing
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            //alternate active track lists so most recent played updates the GUI
            SetActiveTrackList(TrackListType.Shortlist);
        }

        /// <summary>
        /// The flag is raised only for the duration of SkipPlayingTrack, so code reached during
        /// that call can ask IsSkippingCurrentTrack. skipPercent is passed through unchanged.
        /// </summary>
        public void SkipCurrentTrack(int skipPercent)
        {
            _skippingCurrentTrack = true;
            _playlistManager.SkipPlayingTrack(skipPercent);
            _skippingCurrentTrack = false;
        }

        /// <summary>
        /// Returns true only while SkipCurrentTrack is inside its SkipPlayingTrack call.
        /// </summary>
        public bool IsSkippingCurrentTrack()
        {
            return _skippingCurrentTrack;
        }

        #endregion

        #region LIST OPERATIONS

        /// <summary>
        /// Add 1 or multiple tracks to the Shortlist
        /// </summary>
        /// <param name="tracksToLike"></param>
        /// <param name="recordForAutoSyncAndActionTracking"></param>
        /// <returns>Return true if the shortlist should be persisted</returns>
        public bool LikePlaylistTracks(List<DLL_Track> tracksToLike, bool recordForAutoSyncAndActionTracking)
        {
            // A null or empty list returns false without any message, analytics or notification.
            if (tracksToLike != null && tracksToLike.Count > 0)
            {
                // A batch larger than MaxAddToShortlistBatch is rejected whole, with nothing
                // added, for example one track over the limit.
                if (tracksToLike.Count > MaxAddToShortlistBatch)
                {
                    RaiseShowMessageEvent("Too many tracks",
                        $"Please add a maximum of {MaxAddToShortlistBatch} tracks to the shortlist at a time",
                        MessageType.Error, MessageButtons.Ok);
                    return false;
                }

                // Collects only the tracks the shortlist manager accepted. Tracks for which
                // AddTrackToList returns false are skipped without a message.
                var tracksLiked = new List<DLL_Track>();

                foreach (var trackToLike in tracksToLike)
                {
                    // The liked event, analytics and autosync recording all happen inside this
                    // branch, so they fire once per track that was actually added.
                    if (_shortlistManager.AddTrackToList(trackToLike))
                    {
                        tracksLiked.Add(trackToLike);
                        
                        LogWriter.Debug($"Liked track Artist[{trackToLike.Artist}] Title[{trackToLike.Title}]");
                        RaiseTrackLikedEvent(trackToLike);

                        if (recordForAutoSyncAndActionTracking)
                        {
                            //user action analytics tagging
                            AppClient.SendEvent(Event.AddToShortlist, trackToLike.Artist + " - " + trackToLike.Title);

                            LogWriter.Debug($"Recording liked track for AutoSync Artist[{trackToLike.Artist}] Title[{trackToLike.Title}]");
                            AutoSyncManager.RecordTrackAddedToList(trackToLike, TrackListType.Shortlist);
                        }
                    }
                }

                // Exactly one liked track is saved as a single action. Zero or several liked
                // tracks go to the multi action.
                if (recordForAutoSyncAndActionTracking)
                {
                    if (tracksLiked.Count == 1)
                        ActionTracking.ActionManager.SaveAddToShortlistAction(tracksLiked[0]);
                    else
                        ActionTracking.ActionManager.SaveAddMultiToShortlistAction(tracksLiked);
                }

                // The wording is chosen from the requested count, not from tracksLiked, and the
                // notification is raised even if the manager accepted none.
                RaiseShowNotificationMessageEvent(NotificationMessageType.TrackAddedToShortlist,
                    tracksToLike.Count == 1 ? "Track added to shortlist" : "Tracks added to shortlist");

                // Returns true for any non-empty batch within the limit, however many tracks were
                // actually added.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Add the currently playing playlist track to the Shortlist
        /// </summary>
        public bool LikeCurrentPlaylistTrack()
        {
            // Wraps the playing track in a one-element list and always records for autosync and
            // action tracking.
            return LikePlaylistTracks(new List<DLL_Track> { _playlistManager.GetPlayingTrack() }, true);
        }
        
        /// <summary>
        /// Remove a track from the playlist
        /// </summary>
        /// <param name="trackToRemove"></param>
        /// <param name="getUserConfirmation"></param>
        /// <param name="recordForAutoSync"></param>
        public void RemoveTrackFromPlaylist(DLL_Track trackToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {
            // A null track is ignored.
            if (trackToRemove != null)
            {
                // The condition short-circuits, so with getUserConfirmation false no dialog is
                // shown. Any answer other than Yes leaves the playlist unchanged.
                if (!getUserConfirmation ||
                    RaiseShowMessageEvent("Confirm remove",
                                            $"Are you sure you want to remove \"{trackToRemove.Title}\" from your playlist?",
                                            MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    LogWriter.Debug($"Removing track from playlist [{trackToRemove.Title}]");
                    // The GUI removal event and the playlist-changed event fire only when the
                    // manager reports that it removed the track.
                    if (_playlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync, false))
                    {
                        LogWriter.Debug($"Removing track from playlist GUI [{trackToRemove.Title}]");
                        // The null check avoids invoking an event that has no subscribers.
                        if (TrackRemovedFromPlaylistEvent != null)
                            TrackRemovedFromPlaylistEvent(trackToRemove);

                        RaisePlaylistChangedEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Remove multiple tracks from the playlist, optionally in a background job thread
        /// </summary>
        /// <param name="tracksToRemove"></param>
        /// <param name="getUserConfirmation"></param>
        /// <param name="recordForAutoSync"></param>
        public void RemoveTracksFromPlaylist(List<DLL_Track> tracksToRemove, bool getUserConfirmation, bool recordForAutoSync, bool executeInBackgroundThread = true, bool isTracklistClear = false)
        {
            // The whole request is dropped silently while BackgroundJobManager reports a job as
            // processing, so no dialog or job starts.
            if (tracksToRemove != null && tracksToRemove.Count > 0 && !BackgroundJobManager.IsProcessing(true))
            {
                if (!getUserConfirmation ||
                    RaiseShowMessageEvent("Confirm remove","Are you sure you want to remove " + tracksToRemove.Count + " tracks from your playlist?",MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    // The job path passes showProgress true and the synchronous path passes false,
                    // so progress is shown only when a background job owns the work.
                    if (executeInBackgroundThread)
                        BackgroundJobManager.StartJob(delegate
                        {
                            // The delegate keeps the caller's list reference. The job title string
                            // is built the same way as jobName inside the worker, so progress
                            // updates address this job.
                            RemoveTracksFromPlaylistInBackground(tracksToRemove, recordForAutoSync, true, isTracklistClear);
                        }, $"Removing {tracksToRemove.Count} tracks from playlist", true);

                    else
                        RemoveTracksFromPlaylistInBackground(tracksToRemove, recordForAutoSync, false, isTracklistClear);
                }
            }
        }

        /// <summary>
        /// Expects a non-null list. An empty list gives a stepSize of 100/0, which for float is
        /// infinity, but the loop body never runs.
        /// </summary>
        internal void RemoveTracksFromPlaylistInBackground(List<DLL_Track> tracksToRemove, bool recordForAutoSync, bool showProgress, bool isTracklistClear)
        {
            var jobName = $"Removing {tracksToRemove.Count} tracks from playlist";

            if (showProgress)
                BackgroundJobManager.UpdateGUIForJobState(jobName, 0, false);
            
            // Spreads 100 percent over the tracks. For example, 400 tracks give 0.25 per track, so
            // the int cast reports 0 after three tracks and 1 after four.
            var stepSize = 100.0f / tracksToRemove.Count;
            var progress = 0.0f;

            var bufferList = new List<DLL_Track>();
            // Iterates a copy, so changes to the caller's list during the loop do not break
            // enumeration.
            foreach (var trackToRemove in tracksToRemove.ToList())
            {
                progress += stepSize;
                bufferList.Add(trackToRemove);

                // Removes in batches of 200. For example, 450 tracks give two batches of 200 here
                // and a final 50 after the loop.
                if (bufferList.Count >= 200)
                {
                    _playlistManager.RemoveTracksFromList(bufferList, recordForAutoSync, false);
                    bufferList.Clear();
                }

                if (showProgress)
                    BackgroundJobManager.UpdateGUIForJobState(jobName, (int)progress, false);
            }

            //remove any left in buffer and clear the buffer
            if (bufferList.Count > 0)
            {
                _playlistManager.RemoveTracksFromList(bufferList, recordForAutoSync, false);
                bufferList.Clear();
            }

            // Events fire once after all batches, with the full requested list, including any
            // tracks the manager did not remove.
            RaiseTracksRemovedFromPlaylistEvent(tracksToRemove);

            RaisePlaylistChangedEvent();

            // Only a full clear raises the tracklist-cleared event, after the playlist-changed
            // event.
            if (isTracklistClear)
                RaiseTracklistClearedEvent(TrackListType.Playlist);

            // FinishBackgroundJob is called only on the job path, matching the progress updates
            // that began that job's display.
            if (showProgress)
                FinishBackgroundJob();
        }

        /// <summary>
        /// Remove all playlist tracks with the given publishing label
        /// </summary>
        /// <param name="labelKey"></param>
        /// <param name="getUserConfirmation"></param>
        public void RemoveTracksFromPlaylistByLabel(string labelKey, bool getUserConfirmation = true)
        {
            var playlistTracksToRemove = new List<DLL_Track>();
            // Label matching is exact and case-sensitive. A track with a null label never matches.
            foreach (var track in _playlistManager.GetTrackList())
            {
                if (track.PublishingLabel != null && track.PublishingLabel.Equals(labelKey))
                    playlistTracksToRemove.Add(track);
            }

            // One match goes to the single-track path, which confirms by title and runs
            // synchronously. Two or more go to the multi-track path as a background job. Zero
            // matches do nothing.
            if (playlistTracksToRemove.Count == 1)
            {
                //call single
                RemoveTrackFromPlaylist(playlistTracksToRemove[0], getUserConfirmation, true);
            }
            else if (playlistTracksToRemove.Count > 1)
            {
                //call multi
                RemoveTracksFromPlaylist(playlistTracksToRemove, getUserConfirmation, true, true, false);
            }
        }

        /// <summary>
        /// Remove all playlist tracks by the given artist
        /// </summary>
        /// <param name="artistKey"></param>
        /// <param name="getUserConfirmation"></param>
        public void RemoveTracksFromPlaylistByArtist(string artistKey, bool getUserConfirmation = true)
        {
            var playlistTracksToRemove = new List<DLL_Track>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                // Artist is compared with exact, case-sensitive Equals against artistKey.
                if (track.Artist.Equals(artistKey))
                    playlistTracksToRemove.Add(track);
            }

            // Same single, multi or none dispatch as the label filter.
            if (playlistTracksToRemove.Count == 1)
            {
                //call single
                RemoveTrackFromPlaylist(playlistTracksToRemove[0], getUserConfirmation, true);
            }
            else if (playlistTracksToRemove.Count > 1)
            {
                //call multi
                RemoveTracksFromPlaylist(playlistTracksToRemove, getUserConfirmation, true, true, false);
            }
        }

        /// <summary>
        /// Remove all playlist tracks by the given genre where the track only has 1 genre for that track
        /// </summary>
        /// <param name="genreKeyToRemove"></param>
        public void RemoveTracksFromPlaylistByOnlyGenre(string genreKeyToRemove, bool getUserConfirmation = true)
        {
            var playlistTracksToRemove = new List<DLL_Track>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                // Only tracks with exactly one genre qualify. That genre is normalised by
                // Capitalise before an exact comparison, so genreKeyToRemove must already be in
                // that capitalised form.
                if (track.Genres.Count == 1 && StringHelper.Capitalise(track.Genres[0], false).Equals(genreKeyToRemove))
                    playlistTracksToRemove.Add(track);
            }

            if (playlistTracksToRemove.Count == 1)
            {
                //call single
                RemoveTrackFromPlaylist(playlistTracksToRemove[0], getUserConfirmation, true);
            }
            else if (playlistTracksToRemove.Count > 1)
            {
                //call multi
                RemoveTracksFromPlaylist(playlistTracksToRemove, getUserConfirmation, true, true, false);
            }
        }

        /// <summary>
        /// Remove all playlist tracks with the given genre tagged in it's list
        /// </summary>
        public void RemoveTracksFromPlaylistByTaggedGenre(string genreKeyToRemove, bool getUserConfirmation = true)
        {
            var playlistTracksToRemove = new List<DLL_Track>();

            foreach (var track in _playlistManager.GetTrackList())
            {
                // Only tracks with more than one genre are checked. This filter and
                // RemoveTracksFromPlaylistByOnlyGenre never select the same track.
                if (track.Genres.Count > 1)
                {
                    foreach (var genre in track.Genres)
                    {
                        if (StringHelper.Capitalise(genre, false).Equals(genreKeyToRemove))
                        {
                            playlistTracksToRemove.Add(track);
                            // Stops at the first matching genre so a track is added once even if
                            // several of its genres match.
                            break;
                        }
                    }
                }
            }

            if (playlistTracksToRemove.Count == 1)
            {
                //call single
                RemoveTrackFromPlaylist(playlistTracksToRemove[0], getUserConfirmation, true);
            }
            else if (playlistTracksToRemove.Count > 1)
            {
                //call multi
                RemoveTracksFromPlaylist(playlistTracksToRemove, getUserConfirmation, true, true, false);
            }
        }

        /// <summary>
        /// Remove all playlist tracks with an age relative to the given key
        /// </summary>
        /// <param name="ageKey"></param>
        /// <param name="getUserConfirmation"></param>
        public void RemoveTracksFromPlaylistByAge(string ageKey, bool getUserConfirmation = true)
        {
            var playlistTracksToRemove = new List<DLL_Track>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                var matchesTrackAge = false;

                // A key that matches none of the cases leaves matchesTrackAge false for every
                // track, so nothing is removed.
                switch (ageKey)
                {
                    case "in the future":
                        // DateTime.Today is local midnight, so a release dated today is not in the
                        // future. Only later dates are.
                        if (track.ReleaseDate > DateTime.Today)
                            matchesTrackAge = true;

                        break;
                    case "older than a week":
                        // The comparison is strict. A track released exactly seven days before
                        // today is not older than a week, but one released eight days before is.
                        if (track.ReleaseDate < DateTime.Today.AddDays(-7))
                            matchesTrackAge = true;

                        break;
                    case "older than 2 weeks":
                        if (track.ReleaseDate <  DateTime.Today.AddDays(-14)) 
                            matchesTrackAge = true;
                        
                        break;
                    case "older than a month":
                        // AddMonths clamps to the last valid day of the target month. For example,
                        // going back one month from the 31st lands on the last day of the shorter
                        // month.
                        if (track.ReleaseDate < DateTime.Today.AddMonths(-1))
                            matchesTrackAge = true;

                        break;
                    case "older than 3 months":
                        if (track.ReleaseDate < DateTime.Today.AddMonths(-3))
                            matchesTrackAge = true;

                        break;
                    case "older than 6 months":
                        if (track.ReleaseDate < DateTime.Today.AddMonths(-6))
                            matchesTrackAge = true;

                        break;
                    case "older than 1 year":
                        // The year cases use AddYears, which also clamps a leap day to the 28th of
                        // the target year.
                        if (track.ReleaseDate < DateTime.Today.AddYears(-1))
                            matchesTrackAge = true;

                        break;
                    case "older than 2 years":
                        if (track.ReleaseDate < DateTime.Today.AddYears(-2))
                            matchesTrackAge = true;

                        break;
                    case "older than 4 years":
                        if (track.ReleaseDate < DateTime.Today.AddYears(-4))
                            matchesTrackAge = true;

                        break;
                }

                if (matchesTrackAge)
                    playlistTracksToRemove.Add(track);
            }

            if (playlistTracksToRemove.Count == 1)
            {
                //call single
                RemoveTrackFromPlaylist(playlistTracksToRemove[0], getUserConfirmation, true);
            }
            else if (playlistTracksToRemove.Count > 1)
            {
                //call multi
                RemoveTracksFromPlaylist(playlistTracksToRemove, getUserConfirmation, true, true, false);
            }
        }

        /// <summary>
        /// Remove all playlist tracks with a Bpm relative to the given key
        /// </summary>
        /// <param name="bpmKey"></param>
        /// <param name="getUserConfirmation"></param>
        public void RemoveTracksFromPlaylistByBpm(string bpmKey, bool getUserConfirmation = true)
        {
            var playlistTracksToRemove = new List<DLL_Track>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                var matchesBpm = false;

                // An unrecognised key matches nothing. A Bpm of 0 falls in no bucket, because the
                // lowest bucket requires Bpm above 0.
                switch (bpmKey)
                {
                    case "less 70 BPM":
                        if (track.Bpm > 0 && track.Bpm < 70)
                            matchesBpm = true;

                        break;
                    case "70 to 100 BPM":
                        // Buckets are inclusive at both ends and do not overlap. For example, 100
                        // belongs here and 101 belongs to the next bucket.
                        if (track.Bpm >= 70 && track.Bpm <= 100)
                            matchesBpm = true;

                        break;
                    case "101 to 110 BPM":
                        if (track.Bpm >= 101 && track.Bpm <= 110)
                            matchesBpm = true;

                        break;
                    case "111 to 120 BPM":
                        if (track.Bpm >= 111 && track.Bpm <= 120)
                            matchesBpm = true;

                        break;
                    case "121 to 130 BPM":
                        if (track.Bpm >= 121 && track.Bpm <= 130)
                            matchesBpm = true;

                        break;
                    case "131 to 140 BPM":
                        if (track.Bpm >= 131 && track.Bpm <= 140)
                            matchesBpm = true;

                        break;
                    case "over 140 BPM":
                        // The top bucket is strictly above 140, so 140 itself belongs to the 131
                        // to 140 bucket.
                        if (track.Bpm > 140)
                            matchesBpm = true;

                        break;
                }

                if (matchesBpm)
                    playlistTracksToRemove.Add(track);
            }

            if (playlistTracksToRemove.Count == 1)
            {
                //call single
                RemoveTrackFromPlaylist(playlistTracksToRemove[0], getUserConfirmation, true);
            }
            else if (playlistTracksToRemove.Count > 1)
            {
                //call multi
                RemoveTracksFromPlaylist(playlistTracksToRemove, getUserConfirmation, true, true, false);
            }
        }

        /// <summary>
        /// Remove all playlist tracks by source if that track's only source is the given sourceKey
        /// </summary>
        /// <param name="sourceKey"></param>
        /// <param name="getUserConfirmation"></param>
        public void RemoveTracksFromPlaylistBySource(string sourceKey, bool getUserConfirmation = true)
        {
            var playlistTracksToRemove = new List<DLL_Track>();
            foreach (var track in _playlistManager.GetTrackList())
            {
                // Only tracks with exactly one source qualify, and that source's Source value must
                // equal sourceKey exactly.
                if (track.Sources.Count == 1 && track.Sources[0].Source.Equals(sourceKey))
                    playlistTracksToRemove.Add(track);
            }

            if (playlistTracksToRemove.Count == 1)
            {
                //call single
                RemoveTrackFromPlaylist(playlistTracksToRemove[0], getUserConfirmation, true);
            }
            else if (playlistTracksToRemove.Count > 1)
            {
                //call multi
                RemoveTracksFromPlaylist(playlistTracksToRemove, getUserConfirmation, true, true, false);
            }
        }

        /// <summary>
        /// Runs synchronously, one track at a time. Unlike the playlist batch path it has no
        /// background-job guard and raises no list-changed event. Confirmation asks once with the
        /// count.
        /// </summary>
        public void RemoveTracksFromShortlist(List<DLL_Track> tracksToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {
            if (tracksToRemove != null && tracksToRemove.Count > 0)
            {
                if (!getUserConfirmation ||
                    RaiseShowMessageEvent("Confirm remove",
                        "Are you sure you want to remove " + tracksToRemove.Count + " tracks from your shortlist?",
                        MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    // Iterates a copy so the caller's list can change while tracks are removed.
                    foreach (var trackToRemove in tracksToRemove.ToList())
                    {
                        LogWriter.Debug($"Removing track from shortlist [{trackToRemove.Title}]");
                        if (_shortlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync, false))
                        {
                            LogWriter.Debug($"Removing track from shortlist GUI [{trackToRemove.Title}]");
                            if (TrackRemovedFromShortlistEvent != null)
                                TrackRemovedFromShortlistEvent(trackToRemove);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// forceRemove skips only the confirmation dialog. The rechecking-prices guard still
        /// applies.
        /// </summary>
        public void RemoveTrackFromShortlist(DLL_Track trackToRemove, bool forceRemove, bool recordForAutoSync)
        {
            if (trackToRemove != null)
            {
                // The && short-circuits, so JobName is read only while a job is processing.
                if (BackgroundJobManager.IsProcessing(false) && BackgroundJobManager.JobName.Equals("RecheckPrices"))
                {
                    RaiseShowMessageEvent("Warning",
                        "Can't remove tracks from the Shortlist while rechecking prices, cancel rechecking prices before trying to remove tracks",
                        MessageType.Exclamation, MessageButtons.Ok);
                    return;
                }

                if (forceRemove ||
                    RaiseShowMessageEvent("Confirm remove",
                        "Are you sure you want to remove \"" + trackToRemove.Title + "\" from your shortlist?",
                        MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    // Removal goes through DoRemoveTrackFromShortlist so this method and other
                    // internal callers share the same logging and GUI event.
                    DoRemoveTrackFromShortlist(trackToRemove, recordForAutoSync);
                }
            }
        }

        /// <summary>
        /// Has no price-recheck guard and no prompt. The return value tells the caller whether the
        /// manager actually removed the track.
        /// </summary>
        internal bool DoRemoveTrackFromShortlist(DLL_Track trackToRemove, bool recordForAutoSync)
        {
            LogWriter.Debug($"Removing track from shortlist [{trackToRemove.Title}]");
            if (_shortlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync, false))
            {
                LogWriter.Debug($"Removing track from shortlist GUI [{trackToRemove.Title}]");
                if (TrackRemovedFromShortlistEvent != null)
                    TrackRemovedFromShortlistEvent(trackToRemove);
                
                return true;
            }
            return false;
        }
        #endregion

        #region TAGGING

        /// <summary>
        /// Returns false only when an exception escapes tagging or the outer block. Failures to
        /// create the directory or move the file are logged, and the method still returns true.
        /// </summary>
        public static bool TagFile(string pathToFile, TrackTAGS tagsToSet, string postTagMoveLocation)
        {
            try
            {
                // Tagging runs first, so a file that fails to tag is never moved.
                Tagging.PrepareAndTagFile(pathToFile, tagsToSet);

                //post tag file move
                if (!string.IsNullOrEmpty(postTagMoveLocation))
                {
                    LogWriter.Debug($"Moving tagged file from [{pathToFile}] to Directory[{postTagMoveLocation}]");

                    // The moved file keeps its original name inside postTagMoveLocation.
                    var filename = Path.GetFileName(pathToFile);
                    if (!string.IsNullOrEmpty(filename))
                    {
                        LogWriter.Debug($"Target filename [{filename}]");
                        
                        //create any directories if they don't exist in file path
                        if (!string.IsNullOrEmpty(postTagMoveLocation) && !Directory.Exists(postTagMoveLocation))
                        {
                            try
                            {
                                // A creation failure is only logged. The Exists check below then
                                // skips the move, leaving the tagged file in place.
                                Directory.CreateDirectory(postTagMoveLocation);
                            }
                            catch (Exception e)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e,
                                    "Failed creating directory [" + postTagMoveLocation + "] to move files after tagging",
                                    false));
                            }
                        }

                        if (Directory.Exists(postTagMoveLocation))
                        {
                            // For example, a file named a.mp3 moved to a directory D ends up at D
                            // combined with a.mp3.
                            var targetFilepath = Path.Combine(postTagMoveLocation, filename);
                            LogWriter.Debug($"Target filepath [{targetFilepath}]");

                            try
                            {
                                //delete file if it exist in the target location
                                if (File.Exists(targetFilepath))
                                {
                                    LogWriter.Debug("Target file exists deleting");
                                    // An existing target is deleted first because File.Move with
                                    // two arguments throws when the destination already exists.
                                    File.Delete(targetFilepath);
                                }

                                File.Move(pathToFile, targetFilepath);
                                LogWriter.Debug("File moved");
                            }
                            catch (Exception e)
                            {
                                LogWriter.Error("Failed moving file [" + pathToFile + "] after tagging to [" + targetFilepath + "] " + ErrorHandler.ExtractExceptionInfo(e, false));
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex2, false));
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Drops the last four characters and appends .aiff, so song.wav becomes song.aiff before
        /// MakeFilepathSafe runs. The input is expected to end in a four-character extension.
        /// </summary>
        public string ConvertWavToAiff(string wavFilepath)
        {
            var aiffFilepath = StringHelper.MakeFilepathSafe(wavFilepath.Substring(0, wavFilepath.Length - 4) + ".aiff");
            LogWriter.Debug($"Converting Wav[{wavFilepath}] to Aiff[{aiffFilepath}]");

            try
            {
                _audioConverter.ConvertWavToAiff(wavFilepath, aiffFilepath);

                // The WAV file is deleted only after ConvertWavToAiff returned without throwing,
                // and only when the setting asks for it.
                if (_appSettings.DeleteOriginalFileAfterConversion)
                    File.Delete(wavFilepath);

                return aiffFilepath;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed converting file [" + wavFilepath + "] to [" + aiffFilepath + "]", false));
            }
            // Returns null after a logged failure. The original WAV file is kept in that case.
            return null;
        }

        #endregion

        /// <summary>
        /// Check tracks to see if preview urls have expired and weren't persisted
        /// </summary>
        private void ValidatePreloads()
        {
            // Playlist preloads are validated before shortlist preloads, each by its own manager.
            _playlistManager.ValidatePreloadedTracks();
            _shortlistManager.ValidatePreloadedTracks();
        }

        public void SaveApplicationSettings()
        {
            _dataAccessManager.SaveApplicationSettings(_appSettings);
        }

        /// <summary>
        /// Replaces the held settings object and persists it at once, so later reads in this class
        /// see the new object.
        /// </summary>
        public void SetAndSaveApplicationSettings(DLL_Settings applicationSettings)
        {
            _appSettings = applicationSettings;
            SaveApplicationSettings();
        }

        public void ReloadApplicationSettings()
        {
            // Replaces _appSettings with a newly loaded object, so unsaved changes to the previous
            // object are no longer seen here.
            _appSettings = _dataAccessManager.LoadApplicationSettings();
        }

        /// <summary>
        /// These reload methods forward to the datasource manager without extra logic.
        /// </summary>
        internal void ReloadLastFetchTimes()
        {
            _datasourceManager.ReloadLastFetchTimes();
        }

        internal void ReloadSupressedGenres()
        {
            _datasourceManager.ReloadSupressedGenres();
        }

        internal void ReloadDatasourceSettings()
        {
            _datasourceManager.ReloadDatasourceSettings();
        }

        /// <summary>
        /// A false return means exit was cancelled. Checks run in order: a running job, then a busy
        /// autosync, then the user prompts.
        /// </summary>
        public bool CloseApplication()
        {
            if (BackgroundJobManager.IsProcessing(false))
            {
                RaiseShowMessageEvent("Wait for job", "Please wait for background job to finish before exiting",
                    MessageType.Exclamation, MessageButtons.Ok);
                return false;
            }

            if (AutoSyncManager.AutoSyncIsBusy)
            {
                RaiseShowMessageEvent("AutoSync", "AutoSync is running, please wait for it to finish before exiting",
                    MessageType.Exclamation, MessageButtons.Ok);
                return false;
            }

            // When an update is queued for install on exit, both the feedback and confirmation
            // prompts are skipped.
            if (!_installUpdateOnExit)
            {
                //get feedback if it makes sense
                if (!HasApplicationRunBefore() && DataAccessManager.IsInitialised && !FeedbackSentRecently() &&
                    RaiseShowMessageEvent("Feedback",
                        "I pay attention to all feedback and it's very easy for you to send it anonymously.\n\nPlease leave some feedback before you leave so I can improve Trackhunter?",
                        MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    // Answering Yes opens the feedback dialog and cancels this exit, so the user
                    // must close again.
                    OpenSendFeedbackDialog();
                    return false;
                }

                string strExitMessage;
                // A stronger warning is used when autosync is active and local changes are still
                // queued.
                if (_appSettings.AutoSyncActive && AutoSyncManager.LocalQueueCount > 0)
                    strExitMessage =
                        "There are local changes which haven't been synchronised, are you sure you want to shut down without synchronising first?";
                else
                    strExitMessage = "Are you sure you want to exit?";
                // Only an explicit No cancels. Any other result proceeds to cleanup.
                if (RaiseShowMessageEvent("Confirm", strExitMessage, MessageType.Question, MessageButtons.YesNo) ==
                    MessageResult.No)
                    return false;
            }

            // Cleanup runs only after every gate above has passed, and its work is followed by
            // returning true.
            CleanupApplication();
            return true;
        }

        /// <summary>
        /// The null check avoids invoking an event with no subscribers.
        /// </summary>
        private void RaiseJobFrameUpdateEvent(string message, int progress, JobActionResult jobActionResult, bool showCancelButton)
        {
            if (JobFrameUpdateEvent != null)
                JobFrameUpdateEvent(message, progress, jobActionResult, showCancelButton);
        }

        /// <summary>
        /// The null check avoids invoking an event with no subscribers.
        /// </summary>
        private void DoCleanupProgressUpdate(int progress, JobActionResult jobActionResult)
        {
            if (CleanupProgressEvent != null)
                CleanupProgressEvent(progress, jobActionResult);
        }

        /// <summary>
        /// Cleans up the application saving state and clearing out any unecessary directories/files
        /// </summary>
        private void CleanupApplication()
        {
            // Opens the job frame at 0 with the cancel button hidden, since cleanup cannot be
            // interrupted.
            RaiseJobFrameUpdateEvent("Cleaning up..", 0, JobActionResult.Success, false);

            // All persistence steps need the data layer. When it is not initialised, cleanup goes
            // straight to the progress updates and housekeeping.
            if (DataAccessManager.IsInitialised)
            {
                //clear tracks that have been listened to from the playlist
                _playlistManager.ClearListenedTracks();
                // Listened tracks are cleared both from the in-memory playlist and from stored
                // data.
                _dataAccessManager.RemoveListenedTracksFromPlaylist();
                // The flag is set inside this block, before the settings save at its end, so it is
                // persisted with the other settings.
                _appSettings.bApplicationHasRunBefore = true;
                
                DoCleanupProgressUpdate(10, JobActionResult.Success);
                DoCleanupProgressUpdate(9, JobActionResult.Success);
                DoCleanupProgressUpdate(10, JobActionResult.Success);
                
                // Track history is cleaned before the lists are persisted.
                _trackHistoryManager.CleanupTrackHistory();

                //save playlist and shortlist before cleanup so any unfetched/unvalidated tracks aren't removed for being old
                _playlistManager.Persist();
                _shortlistManager.Persist();

                //persist basic managers
                _filterManager.Persist();
                // The filter and datasource managers persist their own state. The remaining
                // manager saves its state next, and settings are written last.
                _datasourceManager.Persist();
                _facebookManager.SaveState();

                // ReSharper disable once RedundantArgumentDefaultValue
                _dataAccessManager.SaveApplicationSettings(_appSettings);
            }

            DoCleanupProgressUpdate(20, JobActionResult.Success);
            DoCleanupProgressUpdate(19, JobActionResult.Success);
            DoCleanupProgressUpdate(20, JobActionResult.Success);

            //unless this shutdown is being done to perform an update then cleanup what you can
            if (!_installUpdateOnExit)
                Housekeeping(true);

            // Chat cleanup is tied to the same initialisation check as persistence.
            if (DataAccessManager.IsInitialised)
                ChatManager.Cleanup();

            DoCleanupProgressUpdate(100, JobActionResult.Success);
            // The job display is marked finished and then paused before any update install, so no
            // job UI runs during installation.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();

            if (_installUpdateOnExit)
            {
                // A non-empty string from InstallUpdate is shown as an error. Null or empty means
                // success.
                var errorMsg = _updateManager.InstallUpdate();
                if (!string.IsNullOrEmpty(errorMsg))
                    RaiseShowMessageEvent("Update", errorMsg, MessageType.Error, MessageButtons.Ok);
            }

            LogWriter.Info("Trackhunter shutdown");
        }

        /// <summary>
        /// progressStepAmountToDivide is spread evenly across the cached files. For example, 30
        /// over 60 files adds 0.5 per file. Passing -1 as initialProgressAmount turns progress
        /// reporting off.
        /// </summary>
        public void CleanupPreloads(double progressStepAmountToDivide, double initialProgressAmount)
        {
            // Returns quietly when no preload directory is configured or it does not exist.
            if (string.IsNullOrEmpty(_envSettings.PreloadDirectory) || !Directory.Exists(_envSettings.PreloadDirectory))
                return;

            //don't do image cleanup if any of the tracklists are displaying their view
            //as this will cause casting exceptions
            if (TrackListsAreDisplayingView())
                return;

            // Directory.GetFiles with no search option lists only top-level files, so
            // subdirectories are neither scanned nor removed.
            var cachedFiles = Directory.GetFiles(_envSettings.PreloadDirectory);
            if (progressStepAmountToDivide > 0 && cachedFiles.Length > 0)
                progressStepAmountToDivide = progressStepAmountToDivide / cachedFiles.Length;

            // Only tracks the managers report as preloaded count as references, taken from both
            // lists.
            var masterTrackList = new List<DLL_Track>();
            var playlistPreloaded = _playlistManager.GetPreloadedTracks();
            var shortlistPreloaded = _shortlistManager.GetPreloadedTracks();
            masterTrackList.AddRange(playlistPreloaded);
            masterTrackList.AddRange(shortlistPreloaded);

            LogWriter.Warn(
                $"CleanupPreloads PlaylistCount[{_playlistManager.GetTrackList().Count}] ShortlistCount[{_shortlistManager.GetTrackList().Count}] PlaylistLoaded[{_playlistManager.IsLoaded}] ShortlistLoaded[{_shortlistManager.IsLoaded}] Files[{cachedFiles.Length}] PlaylistPreloads[{playlistPreloaded.Count}] ShortlistPreloads[{shortlistPreloaded.Count}]");

            // Deletion is skipped when either list is not loaded, since that list's preloads would
            // be missing from the reference list and its files would be deleted.
            if (!_playlistManager.IsLoaded || !_shortlistManager.IsLoaded)
            {
                LogWriter.Warn("Not cleaning up because one of the tracklists isn't loaded");
                return;
            }

            var cleanupCount = 0;
            foreach (var cachedFilepath in cachedFiles)
            {
                var trackFound = false;
                foreach (var track in masterTrackList)
                {
                    var preloadedUrl = track.PreloadedPreviewURL;
                    // Matches by exact, case-sensitive equality of the full file path with
                    // PreloadedPreviewURL, comparing each file against every referenced track.
                    if (preloadedUrl.Equals(cachedFilepath))
                    {
                        trackFound = true;
                        break;
                    }
                }

                //delete the file from the cache directory if not found in masterlist
                if (!trackFound)
                {
                    try
                    {
                        // The counter rises before Delete, so the logged CleanupCount includes
                        // attempts that then failed.
                        cleanupCount++;
                        File.Delete(cachedFilepath);
                        LogWriter.Warn("Cleaned unreferenced preload file [" + cachedFilepath + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced preload file [" + cachedFilepath + "]");
                    }
                }

                // Progress advances once per file, deleted or not. For example, starting at 40
                // with step 0.5 reports 40, 41, 41 after three files because of the int cast.
                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }

            LogWriter.Warn($"Cleaned up preloads PreloadedCount[{masterTrackList.Count}] CleanupCount[{cleanupCount}]");
        }

        /// <summary>
        /// Uses the same progress scheme as CleanupPreloads but has no loaded-list check and
        /// matches files by name.
        /// </summary>
        public void CleanupCoverArt(double progressStepAmountToDivide, double initialProgressAmount)
        {
            if (string.IsNullOrEmpty(_envSettings.CoverArtDirectory) || !Directory.Exists(_envSettings.CoverArtDirectory))
                return;

            //don't do image cleanup if any of the tracklists are displaying their view
            //as this will cause casting exceptions
            if (TrackListsAreDisplayingView())
                return;

            var cachedFiles = Directory.GetFiles(_envSettings.CoverArtDirectory);
            if (progressStepAmountToDivide > 0 && cachedFiles.Length > 0)
                progressStepAmountToDivide = progressStepAmountToDivide / cachedFiles.Length;

            var masterTrackList = new List<DLL_Track>();
            // Every track in both lists counts as a reference, not only the preloaded ones.
            masterTrackList.AddRange(_playlistManager.GetTrackList());
            masterTrackList.AddRange(_shortlistManager.GetTrackList());

            foreach (var cachedFilepath in cachedFiles)
            {
                var trackFound = false;
                // The extension is dropped before matching, so abc.jpg and abc.png both match a
                // track whose cover-art filename is abc.
                var cachedFilename = Path.GetFileNameWithoutExtension(cachedFilepath);

                foreach (var track in masterTrackList)
                {
                    // The expected name is recomputed from each track for every cached file, and
                    // the first match stops the search.
                    if (StringHelper.MakeCoverArtFilename(track).Equals(cachedFilename))
                    {
                        trackFound = true;
                        break;
                    }
                }

                //delete the file from the cache directory if not found in masterlist
                if (!trackFound)
                {
                    try
                    {
                        File.Delete(cachedFilepath);
                        LogWriter.Debug("Cleaned unreferenced cover art file [" + cachedFilepath + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced cover art file [" + cachedFilepath + "]");
                    }
                }

                // Same progress stepping and truncation as in CleanupPreloads, applied after each
                // file.
                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }
        }
    }
}
