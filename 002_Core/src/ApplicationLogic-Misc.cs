/*
 * Gathers small accessors for managers, settings and the database reset state, a helper that
 * raises the load event, and the housekeeping timer handler, which refreshes profile and server
 * data when that will not clash with other work.
 */
using System;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;
using Core.InAppMessaging;

namespace Core
{
    public partial class ApplicationLogic
    {
        public bool IsAutoSyncCatchupOn()
        {
            return AutoSyncManager.CatchupIsOn();
        }

        internal SerializableDictionary<string, DateTime> GetDataSourceLastFetchTimes()
        {
            return _datasourceManager.GetLastFetchTimes();
        }

        internal TrackListManager GetPlaylistManager()
        {
            return _playlistManager;
        }

        internal TrackListManager GetShortlistManager()
        {
            return _shortlistManager;
        }

        private void FireAppLoadEvent(string message)
        {
            if (AppLoadEvent != null)
            {
                AppLoadEvent(this, message);
            }
        }

        public bool DatabaseWasReset
        {
            get { return _dataAccessManager.DatabaseWasReset; }
        }

        public string DatabaseResetPath
        {
            get { return _dataAccessManager.DatabaseResetPath; }
        }

        public string GetChatUserID()
        {
            return _appSettings.ChatUserId;
        }

        public int GetUnreadChatMessagesCount()
        {
            return ChatManager.UnreadMessageCount;
        }

        /// <summary>
        /// This handles the System.Timers elapsed event, which by default fires on a thread pool
        /// thread rather than the caller's thread.
        /// </summary>
        private void HousekeepingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // A tick is skipped while an auto-sync poll runs. Otherwise the refresh goes ahead if
            // the environment allows concurrent database calls or no job is busy. IsProcessing
            // gets false here, whereas user actions pass true.
            if (AutoSyncPollInProgress() == false)
            {
                if (_envSettings.ConcurrentDatabaseCalls || BackgroundJobManager.IsProcessing(false) == false)
                {
                    // This passes 2, whereas Housekeeping passes 1 to the same refresh method.
                    UpdateApplicationProfileAndFetchServerData(2);
                }
            }
        }
        
    }
}
