using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Core;
using Core.Audio;
using Core.SyncLogic;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// ApplicationLogic keeps much of its state in statics (configuration path, job manager, API
    /// root, auto sync), so every test class that starts one joins this collection and they run
    /// one after another.
    /// </summary>
    [CollectionDefinition(TestApp.Collection, DisableParallelization = true)]
    public class TestAppCollection
    {
    }

    /// <summary>
    /// Environment for tests: every path is under a fresh temp folder; the API root is the loopback
    /// URL the test gives, or an unused local port (nothing listens, so calls fail fast).
    /// </summary>
    public class TestEnvironmentSettings : IEnvironmentSettings
    {
        public TestEnvironmentSettings(string root, string restServiceRootUrl = null)
        {
            Root = root;
            RestServiceRootUrl = restServiceRootUrl ?? "http://127.0.0.1:" + TestApp.FreePort() + "/";
        }

        public string Root { get; private set; }
        public string PlatformIdentifier { get { return "WIN"; } }
        public string RestServiceRootUrl { get; private set; }
        public string LatestVersionUrl { get { return RestServiceRootUrl + "latest-version"; } }
        public string LatestPackageUrl { get { return RestServiceRootUrl + "latest-package"; } }
        public string ExchangeRateFeedUrl { get { return new Uri(RestServiceRootUrl).GetLeftPart(UriPartial.Authority) + "/fx/%COUNTRYCODE%/rss.xml"; } }
        public string TempAppUpdateFilePath { get { return Path.Combine(Root, "temp", "Setup.exe"); } }
        public string TempFolderPath { get { return Path.Combine(Root, "temp"); } }
        public string CoverArtDirectory { get { return Path.Combine(Root, "coverart"); } }
        public string PreloadDirectory { get { return Path.Combine(Root, "preload"); } }
        public List<LockedAppSetting> LockedAppSettings { get; } = new List<LockedAppSetting>();
        public string ApplicationDataPath { get { return Path.Combine(Root, "data"); } }
        /// <summary>
        /// No core.logging.xml is here, so log4net stays unconfigured.
        /// </summary>
        public string ApplicationInstallPath { get { return Path.Combine(Root, "install"); } }
        public string ApplicationReportPath { get { return Path.Combine(Root, "reports"); } }
        public string SynchPackageTempLocation { get { return Path.Combine(Root, "temp"); } }
        public List<SyncTransferMethod> SyncTransferMethods { get; } = new List<SyncTransferMethod> { SyncTransferMethod.SerializedZip, SyncTransferMethod.DatabaseFile };
        public int MaxTracklistItems { get { return 30000; } }
        public int MaxSearchResults { get { return 10000; } }
        /// <summary>
        /// Zero so a preload test does not depend on the free space of the machine.
        /// </summary>
        public int MinDiskSpaceAllowedInMB { get; set; }
        public int ExchangeRateStaleThesholdDays { get { return 60; } }
        public int MaxGetLatestDays { get { return 90; } }
        public int MinGetLatestDays { get { return 1; } }
        public int AutoSyncSendHistoryBatchAmount { get { return 500; } }
        public int AutoSyncMaxTracksInBatchAmount { get { return 250; } }
        public int AutoSyncActionExpiryDays { get { return 60; } }
        public int AutoSyncPollIntervalSeconds { get { return 60; } }
        public int AutoSyncPollMaxActionsPerBatch { get { return 50; } }
        public bool ConcurrentDatabaseCalls { get { return true; } }
        public List<string> LegacyCleanupPaths { get; } = new List<string>();
        public bool OverrideOfflineContentRightsRestriction { get { return true; } }
    }

    /// <summary>
    /// Player for tests only: Play starts the set URL and raises Playing as the real player does;
    /// a skip past the end of the 30 s preview, or EndPreview, raises Ended, which is what
    /// ApplicationLogic's continuous play listens for.
    /// </summary>
    public class FakeMediaPlayer : Core.MediaPlayer.MediaPlayer
    {
        public const double Duration = 30;
        private readonly List<string> _played = new List<string>();
        private MediaPlayerPlayState _state = MediaPlayerPlayState.Ready;
        private string _url;
        private double _position;

        /// <summary>
        /// Every URL that was played, in order.
        /// </summary>
        public List<string> Played { get { lock (_played) return new List<string>(_played); } }

        public void EndPreview()
        {
            _state = MediaPlayerPlayState.Ended;
            RaisePlayStateChangedEvent(_state);
        }

        public override object GetPlayerObject() { return this; }
        public override MediaPlayerPlayState GetPlayState() { return _state; }
        public override double GetDurationOfCurrentMedia() { return Duration; }
        public override double GetCurrentMediaPosition() { return _position; }
        public override void SetCurrentMediaPosition(double position) { _position = position; }
        public override int GetMediaVolume() { return 100; }
        public override void SetMediaVolume(int volume) { }
        public override void SetMediaUrl(string url) { _url = url; }

        public override void SkipForwardBySeconds(double secondsToSkip)
        {
            _position += secondsToSkip;
            RaisePositionChangedEvent();
            if (_position >= Duration && _state == MediaPlayerPlayState.Playing)
            {
                EndPreview();
            }
        }

        public override void Play()
        {
            lock (_played) _played.Add(_url);
            _position = 0;
            _state = MediaPlayerPlayState.Playing;
            RaisePlayStateChangedEvent(_state);
        }

        public override void Stop()
        {
            _state = MediaPlayerPlayState.Ready;
            RaisePlayStateChangedEvent(_state);
        }

        public override void UnloadMedia() { _url = null; }
        public override void NativeMediaPlayerErrorEvent(object sender, EventArgs e) { }
        public override void RemovePositionChangeHandler() { ClearPositionChangedEvent(); }
        public override void RemovePlayStateChangeHandler() { ClearPlayStateChangedEvent(); }
    }

    /// <summary>
    /// An ApplicationLogic started the way the program starts it (MainGUI's constructor, then
    /// DoPostStartupTasks on first show) over a temp data folder and the fake player. Dispose
    /// waits for background jobs and deletes the folder.
    /// </summary>
    public class TestApp : IDisposable
    {
        public const string Collection = "ApplicationLogic";

        public readonly string Root;
        public readonly TestEnvironmentSettings Env;
        public readonly FakeMediaPlayer Player = new FakeMediaPlayer();
        public readonly ApplicationLogic Logic;
        /// <summary>
        /// Messages ApplicationLogic asked the GUI to show (title: text).
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// The answer to a Yes/No question by its title (Yes to all by default); other messages
        /// are answered Ok.
        /// </summary>
        public Func<string, MessageResult> Answer = title => MessageResult.Yes;

        /// <param name="restServiceRootUrl">Loopback URL of a server the test runs, or null.</param>
        /// <param name="postStartup">Run DoPostStartupTasks (which also loads the lists) and wait for it.</param>
        /// <param name="root">The data folder of an earlier TestApp, to start the program again over
        /// its data (the first Dispose of either deletes the folder).</param>
        /// <param name="player">The player to start with instead of Player (e.g. the program's own).</param>
        public TestApp(string restServiceRootUrl = null, bool postStartup = true, string root = null, Core.MediaPlayer.MediaPlayer player = null)
        {
            var mediaPlayer = player ?? Player;
            Root = root ?? Path.Combine(Path.GetTempPath(), "sollavan-test-" + Guid.NewGuid().ToString("N"));
            Env = new TestEnvironmentSettings(Root, restServiceRootUrl);
            foreach (var dir in new[] { Env.TempFolderPath, Env.ApplicationDataPath, Env.ApplicationInstallPath, Env.ApplicationReportPath })
            {
                Directory.CreateDirectory(dir);
            }
            // Setup reads its log4net configuration from the install folder: errors go to Log.
            File.WriteAllText(Path.Combine(Env.ApplicationInstallPath, "core.logging.xml"),
                "<log4net><appender name=\"File\" type=\"log4net.Appender.FileAppender\">" +
                "<file type=\"log4net.Util.PatternString\" value=\"%property{LoggingPath}/sollavan.log\" />" +
                "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%-5level %logger - %message%newline\" /></layout>" +
                "</appender><root><level value=\"WARN\" /><appender-ref ref=\"File\" /></root></log4net>");
            WaitForJobs();

            Logic = new ApplicationLogic((l, message) => { }, Env, mediaPlayer, null, false);
            Logic.ShowMessageEvent += (title, text, type, buttons) => { lock (Messages) Messages.Add(title + ": " + text);
                return buttons == MessageButtons.YesNo || buttons == MessageButtons.YesNoCancel ? Answer(title) : MessageResult.Ok; };
            // MainGUI plays the next track when ApplicationLogic's play-next timer fires.
            Logic.PlayNextTrackEvent += () =>
            {
                Logic.EnablePlayNextTrackTimer(false);
                if (Logic.GetActiveTrackListType().Equals(TrackListType.Playlist))
                {
                    Logic.PlayNextPlaylistTrack();
                }
                else
                {
                    Logic.PlayNextShortlistTrack();
                }
            };
            mediaPlayer.ErrorEvent += Logic.MediaPlayerErrorHandler;
            Logic.SetContinuousPlay(mediaPlayer, true);

            if (postStartup)
            {
                Logic.DoPostStartupTasks();
                WaitForJobs();
            }
        }

        /// <summary>
        /// Waits until no background job runs or is queued (a queued job starts as the last one
        /// cleans up, so idle must hold for a moment).
        /// </summary>
        public static void WaitForJobs(int timeoutSeconds = 60)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            var idleSince = DateTime.MaxValue;
            while (DateTime.Now < deadline)
            {
                if (BackgroundJobManager.IsProcessing(false))
                {
                    idleSince = DateTime.MaxValue;
                }
                else if (idleSince == DateTime.MaxValue)
                {
                    idleSince = DateTime.Now;
                }
                else if ((DateTime.Now - idleSince).TotalMilliseconds > 300)
                {
                    return;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("Background job still running: " + BackgroundJobManager.JobName);
        }

        /// <summary>
        /// Polls until the condition holds (for timers and events on other threads).
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int timeoutSeconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("Condition not met in " + timeoutSeconds + "s");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// What was logged at WARN and above so far.
        /// </summary>
        public string Log
        {
            get
            {
                var path = Path.Combine(Env.ApplicationDataPath, "logs", "sollavan.log");
                if (!File.Exists(path))
                {
                    return "";
                }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// A local port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try { WaitForJobs(); } catch (TimeoutException) { }
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// A loopback HTTP server for a test: every request is answered by the handler given
    /// (request path and query → body bytes, or null for 404). Requests are counted in Hits.
    /// </summary>
    public class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, byte[]> _handler;
        public readonly string BaseUrl = "http://127.0.0.1:" + TestApp.FreePort() + "/";
        public int Hits;

        public TestHttpServer(Func<HttpListenerRequest, byte[]> handler)
        {
            _handler = handler;
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Interlocked.Increment(ref Hits);
                byte[] body = null;
                try
                {
                    body = _handler(context.Request);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                if (body == null && context.Response.StatusCode == 200)
                {
                    context.Response.StatusCode = 404;
                }
                if (body != null)
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }
}
