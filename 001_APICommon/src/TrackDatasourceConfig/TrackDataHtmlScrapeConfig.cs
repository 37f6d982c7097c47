/*
 * Groups the settings for one HTML track scrape: a root XPath string for the track elements, then
 * one TrackDataItemConfig for each track field, for embedded source data, the various-artists
 * marker and the next-page link, and a list of stop markers.
 */
using System;
using HtmlAgilityPack;
using System.Collections.Generic;
using System.Web;
using System.Json;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using APICommon.WebClientWrapper;

namespace APICommon.TrackDatasourceConfig
{
    [Serializable]
    public class TrackDataHtmlScrapeConfig
    {
        /// <summary>
        /// The only plain string here; every other member is a TrackDataItemConfig or a list of
        /// them, so it has none of their mask, prefix or post-processing settings.
        /// </summary>
        public String RootTracksElementXPath { get; set; }
        public TrackDataItemConfig EmbeddedSourceData { get; set; }
        public TrackDataItemConfig RootTracksPath { get; set; }
        public TrackDataItemConfig VariousArtistsIdentifier { get; set; }
        public TrackDataItemConfig NextPageUrl { get; set; }
        public TrackDataItemConfig Title { get; set; }
        public TrackDataItemConfig MixName { get; set; }
        public TrackDataItemConfig MoreInfoUrl { get; set; }
        public TrackDataItemConfig Artist { get; set; }
        public TrackDataItemConfig Remixer { get; set; }
        public TrackDataItemConfig PublishingLabel { get; set; }
        public TrackDataItemConfig Genres { get; set; }
        public TrackDataItemConfig ReleaseDate { get; set; }
        public TrackDataItemConfig CatalogueNumber { get; set; }
        public TrackDataItemConfig PreviewUrl { get; set; }
        public TrackDataItemConfig Price { get; set; }
        public TrackDataItemConfig CoverUrl { get; set; }
        public TrackDataItemConfig Bpm { get; set; }
        public TrackDataItemConfig FromReleaseTitle { get; set; }
        /// <summary>
        /// A list, unlike the single-config members above, so several markers can be configured at
        /// once.
        /// </summary>
        public List<TrackDataItemConfig> StopMarkers { get; set; }
    }
}
