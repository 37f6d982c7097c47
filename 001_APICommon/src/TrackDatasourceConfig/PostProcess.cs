/*
 * A serializable post-processing step for a TrackDataItemConfig, made of a Type, Match and Value
 * string and an optional nested ScrapeConfig. TrackDataItemConfig looks for the Type
 * "get-from-url".
 */
using System;
using HtmlAgilityPack;
using System.Web;
using System.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using APICommon.WebClientWrapper;

namespace APICommon.TrackDatasourceConfig
{
    [Serializable]
    public class PostProcess
    {
        public String Type { get; set; }
        public String Match { get; set; }
        public String Value { get; set; }
        public TrackDataItemConfig ScrapeConfig { get; set; }

        /// <summary>
        /// Leaves every property null until it is set.
        /// </summary>
        public PostProcess()
        {
        }

        public PostProcess(String type, String match, String value)
        {
            Type = type;
            Match = match;
            Value = value;
        }

        /// <summary>
        /// The same as the three-argument constructor, plus a nested item config for the step.
        /// </summary>
        public PostProcess(String type, String match, String value, TrackDataItemConfig scrapeConfig)
        {
            Type = type;
            Match = match;
            Value = value;
            ScrapeConfig = scrapeConfig;
        }
    }
}
