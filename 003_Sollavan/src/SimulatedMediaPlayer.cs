using System;
using Core;
using Core.MediaPlayer;
using MediaDevice;

namespace Sollavan
{
    /// <summary>
    /// The program's player: Core's MediaPlayer over the stand-in sound device (stubs/MediaDevice),
    /// which takes the preview URL or preloaded file, learns its duration and advances the position
    /// on a clock. The device's states are passed on as Core's play states.
    /// </summary>
    public class SimulatedMediaPlayer : Core.MediaPlayer.MediaPlayer
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly SimulatedMediaDevice _device = new SimulatedMediaDevice();

        public SimulatedMediaPlayer()
        {
            _device.StateChanged += DeviceStateChanged;
            _device.PositionChanged += RaisePositionChangedEvent;
            _device.BufferingStarted += RaiseBufferingStartedEvent;
            _device.BufferingFinished += RaiseBufferingFinishedEvent;
            _device.Error += DeviceError;
        }

        public override object GetPlayerObject()
        {
            return _device;
        }

        public override MediaPlayerPlayState GetPlayState()
        {
            return ToPlayState(_device.State);
        }

        public override double GetDurationOfCurrentMedia()
        {
            return _device.DurationSeconds;
        }

        public override double GetCurrentMediaPosition()
        {
            return _device.PositionSeconds;
        }

        public override void SetCurrentMediaPosition(double position)
        {
            _device.PositionSeconds = position;
        }

        public override int GetMediaVolume()
        {
            return _device.Volume;
        }

        public override void SetMediaVolume(int volume)
        {
            _device.Volume = volume;
        }

        public override void SkipForwardBySeconds(double secondsToSkip)
        {
            _device.PositionSeconds = _device.PositionSeconds + secondsToSkip;
        }

        public override void SetMediaUrl(string url)
        {
            RaiseDebugEvent("SetMediaUrl [" + url + "]");
            _device.Open(url);
        }

        public override void Play()
        {
            _device.Play();
        }

        public override void Stop()
        {
            _device.Stop();
        }

        public override void UnloadMedia()
        {
            _device.Close();
        }

        /// <summary>
        /// Passes an error the device reports without details on as a SourceNotFound error.
        /// </summary>
        public override void NativeMediaPlayerErrorEvent(object sender, EventArgs e)
        {
            RaiseErrorEvent(new MediaPlayerError(MediaPlayerCommonError.SourceNotFound,
                SimulatedMediaDevice.SourceNotFoundErrorCode, "Media error", _device.Url), null);
        }

        /// <summary>
        /// The device stays bound to this player; what goes is every handler attached from outside,
        /// so SetContinuousPlay can attach its handlers afresh without doubling them.
        /// </summary>
        public override void RemovePositionChangeHandler()
        {
            ClearPositionChangedEvent();
        }

        public override void RemovePlayStateChangeHandler()
        {
            ClearPlayStateChangedEvent();
        }

        private void DeviceStateChanged(DeviceState state)
        {
            RaisePlayStateChangedEvent(ToPlayState(state));
            RaisePlaybackInfoChangedEvent();
        }

        private void DeviceError(int errorCode, string errorMessage, string url, Exception exception)
        {
            LogWriter.Debug(string.Format("Media device error [{0:X}] [{1}] [{2}]", errorCode, errorMessage, url));
            var commonError = errorCode == SimulatedMediaDevice.SourceNotFoundErrorCode
                ? MediaPlayerCommonError.SourceNotFound
                : MediaPlayerCommonError.Unknown;
            RaiseErrorEvent(new MediaPlayerError(commonError, errorCode, errorMessage, url), exception);
        }

        private static MediaPlayerPlayState ToPlayState(DeviceState state)
        {
            switch (state)
            {
                case DeviceState.Buffering:
                    return MediaPlayerPlayState.Buffering;
                case DeviceState.Playing:
                    return MediaPlayerPlayState.Playing;
                case DeviceState.Paused:
                    return MediaPlayerPlayState.Paused;
                case DeviceState.Ended:
                    return MediaPlayerPlayState.Ended;
                default:
                    // Stopped and Ready: media loaded (or none) and not playing.
                    return MediaPlayerPlayState.Ready;
            }
        }
    }
}
