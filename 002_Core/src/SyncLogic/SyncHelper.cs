/*
 * Sends and receives user data through a SyncManager that SetAppLogic creates; every other member
 * needs that call first. Sending gathers the chosen data types from the application into one
 * archive and hands it to the manager for the chosen transfer method. Receiving gets an archive
 * back from the manager and writes the playlist, shortlist, filters and settings into the
 * application in that order, reporting 0, 25, 50, 75 and 100 percent through SyncProgressUpdate.
 * Progress from the manager is forwarded through the same event, so listeners see both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APICommon.Common;

namespace Core.SyncLogic
{
    /// <summary>
    /// Manual send and receive of the user's lists, filters and settings between devices through
    /// a package file the user picks. Bound once to the running application by SetAppLogic.
    /// </summary>
    public static class SyncHelper
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both stay null until SetAppLogic runs, so any earlier call fails on them.
        /// </summary>
        private static ApplicationLogic _appLogic;
        private static SyncManager _syncManager;

        public static event SyncManager.SynchManagerProgressEventHandler SyncProgressUpdate;

        /// <summary>
        /// Each call creates a new SyncManager and subscribes to its progress; the manager replaced
        /// by a later call keeps its subscription.
        /// </summary>
        public static void SetAppLogic(ApplicationLogic appLogic, IEnvironmentSettings environmentSettings)
        {
            _appLogic = appLogic;
            _syncManager = new SyncManager(environmentSettings.SynchPackageTempLocation, environmentSettings.SyncTransferMethods);
            _syncManager.SynchProgressUpdate += RaiseSyncProgressUpdate;
        }

        /// <summary>
        /// This and the next two members pass straight through to the manager.
        /// </summary>
        public static List<SyncTransferMethod> GetTransferMethods()
        {
            return _syncManager.TransferMethods;
        }

        public static string GetTransferMethodLabel(SyncTransferMethod method)
        {
            return _syncManager.GetTransferMethodLabel(method);
        }

        public static List<SyncDataType> GetDataTypeCapabilities(SyncTransferMethod method)
        {
            return _syncManager.GetDataTypeCapabilities(method);
        }

        /// <summary>
        /// Writes the chosen data types of this device to the destination file. False when
        /// nothing could be written.
        /// </summary>
        public static bool SendSyncPackage(string destination, SyncTransferMethod method, List<SyncDataType> dataTypes)
        {
            var appSettings = _appLogic.GetApplicationSettings();
            // Distinct removes repeated types, so a request for Playlist, Playlist, Filters sends
            // Playlist and Filters once each.
            var archive = new SynchArchive
            {
                SourceApplicationInstanceId = appSettings.ApplicationInstanceId,
                DataTypes = dataTypes.Distinct().ToList()
            };

            if (archive.DataTypes.Contains(SyncDataType.Playlist))
            {
                archive.Playlist = _appLogic.GetPlaylistArray().ToList();
            }
            if (archive.DataTypes.Contains(SyncDataType.Shortlist))
            {
                archive.Shortlist = _appLogic.GetShortlistArray().ToList();
            }
            if (archive.DataTypes.Contains(SyncDataType.Filters))
            {
                archive.Filters = _appLogic.GetFilters().ToList();
            }
            // The Settings type carries three parts: the application settings, the datasource
            // settings and the suppressed genres state.
            if (archive.DataTypes.Contains(SyncDataType.Settings))
            {
                archive.Settings = appSettings;
                archive.DatasourceSettings = _appLogic.GetDatasourceSettings();
                archive.SuppressedGenres = _appLogic.GetSupressedGenresState();
            }

            LogWriter.Info($"Sending sync package DataTypes[{string.Join(",", archive.DataTypes)}] Method[{method}] to [{destination}]");
            // Returns whatever the manager reports for writing the archive with the chosen method.
            return _syncManager.Send(archive, method, destination);
        }

        /// <summary>
        /// Reads a package and writes its data into this device: Overwrite replaces each list or
        /// the filters with the received ones, Merge adds what is not here yet. Returns the data
        /// types written, or null when the package can't be read.
        /// </summary>
        public static List<SyncDataType> ReceiveSyncPackage(string source, SyncTransferMethod method, SynchWriteAction writeAction)
        {
            // The transfer methods return null on any read failure, which ends the receive here
            // with nothing written.
            var archive = _syncManager.Receive(method, source);
            if (archive == null)
            {
                return null;
            }

            LogWriter.Info($"Received sync package DataTypes[{string.Join(",", archive.DataTypes)}] from Instance[{archive.SourceApplicationInstanceId}] WriteAction[{writeAction}]");

            // A listed type whose data is null is skipped, yet still appears in the returned list,
            // since the archive's DataTypes are returned as received.
            if (archive.DataTypes.Contains(SyncDataType.Playlist) && archive.Playlist != null)
            {
                RaiseSyncProgressUpdate(0, "Updating playlist..");
                // Overwrite stops playback and removes every current playlist track before the
                // received ones are added.
                if (writeAction == SynchWriteAction.Overwrite)
                {
                    // Removed in this job's thread: ClearPlaylist refuses while a job (this receive) runs.
                    _appLogic.StopPlaylistPlaying();
                    _appLogic.RemoveTracksFromPlaylistInBackground(_appLogic.GetPlaylistArray(), false, false, true);
                }
                // Received tracks are added or update matching ones, so Merge keeps the existing
                // playlist and adds to it.
                _appLogic.AddOrUpdateTracksToPlaylist(archive.Playlist, false);
                _appLogic.RaiseRedrawPlaylistUIEvent();
            }

            if (archive.DataTypes.Contains(SyncDataType.Shortlist) && archive.Shortlist != null)
            {
                RaiseSyncProgressUpdate(25, "Updating shortlist..");
                if (writeAction == SynchWriteAction.Overwrite)
                {
                    _appLogic.ClearShortlist(false);
                }
                // A liked event is raised only for tracks the shortlist manager reports as newly
                // added, not for ones already listed.
                var result = _appLogic.GetShortlistManager().PushTracksToList(archive.Shortlist, false);
                foreach (var track in result.TracksAdded)
                {
                    _appLogic.RaiseTrackLikedEvent(track);
                }
                _appLogic.RaiseUpdateShortlistUIEvent();
            }

            if (archive.DataTypes.Contains(SyncDataType.Filters) && archive.Filters != null)
            {
                RaiseSyncProgressUpdate(50, "Updating filters..");
                // Overwrite rebuilds the filters from the received list alone.
                if (writeAction == SynchWriteAction.Overwrite)
                {
                    _appLogic.RebuildFilters(archive.Filters);
                }
                else
                {
                    var existingFilters = _appLogic.GetFilters().ToList();
                    // Merge adds only received filters that are not Equal to an existing one; with
                    // none new, AddFilters is not called.
                    var newFilters = archive.Filters.Where(f => !existingFilters.Any(e => e.Equals(f))).ToList();
                    if (newFilters.Count > 0)
                    {
                        _appLogic.AddFilters(newFilters);
                    }
                }
            }

            if (archive.DataTypes.Contains(SyncDataType.Settings) && archive.Settings != null)
            {
                RaiseSyncProgressUpdate(75, "Updating settings..");
                ApplyReceivedSettings(archive, writeAction);
            }

            RaiseSyncProgressUpdate(100, "Sync package applied");
            return archive.DataTypes;
        }

        /// <summary>
        /// Only the user's preferences are taken over; this device's identity, account, proxy
        /// and login details stay as they are.
        /// </summary>
        private static void ApplyReceivedSettings(SynchArchive archive, SynchWriteAction writeAction)
        {
            // The received values are copied onto this device's own settings object, so fields not
            // listed here keep their local values.
            var settings = _appLogic.GetApplicationSettings();
            var received = archive.Settings;
            settings.iFastPreviewSeconds = received.iFastPreviewSeconds;
            settings.iFastPreviewSkipPercent = received.iFastPreviewSkipPercent;
            settings.iPlayerSkipPercent = received.iPlayerSkipPercent;
            settings.bMediaPlayerSkipMixesOfSameTrack = received.bMediaPlayerSkipMixesOfSameTrack;
            settings.bMediaPlayerSkipTracksBySameArtist = received.bMediaPlayerSkipTracksBySameArtist;
            settings.IgnoreArtistWhenSkipping = received.IgnoreArtistWhenSkipping;
            settings.IgnoreLabelWhenSkipping = received.IgnoreLabelWhenSkipping;
            settings.bPreferredFormatIsLossless = received.bPreferredFormatIsLossless;
            settings.CurrencyCode = received.CurrencyCode;
            settings.DefaultFetchTimespan = received.DefaultFetchTimespan;
            settings.ExcludeTracksOnCompilations = received.ExcludeTracksOnCompilations;
            settings.batchPreloadAmount = received.batchPreloadAmount;
            settings.bAutoPreloadAfterGetLatest = received.bAutoPreloadAfterGetLatest;
            settings.sSortKey = received.sSortKey;
            settings.sSortOrder = received.sSortOrder;
            settings.DeleteOriginalFileAfterConversion = received.DeleteOriginalFileAfterConversion;
            settings.RemoveFileFromShortlistAfterTagging = received.RemoveFileFromShortlistAfterTagging;
            settings.bShowMessageOnPlaybackErrors = received.bShowMessageOnPlaybackErrors;
            settings.bWarnOnStreamingPlayback = received.bWarnOnStreamingPlayback;
            settings.DontStreamPlayback = received.DontStreamPlayback;
            // One save covers all the copied preferences, for both Overwrite and Merge.
            _appLogic.SetAndSaveApplicationSettings(settings);

            // Datasource settings and suppressed genres are applied only when both are present in
            // the package.
            if (archive.DatasourceSettings != null && archive.SuppressedGenres != null)
            {
                var datasourceSettings = archive.DatasourceSettings;
                var suppressedGenres = archive.SuppressedGenres;
                // With Overwrite the received dictionaries are used as they are.
                if (writeAction == SynchWriteAction.Merge)
                {
                    // Stores and genres already set up here keep their local choices.
                    datasourceSettings = MergeMissingKeys(_appLogic.GetDatasourceSettings(), archive.DatasourceSettings);
                    suppressedGenres = MergeMissingKeys(_appLogic.GetSupressedGenresState(), archive.SuppressedGenres);
                }
                _appLogic.SetDatasourceUserSettings(datasourceSettings, suppressedGenres);
            }
        }

        /// <summary>
        /// Local entries win and received ones only fill gaps: local {A:{x:true}} with received
        /// {A:{x:false,y:true}, B:{z:true}} gives {A:{x:true,y:true}, B:{z:true}}.
        /// </summary>
        private static SerializableDictionary<string, SerializableDictionary<string, bool>> MergeMissingKeys(
            SerializableDictionary<string, SerializableDictionary<string, bool>> local,
            SerializableDictionary<string, SerializableDictionary<string, bool>> received)
        {
            var result = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
            // With no local state the result is just the received stores.
            if (local != null)
            {
                foreach (var store in local.Keys)
                {
                    result.Add(store, local[store]);
                }
            }
            // A store missing locally is taken whole; for a store present on both sides only the
            // keys missing locally are added.
            foreach (var store in received.Keys)
            {
                if (!result.ContainsKey(store))
                {
                    result.Add(store, received[store]);
                }
                else
                {
                    foreach (var key in received[store].Keys)
                    {
                        if (!result[store].ContainsKey(key))
                        {
                            result[store].Add(key, received[store][key]);
                        }
                    }
                }
            }
            return result;
        }

        private static void RaiseSyncProgressUpdate(int percentComplete, string message)
        {
            // Checks for subscribers first, since raising an event with none would throw.
            if (SyncProgressUpdate != null)
            {
                SyncProgressUpdate(percentComplete, message);
            }
        }
    }
}
