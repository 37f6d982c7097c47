/*
 * Moves legacy configuration-folder data into the database through a list of named steps, one per
 * legacy file found. Each step saves through the data access or track history manager and then
 * removes the file through the configuration helper. The list is rebuilt from the file checks on
 * every call, so counting steps, checking whether migration is required and migrating all look at
 * the files as they are at that moment. A caller can show progress by comparing
 * GetTotalMigrationSteps with the sum of the progress event values.
 */
using APICommon.Common;
using Core.DataAccess;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Core
{
    /// <summary>
    /// Moves the files earlier versions kept in the configuration folder (settings, filters, last
    /// fetch times, suppressed genres, listening history, playlist, shortlist) into the database and
    /// deletes each file once its data is stored. A file that fails to move stays for the next try.
    /// With none of the files present no migration is required.
    /// </summary>
    public class StorageMigrator
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// stepsCompleted is the number of steps finished since the last event; MigrateStorage
        /// always passes 1.
        /// </summary>
        public delegate void MigrationProgressEventHandler(int stepsCompleted);
        /// <summary>
        /// Raised after every migration step with the number of steps it completed (1).
        /// </summary>
        public event MigrationProgressEventHandler MigrationProgressEvent;

        /// <summary>
        /// Legacy files are checked, read and removed through _configHelper; their data goes to the
        /// database through _dataAccessManager or, for listening history, through
        /// _trackHistoryManager.
        /// </summary>
        private readonly ConfigurationHelper _configHelper;
        private readonly DataAccessManager _dataAccessManager;
        private readonly TrackHistoryManager _trackHistoryManager;
        private readonly TrackListManager _playlistManager;
        private readonly TrackListManager _shortlistManager;
        private readonly DatasourceManager _datasourceManager;

        public StorageMigrator(ConfigurationHelper configHelper, DataAccessManager dataAccessManager, TrackHistoryManager trackHistoryManager,
            TrackListManager playlistManager, TrackListManager shortlistManager, DatasourceManager datasourceManager)
        {
            _configHelper = configHelper;
            _dataAccessManager = dataAccessManager;
            _trackHistoryManager = trackHistoryManager;
            _playlistManager = playlistManager;
            _shortlistManager = shortlistManager;
            _datasourceManager = datasourceManager;
        }

        /// <summary>
        /// Checks the legacy files again on every call, so it turns false once every file has been
        /// migrated and removed.
        /// </summary>
        public bool MigrationRequired()
        {
            return GetTotalMigrationSteps() > 0;
        }

        /// <summary>
        /// One step per legacy file present.
        /// </summary>
        public int GetTotalMigrationSteps()
        {
            return GetSteps().Count;
        }

        public void MigrateStorage()
        {
            // GetSteps is called again here, so a file removed since GetTotalMigrationSteps was
            // called gets no step.
            foreach (var step in GetSteps())
            {
                try
                {
                    LogWriter.Info("Migrating [" + step.Key + "]");
                    step.Value();
                }
                catch (Exception ex)
                {
                    // A failing step is logged and the loop goes on to the next one; its legacy
                    // file is only removed inside the step, so a throwing step leaves the file for
                    // the next run.
                    LogWriter.Error("Failed migrating [" + step.Key + "]", ex);
                }

                // Raised for failed steps as well, so with three legacy files present a listener
                // gets three events totalling 3, matching GetTotalMigrationSteps.
                if (MigrationProgressEvent != null)
                {
                    MigrationProgressEvent(1);
                }
            }
        }

        /// <summary>
        /// Steps are listed in a fixed order (settings, filters, last fetch times, suppressed
        /// genres, history, playlist, shortlist); each lambda only runs when MigrateStorage invokes
        /// it.
        /// </summary>
        private List<KeyValuePair<string, System.Action>> GetSteps()
        {
            var steps = new List<KeyValuePair<string, System.Action>>();
            if (_configHelper.LegacySettingsExists())
            {
                steps.Add(Step("settings", () =>
                {
                    // The settings file is removed only when the save reports success; a false
                    // result keeps the file so the step is listed again next time.
                    if (_dataAccessManager.SaveApplicationSettings(_configHelper.GetLegacyApplicationSettings()))
                    {
                        _configHelper.RemoveLegacySettings();
                    }
                }));
            }
            if (_configHelper.LegacyFiltersExists())
            {
                steps.Add(Step("filters", () =>
                {
                    // Here no save result is checked: the file is removed once the save returns,
                    // and an exception from the save skips the removal.
                    _dataAccessManager.SaveFilters(_configHelper.GetLegacyFilters());
                    _configHelper.RemoveLegacyFilters();
                }));
            }
            if (_configHelper.LegacyLastFetchTimesExists())
            {
                steps.Add(Step("last fetch times", () =>
                {
                    _dataAccessManager.SaveLastFetchTimes(_configHelper.GetLegacyLastFetchTimes());
                    _configHelper.RemoveLegacyLastFetchTimes();
                }));
            }
            if (_configHelper.LegacySupressedGenresExists())
            {
                steps.Add(Step("suppressed genres", () =>
                {
                    _dataAccessManager.SaveSupressedGenres(_configHelper.GetLegacySupressedGenres());
                    _configHelper.RemoveLegacySupressedGenres();
                }));
            }
            if (_configHelper.LegacyTrackHistoryExists())
            {
                steps.Add(Step("history", () =>
                {
                    // Each legacy history entry becomes a TrackHistoryItem carrying artist, title,
                    // remixer and listening date; the dictionary keys are not used.
                    var items = _configHelper.LoadTrackHistory().Values
                        .Select(t => new TrackHistoryItem(t.Artist, t.Title, t.Remixer, t.DateListened)).ToList();
                    if (_trackHistoryManager.AddTracksToHistory(items))
                    {
                        _configHelper.RemoveLegacyTrackHistory();
                    }
                }));
            }
            if (_configHelper.LegacyPlaylistExists())
            {
                steps.Add(Step("playlist", () =>
                {
                    // The legacy playlist and shortlist files are only removed when the tracks
                    // were added to their database list successfully.
                    if (_dataAccessManager.AddTracksToList(_configHelper.LoadTrackQueue().Values.ToList(), TrackListType.Playlist))
                    {
                        _configHelper.RemoveLegacyPlaylist();
                    }
                }));
            }
            if (_configHelper.LegacyShortlistExists())
            {
                steps.Add(Step("shortlist", () =>
                {
                    if (_dataAccessManager.AddTracksToList(_configHelper.LoadTrackShortlist().Values.ToList(), TrackListType.Shortlist))
                    {
                        _configHelper.RemoveLegacyShortlist();
                    }
                }));
            }
            return steps;
        }

        private static KeyValuePair<string, System.Action> Step(string name, System.Action work)
        {
            return new KeyValuePair<string, System.Action>(name, work);
        }
    }
}
