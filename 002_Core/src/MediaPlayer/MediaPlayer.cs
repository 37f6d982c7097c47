/*
 * Defines the abstract wrapper that concrete media players derive from: subclasses supply the
 * playback controls and state queries, and report activity back through the shared events by
 * calling the protected Raise methods. MediaPlayerError bundles a failure's details, so that the
 * error argument of ErrorEvent carries a common error category, a numeric code, a message and the
 * source URL, with the exception passed alongside. Listeners subscribe to the public events. Each
 * Raise method checks for subscribers first, so raising an event with none attached does nothing.
 */
using System;

namespace Core.MediaPlayer
{
	/// <summary>
	/// Class for passing an error that has occurred with the MediaPlayer
	/// </summary>
	public class MediaPlayerError
	{
		/// <summary>
		/// Each value is stored exactly as passed to the constructor; none is checked or
		/// normalised.
		/// </summary>
		public int errorCode;
		public string errorMessage;
		public MediaPlayerCommonError commonError;
		public string sourceURL;

		public MediaPlayerError(MediaPlayerCommonError commonError, int errorCode, string errorMessage, string sourceURL)
		{
			this.errorCode = errorCode;
			this.errorMessage = errorMessage;
			this.commonError = commonError;
			this.sourceURL = sourceURL;
		}
	}

	/// <summary>
	/// Wrapper for an underlying Media Player Implementation (see derived classes)
	/// </summary>
	public abstract class MediaPlayer : IMediaPlayer
	{
		public abstract object GetPlayerObject();

		public abstract MediaPlayerPlayState GetPlayState();

		public abstract double GetDurationOfCurrentMedia();

		public abstract double GetCurrentMediaPosition();
		public abstract void SetCurrentMediaPosition(double position);

		public abstract int GetMediaVolume();
		public abstract void SetMediaVolume(int volume);
		
		public abstract void SkipForwardBySeconds(double secondsToSkip);

		public abstract void SetMediaUrl(string url);
		
		/// <summary>
		/// Sets the player to play the media
		/// </summary>
		public abstract void Play();

		/// <summary>
		/// Stops the current MediaPlayer
		/// </summary>
		public abstract void Stop();
		/// <summary>
		/// Unloads the player's media - releasing it's handle on the file itself for save deleting
		/// </summary>
		public abstract void UnloadMedia();

		/// <summary>
		/// PlaybackInfoChangedEvent reuses the position-changed delegate type, so its handlers are
		/// also invoked with no arguments.
		/// </summary>
		public event PositionChangedEventHandler PositionChangedEvent;
		public event BufferingStartedEventHandler BufferingStartedEvent;
		public event BufferingFinishedEventHandler BufferingFinishedEvent;
		public event PlayStateChangedEventHandler PlayStateChangedEvent;
		public event PositionChangedEventHandler PlaybackInfoChangedEvent;
		public event ErrorEventHandler ErrorEvent;
		public event DebugEventHandler DebugEvent;

		protected void RaisePlayStateChangedEvent(MediaPlayerPlayState playState)
		{
			// The null check skips the call when no handler is attached; invoking a null event
			// would throw a NullReferenceException.
			if (PlayStateChangedEvent != null)
				PlayStateChangedEvent(playState);
		}
		protected void RaiseErrorEvent(MediaPlayerError error, Exception exception)
		{
			if (ErrorEvent != null)
				ErrorEvent(error, exception);
		}
		protected void RaiseBufferingStartedEvent()
		{
			if (BufferingStartedEvent != null)
				BufferingStartedEvent();
		}
		protected void RaiseBufferingFinishedEvent()
		{
			if (BufferingFinishedEvent != null)
				BufferingFinishedEvent();
		}
		protected void RaisePositionChangedEvent()
		{
			if (PositionChangedEvent != null)
				PositionChangedEvent();
		}
		protected void RaisePlaybackInfoChangedEvent()
		{
			if (PlaybackInfoChangedEvent != null)
				PlaybackInfoChangedEvent();
		}
		/// <summary>
		/// Assigning null drops every subscriber at once, not just a single handler, so anything
		/// still listening must subscribe again.
		/// </summary>
		protected void ClearPositionChangedEvent()
		{
			PositionChangedEvent = null;
		}
		protected void ClearPlayStateChangedEvent()
		{
			PlayStateChangedEvent = null;
		}

		protected void RaiseDebugEvent(string message)
		{
			if (DebugEvent != null)
				DebugEvent(message);
		}

		public abstract void NativeMediaPlayerErrorEvent(object sender, EventArgs e);
		public abstract void RemovePositionChangeHandler();
		public abstract void RemovePlayStateChangeHandler();
	}
}
