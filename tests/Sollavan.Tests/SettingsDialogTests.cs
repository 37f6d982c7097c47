/*
 * Exercises what the settings-style dialogs do: fast listen timing, proxy routing, stored store
 * logins, WAV conversion and tagging, application reports, fix codes and debug logging. Tests that
 * need the API start a StandInApiServer on a free port and point the TestApp at its REST root, and
 * the others use a plain TestApp. Dispose clears the proxy held statically by ContentFetcher and
 * ApiUtils, because that setting is process-wide and would otherwise route later tests through a
 * listener that no longer exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ApiServer;
using APICommon.Common;
using Core;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using NAudio.Wave;
using Xunit;

namespace Sollavan.Tests
{
	/// <summary>
	/// The settings, network, store login, tagging, app report and apply fix dialogs' jobs,
	/// through the ApplicationLogic methods the dialogs call.
	/// </summary>
	[Collection(TestApp.Collection)]
	public class SettingsDialogTests : IDisposable
	{
		/// <summary>
		/// Assigned inside each test, and stays null if a test fails before creating it, which is
		/// why Dispose uses null-conditional calls.
		/// </summary>
		private TestApp _app;
		private StandInApiServer _server;

		public void Dispose()
		{
			ContentFetcher.SetProxy(null);
			ApiUtils.SetProxy(null);
			_app?.Dispose();
			_server?.Stop();
		}

		private void StartAppWithServer()
		{
			_server = new StandInApiServer();
			// The server is started first, so its REST root is already answering when the TestApp
			// starts against it.
			_server.Start(TestApp.FreePort());
			_app = new TestApp(_server.RestRootUrl);
		}

		private static DLL_Track Track(string artist, string title)
		{
			return new DLL_Track(title, artist, "", "Label", new[] { "House" }, new DateTime(2024, 5, 1),
				"http://previews.test/" + artist + "/" + title + ".mp3", "");
		}

		[Fact]
		public void SavedFastListenSettingsSurviveAReloadAndChangeTheRemainingTime()
		{
			_app = new TestApp();
			// The comment below works out 50 s a track for 3 tracks: 3 × 50 = 150 s, shown as "~2
			// mins 30 secs".
			_app.Logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { Track("A", "One"), Track("B", "Two"), Track("C", "Three") }, false);
			// Defaults: 10 s played per jump, 20% jumps = 5 parts, 50 s a track.
			Assert.Equal("~2 mins 30 secs", _app.Logic.GetRemainingTimeString(true));

			// The settings object is fetched before the setters run, yet saving it stores the skip
			// amount and delay set afterwards, as the assertions after the reload show.
			var settings = _app.Logic.GetApplicationSettings();
			_app.Logic.SetFastListenSkipAmount(30);
			_app.Logic.SetFastListenSkipDelay(5);
			_app.Logic.SetAndSaveApplicationSettings(settings);
			// This change is made after the save and is never saved, so reloading has to bring
			// back 5.
			_app.Logic.SetFastListenSkipDelay(20);
			_app.Logic.ReloadApplicationSettings();

			Assert.Equal(5, _app.Logic.GetFastListenSkipDelay());
			// With 30% jumps there are 4 parts (at 0, 30, 60 and 90%), and 5 s each gives 20 s a
			// track. Three tracks give 60 s, shown as "~1 mins 0 secs".
			Assert.Equal(20, _app.Logic.GetAverageFastListenTrackLength(_app.Logic.GetApplicationSettings()));
			Assert.Equal("~1 mins 0 secs", _app.Logic.GetRemainingTimeString(true));
		}

		[Fact]
		public void ProxySettingsSendRequestsThroughTheProxyUntilSwitchedOff()
		{
			_app = new TestApp();
			// Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint.
			var proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			int port = ((IPEndPoint)proxy.LocalEndpoint).Port;
			var requestLines = new List<string>();
			// The thread serves exactly one connection. It records the request line, reads headers
			// up to the blank line, then answers with a 7-byte body. A second request is never
			// accepted.
			var proxyThread = new Thread(() =>
			{
				try
				{
					using (var client = proxy.AcceptTcpClient())
					using (var stream = client.GetStream())
					{
						var reader = new StreamReader(stream, Encoding.ASCII);
						lock (requestLines) requestLines.Add(reader.ReadLine());
						while (!string.IsNullOrEmpty(reader.ReadLine()))
						{
						}
						var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nproxied");
						stream.Write(reply, 0, reply.Length);
					}
				}
				catch (SocketException)
				{
				}
			}) { IsBackground = true };
			proxyThread.Start();

			var settings = _app.Logic.GetApplicationSettings();
			settings.UseProxy = true;
			settings.ProxyAddress = "127.0.0.1:" + port;
			settings.ProxyUsername = "dj";
			settings.ProxyPassword = "secret";
			_app.Logic.SetAndSaveApplicationSettings(settings);
			_app.Logic.SetupProxy();

			Assert.Equal("proxied", new ContentFetcher().GetContent("http://store.proxied.test/feed", 5));
			// A request sent through an HTTP proxy carries the absolute URL in its request line,
			// which is how this proves the proxy was used.
			Assert.Equal("GET http://store.proxied.test/feed HTTP/1.1", requestLines.Single());

			settings.UseProxy = false;
			_app.Logic.SetAndSaveApplicationSettings(settings);
			_app.Logic.SetupProxy();
			// Without the proxy the request goes straight to a host under the reserved .test
			// domain, which does not resolve, so the fetch throws.
			Assert.ThrowsAny<Exception>(() => new ContentFetcher().GetContent("http://store.proxied.test/feed", 5));
			proxy.Stop();
			// The proxy saw no second request after being switched off.
			Assert.Single(requestLines);
		}

		[Fact]
		public void StoreLoginIsStoredAndRemoved()
		{
			_app = new TestApp();
			// With no login stored, the username comes back as an empty string rather than null.
			Assert.Equal("", _app.Logic.GetManagedCredentialsData("SoundeoWeb").Username);
			_app.Logic.UpdateManagedCredentials("SoundeoWeb", "dj", "secret");
			Assert.Equal("dj", _app.Logic.GetManagedCredentialsData("SoundeoWeb").Username);
			// The password is read back through CredentialsManager directly, which shows it went
			// into managed storage and not only into the app's data.
			Assert.Equal("secret", CredentialsManager.GetCredentials("SoundeoWeb").Password);

			_app.Logic.RemoveManagedCredentials("SoundeoWeb");
			Assert.Equal("", _app.Logic.GetManagedCredentialsData("SoundeoWeb").Username);
		}

		[Fact]
		public void BoughtWavIsConvertedTaggedMovedAndLeavesTheShortlist()
		{
			// TestApp starts without an audio service, so this app is built as it builds one, in
			// a folder of its own under the TestApp's.
			_app = new TestApp(null, false);
			// The environment is rooted in a "tagging" subfolder, so this app's database and files
			// stay apart from the TestApp's.
			var env = new TestEnvironmentSettings(Path.Combine(_app.Root, "tagging"));
			Directory.CreateDirectory(env.ApplicationDataPath);
			// Passing an NAudioAudioService is what makes conversion available. The final false is
			// the debug-mode flag.
			var logic = new ApplicationLogic((l, m) => { }, env, new FakeMediaPlayer(), new NAudioAudioService(), false);
			logic.DoPostStartupTasks();
			TestApp.WaitForJobs();

			var track = Track("Artist", "Tagged Track");
			logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { track }, false);
			Assert.True(logic.LikePlaylistTracks(new List<DLL_Track> { track }, false));
			TestApp.WaitForJobs();
			var settings = logic.GetApplicationSettings();
			// These two settings drive what the test checks: the shortlist entry goes after
			// tagging, and the WAV file is deleted after conversion.
			settings.RemoveFileFromShortlistAfterTagging = true;
			settings.DeleteOriginalFileAfterConversion = true;
			logic.SetAndSaveApplicationSettings(settings);

			string wav = Path.Combine(env.Root, "download.wav");
			using (var writer = new WaveFileWriter(wav, new WaveFormat(44100, 16, 2)))
			{
				// One second of silence: 44100 frames of 16-bit stereo take 2 × 2 = 4 bytes each.
				writer.Write(new byte[44100 * 4], 0, 44100 * 4);
			}

			string aiff = logic.ConvertWavToAiff(wav);
			Assert.False(File.Exists(wav));
			string musicFolder = Path.Combine(env.Root, "music");
			// TagFile writes the tags and moves the file into the music folder under its own name,
			// which is why the check opens download.aiff there.
			Assert.True(ApplicationLogic.TagFile(aiff, new TrackTAGS { Title = "Tagged Track", Artist = "Artist", Bpm = 124, Year = 2024 }, musicFolder));
			logic.ProcessTaggedTrack(logic.GetShortlistArray().Single());

			using (var tagged = TagLib.File.Create(Path.Combine(musicFolder, "download.aiff")))
			{
				Assert.Equal("Tagged Track", tagged.Tag.Title);
				Assert.Equal(124u, tagged.Tag.BeatsPerMinute);
			}
			Assert.Empty(logic.GetShortlistArray());
			// Waits for queued jobs before Dispose so that none of them outlives this app's
			// folders.
			TestApp.WaitForJobs();
		}


		[Fact]
		public void AppReportIsRefusedWithoutAValidEmailAndSentToTheServer()
		{
			StartAppWithServer();
			// Both a well-formed address and a longer description are required: the first call
			// fails for lack of an address, and the second for a description that is too short.
			Assert.False(_app.Logic.SufficientApplicationReportContextInfo("dj.example.org", "The player stops after every track"));
			Assert.False(_app.Logic.SufficientApplicationReportContextInfo("dj@example.org", "Stops"));
			Assert.True(_app.Logic.SufficientApplicationReportContextInfo("dj@example.org", "The player stops after every track"));

			SendCrashReportResult result = null;
			// The handler is attached before sending so that the result cannot arrive unobserved.
			_app.Logic.SendAppReportFinishedEvent += r => result = r;
			_app.Logic.SendApplicationReportAsync("dj@example.org", "The player stops after every track");
			TestApp.WaitUntil(() => result != null, 60);
			TestApp.WaitForJobs();

			Assert.True(result.Successful, result.Message);
			// The message must carry the reference the server gave the report.
			Assert.Contains("reference R-", result.Message);
		}

		[Fact]
		public void FixCodeFromTheServerReplacesTheDatabase()
		{
			StartAppWithServer();
			var fixData = Encoding.ASCII.GetBytes("replacement database");
			_server.AddFixCode("FIX-1", 1, fixData);
			var lines = new List<string>();
			// The event can fire from a background job, so the list is locked.
			_app.Logic.FixActionEvent += (code, message) => { lock (lines) lines.Add(message.Trim()); };

			// ApplyFix returns true even for an unknown code. The outcome arrives only through
			// FixActionEvent.
			Assert.True(_app.Logic.ApplyFix("UNKNOWN"));
			TestApp.WaitForJobs();
			Assert.Contains("Fix not available.", lines);

			Assert.True(_app.Logic.ApplyFix("FIX-1"));
			TestApp.WaitForJobs();
			Assert.Contains("Database replaced, please restart Sollavan.", lines);
			// The payload registered for FIX-1 now sits byte for byte in the database file.
			Assert.Equal(fixData, File.ReadAllBytes(Path.Combine(_app.Env.ApplicationDataPath, "sollavan.s3db")));
		}

		[Fact]
		public void DebugModeReachesLoggersCreatedAfterTheSwitch()
		{
			_app = new TestApp(null, false);
			// Logging is configured with a MemoryAppender so the test can change levels without
			// writing any files.
			log4net.Config.BasicConfigurator.Configure(new log4net.Appender.MemoryAppender());
			try
			{
				// As core.logging.xml sets it.
				((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Info;

				_app.Logic.SetDebugging(true);
				// A logger created after debug is switched on is still debug-enabled, so the
				// switch changes more than just the loggers that already exist.
				Assert.True(LogManager.GetLogger("Sollavan.Tests.CreatedAfterDebugOn").IsDebugEnabled);

				_app.Logic.SetDebugging(false);
				Assert.False(LogManager.GetLogger("Sollavan.Tests.CreatedAfterDebugOff").IsDebugEnabled);
			}
			finally
			{
				// The reset in finally stops this test's levels from leaking into later tests,
				// even when an assertion fails.
				LogManager.ResetConfiguration();
			}
		}
	}
}
