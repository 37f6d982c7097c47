using System;
using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// The tracks the user shortlisted under one key (an artist or a publishing label), for the
    /// "more by" options: how many, and when the most recent one was shortlisted.
    /// </summary>
    public class UserShortlistedActionSummary
    {
        public string Key { get; set; }

        public DateTime MostRecent { get; set; }

        public List<DLL_Track> Tracks { get; set; } = new List<DLL_Track>();

        public int Count
        {
            get { return Tracks == null ? 0 : Tracks.Count; }
        }

        /// <summary>
        /// Moves MostRecent forward to dateShortlisted when that is later.
        /// </summary>
        public void UpdateMostRecent(DateTime dateShortlisted)
        {
            if (dateShortlisted > MostRecent)
            {
                MostRecent = dateShortlisted;
            }
        }
    }
}
