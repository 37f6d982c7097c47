namespace Core
{
    /// <summary>
    /// The tags to write into a bought audio file. A null or empty text, or a zero number,
    /// leaves the file's own value as it is.
    /// </summary>
    public class TrackTAGS
    {
        public string Title { get; set; }

        public string Artist { get; set; }

        public string Remixer { get; set; }

        public string Album { get; set; }

        public string Genre { get; set; }

        public string Label { get; set; }

        public string Comment { get; set; }

        public string Key { get; set; }

        public int Year { get; set; }

        public int Bpm { get; set; }

        /// <summary>
        /// Image file set as the front cover.
        /// </summary>
        public string CoverArtPath { get; set; }
    }
}
