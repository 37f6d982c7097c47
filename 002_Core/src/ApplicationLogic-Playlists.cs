/*
 * Builds playlist statistics as lists of label and count pairs: top sources, release-date age
 * bands, BPM bands, top single genres, top tagged genres, top labels and top artists. Each method
 * walks the playlist's tracks, tallies them into a dictionary, and returns either the top entries
 * by count or every band in its declared order. The last two methods report whether the track
 * lists are filtered to a music file type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;
using System.Web;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Playlists
        
        /// <summary>
        /// Only tracks with exactly one source are counted. For example, tracks with sources [A],
        /// [A], [B] and [A, B] give A=2 and B=1.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistSourcesCounts()
        {
            var sources = new SortedDictionary<string, int>();
            var tracks = _playlistManager.GetTrackList();
            foreach (var track in tracks)
            {
                if (track.Sources.Count == 1) // No need to include multiple sources
                {
                    if (sources.ContainsKey(track.Sources[0].Source) == false)
                    {
                        sources.Add(track.Sources[0].Source, 0);
                    }
                    sources[track.Sources[0].Source]++;
                }
            }

            // OrderByDescending is a stable sort, so ties keep the SortedDictionary's key order.
            // If there are 12 sources, the two with the lowest counts are cut by Take(10).
            return sources.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        public List<KeyValuePair<string, int>> GetPlaylistDateCounts()
        {
            // These bands overlap rather than exclude each other. A track released 40 days ago
            // counts in the week, 2-week and month bands, and a track 5 years old counts in every
            // "older" band.
            var counts = new Dictionary<string, int>() 
            { 
                { "in the future", 0 },
                { "older than a week", 0 }, 
                { "older than 2 weeks", 0 }, 
                { "older than a month", 0 }, 
                { "older than 3 months", 0 }, 
                { "older than 6 months", 0 }, 
                { "older than 1 year", 0 }, 
                { "older than 2 years", 0 }, 
                { "older than 4 years", 0 }, 
            };

            var tracks = _playlistManager.GetTrackList().ToList(); // Ensure threadsafe copy
            foreach (var track in tracks)
            {
                // All comparisons are strict against midnight today, so a ReleaseDate equal to
                // DateTime.Today falls in no band at all.
                if (track.ReleaseDate > DateTime.Today)
                {
                    counts["in the future"] = counts["in the future"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddDays(-7))
                {
                    counts["older than a week"] = counts["older than a week"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddDays(-14))
                {
                    counts["older than 2 weeks"] = counts["older than 2 weeks"] + 1;
                }
                // AddMonths clamps to the month's last day, so on 31 March the one-month cut-off
                // becomes 28 or 29 February.
                if (track.ReleaseDate < DateTime.Today.AddMonths(-1))
                {
                    counts["older than a month"] = counts["older than a month"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddMonths(-3))
                {
                    counts["older than 3 months"] = counts["older than 3 months"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddMonths(-6))
                {
                    counts["older than 6 months"] = counts["older than 6 months"] + 1;
                }
                // On 29 February, AddYears(-1) gives 28 February of the previous year.
                if (track.ReleaseDate < DateTime.Today.AddYears(-1))
                {
                    counts["older than 1 year"] = counts["older than 1 year"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddYears(-2))
                {
                    counts["older than 2 years"] = counts["older than 2 years"] + 1;
                }
                if (track.ReleaseDate < DateTime.Today.AddYears(-4))
                {
                    counts["older than 4 years"] = counts["older than 4 years"] + 1;
                }
            }

            return counts.ToList();
        }

        /// <summary>
        /// These bands do not overlap. For example, Bpm 120 goes to "111 to 120" and 141 goes to
        /// "over 140". A Bpm of 0 or less, which includes tracks with no tempo set, is counted
        /// nowhere.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistBpmCounts()
        {
            var counts = new Dictionary<string, int>() 
            { 
                { "less 70 BPM", 0 },
                { "70 to 100 BPM", 0 },
                { "101 to 110 BPM", 0 },
                { "111 to 120 BPM", 0 },
                { "121 to 130 BPM", 0 },
                { "131 to 140 BPM", 0 },
                { "over 140 BPM", 0 },
            };

            var tracks = _playlistManager.GetTrackList().ToList(); // Ensure threadsafe copy
            foreach (var track in tracks)
            {
                if (track.Bpm > 0 && track.Bpm < 70)
                {
                    counts["less 70 BPM"] = counts["less 70 BPM"] + 1;
                }
                if (track.Bpm >= 70 && track.Bpm <= 100)
                {
                    counts["70 to 100 BPM"] = counts["70 to 100 BPM"] + 1;
                }
                if (track.Bpm >= 101 && track.Bpm <= 110)
                {
                    counts["101 to 110 BPM"] = counts["101 to 110 BPM"] + 1;
                }
                if (track.Bpm >= 111 && track.Bpm <= 120)
                {
                    counts["111 to 120 BPM"] = counts["111 to 120 BPM"] + 1;
                }
                if (track.Bpm >= 121 && track.Bpm <= 130)
                {
                    counts["121 to 130 BPM"] = counts["121 to 130 BPM"] + 1;
                }
                if (track.Bpm >= 131 && track.Bpm <= 140)
                {
                    counts["131 to 140 BPM"] = counts["131 to 140 BPM"] + 1;
                }
                if (track.Bpm > 140)
                {
                    counts["over 140 BPM"] = counts["over 140 BPM"] + 1;
                }
            }

            return counts.ToList();
        }

        /// <summary>
        /// Only tracks with exactly one genre are counted here, and the key is the capitalised form
        /// of that genre. For tracks with [house], [house] and [techno, house], the first two give
        /// a count of 2, and the third is left to the tagged count below.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistGenreOnlyCounts()
        {
            var genres = new SortedDictionary<string, int>();
            var tracks = _playlistManager.GetTrackList().ToList();
            foreach (var track in tracks)
            {
                if (track.Genres.Count == 1) // No need to include multiple genres
                {
                    var genreText = StringHelper.Capitalise(track.Genres[0]);
                    if (genres.ContainsKey(genreText) == false)
                    {
                        genres.Add(genreText, 0);
                    }
                    genres[genreText]++;
                }
            }

            return genres.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// This is the complement of the single-genre count: only tracks with two or more genres
        /// are counted, and each listed genre adds one. So [house, techno] adds one to each. The
        /// top 20 are kept, twice the limit of the other lists.
        /// </summary>
        public List<KeyValuePair<string, int>> GetPlaylistGenreTaggedCounts()
        {
            var genres = new SortedDictionary<string, int>();
            var tracks = _playlistManager.GetTrackList().ToList();
            foreach (var track in tracks)
            {
                if (track.Genres.Count > 1) // Just tagged genres
                {
                    foreach (var genre in track.Genres)
                    {
                        var genreText = StringHelper.Capitalise(genre);
                        if (genres.ContainsKey(genreText) == false)
                        {
                            genres.Add(genreText, 0);
                        }
                        genres[genreText]++;
                    }
                }
            }

            return genres.OrderByDescending(pair => pair.Value).Take(20).ToList();
        }

        public List<KeyValuePair<string, int>> GetPlaylistLabelCounts()
        {
            var labels = new SortedDictionary<string, int>();
            var tracks = _playlistManager.GetTrackList().ToList();
            foreach (var track in tracks)
            {
                // A track without a label is left out, as SortedDictionary takes no null key.
                if (track.PublishingLabel == null)
                    continue;
                if (labels.ContainsKey(track.PublishingLabel) == false)
                {
                    labels.Add(track.PublishingLabel, 0);
                }
                labels[track.PublishingLabel]++;
            }

            return labels.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        public List<KeyValuePair<string, int>> GetPlaylistArtistCounts()
        {
            var artists = new SortedDictionary<string, int>();
            var tracks = _playlistManager.GetTrackList().ToList();
            foreach (var track in tracks)
            {
                // Keys use the default string comparer, so artist names that differ only in case
                // become separate entries. Unlike genres, names are not capitalised.
                if (artists.ContainsKey(track.Artist) == false)
                {
                    artists.Add(track.Artist, 0);
                }
                artists[track.Artist]++;
            }

            return artists.OrderByDescending(pair => pair.Value).Take(10).ToList();
        }

        /// <summary>
        /// Returns true when the lists are filtered to one file type, rather than
        /// MusicFileTypes.All.
        /// </summary>
        public bool TrackListsAreDisplayingView()
        {
            return _musicFileTypeInView.Equals(MusicFileTypes.All) == false;
        }

        public MusicFileTypes GetMusicFileTypesBeingDisplayed()
        {
            return _musicFileTypeInView;
        }

        #endregion Playlists
    }
}
