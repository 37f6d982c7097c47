using System;
using HtmlAgilityPack;
using System.Web;
using System.Json;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using APICommon.WebClientWrapper;
using System.Reflection.Emit;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// One HTTP request used to fetch track data: URL, method and optional body.
    /// </summary>
    [System.Serializable]
    public class TrackFetchRequest
    {
        /// <summary>
        /// The base URL to call for making up calls to datasource
        /// </summary>
        public String URL { get; set; }

        /// <summary>
        /// A method of HTTP is either GET, HEAD, POST, PUT, DELETE, TRACE or OPTIONS
        /// </summary>
        public String Method { get; set; }

        /// <summary>
        /// The raw body of the HTTP message
        /// </summary>
        public String RawBody { get; set; }
    }
}
