using APICommon.Common;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
    /// <summary>
    /// Holds the country lookup for the current IP address.
    /// </summary>
    public class GeoLocationInfo
    {
        //{
        //    "sourceUrl":"metadata.ipstack.com",
        //    "statusCode":"OK",
        //    "statusMessage":"This IP Address is located in Germany (DE), Europe",
        //    "countryCode":"DE",
        //    "countryName":"Germany"
        //}

        public string StatusCode;
        public string StatusMessage;
        public string IpAddress;
        public string CountryCode;
        public string CountryName;
    }
}
