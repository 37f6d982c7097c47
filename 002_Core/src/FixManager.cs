/*
 * Applies a remote fix, selected by a code, and reports progress as text through FixActionEvent:
 * Started, then Action lines, then Finished. Only fix type 1 is acted on. For it, a replacement
 * database file is downloaded to the temp location and swapped in for the application's database.
 * The current database is first renamed to a timestamped backup. If the new file cannot be moved
 * into place, the backup is restored; if it can, the backup is deleted. Every path ends by marking
 * the background job finished, pausing, and cleaning up, so the next queued job can start.
 */
using System;
using System.IO;
using APICommon;
using APICommon.Common;
using log4net;
using Core.Analytics;
using HtmlAgilityPack;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security;
using Environment = System.Environment;
using Core.MediaPlayer;
using Core.Generic;

namespace Core
{
    class FixManager
    {
        public static event ApplicationLogic.FixActionEventHandler FixActionEvent;

        /// <summary>
        /// The logger is keyed to ApplicationLogic, not FixManager, so these entries appear under
        /// that class's logger.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(typeof(ApplicationLogic));

        /// <summary>
        /// Ends with BackgroundJobManager.CleanupJob, so this is meant to run as the current
        /// background job; the cleanup clears that job's state and starts the next queued one.
        /// </summary>
        internal static void PerformApplyFix(string code, ApplicationLogic sollavanApp)
        {
            LogWriter.Info(String.Format("Applying Application Fix Code[{0}]", code));

            RaiseFixActionEvent(FixActionCode.Started, String.Format("Getting fix..{0}", Environment.NewLine));
            var fix= Utils.SendApplicationFixRequest(code);

            if (fix.Successful)
            {
                // Any successful response with another fix code is only reported as unrecognised.
                if (fix.FixCode == 1)
                {
                    WriteActionProgressLine("Starting fix..");
                    WriteActionProgressLine("Downloading fix data..");

                    // The response payload is cast to a string and used as the download address.
                    var dataLink = (string) fix.Data;

                    var fixDataFile = Path.Combine(sollavanApp.EnvironmentSettings.SynchPackageTempLocation, "sollavan.s3db");
                    // The download must both report success and leave a file at the expected path
                    // before anything is replaced.
                    if (ContentFetcher.DownloadFile(dataLink, fixDataFile) && File.Exists(fixDataFile))
                    {
                        WriteActionProgressLine("Replacing database..");
                        var databaseReplaced = false;

                        var databaseTargetPath = Path.Combine(sollavanApp.EnvironmentSettings.ApplicationDataPath,
                            "sollavan.s3db");

                        // The live database is renamed aside rather than copied, which frees the
                        // target path for the new file and keeps the old one intact.
                        var databaseBackupPath = StringHelper.AppendTimeStampToFileName(databaseTargetPath);
                        try
                        {
                            // If this rename fails, nothing is replaced, and the downloaded file
                            // stays in the temp folder.
                            File.Move(databaseTargetPath, databaseBackupPath);
                            WriteActionProgressLine("Active database moved.");
                            databaseReplaced = true;
                        }
                        catch (Exception e)
                        {
                            LogWriter.Error(ErrorHandling.ExtractExceptionInfo(e,
                                String.Format("Failed moving ORIGINAL database file Source[{0}] Target [{1}]",
                                    databaseTargetPath, databaseBackupPath)));
                            WriteActionProgressLine("Failed replacing database.");
                        }

                        if (databaseReplaced)
                        {
                            //now try moving new db into place
                            var databaseFixed = false;
                            try
                            {
                                // The downloaded file is moved into place, so it no longer exists
                                // at the temp path afterwards.
                                File.Move(fixDataFile, databaseTargetPath);
                                WriteActionProgressLine("Database replaced, please restart Sollavan.");
                                databaseFixed = true;
                            }
                            catch (Exception e)
                            {
                                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(e,
                                    String.Format("Failed moving database file Source[{0}] Target [{1}]", fixDataFile,
                                        databaseTargetPath)));
                                WriteActionProgressLine("Failed replacing database.");
                            }

                            // Rollback deletes any file already at the target first, because
                            // File.Move throws when the destination exists.
                            if (!databaseFixed)
                            {
                                //try to put the old one back
                                try
                                {
                                    if (File.Exists(databaseTargetPath))
                                    {
                                        File.Delete(databaseTargetPath);
                                    }
                                    File.Move(databaseBackupPath, databaseTargetPath);
                                    WriteActionProgressLine("Original database moved back.");
                                }
                                catch (Exception ex2)
                                {
                                    LogWriter.Error(ErrorHandling.ExtractExceptionInfo(ex2,
                                        String.Format("Failed moving ORIGINAL database file BACK Source[{0}] Target [{1}]",
                                            databaseBackupPath, databaseTargetPath)));
                                    WriteActionProgressLine("Failed putting original database back.");
                                }
                            }
                            else //clean up the previous db
                            {
                                // A failure to delete the backup is only logged; the fix still
                                // counts as applied.
                                try
                                {
                                    if (File.Exists(databaseBackupPath))
                                    {
                                        File.Delete(databaseBackupPath);
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogWriter.Error(ErrorHandling.ExtractExceptionInfo(e,
                                        String.Format("Failed cleaning up old corrupt database file [{0}]",
                                            databaseBackupPath)));
                                }
                            }
                        }
                    }
                    else
                    {
                        WriteActionProgressLine("Failed getting fix data.");
                    }
                }
                else
                {
                    WriteActionProgressLine("Unrecognised fix type.");
                }
            }
            else
            {
                WriteActionProgressLine("Fix not available.");
            }
            
            // Reached on every path, including "Fix not available" and failed downloads, so
            // listeners always get a Finished event.
            RaiseFixActionEvent(FixActionCode.Finished, String.Format("Finished.{0}", Environment.NewLine));
            BackgroundJobManager.ShowJobFinished();
            // Waits the default two seconds so "Done" stays visible before CleanupJob blanks the
            // GUI.
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }


        /// <summary>
        /// Each message ends with a newline, so a listener can append the texts straight into a log
        /// view.
        /// </summary>
        private static void WriteActionProgressLine(string message)
        {
            RaiseFixActionEvent(FixActionCode.Action, String.Format("{0}{1}", message, Environment.NewLine));
        }

        /// <summary>
        /// Raising with no subscribers is a no-op rather than a null-reference error.
        /// </summary>
        private static void RaiseFixActionEvent(FixActionCode code, string message)
        {
            if (FixActionEvent != null)
            {
                FixActionEvent(code, message);
            }
        }

    }
}
