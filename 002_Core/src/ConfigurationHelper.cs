using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using System.Reflection;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// Configuration Helper that persists and retrieves various configuration 
    /// (playlist, shortlist, history, filters, settings etc) between sessions.
    /// </summary>
    public class ConfigurationHelper
    {
        protected static readonly ILog objLogging = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Must be set with SetConfigurationPath before construction, because the constructor
        /// combines every file path from it.
        /// </summary>
        public static string sConfigurationPath = "";
        private readonly string sHistoryFilePath;
        private readonly string sQueueFilePath;
        private readonly string sShortlistFilePath;
        private readonly string sFilterFilePath;
        private readonly string sLastFetchFilePath;
        private readonly string sSuppressedGenresFilePath;
        private readonly string sSettingsFilePath;
        /// <summary>
        /// WhatsNewFilePath is only set by SetApplicationInstallPath.
        /// </summary>
        public static string sApplicationInstallPath = "";

        public static string ApplicationReportLocation = "";

        //Storage Names
        private const string HistoryStorageName = "TrackHistory.dat";
        private const string QueueStorageName = "TrackQueue.dat";
        private const string ShortlistStorageName = "TrackShortlist.dat";
        private const string FilterStorageName = "Filters.dat";
        private const string LastFetchStorageName = "LastFetchTimes.dat";
        private const string SuppressedGenresStorageName = "SupressedGenres.dat";
        private const string SettingsStorageName = "Settings.dat";

        private const string WhatsNewFileName = "WhatsNew.rtf";

        public const int TimeoutSeconds_Default = 10;
        public const int TimeoutSeconds_GeoLocation = 2;
        public const int TimeoutSeconds_ExchangeRates = 2;
        public const int TimeoutSeconds_DatasourceConfig = 4;
        public const int TimeoutSeconds_AppProfileUpdate = 120;
        public const int TimeoutSeconds_ApiLogin = 8;
        public const int TimeoutSeconds_ChatMessages = 4;

        public static string WhatsNewFilePath;
        

        /// <summary>
        /// File paths are fixed at construction, so a later SetConfigurationPath does not change
        /// existing instances.
        /// </summary>
        public ConfigurationHelper()
        {
            sHistoryFilePath = Path.Combine(sConfigurationPath, HistoryStorageName);
            sQueueFilePath = Path.Combine(sConfigurationPath, QueueStorageName);
            sShortlistFilePath = Path.Combine(sConfigurationPath, ShortlistStorageName);
            sFilterFilePath = Path.Combine(sConfigurationPath, FilterStorageName);
            sLastFetchFilePath = Path.Combine(sConfigurationPath, LastFetchStorageName);
            sSuppressedGenresFilePath = Path.Combine(sConfigurationPath, SuppressedGenresStorageName);
            sSettingsFilePath = Path.Combine(sConfigurationPath, SettingsStorageName);

            //Create the configuration folder if it doesn't exist yet
            if (!Directory.Exists(sConfigurationPath))
            {
                Directory.CreateDirectory(sConfigurationPath);
            }
        }

        /// <summary>
        /// Return the storing path for the playlist
        /// </summary>
        /// <returns></returns>
        public string GetPlaylistStoragePath()
        {
            return sQueueFilePath;
        }

        /// <summary>
        /// Return the storing path for the shortlist
        /// </summary>
        /// <returns></returns>
        public string GetShortlistStoragePath()
        {
            return sShortlistFilePath;
        }

        /// <summary>
        /// Set the configuration base path and creates it if need be
        /// </summary>
        /// <param name="sNewPath"></param>
        public static void SetConfigurationPath(string sNewPath)
        {
            // The path is stored before the folder is created, so if creation throws the static
            // field still holds the new path.
            sConfigurationPath = sNewPath;
            //Create the configuration folder if it doesn't exist yet
            if (!Directory.Exists(sConfigurationPath))
            {
                Directory.CreateDirectory(sConfigurationPath);
            }
        }

        public static void SetApplicationReportLocation(string sNewPath)
        {
            ApplicationReportLocation = sNewPath;

            if (!Directory.Exists(ApplicationReportLocation))
            {
                Directory.CreateDirectory(ApplicationReportLocation);
            }
        }

        /// <summary>
        /// Set the application installation path
        /// </summary>
        /// <param name="sNewPath"></param>
        public static void SetApplicationInstallPath(string sNewPath)
        {
            sApplicationInstallPath = sNewPath;
            WhatsNewFilePath = Path.Combine(sApplicationInstallPath, WhatsNewFileName);
        }

        /// <summary>
        /// Persist the given filter collection to the disk
        /// </summary>
        /// <param name="oFilters"></param>
        public void XPersistFilters(List<TrackFilter> oFilters)
        {
            // A null list writes nothing and leaves any existing file untouched.
            if (oFilters != null)
            {
                SerializerHelper.Serialize(sFilterFilePath, oFilters);
            }
        }

        /// <summary>
        /// Return legacy filter collection from disk or an empty list if the file is not present
        /// </summary>
        /// <returns></returns>
        public List<TrackFilter> GetLegacyFilters()
        {
            if (File.Exists(sFilterFilePath))
            {
                return SerializerHelper.Deserialize<List<TrackFilter>>(sFilterFilePath);
            }

            return new List<TrackFilter>();
        }

        /// <summary>
        /// Is there a legacy filters file
        /// </summary>
        /// <returns></returns>
        public bool LegacyFiltersExists()
        {
            bool filtersExists = File.Exists(sFilterFilePath);
            objLogging.Debug("Legacy filters exists [" + filtersExists + "]");
            return filtersExists;
        }

        /// <summary>
        /// Remove the legacy filters file
        /// </summary>
        public void RemoveLegacyFilters()
        {
            // File.Delete does not throw when the file is already absent.
            File.Delete(sFilterFilePath);
        }

        /// <summary>
        /// Return application settings from disk or default settings if not present
        /// </summary>
        /// <returns></returns>
        public DLL_Settings GetLegacyApplicationSettings()
        {
            if (File.Exists(sSettingsFilePath))
            {
                return SerializerHelper.Deserialize<DLL_Settings>(sSettingsFilePath);
            }

            return new DLL_Settings();
        }

        /// <summary>
        /// Is there a legacy settings file
        /// </summary>
        /// <returns></returns>
        public bool LegacySettingsExists()
        {
            bool settingsExists = File.Exists(sSettingsFilePath);
            objLogging.Debug("Legacy settings exists [" + settingsExists + "]");
            return settingsExists;
        }

        /// <summary>
        /// Remove the legacy settings file
        /// </summary>
        public void RemoveLegacySettings()
        {
            File.Delete(sSettingsFilePath);
        }

        /// <summary>
        /// Return last fetch times from disk or an empty dictionary if not present
        /// </summary>
        /// <returns></returns>
        public SerializableDictionary<string, DateTime> GetLegacyLastFetchTimes()
        {
            // The same pattern holds for each legacy store: a missing file gives a new empty or
            // default object, while an unreadable file is left to the serializer.
            if (File.Exists(sLastFetchFilePath))
            {
                return SerializerHelper.Deserialize<SerializableDictionary<string, DateTime>>(sLastFetchFilePath);
            }

            return new SerializableDictionary<string, DateTime>();
        }

        /// <summary>
        /// Is there a last fetch times file
        /// </summary>
        /// <returns></returns>
        public bool LegacyLastFetchTimesExists()
        {
            bool lastFetchTimesExists = File.Exists(sLastFetchFilePath);
            objLogging.Debug("Legacy last fetch times exists [" + lastFetchTimesExists + "]");
            return lastFetchTimesExists;
        }

        /// <summary>
        /// Remove the last fetch times file
        /// </summary>
        public void RemoveLegacyLastFetchTimes()
        {
            File.Delete(sLastFetchFilePath);
        }

        /// <summary>
        /// Return supressed genres from disk or an empty dictionary if not present
        /// </summary>
        /// <returns></returns>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetLegacySupressedGenres()
        {
            if (File.Exists(sSuppressedGenresFilePath))
            {
                return SerializerHelper.Deserialize<SerializableDictionary<string, SerializableDictionary<string, bool>>>(sSuppressedGenresFilePath);
            }

            return new SerializableDictionary<string, SerializableDictionary<string, bool>>();
        }

        /// <summary>
        /// Is there a supressed genres file
        /// </summary>
        /// <returns></returns>
        public bool LegacySupressedGenresExists()
        {
            bool supressedGenresExists = File.Exists(sSuppressedGenresFilePath);
            objLogging.Debug("Legacy supressed genres exists [" + supressedGenresExists + "]");
            return supressedGenresExists;
        }

        /// <summary>
        /// Remove the supressed genres file
        /// </summary>
        public void RemoveLegacySupressedGenres()
        {
            File.Delete(sSuppressedGenresFilePath);
        }

        /// <summary>
        /// Return person's track listening history from disk or an empty dictionary if the file is not present
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, DLL_ListenedTrack> LoadTrackHistory()
        {
            if (File.Exists(sHistoryFilePath))
            {
                return SerializerHelper.Deserialize<Dictionary<string, DLL_ListenedTrack>>(sHistoryFilePath);
            }

            return new Dictionary<string, DLL_ListenedTrack>();
        }

        /// <summary>
        /// Is there a track history file
        /// </summary>
        /// <returns></returns>
        public bool LegacyTrackHistoryExists()
        {
            bool historyExists = File.Exists(sHistoryFilePath);
            objLogging.Debug("Legacy history exists [" + historyExists + "]");
            return historyExists;
        }

        /// <summary>
        /// Remove the track history file
        /// </summary>
        public void RemoveLegacyTrackHistory()
        {
            File.Delete(sHistoryFilePath);
        }

        /// <summary>
        /// Return person's in-progress playlist from disk or an empty dictionary if not present
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, DLL_Track> LoadTrackQueue()
        {
            if (File.Exists(sQueueFilePath))
            {
                return SerializerHelper.Deserialize<Dictionary<string, DLL_Track>>(sQueueFilePath);
            }

            return new Dictionary<string, DLL_Track>();
        }

        /// <summary>
        /// Is there a track playlist file
        /// </summary>
        /// <returns></returns>
        public bool LegacyPlaylistExists()
        {
            bool playlistExists = File.Exists(sQueueFilePath);
            objLogging.Debug("Legacy playlist exists [" + playlistExists + "]");
            return playlistExists;
        }

        /// <summary>
        /// Remove the track playlist file
        /// </summary>
        public void RemoveLegacyPlaylist()
        {
            File.Delete(sQueueFilePath);
        }

        /// <summary>
        /// Return person's track shortlist from disk or an empty dictionary if not present
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, DLL_Track> LoadTrackShortlist()
        {
            if (File.Exists(sShortlistFilePath))
            {
                return SerializerHelper.Deserialize<Dictionary<string, DLL_Track>>(sShortlistFilePath);
            }

            return new Dictionary<string, DLL_Track>();
        }

        /// <summary>
        /// Is there a track shortlist file
        /// </summary>
        /// <returns></returns>
        public bool LegacyShortlistExists()
        {
            bool shortlistExists = File.Exists(sShortlistFilePath);
            objLogging.Debug("Legacy shortlist exists [" + shortlistExists + "]");
            return shortlistExists;
        }

        /// <summary>
        /// Remove the track shortlist file
        /// </summary>
        public void RemoveLegacyShortlist()
        {
            File.Delete(sShortlistFilePath);
        }

        /// <summary>
        /// Return Track List from disk or an empty dictionary if not present
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, DLL_Track> LoadLegacyTrackList(string sStoragePath)
        {
            // Unlike the other loaders, this takes any path, such as the ones returned by
            // GetPlaylistStoragePath and GetShortlistStoragePath.
            if (File.Exists(sStoragePath))
            {
                return SerializerHelper.Deserialize<Dictionary<string, DLL_Track>>(sStoragePath);
            }

            return new Dictionary<string, DLL_Track>();
        }

        /// <summary>
        /// Return batch player preload selector values
        /// </summary>
        /// <returns></returns>
        public static List<DropDownOption> GetBatchPreloadChooserOptions()
        {
            List<DropDownOption> ret = new List<DropDownOption>();
            // The values double as display names; "0" is one of the choices.
            List<string> options = new List<string> {"0", "100", "200", "500", "1000", "2000", "5000"};

            foreach (string option in options)
            {
                ret.Add(new DropDownOption {Value = option, Name = option});
            }

            return ret;
        }
    }
}
