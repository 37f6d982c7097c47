using System;

namespace APICommon.Common
{
    /// <summary>
    /// Data types of the product's API that are named through this class.
    /// </summary>
    public class SollavanAPI
    {
        /// <summary>
        /// The server's record of this app instance, sent back with the application profile update.
        /// </summary>
        public class ApplicationProfile
        {
            public string ApplicationInstanceId { get; set; }

            public long ProfileId { get; set; }

            public string PlatformIdentifier { get; set; }

            public string Version { get; set; }

            public string CountryCode { get; set; }

            public DateTime FirstSeen { get; set; }

            public DateTime LastSeen { get; set; }
        }
    }
}
