using APICommon.Common;
using Core.DataAccess;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Core
{
    /// <summary>
    /// The listening history: which tracks were heard and when, one entry per track, kept in the
    /// database. Entries older than HistoryRetentionDays are removed by CleanupTrackHistory.
    /// </summary>
    public class TrackHistoryManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// How long a listened track is remembered.
        /// </summary>
        public const int HistoryRetentionDays = 730;

        private readonly IDataAccessManager _dataAccessManager;

        public TrackHistoryManager(IDataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;
        }

        public bool AddTrackToHistory(DLL_Track track)
        {
            return AddTrackToHistory(track, DateTime.Now);
        }

        public bool AddTrackToHistory(DLL_Track track, DateTime timeListened)
        {
            return _dataAccessManager.AddTrackToHistory(track, timeListened);
        }

        public bool AddTracksToHistory(List<DLL_Track> tracks)
        {
            return _dataAccessManager.AddTracksToHistory(tracks);
        }

        /// <summary>
        /// Adds entries carrying their own dates (such as those from another device).
        /// </summary>
        public bool AddTracksToHistory(List<TrackHistoryItem> items)
        {
            return _dataAccessManager.AddTracksToHistory(items) >= 0;
        }

        public bool TrackInHistory(DLL_Track track)
        {
            return _dataAccessManager.TrackInHistory(track);
        }

        public bool RemoveTrackFromHistory(DLL_Track track)
        {
            var id = _dataAccessManager.GetTrackHistoryId(track);
            return id > -1 && _dataAccessManager.RemoveTrackFromHistoryById(id);
        }

        public int GetListenedTrackCount()
        {
            return _dataAccessManager.GetTrackHistoryCount();
        }

        /// <summary>
        /// DateTime.MinValue when the history is empty.
        /// </summary>
        public DateTime GetOldestHistoryTrackDate()
        {
            var item = _dataAccessManager.GetOldestHistoryTrack();
            return item == null ? DateTime.MinValue : item.DateListened;
        }

        /// <summary>
        /// DateTime.MinValue when the history is empty.
        /// </summary>
        public DateTime GetMostRecentHistoryTrackDate()
        {
            var item = _dataAccessManager.GetMostRecentHistoryTrack();
            return item == null ? DateTime.MinValue : item.DateListened;
        }

        /// <summary>
        /// All entries, oldest first.
        /// </summary>
        public List<TrackHistoryItem> GetTrackHistory()
        {
            return _dataAccessManager.LoadTrackHistoryTitles();
        }

        /// <summary>
        /// Removes the entries older than HistoryRetentionDays.
        /// </summary>
        public bool CleanupTrackHistory()
        {
            var threshold = DateTime.Now.AddDays(-HistoryRetentionDays);
            LogWriter.Debug("Cleaning up track history before [" + threshold + "]");
            return _dataAccessManager.CleanUpTrackHistory(threshold);
        }

        public bool ClearTrackHistory()
        {
            return _dataAccessManager.ClearTrackHistory();
        }
    }
}
