using System;

namespace APICommon.Common
{
    /// <summary>
    /// One app instance (device) linked to a profile, as the server lists them.
    /// </summary>
    public class ProfileDevicesDataModel
    {
        public string ApplicationInstanceId { get; set; }

        public string PlatformIdentifier { get; set; }

        public string Version { get; set; }

        public DateTime FirstSeen { get; set; }

        public DateTime LastUsed { get; set; }

        /// <summary>
        /// True for the device that asked for the list.
        /// </summary>
        public bool IsCurrentDevice { get; set; }
    }
}
