/*
 * Runs cleanup either periodically or at shutdown. Once the data layer is initialised, it
 * refreshes the profile and server data, prunes preloads and cover art with arguments that depend
 * on the caller, trims track history, and deletes the files in any configured legacy folders.
 * Legacy cleanup logs the error from each folder and moves on, so one failing path does not stop
 * the others.
 */
using System;
using System.Linq;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using System.IO;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Housekeeping

        public void Housekeeping(bool calledFromShutdown = false)
        {
            LogWriter.Warn(String.Format("Housekeeping() calledFromShutdown[{0}]", calledFromShutdown));

            // With no initialised data layer, nothing runs, not even the shutdown analytics event.
            if (DataAccessManager.IsInitialised == false)
            {
                return;
            }

            if (calledFromShutdown == true)
            {
                Analytics.AppClient.SendEvent(Analytics.Event.Shutdown);
            }

            UpdateApplicationProfileAndFetchServerData(1);

            // Outside shutdown both cleanups get (0, -1). At shutdown preloads get (70, 20) and
            // cover art gets (10, 90).
            if (calledFromShutdown == false)
            {
                CleanupPreloads(0, -1);
                CleanupCoverArt(0, -1);
            }
            else
            {
                CleanupPreloads(70, 20);
                CleanupCoverArt(10, 90);
            }

            _trackHistoryManager.CleanupTrackHistory();

            CleanupLegacyPaths(); 
        }

        private void CleanupLegacyPaths()
        {
            if (_envSettings.LegacyCleanupPaths != null && _envSettings.LegacyCleanupPaths.Count > 0)
            {
                foreach (var path in _envSettings.LegacyCleanupPaths)
                {
                    LogWriter.Warn("Cleaning up legacy path [" + path + "]");

                    // An empty entry is still logged above, but it is skipped here.
                    if (string.IsNullOrEmpty(path) == false)
                    {
                        // Any exception for this path is logged and the loop goes on to the next
                        // path. Files deleted before the failure stay deleted.
                        try
                        {
                            var folder = new DirectoryInfo(path);
                            if (folder.Exists)
                            {
                                var count = 0;

                                // EnumerateFiles with no arguments lists only the top level, so
                                // subfolders and their contents are left in place.
                                foreach (var f in folder.EnumerateFiles())
                                {
                                    if (f.Exists)
                                    {
                                        // The count goes up before Delete. If a delete throws, the
                                        // catch runs and the tally for this path is never logged.
                                        count = count + 1;
                                        f.Delete();
                                    }
                                }

                                LogWriter.Warn(String.Format("Cleaned up fileCount[{0}] from legacy path [{1}]", count, path));
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, String.Format("Failed cleaning up legacy path {0}", path)));
                        }
                    }
                }
            }
        }

        #endregion Housekeeping
    }
}
