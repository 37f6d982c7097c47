namespace Core
{
    /// <summary>
    /// An artist string exactly as stored in the listening history (several artists may share one
    /// string) and the number of history entries that carry it.
    /// </summary>
    public class RawTrackHistoryArtist
    {
        public string Artist { get; set; }

        public int Count { get; set; }

        public RawTrackHistoryArtist()
        {
        }

        public RawTrackHistoryArtist(string artist, int count)
        {
            Artist = artist;
            Count = count;
        }
    }
}
