/*
 * Describes how to pull one value from a scraped source: an element path and attribute name, text
 * settings such as mask, prefix, suffix, fallback and date format, multi-value flags, and an
 * ordered list of PostProcess steps. Configs can nest through PostScrapeAction and DelayedScrape.
 */
using System;
using HtmlAgilityPack;
using System.Collections.Generic;
using System.Web;
using System.Json;
using System.Xml.Serialization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using APICommon.WebClientWrapper;

namespace APICommon.TrackDatasourceConfig
{
    [Serializable]
    public class TrackDataItemConfig
    {
        public String DataType { get; set; }
        public String Type { get; set; }
        public String Mask { get; set; }
        public String ElementPath { get; set; }
        public String AttributeName { get; set; }
        public String Prefix { get; set; }
        public String Suffix { get; set; }
        public String FallbackValue { get; set; }
        /// <summary>
        /// Steps stay in list order; GetsValueFromUrlRequest below reads them.
        /// </summary>
        public List<PostProcess> PostProcessing { get; set; }
        public bool CompleteAsUrl { get; set; }
        public bool CompleteAsPerRequestUrl { get; set; }
        public bool CompleteAsCurrentPageUrl { get; set; }
        public bool AddAffiliateTag { get; set; }
        public bool DecodeHtmlEntities { get; set; }
        public bool SwitchCommaSeparatedNameParts { get; set; }
        public bool MultiValue { get; set; }
        public bool MultiValueInput { get; set; }
        public string MultiValueSeparator { get; set; }
        public TrackDataItemConfig PostScrapeAction { get; set; }
        public bool UseParentAlbumItemSource { get; set; }
        public bool UseRewrittenParentAlbumItemSource { get; set; }
        public String DateFormat { get; set; }
        public TrackDataItemConfig DelayedScrape { get; set; }
        public String StopMatch { get; set; }
        public bool UseFullDocumentSource { get; set; }

        /// <summary>
        /// Walks PostProcessing in order and returns true at the first step whose Type equals
        /// "get-from-url" exactly (a case-sensitive compare); a null list, an empty list or no
        /// match gives false. A step whose Type is null throws NullReferenceException at the Equals
        /// call.
        /// </summary>
        public bool GetsValueFromUrlRequest()
        {
            if (PostProcessing != null)
            {
                foreach (PostProcess p in PostProcessing)
                {
                    if (p.Type.Equals("get-from-url"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
