using System;

namespace APICommon.Common
{
    /// <summary>
    /// An entry of the listening history as the program kept it in its history file before the
    /// history moved into the database (a dictionary of these, keyed by the track's comparison key).
    /// </summary>
    [Serializable]
    public class DLL_ListenedTrack
    {
        public string Artist { get; set; }

        public string Title { get; set; }

        public string Remixer { get; set; }

        public DateTime DateListened { get; set; }
    }
}
