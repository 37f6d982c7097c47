using APICommon.Common;
using System;

namespace Core
{
    /// <summary>
    /// One entry of the listening history: which track (artist, title, remixer) and when it was heard.
    /// Id is the database row id, 0 until stored.
    /// </summary>
    [Serializable]
    public class TrackHistoryItem
    {
        public long Id { get; set; }

        public string Artist { get; set; }

        public string Title { get; set; }

        public string Remixer { get; set; }

        public DateTime DateListened { get; set; }

        public TrackHistoryItem()
        {
        }

        public TrackHistoryItem(DLL_Track track, DateTime dateListened)
        {
            Artist = track.Artist;
            Title = track.Title;
            Remixer = track.Remixer;
            DateListened = dateListened;
        }

        public TrackHistoryItem(string artist, string title, string remixer, DateTime dateListened)
        {
            Artist = artist;
            Title = title;
            Remixer = remixer;
            DateListened = dateListened;
        }
    }
}
