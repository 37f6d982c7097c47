namespace Core
{
    using APICommon.Common;
    using Core.SyncLogic;
    using System.Collections.Generic;

    /// <summary>
    /// Various setting/methods that are dependent on the target environment/platform that the app runs on
    /// </summary>
    public interface IEnvironmentSettings
    {
        /// <summary>
        /// Identifies the platform the app is running on.
        /// </summary>
        string PlatformIdentifier { get; }
        /// <summary>
        /// Root URL of the product's REST API; ApiUtils.RestServiceRootUrl is set from it at startup.
        /// </summary>
        string RestServiceRootUrl { get; }
        string LatestVersionUrl { get; }
        string LatestPackageUrl { get; }
        /// <summary>
        /// The exchange-rate feed's URL template; ExchangeRateFetcher.BaseFeedURL is set from it at startup.
        /// </summary>
        string ExchangeRateFeedUrl { get; }
        string TempAppUpdateFilePath { get; }
        string TempFolderPath { get; }
        string CoverArtDirectory { get; }
        string PreloadDirectory { get; }
        /// <summary>
        /// App settings the platform fixes so that users cannot change them.
        /// </summary>
        List<LockedAppSetting> LockedAppSettings { get; }

        /// <summary>
        /// Gets the path the app uses to store its data
        /// </summary>
        string ApplicationDataPath { get; }

        /// <summary>
        /// Gets the path the app is installed in, ie: where the binary/exe resides
        /// </summary>
        string ApplicationInstallPath { get; }

        string ApplicationReportPath { get; }

        /// <summary>
        /// Gets the path that the synch package is temporarily saved to
        /// </summary>
        string SynchPackageTempLocation { get; }

        /// <summary>
        /// The ways a sync package can be moved for this platform.
        /// </summary>
        List<SyncTransferMethod> SyncTransferMethods { get; }

        int MaxTracklistItems { get; }
        int MaxSearchResults { get; }
        int MinDiskSpaceAllowedInMB { get; }
        int ExchangeRateStaleThesholdDays { get; }
        int MaxGetLatestDays { get; }
        int MinGetLatestDays { get; }
        /// <summary>
        /// Limits for auto sync: batch sizes, the age in days after which actions expire, and the
        /// polling interval.
        /// </summary>
        int AutoSyncSendHistoryBatchAmount { get; }
        int AutoSyncMaxTracksInBatchAmount { get; }
        int AutoSyncActionExpiryDays { get; }
        int AutoSyncPollIntervalSeconds { get; }
        /// <summary>
        /// Maximum number of actions handled in one polling batch.
        /// </summary>
        int AutoSyncPollMaxActionsPerBatch { get; }

        /// <summary>
        /// Whether the database may be called from more than one thread at a time.
        /// </summary>
        bool ConcurrentDatabaseCalls { get; }
        /// <summary>
        /// Paths to delete during cleanup.
        /// </summary>
        List<string> LegacyCleanupPaths { get; }
        bool OverrideOfflineContentRightsRestriction { get; }
    }
}
