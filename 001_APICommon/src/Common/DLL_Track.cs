using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace APICommon.Common
{
    /// <summary>
    /// A track as the program keeps it in its lists, stores it and sends it to the API: what it is
    /// (title, artist, remixer, publishing label, genres, BPM, release date, cover), where it was
    /// found (Sources), what it costs where (Prices), its preview and, once downloaded for offline
    /// listening, the local preview file, and whether it has been listened to.
    /// </summary>
    [Serializable]
    public class DLL_Track
    {
        public string Title { get; set; }

        public string Artist { get; set; }

        public string Remixer { get; set; }

        public string PublishingLabel { get; set; }

        /// <summary>
        /// Title of the release (album or EP) the track was found on.
        /// </summary>
        public string FromReleaseTitle { get; set; }

        public List<string> Genres { get; set; } = new List<string>();

        public int Bpm { get; set; }

        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Remote preview of the track (or a store's token URL that must be resolved first).
        /// </summary>
        public string PreviewURL { get; set; }

        /// <summary>
        /// Path of the local copy of the preview when it has been preloaded; empty otherwise.
        /// </summary>
        public string PreloadedPreviewURL { get; set; }

        public string CoverURL { get; set; }

        public bool Listened { get; set; }

        public List<DLL_TrackPrice> Prices { get; set; } = new List<DLL_TrackPrice>();

        public List<DLL_TrackSource> Sources { get; set; } = new List<DLL_TrackSource>();

        public DLL_Track()
        {
        }

        public DLL_Track(string title, string artist, string remixer, string publishingLabel, string[] genres,
            DateTime releaseDate, string previewURL, string coverURL)
        {
            Title = title;
            Artist = artist;
            Remixer = remixer;
            PublishingLabel = publishingLabel;
            if (genres != null)
            {
                foreach (var genre in genres)
                {
                    if (!string.IsNullOrEmpty(genre))
                    {
                        Genres.Add(genre);
                    }
                }
            }
            ReleaseDate = releaseDate;
            PreviewURL = previewURL;
            CoverURL = coverURL;
        }

        /// <summary>
        /// Adds a price from a store. A price the track already has from the same store in the same
        /// format is replaced, so rechecking prices updates them instead of piling them up.
        /// </summary>
        public void AddPrice(DLL_TrackPrice price)
        {
            if (price == null)
            {
                return;
            }

            for (int i = 0; i < Prices.Count; i++)
            {
                if (string.Equals(Prices[i].Source, price.Source, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Prices[i].Format, price.Format, StringComparison.OrdinalIgnoreCase))
                {
                    Prices[i] = price;
                    return;
                }
            }
            Prices.Add(price);
        }

        /// <summary>
        /// Adds a price read from the store named source.
        /// </summary>
        public void AddPrice(string source, PriceData priceData)
        {
            AddPrice(new DLL_TrackPrice(source, priceData.CurrencyCode, priceData.Price, priceData.Format, priceData.CatNumber));
        }

        /// <summary>
        /// Records that the track is on the store named source at url. A store already recorded
        /// keeps one entry, with the new URL.
        /// </summary>
        public void AddSource(string source, string url)
        {
            var existing = GetSourceForSourceName(source);
            if (existing != null)
            {
                existing.URL = url;
                return;
            }
            Sources.Add(new DLL_TrackSource(source, url));
        }

        /// <summary>
        /// The entry of the store named sourceName (ignoring case), or null when the track was not
        /// found there.
        /// </summary>
        public DLL_TrackSource GetSourceForSourceName(string sourceName)
        {
            foreach (var source in Sources)
            {
                if (string.Equals(source.Source, sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    return source;
                }
            }
            return null;
        }

        /// <summary>
        /// All prices on one line, for the log.
        /// </summary>
        public string GetPricesString()
        {
            var builder = new StringBuilder();
            foreach (var price in Prices)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(price.Source + " " + price.Format + " " + price.Currency + " " + price.Price);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The preview to play: the local file when preloaded, otherwise the remote preview.
        /// </summary>
        public string GetPreviewURL()
        {
            return IsPreloaded() ? PreloadedPreviewURL : PreviewURL;
        }

        /// <summary>
        /// True when a local preview is recorded. The file itself is not checked: a file deleted
        /// behind the program's back shows up as a playback error, which unpreloads the track.
        /// </summary>
        public bool IsPreloaded()
        {
            return !string.IsNullOrEmpty(PreloadedPreviewURL);
        }

        /// <summary>
        /// Forgets the local preview, so the remote one is played. The file is left alone.
        /// </summary>
        public void UnPreload()
        {
            PreloadedPreviewURL = string.Empty;
        }

        /// <summary>
        /// Deletes the local preview file, if any, and forgets it. A file that cannot be deleted
        /// throws (UnauthorizedAccessException, IOException) and the track stays preloaded.
        /// </summary>
        public void CleanupPreloadedPreviewFile()
        {
            if (IsPreloaded() && File.Exists(PreloadedPreviewURL))
            {
                File.Delete(PreloadedPreviewURL);
            }
            UnPreload();
        }

        /// <summary>
        /// The track's data on one line for the log; with includeDetail also its prices, sources,
        /// genres, preview and cover.
        /// </summary>
        public string DumpTrackData(bool includeDetail)
        {
            var builder = new StringBuilder();
            builder.Append("Title[" + Title + "] Artist[" + Artist + "] Remixer[" + Remixer + "] Label[" + PublishingLabel +
                "] ReleaseDate[" + ReleaseDate.ToString("yyyy-MM-dd") + "] Bpm[" + Bpm + "] Listened[" + Listened + "]");
            if (includeDetail)
            {
                builder.Append(" FromRelease[" + FromReleaseTitle + "] Genres[" + string.Join(",", Genres ?? new List<string>()) + "]");
                builder.Append(" PreviewURL[" + PreviewURL + "] PreloadedPreviewURL[" + PreloadedPreviewURL + "] CoverURL[" + CoverURL + "]");
                builder.Append(" Prices[" + GetPricesString() + "] Sources[");
                foreach (var source in Sources)
                {
                    builder.Append(source.Source + " " + source.URL + ";");
                }
                builder.Append("]");
            }
            return builder.ToString();
        }
    }
}
