using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ApiServer;
using APICommon.Common;
using Core;
using log4net;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// The program's start: its player stand-in, ApplicationLogic built over the program's
    /// own EnvironmentSettings against the API stand-in, the update check and debug logging.
    /// </summary>
    [Collection(TestApp.Collection)]
    public class StartTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own server on a free port,
        /// started in the constructor and stopped in Dispose.
        /// </summary>
        private readonly StandInApiServer _server = new StandInApiServer();
        /// <summary>
        /// A GUID in "N" form is 32 hex digits with no dashes, so each instance gets its own
        /// folder, and all settings and data for the test land there instead of the user's profile.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "sollavan-start-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so both variables are captured
        /// before they are replaced; restoring a null value removes the variable again.
        /// </summary>
        private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public StartTests()
        {
            _server.Start(TestApp.FreePort());
            // EnvironmentSettings joins its folders to these (LocalApplicationData, Personal, Desktop).
            Environment.SetEnvironmentVariable("HOME", _home);
            // Set explicitly so that an XDG_DATA_HOME already in the runner's environment cannot
            // move the data folder away from the layout DataPath expects.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, ".local", "share"));
        }

        public void Dispose()
        {
            // Jobs started by a test may still be using the server, the settings or files, so they
            // are drained before the server stops and the folder is deleted.
            TestApp.WaitForJobs();
            _server.Stop();
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            // RestServiceRootUrl is static and shared by every test in the collection, so it is
            // put back to the default after pointing at this instance's server.
            ApiUtils.RestServiceRootUrl = ApiUtils.DefaultRestServiceRootUrl;
            // Debug mode set every logger's level; the next TestApp configures logging afresh.
            LogManager.ResetConfiguration();
            // Deletion is best-effort so that a file still held open cannot fail the teardown.
            try { Directory.Delete(_home, true); } catch (Exception) { }
        }

        private string DataPath
        {
            // This sits under XDG_DATA_HOME as set in the constructor; the tests look here for the
            // database and the log.
            get { return Path.Combine(_home, ".local", "share", "ZENRIVEXTrackhunter"); }
        }

        /// <summary>
        /// As MainGUI starts it, with the URLs App.config would give pointed at the stand-in.
        /// </summary>
        private ApplicationLogic Start(bool debugMode, string packageUrl = null)
        {
            // Private fields are written by name through reflection, so renaming any of them makes
            // GetField return null and Start fail at run time.
            var env = new EnvironmentSettings();
            Action<string, string> set = (field, value) =>
                typeof(EnvironmentSettings).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(env, value);
            set("_restServiceRootUrl", _server.RestRootUrl);
            set("_latestVersionUrl", _server.LatestVersionUrl);
            set("_latestPackageUrl", packageUrl ?? _server.LatestPackageUrl);
            set("_tempAppUpdateFilePath", Path.Combine(_home, "Setup.exe"));
            // The runner runs a shadow copy; the program's folder (with core.logging.xml) is the original.
            set("_applicationInstallPath", Path.GetDirectoryName(new Uri(typeof(EnvironmentSettings).Assembly.CodeBase).LocalPath));
            // Pending jobs are drained first so that a second Start in one test does not overlap
            // with work left by the first.
            TestApp.WaitForJobs();
            var logic = new ApplicationLogic((l, message) => { }, env, new FakeMediaPlayer(), null, debugMode);
            // Every message box is answered Yes, so nothing waits for user input.
            logic.ShowMessageEvent += (title, text, type, buttons) => MessageResult.Yes;
            return logic;
        }

        [Fact]
        public void ProgramsPlayerEndingAPreviewPlaysTheNextPlaylistTrack()
        {
            // The player raises its events on another thread, so every access to this list takes
            // its lock.
            var played = new List<string>();
            var player = new SimulatedMediaPlayer();
            player.DebugEvent += message => { lock (played) played.Add(message); };
            var app = new TestApp(_server.RestRootUrl, true, null, player);
            try
            {
                app.Logic.SetPreferredDatasourceGenres(new List<string> { _server.StoreName }, new List<string> { "House" });
                app.Logic.GetLatestTracks(7);
                TestApp.WaitForJobs();
                var tracks = app.Logic.GetPlaylistArray();

                app.Logic.PlayNextPlaylistTrack();

                // The stand-in's previews last a few seconds; each end moves on to the next track.
                TestApp.WaitUntil(() => { lock (played) return played.Count >= 3; }, 30);
                // The first three URLs given to the player must equal the first three playlist
                // previews in order, so a skipped or repeated track fails the check.
                Assert.Equal(tracks.Take(3).Select(t => "SetMediaUrl [" + t.PreviewURL + "]"), played.Take(3));
            }
            finally
            {
                // This sits in finally so that a failed assertion does not leave playback running
                // into the next test.
                player.Stop();
                app.Dispose();
            }
        }

        [Fact]
        public void StartStoresTheServedStoreConfigAndTheNextStartLoadsTheLists()
        {
            var logic = Start(false);
            Assert.True(File.Exists(Path.Combine(DataPath, "sollavan.s3db")));
            Assert.Contains(logic.GetAllDatasources(), d => d.GetName() == _server.StoreName && d.Configuration.ConfigurationVersion == StoreFeed.ConfigurationVersion);
            // With the server's default version, no update is reported.
            Assert.False(logic.CheckForUpdates());
            logic.DoPostStartupTasks();
            TestApp.WaitForJobs();
            logic.SetPreferredDatasourceGenres(new List<string> { _server.StoreName }, new List<string> { "House" });
            logic.GetLatestTracks(7);
            TestApp.WaitForJobs();
            var tracks = logic.GetPlaylistArray().Select(t => t.PreviewURL).ToList();
            Assert.NotEmpty(tracks);

            // The new ApplicationLogic uses the same HOME and calls no GetLatestTracks, so equal
            // preview URLs in the same order show the playlist came from the stored database.
            logic = Start(false);
            logic.DoPostStartupTasks();
            TestApp.WaitForJobs();
            Assert.Equal(tracks, logic.GetPlaylistArray().Select(t => t.PreviewURL));
        }

        [Fact]
        public void UpdateCheckDownloadsThePackageWhenTheServerNamesANewerVersion()
        {
            // Any version above the running build's makes the check find an update.
            _server.LatestVersion = "9.9.9.9";
            var logic = Start(false);
            bool notified = false, downloaded = false;
            logic.NotifyUserOfUpdateEvent += () => notified = true;
            logic.DownloadCompleteEvent += () => downloaded = true;

            Assert.True(logic.CheckForUpdates());
            TestApp.WaitForJobs();

            Assert.True(notified && downloaded);
            // The exact text shows the whole package body reached the path set in
            // _tempAppUpdateFilePath.
            Assert.Equal("Stand-in update package for version 9.9.9.9\n", File.ReadAllText(Path.Combine(_home, "Setup.exe")));
        }

        [Fact]
        public void UpdateDownloadThatFailsIsNotHandedOnToInstall()
        {
            _server.LatestVersion = "9.9.9.9";
            // The package URL points at a path the server does not serve, so the download fails.
            var logic = Start(false, _server.RootUrl + "software/Missing.exe");
            bool downloaded = false;
            logic.DownloadCompleteEvent += () => downloaded = true;

            Assert.True(logic.CheckForUpdates());
            TestApp.WaitForJobs();

            Assert.False(downloaded);
            // After WaitForJobs, no job may still be processing once the download has failed.
            Assert.False(BackgroundJobManager.IsProcessing(false));
        }

        [Fact]
        public void DebugArgumentAndDebugModeSwitchTheLogLevel()
        {
            var logic = Start(true);
            var log = LogManager.GetLogger(typeof(ApplicationLogic));
            // Starting with debugMode true lowers ApplicationLogic's logger to DEBUG.
            Assert.True(log.IsDebugEnabled);

            logic.SetDebugging(false);
            // Switching debugging off turns DEBUG off while INFO stays enabled.
            Assert.False(log.IsDebugEnabled);
            Assert.True(log.IsInfoEnabled);
            // The program's core.logging.xml writes under the data folder; the start logged at DEBUG.
            Assert.Contains(" DEBUG ", File.ReadAllText(Path.Combine(DataPath, "logs", "sollavan.log")));
        }
    }
}
