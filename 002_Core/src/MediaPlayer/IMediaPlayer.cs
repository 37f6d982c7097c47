/*
 * Defines the contract for a media player. Callers set a media URL, then play, stop, seek, skip
 * ahead or change volume. They follow progress through position, buffering, play-state,
 * playback-info, error and debug events. Positions and durations are doubles and volume is an int.
 */
using System;

namespace Core.MediaPlayer
{
    public delegate void PositionChangedEventHandler();

    public delegate void PlayStateChangedEventHandler(MediaPlayerPlayState playState);

    public interface IMediaPlayer
    {
        event PositionChangedEventHandler PositionChangedEvent;

        event BufferingStartedEventHandler BufferingStartedEvent;

        event BufferingFinishedEventHandler BufferingFinishedEvent;

        event PlayStateChangedEventHandler PlayStateChangedEvent;

        /// <summary>
        /// Reuses the parameterless position delegate, so subscribers learn only that playback info
        /// changed, not what changed.
        /// </summary>
        event PositionChangedEventHandler PlaybackInfoChangedEvent;

        event ErrorEventHandler ErrorEvent;

        event DebugEventHandler DebugEvent;

        /// <summary>
        /// Returns the underlying player as a plain object, so callers must cast it before using
        /// any member specific to it.
        /// </summary>
        object GetPlayerObject();

        MediaPlayerPlayState GetPlayState();

        double GetDurationOfCurrentMedia();

        double GetCurrentMediaPosition();

        void SetCurrentMediaPosition(double position);

        int GetMediaVolume();

        void SetMediaVolume(int volume);

        void SkipForwardBySeconds(double secondsToSkip);

        void SetMediaUrl(string url);

        void Play();

        void Stop();

        void UnloadMedia();

        /// <summary>
        /// Has the standard (sender, EventArgs) handler signature, so it can be attached to any
        /// EventHandler-typed event.
        /// </summary>
        void NativeMediaPlayerErrorEvent(object sender, EventArgs e);

        void RemovePositionChangeHandler();

        void RemovePlayStateChangeHandler();
    }
}
