// Stand-in for the playback host and sound device (Windows Media Player's ActiveX control and the
// audio output), which do not exist here. It takes the media (an http(s) preview URL or a local,
// preloaded file), fetches it while reporting buffering, learns its duration with NAudio's managed
// readers, then advances the position on a clock and reports the play states playing, paused,
// stopped and ended, and errors. No sound is produced.
using System;
using System.IO;
using System.Net;
using System.Threading;
using NAudio.Wave;

namespace MediaDevice
{
    public enum DeviceState
    {
        Ready,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Ended
    }

    public delegate void DeviceStateChangedHandler(DeviceState state);

    public delegate void DeviceErrorHandler(int errorCode, string errorMessage, string url, Exception exception);

    public class SimulatedMediaDevice : IDisposable
    {
        /// <summary>
        /// Error code for media that could not be fetched or opened (the host's "file not found").
        /// </summary>
        public const int SourceNotFoundErrorCode = unchecked((int)0xC00D1197);

        /// <summary>
        /// Error code for media that was fetched but could not be read as audio.
        /// </summary>
        public const int UnreadableMediaErrorCode = unchecked((int)0xC00D11B1);

        private const int ClockIntervalMilliseconds = 100;

        private readonly object _lock = new object();
        private readonly Timer _clock;
        private string _url;
        private double _durationSeconds;
        private double _positionSeconds;
        private bool _loaded;
        private int _loadGeneration;
        private DateTime _lastTick;
        private DeviceState _state = DeviceState.Ready;

        public event DeviceStateChangedHandler StateChanged;
        /// <summary>
        /// Raised when the position is set (a seek or skip), as the host's PositionChange is; the
        /// clock advancing during play raises none (the program restarts its fast listen countdown on it).
        /// </summary>
        public event Action PositionChanged;
        public event Action BufferingStarted;
        public event Action BufferingFinished;
        public event DeviceErrorHandler Error;

        public SimulatedMediaDevice()
        {
            _clock = new Timer(ClockTick, null, Timeout.Infinite, Timeout.Infinite);
            Volume = 100;
        }

        public string Url { get { return _url; } }

        public DeviceState State { get { lock (_lock) { return _state; } } }

        public double DurationSeconds { get { lock (_lock) { return _durationSeconds; } } }

        /// <summary>
        /// Volume is only stored here and changes nothing, whereas the Windows Media Player
        /// control's volume setting sets how loud its output is.
        /// </summary>
        public int Volume { get; set; }

        public double PositionSeconds
        {
            get { lock (_lock) { return _positionSeconds; } }
            set
            {
                lock (_lock)
                {
                    _positionSeconds = Math.Max(0, _loaded && value > _durationSeconds ? _durationSeconds : value);
                }
                RaisePositionChanged();
            }
        }

        /// <summary>
        /// Selects the media. Nothing is fetched until Play.
        /// </summary>
        public void Open(string url)
        {
            lock (_lock)
            {
                _clock.Change(Timeout.Infinite, Timeout.Infinite);
                _loadGeneration++;
                _url = url;
                _loaded = false;
                _durationSeconds = 0;
                _positionSeconds = 0;
            }
            SetState(DeviceState.Ready);
        }

        public void Play()
        {
            int generation;
            string url;
            bool loaded;
            lock (_lock)
            {
                if (_url == null || _state == DeviceState.Playing || _state == DeviceState.Buffering)
                {
                    return;
                }
                generation = _loadGeneration;
                url = _url;
                loaded = _loaded;
                if (_state == DeviceState.Ended || _state == DeviceState.Stopped)
                {
                    _positionSeconds = 0;
                }
            }

            if (loaded)
            {
                StartClock();
                return;
            }

            SetState(DeviceState.Buffering);
            RaiseBufferingStarted();
            ThreadPool.QueueUserWorkItem(delegate { Load(url, generation); });
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (_state != DeviceState.Playing)
                {
                    return;
                }
                _clock.Change(Timeout.Infinite, Timeout.Infinite);
            }
            SetState(DeviceState.Paused);
        }

        public void Stop()
        {
            lock (_lock)
            {
                _clock.Change(Timeout.Infinite, Timeout.Infinite);
                _loadGeneration++;
                _positionSeconds = 0;
                if (_state == DeviceState.Stopped)
                {
                    return;
                }
            }
            SetState(DeviceState.Stopped);
        }

        /// <summary>
        /// Lets go of the media, so a preloaded file can be deleted.
        /// </summary>
        public void Close()
        {
            Stop();
            lock (_lock)
            {
                _url = null;
                _loaded = false;
                _durationSeconds = 0;
            }
        }

        public void Dispose()
        {
            _clock.Dispose();
        }

        /// <summary>
        /// Reads the duration of audio bytes with NAudio's managed readers: WAV and AIFF by their
        /// headers, MP3 by its frame index (no decoder is needed for that).
        /// </summary>
        public static double ReadDurationSeconds(Stream audio)
        {
            long start = audio.Position;
            var header = new byte[4];
            audio.Read(header, 0, 4);
            audio.Position = start;
            string magic = System.Text.Encoding.ASCII.GetString(header);

            if (magic == "RIFF")
            {
                using (var reader = new WaveFileReader(new NonClosingStream(audio)))
                {
                    return reader.TotalTime.TotalSeconds;
                }
            }
            if (magic == "FORM")
            {
                using (var reader = new AiffFileReader(new NonClosingStream(audio)))
                {
                    return reader.TotalTime.TotalSeconds;
                }
            }
            // Any bytes that start with neither RIFF nor FORM are read as MP3, so formats the
            // Windows Media Player control plays, such as WMA, fail here and reach Load's
            // UnreadableMediaErrorCode.
            using (var reader = new Mp3FileReader(new NonClosingStream(audio), format => new IndexOnlyDecompressor(format)))
            {
                return reader.TotalTime.TotalSeconds;
            }
        }

        private void Load(string url, int generation)
        {
            try
            {
                byte[] data = Fetch(url);
                double duration;
                using (var stream = new MemoryStream(data))
                {
                    try
                    {
                        duration = ReadDurationSeconds(stream);
                    }
                    catch (Exception ex)
                    {
                        if (IsCurrent(generation))
                        {
                            Fail(UnreadableMediaErrorCode, "The media could not be read as audio", url, ex);
                        }
                        return;
                    }
                }

                lock (_lock)
                {
                    if (generation != _loadGeneration)
                    {
                        return;
                    }
                    _durationSeconds = duration;
                    _loaded = true;
                }
                RaiseBufferingFinished();
                StartClock();
            }
            catch (Exception ex)
            {
                if (IsCurrent(generation))
                {
                    Fail(SourceNotFoundErrorCode, "The media could not be found: " + ex.Message, url, ex);
                }
            }
        }

        /// <summary>
        /// The whole media is downloaded or read into memory before Load measures it and starts the
        /// clock, whereas Windows Media Player begins playing a network stream once part of it is
        /// buffered.
        /// </summary>
        private static byte[] Fetch(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using (var client = new WebClient())
                {
                    return client.DownloadData(uri);
                }
            }
            string path = uri != null && uri.IsFile ? uri.LocalPath : url;
            return File.ReadAllBytes(path);
        }

        private bool IsCurrent(int generation)
        {
            lock (_lock)
            {
                return generation == _loadGeneration;
            }
        }

        private void Fail(int code, string message, string url, Exception exception)
        {
            RaiseBufferingFinished();
            SetState(DeviceState.Stopped);
            var handler = Error;
            if (handler != null)
            {
                handler(code, message, url, exception);
            }
        }

        private void StartClock()
        {
            lock (_lock)
            {
                _lastTick = DateTime.UtcNow;
                _clock.Change(ClockIntervalMilliseconds, ClockIntervalMilliseconds);
            }
            SetState(DeviceState.Playing);
        }

        private void ClockTick(object state)
        {
            bool ended = false;
            lock (_lock)
            {
                if (_state != DeviceState.Playing)
                {
                    return;
                }
                DateTime now = DateTime.UtcNow;
                _positionSeconds += (now - _lastTick).TotalSeconds;
                _lastTick = now;
                if (_positionSeconds >= _durationSeconds)
                {
                    _positionSeconds = _durationSeconds;
                    _clock.Change(Timeout.Infinite, Timeout.Infinite);
                    ended = true;
                }
            }
            if (ended)
            {
                SetState(DeviceState.Ended);
            }
        }

        private void SetState(DeviceState state)
        {
            lock (_lock)
            {
                _state = state;
            }
            var handler = StateChanged;
            if (handler != null)
            {
                handler(state);
            }
        }

        private void RaisePositionChanged()
        {
            var handler = PositionChanged;
            if (handler != null)
            {
                handler();
            }
        }

        private void RaiseBufferingStarted()
        {
            var handler = BufferingStarted;
            if (handler != null)
            {
                handler();
            }
        }

        private void RaiseBufferingFinished()
        {
            var handler = BufferingFinished;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Lets Mp3FileReader index the frames (which gives the duration) without an MP3 decoder,
        /// which NAudio takes from Windows.
        /// </summary>
        private class IndexOnlyDecompressor : IMp3FrameDecompressor
        {
            public IndexOnlyDecompressor(WaveFormat mp3Format)
            {
                OutputFormat = new WaveFormat(mp3Format.SampleRate, mp3Format.Channels);
            }

            public WaveFormat OutputFormat { get; private set; }

            public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
            {
                throw new NotSupportedException("No MP3 decoder: the device only measures MP3 media");
            }

            public void Reset()
            {
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Keeps a reader from closing the stream it was given.
        /// </summary>
        private class NonClosingStream : Stream
        {
            private readonly Stream _inner;

            public NonClosingStream(Stream inner)
            {
                _inner = inner;
            }

            public override bool CanRead { get { return _inner.CanRead; } }
            public override bool CanSeek { get { return _inner.CanSeek; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { return _inner.Length; } }
            public override long Position { get { return _inner.Position; } set { _inner.Position = value; } }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
            public override long Seek(long offset, SeekOrigin origin) { return _inner.Seek(offset, origin); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
