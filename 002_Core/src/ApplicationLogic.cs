/*
 * Starts the application and holds the shared state, settings limits and events of the partial
 * ApplicationLogic class. The constructor copies environment limits into static fields, attaches
 * the load handler and calls Setup. Setup configures paths and logging, opens the SQLite-backed
 * data store, and loads settings, falling back to defaults. It then initialises the static
 * helpers, builds the datasource, track list, filter and update managers, binds their events,
 * creates the timers, and runs cleanup and optimisation. DoPostStartupTasks then resolves location
 * and currency on a background job, refreshes the profile, logs in and starts or stops auto-sync.
 * The remaining methods relay sub-module events to subscribers and pass credential calls to
 * CredentialsManager.
 */
using Core.ActionTracking;
using Core.Audio;
using Core.AutoSync;
using APICommon;
using APICommon.ActionTracking;
using APICommon.Common;
using Core.Analytics;
using Core.Notifications;
using Core.ShoppingCartLogic;
using Core.SyncLogic;
using Core.InAppMessaging;
using Core.MediaPlayer;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using Core.WebClientWrapper;
using ThreadState = System.Threading.ThreadState;
using Core.TrackDatasourceConfiguration;
using Core.ThirdPartyAPI;
using APICommon.ThirdPartyAPI;
using log4net;
using Core.Generic;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Search links for looking up a track on outside sites. Setup fills it with three entries,
        /// each using the "__ARTIST__ __TITLE__" template for its query.
        /// </summary>
        private readonly List<CustomFindItOnLink> _customFindItOnLinks = new List<CustomFindItOnLink>();

        private ConfigurationHelper _configHelper;

        /// <summary>
        /// Passed only to the playlist manager. The shortlist manager gets null in its place, so
        /// only playlist activity goes through it.
        /// </summary>
        private TrackHistoryManager _trackHistoryManager; 
        private DatasourceManager _datasourceManager;
        private UpdateManager _updateManager;
        private FilterManager _filterManager;

        /// <summary>
        /// The playlist and the shortlist are two instances of the same manager type. They differ
        /// in their TrackListType, their storage path and whether a track history manager is
        /// supplied.
        /// </summary>
        private TrackListManager _playlistManager;
        private TrackListManager _shortlistManager;

        /// <summary>
        /// Loaded from the data store in Setup. Every failure path there replaces it with a new
        /// default object, so later code in Setup can use it without a null check.
        /// </summary>
        private DLL_Settings _appSettings;

        /// <summary>
        /// Opened on the "sollavan.s3db" file under the configuration path. Most managers created
        /// in Setup receive this one instance, so they share a single database connection owner.
        /// </summary>
        private DataAccessManager _dataAccessManager;

        private StorageMigrator _storageMigrator;

        private FacebookManager _facebookManager;
        private Core.ThirdPartyAPI.SpotifyAPIManager _spotifyManager;
        private Core.ThirdPartyAPI.AppleIdManager _appleIdManager;

        private IAudioService _audioConverter;

        #region MediaPlayer events binding
        /// <summary>
        /// The player given to the constructor. Setup subscribes to its buffering and debug events,
        /// and the same player is handed to both track list managers.
        /// </summary>
        private IMediaPlayer _boundMediaPlayer;
        private bool _bufferingMessageShown;

        /// <summary>
        /// All timers are System.Timers.Timer, so their Elapsed handlers run on thread-pool threads
        /// rather than the caller's thread.
        /// </summary>
        private Timer _fastListenTimer;
        private Timer _playNextTrackTimer;
        private Timer _replayCurrentTrackTimer;

        /// <summary>
        /// Auto-sync starts disabled and is switched on or off only at the end of the post-startup
        /// job. The housekeeping timer is enabled as soon as Setup creates it.
        /// </summary>
        private Timer _autoSyncTimer;
        private Timer _housekeepingTimer;

        #endregion
        /// <summary>
        /// Has a private setter, so only ApplicationLogic code can replace the profile.
        /// </summary>
        public SollavanAPI.ApplicationProfile RemoteAppProfile { get; private set; }

        private TrackListType _activeTracklist;
        /// <summary>
        /// Starts at All, so every music file type is in view until something else narrows it.
        /// </summary>
        private MusicFileTypes _musicFileTypeInView = MusicFileTypes.All;

        public IEnvironmentSettings EnvironmentSettings { get { return _envSettings; } }

        // 60 second penalty on auto login due to previous login failing and trying to auto login again
        private DateTime _lastApiLoginFailTime = DateTime.MinValue;
        /// <summary>
        /// Runtime flags kept on the instance. None of them is written to settings in this part of
        /// the class.
        /// </summary>
        private bool _fastListenModeEnabled;
        private bool _installUpdateOnExit;
        /// <summary>
        /// Progress of the foreground job and the size of each step towards it.
        /// </summary>
        private double _foregroundJobProgress;
        private double _foregoundJobProgressBarStep;
        private bool _trackFailedToPlay;
        private bool _debugModeEnabled;
        private bool _skippingCurrentTrack;
        /// <summary>
        /// Source labels whose authentication error has already been reported. This keeps each
        /// source's error dialog to one showing until the list is cleared.
        /// </summary>
        private List<string> _authenticationErrorsShown = new List<string>();

        /// <summary>
        /// Replaced in Setup by the notifications saved in the application data folder, when that
        /// file loads to a non-null list.
        /// </summary>
        private Queue<NotificationMessage> _notificationCache = new Queue<NotificationMessage>();
        /// <summary>
        /// Limit value for the size of the notification cache.
        /// </summary>
        private readonly int NotificationCacheLimit = 100;

        /// <summary>
        /// Settings for the preview playlist created on the Spotify account: named, described, not
        /// collaborative and not public.
        /// </summary>
        private APICommon.ThirdPartyAPI.Spotify.PlaylistModel SpotifyPreviewPlaylistSettings = new APICommon.ThirdPartyAPI.Spotify.PlaylistModel
        {
            Name = "Sollavan",
            Description = "Playlist for previewing tracks found with the Sollavan app",
            IsCollaborative = false,
            IsPublic = false
        };

        /// <summary>
        /// Set early in Setup and read through the EnvironmentSettings property.
        /// </summary>
        private IEnvironmentSettings _envSettings;

        // This is the stripped version of the public URL because due to www redirecting to non-www 
        // and mvc not handling this intricacy properly, there is a MAJOR SEO ISSUE due to all the content being served at www
        public const string WebsiteRootURL = "https://www.sollavan.example";
        /// <summary>
        /// These limits are static but set by the constructor. Each new ApplicationLogic instance
        /// overwrites them for all code that reads them.
        /// </summary>
        public static int MaxSearchResults;
        public static int MaxTracklistItems;
        public static int MinDiskSpaceAllowedInMB;
        public static int ExchangeRateStaleThesholdDays;
        public static int MaxGetLatestDays;
        public static int MinGetLatestDays;

        // Kept here just in case people want to insert it back in
        private const string SupportPageURL = "https://www.sollavan.example/Support";
        private const string PrivacyPolicyPageURL = "https://www.sollavan.example/assets/legal/privacy.txt";
        private const string TermsAndConditionsPageURL = "https://www.sollavan.example/assets/legal/terms.txt";
        private const string EULAPageURL = "https://www.sollavan.example/assets/legal/eula.txt";

        /// <summary>
        /// Fixed display labels for missing or special values: no label, no genre, a format that
        /// isn't offered, and a zero price.
        /// </summary>
        public const string DirectFromArtistLabel = "Direct from artist";
        public const string EmptyPublishingLabelLabel = "NOLABEL";
        public const string EmptyGenreLabel = "Unspecified";
        public const string FormatNotAvailableLabel = "Not in this format";
        public const string ZeroPriceLabel = "Free";
        /// <summary>
        /// Shown for sources that can't fetch new tracks by genre. It points the user to the search
        /// and price recheck options instead.
        /// </summary>
        public const string GetLatestNotSupportedLabel = "This source doesn't support getting new tracks by genre at this time " +
                                                         "although new track information can still be obtained with the \"Use When Searching\" or \"Use When " +
                                                         "Rechecking Prices\" options";

        public const string SkipAccountCreationMessage = "You can connect to Spotify, Facebook or your AppleID or Email Address using the Account menu at " +
                                                         "the top when you'd like to try out the account based features, they're all free." +
                                                         "\n\nOr click Cancel to do it now.";

        public const string EmptyMediaURL = @"\\empty media url.mp3";

        /// <summary>
        /// Setup optimises the database once the last optimisation is at least this many whole days
        /// old.
        /// </summary>
        public const int OptimiseAppEveryNoOfDays = 30;
        /// <summary>
        /// Fixed upper bounds, in item counts, for filters, shortlist batches and tracks sent for
        /// Spotify preview.
        /// </summary>
        public const int MaxFilters = 5000;
        public const int MaxAddToShortlistBatch = 250;
        public const int MaxPlaylistTracksToPreviewInSpotify = 1000;
        public const int FailedApiLoginThrottleThresholdSeconds = 60;

        private const bool AutoSyncRemoveFromPlaylistBy = true;
        /// <summary>
        /// Housekeeping runs every 300 seconds. Setup converts this to 300000 milliseconds for the
        /// timer.
        /// </summary>
        private const int HousekeepingPollIntervalSeconds = 300;

        /// <summary>
        /// Filter type used for follow and ignore rules.
        /// </summary>
        public const FilterType FollowIgnoreFilterType = FilterType.OneWhereEquals;
        /// <summary>
        /// Built once in Setup by MakeUserAgentString and MakeRefererString. They stay null until
        /// that point.
        /// </summary>
        public static string UserAgentString { get; private set; }
        public static string RefererString { get; private set; }

        /// <summary>
        /// Static copy of the instance id in the settings. It is set in Setup after the id has been
        /// checked, or generated when it isn't valid.
        /// </summary>
        public static string ApplicationInstanceId { get; private set; }

        // For displaying in dialogs so we don't have to update every time the app is patched
        public static string DetailedVersionInformation { get { return _detailedVersionInformation; } }

        /// <summary>
        /// Built in Setup by BuildPlatformIdentifier before any manager is created. Analytics reads
        /// the platform identifier from the environment settings instead.
        /// </summary>
        public static string PlatformIdentifier { get { return _platformIdentifier; } }

        /// <summary>
        /// Reports the static state of DataAccessManager, so it reflects the data layer as a whole
        /// rather than this instance.
        /// </summary>
        public static bool DataAccessIsInitialised { get { return DataAccessManager.IsInitialised; } }
        /// <summary>
        /// When settings aren't loaded, each call returns a new empty SearchCriteria, so changes
        /// made to that object are not kept.
        /// </summary>
        public SearchCriteria LastSearch { get { return _appSettings != null ? _appSettings.LastSearch : new SearchCriteria(); } }

        #region Events

        /// <summary>
        /// Instance events that sub-modules and background jobs raise towards the UI. Most are
        /// fired through Raise or Handle methods that check for subscribers first.
        /// </summary>
        public event LoadEventHandler AppLoadEvent;
        public event TrackListClearedEventHandler TrackListClearedEvent;
        public event CleanupProgressEventHandler CleanupProgressEvent;
        public event JobFrameUpdateEventHandler JobFrameUpdateEvent;
        public event ShowMessageEventHandler ShowMessageEvent;
        public event ShowNotificationMessageEventHandler ShowNotificationMessageEvent;

        public event DownloadCompleteEventHandler DownloadCompleteEvent;
        public event DownloadProgressEventHandler DownloadProgressEvent;

        public event PlayNextTrackEventHandler PlayNextTrackEvent;
        public event TracksAddedToPlaylistEventHandler TracksAddedToPlaylistEvent;
        public event TracksUpdatedOnListEventHandler TracksUpdatedOnPlaylistEvent;
        public event TracksUpdatedOnListEventHandler TracksUpdatedOnShortlistEvent;
        public event TrackUpdateProgressEventHandler TrackUpdateProgressEvent;
        public event PlaylistChangedEventHandler PlaylistChangedEvent;
        public event TrackRemovedFromPlaylistEventHandler TrackRemovedFromPlaylistEvent;
        public event TracksRemovedFromPlaylistEventHandler TracksRemovedFromPlaylistEvent;
        public event TrackRemovedFromShortlistEventHandler TrackRemovedFromShortlistEvent;
        public event TrackLikedEventHandler TrackLikedEvent;
        public event TrackUpdatedEventHandler TrackUpdatedEvent;
        public event PreloadProgressEventHandler PreloadProgressEvent;
        public event PreloadFinishedEventHandler PreloadFinishedEvent;
        public event SendAppReportFinishedEventHandler SendAppReportFinishedEvent;

        public event RecheckPricesProgressEventHandler RecheckPricesProgressEvent;
        public event SearchTracksProgressEventHandler SearchTracksProgressEvent;

        public event NotifyUserOfUpdateEventHandler NotifyUserOfUpdateEvent;

        public event ApplicationExitEventHandler ApplicationExitEvent;

        /// <summary>
        /// Static events, shared by every instance, that relay job labels and auto-sync polling.
        /// </summary>
        public static event UpdateJobLabelEventHandler UpdateJobLabelEvent;
        public static event AutoSyncManager.AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncManager.AutoSyncPollFinishedEventHandler AutoSyncPollFinished;

        // Events below here can be called externally without waiting for the UI to respond as they are UI interactions themselves

        public event UpdatePlaylistUIEventHandler UpdatePlaylistUIEvent;
        public event UpdateShortlistUIEventHandler UpdateShortlistUIEvent;
        public event RedrawPlaylistUIEventHandler RedrawPlaylistUIEvent;
        public event FacebookManager.OpenWebDialogEventHandler OpenWebDialogEvent;
        public event AccountConnectionStateChangedEventHandler AccountConnectionStateChanged;
        public event EmptyEventHandler ThirdPartyConnectionStateChanged;
        public event PreloadsChangedEventHandler PreloadsChangedEvent;
        public static event AutoSyncLocalQueueChangedEventHandler AutoSyncLocalQueueChanged;
        public event FixActionEventHandler FixActionEvent;
        public event EmptyEventHandler NewTrackStartedPlayingEvent;
        public event FetchFinishedEventHandler FetchFinishedEvent;

        public event GenerateLoginCodeFinishedEventHandler GenerateLoginCodeFinishedEvent;
        public event LoginWithEmailFinishedEventHandler LoginWithEmailFinishedEvent;
        public event EmptyEventHandler OpenGetStartedWithEmailEvent;

        #endregion
        /// <summary>
        /// Copies the environment limits into the static fields first, so they already hold the
        /// environment's values while Setup runs.
        /// </summary>
        public ApplicationLogic(LoadEventHandler loadEventHandler, IEnvironmentSettings environmentSettings, IMediaPlayer mediaPlayer,
            IAudioService audioConverter, bool debugMode = false, bool supressAnalytics = false)
        {
            MaxSearchResults = environmentSettings.MaxSearchResults;
            MaxTracklistItems = environmentSettings.MaxTracklistItems;
            MinDiskSpaceAllowedInMB = environmentSettings.MinDiskSpaceAllowedInMB;
            ExchangeRateStaleThesholdDays = environmentSettings.ExchangeRateStaleThesholdDays;
            MaxGetLatestDays = environmentSettings.MaxGetLatestDays;
            MinGetLatestDays = environmentSettings.MinGetLatestDays;

            // The handler is attached before Setup runs, so it is in place for the progress
            // messages that Setup sends through FireAppLoadEvent.
            AppLoadEvent += loadEventHandler;
            Setup(environmentSettings, mediaPlayer, audioConverter, debugMode, supressAnalytics);
        }

        /// <summary>
        /// Order matters throughout Setup. Paths come first, because logging and the database file
        /// are located under the configuration path. Settings are loaded before the instance id,
        /// analytics and the datasource list, which all read them. Managers are created before
        /// their events are bound, and timers are built from the loaded settings.
        /// </summary>
        private void Setup(IEnvironmentSettings environmentSettings, IMediaPlayer mediaPlayer, IAudioService audioConverter, bool debugMode, bool supressAnalytics)
        {
            // Start time used for the elapsed-time entry logged when Setup finishes.
            DateTime starttime = DateTime.Now;

            FireAppLoadEvent("Loading configuration..");
            // The ConfigurationHelper paths are set before anything below reads
            // sConfigurationPath.
            ConfigurationHelper.SetConfigurationPath(environmentSettings.ApplicationDataPath);
            ConfigurationHelper.SetApplicationInstallPath(environmentSettings.ApplicationInstallPath);
            ConfigurationHelper.SetApplicationReportLocation(environmentSettings.ApplicationReportPath);

            _envSettings = environmentSettings;
            // Every call to the product's API builds its URL from this root, so it is set before the first one.
            if (!string.IsNullOrEmpty(environmentSettings.RestServiceRootUrl))
            {
                ApiUtils.RestServiceRootUrl = environmentSettings.RestServiceRootUrl;
            }
            // The exchange rate feed keeps its default base address unless the environment
            // supplies one.
            if (!string.IsNullOrEmpty(environmentSettings.ExchangeRateFeedUrl))
            {
                ExchangeRateFetcher.BaseFeedURL = environmentSettings.ExchangeRateFeedUrl;
            }

            _platformIdentifier = BuildPlatformIdentifier();

            // The static helpers are given this instance so they can call back into it.
            StatsHelper.SetAppLogic(this);
            SyncHelper.SetAppLogic(this, environmentSettings);
            ShoppingCartHelper.SetAppLogic(this);

            // Get the new log4net config and watch it for changes
            if (environmentSettings.ApplicationInstallPath != null)
            {
                // Logging is configured only when an install path is known. Without it, log4net is
                // left as it stands.
                var logconfig = Path.Combine(environmentSettings.ApplicationInstallPath, "core.logging.xml");

                // The LoggingPath property is set before the configuration is read, so the logging
                // config can place its files under the configuration folder's "logs" directory.
                log4net.GlobalContext.Properties["LoggingPath"] = Path.Combine(ConfigurationHelper.sConfigurationPath, "logs");
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(logconfig));
            }

            LogWriter.Info(string.Format("Starting Sollavan Version [{0}]", GetCodeVersion()));

            // Debugging is only switched on here. A false value leaves the current debug state
            // unchanged.
            if(debugMode)
            {
                SetDebugging(debugMode);
            }

            // Removes an update file left over from a previous run. If the delete fails, the error
            // is logged and startup goes on.
            if (File.Exists(_envSettings.TempAppUpdateFilePath))
            {
                LogWriter.Debug("Deleting patch file");
                try
                {
                    File.Delete(_envSettings.TempAppUpdateFilePath);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed to remove old patch file [" + _envSettings.TempAppUpdateFilePath + "]"));
                }
            }

            _boundMediaPlayer = mediaPlayer;
            _audioConverter = audioConverter;

            // Setup the helper object for currency conversion
            CurrencyManager.Setup(null);
            
            LogWriter.Debug("Setting up helpers");
            // Created after the static configuration paths are set. The storage paths it returns
            // are used by both track list managers.
            _configHelper = new ConfigurationHelper();

            _dataAccessManager = new DataAccessManager(Path.Combine(ConfigurationHelper.sConfigurationPath,
                                                                    "sollavan.s3db"), "MainAppDataAccessManager");

            // The Facebook, Spotify and Apple ID managers all keep their state through the same
            // data access manager. Spotify and Apple ID each get a separate web client for OAuth
            // and for API calls.
            _facebookManager = new FacebookManager(_dataAccessManager, _envSettings.ApplicationDataPath);

            _spotifyManager = new Core.ThirdPartyAPI.SpotifyAPIManager(new SpotifyOAuthManager(new WebClientExImpl()),
                    new Core.ThirdPartyAPI.SpotifyStateManager(_dataAccessManager), new WebClientExImpl(), _envSettings.ApplicationDataPath);

            _appleIdManager = new Core.ThirdPartyAPI.AppleIdManager(new AppleIdOAuthManager(new WebClientExImpl()),
                    new Core.ThirdPartyAPI.AppleIdStateManager(_dataAccessManager), new WebClientExImpl(), _envSettings.ApplicationDataPath);

            LogWriter.Debug("Loading application settings");

            // Locked settings are registered before loading, so ValidateSettings can apply them to
            // whatever was loaded or defaulted.
            LockedAppSettingManager.SetLockedSettings(environmentSettings.LockedAppSettings);

            // Each failure path leaves a new default settings object. Only a corrupt database is
            // also reset.
            try
            {
                _appSettings = _dataAccessManager.LoadApplicationSettings();
            }
            // General sqlite errors like corrupt data
            catch (Mono.Data.Sqlite.SqliteException ex)
            {
                // Only the Corrupt error code resets the database file. Any other SQLite error
                // keeps the existing database and just uses default settings for this run.
                if (ex.ErrorCode.Equals(Mono.Data.Sqlite.SQLiteErrorCode.Corrupt))
                {
                    LogWriter.Error(
                        APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "SQLite Database is corrupt, resetting database"));
                    _dataAccessManager.ResetToNewDatabase();
                    _appSettings = new DLL_Settings();
                }
                else
                {
                    LogWriter.Error(
                        APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex,
                                                                           "Problem with SQLite database, failed loading application settings"));
                    _appSettings = new DLL_Settings();
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a non-SQLite exception, also falls back to default
                // settings.
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed loading application settings"));
                _appSettings = new DLL_Settings();
            }

            // Validate locked settings immediately after loading the settings
            _appSettings.ValidateSettings();

            // Get, or generate the unique id for this instance of the app
            if (!ApiUtils.ApplicationInstanceIdIsValid(_appSettings.ApplicationInstanceId))
            {
                // A new id is generated only when the stored one fails validation, so an id that
                // passes is kept across runs.
                _appSettings.ApplicationInstanceId = ApiUtils.GenerateUniqueApplicationInstanceId();
            }

            // cache the unique id because the property will still return empty if the settings aren't loaded by the time its checked
            ApplicationInstanceId = _appSettings.ApplicationInstanceId;

            LogWriter.Debug("AppId["+ApplicationInstanceId+"]");

            // Now setup all the managers we'll need
            LogWriter.Debug("Setting up managers");

            // The client identification needs the instance id, so this call must come after the id
            // is resolved.
            ApiUtils.SetClientIdentification(ApplicationInstanceId, GetCodeVersion());
            // ActionManager gets the data access manager here, before the install or upgrade
            // action is saved further down. Saving that action depends on it.
            ActionManager.SetDataAccessManager(_dataAccessManager);
            InAppMessageManager.SetupManager(this, _dataAccessManager);
            // AutoSyncManager is initialised before the event bindings below subscribe to its
            // static events, and before its Cleanup call near the end of Setup.
            AutoSyncManager.Initialise(this, environmentSettings);
            TrackDatasourceConfigFactory.Initialise(_dataAccessManager);
            CredentialsManager.Initialise(_dataAccessManager);

            SetupProxy();

            FireAppLoadEvent("Refreshing exchange rates..");

            // Refresh the exchange rates
            LogWriter.Debug("Refreshing exchange rates");
            // Refreshed after SetupProxy and the settings load, and before the user agent and
            // referer strings are built.
            RefreshExchangeRates();

            LogWriter.Info("Refreshed exchange rates");

            // Create the identification data for all web requests
            UserAgentString = MakeUserAgentString();
            RefererString = MakeRefererString();

            // Analytics is set up unless the caller suppresses it. The version is sent with four
            // components, for example 2.5.1.0.
            if (!supressAnalytics)
            {
                // Analytics setup
                var appVersion = GetCodeVersion().ToString(4);
                LogWriter.Debug("Setting up analytics");
                AppClient.Initialise(appVersion,
                                     _appSettings.ApplicationInstanceId,
                                     _appSettings.ProfileId,
                                     _envSettings.PlatformIdentifier,
                                     Environment.OSVersion.VersionString);
                
                LogWriter.Info(string.Format("Setup up analytics [{0}] [{1}] [{2}] [{3}] [{4}]", appVersion, _appSettings.ApplicationInstanceId, _appSettings.ProfileId, _envSettings.PlatformIdentifier, Environment.OSVersion.VersionString));
            }
            // Add this app instance to our tracking server
            ActionManager.SaveCustomEventAction(CustomEvent.InstallOrUpgradeOfApp);

            // One rate limit manager is shared by the datasource manager and both track list
            // managers, so their requests count against the same limits.
            var rateLimitManager = new RateLimitManager();

            FireAppLoadEvent("Checking sources..");

            LogWriter.Debug("Checking for new datasource configurations");
            // Builds the datasource list from the loaded settings and the code version, and logs
            // how many were created.
            var newDataSources = TrackDatasourceConfigFactory.CreateDatasourceList(_appSettings, GetCodeVersion());
            LogWriter.Info(string.Format("Finished checking datasource configurations Count[{0}]", newDataSources.Count));

            LogWriter.Debug("Setting up more managers");
            _datasourceManager = new DatasourceManager(newDataSources, _dataAccessManager, _appSettings, rateLimitManager);
            _trackHistoryManager = new TrackHistoryManager(_dataAccessManager);
            // The playlist manager gets the track history manager. The shortlist manager, on the
            // next line, gets null in that place and its own storage path.
            _playlistManager = new TrackListManager(_configHelper, mediaPlayer, audioConverter, _trackHistoryManager, _configHelper.GetPlaylistStoragePath(), TrackListType.Playlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory, rateLimitManager);
            _shortlistManager = new TrackListManager(_configHelper, mediaPlayer, audioConverter, null, _configHelper.GetShortlistStoragePath(), TrackListType.Shortlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory, rateLimitManager);

            _filterManager = new FilterManager(_dataAccessManager);
            _updateManager = new UpdateManager(_configHelper, _envSettings);
            // The storage migrator takes the history, both list managers and the datasource
            // manager, so it must be created after all of them.
            _storageMigrator = new StorageMigrator(_configHelper, _dataAccessManager, _trackHistoryManager, _playlistManager, _shortlistManager, _datasourceManager);

            LogWriter.Debug("Manager objects setup");

            // Hook up the events
            LogWriter.Debug("Setting up event bindings");
            /*
             * All event triggers from sub modules must be bound in this method
             */
            _dataAccessManager.TracksLoadedToTracklistEvent += TracksLoadedToTrackList;
            // Sub-module messages and progress reports are passed on to the UI through this
            // class's Raise and Handle methods.
            _dataAccessManager.ShowMessageEvent += RaiseShowMessageEvent;

            _storageMigrator.MigrationProgressEvent += MigrateStorageProgressUpdate;

            // Hook up the Media player events
            _boundMediaPlayer.BufferingStartedEvent += MediaPlayerBufferingStartedHandler;
            _boundMediaPlayer.BufferingFinishedEvent += MediaPlayerBufferingFinishedHandler;
            _boundMediaPlayer.DebugEvent += HandleDebugEvent;

            // Static events, subscribed once per instance. Creating another ApplicationLogic adds
            // a second set of handlers.
            AutoSyncManager.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            AutoSyncManager.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;
            AutoSyncManager.AutoSyncPollError += HandleAutoSyncPollErrorEvent;
            AutoSyncManager.LocalQueueChanged += HandleAutoSyncLocalQueueChanged;
            AutoSyncManager.FullResyncStarted += HandleAutoSyncFullResyncStarted;
            AutoSyncManager.CollectFullSyncDataFinished += HandleAutoSyncCollectFullSyncDataFinished;

            _facebookManager.OpenWebDialogEvent += RaiseOpenWebDialogEvent;
            _facebookManager.AccessTokenExpiredEvent += HandleFacebookAccessTokenExpiredEvent;

            _playlistManager.NotificationMessageEvent += RaiseShowNotificationMessageEvent;

            FixManager.FixActionEvent += RaiseFixActionEvent;

            ApiUtils.GetAccountDevicesEndedEvent += HandleGetAccountDevicesEndedEvent;
            // Authentication errors from datasources are limited to one dialog per source label by
            // DatasourceAuthenticationErrorShouldBeShown.
            _datasourceManager.AuthenticationError += HandleDatasourceManager_AuthenticationError;
            _playlistManager.NewTrackStartedPlayingEvent += HandleNewTrackStartedPlayingEvent;

            LogWriter.Debug("Event bindings setup");

            // The settings hold the interval in seconds and Timer takes milliseconds. For example,
            // 20 seconds gives 20000. The timer starts disabled.
            _fastListenTimer = new Timer(_appSettings.iFastPreviewSeconds * 1000);
            _fastListenTimer.Elapsed += FastListenTimerTick;
            _fastListenTimer.Enabled = false;

            // The play-next and replay timers tick every 100 ms once enabled. Both start disabled.
            _playNextTrackTimer = new Timer(100);
            _playNextTrackTimer.Elapsed += PlayNextTrackTimerTick;
            _playNextTrackTimer.Enabled = false;

            _replayCurrentTrackTimer = new Timer(100);
            _replayCurrentTrackTimer.Elapsed += ReplayCurrentTrackTimerTick;
            _replayCurrentTrackTimer.Enabled = false;

            // Interval from the environment in seconds, converted to milliseconds: 60 seconds
            // gives 60000. The timer stays off until the post-startup job sets it.
            _autoSyncTimer = new Timer(environmentSettings.AutoSyncPollIntervalSeconds * 1000);
            _autoSyncTimer.Elapsed += AutoSyncTimerElapsed;
            _autoSyncTimer.Enabled = false;

            // The only timer enabled in Setup, so housekeeping starts straight after construction.
            _housekeepingTimer = new Timer(HousekeepingPollIntervalSeconds * 1000);
            _housekeepingTimer.Elapsed += HousekeepingTimerElapsed;
            _housekeepingTimer.Enabled = true;

            RecalculatePlaylistSkipBuffer();

            LogWriter.Debug("Timers and buffer setup");

            // Setup the more_info links
            _customFindItOnLinks.Add(new CustomFindItOnLink("SoundCloud", @"http://soundcloud.com/search?q=", "__ARTIST__ __TITLE__"));
            // Each link pairs a site name, a base search address and the artist and title
            // placeholder template.
            _customFindItOnLinks.Add(new CustomFindItOnLink("YouTube", @"http://www.youtube.com/results?filters=video&lclk=video&search_query=", "__ARTIST__ __TITLE__"));
            _customFindItOnLinks.Add(new CustomFindItOnLink("Google", @"https://www.google.co.uk/#q=", "__ARTIST__ __TITLE__"));

            LogWriter.Debug("Cleaning up");

            // Cleanup runs after ActionManager and AutoSyncManager have been initialised above.
            ActionManager.CleanDeadActions();

            AutoSyncManager.Cleanup();

            // Compares whole elapsed days. Last optimised 31 days ago gives 31, so the database is
            // optimised. 29 days and 23 hours gives 29, so it is skipped.
            if ((DateTime.Now - _appSettings.AppLastOptimised).Days >= OptimiseAppEveryNoOfDays)
            {
                FireAppLoadEvent("Optimising..");

                LogWriter.Debug("Optimising..");

                // The new optimisation time is set on the settings object here but is not saved in
                // this method.
                _dataAccessManager.OptimiseDatabase();
                _appSettings.AppLastOptimised = DateTime.Now;

                LogWriter.Info("Finished optimising");
            }

            // Call this to generate the version exposure information fpr About screen
            CollectAndExposeDetailedVersionInformation();

            // Restores the notification cache saved in the application data folder. A null result
            // keeps the empty queue created with the field.
            var notifications = Utils.LoadClass<List<NotificationMessage>>(Path.Combine(_envSettings.ApplicationDataPath, "notifications"));

            if (notifications != null)
            {
                _notificationCache = new Queue<NotificationMessage>(notifications);
            }

            // Validate the preloads in case the file was deleted while the app was closed
            ValidatePreloads();

            // Logs how long Setup took, measured from the start time taken at its first line.
            LogWriter.Info("Setup complete time["+ CommonHelper.FriendlyElapsedTime(starttime) + "]");
        }

        /// <summary>
        /// Writes media player debug messages to the debug log.
        /// </summary>
        private void HandleDebugEvent(string message)
        {
            LogWriter.Debug(string.Format("MediaPlayer DebugEvent [{0}]", message));
        }

		/// <summary>
		/// Meant to be called after construction. It hands startup work to BackgroundJobManager so
		/// the caller isn't blocked by network lookups or list loading.
		/// </summary>
		public void DoPostStartupTasks()
		{
			// Start this background job to ensure version checks etc always happen
			BackgroundJobManager.StartJob(() => { BackgroundDoPostStartupTasks(); }, "PostStartupTasks", "Getting the house in order..");

			// Start this again with not so important friendly description due to sequenceial load order 
			BackgroundJobManager.StartOrQueueJob(() => { BackgroundLoadTrackListData(); }, "LoadTrackLists");
		}

        /// <summary>
        /// Runs each step in order and reports progress at 5, 25, 45, 65, 85 and 100 percent.
        /// Currency depends on the location resolved first, and the auto-sync timer is set only
        /// after profile update and login. FinishJob is called at the end.
        /// </summary>
        private void BackgroundDoPostStartupTasks()
        {
            RaiseJobFrameUpdateEvent(null, 5, JobActionResult.Success, false);

            // Get the location of the user
            LogWriter.Debug("Setting up geo location");

            // Location is resolved only when none is stored. The result is saved at once, so later
            // starts skip the lookup.
            if (_appSettings.GeoLocationCountryCode == null)
            {
                LogWriter.Debug("No Geo Location set, trying to resolve current location");

                var geolocation = CurrencyManager.ResolveGeoLocation();

                LogWriter.Info("Geo Location Resolved to [" + geolocation + "]");

                _appSettings.GeoLocationCountryCode = geolocation;
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info("Geo Location [" + _appSettings.GeoLocationCountryCode + "]");
            }

            RaiseJobFrameUpdateEvent(null, 25, JobActionResult.Success, false);
            LogWriter.Debug("Setting up currency");

            // Get the user's local currency if we don't already have one
            if (_appSettings.CurrencyCode == null && _appSettings.GeoLocationCountryCode != null)
            {
                LogWriter.Debug("No currency set, setting currency based on geo location");
                // Needs a country code. If location resolution returned null, the currency stays
                // unset and is tried again on a later start.
                var user_currency = CurrencyManager.ResolveGeoLocationToCurrency(_appSettings.GeoLocationCountryCode);

                LogWriter.Info("Currency Code Resolved to [" + user_currency + "]");

                _appSettings.CurrencyCode = user_currency;
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info("Currency Code [" + _appSettings.CurrencyCode + "]");
            }

            // Runs whether or not location and currency were just resolved.
            SetupGeoLocation();

            RaiseJobFrameUpdateEvent(null, 45, JobActionResult.Success, false);
            LogWriter.Debug("Updating profile");

            // Explicit request for server data on startup
            UpdateApplicationProfileAndFetchServerData(0);

            LogWriter.Info("Finished updating profile");

            RaiseJobFrameUpdateEvent(null, 65, JobActionResult.Success, false);
            LogWriter.Debug("Connecting to api");

            // Logs in using whatever third-party account is available. This comes after the
            // profile update.
            DoSollavanLoginUsingAnyThirdPartyAPI();

            LogWriter.Info("Finished connecting to api");

            RaiseJobFrameUpdateEvent(null, 85, JobActionResult.Success, false);

            // Check if user has a SendBird user

            LogWriter.Debug("Checking support messages");

            // The chat id is looked up only when none is stored and a chat user already exists for
            // this instance id.
            if (String.IsNullOrEmpty(_appSettings.ChatUserId) && ChatManager.DoesUserExist(ApplicationInstanceId))
            {
                // Try get the chat id to use messaging and attach account info to agent messages
                _appSettings.ChatUserId = ChatManager.GetSafeUserId(ApplicationInstanceId);
            }

            LogWriter.Info("Finished checking support messages");

            // The auto-sync timer is switched on or off to match IsAutoSyncActive, now that the
            // rest of startup has finished.
            SetAutoSyncTimer(IsAutoSyncActive());

            RaiseJobFrameUpdateEvent(null, 100, JobActionResult.Success, false);
            BackgroundJobManager.FinishJob();
		}

        /// <summary>
        /// Passes through to the playlist manager. The shortlist is not involved.
        /// </summary>
        public int GetNoOfTracksFromCursorByCurrentArtist()
        {
            return _playlistManager.GetNoOfTracksFromCursorByCurrentArtist();
        }

        /// <summary>
        /// Relays the playlist manager's new-track event to this class's subscribers.
        /// </summary>
        private void HandleNewTrackStartedPlayingEvent()
        {
            RaiseNewTrackStartedPlayingEvent();
        }

        /// <summary>
        /// Raises only when there is a subscriber. With none, the call does nothing.
        /// </summary>
        private void RaiseNewTrackStartedPlayingEvent()
        {
            if (NewTrackStartedPlayingEvent != null)
            {
                NewTrackStartedPlayingEvent();
            }
        }

        /// <summary>
        /// Tells subscribers whether the fetch added any tracks.
        /// </summary>
        private void RaiseFetchFinishedEvent(bool tracksWereAdded)
        {
            if (FetchFinishedEvent != null)
            {
                FetchFinishedEvent(tracksWereAdded);
            }
        }

        /// <summary>
        /// Passes through the static state of SollavanApiLoginManager.
        /// </summary>
        public bool HasExtendedPermissions()
        {
            return SollavanApiLoginManager.HasExtendedPermissions;
        }

        /// <summary>
        /// Shows an error dialog naming the source, but only the first time that source fails since
        /// the shown list was last cleared.
        /// </summary>
        void HandleDatasourceManager_AuthenticationError(string sourceLabel)
        {
            if (DatasourceAuthenticationErrorShouldBeShown(sourceLabel))
            {
                RaiseShowMessageEvent("Source Authentication Error",
                                      "Failed authenticating with " + sourceLabel + ", please check your connection or the credentials in your settings",
                                      MessageType.Error, MessageButtons.Ok);
            }
        }

        /// <summary>
        /// Adds the label and returns true on its first appearance, and returns false after that.
        /// For example, with source "A", the first call returns true and the second returns false.
        /// </summary>
        bool DatasourceAuthenticationErrorShouldBeShown(string sourceLabel)
        {
            if (!_authenticationErrorsShown.Contains(sourceLabel))
            {
                _authenticationErrorsShown.Add(sourceLabel);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Empties the shown list, so each source's next authentication error is reported again.
        /// </summary>
        void ClearDatasourceAuthenticationErrorShownList()
        {
            _authenticationErrorsShown.Clear();
        }

        /// <summary>
        /// When auto-sync finishes collecting full-sync data, it starts the sync through
        /// DoAutoSync.
        /// </summary>
        private void HandleAutoSyncCollectFullSyncDataFinished()
        {
            DoAutoSync();
        }

        public event GetAccountDevicesEndedEventHandler GetAccountDevicesEndedEvent;
        /// <summary>
        /// Sorts the device list in place by LastUsed, newest first, before passing it on. Nothing
        /// is sorted when there is no subscriber.
        /// </summary>
        private void HandleGetAccountDevicesEndedEvent(int code, List<ProfileDevicesDataModel> devices)
        {
            if (GetAccountDevicesEndedEvent != null)
            {
                devices.Sort(
                    delegate (ProfileDevicesDataModel c1, ProfileDevicesDataModel c2) { return c2.LastUsed.CompareTo(c1.LastUsed); });

                GetAccountDevicesEndedEvent(code, devices);
            }
        }

        /// <summary>
        /// Returns null when CredentialsManager has no wallet info for the key. Otherwise the
        /// username is empty unless stored credentials exist. Only the key, wallet info and
        /// username go into the public model, not the password.
        /// </summary>
        public PublicCredentialModel GetManagedCredentialsData(string walletKey)
        {
            var credentials = CredentialsManager.GetCredentials(walletKey);
            var walletInfo = CredentialsManager.GetWalletInfo(walletKey);
            if (walletInfo != null)
            {
                string username = string.Empty;
                if (credentials != null && credentials.HasCredentials())
                {
                    username = credentials.Username;
                }
                return new PublicCredentialModel(walletKey, walletInfo, username);
            }
            return null;
        }
        /// <summary>
        /// Saves the credentials only when the key, username and password are all non-empty.
        /// Otherwise the call is ignored without any error.
        /// </summary>
        public void UpdateManagedCredentials(string walletKey, string username, string password)
        {
            if(!string.IsNullOrEmpty(walletKey) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                CredentialsManager.UpdateCredentials(walletKey, username, password);
            }
        }
        /// <summary>
        /// A null or empty key is ignored, and CredentialsManager is not called.
        /// </summary>
        public void RemoveManagedCredentials(string walletKey)
        {
            
            if(!string.IsNullOrEmpty(walletKey))
            {
                CredentialsManager.RemoveCredentials(walletKey);
            }
        }
    }
}
