using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using APICommon.Common;

namespace APICommon.TrackComparison
{
    /// <summary>
    /// Decides when two tracks, or a track and a search, are the same. Text is compared in a
    /// normalised form (case, accents, punctuation and spacing ignored, "&amp;" read as "and"), a
    /// trailing "(Original Mix)" is the track itself, and an artist string may credit several
    /// artists ("A &amp; B", "A, B", "A feat. B", "A vs. B") in any order.
    /// </summary>
    public static class TrackComparisonManager
    {
        /// <summary>
        /// Separators between the artists of one artist string.
        /// </summary>
        private static readonly Regex ArtistSeparatorRegex = new Regex(@"\s*(?:,|;|&|\s(?:feat\.?|ft\.?|featuring|vs\.?|versus|presents|pres\.)\s)\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A featured artist named in a title: "(feat. X)", "[ft. X]" or a trailing "feat. X".
        /// </summary>
        private static readonly Regex FeaturingInTitleRegex = new Regex(@"\s*(?:[\(\[]\s*(?:feat\.?|ft\.?|featuring)\s[^\)\]]*[\)\]]|\s(?:feat\.?|ft\.?|featuring)\s[^\(\[]*$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A remix named at the end of a title: "(X Remix)" or "- X Remix".
        /// </summary>
        private static readonly Regex RemixerInTitleRegex = new Regex(@"(?:[\(\[]\s*(?<remixer>[^\(\)\[\]]+?)\s+remix\s*[\)\]]|\s-\s+(?<remixer>[^-]+?)\s+remix)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #region Artists

        /// <summary>
        /// The artists credited in an artist string, in order, trimmed, without repeats.
        /// </summary>
        public static List<string> GetListOfArtistsFromString(string artistString)
        {
            var artists = new List<string>();
            if (string.IsNullOrWhiteSpace(artistString))
                return artists;

            var withoutBrackets = Regex.Replace(artistString, @"[\(\)\[\]]", " ");
            foreach (var part in ArtistSeparatorRegex.Split(withoutBrackets))
            {
                var artist = Regex.Replace(part, @"\s+", " ").Trim();
                if (artist.Length > 0 && !artists.Any(a => NormaliseText(a) == NormaliseText(artist)))
                {
                    artists.Add(artist);
                }
            }
            return artists;
        }

        public static bool ArtistStringHasMultipleArtists(string artistString)
        {
            return GetListOfArtistsFromString(artistString).Count > 1;
        }

        /// <summary>
        /// True when both strings credit the same artists, whatever their order, separators,
        /// case or punctuation.
        /// </summary>
        public static bool CompareArtists(string firstArtist, string secondArtist)
        {
            return BuildArtistKey(firstArtist) == BuildArtistKey(secondArtist);
        }

        /// <summary>
        /// The artist string as a search engine takes it: the credited artists joined by ", ".
        /// </summary>
        public static string TransformArtistToSpotifySearchFormat(string artist)
        {
            return string.Join(", ", GetListOfArtistsFromString(artist));
        }

        #endregion

        #region Comparison keys

        /// <summary>
        /// The key two tracks share exactly when they are the same recording: all artists (sorted)
        /// and the title (with the remixer, when only the remixer field names it).
        /// </summary>
        public static string BuildComparisonTrackKey(DLL_Track track)
        {
            return BuildArtistKey(track.Artist) + "|" + BuildTitleKey(track);
        }

        /// <summary>
        /// As BuildComparisonTrackKey, for one of the track's artists alone.
        /// </summary>
        public static string BuildComparisonTrackKeyWithSingleArtist(DLL_Track track, string artist)
        {
            return NormaliseText(artist) + "|" + BuildTitleKey(track);
        }

        private static string BuildArtistKey(string artistString)
        {
            return string.Join("+", GetListOfArtistsFromString(artistString).Select(NormaliseText).Where(a => a.Length > 0).Distinct().OrderBy(a => a, StringComparer.Ordinal));
        }

        private static string BuildTitleKey(DLL_Track track)
        {
            var titleKey = NormaliseTitle(track.Title);
            var remixerKey = NormaliseText(track.Remixer);
            if (remixerKey.Length > 0 && !titleKey.Contains(remixerKey))
            {
                titleKey = titleKey + remixerKey + "remix";
            }
            return titleKey;
        }

        /// <summary>
        /// A title without a trailing original-mix suffix or featured artist, normalised.
        /// </summary>
        private static string NormaliseTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
                return "";

            var cleaned = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(title);
            cleaned = FeaturingInTitleRegex.Replace(cleaned, " ");
            cleaned = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(cleaned.Trim());
            return NormaliseText(cleaned);
        }

        /// <summary>
        /// Lower case, accents removed, "&amp;" read as "and", everything but letters and digits dropped.
        /// </summary>
        private static string NormaliseText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            var decomposed = StringHelper.DecodeHTMLEntities(text).Replace("&", " and ").ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var result = new StringBuilder(decomposed.Length);
            foreach (var c in decomposed)
            {
                if (char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        #endregion

        #region Tracks and searches

        /// <summary>
        /// Whether two tracks are the same recording. Strictly (loose false) they must have the
        /// same comparison key, i.e. the same artists; loosely they need the same title and only
        /// one artist in common, for stores that credit artists differently.
        /// </summary>
        public static bool CompareTracks(DLL_Track firstTrack, DLL_Track secondTrack, bool loose)
        {
            if (firstTrack == null || secondTrack == null)
                return false;

            if (!loose)
                return BuildComparisonTrackKey(firstTrack) == BuildComparisonTrackKey(secondTrack);

            if (BuildTitleKey(firstTrack) != BuildTitleKey(secondTrack))
                return false;

            var firstArtists = GetListOfArtistsFromString(firstTrack.Artist).Select(NormaliseText);
            var secondArtists = GetListOfArtistsFromString(secondTrack.Artist).Select(NormaliseText);
            return firstArtists.Intersect(secondArtists).Any();
        }

        /// <summary>
        /// Whether a found track answers a search. Only the criteria that are filled in count.
        /// Strict: every searched artist is credited on the track, the title is the same (a title
        /// searched without mix information matches every mix of it) and the label is the same.
        /// Loose: the track's artist, title and label just contain what was searched.
        /// </summary>
        public static bool MatchesSearch(SearchCriteria searchCriteria, DLL_Track track, bool loose = false)
        {
            if (searchCriteria == null || track == null)
                return false;

            if (!string.IsNullOrWhiteSpace(searchCriteria.Artist))
            {
                var searchedArtists = GetListOfArtistsFromString(searchCriteria.Artist).Select(NormaliseText).Where(a => a.Length > 0).ToList();
                if (loose)
                {
                    var trackArtistText = NormaliseText(track.Artist);
                    if (!searchedArtists.Any(a => trackArtistText.Contains(a)))
                        return false;
                }
                else
                {
                    var trackArtists = GetListOfArtistsFromString(track.Artist).Select(NormaliseText).ToList();
                    if (!searchedArtists.All(a => trackArtists.Contains(a)))
                        return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(searchCriteria.Title))
            {
                var searchedTitle = NormaliseTitle(searchCriteria.Title);
                if (loose)
                {
                    if (!NormaliseText(track.Title).Contains(searchedTitle))
                        return false;
                }
                else
                {
                    var searchHasNoMix = StringHelper.RemoveMixFromTrackName(searchCriteria.Title).Trim()
                        .Equals(StringHelper.RemoveOriginalMixSuffixFromTrackTitle(searchCriteria.Title).Trim(), StringComparison.OrdinalIgnoreCase);
                    var sameTitle = BuildTitleKey(track) == searchedTitle || NormaliseTitle(track.Title) == searchedTitle;
                    var sameTitleWithoutMix = searchHasNoMix && NormaliseText(StringHelper.RemoveMixFromTrackName(track.Title)) == searchedTitle;
                    if (!sameTitle && !sameTitleWithoutMix)
                        return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(searchCriteria.Label))
            {
                var searchedLabel = NormaliseText(searchCriteria.Label);
                var trackLabel = NormaliseText(track.PublishingLabel);
                if (loose ? !trackLabel.Contains(searchedLabel) : trackLabel != searchedLabel)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when the list holds a track that is strictly the same as the given one.
        /// </summary>
        public static bool IsTrackInList(IEnumerable<DLL_Track> tracks, DLL_Track track)
        {
            if (tracks == null || track == null)
                return false;

            var key = BuildComparisonTrackKey(track);
            return tracks.Any(t => t != null && BuildComparisonTrackKey(t) == key);
        }

        #endregion

        #region Title transforms

        /// <summary>
        /// Tidies a track as a store delivered it: HTML entities decoded and spacing collapsed in
        /// title, artist, remixer and label; a remixer named only in the title ("(X Remix)") is
        /// also put in the remixer field. Returns the same track.
        /// </summary>
        public static DLL_Track TransformRawTrackToStandardFormat(DLL_Track track)
        {
            if (track == null)
                return null;

            track.Title = CleanText(track.Title);
            track.Artist = CleanText(track.Artist);
            track.Remixer = CleanText(track.Remixer);
            track.PublishingLabel = CleanText(track.PublishingLabel);

            if (string.IsNullOrEmpty(track.Remixer) && !string.IsNullOrEmpty(track.Title))
            {
                var remixMatch = RemixerInTitleRegex.Match(track.Title);
                if (remixMatch.Success)
                {
                    track.Remixer = remixMatch.Groups["remixer"].Value.Trim();
                }
            }

            return track;
        }

        /// <summary>
        /// The other usual way of writing a title, to search again when a store found nothing
        /// under the first: "X (Original Mix)" becomes "X" and a plain "X" becomes
        /// "X (Original Mix)". A title naming another mix is returned unchanged.
        /// </summary>
        public static string TransformTitleToAlternativeSearchTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return title;

            var withoutOriginalMix = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(title);
            if (!withoutOriginalMix.Equals(title.Trim()))
                return withoutOriginalMix;

            if (StringHelper.RemoveMixFromTrackName(title).Equals(title.Trim()))
                return title.Trim() + " (Original Mix)";

            return title;
        }

        /// <summary>
        /// A title as a search engine takes it: no "(Original Mix)", no featured artist, and a
        /// bracketed mix name written after a dash ("X (Y Remix)" becomes "X - Y Remix").
        /// </summary>
        public static string TransformTitleToNormalisedSearchTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return title;

            var cleaned = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(title);
            cleaned = FeaturingInTitleRegex.Replace(cleaned, " ");
            cleaned = Regex.Replace(cleaned, @"\s*[\(\[]\s*([^\)\]]*?)\s*[\)\]]", " - $1");
            return Regex.Replace(cleaned, @"\s+", " ").Trim(' ', '-');
        }

        private static string CleanText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return Regex.Replace(StringHelper.DecodeHTMLEntities(text), @"\s+", " ").Trim();
        }

        #endregion
    }
}
