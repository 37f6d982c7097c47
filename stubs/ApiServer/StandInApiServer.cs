// Stand-in for the product's web API: an HttpListener on 127.0.0.1 that does the work behind every
// endpoint the program's API client calls (login, devices, profile update with in-app messages,
// tracks and charts, auto-sync, chat, reports and fixes, datasource configs, the update files,
// the exchange-rate feed),
// from its own in-memory state. Not the real service. Hosted by Program (console) or by tests.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    /// <summary>
    /// The stand-in server. Start(port) listens on http://127.0.0.1:port/; the REST root the
    /// program's RestServiceRootUrl setting points at is RootUrl + "api".
    /// </summary>
    public class StandInApiServer
    {
        /// <summary>
        /// How long a generated email login code stays valid.
        /// </summary>
        public static readonly TimeSpan LoginCodeLifetime = TimeSpan.FromMinutes(30);

        private readonly object _lock = new object();
        private readonly Catalogue _catalogue;
        private readonly StoreFeed _store;
        private readonly byte[] _previewWav = Catalogue.CreateSilentWav();
        private readonly byte[] _coverPng = Catalogue.CreateCoverPng();
        private readonly Dictionary<string, double> _unitsPerUSD =
            JObject.Parse(Catalogue.ReadEmbeddedFile("rates.json"))["UnitsPerUSD"].ToObject<Dictionary<string, double>>();
        private readonly Random _random = new Random();

        private HttpListener _listener;
        private Thread _acceptThread;

        // State, guarded by _lock.
        private readonly List<Profile> _profiles = new List<Profile>();
        private readonly Dictionary<string, AppInstance> _instances = new Dictionary<string, AppInstance>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LoginCode> _loginCodes = new Dictionary<string, LoginCode>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ShortlistAction> _shortlistActions = new List<ShortlistAction>();
        private readonly Dictionary<string, JObject> _uploadedShortlists = new Dictionary<string, JObject>();
        private readonly List<JObject> _analyticsEvents = new List<JObject>();
        private readonly List<JObject> _reports = new List<JObject>();
        private readonly Dictionary<string, Fix> _fixes = new Dictionary<string, Fix>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, JObject> _masterLists = new Dictionary<long, JObject>();
        private readonly Dictionary<string, List<ChatEntry>> _chats = new Dictionary<string, List<ChatEntry>>();
        private readonly List<InAppMessage> _inAppMessages = new List<InAppMessage>();
        private readonly Dictionary<string, string> _messagePages = new Dictionary<string, string>();
        private long _nextSyncActionId = 1;
        private int _nextReportNumber = 1;

        public StandInApiServer() : this(null)
        {
        }

        /// <param name="cataloguePath">Catalogue data file; null for the copy built into the assembly.</param>
        public StandInApiServer(string cataloguePath)
        {
            _catalogue = Catalogue.Load(cataloguePath);
            _store = new StoreFeed(_catalogue);
            LatestVersion = "1.0.0.0";
        }

        /// <summary>
        /// http://127.0.0.1:port/ once started.
        /// </summary>
        public string RootUrl { get; private set; }

        /// <summary>
        /// The value for the program's RestServiceRootUrl setting.
        /// </summary>
        public string RestRootUrl
        {
            get { return RootUrl + "api"; }
        }

        public string LatestVersionUrl
        {
            get { return RootUrl + "software/latest.txt"; }
        }

        public string LatestPackageUrl
        {
            get { return RootUrl + "software/Setup.exe"; }
        }

        /// <summary>
        /// Version written in the latest-version file.
        /// </summary>
        public string LatestVersion { get; set; }

        /// <summary>
        /// Name of the one store the stand-in serves.
        /// </summary>
        public string StoreName
        {
            get { return _catalogue.StoreName; }
        }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            RootUrl = "http://127.0.0.1:" + port + "/";
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ApiStandIn" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
            {
                listener.Close();
            }
        }

        #region Calls for tests and support (no HTTP endpoint reaches these)

        /// <summary>
        /// The login code last generated for an email, or null.
        /// </summary>
        public string GetLoginCode(string emailAddress)
        {
            lock (_lock)
            {
                LoginCode code;
                return _loginCodes.TryGetValue(emailAddress ?? "", out code) ? code.Code : null;
            }
        }

        /// <summary>
        /// Makes a profile premium (with extended permissions) or not. Only a test's own call does this.
        /// </summary>
        public void SetPremium(string emailAddress, bool premium)
        {
            lock (_lock)
            {
                var profile = _profiles.First(p => string.Equals(p.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
                profile.IsPremium = premium;
                profile.HasExtendedPermissions = premium;
            }
        }

        /// <summary>
        /// Adds an in-app message sent with every later profile update; its page is served at ContentUrl.
        /// </summary>
        public InAppMessage AddInAppMessage(string messageId, string html, ExpirationCriterias expiration, params InAppMessageActionButton[] buttons)
        {
            var message = new InAppMessage
            {
                MessageID = messageId,
                Created = DateTime.Now,
                TargetPlatforms = TargetPlatforms.AllPlatforms,
                TargetVersion = "",
                ExpirationCriteria = expiration,
                DisplayCriteria = DisplayCriterias.All,
                ContentUrl = "InAppMessaging/" + Uri.EscapeDataString(messageId) + ".html",
                ExpiryDate = expiration == ExpirationCriterias.ExpiryDate ? DateTime.Now.AddDays(30) : DateTime.MinValue,
                ActionButtons = buttons.ToList()
            };
            lock (_lock)
            {
                _inAppMessages.Add(message);
                _messagePages[messageId] = html;
            }
            return message;
        }

        /// <summary>
        /// Adds a message from support to a chat user's conversation (unread until fetched).
        /// </summary>
        public void AddSupportChatMessage(string chatUserId, string text)
        {
            lock (_lock)
            {
                ChatOf(chatUserId, true).Add(new ChatEntry { MessageId = Guid.NewGuid().ToString("N"), SenderId = "support", Text = text, Sent = DateTime.Now, Type = 1 });
            }
        }

        /// <summary>
        /// Registers a fix code: fixCode 1 replaces the program's database with data, served for download.
        /// </summary>
        public void AddFixCode(string code, int fixCode, byte[] data)
        {
            lock (_lock)
            {
                _fixes[code] = new Fix { FixCode = fixCode, Data = data };
            }
        }

        /// <summary>
        /// Tracks recorded as shortlisted by the instance's profile (or the instance itself).
        /// </summary>
        public int CountShortlistActions(string applicationInstanceId)
        {
            lock (_lock)
            {
                string owner = OwnerKey(applicationInstanceId);
                return _shortlistActions.Count(a => a.Owner == owner);
            }
        }

        #endregion

        #region HTTP plumbing

        private void AcceptLoop()
        {
            while (true)
            {
                var listener = _listener;
                if (listener == null)
                {
                    return;
                }
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                string root = request.Url.GetLeftPart(UriPartial.Authority) + "/";
                string path = request.Url.AbsolutePath.TrimEnd('/');
                string body = "";
                if (request.HasEntityBody)
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                }

                Reply reply;
                if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
                {
                    JToken json = string.IsNullOrWhiteSpace(body) ? new JObject() : JToken.Parse(body);
                    reply = HandleApi(path.Substring(4), json, request.Headers["X-AppInstanceId"], root);
                }
                else if (request.HttpMethod == "GET")
                {
                    reply = HandleGet(path, request.QueryString, root);
                }
                else
                {
                    reply = Reply.Status(405);
                }

                response.StatusCode = reply.StatusCode;
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (JsonException)
            {
                TryWriteStatus(response, 400);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("API stand-in: " + ex);
                TryWriteStatus(response, 500);
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private static void TryWriteStatus(HttpListenerResponse response, int status)
        {
            try
            {
                response.StatusCode = status;
            }
            catch (Exception)
            {
            }
        }

        private class Reply
        {
            public int StatusCode = 200;
            public string ContentType;
            public byte[] Body;

            public static Reply Json(object value)
            {
                var text = value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value);
                return new Reply { ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
            }

            public static Reply Bytes(byte[] body, string contentType)
            {
                return new Reply { ContentType = contentType, Body = body };
            }

            public static Reply Status(int status, string message = null)
            {
                var reply = Json(new OperationResponse { Success = false, Message = message ?? "HTTP " + status });
                reply.StatusCode = status;
                return reply;
            }
        }

        private static Reply Ok(string message)
        {
            return Reply.Json(new OperationResponse { Success = true, Message = message });
        }

        private static Reply Fail(string message)
        {
            return Reply.Json(new OperationResponse { Success = false, Message = message });
        }

        #endregion

        #region Routing

        private Reply HandleApi(string path, JToken body, string callerInstanceId, string root)
        {
            lock (_lock)
            {
                switch (path.ToLowerInvariant())
                {
                    case "/login/generatecode": return GenerateCode(body);
                    case "/login/emailwithcode": return LoginWithCode(body);
                    case "/login/email": return LoginWithEmail(body);
                    case "/login/thirdparty": return LoginThirdParty(body);
                    case "/applicationprofile/update": return ProfileUpdate(body, root);
                    case "/tracks/popular": return PopularTracks(body, root);
                    case "/tracks/djcharts": return DJCharts(body);
                    case "/tracks/chart": return ChartTracks(body, root);
                    case "/usertrackactions": return UserTrackActions(body);
                    case "/account/devices": return AccountDevices(body);
                    case "/account/removedevice": return RemoveDevice(body);
                    case "/shortlist": return UploadShortlist(body, callerInstanceId);
                    case "/analytics/event": return AnalyticsEvent(body);
                    case "/applicationreport": return ApplicationReport(body, callerInstanceId);
                    case "/applicationfix": return ApplicationFix(body, root);
                    case "/autosync/push": return SyncPush(body);
                    case "/autosync/poll": return SyncPoll(body);
                    case "/autosync/acknowledge": return SyncAcknowledge(body);
                    case "/autosync/requestdata": return SyncRequestData(body);
                    case "/autosync/masterlists/put": return MasterListsPut(body);
                    case "/autosync/masterlists/get": return MasterListsGet(body);
                    case "/chat/userexists": return Reply.Json(new OperationResponse { Success = _chats.ContainsKey(Str(body, "ChatUserId")) });
                    case "/chat/unreadcount": return ChatUnread(body);
                    case "/chat/messages": return ChatMessages(body);
                    case "/chat/send": return ChatSend(body);
                    case "/trackdatasourceconfig":
                        return Reply.Json(_store.GetNewerConfigs(body.ToObject<LocalTrackDatasourceConfigInfo>(), root));
                    default: return Reply.Status(404, "Unknown endpoint " + path);
                }
            }
        }

        private Reply HandleGet(string path, NameValueCollection query, string root)
        {
            var parts = path.Trim('/').Split('/');
            switch (parts[0].ToLowerInvariant())
            {
                case "software":
                    if (path.Equals("/software/latest.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        return Reply.Bytes(Encoding.UTF8.GetBytes(LatestVersion + "\n"), "text/plain; charset=utf-8");
                    }
                    if (path.Equals("/software/Setup.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return Reply.Bytes(Encoding.UTF8.GetBytes("Stand-in update package for version " + LatestVersion + "\n"), "application/octet-stream");
                    }
                    break;
                case "store":
                    return HandleStore(parts, query, root);
                case "fx":
                    string feed = parts.Length == 3 && parts[2].Equals("rss.xml", StringComparison.OrdinalIgnoreCase) ? ExchangeRateFeed(parts[1].ToUpperInvariant()) : null;
                    if (feed != null)
                    {
                        return Reply.Bytes(Encoding.UTF8.GetBytes(feed), "application/rss+xml; charset=utf-8");
                    }
                    break;
                case "fixdata":
                    lock (_lock)
                    {
                        Fix fix;
                        if (parts.Length == 3 && _fixes.TryGetValue(parts[1], out fix) && fix.Data != null)
                        {
                            return Reply.Bytes(fix.Data, "application/octet-stream");
                        }
                    }
                    break;
                case "inappmessaging":
                    lock (_lock)
                    {
                        string html;
                        if (parts.Length == 2 && _messagePages.TryGetValue(Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(parts[1])), out html))
                        {
                            return Reply.Bytes(Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
                        }
                    }
                    break;
            }
            return Reply.Status(404);
        }

        /// <summary>
        /// GET fx/{code}/rss.xml: an item for every other currency, "1 BASE = rate CODE", the rate
        /// crossed from the two currencies' rates against the dollar; null for an unknown base.
        /// </summary>
        private string ExchangeRateFeed(string baseCode)
        {
            double baseUnits;
            if (!_unitsPerUSD.TryGetValue(baseCode, out baseUnits))
            {
                return null;
            }
            var items = _unitsPerUSD.Where(r => r.Key != baseCode).Select(r => "<item><title>" + baseCode + "/" + r.Key + " (" + r.Key + ")</title><description>1 " +
                baseCode + " = " + (r.Value / baseUnits).ToString("0.######", CultureInfo.InvariantCulture) + " " + r.Key + "</description></item>");
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><rss version=\"2.0\"><channel><title>Rates for " + baseCode + "</title>" +
                string.Concat(items) + "</channel></rss>";
        }

        private Reply HandleStore(string[] parts, NameValueCollection query, string root)
        {
            string what = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
            switch (what)
            {
                case "tracks":
                    return Reply.Json(_store.GetLatest(query, root));
                case "search":
                    return Reply.Json(_store.Search(query, root));
                case "charts":
                    if (parts.Length == 3)
                    {
                        return Reply.Json(_store.Chart(parts[2].ToLowerInvariant(), query, root));
                    }
                    break;
                case "preview":
                    if (parts.Length == 3 && _catalogue.FindTrack(Path.GetFileNameWithoutExtension(parts[2])) != null)
                    {
                        return Reply.Bytes(_previewWav, "audio/wav");
                    }
                    break;
                case "cover":
                    if (parts.Length == 3 && _catalogue.FindTrack(Path.GetFileNameWithoutExtension(parts[2])) != null)
                    {
                        return Reply.Bytes(_coverPng, "image/png");
                    }
                    break;
                case "track":
                    var track = parts.Length == 3 ? _catalogue.FindTrack(parts[2]) : null;
                    if (track != null)
                    {
                        string page = "<html><head><title>" + WebUtility.HtmlEncode(track.FullTitle) + "</title></head><body><h1>" +
                            WebUtility.HtmlEncode(string.Join(", ", track.Artists) + " - " + track.FullTitle) + "</h1><p>" +
                            WebUtility.HtmlEncode(track.Label + ", " + track.ReleaseDate.ToString("yyyy-MM-dd")) + "</p><img src=\"" + root + "store/cover/" + track.Id +
                            ".png\"/><audio controls src=\"" + root + "store/preview/" + track.Id + ".wav\"></audio></body></html>";
                        return Reply.Bytes(Encoding.UTF8.GetBytes(page), "text/html; charset=utf-8");
                    }
                    break;
                case "cart":
                    return Reply.Bytes(Encoding.UTF8.GetBytes("<html><body><p>Stand-in store: carts are not kept.</p></body></html>"), "text/html; charset=utf-8");
            }
            return Reply.Status(404);
        }

        #endregion

        #region Login and profiles

        private Reply GenerateCode(JToken body)
        {
            string email = Str(body, "EmailAddress").Trim();
            if (!IsValidEmail(email))
            {
                return Reply.Json(new { Successful = false, Message = "Please enter a valid email address" });
            }
            string code = _random.Next(0, 1000000).ToString("000000");
            _loginCodes[email] = new LoginCode { Code = code, Expires = DateTime.UtcNow + LoginCodeLifetime };
            Console.WriteLine("API stand-in: login code for " + email + " is " + code);
            return Reply.Json(new { Successful = true, Message = "A login code has been sent to " + email });
        }

        private Reply LoginWithCode(JToken body)
        {
            string email = Str(body, "EmailAddress").Trim();
            string code = Str(body, "TempLoginCode").Trim();
            LoginCode expected;
            if (!_loginCodes.TryGetValue(email, out expected) || expected.Expires < DateTime.UtcNow || expected.Code != code)
            {
                return Refused("The login code is not valid");
            }
            _loginCodes.Remove(email);
            var profile = ProfileByEmail(email) ?? NewProfile(email, email);
            LinkDevice(profile, Str(body, "ApplicationInstanceId"));
            return LoginAnswer(profile, "Logged in");
        }

        private Reply LoginWithEmail(JToken body)
        {
            string email = Str(body, "EmailAddress").Trim();
            var profile = ProfileByEmail(email);
            AppInstance instance;
            if (profile == null || !_instances.TryGetValue(Str(body, "ApplicationInstanceId"), out instance) || instance.ProfileId != profile.ProfileId)
            {
                return Refused("Please log in with a login code");
            }
            instance.LastUsed = DateTime.Now;
            return LoginAnswer(profile, "Logged in");
        }

        private Reply LoginThirdParty(JToken body)
        {
            string apiName = Str(body, "ApiName");
            string thirdPartyId = Str(body, "ThirdPartyId");
            string email = Str(body, "EmailAddress").Trim();
            if (apiName.Length == 0 || thirdPartyId.Length == 0)
            {
                return Refused("Missing third-party identity");
            }
            string key = apiName + ":" + thirdPartyId;
            var profile = _profiles.FirstOrDefault(p => p.ThirdPartyIds.Contains(key)) ?? (email.Length > 0 ? ProfileByEmail(email) : null);
            if (profile == null)
            {
                string displayName = Str(body, "DisplayName");
                profile = NewProfile(email, displayName.Length > 0 ? displayName : email);
            }
            profile.ThirdPartyIds.Add(key);
            if (apiName.IndexOf("Apple", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                profile.AppleIdConnected = true;
            }
            LinkDevice(profile, Str(body, "ApplicationInstanceId"));
            return LoginAnswer(profile, "Logged in with " + apiName);
        }

        private static Reply Refused(string message)
        {
            return Reply.Json(new { ProfileID = -1, DisplayName = (string)null, EmailAddress = (string)null, AccessKey = (string)null, IsPremium = false,
                HasExtendedPermissions = false, AppleIdConnected = false, Message = message });
        }

        private static Reply LoginAnswer(Profile profile, string message)
        {
            return Reply.Json(new { ProfileID = profile.ProfileId, profile.DisplayName, profile.EmailAddress, profile.AccessKey, profile.IsPremium,
                profile.HasExtendedPermissions, profile.AppleIdConnected, Message = message });
        }

        private Profile ProfileByEmail(string email)
        {
            return email.Length == 0 ? null : _profiles.FirstOrDefault(p => string.Equals(p.EmailAddress, email, StringComparison.OrdinalIgnoreCase));
        }

        private Profile NewProfile(string email, string displayName)
        {
            var key = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            var profile = new Profile
            {
                ProfileId = _profiles.Count + 1,
                EmailAddress = email,
                DisplayName = displayName,
                AccessKey = BitConverter.ToString(key).Replace("-", "").ToLowerInvariant()
            };
            _profiles.Add(profile);
            return profile;
        }

        private AppInstance Instance(string applicationInstanceId)
        {
            AppInstance instance;
            if (!_instances.TryGetValue(applicationInstanceId, out instance))
            {
                instance = new AppInstance { ApplicationInstanceId = applicationInstanceId, FirstSeen = DateTime.Now, LastUsed = DateTime.Now };
                _instances[applicationInstanceId] = instance;
            }
            return instance;
        }

        private void LinkDevice(Profile profile, string applicationInstanceId)
        {
            if (applicationInstanceId.Length == 0)
            {
                return;
            }
            var instance = Instance(applicationInstanceId);
            if (instance.ProfileId != profile.ProfileId)
            {
                string oldOwner = OwnerKey(applicationInstanceId);
                instance.ProfileId = profile.ProfileId;
                instance.SyncQueue.Clear();
                // What the instance shortlisted before logging in now belongs to its profile.
                foreach (var action in _shortlistActions.Where(a => a.Owner == oldOwner))
                {
                    action.Owner = OwnerKey(applicationInstanceId);
                }
            }
            instance.LastUsed = DateTime.Now;
        }

        private bool IsDeviceOf(string applicationInstanceId, long profileId)
        {
            AppInstance instance;
            return profileId > 0 && _instances.TryGetValue(applicationInstanceId ?? "", out instance) && instance.ProfileId == profileId;
        }

        private string OwnerKey(string applicationInstanceId)
        {
            AppInstance instance;
            if (_instances.TryGetValue(applicationInstanceId ?? "", out instance) && instance.ProfileId > 0)
            {
                return "profile:" + instance.ProfileId;
            }
            return "instance:" + applicationInstanceId;
        }

        private static bool IsValidEmail(string email)
        {
            int at = email.IndexOf('@');
            return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith(".") && !email.Contains(" ");
        }

        #endregion

        #region Profile update, tracks and user actions

        private Reply ProfileUpdate(JToken body, string root)
        {
            string instanceId = Str(body, "ApplicationInstanceId");
            if (instanceId.Length == 0)
            {
                return Fail("ApplicationInstanceId missing");
            }
            var instance = Instance(instanceId);
            instance.PlatformIdentifier = Str(body, "PlatformIdentifier");
            instance.Version = Str(body, "Version");
            instance.CountryCode = Str(body, "CountryCode");
            instance.LastUsed = DateTime.Now;

            var actions = body["Actions"] as JArray;
            if (actions != null)
            {
                foreach (var action in actions.OfType<JObject>())
                {
                    RecordAction(instanceId, action);
                }
            }

            var piggyback = new ProfileUpdatePiggybackResponse
            {
                RemoteAppProfile = new SollavanAPI.ApplicationProfile
                {
                    ApplicationInstanceId = instanceId,
                    ProfileId = instance.ProfileId,
                    PlatformIdentifier = instance.PlatformIdentifier,
                    Version = instance.Version,
                    CountryCode = instance.CountryCode,
                    FirstSeen = instance.FirstSeen,
                    LastSeen = instance.LastUsed
                }
            };
            foreach (var message in _inAppMessages.Where(m => !instance.SentMessageIds.Contains(m.MessageID)))
            {
                if (message.ExpirationCriteria == ExpirationCriterias.ExpiryDate && message.ExpiryDate < DateTime.Now)
                {
                    continue;
                }
                var copy = new InAppMessage
                {
                    MessageID = message.MessageID,
                    Created = message.Created,
                    TargetPlatforms = message.TargetPlatforms,
                    TargetVersion = message.TargetVersion,
                    ExpirationCriteria = message.ExpirationCriteria,
                    DisplayCriteria = message.DisplayCriteria,
                    ContentUrl = root + message.ContentUrl,
                    ExpiryDate = message.ExpiryDate,
                    ActionButtons = message.ActionButtons
                };
                piggyback.InAppMessages.Add(copy);
                instance.SentMessageIds.Add(message.MessageID);
            }

            var writer = new StringWriter();
            new XmlSerializer(typeof(ProfileUpdatePiggybackResponse)).Serialize(writer, piggyback);
            return Ok(writer.ToString());
        }

        /// <summary>
        /// Keeps the tracks of an add-to-shortlist action (single or multiple) as shortlist actions.
        /// </summary>
        private void RecordAction(string instanceId, JObject action)
        {
            var code = action["Code"];
            string codeName = code == null ? "" : code.Type == JTokenType.Integer ? ((int)code == 1 ? "ActionAddToShortlist" : (int)code == 2 ? "ActionAddMultiToShortlist" : "") : (string)code;
            if (codeName != "ActionAddToShortlist" && codeName != "ActionAddMultiToShortlist")
            {
                return;
            }
            DateTime date = action["Date"] != null && action["Date"].Type == JTokenType.Date ? (DateTime)action["Date"] : DateTime.Now;
            var data = action["Data"];
            var tracks = data is JArray array ? array.OfType<JObject>() : data is JObject single ? new[] { single } : Enumerable.Empty<JObject>();
            foreach (var track in tracks.Where(t => t["Title"] != null))
            {
                _shortlistActions.Add(new ShortlistAction { Owner = OwnerKey(instanceId), Track = track, Date = date });
            }
        }

        /// <summary>
        /// The catalogue track a client track is (by catalogue number, else by title and artist).
        /// </summary>
        private CatalogueTrack MatchCatalogue(JObject track)
        {
            var prices = track["Prices"] as JArray;
            if (prices != null)
            {
                foreach (var price in prices.OfType<JObject>())
                {
                    var found = _catalogue.FindTrack((string)price["CatNumber"]);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            string title = (string)track["Title"] ?? "";
            string artist = (string)track["Artist"] ?? "";
            return _catalogue.Tracks.FirstOrDefault(t => string.Equals(t.FullTitle, title, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(string.Join(", ", t.Artists), artist, StringComparison.OrdinalIgnoreCase));
        }

        private Reply PopularTracks(JToken body, string root)
        {
            var genres = _catalogue.ResolveGenres(Strings(body, "Names"));
            var counts = _shortlistActions.Select(a => MatchCatalogue(a.Track)).Where(t => t != null).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.Count());
            var ranked = _catalogue.Tracks.Where(t => genres.Count == 0 || genres.Contains(t.Genre))
                .OrderByDescending(t => counts.ContainsKey(t.Id) ? counts[t.Id] : 0).ThenByDescending(t => t.ReleaseDate).ThenBy(t => t.Id);
            return TracksPage(ranked.ToList(), body, root);
        }

        private Reply DJCharts(JToken body)
        {
            var genres = _catalogue.ResolveGenres(Strings(body, "Genres"));
            var names = _catalogue.Charts.Where(c => genres.Count == 0 ||
                c.Tracks.Select(_catalogue.FindTrack).Any(t => t != null && genres.Contains(t.Genre))).Select(c => c.Name);
            return Reply.Json(names.ToList());
        }

        private Reply ChartTracks(JToken body, string root)
        {
            var names = new HashSet<string>(Strings(body, "Names"), StringComparer.OrdinalIgnoreCase);
            var tracks = _catalogue.Charts.Where(c => names.Contains(c.Name)).SelectMany(c => c.Tracks).Distinct()
                .Select(_catalogue.FindTrack).Where(t => t != null).ToList();
            return TracksPage(tracks, body, root);
        }

        private Reply TracksPage(List<CatalogueTrack> tracks, JToken body, string root)
        {
            int offset = Math.Max(0, Int(body, "Offset"));
            int count = Int(body, "Count");
            if (count <= 0 || count > ApiUtilsTracksToReturnDuringGet)
            {
                count = ApiUtilsTracksToReturnDuringGet;
            }
            return Reply.Json(new JObject
            {
                ["TotalTracks"] = tracks.Count,
                ["Offset"] = offset,
                ["Tracks"] = new JArray(tracks.Skip(offset).Take(count).Select(t => _catalogue.ToApiTrack(t, root)))
            });
        }

        /// <summary>
        /// Most tracks one page of popular or chart tracks holds (ApiUtils.TracksToReturnDuringGet).
        /// </summary>
        private const int ApiUtilsTracksToReturnDuringGet = 100;

        private Reply UserTrackActions(JToken body)
        {
            string owner = OwnerKey(Str(body, "ApplicationInstanceId"));
            string dataSource = Str(body, "DataSource");
            var result = _shortlistActions.Where(a => a.Owner == owner)
                .Where(a => dataSource.Length == 0 || ((a.Track["Sources"] as JArray) ?? new JArray()).Any(s => string.Equals((string)s["Source"], dataSource, StringComparison.OrdinalIgnoreCase)))
                .Select(a => new JObject { ["ShortlistedTrack"] = a.Track, ["DateShortlisted"] = a.Date });
            return Reply.Json(new JArray(result));
        }

        #endregion

        #region Devices, shortlist upload, analytics, reports and fixes

        private Reply AccountDevices(JToken body)
        {
            long profileId = Long(body, "ProfileId");
            string caller = Str(body, "ApplicationInstanceId");
            if (!IsDeviceOf(caller, profileId))
            {
                return Reply.Status(403, "Not a device of this profile");
            }
            var devices = _instances.Values.Where(i => i.ProfileId == profileId).OrderBy(i => i.FirstSeen).Select(i => new
            {
                i.ApplicationInstanceId,
                i.PlatformIdentifier,
                i.Version,
                i.FirstSeen,
                i.LastUsed,
                IsCurrentDevice = string.Equals(i.ApplicationInstanceId, caller, StringComparison.OrdinalIgnoreCase)
            });
            return Reply.Json(devices.ToList());
        }

        private Reply RemoveDevice(JToken body)
        {
            long profileId = Long(body, "ProfileId");
            if (!IsDeviceOf(Str(body, "ApplicationInstanceId"), profileId))
            {
                return Reply.Status(403, "Not a device of this profile");
            }
            string toRemove = Str(body, "DeviceApplicationInstanceId");
            if (!IsDeviceOf(toRemove, profileId))
            {
                return Fail("That device is not linked to this account");
            }
            var instance = _instances[toRemove];
            instance.ProfileId = -1;
            instance.SyncQueue.Clear();
            instance.DataRequested = false;
            return Ok("Device removed");
        }

        private Reply UploadShortlist(JToken body, string callerInstanceId)
        {
            if (!(body["Tracks"] is JArray))
            {
                return Fail("No tracks in the shortlist");
            }
            long profileId = Long(body, "ProfileId");
            string appId = Str(body, "AppId");
            string owner = profileId > 0 && IsDeviceOf(appId, profileId) ? "profile:" + profileId : "instance:" + (appId.Length > 0 ? appId : callerInstanceId);
            _uploadedShortlists[owner] = (JObject)body;
            return Ok("Shortlist of " + ((JArray)body["Tracks"]).Count + " tracks received");
        }

        private Reply AnalyticsEvent(JToken body)
        {
            _analyticsEvents.Add((JObject)body);
            return Ok("Event recorded");
        }

        private Reply ApplicationReport(JToken body, string callerInstanceId)
        {
            if (Str(body, "Content").Length == 0)
            {
                return Fail("The report is empty");
            }
            var report = (JObject)body;
            string reference = "R-" + _nextReportNumber++;
            report["Reference"] = reference;
            report["ApplicationInstanceId"] = callerInstanceId;
            report["Received"] = DateTime.Now;
            _reports.Add(report);
            return Ok("Report received, reference " + reference);
        }

        private Reply ApplicationFix(JToken body, string root)
        {
            string code = Str(body, "Code").Trim();
            Fix fix;
            if (code.Length == 0 || !_fixes.TryGetValue(code, out fix))
            {
                return Reply.Json(new { Successful = false, FixCode = 0, Data = (string)null, Message = "Unknown fix code" });
            }
            string data = fix.Data != null ? root + "fixdata/" + Uri.EscapeDataString(code) + "/sollavan.s3db" : null;
            return Reply.Json(new { Successful = true, fix.FixCode, Data = data, Message = "Fix " + code + " found" });
        }

        #endregion

        #region Auto-sync

        private Reply SyncPush(JToken body)
        {
            string caller = Str(body, "ApplicationInstanceId");
            long profileId = Long(body, "ProfileId");
            if (!IsDeviceOf(caller, profileId))
            {
                return Reply.Status(403, "Not a device of this profile");
            }
            var others = _instances.Values.Where(i => i.ProfileId == profileId && !string.Equals(i.ApplicationInstanceId, caller, StringComparison.OrdinalIgnoreCase)).ToList();
            var actions = (body["Actions"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            foreach (var action in actions)
            {
                action["Id"] = _nextSyncActionId++;
                action["SourceApplicationInstanceId"] = caller;
                foreach (var other in others)
                {
                    other.SyncQueue.Add((JObject)action.DeepClone());
                }
            }
            return Ok(actions.Count + " actions queued for " + others.Count + " other devices");
        }

        private Reply SyncPoll(JToken body)
        {
            string caller = Str(body, "ApplicationInstanceId");
            if (!IsDeviceOf(caller, Long(body, "ProfileId")))
            {
                return Reply.Status(403, "Not a device of this profile");
            }
            var instance = _instances[caller];
            int max = Int(body, "MaxActions");
            if (max <= 0)
            {
                max = 50;
            }
            var batch = instance.SyncQueue.OrderBy(a => (long)a["Id"]).Take(max).ToList();
            bool dataRequested = instance.DataRequested;
            instance.DataRequested = false;
            return Reply.Json(new JObject
            {
                ["Actions"] = new JArray(batch),
                ["RemainingCount"] = instance.SyncQueue.Count - batch.Count,
                ["DataRequested"] = dataRequested
            });
        }

        private Reply SyncAcknowledge(JToken body)
        {
            string caller = Str(body, "ApplicationInstanceId");
            if (!IsDeviceOf(caller, Long(body, "ProfileId")))
            {
                return Reply.Status(403, "Not a device of this profile");
            }
            var ids = new HashSet<long>((body["ActionIds"] as JArray ?? new JArray()).Select(t => (long)t));
            int removed = _instances[caller].SyncQueue.RemoveAll(a => ids.Contains((long)a["Id"]));
            return Ok(removed + " actions acknowledged");
        }

        private Reply SyncRequestData(JToken body)
        {
            string caller = Str(body, "ApplicationInstanceId");
            long profileId = Long(body, "ProfileId");
            if (!IsDeviceOf(caller, profileId))
            {
                return Reply.Status(403, "Not a device of this profile");
            }
            var others = _instances.Values.Where(i => i.ProfileId == profileId && !string.Equals(i.ApplicationInstanceId, caller, StringComparison.OrdinalIgnoreCase)).ToList();
            if (others.Count == 0)
            {
                return Fail("There is no other device on this account");
            }
            others.ForEach(i => i.DataRequested = true);
            return Ok("Data requested from " + others.Count + " devices");
        }

        private Profile PremiumProfileOfDevice(JToken body)
        {
            long profileId = Long(body, "ProfileId");
            if (!IsDeviceOf(Str(body, "ApplicationInstanceId"), profileId))
            {
                return null;
            }
            var profile = _profiles.First(p => p.ProfileId == profileId);
            return profile.IsPremium ? profile : null;
        }

        private Reply MasterListsPut(JToken body)
        {
            var profile = PremiumProfileOfDevice(body);
            if (profile == null)
            {
                return Reply.Status(403, "Premium required");
            }
            _masterLists[profile.ProfileId] = (JObject)body;
            return Ok("Master lists stored");
        }

        private Reply MasterListsGet(JToken body)
        {
            var profile = PremiumProfileOfDevice(body);
            if (profile == null)
            {
                return Reply.Status(403, "Premium required");
            }
            JObject lists;
            return _masterLists.TryGetValue(profile.ProfileId, out lists) ? Reply.Json(lists) : Reply.Bytes(new byte[0], "application/json; charset=utf-8");
        }

        #endregion

        #region Chat

        private List<ChatEntry> ChatOf(string chatUserId, bool create)
        {
            List<ChatEntry> chat;
            if (!_chats.TryGetValue(chatUserId, out chat) && create)
            {
                chat = new List<ChatEntry>();
                _chats[chatUserId] = chat;
            }
            return chat;
        }

        private Reply ChatUnread(JToken body)
        {
            var chat = ChatOf(Str(body, "ChatUserId"), false);
            return Reply.Json(chat == null ? 0 : chat.Count(m => m.SenderId == "support" && !m.Read));
        }

        private Reply ChatMessages(JToken body)
        {
            var chat = ChatOf(Str(body, "ChatUserId"), false) ?? new List<ChatEntry>();
            var answer = Reply.Json(chat.OrderBy(m => m.Sent).ToList());
            chat.ForEach(m => m.Read = true);
            return answer;
        }

        private Reply ChatSend(JToken body)
        {
            string userId = Str(body, "ChatUserId");
            string text = Str(body, "Text");
            if (userId.Length == 0 || text.Trim().Length == 0)
            {
                return Fail("Nothing to send");
            }
            ChatOf(userId, true).Add(new ChatEntry { MessageId = Guid.NewGuid().ToString("N"), SenderId = userId, Text = text, Sent = DateTime.Now, Type = 1, Read = true });
            return Ok("Message sent");
        }

        #endregion

        #region JSON helpers and state types

        private static string Str(JToken body, string name)
        {
            var value = body[name];
            return value == null || value.Type == JTokenType.Null ? "" : value.ToString();
        }

        private static IEnumerable<string> Strings(JToken body, string name)
        {
            return (body[name] as JArray ?? new JArray()).Select(t => t.ToString());
        }

        private static int Int(JToken body, string name)
        {
            var value = body[name];
            return value != null && value.Type == JTokenType.Integer ? (int)value : 0;
        }

        private static long Long(JToken body, string name)
        {
            var value = body[name];
            return value != null && value.Type == JTokenType.Integer ? (long)value : -1;
        }

        private class Profile
        {
            public long ProfileId;
            public string EmailAddress;
            public string DisplayName;
            public string AccessKey;
            public bool IsPremium;
            public bool HasExtendedPermissions;
            public bool AppleIdConnected;
            public HashSet<string> ThirdPartyIds = new HashSet<string>();
        }

        private class AppInstance
        {
            public string ApplicationInstanceId;
            public long ProfileId = -1;
            public string PlatformIdentifier;
            public string Version;
            public string CountryCode;
            public DateTime FirstSeen;
            public DateTime LastUsed;
            public HashSet<string> SentMessageIds = new HashSet<string>();
            public List<JObject> SyncQueue = new List<JObject>();
            public bool DataRequested;
        }

        private class LoginCode
        {
            public string Code;
            public DateTime Expires;
        }

        private class ShortlistAction
        {
            public string Owner;
            public JObject Track;
            public DateTime Date;
        }

        private class Fix
        {
            public int FixCode;
            public byte[] Data;
        }

        private class ChatEntry
        {
            public string MessageId { get; set; }
            public string SenderId { get; set; }
            public string Text { get; set; }
            public DateTime Sent { get; set; }
            public int Type { get; set; }
            public bool Read { get; set; }
        }

        #endregion
    }
}
