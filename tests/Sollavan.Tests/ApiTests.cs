/*
 * Tests drive the client-side API classes against an in-process HTTP server that xUnit builds
 * afresh for each test, because it makes a new instance of this class per test. The constructor
 * starts the server on a free loopback port and points the static ApiUtils.RestServiceRootUrl at
 * it. Dispose undoes both steps. Calls made through SollavanApiLoginManager, ApiUtils,
 * TrackDatasourceConfigFactory and UpdateManager all go to that server. The server also exposes
 * what it recorded, such as issued login codes and shortlist actions. The tests read those to
 * check what arrived, without any real email or store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Xml.Serialization;
using APICommon.ActionTracking;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using ApiServer;
using Core;
using Core.AutoSync;
using Core.DataAccess;
using Core.TrackDatasourceConfiguration;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// The API client classes against the API stand-in, started in-process on a free loopback port.
    /// </summary>
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// One server per test instance, so logins, devices, messages and sync actions from one
        /// test are never seen by another.
        /// </summary>
        private readonly StandInApiServer _server = new StandInApiServer();

        public ApiTests()
        {
            // The port is taken first and the root URL is set after Start. From then on every
            // ApiUtils call in the test reaches this server instead of the default service.
            _server.Start(TestApp.FreePort());
            ApiUtils.RestServiceRootUrl = _server.RestRootUrl;
        }

        public void Dispose()
        {
            // The root URL is static, so it is put back after stopping the server. Otherwise later
            // code in the same process would keep calling a server that no longer listens.
            _server.Stop();
            ApiUtils.RestServiceRootUrl = ApiUtils.DefaultRestServiceRootUrl;
        }

        /// <summary>
        /// Logs in the way a user does: it asks for a code, reads the code the server recorded for
        /// the email, then logs in with it. It returns the profile id, and logging in again with
        /// the same email from another app id gives the same profile.
        /// </summary>
        private long LogIn(string email, string appId)
        {
            Assert.True(SollavanApiLoginManager.GenerateLoginCodeFromEmail(email, appId).Successful);
            return SollavanApiLoginManager.LoginWithEmailAndTempLoginCode(email, _server.GetLoginCode(email), appId, -1).ProfileID;
        }

        [Fact]
        public void EmailLoginNeedsTheGeneratedCodeAndIsNotPremium()
        {
            // A fresh GUID makes this run a new app instance (device) on the server.
            string appId = Guid.NewGuid().ToString();
            Assert.True(SollavanApiLoginManager.GenerateLoginCodeFromEmail("dj@example.org", appId).Successful);
            string code = _server.GetLoginCode("dj@example.org");

            // Picks a six-digit code that surely differs from the issued one: "000001" if the real
            // code is "000000", otherwise "000000". A refusal therefore cannot be a lucky match. A
            // refusal gives ProfileID -1 and leaves the static IsLoggedIn false.
            var refused = SollavanApiLoginManager.LoginWithEmailAndTempLoginCode("dj@example.org", code == "000000" ? "000001" : "000000", appId, -1);
            Assert.Equal(-1, refused.ProfileID);
            Assert.False(SollavanApiLoginManager.IsLoggedIn);

            var accepted = SollavanApiLoginManager.LoginWithEmailAndTempLoginCode("dj@example.org", code, appId, -1);
            Assert.True(accepted.ProfileID > 0);
            Assert.True(SollavanApiLoginManager.IsLoggedIn);
            Assert.False(SollavanApiLoginManager.IsPremium);
            // LoginWithEmail with the profile id already known returns that same profile, so no
            // second account is made.
            Assert.Equal(accepted.ProfileID, SollavanApiLoginManager.LoginWithEmail("dj@example.org", appId, accepted.ProfileID, 0).ProfileID);
        }

        [Fact]
        public void DevicesOfAProfileAreListedAndOneCanBeRemoved()
        {
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            long profileId = LogIn("two@example.org", first);
            // The same email from a second instance must land on the same profile, which gives the
            // account two devices to list.
            Assert.Equal(profileId, LogIn("two@example.org", second));
            ApiUtils.SetClientIdentification(first, new Version(1, 0, 0, 0));

            // GetAccountDevicesData answers through a static event, not a return value. The
            // handler stores each list and signals the AutoResetEvent. Because the event resets
            // itself, each WaitOne consumes exactly one answer.
            var answers = new List<List<ProfileDevicesDataModel>>();
            var answered = new AutoResetEvent(false);
            ApiUtils.GetAccountDevicesEndedEventHandler handler = (code, devices) =>
            {
                Assert.Equal(200, code);
                answers.Add(devices);
                answered.Set();
            };
            ApiUtils.GetAccountDevicesEndedEvent += handler;
            try
            {
                ApiUtils.GetAccountDevicesData(profileId, first);
                // Waits at most ten seconds, so a missing answer fails the test instead of hanging
                // it.
                Assert.True(answered.WaitOne(10000));
                // Both sides are sorted because the test does not rely on the order in which the
                // server lists devices.
                Assert.Equal(new[] { first, second }.OrderBy(s => s), answers[0].Select(d => d.ApplicationInstanceId).OrderBy(s => s));

                Assert.True(ApiUtils.RemoveDeviceFromAccount(profileId, second));
                ApiUtils.GetAccountDevicesData(profileId, first);
                Assert.True(answered.WaitOne(10000));
                // answers[1] is the reply to the second request, sent after removing the second
                // device, so only the first instance is left.
                Assert.Equal(first, answers[1].Single().ApplicationInstanceId);
            }
            finally
            {
                // The event is static, so the handler is removed even on failure. Later tests
                // would otherwise run this handler against this test's lists.
                ApiUtils.GetAccountDevicesEndedEvent -= handler;
            }
        }

        [Fact]
        public void ProfileUpdateTakesTheActionsAndDeliversAnInAppMessageOnce()
        {
            string appId = Guid.NewGuid().ToString();
            // A message that expires once seen or viewed: the test expects it in the first update
            // and not in the next.
            _server.AddInAppMessage("welcome", "<p>Welcome</p>", ExpirationCriterias.SeenOrViewed);
            var actions = new List<APICommon.ActionTracking.Action> { new ActionAddToShortlist(new DLL_Track { Title = "Quiet Motion (Original Mix)", Artist = "Marla Venn" }) };

            // The reply's Message holds XML for a ProfileUpdatePiggybackResponse, which is
            // deserialized below.
            var response = ApiUtils.SendApplicationProfileUpdate(appId, "WIN:test", new Version(1, 0, 0, 0), "GB", actions, 0, 30);

            Assert.True(response.Success);
            var piggyback = (ProfileUpdatePiggybackResponse)new XmlSerializer(typeof(ProfileUpdatePiggybackResponse)).Deserialize(new StringReader(response.Message));
            Assert.Equal(appId, piggyback.RemoteAppProfile.ApplicationInstanceId);
            Assert.Equal("welcome", piggyback.InAppMessages.Single().MessageID);
            // The server recorded exactly the one shortlist action sent in this update for this
            // app instance.
            Assert.Equal(1, _server.CountShortlistActions(appId));

            var again = ApiUtils.SendApplicationProfileUpdate(appId, "WIN:test", new Version(1, 0, 0, 0), "GB", new List<APICommon.ActionTracking.Action>(), 0, 30);
            // The second update for the same instance comes back with no in-app messages, so the
            // message is delivered only once.
            Assert.Empty(((ProfileUpdatePiggybackResponse)new XmlSerializer(typeof(ProfileUpdatePiggybackResponse)).Deserialize(new StringReader(again.Message))).InAppMessages);
        }

        [Fact]
        public void ServedDatasourceConfigIsStoredAndGetsLatestFromTheStandInStore()
        {
            // The database file sits in a new GUID-named temporary folder, so no earlier run's
            // configuration is found.
            var data = new DataAccessManager(Path.Combine(Path.GetTempPath(), "sollavan-test-" + Guid.NewGuid().ToString("N"), "api.s3db"), "ApiTests");
            // The factory is given the data store before the list is built. The served
            // configuration is saved into it, and the next assert reads it back.
            TrackDatasourceConfigFactory.Initialise(data);

            var store = TrackDatasourceConfigFactory.CreateDatasourceList(new DLL_Settings { ApplicationInstanceId = Guid.NewGuid().ToString() }, new Version(1, 0, 0, 0))
                .Single(d => d.GetName() == _server.StoreName);

            // The configuration version saved locally equals the one the server's store feed
            // publishes.
            Assert.Equal(StoreFeed.ConfigurationVersion, data.LoadTrackDatasourceConfig(_server.StoreName).ConfigurationVersion);
            store.Initialise();
            // Asks for the last five days. Every track returned must fall in that range and have a
            // preview URL under the server's root.
            var chunk = store.GetTrackDataChunk(DateTime.Today.AddDays(-5), DateTime.Today);
            Assert.NotEmpty(chunk.Tracks);
            Assert.All(chunk.Tracks, t => Assert.InRange(t.ReleaseDate, DateTime.Today.AddDays(-5), DateTime.Today));
            Assert.All(chunk.Tracks, t => Assert.StartsWith(_server.RootUrl, t.PreviewURL));
            // Tells the server the local copy already has the current version, so it has nothing
            // newer to send.
            var current = new LocalTrackDatasourceConfigInfo { ConfigVersions = new SerializableDictionary<string, long> { { _server.StoreName, StoreFeed.ConfigurationVersion } } };
            Assert.Empty(TrackDatasourceConfigManager.GetNewTrackDatasourceConfigurations(current, 10));
        }

        [Fact]
        public void AutoSyncActionPushedByOneInstanceReachesTheOther()
        {
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            long profileId = LogIn("sync@example.org", first);
            LogIn("sync@example.org", second);
            // One action pushed from the first instance. Its payload is an opaque JSON string
            // passed through unchanged.
            var push = new AutoSyncManager.PushRequest { ApplicationInstanceId = first, ProfileId = profileId, Actions = new List<AutoSyncManager.SyncActionMessage>
                { new AutoSyncManager.SyncActionMessage { ActionType = "AddToShortlist", Date = DateTime.Now, Payload = "{\"Title\":\"Glass Horizon\"}" } } };
            Assert.True(ApiUtils.SendRestRequest<AutoSyncManager.PushRequest, OperationResponse>(ApiUtils.RestServiceRootUrl + "/AutoSync/Push", "POST", push, true, false, 10).Success);

            var poll = ApiUtils.SendRestRequest<AutoSyncManager.PollRequest, AutoSyncManager.PollResponse>(ApiUtils.RestServiceRootUrl + "/AutoSync/Poll", "POST",
                new AutoSyncManager.PollRequest { ApplicationInstanceId = second, ProfileId = profileId, MaxActions = 50 }, true, false, 10);
            // The second instance polls and gets exactly that action, marked with the first
            // instance as its source.
            var received = poll.Actions.Single();
            Assert.Equal("AddToShortlist", received.ActionType);
            Assert.Equal(first, received.SourceApplicationInstanceId);

            ApiUtils.SendRestRequest<AutoSyncManager.AcknowledgeRequest, OperationResponse>(ApiUtils.RestServiceRootUrl + "/AutoSync/Acknowledge", "POST",
                new AutoSyncManager.AcknowledgeRequest { ApplicationInstanceId = second, ProfileId = profileId, ActionIds = new List<long> { received.Id } }, true, false, 10);
            // After the second instance acknowledges by id, polls from both instances come back
            // empty.
            foreach (var instance in new[] { first, second })
            {
                Assert.Empty(ApiUtils.SendRestRequest<AutoSyncManager.PollRequest, AutoSyncManager.PollResponse>(ApiUtils.RestServiceRootUrl + "/AutoSync/Poll", "POST",
                    new AutoSyncManager.PollRequest { ApplicationInstanceId = instance, ProfileId = profileId, MaxActions = 50 }, true, false, 10).Actions);
            }
        }

        [Fact]
        public void UpdateCheckSeesWhetherTheLatestVersionIsNewer()
        {
            // A transparent proxy over UpdateUrls acts as IEnvironmentSettings without writing a
            // class that implements it. Only the two update URLs are answered.
            var settings = (IEnvironmentSettings)new UpdateUrls(_server).GetTransparentProxy();
            var current = ApplicationLogic.GetCodeVersion();

            _server.LatestVersion = current.ToString();
            Assert.False(new UpdateManager(null, settings).UpdateIsAvailable());

            _server.LatestVersion = new Version(current.Major, current.Minor, current.Build, current.Revision + 1).ToString();
            var manager = new UpdateManager(null, settings);
            Assert.True(manager.UpdateIsAvailable());
            // The manager exposes the version the server published.
            Assert.Equal(_server.LatestVersion, manager.LatestVersion.ToString());
        }

        /// <summary>
        /// Environment settings answering only the two update URLs, at the stand-in.
        /// </summary>
        private class UpdateUrls : RealProxy
        {
            private readonly StandInApiServer _server;

            /// <summary>
            /// Passing the interface type makes GetTransparentProxy return an object that can be
            /// cast to IEnvironmentSettings.
            /// </summary>
            public UpdateUrls(StandInApiServer server) : base(typeof(IEnvironmentSettings))
            {
                _server = server;
            }

            /// <summary>
            /// Every call on the proxy arrives here as a message. Property reads come named get_
            /// plus the property name. Anything other than the two URL getters returns null.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                string value = call.MethodName == "get_LatestVersionUrl" ? _server.LatestVersionUrl :
                    call.MethodName == "get_LatestPackageUrl" ? _server.LatestPackageUrl : null;
                // A ReturnMessage with no out arguments carries the value back to the caller in
                // place of a real method result.
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
