using APICommon.Common;
using Core.Audio;
using Core.AutoSync;
using Core.DataAccess;
using Core.MediaPlayer;
using Core.Notifications;
using Core.WebClientWrapper;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Core
{
    /// <summary>
    /// One track list of the program, the playlist or the shortlist. The list is held in memory in
    /// display order and every change is written through to the database at once. The manager
    /// also plays the list through the bound media player: the cursor is the index of the track
    /// playing (-1 when none), the playlist marks a track listened when it moves on from it, and
    /// previews can be preloaded into the preload folder for offline playback.
    /// </summary>
    public class TrackListManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void NotificationMessageEventHandler(NotificationMessageType messageType, string message);
        public delegate void NewTrackStartedPlayingEventHandler();

        /// <summary>
        /// Raised with a short message for the user, such as how many tracks a skip passed over.
        /// </summary>
        public event NotificationMessageEventHandler NotificationMessageEvent;

        /// <summary>
        /// Raised each time a track has been handed to the player and started.
        /// </summary>
        public event NewTrackStartedPlayingEventHandler NewTrackStartedPlayingEvent;

        /// <summary>
        /// Preview length assumed until a preview has been measured.
        /// </summary>
        private const double DefaultPreviewSeconds = 90.0;

        private readonly object _listLock = new object();

        private readonly ConfigurationHelper _configHelper;
        private readonly IAudioService _audioService;
        private readonly TrackHistoryManager _trackHistoryManager;
        private readonly string _legacyStoragePath;
        private readonly TrackListType _listType;
        private readonly DatasourceManager _datasourceManager;
        private readonly DataAccessManager _dataAccessManager;
        private readonly string _preloadDirectory;
        private readonly IRateLimitManager _rateLimitManager;

        private IMediaPlayer _mediaPlayer;

        private List<DLL_Track> _trackList = new List<DLL_Track>();
        private DLL_Track _playingTrack;
        private int _cursor = -1;
        private bool _active;

        private readonly List<int> _itemsToRedraw = new List<int>();

        private int _trackSkipBufferCount;

        private double _measuredPreviewSecondsTotal;
        private int _measuredPreviewCount;

        /// <summary>
        /// True once the list has been loaded from storage; cleared by ClearMemory.
        /// </summary>
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Whether the cached count of tracks fast listen would skip still matches the list.
        /// </summary>
        public bool TrackSkipBufferValid { get; set; }

        /// <summary>
        /// Average length in seconds of the previews measured so far (preloaded files and tracks
        /// played to their end), or the default when none has been measured.
        /// </summary>
        public double AverageNormalPreviewSeconds
        {
            get
            {
                return _measuredPreviewCount > 0 ? _measuredPreviewSecondsTotal / _measuredPreviewCount : DefaultPreviewSeconds;
            }
        }

        public TrackListManager(ConfigurationHelper configHelper, IMediaPlayer mediaPlayer, IAudioService audioService,
            TrackHistoryManager trackHistoryManager, string legacyStoragePath, TrackListType listType,
            DatasourceManager datasourceManager, DataAccessManager dataAccessManager, string preloadDirectory,
            IRateLimitManager rateLimitManager)
        {
            _configHelper = configHelper;
            _audioService = audioService;
            _trackHistoryManager = trackHistoryManager;
            _legacyStoragePath = legacyStoragePath;
            _listType = listType;
            _datasourceManager = datasourceManager;
            _dataAccessManager = dataAccessManager;
            _preloadDirectory = preloadDirectory;
            _rateLimitManager = rateLimitManager;

            SetPlayer(mediaPlayer);
        }

        #region Player binding

        public void SetPlayer(IMediaPlayer mediaPlayer)
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.PlayStateChangedEvent -= HandlePlayStateChanged;
            }
            _mediaPlayer = mediaPlayer;
            if (_mediaPlayer != null)
            {
                _mediaPlayer.PlayStateChangedEvent += HandlePlayStateChanged;
            }
        }

        public IMediaPlayer GetPlayer()
        {
            return _mediaPlayer;
        }

        /// <summary>
        /// A preview played to its end tells how long a normal preview is. Only this list's own
        /// playing track counts, so the other list sharing the player does not measure it twice.
        /// </summary>
        private void HandlePlayStateChanged(MediaPlayerPlayState playState)
        {
            if (playState == MediaPlayerPlayState.Ended && _active && _playingTrack != null)
            {
                try
                {
                    RecordPreviewLength(_mediaPlayer.GetDurationOfCurrentMedia());
                }
                catch (Exception ex)
                {
                    LogWriter.Debug("Could not read the duration of the ended preview: " + ex.Message);
                }
            }
        }

        private void RecordPreviewLength(double seconds)
        {
            if (seconds > 0)
            {
                _measuredPreviewSecondsTotal += seconds;
                _measuredPreviewCount++;
            }
        }

        public void SetActive()
        {
            _active = true;
        }

        public void SetInactive()
        {
            _active = false;
        }

        #endregion

        #region Loading and persisting

        /// <summary>
        /// Loads the stored list, sorted by the settings' sort key ("Title", "Artist",
        /// "PublishingLabel", "Genres", "ReleaseDate", "DateTimeAdded", "BPM", "Sources") and order
        /// ("asc"/"desc"), keeping only tracks of the type to show. Returns false when the
        /// storage could not be read.
        /// </summary>
        public bool LoadTrackList(string sortKey, string sortOrder, MusicFileTypes typeToShow = MusicFileTypes.All)
        {
            LogWriter.Debug($"Loading {_listType} SortKey[{sortKey}] SortOrder[{sortOrder}] Show[{typeToShow}]");
            List<DLL_Track> stored;
            try
            {
                // The data layer sorts and filters the list and hands the tracks, in this order,
                // in chunks through its loaded event too; ApplicationLogic passes each chunk to LoadTracksToList and on to the
                // window, so the window's rows and this list line up index for index.
                stored = _dataAccessManager.LoadTrackList(_listType, sortKey, sortOrder, typeToShow);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, $"Failed loading {_listType}"));
                stored = null;
            }

            if (stored == null)
            {
                IsLoaded = false;
                return false;
            }

            lock (_listLock)
            {
                // Keep the instances the chunks already brought in (the window holds those).
                var loaded = new Dictionary<string, DLL_Track>();
                foreach (var track in _trackList)
                {
                    loaded[DataAccessManager.MakeTrackKey(track)] = track;
                }
                var tracks = new List<DLL_Track>();
                foreach (var track in stored)
                {
                    if (track != null)
                    {
                        tracks.Add(loaded.TryGetValue(DataAccessManager.MakeTrackKey(track), out var held) ? held : track);
                    }
                }
                _trackList = tracks;
                RelocateCursor();
            }

            TrackSkipBufferValid = false;
            IsLoaded = true;
            LogWriter.Info($"Loaded {_listType} Count[{_trackList.Count}]");
            return true;
        }

        /// <summary>
        /// Appends tracks handed over by the data layer while a list loads (after ClearMemory).
        /// </summary>
        public void LoadTracksToList(List<DLL_Track> tracks)
        {
            if (tracks == null)
            {
                return;
            }
            lock (_listLock)
            {
                _trackList.AddRange(tracks.Where(t => t != null));
            }
        }

        /// <summary>
        /// Forgets the list held in memory (before it is loaded again). The stored list is kept.
        /// </summary>
        public void ClearMemory()
        {
            lock (_listLock)
            {
                _trackList = new List<DLL_Track>();
                _cursor = -1;
                _itemsToRedraw.Clear();
            }
            IsLoaded = false;
            TrackSkipBufferValid = false;
        }

        /// <summary>
        /// Writes the whole list as held in memory to storage. Nothing is written when the list
        /// was never loaded, so an empty memory list cannot wipe the stored one.
        /// </summary>
        public bool Persist()
        {
            if (!IsLoaded)
            {
                LogWriter.Warn($"Not persisting {_listType}, it isn't loaded");
                return false;
            }
            List<DLL_Track> copy;
            lock (_listLock)
            {
                copy = _trackList.ToList();
            }
            return _dataAccessManager.SaveTrackList(copy, _listType);
        }

        /// <summary>
        /// Saves the stored data of one track (after its preview was resolved or unpreloaded).
        /// </summary>
        public void SaveTrackData(DLL_Track track)
        {
            if (track == null)
            {
                return;
            }
            var item = GetTrackListItemThatMatches(track) ?? track;
            _dataAccessManager.UpdateTrackInList(item, _listType, "SaveTrackData");
            MarkForRedraw(item);
        }

        #endregion

        #region List contents

        public List<DLL_Track> GetTrackList()
        {
            return _trackList;
        }

        /// <summary>
        /// The track at the index, or null outside the list.
        /// </summary>
        public DLL_Track GetTrackAtPosition(int position)
        {
            lock (_listLock)
            {
                return position >= 0 && position < _trackList.Count ? _trackList[position] : null;
            }
        }

        public bool IsTrackInList(DLL_Track track)
        {
            return GetTrackListItemThatMatches(track) != null;
        }

        /// <summary>
        /// This list's own instance of the track (same object, or same artist, title and remixer),
        /// or null. Copies of a list's tracks are matched back this way.
        /// </summary>
        public DLL_Track GetTrackListItemThatMatches(DLL_Track track)
        {
            if (track == null)
            {
                return null;
            }
            lock (_listLock)
            {
                var index = FindIndex(track);
                return index >= 0 ? _trackList[index] : null;
            }
        }

        /// <summary>
        /// Adds one track (a copy, so each list keeps its own instance). Returns false when the
        /// track is already in the list or could not be stored.
        /// </summary>
        public bool AddTrackToList(DLL_Track track)
        {
            if (track == null || IsTrackInList(track))
            {
                return false;
            }
            var copy = ObjectCopier.Clone(track);
            if (!_dataAccessManager.AddTrackToList(copy, _listType))
            {
                LogWriter.Error($"Failed storing track in {_listType} Artist[{track.Artist}] Title[{track.Title}]");
                return false;
            }
            lock (_listLock)
            {
                _trackList.Add(copy);
            }
            TrackSkipBufferValid = false;
            return true;
        }

        /// <summary>
        /// Adds the tracks not yet in the list and updates those already in it with the prices and
        /// sources of the pushed copy (their listened state and preload are kept).
        /// </summary>
        public PushTracksToListResult PushTracksToList(List<DLL_Track> tracks, bool recordForAutoSync)
        {
            var result = new PushTracksToListResult();
            if (tracks == null || tracks.Count == 0)
            {
                return result;
            }

            lock (_listLock)
            {
                foreach (var track in tracks)
                {
                    if (track == null)
                    {
                        continue;
                    }
                    var index = FindIndex(track);
                    if (index < 0)
                    {
                        _trackList.Add(track);
                        result.TracksAdded.Add(track);
                    }
                    else
                    {
                        var existing = _trackList[index];
                        if (!ReferenceEquals(existing, track))
                        {
                            MergeTrackData(existing, track);
                        }
                        if (!result.TracksUpdated.Contains(existing) && !result.TracksAdded.Contains(existing))
                        {
                            result.TracksUpdated.Add(existing);
                        }
                        MarkForRedraw(index);
                    }
                }
            }

            if (result.TracksAdded.Count > 0)
            {
                _dataAccessManager.AddTracksToList(result.TracksAdded, _listType);
            }
            if (result.TracksUpdated.Count > 0)
            {
                _dataAccessManager.UpdateTracksInList(result.TracksUpdated, _listType);
            }

            if (recordForAutoSync)
            {
                if (result.TracksAdded.Count > 0)
                {
                    AutoSyncManager.RecordTracksAddedToList(result.TracksAdded, _listType);
                }
                if (result.TracksUpdated.Count > 0)
                {
                    AutoSyncManager.RecordTracksUpdatedInList(result.TracksUpdated, _listType);
                }
            }

            TrackSkipBufferValid = false;
            return result;
        }

        private static void MergeTrackData(DLL_Track existing, DLL_Track pushed)
        {
            if (pushed.Prices != null)
            {
                foreach (var price in pushed.Prices)
                {
                    existing.AddPrice(price);
                }
            }
            if (pushed.Sources != null)
            {
                foreach (var source in pushed.Sources)
                {
                    if (existing.GetSourceForSourceName(source.Source) == null)
                    {
                        existing.AddSource(source.Source, source.URL);
                    }
                }
            }
            if (string.IsNullOrEmpty(existing.PreviewURL) && !string.IsNullOrEmpty(pushed.PreviewURL))
            {
                existing.PreviewURL = pushed.PreviewURL;
            }
            if (string.IsNullOrEmpty(existing.CoverURL) && !string.IsNullOrEmpty(pushed.CoverURL))
            {
                existing.CoverURL = pushed.CoverURL;
            }
            if (pushed.Listened)
            {
                existing.Listened = true;
            }
        }

        /// <summary>
        /// Removes one track. With cleanupPreloadedFile its preloaded preview file is deleted too.
        /// Removing the playing track stops the player.
        /// </summary>
        public bool RemoveTrackFromList(DLL_Track track, bool recordForAutoSync, bool cleanupPreloadedFile)
        {
            var removed = RemoveTracksFromListInternal(new List<DLL_Track> { track }, cleanupPreloadedFile);
            if (removed.Count == 0)
            {
                return false;
            }
            _dataAccessManager.RemoveTrackFromList(removed[0], _listType);
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTrackRemovedFromList(removed[0], _listType);
            }
            return true;
        }

        public bool RemoveTracksFromList(List<DLL_Track> tracks, bool recordForAutoSync, bool cleanupPreloadedFile)
        {
            var removed = RemoveTracksFromListInternal(tracks, cleanupPreloadedFile);
            if (removed.Count == 0)
            {
                return false;
            }
            _dataAccessManager.RemoveTracksFromList(removed, _listType);
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTracksRemovedFromList(removed, _listType);
            }
            return true;
        }

        private List<DLL_Track> RemoveTracksFromListInternal(List<DLL_Track> tracks, bool cleanupPreloadedFile)
        {
            var removed = new List<DLL_Track>();
            if (tracks == null)
            {
                return removed;
            }
            var stopPlayer = false;
            lock (_listLock)
            {
                foreach (var track in tracks.ToList())
                {
                    if (track == null)
                    {
                        continue;
                    }
                    var index = FindIndex(track);
                    if (index < 0)
                    {
                        continue;
                    }
                    var item = _trackList[index];
                    _trackList.RemoveAt(index);
                    removed.Add(item);
                    if (ReferenceEquals(item, _playingTrack))
                    {
                        stopPlayer = _active;
                        _playingTrack = null;
                    }
                }
                RelocateCursor();
            }

            if (stopPlayer)
            {
                StopPlaying();
            }

            if (cleanupPreloadedFile)
            {
                foreach (var item in removed)
                {
                    try
                    {
                        item.CleanupPreloadedPreviewFile();
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed cleaning up preloaded preview file [" + item.PreloadedPreviewURL + "]"));
                    }
                }
            }

            if (removed.Count > 0)
            {
                TrackSkipBufferValid = false;
            }
            return removed;
        }

        /// <summary>
        /// Removes every track the new filter would keep out, then adds the filter to the filter
        /// manager and saves the filters.
        /// </summary>
        public void FilterListThenAddFilter(FilterManager filterManager, TrackFilter filterToAdd)
        {
            List<DLL_Track> toRemove;
            lock (_listLock)
            {
                toRemove = _trackList.Where(t => !filterManager.TrackPassesThroughFilter(t, filterToAdd)).ToList();
            }
            LogWriter.Debug($"Filtering {_listType} removes Count[{toRemove.Count}]");
            if (toRemove.Count > 0)
            {
                RemoveTracksFromList(toRemove, true, false);
            }
            filterManager.AddFilter(filterToAdd, true);
            filterManager.Persist();
        }

        #endregion

        #region Listened state

        /// <summary>
        /// Marks the list's instance of the track listened and stores it. With updateHistory the
        /// track also goes into the listening history (the playlist has one, the shortlist not).
        /// </summary>
        public void MarkTrackListened(DLL_Track track, bool updateHistory, bool recordForAutoSync, DateTime timeListened)
        {
            var item = GetTrackListItemThatMatches(track);
            if (item == null)
            {
                return;
            }
            item.Listened = true;
            _dataAccessManager.UpdateTrackInList(item, _listType, "MarkListened");
            if (updateHistory && _trackHistoryManager != null)
            {
                _trackHistoryManager.AddTrackToHistory(item, timeListened);
            }
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTrackListened(item);
            }
            MarkForRedraw(item);
            TrackSkipBufferValid = false;
        }

        public void MarkTrackNotListened(DLL_Track track, bool updateHistory, bool recordForAutoSync)
        {
            var item = GetTrackListItemThatMatches(track);
            if (item == null)
            {
                return;
            }
            item.Listened = false;
            _dataAccessManager.UpdateTrackInList(item, _listType, "MarkNotListened");
            if (updateHistory && _trackHistoryManager != null)
            {
                _trackHistoryManager.RemoveTrackFromHistory(item);
            }
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTrackNotListened(item);
            }
            MarkForRedraw(item);
            TrackSkipBufferValid = false;
        }

        /// <summary>
        /// Marks every unlistened track listened in one bulk operation (the data layer reports its
        /// progress) and puts them in the listening history.
        /// </summary>
        public void MarkAllAsListened(bool recordForAutoSync)
        {
            var unlistened = GetUnlistenedTracks();
            if (unlistened.Count == 0)
            {
                return;
            }
            var now = DateTime.Now;
            _dataAccessManager.MarkTracksListened(unlistened, _listType, true);
            lock (_listLock)
            {
                foreach (var track in unlistened)
                {
                    track.Listened = true;
                    MarkForRedraw(track);
                }
            }
            if (_trackHistoryManager != null)
            {
                _trackHistoryManager.AddTracksToHistory(unlistened);
            }
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTracksListened(unlistened, now);
            }
            TrackSkipBufferValid = false;
        }

        /// <summary>
        /// Removes the listened tracks from the list and storage and returns them (their preload
        /// files are left for the caller, which knows whether the other list still needs them).
        /// </summary>
        public List<DLL_Track> ClearListenedTracks()
        {
            List<DLL_Track> listened;
            lock (_listLock)
            {
                listened = _trackList.Where(t => t.Listened).ToList();
            }
            if (listened.Count == 0)
            {
                return listened;
            }
            var removed = RemoveTracksFromListInternal(listened, false);
            _dataAccessManager.RemoveTracksFromList(removed, _listType);
            LogWriter.Info($"Cleared listened tracks from {_listType} Count[{removed.Count}]");
            return removed;
        }

        public int GetUnlistenedCount()
        {
            lock (_listLock)
            {
                return _trackList.Count(t => !t.Listened);
            }
        }

        public List<DLL_Track> GetUnlistenedTracks()
        {
            lock (_listLock)
            {
                return _trackList.Where(t => !t.Listened).ToList();
            }
        }

        #endregion

        #region Cursor, skip buffer, redraw

        public int GetCursorPosition()
        {
            return _cursor;
        }

        /// <summary>
        /// Puts the cursor before the first track, so playing from it starts at the top.
        /// </summary>
        public void ResetCursor()
        {
            lock (_listLock)
            {
                MarkForRedraw(_cursor);
                _cursor = -1;
                _playingTrack = null;
            }
            TrackSkipBufferValid = false;
        }

        public DLL_Track GetPlayingTrack()
        {
            return _playingTrack;
        }

        public void SetTrackSkipBufferCount(int count)
        {
            _trackSkipBufferCount = count;
        }

        public int GetTrackSkipBufferCount()
        {
            return _trackSkipBufferCount;
        }

        /// <summary>
        /// How many tracks right after the playing one are by the same artist.
        /// </summary>
        public int GetNoOfTracksFromCursorByCurrentArtist()
        {
            lock (_listLock)
            {
                if (_playingTrack == null || _cursor < 0)
                {
                    return 0;
                }
                var count = 0;
                for (var i = _cursor + 1; i < _trackList.Count && SameArtist(_trackList[i], _playingTrack); i++)
                {
                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Indexes of the list items changed since the last call (the cursor moved, a track was
        /// marked or updated); the set is emptied by the call.
        /// </summary>
        public List<int> GetTrackListItemsToRedraw()
        {
            lock (_listLock)
            {
                var items = _itemsToRedraw.Where(i => i >= 0 && i < _trackList.Count).Distinct().ToList();
                _itemsToRedraw.Clear();
                return items;
            }
        }

        private void MarkForRedraw(int index)
        {
            if (index >= 0)
            {
                _itemsToRedraw.Add(index);
            }
        }

        private void MarkForRedraw(DLL_Track track)
        {
            MarkForRedraw(_trackList.IndexOf(track));
        }

        /// <summary>
        /// Points the cursor back at the playing track after the list changed under it.
        /// </summary>
        private void RelocateCursor()
        {
            _cursor = _playingTrack == null ? -1 : FindIndex(_playingTrack);
            _playingTrack = _cursor < 0 ? null : _trackList[_cursor];
        }

        #endregion

        #region Playing

        public void StopPlaying()
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.Stop();
            }
        }

        /// <summary>
        /// Plays the track at the cursor, or when nothing is playing yet the first unlistened track
        /// (the first track on the shortlist).
        /// </summary>
        public bool PlayFromCursor(bool dontStreamPlayback)
        {
            DLL_Track track;
            lock (_listLock)
            {
                var index = _cursor;
                if (index < 0 || index >= _trackList.Count)
                {
                    index = FindNextPlayableIndex(-1);
                }
                if (index < 0)
                {
                    return true;
                }
                track = _trackList[index];
            }
            return PlayTrack(track, dontStreamPlayback);
        }

        public bool PlayFromTrack(DLL_Track trackToPlayFrom, bool dontStreamPlayback)
        {
            var item = GetTrackListItemThatMatches(trackToPlayFrom);
            if (item == null)
            {
                return false;
            }
            // The playlist's track left for another is heard, as when playing moves on to the next.
            var leaving = _playingTrack;
            if (_listType == TrackListType.Playlist && leaving != null && leaving != item && !leaving.Listened)
            {
                MarkTrackListened(leaving, true, true, DateTime.Now);
            }
            return PlayTrack(item, dontStreamPlayback);
        }

        /// <summary>
        /// Moves to the track before the cursor and plays it.
        /// </summary>
        public bool PlayPreviousTrack(bool dontStreamPlayback)
        {
            DLL_Track track;
            lock (_listLock)
            {
                if (_trackList.Count == 0)
                {
                    return true;
                }
                var index = Math.Max(0, Math.Min(_cursor - 1, _trackList.Count - 1));
                track = _trackList[index];
            }
            return PlayTrack(track, dontStreamPlayback);
        }

        /// <summary>
        /// Leaves the playing track (marking it listened when setAsListened) and plays the next
        /// one. The playlist passes over listened tracks. In fast listen, tracks by the artist just
        /// heard (ignoreArtistWhenSkipping) and other mixes of the title just heard
        /// (ignoreMixTitlesOfSkippedTracks) are passed over too; markIfViewed marks those passed
        /// over listened as well. The last argument is the don't-stream setting. Returns false only
        /// when the chosen track failed to start (the cursor is on it, so calling again moves on);
        /// at the end of the list the player stops and true is returned.
        /// </summary>
        public bool PlayNextTrack(bool fastListen, bool markIfViewed, bool ignoreArtistWhenSkipping, bool ignoreMixTitlesOfSkippedTracks, bool ignoreSettingDontStreamPlayback, bool setAsListened)
        {
            var leaving = _playingTrack;
            if (leaving != null && setAsListened && !leaving.Listened)
            {
                MarkTrackListened(leaving, true, true, DateTime.Now);
            }

            var skipped = new List<DLL_Track>();
            DLL_Track next = null;
            lock (_listLock)
            {
                var index = FindNextPlayableIndex(_cursor);
                var reference = leaving;
                while (index >= 0 && fastListen && reference != null &&
                       ((ignoreArtistWhenSkipping && SameArtist(_trackList[index], reference)) ||
                        (ignoreMixTitlesOfSkippedTracks && StringHelper.TrackNamesWithoutMixMatch(reference, _trackList[index]))))
                {
                    reference = _trackList[index];
                    skipped.Add(reference);
                    index = FindNextPlayableIndex(index);
                }

                if (index >= 0)
                {
                    next = _trackList[index];
                }
                else
                {
                    MarkForRedraw(_cursor);
                    _cursor = -1;
                    _playingTrack = null;
                }
            }

            if (skipped.Count > 0)
            {
                if (markIfViewed)
                {
                    foreach (var track in skipped)
                    {
                        MarkTrackListened(track, true, true, DateTime.Now);
                    }
                }
                LogWriter.Debug($"Skipped Count[{skipped.Count}] on {_listType}");
                RaiseNotificationMessageEvent(NotificationMessageType.PlaylistTracksSkipped, $"Skipped {skipped.Count} tracks");
                TrackSkipBufferValid = false;
            }

            if (next == null)
            {
                LogWriter.Debug($"End of {_listType} reached");
                StopPlaying();
                return true;
            }
            return PlayTrack(next, ignoreSettingDontStreamPlayback);
        }

        /// <summary>
        /// Jumps forward within the playing preview by the percentage of its length.
        /// </summary>
        public void SkipPlayingTrack(int skipPercent)
        {
            if (_mediaPlayer == null || _playingTrack == null)
            {
                return;
            }
            var duration = _mediaPlayer.GetDurationOfCurrentMedia();
            if (duration > 0)
            {
                _mediaPlayer.SkipForwardBySeconds(duration * skipPercent / 100.0);
            }
        }

        /// <summary>
        /// Plays the track through the bound player and puts the cursor on it. A preview that must
        /// first be resolved at its store is resolved and saved; with dontStreamPlayback a preview
        /// not yet preloaded is downloaded first. Returns false when it could not be started.
        /// </summary>
        public bool PlayTrack(DLL_Track track, bool dontStreamPlayback)
        {
            if (track == null || _mediaPlayer == null)
            {
                return false;
            }

            lock (_listLock)
            {
                MarkForRedraw(_cursor);
                var index = FindIndex(track);
                if (index >= 0)
                {
                    track = _trackList[index];
                }
                _cursor = index;
                _playingTrack = track;
                MarkForRedraw(_cursor);
            }

            try
            {
                if (!track.IsPreloaded() && !string.IsNullOrEmpty(track.PreviewURL) && DatasourceManager.UrlNeedsResolving(track.PreviewURL))
                {
                    if (!_datasourceManager.ResolveExtendedTrackData(track))
                    {
                        LogWriter.Warn($"Failed resolving PreviewURL [{track.PreviewURL}] for Track[{track.Title}]");
                        return false;
                    }
                    _dataAccessManager.UpdateTrackInList(track, _listType, "ResolvePreview");
                }

                if (track.IsPreloaded() && !File.Exists(track.PreloadedPreviewURL))
                {
                    LogWriter.Warn($"Preloaded preview missing [{track.PreloadedPreviewURL}], playing remotely");
                    track.UnPreload();
                    _dataAccessManager.UpdateTrackInList(track, _listType, "Unpreload");
                }

                if (dontStreamPlayback && !track.IsPreloaded())
                {
                    if (PreloadTrack(track))
                    {
                        _dataAccessManager.UpdateTrackInList(track, _listType, "Preload");
                    }
                    else
                    {
                        LogWriter.Warn($"Failed preloading before playback Track[{track.Title}]");
                        return false;
                    }
                }

                var url = track.GetPreviewURL();
                if (string.IsNullOrEmpty(url))
                {
                    LogWriter.Warn($"No preview for Track[{track.Title}]");
                    return false;
                }
                if (!track.IsPreloaded() && DatasourceManager.UrlNeedsSession(url))
                {
                    url = DatasourceManager.GetSessionPreviewUrl(url);
                }

                LogWriter.Debug($"Playing {_listType} [{_cursor}] [{url}]");
                _mediaPlayer.SetMediaUrl(url);
                _mediaPlayer.Play();
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, $"Failed playing Track[{track.Title}]"));
                return false;
            }

            TrackSkipBufferValid = false;
            NewTrackStartedPlayingEvent?.Invoke();
            return true;
        }

        /// <summary>
        /// Index of the next track after the given index that playing moves on to: the next track,
        /// passing over listened ones on the playlist. -1 when there is none.
        /// </summary>
        private int FindNextPlayableIndex(int fromIndex)
        {
            for (var i = Math.Max(fromIndex + 1, 0); i < _trackList.Count; i++)
            {
                if (_listType != TrackListType.Playlist || !_trackList[i].Listened)
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool SameArtist(DLL_Track a, DLL_Track b)
        {
            return a.Artist != null && a.Artist.Equals(b.Artist);
        }

        #endregion

        #region Preloading

        public List<DLL_Track> GetPreloadedTracks()
        {
            lock (_listLock)
            {
                return _trackList.Where(t => t.IsPreloaded()).ToList();
            }
        }

        public List<DLL_Track> GetNonPreloadedTracks()
        {
            lock (_listLock)
            {
                return _trackList.Where(t => !t.IsPreloaded()).ToList();
            }
        }

        /// <summary>
        /// Clears the preload of tracks whose preview file has gone (deleted while the program was
        /// closed), so they play from the store again.
        /// </summary>
        public void ValidatePreloadedTracks()
        {
            var invalid = GetPreloadedTracks().Where(t => !File.Exists(t.PreloadedPreviewURL)).ToList();
            foreach (var track in invalid)
            {
                LogWriter.Warn($"Preloaded preview missing [{track.PreloadedPreviewURL}] Track[{track.Title}]");
                track.UnPreload();
                _dataAccessManager.UpdateTrackInList(track, _listType, "ValidatePreload");
                MarkForRedraw(track);
            }
        }

        /// <summary>
        /// Downloads the track's preview into the preload folder and points the track at the file.
        /// A preview longer than its store's preview limit is cut to that length from the middle.
        /// The caller saves the track to the lists it belongs to. Returns false when it failed.
        /// </summary>
        public bool PreloadTrack(DLL_Track track)
        {
            if (track == null || string.IsNullOrEmpty(_preloadDirectory))
            {
                return false;
            }
            if (track.IsPreloaded() && File.Exists(track.PreloadedPreviewURL))
            {
                return true;
            }

            var remoteUrl = track.PreviewURL;
            if (string.IsNullOrEmpty(remoteUrl) || DatasourceManager.UrlNeedsResolving(remoteUrl))
            {
                LogWriter.Warn($"No playable preview to preload for Track[{track.Title}] URL[{remoteUrl}]");
                return false;
            }

            try
            {
                Directory.CreateDirectory(_preloadDirectory);

                var datasource = _datasourceManager.GetDatasourceFromPreviewURL(remoteUrl, track.Sources ?? new List<DLL_TrackSource>());
                var downloadUrl = DatasourceManager.UrlNeedsSession(remoteUrl) ? DatasourceManager.GetSessionPreviewUrl(remoteUrl) : remoteUrl;

                var localPath = MakePreloadFilePath(track, downloadUrl);

                if (datasource != null && _rateLimitManager != null)
                {
                    _rateLimitManager.WaitForRateLimit(datasource.GetName());
                    _rateLimitManager.RecordRequest(datasource.GetName());
                }

                if (!ContentFetcher.DownloadFile(downloadUrl, localPath) || !File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                {
                    LogWriter.Warn($"Failed downloading preview [{downloadUrl}] for Track[{track.Title}]");
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                    }
                    return false;
                }

                if (_audioService != null && _audioService.SetLocalFile(localPath))
                {
                    var seconds = _audioService.GetDuration().TotalSeconds;
                    var maxSeconds = _datasourceManager.GetMaxPreviewSizeFromPreviewURL(remoteUrl, datasource);
                    if (maxSeconds > 0 && seconds > maxSeconds)
                    {
                        if (_audioService.ExtractAudioSnippetFromMiddle(localPath, maxSeconds))
                        {
                            seconds = maxSeconds;
                        }
                        else
                        {
                            LogWriter.Warn($"Failed cutting preview [{localPath}] to Seconds[{maxSeconds}]");
                        }
                    }
                    RecordPreviewLength(seconds);
                }

                track.PreloadedPreviewURL = localPath;
                MarkForRedraw(track);
                LogWriter.Debug($"Preloaded Track[{track.Title}] to [{localPath}]");
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, $"Failed preloading Track[{track.Title}]"));
                return false;
            }
        }

        private string MakePreloadFilePath(DLL_Track track, string url)
        {
            var extension = "mp3";
            try
            {
                var urlExtension = Path.GetExtension(new Uri(url).AbsolutePath).TrimStart('.');
                if (!string.IsNullOrEmpty(urlExtension) && urlExtension.Length <= 4)
                {
                    extension = urlExtension;
                }
            }
            catch (UriFormatException)
            {
            }

            var name = $"{track.Artist} - {track.Title}" + (string.IsNullOrEmpty(track.Remixer) ? "" : $" ({track.Remixer})");
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            if (name.Length > 120)
            {
                name = name.Substring(0, 120);
            }

            var path = Path.Combine(_preloadDirectory, name + "." + extension);
            for (var i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(_preloadDirectory, $"{name} {i}.{extension}");
            }
            return Path.GetFullPath(path);
        }

        #endregion

        private int FindIndex(DLL_Track track)
        {
            var index = _trackList.IndexOf(track);
            if (index >= 0)
            {
                return index;
            }
            for (var i = 0; i < _trackList.Count; i++)
            {
                if (TracksMatch(_trackList[i], track))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same track: artist, title and remixer equal ignoring case and outer spaces, the key the
        /// data layer stores a list row under.
        /// </summary>
        private static bool TracksMatch(DLL_Track a, DLL_Track b)
        {
            return string.Equals((a.Artist ?? "").Trim(), (b.Artist ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals((a.Title ?? "").Trim(), (b.Title ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals((a.Remixer ?? "").Trim(), (b.Remixer ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void RaiseNotificationMessageEvent(NotificationMessageType messageType, string message)
        {
            NotificationMessageEvent?.Invoke(messageType, message);
        }
    }
}
