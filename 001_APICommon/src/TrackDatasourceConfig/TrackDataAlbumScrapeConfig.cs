using System;
using System.IO;
using HtmlAgilityPack;
using System.Web;
using System.Json;
using System.Xml.Serialization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using APICommon.WebClientWrapper;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Item configs for reading album JSON and following each album to its tracks.
    /// </summary>
    [Serializable]
    public class TrackDataAlbumScrapeConfig
    {
        /// <summary>
        /// Contains array of albums based on a particular genre chart
        /// </summary>
        public TrackDataItemConfig RootAlbumsJsonBlob { get; set; }

        /// <summary>
        /// Path to array of albums based on a particular genre chart
        /// </summary>
        public TrackDataItemConfig RootAlbumsArrayPath { get; set; }

        /// <summary>
        /// Config for finding the next page URL of a chart album list.
        /// </summary>
        public TrackDataItemConfig RootAlbumsNextPageUrl { get; set; }

        /// <summary>
        /// Contains array of albums based on a particular genre
        /// </summary>
        public TrackDataItemConfig SearchRootAlbumsJsonBlob { get; set; }

        /// <summary>
        /// Path to array of albums based on a search result
        /// </summary>
        public TrackDataItemConfig SearchRootAlbumsArrayPath { get; set; }

        /// <summary>
        /// Config for finding the next page URL of a search album list.
        /// </summary>
        public TrackDataItemConfig SearchRootAlbumsNextPageUrl { get; set; }

        /// <summary>
        /// If AlbumScrapeConfig is populated then we use this config to track album based track data
        /// This points to the url off the album that has the tracks associated with it
        /// e.g. "http://www.trackitdown.net/ajax/tracklistByReleaseID.php"
        /// It's a POST request - will be simulated by TrackFetchRequest - see body field in TrackFetchRequest for what needs to be posted
        /// </summary>
        public TrackDataItemConfig AlbumBasedTrackInfoUrl { get; set; }

        /// <summary>
        /// If certain sources have a different url when following from search then you can set the url to follow in this property
        /// </summary>
        public TrackDataItemConfig SearchAlbumBasedTrackInfoUrl { get; set; }
    }
}
