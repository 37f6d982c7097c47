using APICommon.Common;
using System;
using System.Xml.Serialization;
 
namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Information about the configuration held locally
    /// </summary>
    [Serializable]
    public class LocalTrackDatasourceConfigInfo
    {
        /// <summary>
        /// Identifies this application instance to the config service.
        /// </summary>
        public string ApplicationInstanceID { get; set; }
        /// <summary>
        /// Version number as a string, representation of .NET type "version"
        /// </summary>
        public string ApplicationVersion { get; set; }
        /// <summary>
        /// Throws when ApplicationVersion is null or not a valid version string.
        /// </summary>
        public Version GetApplicationVersion()
        {
            return new Version(ApplicationVersion);
        }

        /// <summary>
        /// Maps each datasource name to the local configuration version held for it.
        /// </summary>
        public SerializableDictionary<string, Int64> ConfigVersions { get; set; }
    }
}
