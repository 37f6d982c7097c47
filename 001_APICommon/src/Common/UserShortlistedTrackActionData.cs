using System;

namespace APICommon.Common
{
    /// <summary>
    /// A track the user shortlisted and when, as recorded by the server from the shortlist actions.
    /// </summary>
    public class UserShortlistedTrackActionData
    {
        public DLL_Track ShortlistedTrack { get; set; }

        public DateTime DateShortlisted { get; set; }
    }
}
