using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace APICommon.Common
{
    /// <summary>
    /// The product API's calls. Each one builds its URL from RestServiceRootUrl and goes through
    /// SendRestRequest; the paths, bodies and answers are listed in notes/api-contract.md.
    /// </summary>
    public static partial class ApiUtils
    {
        /// <summary>
        /// Page size of the popular and chart track lists; the server returns at most this many
        /// tracks per call and the caller moves its offset on by this amount.
        /// </summary>
        public const int TracksToReturnDuringGet = 100;

        private const int DefaultTimeoutSeconds = 30;

        public delegate void GetAccountDevicesEndedEventHandler(int responseCode, List<ProfileDevicesDataModel> devices);

        /// <summary>
        /// Raised from a worker thread when GetAccountDevicesData has its answer: the HTTP status
        /// code (0 when no answer came) and the devices (empty on failure).
        /// </summary>
        public static event GetAccountDevicesEndedEventHandler GetAccountDevicesEndedEvent;

        /// <summary>
        /// The full URL of an API path ("/Chat/Send") under RestServiceRootUrl.
        /// </summary>
        public static string ApiUrl(string path)
        {
            return RestServiceRootUrl.TrimEnd('/') + path;
        }

        /// <summary>
        /// An application instance id is a GUID; anything else (including empty) is invalid.
        /// </summary>
        public static bool ApplicationInstanceIdIsValid(string applicationInstanceId)
        {
            Guid parsed;
            return !string.IsNullOrWhiteSpace(applicationInstanceId)
                   && Guid.TryParse(applicationInstanceId, out parsed)
                   && parsed != Guid.Empty;
        }

        public static string GenerateUniqueApplicationInstanceId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Tells the server about this app instance and hands it the actions to consume. The answer's
        /// Message carries the piggybacked server data (ProfileUpdatePiggybackResponse as XML). A
        /// failed call gives Success false with the error as Message, never null.
        /// </summary>
        public static OperationResponse SendApplicationProfileUpdate(string applicationInstanceId, string platformIdentifier, Version version,
            string countryCode, List<ActionTracking.Action> actions, int context, int timeoutSeconds)
        {
            var request = new ApplicationProfileUpdateRequest
            {
                ApplicationInstanceId = applicationInstanceId,
                PlatformIdentifier = platformIdentifier,
                Version = version != null ? version.ToString() : null,
                CountryCode = countryCode,
                Context = context,
                Actions = actions ?? new List<ActionTracking.Action>()
            };

            try
            {
                var response = SendRestRequest<ApplicationProfileUpdateRequest, OperationResponse>(ApiUrl("/ApplicationProfile/Update"), "POST",
                    request, true, false, timeoutSeconds);
                return response ?? new OperationResponse { Success = false, Message = "Empty response from server" };
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed sending application profile update", ex);
                return new OperationResponse { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// One page of the tracks most shortlisted by all users in the given genres (empty list for
        /// all genres). Throws when the server cannot be reached.
        /// </summary>
        public static GetTracksResponse GetPopularTracks(List<string> genres, int offset, string applicationInstanceId)
        {
            var request = new GetTracksRequest
            {
                ApplicationInstanceId = applicationInstanceId,
                Names = genres ?? new List<string>(),
                Offset = offset,
                Count = TracksToReturnDuringGet
            };
            return SendRestRequest<GetTracksRequest, GetTracksResponse>(ApiUrl("/Tracks/Popular"), "POST", request, true, false, DefaultTimeoutSeconds)
                   ?? new GetTracksResponse { Offset = offset };
        }

        /// <summary>
        /// One page of the tracks of the given DJ charts (names from GetDJChartData). Throws when the
        /// server cannot be reached.
        /// </summary>
        public static GetTracksResponse GetChartTracks(List<string> charts, int offset, string applicationInstanceId)
        {
            var request = new GetTracksRequest
            {
                ApplicationInstanceId = applicationInstanceId,
                Names = charts ?? new List<string>(),
                Offset = offset,
                Count = TracksToReturnDuringGet
            };
            return SendRestRequest<GetTracksRequest, GetTracksResponse>(ApiUrl("/Tracks/Chart"), "POST", request, true, false, DefaultTimeoutSeconds)
                   ?? new GetTracksResponse { Offset = offset };
        }

        /// <summary>
        /// Names of the DJ charts that hold tracks in the given genres (empty list for all genres).
        /// Empty when the server cannot be reached.
        /// </summary>
        public static List<string> GetDJChartData(List<string> genres)
        {
            try
            {
                var request = new GetDJChartsRequest { Genres = genres ?? new List<string>() };
                return SendRestRequest<GetDJChartsRequest, List<string>>(ApiUrl("/Tracks/DJCharts"), "POST", request, true, false, DefaultTimeoutSeconds)
                       ?? new List<string>();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed getting DJ chart data", ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// The tracks this instance's profile has shortlisted, for the "more by" artist or label
        /// options. actionType is "Artist" or "PublishingLabel"; dataSource limits the tracks to one
        /// store (null or empty for all). Empty when the server cannot be reached.
        /// </summary>
        public static List<UserShortlistedTrackActionData> GetUserTrackActionData(string actionType, string dataSource, string applicationInstanceId)
        {
            try
            {
                var request = new UserTrackActionRequest
                {
                    ApplicationInstanceId = applicationInstanceId,
                    ActionType = actionType,
                    DataSource = dataSource
                };
                return SendRestRequest<UserTrackActionRequest, List<UserShortlistedTrackActionData>>(ApiUrl("/UserTrackActions"), "POST", request,
                           true, false, DefaultTimeoutSeconds) ?? new List<UserShortlistedTrackActionData>();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed getting user track action data", ex);
                return new List<UserShortlistedTrackActionData>();
            }
        }

        /// <summary>
        /// Asks for the devices of the profile on a worker thread; the answer comes through
        /// GetAccountDevicesEndedEvent.
        /// </summary>
        public static void GetAccountDevicesData(long profileId, string applicationInstanceId)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                int code;
                List<ProfileDevicesDataModel> devices;
                try
                {
                    var request = new AccountDevicesRequest { ProfileId = profileId, ApplicationInstanceId = applicationInstanceId };
                    devices = SendRestRequest<AccountDevicesRequest, List<ProfileDevicesDataModel>>(ApiUrl("/Account/Devices"), "POST", request,
                                  true, false, DefaultTimeoutSeconds) ?? new List<ProfileDevicesDataModel>();
                    code = (int)HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Failed getting account devices", ex);
                    code = StatusCodeOf(ex);
                    devices = new List<ProfileDevicesDataModel>();
                }

                if (GetAccountDevicesEndedEvent != null)
                {
                    GetAccountDevicesEndedEvent(code, devices);
                }
            });
        }

        /// <summary>
        /// Unlinks a device (app instance) from the profile. True when the server removed it.
        /// </summary>
        public static bool RemoveDeviceFromAccount(long profileId, string applicationInstanceIdToRemove)
        {
            try
            {
                var request = new RemoveDeviceRequest
                {
                    ProfileId = profileId,
                    ApplicationInstanceId = _applicationInstanceId,
                    DeviceApplicationInstanceId = applicationInstanceIdToRemove
                };
                var response = SendRestRequest<RemoveDeviceRequest, OperationResponse>(ApiUrl("/Account/RemoveDevice"), "POST", request, true, false,
                    DefaultTimeoutSeconds);
                return response != null && response.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed removing device [" + applicationInstanceIdToRemove + "] from account", ex);
                return false;
            }
        }

        /// <summary>
        /// Uploads the shortlist so the profile page can offer it for buying.
        /// </summary>
        public static SendShortlistDataResult SendShortlistData(ShortlistData shortlistData)
        {
            try
            {
                var response = SendRestRequest<ShortlistData, OperationResponse>(ApiUrl("/Shortlist"), "POST", shortlistData, true, false, 120);
                if (response == null)
                {
                    return new SendShortlistDataResult { Successful = false, Message = "Empty response from server" };
                }
                return new SendShortlistDataResult { Successful = response.Success, Message = response.Message };
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed sending shortlist data", ex);
                return new SendShortlistDataResult { Successful = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Records a referral (category, action, label) with the server, which passes it on to its
        /// analytics. False when the server did not accept it.
        /// </summary>
        public static bool SendGoogleAnalyticsEvent(string applicationInstanceId, string category, string action, string label)
        {
            try
            {
                var request = new AnalyticsEventRequest
                {
                    ApplicationInstanceId = applicationInstanceId,
                    Category = category,
                    Action = action,
                    Label = label
                };
                var response = SendRestRequest<AnalyticsEventRequest, OperationResponse>(ApiUrl("/Analytics/Event"), "POST", request, true, false, 10);
                return response != null && response.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Warn("Failed sending analytics event: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// HTTP status of a failed call, 0 when there was no answer at all.
        /// </summary>
        public static int StatusCodeOf(Exception ex)
        {
            var webEx = ex as WebException;
            var response = webEx != null ? webEx.Response as HttpWebResponse : null;
            return response != null ? (int)response.StatusCode : 0;
        }

        #region request bodies
        public class ApplicationProfileUpdateRequest
        {
            public string ApplicationInstanceId { get; set; }
            public string PlatformIdentifier { get; set; }
            public string Version { get; set; }
            public string CountryCode { get; set; }
            public int Context { get; set; }
            public List<ActionTracking.Action> Actions { get; set; }
        }

        public class GetTracksRequest
        {
            public string ApplicationInstanceId { get; set; }
            /// <summary>
            /// Genres for the popular list, chart names for the chart list.
            /// </summary>
            public List<string> Names { get; set; }
            public int Offset { get; set; }
            public int Count { get; set; }
        }

        public class GetDJChartsRequest
        {
            public List<string> Genres { get; set; }
        }

        public class UserTrackActionRequest
        {
            public string ApplicationInstanceId { get; set; }
            public string ActionType { get; set; }
            public string DataSource { get; set; }
        }

        public class AccountDevicesRequest
        {
            public long ProfileId { get; set; }
            public string ApplicationInstanceId { get; set; }
        }

        public class RemoveDeviceRequest
        {
            public long ProfileId { get; set; }
            public string ApplicationInstanceId { get; set; }
            public string DeviceApplicationInstanceId { get; set; }
        }

        public class AnalyticsEventRequest
        {
            public string ApplicationInstanceId { get; set; }
            public string Category { get; set; }
            public string Action { get; set; }
            public string Label { get; set; }
        }
        #endregion
    }
}
