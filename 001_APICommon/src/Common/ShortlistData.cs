using System.Collections.Generic;

namespace APICommon.Common
{
    /// <summary>
    /// The shortlist sent to the server so the profile page can offer it for buying.
    /// </summary>
    public class ShortlistData
    {
        public string AppId { get; set; }

        public long ProfileId { get; set; }

        public List<DLL_Track> Tracks { get; set; }
    }
}
