/*
 * Handles the main window's menu, button and list events, and the callbacks that background jobs
 * and the application controller raise to update the window. Menu and button handlers mostly check
 * that no background job is processing and confirm with the user where data would be cleared. They
 * then hand the work to _applicationController or open a modal dialog. Callbacks that may arrive
 * on a worker thread test InvokeRequired and re-enter themselves through Invoke on the UI thread
 * before touching controls. Drop-down opening handlers re-read controller state each time a menu
 * opens, so checks and enabled states reflect that moment instead of being tracked separately.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Analytics;
using Core.Notifications;
using Core.SyncLogic;
using Core.WebDialog;
using Sollavan.Properties;
using Sollavan.ShoppingCart;
using static System.String;

namespace Sollavan
{
    public partial class MainGUI : Form
    {
        #region Custom Methods
        // *** Custom methods start here ***

        // ReSharper disable once InconsistentNaming
        private void UpdateAccountConnectionLabels()
        {
            // Off the UI thread the method re-enters itself through Invoke, which blocks the
            // caller until the labels are updated; the else branch always runs on the UI thread.
            if (InvokeRequired)
            {
                UpdateAccountConnectionLabelsCallback d = UpdateAccountConnectionLabels;
                Invoke(d, new object[] { });
            }
            else
            {
                // A null name or address is shown as empty text, so no value from a previous
                // profile stays on the labels.
                string displayName      = _applicationController.GetUserProfileFriendlyName(); 
                string emailAddress     = _applicationController.GetUserProfileEmailAddress();
                AccountConnectionFriendlyName.Text = CommonHelper.EmptyIfNull(displayName);
                AccountConnectionEmailAddress.Text = CommonHelper.EmptyIfNull(emailAddress);
                var avatar              = _applicationController.GetUserProfileAvatar();
                // The avatar is a file path; an empty path or a file that no longer exists clears
                // the picture instead of failing.
                if (!IsNullOrEmpty(avatar) && File.Exists(avatar))
                {
                    var fileStream      = new FileStream(avatar, FileMode.Open, FileAccess.Read);
                    // Image.FromStream needs its stream for as long as the image is used, so the
                    // pixels are copied into a new Bitmap that stays valid after the stream is
                    // closed below.
                    using (var loadedImage = Image.FromStream(fileStream))
                    {
                        AccountConnectionAvatar.Image = new Bitmap(loadedImage);
                    }
                    fileStream.Close();

                }
                else
                {
                    AccountConnectionAvatar.Image = null;
                }

                // Both icons are set on every refresh, so losing extended permissions or premium
                // status hides them again.
                VIPIconContainer.Visible        = _applicationController.HasExtendedPermissions();
                PremiumIconContainer.Visible    = _applicationController.IsPremium;
            }
        }

        private void DiscussSollavanOnFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The screen view is recorded for analytics before the fan page opens in the browser.
            AppClient.ViewScreen(Core.Analytics.Screen.DiscussOnFacebook);
            NetworkHelper.OpenURLInBrowser(_applicationController.GetFacebookSollavanFanPageUrl());
        }

        private void PlaylistTrackListDoubleClick(object sender, EventArgs e)
        {
            // A double-click on empty space has no selection. Only the first selected row is
            // played, and its Tag must hold a DLL_Track or the direct cast throws.
            if (PlaylistTrackList.SelectedItems.Count > 0)
            {
                var dllTrack = (DLL_Track)PlaylistTrackList.SelectedItems[0].Tag;

                // The controller starts playback; the two updates after it redraw the playlist and
                // the track-list controls from the controller's new state.
                _applicationController.PlayFromPlaylistTrack(dllTrack);

                UpdatePlaylistGUI();
                UpdateTrackListGUIControls();
            }
            // The selection is cleared whether or not a track was played.
            PlaylistTrackList.SelectedItems.Clear();
        }

        private void ShortlistTrackListDoubleClick(object sender, EventArgs e)
        {
            if (ShortlistTrackList.SelectedItems.Count > 0)
            {
                var dllTrack = (DLL_Track)ShortlistTrackList.SelectedItems[0].Tag;

                // Same flow as the playlist double-click, using the shortlist's own play and
                // redraw calls.
                _applicationController.PlayFromShortlistTrack(dllTrack);

                UpdateShortlistGUI();
                UpdateTrackListGUIControls();
            }
            ShortlistTrackList.SelectedItems.Clear();
        }
        private void MainGUISizeChanged(object sender, EventArgs e)
        {
            // Column widths are refitted for both lists on every resize, including when the window
            // is minimized.
            AlignPlaylistColumnsToFit();
            AlignShortlistColumnsToFit();

            // A minimized list is not scrolled; restoring the window raises SizeChanged again and
            // the scroll runs then.
            if (!WindowState.Equals(FormWindowState.Minimized))
            {
                EnsurePlayingTrackIsVisible();
            }

        }

        private void CreateAppReportToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The report dialog opens only when IsProcessing(true) reports no running job.
            if (!BackgroundJobManager.IsProcessing(true))
            {
                var sendAppReport = new SendAppReportGUI(_applicationController);
                sendAppReport.ShowDialog();
            }
        }

        private void DebugModeToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The new debugging state is the negation of the current one, so each click toggles
            // it.
            _applicationController.SetDebugging(!_applicationController.DebuggingModeEnabled());
        }

        #region JobGUI interactions

        public MessageResult HandleGUIMessage(string title, string message, MessageType messageType,
            MessageButtons messageButtons)
        {
            // From a worker thread the method marshals itself onto the UI thread. Invoke waits for
            // the delegate, so the worker blocks until the user answers and then receives the
            // boxed MessageResult.
            if (InvokeRequired)
            {
                HandleGUIMessageCallback d = HandleGUIMessage;
                return (MessageResult) Invoke(d, title, message, messageType, messageButtons);
            }
            return GUIHelper.ShowMessageAndGetResponse(title, message, messageType, messageButtons);
        }

        public void HandleOpenWebDialogEvent(WebDialogSpec webDialogSpec)
        {
            if (InvokeRequired)
            {
                HandleOpenDialogEventCallback d = HandleOpenWebDialogEvent;
                // The delegate shows a modal WebDialogGUI, so Invoke returns and the raising
                // thread continues only after the dialog is closed.
                Invoke(d, webDialogSpec);
                return;
            }

            var dialogGui = new WebDialogGUI(_applicationController, webDialogSpec);
            dialogGui.ShowDialog();
        }
        public void HandleGUINotificationMessage(NotificationMessageType messageType, string message)
        {
            if (InvokeRequired)
            {
                HandleGUINotificationMessageCallback d = HandleGUINotificationMessage;
                Invoke(d, messageType, message);
                return;
            }

            // Once on the UI thread the message goes to the tray balloon through
            // ShowNotificationMessage.
            ShowNotificationMessage(message);
        }


        private void ShowNotificationMessage(string message)
        {
            try
            {
                string shortenedMessage = message;
                // NotifyIcon.Text rejects tooltips longer than 63 characters, so only the tooltip
                // is cut. A 100-character message becomes its first 62 characters there, while the
                // balloon text below keeps all 100.
                if (message.Length > 63)
                {
                    shortenedMessage = message.Substring(0, 62);
                }
                // ReSharper disable once AssignNullToNotNullAttribute
                notifyIcon.Icon = new Icon(Path.GetFullPath(@"Resources\Sollavan.ico"));
                notifyIcon.Text = shortenedMessage;
                // The tray icon has to be visible for ShowBalloonTip to display anything.
                notifyIcon.Visible = true;
                notifyIcon.BalloonTipTitle = "Sollavan";
                notifyIcon.BalloonTipText = message;
                notifyIcon.ShowBalloonTip(100);

            }
            catch (Exception ex)
            {
                // Any failure, such as the icon file missing from Resources under the current
                // directory, is only written to the console, so showing a notification never
                // throws to the caller.
                Console.WriteLine(ex);
            }
        }


        public void UpdateGUIForApplicationExit()
        {
            // Raised from the update download job's thread. Application.Exit runs the closing
            // handlers on the thread that calls it, and their messages wait for the UI thread, so
            // the exit is run there.
            if (InvokeRequired)
            {
                UpdateGUIForApplicationExitCallback d = UpdateGUIForApplicationExit;
                Invoke(d, new object[] { });
                return;
            }
            ExitApplication();
        }

        public void UpdateGUIForApplicationCleanupProgress(int progress, JobActionResult actionResult)
        {
            // DoEvents processes queued window messages before the bar changes, so the form keeps
            // repainting while cleanup reports progress.
            Application.DoEvents();
            // The colour is set before the value, so each step is drawn in the colour for that
            // step's result.
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
        }

        public void UpdateGUIForPlaylistTrackRemoved(DLL_Track trackRemoved)
        {
            if (InvokeRequired)
            {
                UpdateGUIForPlaylistTrackRemovedCallback d = UpdateGUIForPlaylistTrackRemoved;
                Invoke(d, trackRemoved);
            }
            else
            {
                // The row is removed first, then the list and tab headings are refreshed from the
                // controller.
                RemoveTrackFromPlayListGUI(trackRemoved);
                UpdatePlaylistGUI();
                UpdateTabHeadings();
            }
        }
        public void UpdateGUIForPlaylistTracksRemoved(List<DLL_Track> tracksRemoved)
        {
            if (InvokeRequired)
            {
                // Same steps as the single-track version, with the whole list removed in one call.
                UpdateGUIForPlaylistTracksRemovedCallback d = UpdateGUIForPlaylistTracksRemoved;
                Invoke(d, tracksRemoved);
            }
            else
            {
                RemoveTracksFromPlayListGUI(tracksRemoved);
                UpdatePlaylistGUI();
                UpdateTabHeadings();
            }
        }

        public void UpdateGUIForShortlistTrackRemoved(DLL_Track trackRemoved)
        {
            if (InvokeRequired)
            {
                UpdateGUIForShortlistTrackRemovedCallback d = UpdateGUIForShortlistTrackRemoved;
                Invoke(d, trackRemoved);
            }
            else
            {
                // Unlike playlist removal, a shortlist removal also refreshes the controls and the
                // preload menu item that depend on the shortlist.
                RemoveTrackFromShortListGUI(trackRemoved);
                UpdateShortlistGUI();
                UpdateTabHeadings();
                UpdateShortlistBasedControls();
                UpdatePreloadMenuItemStatus();
            }
        }

        public void UpdateGUIForTrackLiked(DLL_Track trackLiked)
        {
            // A null track is ignored before any thread check, so nothing is marshalled for it.
            if (trackLiked != null)
            {
                if (InvokeRequired)
                {
                    UpdateGUIForTrackLikedCallback d = UpdateGUIForTrackLiked;
                    Invoke(d, trackLiked);
                }
                else
                {
                    // Only the liked track is appended and the shortlist is not rebuilt; its
                    // columns are refitted once the row is in.
                    AddTrackToShortlistGUI(trackLiked);
                    UpdateTabHeadings();
                    AlignShortlistColumnsToFit();
                    UpdateShortlistBasedControls();
                    UpdatePreloadMenuItemStatus();
                }
            }
        }

        public void UpdateGUIForRecheckPricesProgress(int progress, JobActionResult actionResult)
        {
            // Recheck progress moves only the bar and its colour; the job label is left as it is.
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
        }

        public void UpdateGUIForPreloadProgress(int progress, string text, JobActionResult actionResult, List<PreloadTrack> tracks)
        {
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
            // The label text arrives with each preload step, and the preload menu item is
            // refreshed so its state follows the job while it runs.
            SetJobLabel(text);
            UpdatePreloadMenuItemStatus();
        }

        public void UpdateGUIForPlaylistTrackUpdateProgress(int progress, JobActionResult actionResult)
        {
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
        }

        public void UpdateGUIJobLabel(string jobLabel)
        {
            SetJobLabel(jobLabel);
        }

        public void UpdateGUIForPlaylistTracksAdded(List<DLL_Track> tracksAdded)
        {
            // Rows for the new tracks are added to the existing list, then headings, controls and
            // column widths are brought up to date.
            AddTracksToPlaylistGUI(tracksAdded);
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            AlignPlaylistColumnsToFit();
        }
        public void UpdateGUIForPlaylistTracksUpdated(List<DLL_Track> tracksUpdated)
        {
            // Existing rows are updated in place rather than removed and added again.
            UpdateTracksOnPlaylistGUI(tracksUpdated);
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }
        public void UpdateGUIForShortlistTracksUpdated(List<DLL_Track> tracksUpdated)
        {
            UpdateTracksOnShortlistGUI(tracksUpdated);
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }

        public void UpdateGUIForFilterStart(int totalTrackCount)
        {
            // During filtering the bar counts tracks rather than percent. With 250 tracks the
            // maximum is 250, and UpdateGUIForFilterProgress(125) shows half. The colour is set
            // for Success so an earlier result's colour does not carry over.
            SetProgressBarMaximum(totalTrackCount);
            UpdateProgressBarColour(JobActionResult.Success);
            UpdateProgressBar(0);
        }

        public void UpdateGUIForFilterProgress(int progressValue)
        {
            UpdateProgressBar(progressValue);
        }

        public void UpdateGUIForFilterFinished()
        {
            // Background jobs are paused, then the bar goes back to 0 and to the 0 to 100 scale
            // that UpdateGUIForFilterStart replaced.
            BackgroundJobManager.Pause();
            UpdateProgressBar(0);
            SetProgressBarMaximum(100);
        }

        #endregion


        private void UpdateGUIForDownloadUpdateProgress(int progressAmount)
        {
            // Only the value changes; the label and colour stay as they are.
            UpdateProgressBar(progressAmount);
        }

        public void UpdateGUIForBackgroundJob(string jobMessage, int progressAmount, bool showCancelJobButton)
        {
            // One call sets the job label, the progress value and whether the cancel button shows.
            SetJobLabel(jobMessage);
            UpdateProgressBar(progressAmount);
            ShowCancelJobButton(showCancelJobButton);
        }

        // *** Custom methods end here ***
        #endregion


        #region Event Methods

        private void HelpToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            // Runs each time the Help menu opens, so the debug check, the unread count in the Chat
            // caption (for example "Chat (3)") and the Chat item's visibility are read fresh.
            // Without a chat user ID the item is hidden.
            debugModeToolStripMenuItem.Checked = _applicationController.DebuggingModeEnabled();
            chatToolStripMenuItem.Text = $"Chat ({_applicationController.GetUnreadChatMessagesCount()})";
            chatToolStripMenuItem.Visible = !IsNullOrEmpty(_applicationController.GetChatUserID());
        }


        private void NetworkToolStripMenuItemClick(object sender, EventArgs e)
        {
            var networkSettingsGui = new NetworkSettingsGUI(_applicationController);
            networkSettingsGui.ShowDialog();
            // The proxy is set up again only when the dialog reports changed settings; otherwise
            // the current setup stays in place.
            if (networkSettingsGui.NetworkSettingsChanged)
            {
                _applicationController.SetupProxy();
            }
        }

        private void PlaylistToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The playlist is cleared only when no background job is processing and the user picks
            // Ok; any other answer leaves it unchanged.
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                if (GUIHelper.ShowMessageAndGetResponse("Confirm clear all",
                        "Are you sure you want to empty your playlist?",
                        MessageType.Question, MessageButtons.OkCancel) == MessageResult.Ok)
                {
                    _applicationController.ClearPlaylist(true, true);
                }
            }
        }

        private void ShortlistToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                // Same guard and confirmation as clearing the playlist, applied to the shortlist.
                if (GUIHelper.ShowMessageAndGetResponse("Confirm clear all",
                        "Are you sure you want to empty your shortlist?",
                    MessageType.Question, MessageButtons.OkCancel) == MessageResult.Ok)
                {
                    _applicationController.ClearShortlist(true);
                }
            }
        }

        private void SearchToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Search opens only when the controller reports that the track lists are not
            // displaying a view; otherwise the controller raises its tracks-in-view message.
            if (!_applicationController.TrackListsAreDisplayingView())
            {
                var searchGui = new SearchGUI(_applicationController);
                searchGui.ShowDialog();
            }
            else
            {
                _applicationController.RaiseTracksAreInViewMessage();
            }
        }

        private void ReleaseNotesToolStripMenuItemClick(object sender, EventArgs e)
        {
            var whatsNewString = _applicationController.GetWhatsNewText(true, false);
            // An empty What's New text shows an information box instead of the dialog. The dialog
            // also receives the previous version from the settings.
            if (!whatsNewString.Equals(""))
            {
                var whatsNewGui = new WhatsNewGUI(whatsNewString, _applicationController.GetApplicationSettings().PreviousVersion);
                whatsNewGui.ShowDialog();
            }
            else
            {
                GUIHelper.ShowMessage("Not found",
                    "No What's New text found, wait for the next update when it should get updated.",
                    MessageType.Information, MessageButtons.Ok);
            }
        }

        private void SupportFaQsToolStripMenuItemClick(object sender, EventArgs e)
        {
            AppClient.ViewScreen(Core.Analytics.Screen.SupportFAQs);
            NetworkHelper.OpenURLInBrowser(_applicationController.GetSupportPageUrl());
        }

        private void WizardToolStripMenuItemClick(object sender, EventArgs e)
        {
            ShowConfigurationWizard(false);
        }

        private void ShowConfigurationWizard(bool showFirstUseTabs)
        {           
            // The wizard is kept in a field and is opened with showFirstUseTabs false from the
            // menu. After the modal wizard closes, its OpenDigUIOnClose flag decides whether
            // ShowDigUI runs next.
            _configWizardUI = new ConfigWizardGUI(_applicationController, showFirstUseTabs);
            _configWizardUI.ShowDialog();

            if (_configWizardUI.OpenDigUIOnClose)
            {
                ShowDigUI();
            }
        }

        private void ExitToolStripMenuItemClick(object sender, EventArgs e)
        {
            ExitApplication();
        }

        private void SendToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                // One SyncGUI is created on first use and shared by Send and Receive. The
                // direction is set before every open, since either item may have opened the shared
                // instance last.
                if (_synchGUI == null)
                {
                    _synchGUI = new SyncGUI();
                }
                _synchGUI.SetDirection(SyncDirection.Send);
                _synchGUI.ShowDialog();
            } 
        }

        private void ReceiveToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Receiving is blocked while the lists display a view, and then, as with Send, runs
            // only when no background job is processing.
            if (!_applicationController.TrackListsAreDisplayingView())
            {
                if (BackgroundJobManager.IsProcessing(true) == false)
                {
                    if (_synchGUI == null)
                    {
                        _synchGUI = new SyncGUI();
                    }
                    _synchGUI.SetDirection(SyncDirection.Receive);
                    _synchGUI.ShowDialog();
                }
            }
            else
            {
                _applicationController.RaiseTracksAreInViewMessage();
            }
                
            
        }

        private void BuyToolStripMenuItemClick(object sender, EventArgs e)
        {
            PerformBuyShortlist();
        }

        private void PerformBuyShortlist()
        {
            // The Buy menu item and the Buy Shortlist button both end here. If the account has an
            // email address, the controller buys the shortlist directly; otherwise the shopping
            // cart window opens instead.
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                if (_applicationController.HasEmailAddress)
                {
                    _applicationController.BuyShortlist();
                }
                else
                {
                    _mainShoppingCartUI = new MainShoppingCartUI();
                    _mainShoppingCartUI.ShowDialog();
                }
            }
        }




        private void GetLatestTwoDaysToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The argument is a number of days back: 2, 7, 14, 30 or 90 across the five ranges.
            _applicationController.GetLatestTracks(2);
        }

        private void GetLatestOneWeekToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(7);
        }
        private void GetLatestTwoWeeksToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(14);
        }

        private void GetLatestOneMonthToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(30);
        }


        private void GetLatestThreeMonthsToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(90);
        }

        private void GetLatestFollowedTwoDaysToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Same day ranges as the items above, passed to GetLatestFollowedTracks.
            _applicationController.GetLatestFollowedTracks(2);
        }

        private void GetLatestFollowedOneWeekToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(7);
        }
        private void GetLatestFollowedTwoWeeksToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(14);
        }

        private void GetLatestFollowedOneMonthToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(30);
        }


        private void GetLatestFollowedThreeMonthsToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(90);
        }


        private void NextArtistButtonClick(object sender, EventArgs e)
        {
            SkipToNextArtist();
        }

        private void SkipToNextArtist()
        {
            // Skipping works only from the focused playlist, and not while the controller is
            // already skipping the current track.
            if (!_applicationController.IsSkippingCurrentTrack() 
                && PlaylistIsFocussed())
            {
                // The fast-listen timer is stopped before the track changes and reset only after
                // the new track is playing and the list is redrawn, so it starts again for the new
                // track instead of running on from the old one.
                _applicationController.StopFastListenTimer();

                // The selection is cleared before the jump so no stale row stays highlighted.
                PlaylistTrackList.SelectedItems.Clear();
                _applicationController.PlayNextArtistPlaylistTrack();
                UpdatePlaylistGUI();
                _applicationController.ResetFastListenTimer();

                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
        }


        private void EnsurePlayingTrackIsVisible()
        {
            // Any exception raised while scrolling is discarded, so a resize or refresh carries on
            // without the scroll.
            try
            {
                if (_applicationController != null)
                {
                    if (PlaylistIsFocussed())
                    {
                        var playingIndex = _applicationController.GetPlaylistCursor();
                        // A cursor of 0 or less leaves the playlist unscrolled. Otherwise the
                        // target row is four above the cursor so a few earlier tracks stay in
                        // view: cursor 10 scrolls to row 6, and cursor 2 gives -2, which is raised
                        // to row 0.
                        if (playingIndex > 0)
                        {
                            var index = playingIndex - 4;
                            if (index < 0)
                            {
                                index = 0;
                            }
                            if (index > PlaylistTrackList.Items.Count)
                            {
                                index = PlaylistTrackList.Items.Count - 1;
                            }
                            PlaylistTrackList.EnsureVisible(index);
                        }
                    }
                }

                if (_applicationController != null)
                {
                    if (ShortlistIsFocussed())
                    {
                        // The shortlist takes the same four-row offset without the cursor test:
                        // cursor 0 gives -4, which is raised to row 0, and cursor 12 scrolls to
                        // row 8.
                        var playingIndex = _applicationController.GetShortlistCursor() - 4;
                        if (playingIndex < 0)
                        {
                            playingIndex = 0;
                        }
                        if (playingIndex > ShortlistTrackList.Items.Count)
                        {
                            playingIndex = ShortlistTrackList.Items.Count - 1;
                        }
                        ShortlistTrackList.EnsureVisible(playingIndex);
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        private void AutoSyncToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The handler acts only when raised by a ToolStripMenuItem. The check mark takes the
            // state that ToggleAutoSyncState returns, and the image button is refreshed to match.
            if (sender is ToolStripMenuItem autoSync)
            {
                autoSync.Checked = _applicationController.ToggleAutoSyncState(MessageResult.No);
                UpdateAutoSyncImageButtonState();
            }
        }

        private void UpdateAutoSyncImageButtonState()
        {
            if (InvokeRequired)
            {
                UpdateAutoSyncImageButtonStateCallback d = UpdateAutoSyncImageButtonState;
                Invoke(d, new object[] { });
            }
            else
            {
                // The catch-up timer is stopped first and started again only when catch-up is on,
                // so afterwards it runs exactly when IsAutoSyncCatchupOn is true.
                if (CatchUpTimer.Enabled)
                {
                    CatchUpTimer.Stop();
                }

                // The in-progress image shows while a poll runs and the active image otherwise;
                // the button is shown and enabled only while auto sync is active.
                AutoSyncImageButton.Image = _applicationController.AutoSyncPollInProgress() ? AutoSyncInProgressImage : AutoSyncActiveImage;
                AutoSyncImageButton.Visible = _applicationController.IsAutoSyncActive();
                AutoSyncImageButton.Enabled = _applicationController.IsAutoSyncActive();
                if (_applicationController.IsAutoSyncCatchupOn())
                {
                    if (!CatchUpTimer.Enabled)
                    {
                        CatchUpTimer.Start();
                    }
                }
            }
        }

        private void SyncToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            autoSyncToolStripMenuItem.Checked = _applicationController.IsAutoSyncActive();
            // Sync Now needs auto sync active and no poll already running. Full sync is visible
            // only to premium users and enabled when the controller allows a full resync.
            syncNowToolStripMenuItem.Enabled = _applicationController.IsAutoSyncActive()
                                               && !_applicationController.AutoSyncPollInProgress();
            fullSyncFromCloudToolStripMenuItem.Enabled = _applicationController.CanDoFullResync;
            fullSyncFromCloudToolStripMenuItem.Visible = _applicationController.IsPremium;

            // Manage devices needs a connection to the Sollavan API, checked each time the menu
            // opens.
            manageDevicesToolStripMenuItem.Enabled = _applicationController.IsConnectedToSollavanAPI(true);
        }

        private void SyncNowToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.DoAutoSync();
        }

        private void FullResyncToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.DoFullAutoSync();
        }

        private void TagToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Tagging needs the focused shortlist and a selection, and it uses the first selected
            // row. A Tag that is not a DLL_Track is skipped with no message; the message below
            // appears only when the first condition fails.
            if (ShortlistIsFocussed() && ShortlistTrackList.SelectedItems.Count > 0)
            {
                var track = ShortlistTrackList.SelectedItems[0];
                if (track != null)
                {
                    var dllTrack = track.Tag as DLL_Track;
                    if (dllTrack != null)
                    {
                        var taggingUi = new TaggingGUI(dllTrack, _applicationController);
                        taggingUi.ShowDialog();
                    }
                }
            }
            else
            {
                GUIHelper.ShowMessage("Tagging", "Please select a track in the shortlist to tag", MessageType.Exclamation, MessageButtons.Ok);
            }
        }

        private void ClearPreloadsToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Preloads are cleared only after the user picks Ok in the confirmation.
            if (GUIHelper.ShowMessageAndGetResponse("Confirm clear offline previews","Are you sure you want to clear all your loaded offline previews?",MessageType.Question, MessageButtons.OkCancel)==MessageResult.Ok)
            {
                _applicationController.ClearAllPreloads();
            }
        }

        private void NextLabelButtonClick(object sender, EventArgs e)
        {
            SkipToNextLabel();
        }

        private void SkipToNextLabel()
        {
            // Same sequence as SkipToNextArtist, moving to the next label's track instead.
            if (!_applicationController.IsSkippingCurrentTrack() 
                && PlaylistIsFocussed())
            {
                _applicationController.StopFastListenTimer();

                PlaylistTrackList.SelectedItems.Clear();
                _applicationController.PlayNextLabelPlaylistTrack();
                UpdatePlaylistGUI();
                _applicationController.ResetFastListenTimer();

                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
        }

        private void ConnectToFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Connect and disconnect each check the current Facebook state first, so a repeated
            // click does nothing.
            if (!_applicationController.IsConnectedToFacebook(true))
            {
                _applicationController.ConnectToFacebook();
            }
        }

        private void ShareSollavanOnFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.ShareApplicationOnFacebook();
        }

        private void DisconnectFromFacebookToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (_applicationController.IsConnectedToFacebook(true))
            {
                _applicationController.DisconnectFromFacebook();
            }
        }

        private void AccountToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            // Recomputed on each opening. For Facebook, Spotify and Apple ID, the connect items
            // follow the not-connected state, and the disconnect items (and the share item) follow
            // the connected state.
            myProfileToolStripMenuItem.Enabled = _applicationController.HasEmailAddress;

            getStartedWithEmailToolStripMenuItem.Enabled = !_applicationController.IsConnectedToEmailAccount(true);

            connectToFacebookToolStripMenuItem.Enabled = !_applicationController.IsConnectedToFacebook(true);
            shareTrackhunterOnFacebookToolStripMenuItem.Enabled = _applicationController.IsConnectedToFacebook(true);
            disconnectFromFacebookToolStripMenuItem.Enabled = _applicationController.IsConnectedToFacebook(true);

            connectToSpotifyToolStripMenuItem.Enabled = !_applicationController.IsConnectedToSpotify(true);
            disconnectFromSpotifyToolStripMenuItem.Enabled = _applicationController.IsConnectedToSpotify(true);

            getStartedWithAppleIDToolStripMenuItem.Enabled = !_applicationController.IsConnectedToAppleId(true);
            disconnectFromAppleIDToolStripMenuItem.Enabled = _applicationController.IsConnectedToAppleId(true);
        }

        private void PrivacyToolStripMenuItemClick(object sender, EventArgs e)
        {
            NetworkHelper.OpenURLInBrowser(_applicationController.GetPrivacyPolicyPageUrl());
        }

        private void TermsToolStripMenuItemClick(object sender, EventArgs e)
        {
            NetworkHelper.OpenURLInBrowser(_applicationController.GetTermsAndConditionsPageUrl());
        }    

        private void FeedbackButtonClick(object sender, EventArgs e)
        {
            _applicationController.OpenSendFeedbackDialog();
        }

        private void NewsletterSignupToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.OpenNewsletterSignupDialog();
        }


        private void JustTracksToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Changing what the lists show needs no running background job. The menu check moves
            // first, and both lists are emptied so rows from the previous choice are not left
            // behind. The controller then loads only tracks of the chosen type.
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                UpdateShowMenuCheckedState(MusicFileTypes.Track);
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.LoadViewOfTrackListData(MusicFileTypes.Track);
            }
        }

        private void JustStemsToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                UpdateShowMenuCheckedState(MusicFileTypes.Stem);
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.LoadViewOfTrackListData(MusicFileTypes.Stem);
            }
        }

        private void AllToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                UpdateShowMenuCheckedState(MusicFileTypes.All);
                ClearPlaylistGUI();
                ClearShortlistGUI();
                // All reloads through LoadTrackListData rather than loading a typed view.
                _applicationController.LoadTrackListData();
            }
        }

        private void UpdateShowMenuCheckedState(MusicFileTypes newType)
        {
            // All three are unchecked first so at most one ends up checked; any value other than
            // these three leaves none checked.
            justStemsToolStripMenuItem.Checked = false;
            justTracksToolStripMenuItem.Checked = false;
            allToolStripMenuItem.Checked = false;

            switch (newType)
            {
                case MusicFileTypes.Track:
                    justTracksToolStripMenuItem.Checked = true;
                    break;
                case MusicFileTypes.Stem:
                    justStemsToolStripMenuItem.Checked = true;
                    break;
                case MusicFileTypes.All:
                    allToolStripMenuItem.Checked = true;
                    break;
                default:
                    break;
            }
        }

        private void BuyShortlistButtonClick(object sender, EventArgs e)
        {
            // Same path as the Buy menu item.
            PerformBuyShortlist();
        }

        private void RecheckPricesButtonClick(object sender, EventArgs e)
        {
            PerformRecheckPrices();
        }

        private void PreviewInSpotifyButtonClick(object sender, EventArgs e)
        {
            _applicationController.PreviewShortlistInSpotify();
        }

        #endregion

    }
}
