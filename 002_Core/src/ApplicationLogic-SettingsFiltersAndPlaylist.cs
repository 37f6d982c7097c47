/*
 * Exposes the application's filter, datasource, preference, playlist and shortlist operations,
 * mostly as thin calls onto _filterManager, _datasourceManager, _playlistManager and
 * _shortlistManager plus the shared _appSettings object. Preference setters write into
 * _appSettings; only some of them call SaveApplicationSettings, and datasource preferences go
 * through SetDatasourceUserSettings, which also records the change for auto sync. The fast-listen
 * remaining-time estimate multiplies an average preview length taken from the settings by the
 * unlistened count less the tracks the skip rules would pass over. That skip count is cached on
 * the playlist manager and recomputed when its valid flag is cleared. Foreground jobs share
 * _foregroundJobProgress and _foregoundJobProgressBarStep, which the starting method resets and
 * the progress callbacks add to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using APICommon;
using APICommon.Common;
using Core;
using Core.MediaPlayer;
using Core.Notifications;
using APICommon.TrackComparison;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region "Progress Event methods"
        /// <summary>
        /// Progress callback for storage migration; it relies on the caller having set
        /// _foregoundJobProgressBarStep and reset _foregroundJobProgress beforehand, and it shares
        /// both fields with MarkPlaylistListenedProgressUpdate.
        /// </summary>
        public void MigrateStorageProgressUpdate(int stepsCompleted)
        {
            // Progress builds up as a double and is truncated only for display, so fractional
            // steps are not lost. With a step of 2.5 and 3 steps completed it adds 7.5, so 40
            // steps in all reach 100.
            _foregroundJobProgress += _foregoundJobProgressBarStep * stepsCompleted;
            BackgroundJobManager.UpdateGUIForJobState("Migrating..", (int)_foregroundJobProgress, false);
        }

        /// <summary>
        /// Does nothing when no handler is subscribed; the null check avoids a
        /// NullReferenceException on an empty event.
        /// </summary>
        internal void RaiseSearchTracksProgressEvent(int progress, int newTrackCount)
        {
            if (SearchTracksProgressEvent != null)
            {
                SearchTracksProgressEvent(progress, newTrackCount);
            }
        }

        /// <summary>
        /// Static, so it can be raised without an ApplicationLogic instance; like the other raisers
        /// here it is a no-op without subscribers.
        /// </summary>
        internal static void RaiseUpdateJobLabelEvent(string message)
        {
            if (UpdateJobLabelEvent != null)
            {
                UpdateJobLabelEvent(message);
            }
        }
        #endregion


        #region "Bind methods"
        /// <summary>
        /// Each call adds the handlers again, so binding the same handlers twice makes every filter
        /// event invoke them twice.
        /// </summary>
        public void BindGUIFilterHandlers(FilterManager.FilterStartEventHandler filterStartHandler,
            FilterManager.FilterProgressEventHandler filterProgressHandler,
            FilterManager.FilterFinishedEventHandler filterFinishedHandler)
        {
            _filterManager.FilterStartEvent += filterStartHandler;
            _filterManager.FilterProgressEvent += filterProgressHandler;
            _filterManager.FilterFinishedEvent += filterFinishedHandler;
        }
        #endregion


        #region "public FilterManager methods"

        public DLL_Settings GetApplicationSettings()
        {
            return _appSettings;
        }

        public List<TrackFilter> GetFilters()
        {
            return _filterManager.GetFilters();
        }

        public void RemoveAllFilters(bool recordForAutoSync = true)
        {
            _filterManager.RemoveFilters(recordForAutoSync);
        }

        /// <summary>
        /// Persists only when the manager accepts the filter; a refusal is treated as the filter
        /// limit having been reached, and the user is shown the error message.
        /// </summary>
        public bool AddFilter(TrackFilter filterToAdd)
        {
            if (_filterManager.AddFilter(filterToAdd, true))
            {
                _filterManager.Persist();
                return true;
            }
            else
            {
                RaiseMaxFiltersReachedMessage();
                return false;
            }
        }

        private void RaiseMaxFiltersReachedMessage()
        {
            // The text reports MaxFilters as the limit.
            RaiseShowMessageEvent("Filters", "Can't add any more filters, the maximum of " + MaxFilters + " has been reached", MessageType.Error, MessageButtons.Ok);
        }

        /// <summary>
        /// Room is checked for the whole batch before anything is added, so at this level either
        /// every filter in the list is added and persisted or none is.
        /// </summary>
        public void AddFilters(List<TrackFilter> filtersToAdd)
        {
            LogWriter.Debug(string.Format("AddFilters Count[{0}]", filtersToAdd.Count));
            if (_filterManager.IsRoomForNewFilters(filtersToAdd.Count))
            {
                _filterManager.AddFilters(filtersToAdd, true);
                _filterManager.Persist();
            }
            else
            {
                RaiseMaxFiltersReachedMessage();
            }
        }

        /// <summary>
        /// Persists straight after removal, as the add methods do, so the stored filter set follows
        /// the in-memory one.
        /// </summary>
        public void RemoveFilters(List<TrackFilter> filtersToRemove)
        {
            _filterManager.RemoveFilters(filtersToRemove, true);
            _filterManager.Persist();
        }
        #endregion



        #region "public Datasource methods"

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetSupressedGenresState()
        {
            return _datasourceManager.GetSupressedGenres();
        }
        /// <summary>
        /// Wraps both dictionaries in one DatasourceUserSettings object, applies it to the
        /// datasource manager and then hands the same object to auto sync, so the stored state and
        /// the recorded change match.
        /// </summary>
        public void SetDatasourceUserSettings(SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings, SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenresStates)
        {
            var newSettings = new DatasourceUserSettings()
            {
                DatasourceSettings = datasourceSettings,
                SuppressedGenres = supressedGenresStates,
            };
            _datasourceManager.SetDatasourceUserSettings(newSettings);
            AutoSync.AutoSyncManager.RecordDatasourceUserSettingsChanged(newSettings);
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetDatasourceSettings()
        {
            return _datasourceManager.GetDatasourceSettings();
        }

        /// <summary>
        /// Maps each datasource name to its display label, ordered by name; SortedDictionary.Add
        /// throws ArgumentException if two datasources report the same name.
        /// </summary>
        public SortedDictionary<string, string> GetAvailableDatasourceNames()
        {
            SortedDictionary<string, string> availableDatasources = new SortedDictionary<string, string>();
            List<TrackDatasource> registeredDatasources = _datasourceManager.GetRegisteredDatasourcesForGetLatest();

            foreach (TrackDatasource datasource in registeredDatasources)
            {
                availableDatasources.Add(datasource.GetName(), datasource.GetLabel());
            }
            return availableDatasources;
        }

        /// <summary>
        /// Names with no registered datasource are skipped. Genre keys are normalised before
        /// deduplication, so two datasources whose raw keys normalise to the same value contribute
        /// one entry; the result is sorted.
        /// </summary>
        public List<string> GetAvailableGenresForSpecifiedDatasources(List<string> datasourceNames)
        {
            List<string> availableGenres = new List<string>();
            foreach (string datasourceName in datasourceNames)
            {
                TrackDatasource ds = _datasourceManager.GetRegisteredDatasourceByName(datasourceName);
                if (ds != null)
                {
                    Dictionary<string, string> dsGenres = ds.GetAllGenres();

                    foreach (KeyValuePair<string,string> genre in dsGenres)
                    {
                        string normalisedGenreKey = GenreManager.GetNormalisedGenreKey(genre.Key);
                        if (!availableGenres.Contains(normalisedGenreKey))
                        {
                            availableGenres.Add(normalisedGenreKey);
                        }
                    }
                }
            }
            availableGenres.Sort();
            return availableGenres;
        }

        /// <summary>
        /// Unlike the method above, keys stay raw and are not normalised; when several datasources
        /// report the same key, the first datasource's value is kept.
        /// </summary>
        internal Dictionary<string,string> GetAvailableGenreDataForAllDatasources()
        {
            Dictionary<string, string> availableGenres = new Dictionary<string, string>();
            foreach (TrackDatasource ds in _datasourceManager.GetAllRegisteredDatasources())
            {
                if (ds != null)
                {
                    Dictionary<string, string> dsGenres = ds.GetAllGenres();

                    foreach (KeyValuePair<string, string> genre in dsGenres)
                    {
                        if (!availableGenres.ContainsKey(genre.Key))
                        {
                            availableGenres.Add(genre.Key, genre.Value);
                        }
                    }
                }
            }
            
            return availableGenres;
        }

        /// <summary>
        /// Datasources with no active genres are left out, so an empty result means no enabled
        /// datasource has a genre selected.
        /// </summary>
        public SortedDictionary<string, List<string>> GetSelectedDatasourcesAndGenres()
        {
            SortedDictionary<string, List<string>> dsNamesAndGenres = new SortedDictionary<string, List<string>>();
            List<TrackDatasource> registeredEnabledDatasources = _datasourceManager.GetRegisteredDatasourcesForGetLatest();
            foreach (TrackDatasource datasource in registeredEnabledDatasources)
            {
                List<string> selectedGenres = datasource.GetActiveGenres();
                if (selectedGenres.Count > 0)
                {
                    dsNamesAndGenres.Add(datasource.GetName(), selectedGenres);
                }
            }
            return dsNamesAndGenres;
       }

        #endregion


        #region "user preference methods"

        /// <summary>
        /// The "Month" entry takes its day count from OptimiseAppEveryNoOfDays rather than a
        /// literal.
        /// </summary>
        public Dictionary<string, TimeSpan> GetInitialFetchTimespanOptions()
        {
            return new Dictionary<string, TimeSpan>()
            {
                {"Day", new TimeSpan(1, 0, 0, 0)},
                {"4 Days", new TimeSpan(4, 0, 0, 0)},
                {"Week", new TimeSpan(7, 0, 0, 0)},
                {"2 Weeks", new TimeSpan(14, 0, 0, 0)},
                {"Month", new TimeSpan(OptimiseAppEveryNoOfDays, 0, 0, 0)},
            };
        }
        /// <summary>
        /// Display text maps to the values that SetPreferredMusicFormat compares against.
        /// </summary>
        public Dictionary<string, string> GetRecordingQualityOptions()
        {
            return new Dictionary<string, string>()
            {
                {"Lossy (mp3)", "lossy"},
                {"Lossless (aiff wav)", "lossless"}
            };
        }

        /// <summary>
        /// Builds, for every registered datasource and each of its genres, a flag that becomes the
        /// suppressed-genre state: true when the datasource or the genre is not preferred, false
        /// when both are. It then sets the search and price-recheck switches of each datasource and
        /// saves both through SetDatasourceUserSettings.
        /// </summary>
        public void SetPreferredDatasourceGenres(List<string> preferredDatasourceNames, List<string> preferredGenreNames)
        {
            LogWriter.Debug("Setting PreferredDatasourceGenres");
            // The incoming genre names are normalised, while the datasource keys compared against
            // below are raw, so they are denormalised first.
            List<string> preferredGenreDenormalisedNames = GenreManager.GetDenormalisedGenreList(preferredGenreNames);

            SerializableDictionary<string, SerializableDictionary<string, bool>> selectedGenreData = new SerializableDictionary<string, SerializableDictionary<string, bool>>();

            foreach (TrackDatasource ds in this._datasourceManager.GetAllRegisteredDatasources())
            {
                string dsName = ds.GetName();
                foreach (var genre in ds.GetAllGenres())
                {
                    string genreName = genre.Key;
                    if (!selectedGenreData.ContainsKey(dsName))
                    {
                        selectedGenreData.Add(dsName, new SerializableDictionary<string, bool>());
                    }
                    // Removing before Add means a second registered datasource with the same name
                    // overwrites the entry rather than making Add throw on a duplicate key.
                    if (selectedGenreData[dsName].ContainsKey(genreName))
                    {
                        selectedGenreData[dsName].Remove(genreName);

                    }
                    // Example: preferred datasources ["A"] and preferred genres containing
                    // "house". Genre "house" on A gets false (kept); "techno" on A and "house" on
                    // datasource B both get true (suppressed).
                    if (!preferredDatasourceNames.Contains(dsName) || !preferredGenreDenormalisedNames.Contains(genreName))
                    {
                        selectedGenreData[dsName].Add(genreName, true);
                    }
                    else
                    {
                        selectedGenreData[dsName].Add(genreName, false);
                    }
                }
            }
            
            // The returned settings are edited in place below and then passed back whole, so
            // switches for other keys are carried over unchanged.
            SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings = _datasourceManager.GetDatasourceSettings();

            foreach (string dsName in _datasourceManager.GetAllRegisteredDatasources().Select(d => d.GetName()))
            {
                LogWriter.Debug(string.Format("Setting  UseWhenSearching and UseWhenRecheckingPrices for [{0}]", dsName));
                var ds = _datasourceManager.GetRegisteredDatasourceByName(dsName);
                if (ds != null)
                {
                    if (!datasourceSettings.ContainsKey(dsName))
                    {
                        datasourceSettings[dsName] = new SerializableDictionary<string, bool>();
                    }
                    // The SerializableDictionary stored under dsName is used through its
                    // Dictionary type, so writes here land in datasourceSettings.
                    Dictionary<string, bool> thisDsSetting = datasourceSettings[dsName];
                    // A datasource is switched on for searching only if it both can search and is
                    // preferred; it is switched off otherwise, including when it was on before.
                    thisDsSetting["UseWhenSearching"] = ds.CanSearch && preferredDatasourceNames.Contains(dsName);
                    thisDsSetting["UseWhenRecheckingPrices"] = ds.CanRecheckPrices && preferredDatasourceNames.Contains(dsName);
                }
                else
                {
                    LogWriter.Error(string.Format("Couldn't get datasource object for [{0}]", dsName));
                }
            }
            SetDatasourceUserSettings(datasourceSettings, selectedGenreData);
        }

        /// <summary>
        /// Anything other than exactly "lossy" (case-sensitive) counts as lossless, including
        /// "lossless" from GetRecordingQualityOptions.
        /// </summary>
        public void SetPreferredMusicFormat(string format)
        {
            _appSettings.bPreferredFormatIsLossless = !format.Equals("lossy");
            SaveApplicationSettings();
        }

        /// <summary>
        /// Stores the timespan, clears the datasources' last fetch times, sets the default fetch
        /// days and then saves the settings.
        /// </summary>
        public void SetPreferredFetchTimespan(TimeSpan timespan)
        {
            _appSettings.DefaultFetchTimespan = timespan;
            // Only whole days are kept: 36 hours gives TotalDays 1.5, which is passed on as 1.
            var fetchDays = (int)_appSettings.DefaultFetchTimespan.TotalDays; 
            LogWriter.Debug("Setting initial fetch days to Days[" + fetchDays + "]");
            _datasourceManager.ClearLastFetchTimes();
            _datasourceManager.SetDefaultFetchDays(fetchDays);
            SaveApplicationSettings();
        }
        #endregion


        #region "public Media Player methods"

        /// <summary>
        /// Recomputes the skip count with the current _appSettings; the buffer's valid flag is left
        /// as it is.
        /// </summary>
        public void RecalculatePlaylistSkipBuffer()
        {
            _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(_appSettings));
        }

        /// <summary>
        /// Walks forward from the playlist cursor, counting the tracks that the same-artist and
        /// same-track-mix rules would skip. It returns 0 at once when neither rule is on or the
        /// cursor is at or past the end.
        /// </summary>
        private int GetNumberOfTracksWhichWouldBeSkipped(DLL_Settings appSettingsToUse)
        {
            int trackSkips = 0;
            DLL_Track lastTrack = null;
            int tempCursor = _playlistManager.GetCursorPosition();

            // Each outer pass first skips any run that follows the last kept track, then takes the
            // next track as kept. Example with only same-artist on and tracks [A by X, B by X, C
            // by Y] from the cursor: pass 1 keeps A; pass 2 skips B (count 1) and keeps C; the
            // result is 1.
            while ((appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack || appSettingsToUse.bMediaPlayerSkipTracksBySameArtist) && tempCursor < _playlistManager.GetTrackList().Count)
            {
                // lastTrack is updated to each skipped track, so a chain such as X, X, X counts
                // two skips and not just one.
                while (lastTrack != null && tempCursor < _playlistManager.GetTrackList().Count && appSettingsToUse.bMediaPlayerSkipTracksBySameArtist
                    && (_playlistManager.GetTrackAtPosition(tempCursor).Artist.Equals(lastTrack.Artist)))
                {
                    lastTrack = _playlistManager.GetTrackAtPosition(tempCursor);
                    tempCursor += 1;
                    trackSkips++;
                }

                // Runs after the artist loop, so a track reached once a run of mixes ends is not
                // checked against the artist rule in this pass; the next line takes it as kept.
                while (lastTrack != null && tempCursor < _playlistManager.GetTrackList().Count && appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack && StringHelper.TrackNamesWithoutMixMatch(lastTrack, _playlistManager.GetTrackAtPosition(tempCursor)))
                {
                    lastTrack = _playlistManager.GetTrackAtPosition(tempCursor);
                    tempCursor += 1;
                    trackSkips++;
                }

                // The track at the new position becomes the reference for the next pass's
                // comparisons.
                lastTrack = _playlistManager.GetTrackAtPosition(tempCursor);
                tempCursor += 1;
            }
            return trackSkips;
        }

      
        #endregion
        #region "More By Menu methods"
        /// <summary>
        /// Copies the chart entries into a List&lt;object&gt;.
        /// </summary>
        public List<object> GetDJChartOptions(List<string> genres)
        {
            List<object> djCharts = new List<object>();

            djCharts.AddRange(ApiUtils.GetDJChartData(genres));
            return djCharts;
        }


        /// <summary>
        /// Artist variant of the "get more by" lookup, tied to this application instance.
        /// </summary>
        public List<UserShortlistedTrackActionData> GetMoreByArtistOptions(string dataSource)
        {
            return ApiUtils.GetUserTrackActionData("Artist", dataSource, ApplicationInstanceId);
        }

        /// <summary>
        /// Groups shortlisted track actions by artist or publishing label, matching keys without
        /// regard to case. Each group collects distinct tracks and its latest shortlist date, and
        /// the groups are returned sorted by track count or by most recent date, largest first.
        /// </summary>
        public static List<UserShortlistedActionSummary> BuildOrderedShortlistedActionSummaryList(IEnumerable<UserShortlistedTrackActionData> shortlistedTrackActions, string getMoreByType, string orderBy)
        {
            Dictionary<string, UserShortlistedActionSummary> shortlistedActionDict = new Dictionary<string, UserShortlistedActionSummary>();

            foreach (var trackAction in shortlistedTrackActions)
            {
                string actionKey;
                switch (getMoreByType)
                {
                    case "Artist":
                        actionKey = trackAction.ShortlistedTrack.Artist;
                        break;
                    case "PublishingLabel":
                        actionKey = trackAction.ShortlistedTrack.PublishingLabel;
                        break;
                    default:
                        // Any type other than "Artist" or "PublishingLabel" throws on the first
                        // action; an empty input never reaches this switch and returns an empty
                        // list.
                        throw new NotImplementedException("Unrecognised GetMoreBy options type");
                }
                if (getMoreByType.Equals("PublishingLabel"))
                {
                    // Placeholder labels for direct-from-artist and empty labels are dropped so
                    // they never form a group.
                    List<string> ignorePublishingLabels = new List<string>() { DirectFromArtistLabel, EmptyPublishingLabelLabel };
                    if (ignorePublishingLabels.Contains(actionKey))
                    {
                        continue;
                    }
                }

                if (!String.IsNullOrEmpty(actionKey))
                {
                    UserShortlistedActionSummary actionSummary;
                    string existingMatch = null;
                    // A linear search with ToLower gives case-insensitive grouping while keeping
                    // the spelling of the first action seen as the key. Example: "DJ X", "dj x"
                    // and "DJ Y" give two groups, "DJ X" with two tracks and "DJ Y" with one.
                    foreach (string key in shortlistedActionDict.Keys)
                    {
                        if (key.ToLower().Equals(actionKey.ToLower()))
                        {
                            existingMatch = key;
                            break;
                        }
                    }
                    if (String.IsNullOrEmpty(existingMatch))
                    {
                        actionSummary = new UserShortlistedActionSummary();
                        actionSummary.Key = actionKey;
                        actionSummary.MostRecent = trackAction.DateShortlisted;
                        actionSummary.Tracks = new List<DLL_Track>();
                        shortlistedActionDict.Add(actionKey, actionSummary);
                    }
                    else
                    {
                        actionSummary = shortlistedActionDict[existingMatch];
                    }

                    // A track already in the group is only logged; it adds no track and does not
                    // change the group's latest date.
                    if (!TrackComparisonManager.IsTrackInList(actionSummary.Tracks, trackAction.ShortlistedTrack))
                    {
                        actionSummary.UpdateMostRecent(trackAction.DateShortlisted);
                        actionSummary.Tracks.Add(trackAction.ShortlistedTrack);
                    }
                    else
                    {
                        LogWriter.Debug("Duplicate track [" + trackAction.ShortlistedTrack.DumpTrackData(false) + "] ignored for GetMoreBy [" + getMoreByType + "]");
                    }
                }
            }
            var actionSummaryList = shortlistedActionDict.Values.ToList();

            // Any orderBy value other than "count" sorts by MostRecent. OrderByDescending is
            // stable, so ties keep the order in which their groups were first seen.
            if (orderBy.Equals("count"))
            {
                actionSummaryList = actionSummaryList.OrderByDescending(o => o.Count).ToList();
            }
            else
            {
                actionSummaryList = actionSummaryList.OrderByDescending(o => o.MostRecent).ToList();
            }


            return actionSummaryList;
        }

        public List<UserShortlistedTrackActionData> GetMoreByPublishingLabelOptions(string dataSource)
        {
            return ApiUtils.GetUserTrackActionData("PublishingLabel", dataSource, ApplicationInstanceId);
        }
        #endregion

        /// <summary>
        /// Default path: uses the saved settings and the cached skip count.
        /// </summary>
        public string GetRemainingTimeString(bool fastListen)
        {
            return GetRemainingTimeString(fastListen, _appSettings, true);
        }
        
        /// <summary>
        /// Clearing the flag makes the next buffered GetRemainingTimeString call recompute and
        /// re-cache the skip count.
        /// </summary>
        public void InvalidateFastListenSkipCountBuffer()
        {
            _playlistManager.TrackSkipBufferValid = false;
        }

        /// <summary>
        /// Estimate = average track seconds × (unlistened count − tracks that would be skipped).
        /// When fastListen is off, no skips are subtracted and the playlist's average normal
        /// preview length is used.
        /// </summary>
        public string GetRemainingTimeString(bool fastListen, DLL_Settings appSettingsToUse, bool usePlaylistSkipBuffer)
        {
            double averageTrackLengthSeconds = _playlistManager.AverageNormalPreviewSeconds;
            if (fastListen)
            {
                averageTrackLengthSeconds = GetAverageFastListenTrackLength(appSettingsToUse);
            }

            int skipCount = 0;
            // With the buffer enabled, the skip count is recomputed only when the cache is
            // invalid, and then marked valid; without it, the count is computed fresh each time.
            if (fastListen && usePlaylistSkipBuffer)
            {
                if (!_playlistManager.TrackSkipBufferValid)
                {
                    _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse));
                    _playlistManager.TrackSkipBufferValid = true;
                }
                skipCount = _playlistManager.GetTrackSkipBufferCount();
            }
            else if (fastListen)
            {
                skipCount = GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse);
            }

            // Example: 30 s average, 100 unlistened, 10 skips gives 2700 s, shown as "~45 mins 0
            // secs"; 4000 s gives "~1 hrs 6 mins 40 secs".
            TimeSpan t = TimeSpan.FromSeconds(averageTrackLengthSeconds * (GetPlaylistUnlistenedTrackCount() - skipCount));
            string remainingTimeString = "~";
            // Days and hours appear only when positive, but minutes and seconds always do, so an
            // exact 7200 s reads "~2 hrs 0 mins 0 secs".
            if (t.Days > 0)
            {
                remainingTimeString = remainingTimeString + t.Days.ToString() + " days ";
            }
            if (t.Hours > 0)
            {
                remainingTimeString = remainingTimeString + t.Hours.ToString() + " hrs ";
            }
            // A negative total with a non-zero minute or second part retries once with a freshly
            // computed skip count, and if the total is still negative it returns "0 mins 0 secs"
            // without the "~". A negative whole number of hours, such as −3600 s, has zero minutes
            // and seconds, passes this check and yields "~0 mins 0 secs".
            if (t.Minutes < 0 || t.Seconds < 0)
            {
                if (usePlaylistSkipBuffer)
                {
                    return GetRemainingTimeString(fastListen, appSettingsToUse, false);
                }
                else
                {
                    return "0 mins 0 secs";
                }
            }
            
            return remainingTimeString + t.Minutes.ToString() + " mins " + t.Seconds.ToString() + " secs";
        }

        /// <summary>
        /// Integer arithmetic: a skip percent of 30 gives 90/30 + 1 = 4, so 10 preview seconds give
        /// 40; a percent of 20 gives 90/20 = 4, plus 1 = 5.
        /// </summary>
        public int GetAverageFastListenTrackLength(DLL_Settings appSettingsToUse)
        { 
            int skipsPerTrack = ((90 / appSettingsToUse.iFastPreviewSkipPercent) + 1);

            return appSettingsToUse.iFastPreviewSeconds * skipsPerTrack;
        }

        public bool HasApplicationRunBefore()
        {
            return _appSettings.bApplicationHasRunBefore;
        }

        public void SetApplicationRunBefore(bool hasRun)
        {
            // Only updates _appSettings; no SaveApplicationSettings call follows, unlike
            // SetPreferredMusicFormat.
            _appSettings.bApplicationHasRunBefore = hasRun;
        }

        public int GetPlayerButtonSkipAmount()
        {
            return _appSettings.iPlayerSkipPercent;
        }

        public void SetPlayerButtonSkipAmount(int skipPercent)
        {
            _appSettings.iPlayerSkipPercent = skipPercent;
        }

        public void SetFastListenSkipAmount(int skipPercent)
        {
            // Changing this or the other fast-listen settings below does not clear the cached skip
            // count.
            _appSettings.iFastPreviewSkipPercent = skipPercent;
        }

        public int GetFastListenSkipDelay()
        {
            return _appSettings.iFastPreviewSeconds;
        }

        public void SetFastListenSkipDelay(int delaySeconds)
        {
            _appSettings.iFastPreviewSeconds = delaySeconds;
        }

        public void SetFastListenSkipTracksBySameArtist(bool doSkip)
        {
            _appSettings.bMediaPlayerSkipTracksBySameArtist = doSkip;
        }

        public void SetFastListenSkipMixesOfSameTrack(bool doSkip)
        {
            _appSettings.bMediaPlayerSkipMixesOfSameTrack = doSkip;
        }

        /// <summary>
        /// Tracks in both lists are counted twice here; GetCombinedNonPreloadedTracksCount counts
        /// them once.
        /// </summary>
        public int GetTotalNonPreloadedTracks()
        {
            return _playlistManager.GetNonPreloadedTracks().Count + _shortlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetPlaylistNonPreloadedTracksCount()
        {
            return _playlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetShortlistNonPreloadedTracksCount()
        {
            return _shortlistManager.GetNonPreloadedTracks().Count;
        }

        /// <summary>
        /// Unions the two lists using List.Contains equality. Example: 3 playlist and 2 shortlist
        /// tracks with one shared give 4 here against 5 from GetTotalNonPreloadedTracks.
        /// </summary>
        public int GetCombinedNonPreloadedTracksCount()
        {
            var combinedTrackList = new List<DLL_Track>();
            combinedTrackList.AddRange(_playlistManager.GetNonPreloadedTracks());
            // Iterates over an array copy of the shortlist result rather than the returned list
            // itself.
            foreach (DLL_Track preloadTrack in _shortlistManager.GetNonPreloadedTracks().ToArray())
            {
                if (!combinedTrackList.Contains(preloadTrack))
                {
                    combinedTrackList.Add(preloadTrack);
                }
            }
            return combinedTrackList.Count;
        }

        public void SortTracklists()
        {
            LoadTrackListData();
        }

        /// <summary>
        /// The key is stored in the settings before the reload, so the reload uses it.
        /// </summary>
        public void SortTracklistsBy(string key)
        {
            _appSettings.sSortKey = key;
            LoadTrackListData();
        } 

        /// <summary>
        /// Same pattern as SortTracklistsBy, for the sort direction.
        /// </summary>
        public void SortTracklistsByOrder(string order)
        {
            _appSettings.sSortOrder = order;
            LoadTrackListData();
        }


        public AutoSync.AutoSyncResult GetLastAutoSyncResult()
        {
            // Never returns null; a new empty result stands in when no auto sync has run.
            return AutoSync.AutoSyncManager.LastAutoSyncResult ?? new AutoSync.AutoSyncResult();
        }

        public void ShowOnlyTracksOfTypeOnTracklists(string type)
        {
            LoadTrackListData();
        }

        #region "Playlist methods"

        /// <summary>
        /// The playlist-changed event is raised whatever the push result, and the caller receives
        /// that result.
        /// </summary>
        public PushTracksToListResult AddOrUpdateTracksToPlaylist(List<DLL_Track> tracksToAdd, bool recordForAutoSync)
        {
            var pushTracksToListResult = _playlistManager.PushTracksToList(tracksToAdd, recordForAutoSync);
            RaisePlaylistChangedEvent();
            return pushTracksToListResult;
        }

        public List<DLL_Track> GetPlaylistArray()
        {
            return _playlistManager.GetTrackList();
        }

        public List<DLL_Track> GetShortlistArray()
        {
            return _shortlistManager.GetTrackList();
        }

        public DLL_Track GetCurrentPlaylistTrack()
        {
            return _playlistManager.GetPlayingTrack();
        }

        public int GetPlaylistCursor()
        {
            return _playlistManager.GetCursorPosition();
        }
        public DLL_Track GetCurrentShortlistTrack()
        {
            return _shortlistManager.GetPlayingTrack();
        }

        public int GetShortlistCursor()
        {
            return _shortlistManager.GetCursorPosition();
        }

        public List<int> GetPlaylistTrackItemsToRedraw()
        {
            return _playlistManager.GetTrackListItemsToRedraw();
        }

        public List<int> GetShortlistTrackItemsToRedraw()
        {
            return _shortlistManager.GetTrackListItemsToRedraw();
        }

        public string GetRemainingPlaylistTimeString()
        {
           return GetRemainingTimeString(IsFastListenEnabled());
        }

        public int GetPlaylistUnlistenedTrackCount()
        {
            return _playlistManager.GetUnlistenedCount();
        }

        public int GetPlaylistTrackCount()
        {
            return _playlistManager.GetTrackList().Count;
        }

        public int GetShortlistTrackCount()
        {
            return _shortlistManager.GetTrackList().Count;
        }
        
        public void ResetPlaylistCursor()
        {
            _playlistManager.ResetCursor();
        }

        /// <summary>
        /// Returns false without changing anything while a background job is processing. Otherwise
        /// playback stops and the cursor resets before listened tracks are removed; preview files
        /// of the removed tracks are then cleaned up, and the skip count is recomputed for the
        /// changed list and cursor.
        /// </summary>
        public bool ClearListenedPlaylistTracks()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                StopPlaylistPlaying();
                ResetPlaylistCursor();
                List<DLL_Track> tracksRemoved = _playlistManager.ClearListenedTracks();
                CleanupOldPreloads(tracksRemoved, TrackListType.Playlist);
                RecalculatePlaylistSkipBuffer();

                return true;
            }
            return false;
        }


        /// <summary>
        /// Deletes preloaded preview files of the given tracks unless the other list still holds
        /// the track, since the two lists can share a file.
        /// </summary>
        private void CleanupOldPreloads(List<DLL_Track> tracksToClean, TrackListType sourceTrackList)
        {
            int cleanedCount = 0;
            foreach (DLL_Track trackInListToClean in tracksToClean)
            {
                bool isTrackInAnotherList = sourceTrackList.Equals(TrackListType.Playlist) ? _shortlistManager.IsTrackInList(trackInListToClean) : _playlistManager.IsTrackInList(trackInListToClean);
                if (!isTrackInAnotherList)
                {
                    // An UnauthorizedAccessException is logged and the loop continues with the
                    // next track; any other exception propagates and stops the cleanup.
                    try
                    {
                        trackInListToClean.CleanupPreloadedPreviewFile();
                        cleanedCount++;
                    }
                    catch (UnauthorizedAccessException unAuthEx)
                    {
                        LogWriter.Error("Failed cleaning up preloaded preview file [" + trackInListToClean.PreloadedPreviewURL + "] " + ErrorHandler.ExtractExceptionInfo(unAuthEx, false));
                    }
                }
            }
            // The summary is logged at warning level whether or not every file was cleaned.
            LogWriter.Warn(string.Format("sourceTrackList[{0}] tracksToClean[{1}] cleanedCount[{2}]", sourceTrackList, tracksToClean.Count, cleanedCount));
        }

        /// <summary>
        /// A null track is logged and otherwise ignored; a track that is not null is marked, and a
        /// per-track update event follows.
        /// </summary>
        public void MarkPlaylistTrackAsListened(DLL_Track trackToMark, bool recordForAutoSync, DateTime timeListened)
        {
            LogWriter.Debug(string.Format("Marking track listened Artist[{0}] Title[{1}] RecordForAutoSync[{2}]", trackToMark != null ? trackToMark.Artist : null, trackToMark != null ? trackToMark.Title : null, recordForAutoSync));
            if (trackToMark != null)
            {
                _playlistManager.MarkTrackListened(trackToMark, true, recordForAutoSync, timeListened);
                RaiseTrackUpdatedEvent(trackToMark, TrackListType.Playlist);
            }
            LogWriter.Debug("Finished marking track listened");
        }
        public void MarkPlaylistTrackAsNotListened(DLL_Track trackToMark, bool recordForAutoSync)
        {
            if (trackToMark != null)
            {
                MarkPlaylistTracksAsNotListened(new List<DLL_Track>() { trackToMark }, recordForAutoSync);
            }
        }


        /// <summary>
        /// Only tracks that are currently listened are changed and counted; a null or empty list
        /// does nothing. The list-changed event and the notification fire once, and only if at
        /// least one track changed.
        /// </summary>
        public void MarkPlaylistTracksAsNotListened(List<DLL_Track> tracksToMark, bool recordForAutoSync)
        {
            if (tracksToMark != null && tracksToMark.Count > 0)
            {
                int markedCount = 0;
                foreach (DLL_Track track in tracksToMark)
                {
                    if (track.Listened)
                    {
                        markedCount++;
                        _playlistManager.MarkTrackNotListened(track, true, recordForAutoSync);
                        RaiseTrackUpdatedEvent(track, TrackListType.Playlist);
                    }
                }
                if (markedCount > 0)
                {
                    RaisePlaylistChangedEvent();
                    RaiseShowNotificationMessageEvent(NotificationMessageType.General,
                        string.Format("{0} tracks marked as not listened", markedCount));
                }
            }
        }


        /// <summary>
        /// Returns false while a background job is processing. Otherwise it resets the shared
        /// progress and subscribes the progress callback to bulk-operation progress before marking
        /// all tracks listened, then clears the job display and redraws the playlist.
        /// </summary>
        public bool MarkAllPlaylistListened(bool recordForAutoSync)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.UpdateGUIForJobState("Marking playlist listened..", 0, false);
                _foregroundJobProgress = 0;
                // Each track's share of a 0–100 bar: 50 unlistened tracks give a step of 2.0.
                _foregoundJobProgressBarStep = 100.0 / _playlistManager.GetUnlistenedCount();
                _dataAccessManager.BulkOperationProgressEvent += MarkPlaylistListenedProgressUpdate;
                _playlistManager.MarkAllAsListened(recordForAutoSync);
                BackgroundJobManager.UpdateGUIForJobState("", 0, false);
                RaiseRedrawPlaylistUIEvent();
                
                return true;
            }
            return false;
        }

        private void MarkPlaylistListenedProgressUpdate(int numberOfTracksAdded, string message)
        {
            _foregroundJobProgress += _foregoundJobProgressBarStep * numberOfTracksAdded;
            BackgroundJobManager.UpdateGUIForJobState("Marking playlist listened..", (int)_foregroundJobProgress, false);
        }

        /// <summary>
        /// Always returns true; the removal itself goes through RemoveTracksFromPlaylist with the
        /// current track list, after playback has stopped.
        /// </summary>
        public bool ClearPlaylist(bool recordForAutoSync, bool executeInBackground)
        {
            StopPlaylistPlaying();
            var playlistTracks = GetPlaylistArray();
            this.RemoveTracksFromPlaylist(playlistTracks, false, recordForAutoSync, executeInBackground, true);

            return true;
        }

        private void RaiseTracklistClearedEvent(TrackListType listType)
        {
            if (TrackListClearedEvent != null)
            {
                TrackListClearedEvent(this, listType);
            }
        }

        /// <summary>
        /// Removes every shortlist track, then raises the cleared event; it returns true.
        /// </summary>
        public bool ClearShortlist(bool recordForAutoSync)
        {

            List<DLL_Track> tracksRemoved = GetShortlistArray();
            this.RemoveTracksFromShortlist(tracksRemoved, false, recordForAutoSync);

            RaiseTracklistClearedEvent(TrackListType.Shortlist);

            return true;
        }

        #endregion


        #region "playing on Playlist"

        public void StopPlaylistPlaying()
        {
            _playlistManager.StopPlaying();
        }

        /// <summary>
        /// _trackFailedToPlay holds the inverse of PlayFromCursor's success; the streaming setting
        /// is passed through from _appSettings.
        /// </summary>
        public void PlayPlaylistFromCursor()
        {
            _trackFailedToPlay = !_playlistManager.PlayFromCursor(_appSettings.DontStreamPlayback);
        }

        public void BindPlaylistMediaPlayer(IMediaPlayer mediaPlayer)
        {
            _playlistManager.SetPlayer(mediaPlayer);
        }

        public IMediaPlayer GetPlaylistMediaPlayer()
        {
            return _playlistManager.GetPlayer();
        }
        #endregion


        #region "datasource methods"

        public List<TrackDatasource> GetAllDatasources()
        {
            return _datasourceManager.GetAllRegisteredDatasources();
        }

        public List<TrackDatasource> GetFindFriendlyDatasources()
        {
            return _datasourceManager.GetFindFriendlyRegisteredDatasources();
        }

        /// <summary>
        /// Labels come out in the order the manager returns the searchable datasources; the loop
        /// variable holds a datasource object, not a name.
        /// </summary>
        public List<string> GetDatasourceLabelsForSearching()
        {
            var dsLabels = new List<string>();
            foreach (TrackDatasource dsName in _datasourceManager.GetRegisteredDatasourcesForSearching())
            {
                dsLabels.Add(dsName.GetLabel());
            }
            return dsLabels;
        }

        #endregion



        #region "background methods"
        /// <summary>
        /// The completion event fires only when DownloadUpdate succeeded; a failed download ends
        /// the job instead.
        /// </summary>
        private void BackgroundDownloadUpdate()
        {
            if (!DownloadUpdate(UpdateManager.PackageUrl, _updateManager.UpdateTargetFileSystemPath))
            {
                // Sets the job display to "Failed" at 100 before FinishBackgroundJob is called.
                BackgroundJobManager.UpdateGUIForJobState("Failed", 100, false);
                FinishBackgroundJob();
            }
            else if (DownloadCompleteEvent != null)
            {
                DownloadCompleteEvent();
            }
        }
        #endregion
    }
}
