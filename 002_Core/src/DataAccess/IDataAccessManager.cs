/*
 * Declares persistence for user data: last fetch times, suppressed genres and datasource settings
 * as nested string-to-bool dictionaries, configs per datasource name, track filters, and listening
 * history. Each Load method returns the same type its Save counterpart accepts. History can be
 * added one track at a time with a listen time, or in bulk, and can be queried, looked up by id,
 * pruned before a date, or cleared entirely.
 */
namespace Core.DataAccess
{
    using APICommon.Common;
    using APICommon.TrackDatasourceConfig;
    using System;
    using System.Collections.Generic;

    public interface IDataAccessManager
    {
        SerializableDictionary<string, DateTime> LoadLastFetchTimes();
        SerializableDictionary<string, SerializableDictionary<string, bool>> LoadSupressedGenres();
        SerializableDictionary<string, SerializableDictionary<string, bool>> LoadDatasourceSettings();

        void SaveLastFetchTimes(SerializableDictionary<string, DateTime> oLastFetchTimesToSave);
        void SaveSupressedGenres(SerializableDictionary<string, SerializableDictionary<string, bool>> oSupressedGenresToSave);
        void SaveDatasourceSettings(SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings);

        TrackDatasourceConfig LoadTrackDatasourceConfig(string name);
        void SaveTrackDatasourceConfig(TrackDatasourceConfig config);

        List<TrackFilter> LoadFilters();
        void SaveFilters(List<TrackFilter> oFiltersToSave);
        
        int GetTrackHistoryCount();
        TrackHistoryItem GetOldestHistoryTrack();
        TrackHistoryItem GetMostRecentHistoryTrack();

        bool AddTrackToHistory(DLL_Track trackToAdd, DateTime timeListened);
        /// <summary>
        /// The two bulk overloads differ in input and result: history items return a long, while
        /// plain tracks return a bool and carry no listen time of their own.
        /// </summary>
        long AddTracksToHistory(List<TrackHistoryItem> tracksToAdd);
        bool AddTracksToHistory(List<DLL_Track> tracksToAdd);

        int GetTrackHistoryId(DLL_Track trackToFind);
        bool RemoveTrackFromHistoryById(int trackHistoryId);
        bool TrackInHistory(DLL_Track trackToFind);
        bool CleanUpTrackHistory(DateTime beforeDate);

        List<TrackHistoryItem> LoadTrackHistoryTitles();
        Queue<RawTrackHistoryArtist> LoadTrackHistoryArtists();

        bool ClearTrackHistory();
    }
}
