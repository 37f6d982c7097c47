using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// The reply of the iTunes search service as JSONHelper.ParseITunesJSON reads it: a count
    /// and one item per track found. Names follow the service's JSON fields.
    /// </summary>
    public class AppleiTunesFetchResult
    {
        public int resultCount { get; set; }

        public List<AppleiTunesTrack> results { get; set; } = new List<AppleiTunesTrack>();
    }

    /// <summary>
    /// One track of an iTunes search reply.
    /// </summary>
    public class AppleiTunesTrack
    {
        public string wrapperType { get; set; }
        public long trackId { get; set; }
        public string artistName { get; set; }
        public string trackName { get; set; }
        public string collectionName { get; set; }
        public string trackViewUrl { get; set; }
        public string previewUrl { get; set; }
        public string artworkUrl100 { get; set; }
        public double trackPrice { get; set; }
        public string currency { get; set; }
        public string releaseDate { get; set; }
        public string primaryGenreName { get; set; }
    }
}
