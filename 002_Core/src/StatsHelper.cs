/*
 * Static facade that reads statistics from a shared ApplicationLogic instance, which SetAppLogic
 * must supply before use. The listening-history getters fall back to zero or DateTime.MinValue
 * when no logic is set. The notification, auto-sync and fetch-time-clearing calls use the instance
 * directly. GetLastFetchTimesData turns raw datasource fetch keys into readable labels through
 * MassageLastFetchKey, keeps one entry per label and orders the entries newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APICommon.Common;
using Core.Notifications;
using log4net;

namespace Core
{
    public static class StatsHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by every static call and null until SetAppLogic runs.
        /// </summary>
        private static ApplicationLogic _trackhunterApp;
        private static Dictionary<string, string> _availableGenreData;

        internal static void SetAppLogic(ApplicationLogic appLogic)
        {
            _trackhunterApp = appLogic;
        }

        public static string GetFriendlyAgeString(DateTime date)
        {
            // Compares calendar dates only, so the time of day is ignored. A date three days back
            // gives "3 days", and a future date gives a negative count.
            return Convert.ToInt32( (DateTime.Now.Date - date.Date).TotalDays ).ToString() + " days";
        } 

        public static ListeningHistoryStatData GetListenHistoryData()
        {
            return new ListeningHistoryStatData(GetListenedTrackCount() ,GetOldestHistoryTrackDate(), GetMostRecentHistoryTrackDate());
        }

        public static List<NotificationMessage> GetNotifications()
        {
            // Only notifications of the Important type are requested from the cache.
            return _trackhunterApp.GetNotificationCache(new List<NotificationMessageType> {NotificationMessageType.Important});
        }

        private static Int32 GetListenedTrackCount()
        {
            if (_trackhunterApp == null) return 0;

            return _trackhunterApp.GetTrackHistoryManager().GetListenedTrackCount();
        }
        
        private static DateTime GetOldestHistoryTrackDate()
        {
            if (_trackhunterApp == null) return DateTime.MinValue;

            return _trackhunterApp.GetTrackHistoryManager().GetOldestHistoryTrackDate();
        }
      
        private static DateTime GetMostRecentHistoryTrackDate()
        {
            if (_trackhunterApp == null) return DateTime.MinValue;
            
            return _trackhunterApp.GetTrackHistoryManager().GetMostRecentHistoryTrackDate();
        }

        public static DateTime GetLastAutoSyncTime()
        {
            return _trackhunterApp.GetApplicationSettings().LastAutoSync;
        }

        private static void ClearAllLastFetchTimes()
        {
            _trackhunterApp.GetDatasourceManager().ClearLastFetchTimes();
        }

        private static void ClearLastFetchTime(string key)
        {
            _trackhunterApp.GetDatasourceManager().ClearLastFetchTime(key);
        }

        public static List<LastFetchTimeStatData> GetLastFetchTimesData()
        {
            var sortedList = new List<LastFetchTimeStatData>();

            if (_trackhunterApp != null)
            {
                _availableGenreData = _trackhunterApp.GetAvailableGenreDataForAllDatasources();

                var sorted = _trackhunterApp.GetDataSourceLastFetchTimes().ToList();
                // Sorting newest first before removing duplicates means the entry kept for each
                // label is its most recent fetch.
                sorted.Sort((pair1, pair2) => pair2.Value.CompareTo(pair1.Value));

                foreach (var pair in sorted)
                {
                    string friendlyKey = MassageLastFetchKey(pair.Key);

                    // Keys that reduce to an empty label are dropped.
                    if (friendlyKey.Length > 0)
                    {
                        var stats = new LastFetchTimeStatData(pair.Key, friendlyKey, pair.Value);

                        if (!sortedList.Select(a => a.FriendlyKey).ToList().Contains(friendlyKey))
                        {
                            sortedList.Add(stats);
                        }
                    }
                }
            }

            // When no application logic is set, the result is an empty list.
            sortedList.Sort((c1, c2) => c2.LastFetchDate.CompareTo(c1.LastFetchDate));
            return sortedList;
        }

        private static string MassageLastFetchKey(string rawKey)
        {
            string singleLabelKey = rawKey.Replace("Include", "");
            singleLabelKey = singleLabelKey.Replace("Exclude", "");
            singleLabelKey = singleLabelKey.Replace("http://", "");
            singleLabelKey = singleLabelKey.Replace("https://", "");
            string[] exceptions = { "www.", "api." };
            foreach (var exception in exceptions)
            {
                if (singleLabelKey.StartsWith(exception))
                    singleLabelKey = singleLabelKey.Substring(exception.Length); //chuck this domain prefix
            }

            // Only a key with a path is cut to its domain and enriched, so "example.com/genre/x"
            // becomes "example.com". A key with no slash is returned as stripped.
            int firstInstance = singleLabelKey.IndexOf('/');
            if (firstInstance > -1)
            {
                singleLabelKey = singleLabelKey.Substring(0, firstInstance);

                TrackDatasource matchingDatasource = _trackhunterApp.GetDatasourceManager().GetRegisteredDatasourceByDomain(singleLabelKey);
                
                if (matchingDatasource != null)
                {
                    // The genre lookup gets the unmodified raw key, so the datasource searches the
                    // full original string rather than the shortened domain.
                    string valueFromKey = matchingDatasource.GetGenreNameFromValueContainedInString(rawKey);

                    if (!string.IsNullOrEmpty(valueFromKey))  
                        singleLabelKey += " (" + valueFromKey + ")";

                    // The datasource matched by this exact display name also gets a Stems suffix
                    // when the raw key contains a "/stems/" path segment.
                    if (matchingDatasource.GetName().Equals("What People Play") && rawKey.Contains("/stems/"))
                        singleLabelKey += " (Stems)";
                }
            }

            return singleLabelKey;
        }
    }
}
