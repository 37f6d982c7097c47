using System;
using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// What one page fetched from a store gave: the tracks kept, the next page's URL (null or
    /// empty when there is none), how many raw items the page held before checks, whether a
    /// release older than the period asked for was reached, and the newest release date seen.
    /// </summary>
    public class TrackFetchResult
    {
        private readonly List<DLL_Track> _tracksFound;
        private readonly string _nextPageUrl;
        private readonly int _noOfRawTracksFound;
        private readonly bool _olderTrackFound;
        private readonly DateTime _mostRecentReleaseDate;

        public TrackFetchResult(List<DLL_Track> tracksFound, string nextPageUrl, int noOfRawTracksFound, bool olderTrackFound,
            DateTime mostRecentReleaseDate)
        {
            _tracksFound = tracksFound ?? new List<DLL_Track>();
            _nextPageUrl = nextPageUrl;
            _noOfRawTracksFound = noOfRawTracksFound;
            _olderTrackFound = olderTrackFound;
            _mostRecentReleaseDate = mostRecentReleaseDate;
        }

        public List<DLL_Track> GetTracksFound()
        {
            return _tracksFound;
        }

        public int NoOfTracksFound()
        {
            return _tracksFound.Count;
        }

        public int GetNoOfRawTracksFound()
        {
            return _noOfRawTracksFound;
        }

        public string GetNextPageUrl()
        {
            return _nextPageUrl;
        }

        public bool IsAnotherPageToFetch()
        {
            return !string.IsNullOrEmpty(_nextPageUrl);
        }

        public bool OlderTrackFound()
        {
            return _olderTrackFound;
        }

        public DateTime GetMostRecentReleaseDate()
        {
            return _mostRecentReleaseDate;
        }
    }
}
