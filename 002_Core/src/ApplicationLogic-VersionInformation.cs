/*
 * Builds a text block of version details, handles a track after it is tagged, and forwards
 * auto-sync notifications. The version text lists the profile and instance ids, the core code
 * version, the name and version of the assembly that holds GeneralHelper, and the config version
 * of each music source. The auto-sync handlers either raise the matching event when it has
 * subscribers, or turn the message into a dialog or notification.
 */
using System;
using System.Linq;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;
using System.Reflection;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Get version and properties

        private void CollectAndExposeDetailedVersionInformation()
        {
            // The text is stored in a field and rebuilt only when this method runs again.
            _detailedVersionInformation = GetDetailedVersionInformation();
        }

        private string GetDetailedVersionInformation()
        {
            string details = "ProfileID: " + GetRemoteProfileID() + "\n";
            details = details + "InstanceID: " + GetAppInstanceID() + "\n";

            // Each line ends in "\n", and the extra leading "\n" puts a blank line between
            // sections.
            details += "\nCode version info:\n";
            details = details + "Core: " + GetCodeVersion() + "\n";

            // This reads the name and version of the assembly that defines
            // APICommon.GeneralHelper, not the core's own assembly.
            var codeVersionInfo = typeof(APICommon.GeneralHelper).Assembly.GetName();
            details = details + "(" + codeVersionInfo.Name + ") Library: " + codeVersionInfo.Version + "\n";

            details += "\nMusic source config version info:\n";
            // One line is written per key and value pair, in the order the datasource manager
            // returns them.
            foreach(var pair in _datasourceManager.GetConfigurationVersionInformation())
            {
                details = details + pair.Key + ": " + pair.Value + "\n";
            }

            return details;
        }

        #endregion Get version and properties

        public void ProcessTaggedTrack(DLL_Track trackTagged)
        {
            // Delete the file from shortlist if configured to
            //
            if (GetApplicationSettings().RemoveFileFromShortlistAfterTagging)
            {
                RemoveTrackFromShortlist(trackTagged, true, true);
            }
        }

        /// <summary>
        /// These handlers are static, so they read static events that are shared across all
        /// instances of the class.
        /// </summary>
        private static void HandleAutoSyncPollFinishedEvent()
        {
            if (AutoSyncPollFinished != null)
            {
                AutoSyncPollFinished();
            }
        }

        private static void HandleAutoSyncPollStartedEvent()
        {
            if (AutoSyncPollStarted != null)
            {
                AutoSyncPollStarted();
            }
        }

        internal void HandleAutoSyncPollErrorEvent(MessageType type, string message)
        {
            // Only MessageType.Error opens a dialog with an OK button. Every other type becomes a
            // warning notification.
            if(type.Equals(MessageType.Error))
            {
                RaiseShowMessageEvent("AutoSync", message, MessageType.Error, MessageButtons.Ok);
            }
            else
            {
                RaiseShowNotificationMessageEvent(NotificationMessageType.Warning, message);
            }
        }

        internal void HandleAutoSyncLocalQueueChanged(int count)
        {
            // Count is passed to subscribers as received, and nothing happens if there are none.
            if(AutoSyncLocalQueueChanged != null)
            {
                AutoSyncLocalQueueChanged(count);
            }
        }

        internal void HandleAutoSyncFullResyncStarted()
        {
            RaiseShowNotificationMessageEvent(NotificationMessageType.General, "Resynchronising everything");
        }
    }
}
