/*
 * Every test gets its own StandInApiServer on a free port and points one or more TestApp instances
 * at its RestRootUrl. It then drives ApplicationLogic and ChatManager calls and checks their
 * answers against what that server holds. Answers that come back on events are awaited with reset
 * events bounded at 20000 milliseconds, and TestApp.WaitForJobs or TestApp.WaitUntil runs before
 * the next step reads state. LogIn is the shared first step of most tests: it asks for a code,
 * reads the code the server issued through GetLoginCode, and logs in with it. The Collection
 * attribute puts the class in TestApp.Collection, so xUnit runs it one test at a time alongside
 * the other classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using APICommon.Common;
using ApiServer;
using Core;
using Core.InAppMessaging;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// The account jobs (email login, devices, chat, buy shortlist, auto-sync) through the
    /// ApplicationLogic calls their dialogs make, against the API stand-in started in-process.
    /// </summary>
    [Collection(TestApp.Collection)]
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test starts a fresh
        /// server in the constructor and stops it in Dispose.
        /// </summary>
        private readonly StandInApiServer _server = new StandInApiServer();

        public AccountTests()
        {
            _server.Start(TestApp.FreePort());
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// GetStartedWithEmailGUI's two steps: ask for a code, then log in with the code the
        /// server issued (or a wrong one). Returns what LoginWithEmailFinishedEvent reported.
        /// </summary>
        private bool LogIn(ApplicationLogic logic, string email, bool wrongCode = false)
        {
            var codeAnswered = new ManualResetEventSlim();
            GenerateLoginCodeFromEmailResponse codeAnswer = null;
            // The handler stores the answer and sets the event. Because it is attached before the
            // request is made, an answer that arrives at once is still caught.
            ApplicationLogic.GenerateLoginCodeFinishedEventHandler onCode = r => { codeAnswer = r; codeAnswered.Set(); };
            logic.GenerateLoginCodeFinishedEvent += onCode;
            Assert.True(logic.GenerateLoginCodeFromEmailAddress(email));
            Assert.True(codeAnswered.Wait(20000));
            // Detaching the handler after the wait keeps a later LogIn on the same logic from
            // writing into this call's variables.
            logic.GenerateLoginCodeFinishedEvent -= onCode;
            Assert.True(codeAnswer.Successful);
            TestApp.WaitForJobs();

            var code = _server.GetLoginCode(email);
            var loginAnswered = new ManualResetEventSlim();
            var result = false;
            ApplicationLogic.LoginWithEmailFinishedEventHandler onLogin = r => { result = r; loginAnswered.Set(); };
            logic.LoginWithEmailFinishedEvent += onLogin;
            // For a wrong code, any six-digit string other than the issued one works. If the
            // server issued "000000" the helper sends "000001"; for any other code, such as
            // "482913", it sends "000000".
            Assert.True(logic.LoginWithEmailAddress(email, wrongCode ? (code == "000000" ? "000001" : "000000") : code));
            Assert.True(loginAnswered.Wait(20000));
            logic.LoginWithEmailFinishedEvent -= onLogin;
            TestApp.WaitForJobs();
            return result;
        }

        [Fact]
        public void EmailLoginTakesTheIssuedCodeAndRefusesAWrongOne()
        {
            using (var refused = new TestApp(_server.RestRootUrl))
            {
                // The refused login uses its own TestApp, so a failed attempt leaves nothing
                // behind for the successful one that follows.
                Assert.False(LogIn(refused.Logic, "code@example.org", wrongCode: true));
                Assert.False(refused.Logic.HasEmailAddress);
            }
            using (var app = new TestApp(_server.RestRootUrl))
            {
                Assert.True(LogIn(app.Logic, "code@example.org"));
                Assert.True(app.Logic.HasEmailAddress);
                Assert.True(app.Logic.IsConnectedToSollavanAPI(false));
                Assert.False(app.Logic.IsPremium);
            }
        }

        [Fact]
        public void DevicesOfTheProfileAreListedAndOneIsRemoved()
        {
            // Logging two app instances in with the same address gives the profile two devices.
            using (var first = new TestApp(_server.RestRootUrl))
            using (var second = new TestApp(_server.RestRootUrl))
            {
                Assert.True(LogIn(first.Logic, "devices@example.org"));
                Assert.True(LogIn(second.Logic, "devices@example.org"));
                var lists = new List<List<ProfileDevicesDataModel>>();
                var answered = new AutoResetEvent(false);
                // Each answer is appended to lists. The AutoResetEvent clears itself after every
                // WaitOne, so the second wait only ends on the second answer, which becomes
                // lists[1].
                second.Logic.GetAccountDevicesEndedEvent += (code, devices) => { Assert.Equal(200, code); lists.Add(devices); answered.Set(); };

                second.Logic.GetAccountDevices();
                Assert.True(answered.WaitOne(20000));
                // Both sides are sorted, so the check does not depend on the order in which the
                // server lists devices.
                Assert.Equal(new[] { first.Logic.GetAppInstanceID(), second.Logic.GetAppInstanceID() }.OrderBy(s => s),
                    lists[0].Select(d => d.ApplicationInstanceId).OrderBy(s => s));

                Assert.True(second.Logic.RemoveDeviceFromAccount(first.Logic.GetAppInstanceID()));
                second.Logic.GetAccountDevices();
                Assert.True(answered.WaitOne(20000));
                // Single also asserts that exactly one device is left after the removal.
                Assert.Equal(second.Logic.GetAppInstanceID(), lists[1].Single().ApplicationInstanceId);
            }
        }

        [Fact]
        public void ChatMessageIsSentAndTheOtherSidesReplyCountsUnread()
        {
            using (var app = new TestApp(_server.RestRootUrl))
            {
                // Before the first message no chat id is stored; ChatGUI derives it as the server expects.
                Assert.True(string.IsNullOrEmpty(app.Logic.GetChatUserID()));
                // The chat id comes from the app instance id through GetSafeUserId, the same
                // derivation ChatGUI uses.
                var chatUserId = ChatManager.GetSafeUserId(app.Logic.GetAppInstanceID());

                Assert.True(ChatManager.SendMessage(chatUserId, "Where is my cart?"));
                _server.AddSupportChatMessage(chatUserId, "On the Buy shortlist page.");
                ChatManager.Cleanup();
                // The count is 1, not 2: only the support side's reply counts as unread, and the
                // app's own message does not.
                Assert.Equal(1, app.Logic.GetUnreadChatMessagesCount());

                var messages = ChatManager.GetMessages(chatUserId);
                Assert.Equal(new[] { "Where is my cart?", "On the Buy shortlist page." }, messages.Select(m => m.Text));
                Assert.Equal(chatUserId, messages[0].SenderId);
                ChatManager.Cleanup();
                // After GetMessages has read the thread, the same Cleanup step brings the unread
                // count to 0.
                Assert.Equal(0, app.Logic.GetUnreadChatMessagesCount());
            }
        }

        [Fact]
        public void BuyShortlistUploadsTheShortlistForANonPremiumAccount()
        {
            using (var app = new TestApp(_server.RestRootUrl))
            {
                Assert.True(LogIn(app.Logic, "buyer@example.org"));
                Assert.False(app.Logic.IsPremium);
                app.Logic.LikePlaylistTracks(new List<DLL_Track> { new DLL_Track { Title = "Quiet Motion", Artist = "Marla Venn" } }, false);

                app.Logic.BuyShortlist();
                // An empty Messages list after this first call is what shows the upload succeeded.
                // Compare the second call below, which adds an error message.
                Assert.Empty(app.Messages);

                // The cart window's Add to cart: the stand-in's store takes one track a URL.
                var tracks = new[] { "CAT-1", "CAT-2" }.Select(id => new DLL_Track { Title = id, Prices = { new DLL_TrackPrice(_server.StoreName, "GBP", 1.29, "320 MP3", id) } }).ToList();
                var urls = Core.ShoppingCartLogic.ShoppingCartHelper.GetAddToCartUrls(_server.StoreName, tracks);
                Assert.Equal(2, urls.Count);
                Assert.Contains("id=CAT-1&format=", urls[0]);
                Assert.Contains("id=CAT-2&format=", urls[1]);
                Assert.DoesNotContain(urls, u => u.Contains("__"));

                // Without the server the upload fails and the user is told, so the first call did reach it.
                _server.Stop();
                app.Logic.BuyShortlist();
                Assert.Contains(app.Messages, m => m.StartsWith("Buy Shortlist: There was a problem sending your shortlist"));
            }
        }

        [Fact]
        public void FacebookRedirectFromTheWebDialogIsProcessed()
        {
            using (var app = new TestApp(_server.RestRootUrl))
            {
                // WebDialogGUI hands LoginToFacebook the whole URL it reached, token in the fragment.
                var loginUrl = app.Logic.GetWebDialogSpec(Core.WebDialog.WebDialogActions.FacebookLogin).URL;
                // The state value is copied from the login URL up to the next & and echoed back in
                // the redirect, so the redirect matches this login request.
                var state = System.Text.RegularExpressions.Regex.Match(loginUrl, "state=([^&]+)").Groups[1].Value;
                // The redirect carries the token in the URL fragment, as the web dialog sees it.
                // LoginToFacebook returns false here because no profile can be fetched.
                Assert.False(app.Logic.LoginToFacebook(FacebookManager.RedirectUrl + "#access_token=t0k&expires_in=3600&state=" + state));

                // The stand-in has no Facebook profile to fetch, so the login is refused with the message.
                Assert.Contains("Login failed: Facebook login failed.\nPlease try again.", app.Messages);
            }
        }

        [Fact]
        public void AutoSyncPassesAShortlistAddToTheProfilesOtherInstance()
        {
            using (var receiver = new TestApp(_server.RestRootUrl))
            using (var sender = new TestApp(_server.RestRootUrl))
            {
                Assert.True(LogIn(receiver.Logic, "sync@example.org"));
                // The receiver's settings are saved so the ApplicationLogic started later over
                // receiver.Env finds this login.
                receiver.Logic.SaveApplicationSettings();

                // Core's auto-sync state is static, so one instance works at a time: the sender now.
                Assert.True(LogIn(sender.Logic, "sync@example.org"));
                // In this test, MessageResult.No switches auto-sync on and MessageResult.Ok
                // switches it off.
                Assert.True(sender.Logic.ToggleAutoSyncState(MessageResult.No));
                Assert.False(sender.Logic.CanDoFullResync);
                // Waiting for the first poll to finish means the like below becomes a local change
                // for DoAutoSync to push.
                TestApp.WaitUntil(() => !sender.Logic.AutoSyncPollInProgress());
                sender.Logic.LikePlaylistTracks(new List<DLL_Track> { new DLL_Track { Title = "Glass Horizon", Artist = "Ode Lark" } }, true);
                sender.Logic.DoAutoSync();
                // The upload is done once no local changes remain and no poll is running.
                TestApp.WaitUntil(() => !sender.Logic.AutoSyncLocalChangesExist() && !sender.Logic.AutoSyncPollInProgress(), 30);
                // Switching the sender off frees Core's static auto-sync state for the restarted
                // receiver.
                sender.Logic.ToggleAutoSyncState(MessageResult.Ok);

                // The receiving program starts again over its data, logs back in and switches auto-sync on.
                var restarted = new ApplicationLogic((l, m) => { }, receiver.Env, new FakeMediaPlayer(), null, false);
                restarted.DoPostStartupTasks();
                TestApp.WaitForJobs();
                Assert.True(restarted.ToggleAutoSyncState(MessageResult.No));
                // The track can only arrive from the server, since this instance never liked it
                // itself.
                TestApp.WaitUntil(() => restarted.GetShortlistArray().Any(t => t.Title == "Glass Horizon"), 30);
                restarted.ToggleAutoSyncState(MessageResult.Ok);
            }
        }
    }
}
