/*
 * Supplies this Windows client's environment values through IEnvironmentSettings. Fixed limits and
 * flags are held as constants, four URLs are read from application settings, and local folder
 * paths are built from the user's temp, Documents, local application data and desktop folders.
 * Every field is set once when an instance is constructed, and each property only returns its
 * field. After construction the only values that can change are the two lists that the properties
 * hand out.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Sollavan;
using Core;
using Core.SyncLogic;

namespace Sollavan
{
	public class EnvironmentSettings : IEnvironmentSettings
	{
		// fixed variables
        private const string _platformIdentifier = "WIN";
		// The API root, the update check's and the exchange-rate feed's URLs are settings (App.config), so a run can point them elsewhere.
		private readonly string _restServiceRootUrl = Properties.Settings.Default.RestServiceRootUrl;
		/// <summary>
		/// Like the root URL, these three are read once by their field initializers, so a settings
		/// change made after construction is not seen by this instance.
		/// </summary>
		private readonly string _latestVersionUrl = Properties.Settings.Default.LatestVersionUrl;
		private readonly string _latestPackageUrl = Properties.Settings.Default.LatestPackageUrl;
		private readonly string _exchangeRateFeedUrl = Properties.Settings.Default.ExchangeRateFeedUrl;
		private const string TechnicalApplicationIdentifier = "ZENRIVEXTrackhunter";
		private const string FriendlyApplicationIdentifier = "Trackhunter";
		/// <summary>
		/// The item and result caps and the 500 MB free-space floor are compile-time constants, so
		/// changing them needs a rebuild, unlike the URLs above.
		/// </summary>
		private const int _maxTracklistItems = 30000;
		private const int _maxSearchResults = 10000;
		private const int _minDiskSpaceAllowedInMB = 500;
		private const int _exchangeRateStaleThesholdDays = 60;
		private const int _maxGetLatestDays = 90;
		private const int _minGetLatestDays = 1;
		/// <summary>
		/// Both boolean flags are constants set to true, so OverrideOfflineContentRightsRestriction
		/// and ConcurrentDatabaseCalls always report true from this class.
		/// </summary>
		private const bool _overrideOfflineContentRightsRestriction = true;
		/// <summary>
		/// These two are exposed as AutoSyncSendHistoryBatchAmount and
		/// AutoSyncMaxTracksInBatchAmount; the field names lack the AutoSync prefix that the
		/// properties carry.
		/// </summary>
		private const int _sendHistoryBatchAmount = 500;
		private const int _maxTracksInBatchAmount = 250;
		// automatic sync settings
		private const int _actionExpiryDays = 60;
		private const int _autoSyncPollIntervalSeconds = 60;
		private const int _autoSyncPollMaxActionsPerBatch = 50;
        private const bool _concurrentDatabaseCalls = true;
		// local environment specific variables
		private readonly string _tempFolderPath = Path.GetTempPath();
		/// <summary>
		/// The update installer uses one fixed file name in the temp folder.
		/// </summary>
		private readonly string _tempAppUpdateFilePath = Path.Combine(Path.GetTempPath(), "Setup.exe");
		private readonly string _coverArtDirectory = Path.Combine(Path.GetTempPath(), "CoverArtCache");
		/// <summary>
		/// SpecialFolder.Personal is the user's Documents folder, giving for example
		/// Documents\Trackhunter\Preload.
		/// </summary>
		private readonly string _preloadDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Trackhunter", "Preload");
		/// <summary>
		/// Starts empty, and nothing in this class adds to it.
		/// </summary>
		private readonly List<LockedAppSetting> _lockedAppSettings = new List<LockedAppSetting>();
		/// <summary>
		/// The folder name repeats the literal of TechnicalApplicationIdentifier rather than
		/// referring to the constant, so changing one does not change the other.
		/// </summary>
		private readonly string _applicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENRIVEXTrackhunter");
		/// <summary>
		/// Directory of the file that holds the assembly containing this class.
		/// </summary>
		private readonly string _applicationInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		private readonly string _applicationReportPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
		private readonly string _synchPackageTempLocation = Path.GetTempPath();
		private readonly List<SyncTransferMethod> _syncTransferMethods = new List<SyncTransferMethod>() { SyncTransferMethod.SerializedZip, SyncTransferMethod.DatabaseFile };
		private List<string> _legacyCleanupPaths;

		// overridable environment settings
        public bool OverrideOfflineContentRightsRestriction { get { return _overrideOfflineContentRightsRestriction; } }
        public bool ConcurrentDatabaseCalls { get { return _concurrentDatabaseCalls; } }
		public string CoverArtDirectory { get { return _coverArtDirectory; } }
		public string PreloadDirectory { get { return _preloadDirectory; } }
		/// <summary>
		/// This list and SyncTransferMethods are handed out by reference, so a caller that adds or
		/// removes entries changes them for every later reader of this instance.
		/// </summary>
		public List<LockedAppSetting> LockedAppSettings { get { return _lockedAppSettings; } }

		// common environment settings
		public string PlatformIdentifier { get { return _platformIdentifier; } }
		public string RestServiceRootUrl { get { return _restServiceRootUrl; } }
		public string LatestVersionUrl { get { return _latestVersionUrl; } }
		public string LatestPackageUrl { get { return _latestPackageUrl; } }
		public string ExchangeRateFeedUrl { get { return _exchangeRateFeedUrl; } }
		public string TempAppUpdateFilePath { get { return _tempAppUpdateFilePath; } }
		public string TempFolderPath { get { return _tempFolderPath; } }
		public string ApplicationDataPath { get { return _applicationDataPath; } }
		public string ApplicationInstallPath { get { return _applicationInstallPath; } }
		public string ApplicationReportPath { get { return _applicationReportPath; } }
		public string SynchPackageTempLocation { get { return _synchPackageTempLocation; } }
		public List<SyncTransferMethod> SyncTransferMethods { get { return _syncTransferMethods; } }
		public int MaxTracklistItems { get { return _maxTracklistItems; } }
		public int MaxSearchResults { get { return _maxSearchResults; } }
		public int MinDiskSpaceAllowedInMB { get { return _minDiskSpaceAllowedInMB; } }
		public int ExchangeRateStaleThesholdDays { get { return _exchangeRateStaleThesholdDays; } }
		public int MaxGetLatestDays { get { return _maxGetLatestDays; } }
		public int MinGetLatestDays { get { return _minGetLatestDays; } }
		// automatic sync settings
		public int AutoSyncSendHistoryBatchAmount { get { return _sendHistoryBatchAmount; } }
		public int AutoSyncMaxTracksInBatchAmount { get { return _maxTracksInBatchAmount; } }
		public int AutoSyncActionExpiryDays { get { return _actionExpiryDays; } }
		public int AutoSyncPollIntervalSeconds { get { return _autoSyncPollIntervalSeconds; } }
		public int AutoSyncPollMaxActionsPerBatch { get { return _autoSyncPollMaxActionsPerBatch; } }
		public List<string> LegacyCleanupPaths { get { return _legacyCleanupPaths; } }
	}
}
