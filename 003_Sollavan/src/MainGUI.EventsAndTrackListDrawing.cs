/*
 * Builds the main window. The constructor creates the player, the audio service and
 * ApplicationLogic, then subscribes window methods to the controller's instance events and to the
 * static ApplicationLogic and BackgroundJobManager events. Handlers that are reached from worker
 * threads move to the UI thread before touching controls. Invoke waits until the redraw is done,
 * while BeginInvoke only queues it. Each playlist and shortlist row is a ListViewItem whose Tag
 * holds its DLL_Track. Rows are found first by that object and then by track ID, and are drawn as
 * playing (highlighted), listened (greyed) or plain. The job frame methods set the job label, the
 * bar's value and colour, and the cancel button.
 */
using System;
using Sollavan.ShoppingCart;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Audio;
using Core.MediaPlayer;
using Core.Notifications;

namespace Sollavan
{
    /// <summary>
    /// MainGUI's start (constructor and event wiring) and the methods that draw the playlist,
    /// shortlist and job frame. Each method called from Core's threads marshals to the UI thread
    /// with the delegate MainGUI.EnumsAndDelegates.cs declares for it.
    /// </summary>
    public partial class MainGUI : Form
    {
        /// <summary>
        /// How often the catch-up timer asks for the next auto-sync poll while catch-up is on.
        /// </summary>
        private const int CatchUpIntervalMilliseconds = 5000;

        /// <summary>
        /// Background colour of the row whose track is playing, on both lists.
        /// </summary>
        private static readonly Color PlayingTrackBackColour = Color.LightSteelBlue;
        /// <summary>
        /// Text colour for rows whose track has been listened to; only the playlist drawing here
        /// applies it.
        /// </summary>
        private static readonly Color ListenedTrackForeColour = Color.Gray;

        private readonly ApplicationLogic _applicationController;
        private readonly IMediaPlayer _mediaPlayer;
        private readonly IAudioService _audioService;
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread; it is created with the
        /// designer's components container.
        /// </summary>
        private readonly Timer CatchUpTimer;

        private ConfigWizardGUI _configWizardUI;
        private MainShoppingCartUI _mainShoppingCartUI;
        private SyncGUI _synchGUI;
        private RemoteGUI _remoteWindow;
        private ApplyFixGUI _applyFixUI;
        private ChatGUI _chatUI;
        private GetStartedWithEmailGUI _getStartedWithEmailUI;
        private ManageCredentialsGUI _manageCredentialsUI;
        private ManageDevicesGUI _manageDevicesUI;

        public MainGUI(bool debugMode)
        {
            InitializeComponent();
            GUIHelper.BindToGUI(this);

            // The window starts on a simulated player; ReturnFromRemoteGUI later binds the
            // controller back to this same instance.
            _mediaPlayer = new SimulatedMediaPlayer();
            _audioService = new NAudioAudioService();

            // The first argument is a status callback that passes each startup message to the
            // splash screen.
            _applicationController = new ApplicationLogic(
                (logic, message) => SplashScreen.UpdateStatus(message),
                new EnvironmentSettings(), _mediaPlayer, _audioService, debugMode);

            _applicationController.BindGUIFilterHandlers(UpdateGUIForFilterStart, UpdateGUIForFilterProgress,
                UpdateGUIForFilterFinished);

            // These events can fire off the UI thread, which is why every handler that touches
            // controls checks InvokeRequired first.
            _applicationController.TrackListClearedEvent += ApplicationControllerTrackListClearedEvent;
            _applicationController.CleanupProgressEvent += UpdateGUIForApplicationCleanupProgress;
            _applicationController.JobFrameUpdateEvent += UpdateGUIForJobFrame;
            _applicationController.ShowMessageEvent += HandleGUIMessage;
            _applicationController.ShowNotificationMessageEvent += HandleGUINotificationMessage;
            _applicationController.DownloadCompleteEvent += DownloadUpdateFinished;
            _applicationController.DownloadProgressEvent += UpdateGUIForDownloadUpdateProgress;
            _applicationController.PlayNextTrackEvent += PlayNextTrackTimerTick;
            _applicationController.TracksAddedToPlaylistEvent += UpdateGUIForPlaylistTracksAdded;
            _applicationController.TracksUpdatedOnPlaylistEvent += UpdateGUIForPlaylistTracksUpdated;
            _applicationController.TracksUpdatedOnShortlistEvent += UpdateGUIForShortlistTracksUpdated;
            _applicationController.TrackUpdateProgressEvent += UpdateGUIForPlaylistTrackUpdateProgress;
            _applicationController.PlaylistChangedEvent += HandleApplicationControllerPlaylistChangedEvent;
            _applicationController.TrackRemovedFromPlaylistEvent += UpdateGUIForPlaylistTrackRemoved;
            _applicationController.TracksRemovedFromPlaylistEvent += UpdateGUIForPlaylistTracksRemoved;
            _applicationController.TrackRemovedFromShortlistEvent += UpdateGUIForShortlistTrackRemoved;
            _applicationController.TrackLikedEvent += UpdateGUIForTrackLiked;
            _applicationController.TrackUpdatedEvent += ApplicationControllerTrackUpdatedEvent;
            _applicationController.PreloadProgressEvent += UpdateGUIForPreloadProgress;
            _applicationController.PreloadFinishedEvent += UpdatePreloadMenuItemStatus;
            _applicationController.RecheckPricesProgressEvent += UpdateGUIForRecheckPricesProgress;
            _applicationController.NotifyUserOfUpdateEvent += NotifyUserOfUpdate;
            _applicationController.ApplicationExitEvent += UpdateGUIForApplicationExit;
            _applicationController.UpdatePlaylistUIEvent += UpdatePlaylistGUI;
            _applicationController.UpdateShortlistUIEvent += UpdateShortlistGUI;
            _applicationController.RedrawPlaylistUIEvent += RebuildGUIPlaylist;
            _applicationController.OpenWebDialogEvent += HandleOpenWebDialogEvent;
            // Both connection-state events share one handler, which refreshes the labels whichever
            // connection changed.
            _applicationController.AccountConnectionStateChanged += UpdateAccountConnectionLabels;
            _applicationController.ThirdPartyConnectionStateChanged += UpdateAccountConnectionLabels;
            _applicationController.PreloadsChangedEvent += ApplicationControllerPreloadsChangedEvent;
            _applicationController.NewTrackStartedPlayingEvent += HandleNewTrackStartedPlayingEvent;
            _applicationController.FetchFinishedEvent += HandleFetchFinishedEvent;
            _applicationController.OpenGetStartedWithEmailEvent += HandleOpenGetStartedWithEmailEvent;

            // These four events are static on ApplicationLogic, so they are subscribed through the
            // type rather than through the instance.
            ApplicationLogic.UpdateJobLabelEvent += UpdateGUIJobLabel;
            ApplicationLogic.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            ApplicationLogic.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;
            ApplicationLogic.AutoSyncLocalQueueChanged += HandleAutoSyncLocalQueueChanged;

            // The job manager's message event shares HandleGUIMessage with the controller's
            // message event.
            BackgroundJobManager.UpdateGUIEvent += UpdateGUIForBackgroundJob;
            BackgroundJobManager.ShowMessageEvent += HandleGUIMessage;

            // Player errors go to the controller, not to the window.
            _mediaPlayer.ErrorEvent += _applicationController.MediaPlayerErrorHandler;
            // Continuous play is on for the main player from the start; ReturnFromRemoteGUI turns
            // it off for the remote player and back on here.
            _applicationController.SetContinuousPlay(_mediaPlayer, true);

            // The timer is only created here, not started; CatchUpTimerTick stops it once catch-up
            // is off.
            CatchUpTimer = new Timer(components) { Interval = CatchUpIntervalMilliseconds };
            CatchUpTimer.Tick += CatchUpTimerTick;

            // The two "ignore when skipping" boxes show the stored settings.
            UpdateSkipArtistLabelCheckboxState();
        }

        #region Event handlers

        /// <summary>
        /// While auto-sync catch-up is on, asks for the next poll (DoAutoSync does nothing while one
        /// runs); once it is off the timer stops.
        /// </summary>
        private void CatchUpTimerTick(object sender, EventArgs e)
        {
            if (_applicationController.IsAutoSyncCatchupOn())
            {
                _applicationController.DoAutoSync();
            }
            else
            {
                CatchUpTimer.Stop();
            }
        }

        /// <summary>
        /// A null message keeps the current label text while progress, colour and the button still
        /// update. Each callee marshals with BeginInvoke, so calls from a worker are queued in this
        /// order.
        /// </summary>
        private void UpdateGUIForJobFrame(string message, int progress, JobActionResult actionResult, bool showCancelButton)
        {
            if (message != null)
            {
                SetJobLabel(message);
            }
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
            ShowCancelJobButton(showCancelButton);
        }

        private void ApplicationControllerTrackListClearedEvent(ApplicationLogic l, TrackListType type)
        {
            if (InvokeRequired)
            {
                // Invoke makes the calling thread wait until the UI thread has cleared the list.
                ApplicationControllerTrackListClearedEventCallback d = ApplicationControllerTrackListClearedEvent;
                Invoke(d, l, type);
                return;
            }

            // A list type that is neither playlist nor shortlist only refreshes the headings,
            // controls and preload item below.
            if (type.Equals(TrackListType.Playlist))
            {
                ClearPlaylistGUI();
            }
            else if (type.Equals(TrackListType.Shortlist))
            {
                ClearShortlistGUI();
                UpdateShortlistBasedControls();
            }
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            UpdatePreloadMenuItemStatus();
        }

        /// <summary>
        /// Any list type other than Shortlist is treated as the playlist.
        /// </summary>
        private void ApplicationControllerTrackUpdatedEvent(DLL_Track track, TrackListType list)
        {
            if (InvokeRequired)
            {
                ApplicationControllerTrackUpdatedEventCallback d = ApplicationControllerTrackUpdatedEvent;
                Invoke(d, track, list);
                return;
            }

            if (list.Equals(TrackListType.Shortlist))
            {
                // The single track is wrapped in a list so the batch update methods can be reused.
                UpdateTracksOnShortlistGUI(new List<DLL_Track> { track });
            }
            else
            {
                UpdateTracksOnPlaylistGUI(new List<DLL_Track> { track });
            }
        }

        private void ApplicationControllerPreloadsChangedEvent()
        {
            if (InvokeRequired)
            {
                ApplicationControllerPreloadsChangedEventCallback d = ApplicationControllerPreloadsChangedEvent;
                Invoke(d, new object[] { });
                return;
            }

            UpdatePreloadMenuItemStatus();
            UpdateTabHeadings();
        }

        private void HandleApplicationControllerPlaylistChangedEvent()
        {
            if (InvokeRequired)
            {
                HandleApplicationControllerPlaylistChangedEventCallback d = HandleApplicationControllerPlaylistChangedEvent;
                Invoke(d, new object[] { });
                return;
            }

            UpdatePlaylistGUI();
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            UpdatePreloadMenuItemStatus();
        }

        private void HandleNewTrackStartedPlayingEvent()
        {
            if (InvokeRequired)
            {
                HandleNewTrackStartedPlayingEventCallback d = HandleNewTrackStartedPlayingEvent;
                Invoke(d, new object[] { });
                return;
            }

            UpdatePlaylistGUI();
            UpdateShortlistGUI();
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }

        private void HandleFetchFinishedEvent(bool tracksWereAdded)
        {
            if (InvokeRequired)
            {
                HandleFetchFinishedEventCallback d = HandleFetchFinishedEvent;
                Invoke(d, tracksWereAdded);
                return;
            }

            if (tracksWereAdded)
            {
                // Columns are refitted only when tracks were added, so an empty fetch leaves the
                // current widths alone.
                AlignPlaylistColumnsToFit();
            }
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            UpdatePreloadMenuItemStatus();
        }

        private void HandleOpenGetStartedWithEmailEvent()
        {
            if (InvokeRequired)
            {
                HandleOpenGetStartedWithEmailEventCallback d = HandleOpenGetStartedWithEmailEvent;
                Invoke(d, new object[] { });
                return;
            }

            ShowGetStartedWithEmailUI();
        }

        private void HandleAutoSyncPollStartedEvent()
        {
            if (InvokeRequired)
            {
                HandleAutoSyncPollStartedEventCallback d = HandleAutoSyncPollStartedEvent;
                // BeginInvoke queues the redraw and returns at once, so the polling thread does
                // not wait on the UI.
                BeginInvoke(d);
                return;
            }

            UpdateAutoSyncImageButtonState();
        }

        private void HandleAutoSyncPollFinishedEvent()
        {
            if (InvokeRequired)
            {
                HandleAutoSyncPollFinishedEventCallback d = HandleAutoSyncPollFinishedEvent;
                BeginInvoke(d);
                return;
            }

            UpdateAutoSyncImageButtonState();
            // The local-changes icon shows only while auto-sync is active and the controller still
            // has local changes once the poll has ended.
            UpdateAutoSyncLocalChangesImageBox(_applicationController.IsAutoSyncActive() && _applicationController.AutoSyncLocalChangesExist());
        }

        private void HandleAutoSyncLocalQueueChanged(int count)
        {
            if (InvokeRequired)
            {
                HandleAutoSyncLocalQueueChangedCallback d = HandleAutoSyncLocalQueueChanged;
                // The count is passed along, so the UI-thread call uses the value the event
                // carried.
                BeginInvoke(d, count);
                return;
            }

            // Uses the event's count: 0 hides the icon, and any positive count shows it while
            // auto-sync is active.
            UpdateAutoSyncLocalChangesImageBox(_applicationController.IsAutoSyncActive() && count > 0);
        }

        #endregion

        #region Track list drawing

        private void AddTracksToPlaylistGUI(List<DLL_Track> tracksToAdd)
        {
            if (InvokeRequired)
            {
                AddTracksToPlaylistGUICallback d = AddTracksToPlaylistGUI;
                Invoke(d, tracksToAdd);
                return;
            }

            // Repainting is suspended so that a large batch draws only once.
            PlaylistTrackList.BeginUpdate();
            foreach (var track in tracksToAdd)
            {
                // Tracks already shown, matched by object or by track ID, are skipped, so repeated
                // adds never duplicate a row.
                if (FindPlaylistGUIItemByTrack(track) == null)
                {
                    PlaylistTrackList.Items.Add(MakePlaylistItem(track));
                }
            }
            PlaylistTrackList.EndUpdate();
        }

        private void AddTrackToShortlistGUI(DLL_Track trackToAdd)
        {
            if (InvokeRequired)
            {
                AddTrackToShortlistGUICallback d = AddTrackToShortlistGUI;
                Invoke(d, trackToAdd);
                return;
            }

            if (FindListItemByTrack(ShortlistTrackList, trackToAdd) == null)
            {
                ShortlistTrackList.Items.Add(MakeShortlistItem(trackToAdd));
            }
        }

        /// <summary>
        /// Has no InvokeRequired check, so callers must already be on the UI thread; a track with
        /// no row is ignored.
        /// </summary>
        private void RemoveTrackFromPlayListGUI(DLL_Track trackRemoved)
        {
            var item = FindPlaylistGUIItemByTrack(trackRemoved);
            if (item != null)
            {
                PlaylistTrackList.Items.Remove(item);
            }
        }

        private void RemoveTracksFromPlayListGUI(List<DLL_Track> tracksRemoved)
        {
            // Like the single-track removal, this must run on the UI thread; repainting is held
            // until the whole batch is gone.
            PlaylistTrackList.BeginUpdate();
            foreach (var track in tracksRemoved)
            {
                RemoveTrackFromPlayListGUI(track);
            }
            PlaylistTrackList.EndUpdate();
        }

        private void RemoveTrackFromShortListGUI(DLL_Track trackRemoved)
        {
            var item = FindListItemByTrack(ShortlistTrackList, trackRemoved);
            if (item != null)
            {
                ShortlistTrackList.Items.Remove(item);
            }
        }

        private void UpdateTracksOnPlaylistGUI(List<DLL_Track> tracksToUpdate)
        {
            if (InvokeRequired)
            {
                UpdateTracksOnPlaylistGUICallback d = UpdateTracksOnPlaylistGUI;
                Invoke(d, tracksToUpdate);
                return;
            }

            // Read once, so every row in the batch is compared with the same current track.
            var playingTrack = _applicationController.GetCurrentPlaylistTrack();
            foreach (var track in tracksToUpdate)
            {
                var item = FindPlaylistGUIItemByTrack(track);
                if (item != null)
                {
                    // Refilling replaces the text and Tag, and the colours are then redrawn
                    // because the track may now be listened to.
                    FillPlaylistItem(item, track);
                    DrawTrackListItem(item, track, track == playingTrack);
                }
            }
        }

        private void UpdateTracksOnShortlistGUI(List<DLL_Track> tracksToUpdate)
        {
            if (InvokeRequired)
            {
                UpdateTracksOnShortlistGUICallback d = UpdateTracksOnShortlistGUI;
                Invoke(d, tracksToUpdate);
                return;
            }

            foreach (var track in tracksToUpdate)
            {
                var item = FindListItemByTrack(ShortlistTrackList, track);
                if (item != null)
                {
                    // Only the text, icon and price are refreshed; the playing highlight is left
                    // to UpdateShortlistGUI.
                    FillShortlistItem(item, track);
                }
            }
        }

        /// <summary>
        /// Redraws the playlist rows' state: the current track highlighted and kept in view, listened
        /// tracks greyed.
        /// </summary>
        private void UpdatePlaylistGUI()
        {
            if (InvokeRequired)
            {
                UpdatePlaylistGUICallback d = UpdatePlaylistGUI;
                Invoke(d, new object[] { });
                return;
            }

            // When the shortlist is the active list, no playlist row is highlighted and the view
            // does not scroll.
            var currentTrack = _applicationController.GetActiveTrackListType().Equals(TrackListType.Playlist)
                ? _applicationController.GetCurrentPlaylistTrack()
                : null;
            PlaylistTrackList.BeginUpdate();
            foreach (ListViewItem item in PlaylistTrackList.Items)
            {
                var track = item.Tag as DLL_Track;
                // A row without a DLL_Track tag is drawn as not playing and not listened.
                DrawTrackListItem(item, track, track != null && track == currentTrack);
            }
            PlaylistTrackList.EndUpdate();
            if (currentTrack != null)
            {
                // The view scrolls only when there is a current playlist track.
                EnsurePlayingTrackIsVisible();
            }
        }

        private void UpdateShortlistGUI()
        {
            if (InvokeRequired)
            {
                UpdateShortlistGUICallback d = UpdateShortlistGUI;
                Invoke(d, new object[] { });
                return;
            }

            // Same rule as the playlist: only the active list shows a playing row.
            var currentTrack = _applicationController.GetActiveTrackListType().Equals(TrackListType.Shortlist)
                ? _applicationController.GetCurrentShortlistTrack()
                : null;
            // A row added this session holds the playlist's copy of the track, so it is found by track ID.
            var playingItem = FindListItemByTrack(ShortlistTrackList, currentTrack);
            ShortlistTrackList.BeginUpdate();
            foreach (ListViewItem item in ShortlistTrackList.Items)
            {
                // playingItem is null when nothing here is playing, so every row gets the list's
                // own background.
                bool playing = item == playingItem;
                // Only the background changes; the text colour of shortlist rows is left as it is.
                item.BackColor = playing ? PlayingTrackBackColour : ShortlistTrackList.BackColor;
                if (playing)
                {
                    item.EnsureVisible();
                }
            }
            ShortlistTrackList.EndUpdate();
        }

        /// <summary>
        /// Throws the playlist rows away and draws them again from the playlist, in its order.
        /// </summary>
        private void RebuildGUIPlaylist()
        {
            if (InvokeRequired)
            {
                RebuildGUIPlaylistCallback d = RebuildGUIPlaylist;
                Invoke(d, new object[] { });
                return;
            }

            PlaylistTrackList.BeginUpdate();
            PlaylistTrackList.Items.Clear();
            // The rows are rebuilt in one AddRange from the controller's array, so they follow the
            // playlist's order without any lookups.
            PlaylistTrackList.Items.AddRange(_applicationController.GetPlaylistArray().Select(MakePlaylistItem).ToArray());
            PlaylistTrackList.EndUpdate();
            // Colours are applied after the rebuild because MakePlaylistItem draws every new row
            // as not playing.
            UpdatePlaylistGUI();
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }

        private void RebuildGUIShortlist()
        {
            if (InvokeRequired)
            {
                RebuildGUIShortlistCallback d = RebuildGUIShortlist;
                Invoke(d, new object[] { });
                return;
            }

            ShortlistTrackList.BeginUpdate();
            ShortlistTrackList.Items.Clear();
            // New shortlist rows keep their default colours until UpdateShortlistGUI marks the
            // playing one.
            ShortlistTrackList.Items.AddRange(_applicationController.GetShortlistArray().Select(MakeShortlistItem).ToArray());
            ShortlistTrackList.EndUpdate();
            UpdateShortlistGUI();
            UpdateTabHeadings();
            UpdateShortlistBasedControls();
        }

        /// <summary>
        /// Redraws one playlist row, found by its track ID.
        /// </summary>
        private void UpdateGUIPlaylistItem(string trackId, UpdateTracklistItemType updateType)
        {
            var item = FindListItemByTrackId(PlaylistTrackList, trackId);
            if (item != null)
            {
                // FindListItemByTrackId only returns rows whose Tag is a DLL_Track, so this cast
                // cannot fail.
                var track = (DLL_Track)item.Tag;
                // Highlight always draws the row as playing. UPDATE_LISTENED_PLAYLIST draws it as
                // playing only when it holds the current playlist track. Any other type draws it
                // as not playing, greyed if listened.
                bool playing = updateType == UpdateTracklistItemType.Highlight
                               || (updateType == UpdateTracklistItemType.UPDATE_LISTENED_PLAYLIST
                                   && track == _applicationController.GetCurrentPlaylistTrack());
                DrawTrackListItem(item, track, playing);
            }
        }

        private ListViewItem FindPlaylistGUIItemByTrack(DLL_Track track)
        {
            return FindListItemByTrack(PlaylistTrackList, track);
        }

        /// <summary>
        /// Draws a row as not playing: greyed when its track has been listened to. A null row is
        /// ignored.
        /// </summary>
        private void DeHighlightTrackListItem(ListViewItem item, bool listened)
        {
            if (item == null)
            {
                return;
            }
            // A row not yet in a ListView, such as one just made by MakePlaylistItem, takes the
            // system window colour.
            item.BackColor = item.ListView != null ? item.ListView.BackColor : SystemColors.Window;
            item.ForeColor = listened ? ListenedTrackForeColour : SystemColors.WindowText;
        }

        private void HighlightTrackListItem(ListViewItem item)
        {
            item.BackColor = PlayingTrackBackColour;
            item.ForeColor = SystemColors.WindowText;
        }

        /// <summary>
        /// The one place that decides a row's colours; a null track counts as not listened.
        /// </summary>
        private void DrawTrackListItem(ListViewItem item, DLL_Track track, bool playing)
        {
            if (playing)
            {
                HighlightTrackListItem(item);
            }
            else
            {
                DeHighlightTrackListItem(item, track != null && track.Listened);
            }
        }

        /// <summary>
        /// Searches in two passes, first by Tag object and then by track ID, so a row holding
        /// another object for the same track is still found. A null track returns null without
        /// scanning.
        /// </summary>
        private static ListViewItem FindListItemByTrack(ListView list, DLL_Track track)
        {
            if (track == null)
            {
                return null;
            }
            foreach (ListViewItem item in list.Items)
            {
                if (item.Tag == track)
                {
                    return item;
                }
            }
            // Reached only when no Tag is the same object, at the cost of a second full scan of
            // the rows.
            return FindListItemByTrackId(list, StringHelper.GetTrackID(track));
        }

        /// <summary>
        /// The first row whose track has the given track ID, or null.
        /// </summary>
        private static ListViewItem FindListItemByTrackId(ListView list, string trackId)
        {
            foreach (ListViewItem item in list.Items)
            {
                var itemTrack = item.Tag as DLL_Track;
                // Compares the strings by value; rows whose Tag is null or not a track are
                // skipped.
                if (itemTrack != null && StringHelper.GetTrackID(itemTrack) == trackId)
                {
                    return item;
                }
            }
            return null;
        }

        private ListViewItem MakePlaylistItem(DLL_Track track)
        {
            // Nine empty strings create nine subitems, so SubItems[1] to [8] exist before they are
            // written. The first subitem is the row's text, which stays empty.
            var item = new ListViewItem(new string[9]);
            FillPlaylistItem(item, track);
            // New rows start as not playing; UpdatePlaylistGUI highlights the current one later.
            DeHighlightTrackListItem(item, track.Listened);
            return item;
        }

        /// <summary>
        /// Columns: Formats (icon), Title, Artist, Remixer, Label, Genres, BPM, Sources, Date.
        /// </summary>
        private void FillPlaylistItem(ListViewItem item, DLL_Track track)
        {
            // The find methods depend on Tag for both the object match and the ID match.
            item.Tag = track;
            item.ImageIndex = TrackTypeImageIndex(track);
            item.SubItems[1].Text = track.Title;
            item.SubItems[2].Text = track.Artist;
            item.SubItems[3].Text = track.Remixer;
            item.SubItems[4].Text = track.PublishingLabel;
            // Null genres or sources leave the cell empty; otherwise the values are joined with a
            // comma and a space.
            item.SubItems[5].Text = track.Genres == null ? "" : string.Join(", ", track.Genres.Select(genre => StringHelper.Capitalise(genre)));
            // A BPM of 0 or less shows as a blank cell rather than as 0.
            item.SubItems[6].Text = track.Bpm > 0 ? track.Bpm.ToString() : "";
            item.SubItems[7].Text = track.Sources == null ? "" : string.Join(", ", track.Sources.Select(s => s.Source));
            // ToShortDateString uses the current culture, so the date format follows the machine's
            // settings.
            item.SubItems[8].Text = track.ReleaseDate.ToShortDateString();
        }

        private ListViewItem MakeShortlistItem(DLL_Track track)
        {
            // Six empty strings create the six shortlist columns that FillShortlistItem writes.
            var item = new ListViewItem(new string[6]);
            FillShortlistItem(item, track);
            return item;
        }

        /// <summary>
        /// Columns: Formats (icon), Title, Artist, Remixer, Date, Cheapest.
        /// </summary>
        private void FillShortlistItem(ListViewItem item, DLL_Track track)
        {
            item.Tag = track;
            item.ImageIndex = TrackTypeImageIndex(track);
            item.SubItems[1].Text = track.Title;
            item.SubItems[2].Text = track.Artist;
            item.SubItems[3].Text = track.Remixer;
            item.SubItems[4].Text = track.ReleaseDate.ToShortDateString();
            // The cheapest price comes from the controller, so it is worked out again each time
            // the row is refilled.
            item.SubItems[5].Text = _applicationController.GetCheapestPriceForTrackAsString(track);
        }

        /// <summary>
        /// The Formats icon in TrackTypeImageList: 0 track, 1 stem, 2 track and stem. Stems are the
        /// prices in a stem format.
        /// </summary>
        private static int TrackTypeImageIndex(DLL_Track track)
        {
            // Null Prices counts as no formats and a null Format as an empty string; lower-casing
            // lets "STEM" match.
            var formats = (track.Prices ?? new List<DLL_TrackPrice>()).Select(p => (p.Format ?? "").ToLower()).ToList();
            bool hasStem = formats.Any(f => f.Contains("stem"));
            // A track with no prices counts as a plain track. For example, formats ["mp3", "stem
            // wav"] give index 2, ["stems"] alone gives 1, and [] gives 0.
            bool hasTrack = formats.Count == 0 || formats.Any(f => !f.Contains("stem"));
            return hasStem ? (hasTrack ? 2 : 1) : 0;
        }

        #endregion

        #region Remote window

        /// <summary>
        /// Brings playback back from the closed remote window to the main player, at the position
        /// and in the play state the remote player had, and shows the main window again.
        /// </summary>
        private void ReturnFromRemoteGUI(RemoteGUI remoteWindow)
        {
            // Position, play state and volume are read from the remote player first, because the
            // window is disposed at the end.
            IMediaPlayer remotePlayer = remoteWindow.MediaPlayer;
            double playTime = remotePlayer.GetCurrentMediaPosition();
            bool wasPlaying = remotePlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing);

            // Stopping first means the remote player is no longer playing when the controller
            // moves to the main player.
            if (wasPlaying)
            {
                _applicationController.StopPlaylistPlaying();
            }
            // Continuous play is switched off for the remote player before the controller is bound
            // to the main one.
            _applicationController.SetContinuousPlay(remotePlayer, false);

            // Binding must come before PlayPlaylistFromCursor so that playback starts on the main
            // player.
            _applicationController.BindPlaylistMediaPlayer(_mediaPlayer);

            if (wasPlaying)
            {
                _applicationController.PlayPlaylistFromCursor();
                // The position is set after play starts, so the main player resumes where the
                // remote one stopped, for example at 73.5 seconds.
                _mediaPlayer.SetCurrentMediaPosition(playTime);
            }

            // The volume is copied across whether or not the remote player was playing.
            _mediaPlayer.SetMediaVolume(remotePlayer.GetMediaVolume());
            _applicationController.SetContinuousPlay(_mediaPlayer, true);

            remoteWindow.Dispose();
            // Clearing the field lets later code see that no remote window is open.
            _remoteWindow = null;

            Visible = true;
            UpdatePlaylistGUI();
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }

        #endregion

        #region Job frame

        private void SetJobLabel(string text)
        {
            if (InvokeRequired)
            {
                SetJobLabelCallback d = SetJobLabel;
                // BeginInvoke does not wait; updates posted from one worker run on the UI thread
                // in the order they were posted.
                BeginInvoke(d, text);
                return;
            }

            JobNameLabel.Text = text;
        }

        /// <summary>
        /// Values outside the bar's range are clamped to it.
        /// </summary>
        private void UpdateProgressBar(int newValue)
        {
            if (InvokeRequired)
            {
                UpdateProgressBarCallback d = UpdateProgressBar;
                BeginInvoke(d, newValue);
                return;
            }

            // With a 0 to 100 bar, -5 shows 0, 150 shows 100 and 40 shows 40. A Value outside
            // Minimum to Maximum would throw ArgumentOutOfRangeException.
            JobProgressBar.Value = Math.Max(JobProgressBar.Minimum, Math.Min(JobProgressBar.Maximum, newValue));
            JobProgressBar.Invalidate();
        }

        private void UpdateProgressBarColour(JobActionResult actionResult)
        {
            if (InvokeRequired)
            {
                UpdateProgressBarColourCallback d = UpdateProgressBarColour;
                BeginInvoke(d, actionResult);
                return;
            }

            // Error is red and Warning is orange; every other result is green.
            switch (actionResult)
            {
                case JobActionResult.Error:
                    JobProgressBar.ForeColor = Color.Red;
                    break;
                case JobActionResult.Warning:
                    JobProgressBar.ForeColor = Color.Orange;
                    break;
                default:
                    JobProgressBar.ForeColor = Color.Green;
                    break;
            }
            JobProgressBar.Invalidate();
        }

        private void SetProgressBarMaximum(int newValue)
        {
            if (InvokeRequired)
            {
                SetProgressBarMaximumCallback d = SetProgressBarMaximum;
                BeginInvoke(d, newValue);
                return;
            }

            // A maximum below 1 is raised to 1, so a count of 0 or less still gives the bar a
            // range; 0 becomes 1.
            JobProgressBar.Maximum = Math.Max(1, newValue);
        }

        private void ShowCancelJobButton(bool show)
        {
            if (InvokeRequired)
            {
                ShowCancelJobButtonCallback d = ShowCancelJobButton;
                BeginInvoke(d, show);
                return;
            }

            // A job that shows the button can be cancelled, whatever an earlier cancel left it as.
            if (show && !CancelJobButton.Visible)
            {
                // Enabled is reset only when the button goes from hidden to shown, so a button
                // that is already showing keeps its current state.
                CancelJobButton.Enabled = true;
            }
            CancelJobButton.Visible = show;
        }

        private void UpdateAutoSyncLocalChangesImageBox(bool areLocalChanges)
        {
            if (InvokeRequired)
            {
                UpdateAutoSyncLocalChangesImageBoxCallback d = UpdateAutoSyncLocalChangesImageBox;
                BeginInvoke(d, areLocalChanges);
                return;
            }

            // With no local changes, the image is removed as well as hidden.
            AutoSyncLocalChangesImageBox.Image = areLocalChanges ? AutoSyncLocalChangesImage : null;
            AutoSyncLocalChangesImageBox.Visible = areLocalChanges;
        }

        #endregion
    }
}
