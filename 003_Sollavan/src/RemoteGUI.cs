using System;
using System.Drawing;
using System.Windows.Forms;
using Core;
using Core.MediaPlayer;

namespace Sollavan
{
	/// <summary>
	/// Small always-on-top window that plays the playlist with its own player while the main
	/// window is hidden. MainGUI binds MediaPlayer to the playlist before showing it and takes
	/// playback back through ReturnFromRemoteGUI once it closes.
	/// </summary>
	public class RemoteGUI : Form
	{
		private readonly ApplicationLogic _applicationController;

		private Label TrackLabel;
		private Button PreviousButton;
		private Button PlayStopButton;
		private Button NextButton;
		private Button SkipButton;
		private Button BackButton;

		public IMediaPlayer MediaPlayer { get; private set; }

		public RemoteGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			MediaPlayer = new SimulatedMediaPlayer();
			InitializeComponent();
			// Playback info changes with every play state; ApplicationLogic.SetContinuousPlay clears
			// the player's play-state handlers, but not these.
			MediaPlayer.PlaybackInfoChangedEvent += MediaPlayerPlayStateChanged;
		}

		/// <summary>
		/// Shows the playing track in the title bar and on the window; MainGUI calls it when the
		/// playlist moves on to another track.
		/// </summary>
		public void UpdateTitleBar()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(UpdateTitleBar));
				return;
			}

			var track = _applicationController.GetCurrentPlaylistTrack();
			string trackText = track != null ? track.Artist + " - " + track.Title : "Nothing playing";
			Text = trackText;
			TrackLabel.Text = trackText;
			PlayStopButton.Text = MediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing) ? "Stop" : "Play";
		}

		private void MediaPlayerPlayStateChanged()
		{
			if (IsHandleCreated)
			{
				UpdateTitleBar();
			}
		}

		private void RemoteGUILoad(object sender, EventArgs e)
		{
			UpdateTitleBar();
		}

		private void PreviousButtonClick(object sender, EventArgs e)
		{
			if (_applicationController.IsSkippingCurrentTrack()) return;

			_applicationController.StopFastListenTimer();
			_applicationController.PlayPreviousPlaylistTrack();
			_applicationController.ResetFastListenTimer();
			UpdateTitleBar();
		}

		private void PlayStopButtonClick(object sender, EventArgs e)
		{
			if (MediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing))
			{
				_applicationController.StopFastListenTimer();
				_applicationController.StopPlaylistPlaying();
			}
			else
			{
				_applicationController.PlayPlaylistFromCursor();
				_applicationController.ResetFastListenTimer();
			}
			UpdateTitleBar();
		}

		private void NextButtonClick(object sender, EventArgs e)
		{
			if (_applicationController.IsSkippingCurrentTrack()) return;

			_applicationController.StopFastListenTimer();
			_applicationController.PlayNextPlaylistTrack();
			_applicationController.ResetFastListenTimer();
			UpdateTitleBar();
		}

		private void SkipButtonClick(object sender, EventArgs e)
		{
			if (!_applicationController.IsSkippingCurrentTrack())
			{
				_applicationController.SkipCurrentTrack(_applicationController.GetPlayerButtonSkipAmount());
				_applicationController.ResetFastListenTimer();
			}
		}

		private void BackButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				MediaPlayer.PlaybackInfoChangedEvent -= MediaPlayerPlayStateChanged;
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			TrackLabel = new Label { Location = new Point(8, 8), Size = new Size(330, 18), AutoEllipsis = true };
			PreviousButton = new Button { Text = "|<", Location = new Point(8, 30), Size = new Size(50, 25) };
			PreviousButton.Click += PreviousButtonClick;
			PlayStopButton = new Button { Text = "Play", Location = new Point(62, 30), Size = new Size(60, 25) };
			PlayStopButton.Click += PlayStopButtonClick;
			NextButton = new Button { Text = ">|", Location = new Point(126, 30), Size = new Size(50, 25) };
			NextButton.Click += NextButtonClick;
			SkipButton = new Button { Text = ">>", Location = new Point(180, 30), Size = new Size(50, 25) };
			SkipButton.Click += SkipButtonClick;
			BackButton = new Button { Text = "Main window", Location = new Point(248, 30), Size = new Size(90, 25) };
			BackButton.Click += BackButtonClick;

			ClientSize = new Size(346, 63);
			Controls.AddRange(new Control[] { TrackLabel, PreviousButton, PlayStopButton, NextButton, SkipButton, BackButton });
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "RemoteGUI";
			ShowInTaskbar = true;
			StartPosition = FormStartPosition.CenterScreen;
			TopMost = true;
			Text = "Remote";
			Load += new EventHandler(RemoteGUILoad);
		}
	}
}
