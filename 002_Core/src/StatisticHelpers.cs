/*
 * Immutable value holders that carry listening-history totals and per-source last-fetch times from
 * the statistics helper to callers. Each is filled once through its constructor and then exposes
 * read-only fields or getter-only properties.
 */
using System;

namespace Core
{
    public class ListeningHistoryStatData
    {
        public readonly int ListeningTrackCount;
        /// <summary>
        /// Both dates are DateTime.MinValue when the helper has no application logic set.
        /// </summary>
        public readonly DateTime OldestTrack;
        public readonly DateTime MostRecentTrack;
    
        public ListeningHistoryStatData(int listeningTrackCount, DateTime oldestTrack, DateTime mostRecentTrack)
        {
            ListeningTrackCount = listeningTrackCount;
            OldestTrack = oldestTrack;
            MostRecentTrack = mostRecentTrack;
        }
    }

    public class LastFetchTimeStatData
    {
        private readonly string _rawKey;
        /// <summary>
        /// Readable label derived from the raw key. The helper keeps only one entry per label.
        /// </summary>
        private readonly string _friendlyKey;
        private readonly DateTime _lastFetchDate;
        public string RawKey { get { return _rawKey; } }
        public string FriendlyKey { get { return _friendlyKey; } }
        public DateTime LastFetchDate { get { return _lastFetchDate; } }

        public LastFetchTimeStatData(string rawKey, string friendlyKey, DateTime lastFetchDate)
        {
            _rawKey = rawKey;
            _friendlyKey = friendlyKey;
            _lastFetchDate = lastFetchDate;
        }
    }
}
