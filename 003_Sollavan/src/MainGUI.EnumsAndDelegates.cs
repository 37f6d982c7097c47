/*
 * Adds to the main form the types it needs for hotkeys, auto-sync images and GUI updates. HotKeys
 * names the global hotkey actions, and KeyModifier holds the modifier keys as combinable flags.
 * Three static bitmaps give the images for the auto-sync states. Each delegate type copies the
 * parameters and return type of one GUI update method, so an instance can be passed to
 * Control.Invoke or BeginInvoke with matching arguments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Notifications;
using Core.WebDialog;
using Sollavan.Properties;
using NAudio.Wave;
using System.Drawing.Text;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;

namespace Sollavan
{
    public partial class MainGUI : Form
    {
        #region Enums

        #region HotKeys Enum

        #region An enum for global hotkeys

        /// <summary>
        /// Explicit values fix each action's number from 0 to 5, so reordering the members does not
        /// change them.
        /// </summary>
        public enum HotKeys
        {
            Next = 0,
            NextArtist = 1,
            Previous = 2,
            Skip = 3,
            AddToShortlist = 4,
            ToggleFastListen = 5
        };

        #endregion

        #endregion

        #region KeyModifier Enum

        #region An enum to represent modifier keys for use with global hotkeys

        /// <summary>
        /// Powers of two so modifiers combine with bitwise OR, for example Control | Shift = 6. The
        /// values equal the Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN flags.
        /// </summary>
        internal enum KeyModifier
        {
            /// <summary>
            /// Zero means no modifier and leaves a combination unchanged when OR-ed in.
            /// </summary>
            None = 0,
            Alt = 1,
            Control = 2,
            Shift = 4,
            WinKey = 8
        }

        #endregion

        #endregion

        #endregion

        #region Delegates
        /// <summary>
        /// Static readonly, so each image is read from resources once when the type initializes and
        /// is shared by every MainGUI instance. Disposing one of these bitmaps would affect all
        /// users.
        /// </summary>
        private static readonly Bitmap AutoSyncActiveImage = Resources.autosync_active;
        private static readonly Bitmap AutoSyncLocalChangesImage = Resources.autosync_local_changes;
        private static readonly Bitmap AutoSyncInProgressImage = Resources.autosync_inprogress;

        /// <summary>
        /// Carries a single track, while the two delegates that follow carry whole lists.
        /// </summary>
        private delegate void AddTrackToShortlistGUICallback(DLL_Track trackToAdd);

        private delegate void AddTracksToPlaylistCallback(List<DLL_Track> tracksToAdd);

        private delegate void AddTracksToPlaylistGUICallback(List<DLL_Track> tracksToAdd);

        private delegate void ApplicationControllerPreloadsChangedEventCallback();

        /// <summary>
        /// Takes the ApplicationLogic that raised the event and which track list was cleared.
        /// </summary>
        private delegate void ApplicationControllerTrackListClearedEventCallback(ApplicationLogic l,
            TrackListType type);

        private delegate void ApplicationControllerTrackUpdatedEventCallback(DLL_Track track, TrackListType list);

        private delegate void ClearPlaylistGUICallback();

        private delegate void ClearShortlistGUICallback();

        private delegate void HandleApplicationControllerPlaylistChangedEventCallback();

        private delegate void HandleAutoSyncLocalQueueChangedCallback(int count);

        private delegate void HandleAutoSyncPollFinishedEventCallback();

        private delegate void HandleAutoSyncPollStartedEventCallback();

        private delegate void HandleFetchFinishedEventCallback(bool tracksWereAdded);

        /// <summary>
        /// The only delegate here with a return value; its signature matches
        /// GUIHelper.ShowMessageAndGetResponse. A call made through Control.Invoke can therefore
        /// hand the user's answer back to the calling thread.
        /// </summary>
        private delegate MessageResult HandleGUIMessageCallback(string title, string message, MessageType messageType,
            MessageButtons messageButtons);

        private delegate void HandleGUINotificationMessageCallback(NotificationMessageType messageType,
            string message);

        private delegate void HandleNewTrackStartedPlayingEventCallback();

        private delegate void HandleOpenDialogEventCallback(WebDialogSpec webDialogSpec);

        private delegate void HandleOpenGetStartedWithEmailEventCallback();

        private delegate void RebuildGUIPlaylistCallback();

        private delegate void RebuildGUIShortlistCallback();

        /// <summary>
        /// Takes whether this is the first message load and how many messages there are.
        /// </summary>
        private delegate void ReportMessagesToReadCallback(bool initialMessageLoad, int messageCount);

        private delegate void SetJobLabelCallback(string text);

        private delegate void SetProgressBarMaximumCallback(int newValue);

        private delegate void ShowCancelJobButtonCallback(bool show);

        private delegate void UpdateAccountConnectionLabelsCallback();

        private delegate void UpdateAutoSyncImageButtonStateCallback();

        private delegate void UpdateAutoSyncLocalChangesImageBoxCallback(bool areLocalChanges);

        private delegate void UpdateGUIForApplicationExitCallback();

        private delegate void UpdateGUIForPlaylistTrackRemovedCallback(DLL_Track trackRemoved);

        private delegate void UpdateGUIForPlaylistTracksRemovedCallback(List<DLL_Track> tracksRemoved);

        private delegate void UpdateGUIForShortlistTrackRemovedCallback(DLL_Track trackRemoved);

        private delegate void UpdateGUIForTrackLikedCallback(DLL_Track trackLiked);

        private delegate void UpdatePlaylistGUICallback();

        private delegate void UpdateProgressBarCallback(int newValue);

        /// <summary>
        /// Takes a JobActionResult rather than a colour, so the colour is chosen from the job's
        /// outcome.
        /// </summary>
        private delegate void UpdateProgressBarColourCallback(JobActionResult actionResult);

        private delegate void UpdateShortlistGUICallback();

        private delegate void UpdateTracksOnPlaylistGUICallback(List<DLL_Track> tracksToUpdate);

        private delegate void UpdateTracksOnShortlistGUICallback(List<DLL_Track> tracksToUpdate);

        #endregion
    
    }
}
