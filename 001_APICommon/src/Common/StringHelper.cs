using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using APICommon.TrackComparison;

namespace APICommon.Common
{
    /// <summary>
    /// String work shared by the datasources, the application logic and the GUI: dates, prices,
    /// URLs and query strings, HTML entities, mix suffixes in track titles and file names.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Date layouts tried in order by ConvertStringToDate. Numeric dates are read day first.
        /// </summary>
        private static readonly string[] KnownDateFormats =
        {
            "yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd", "yyyyMMdd",
            "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "d.M.yyyy",
            "dd/MM/yy", "dd-MM-yy",
            "d MMM yyyy", "dd MMM yyyy", "d MMMM yyyy", "dd MMMM yyyy",
            "d-MMM-yyyy", "dd-MMM-yyyy", "d MMM, yyyy", "d MMMM, yyyy",
            "MMM d, yyyy", "MMM dd, yyyy", "MMMM d, yyyy", "MMMM dd, yyyy", "MMM d yyyy", "MMMM d yyyy",
            "ddd, d MMM yyyy", "dddd, d MMMM yyyy", "MMMM yyyy", "MMM yyyy", "yyyy"
        };

        /// <summary>
        /// Words that mark a bracketed or dash-separated part of a title as mix information.
        /// </summary>
        private const string MixWords = @"mix|remix|rmx|edit|version|dub|rework|bootleg|vip|instrumental|remaster|remastered|reprise|extended|radio|acoustic|live";

        private static readonly Regex BracketedMixRegex = new Regex(@"\s*[\(\[][^\)\]]*\b(" + MixWords + @")\b[^\)\]]*[\)\]]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DashedMixRegex = new Regex(@"\s+-\s+[^-]*\b(" + MixWords + @")\b[^-]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OriginalMixSuffixRegex = new Regex(@"\s*(\(\s*original mix\s*\)|\[\s*original mix\s*\]|-\s*original mix)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// File extensions that a preview URL may not point at: pictures, pages and media the
        /// player cannot stream.
        /// </summary>
        private static readonly string[] InvalidPreviewExtensions = { "swf", "flv", "jpg", "jpeg", "png", "gif", "bmp", "htm", "html", "wma", "ra", "rm", "ram", "asx", "m3u", "pls" };

        #region Dates

        /// <summary>
        /// Parses a release date in any of the common layouts (ISO, day-first numeric, month
        /// names). Returns DateTime.MinValue when the string cannot be read.
        /// </summary>
        public static DateTime ConvertStringToDate(string dateString)
        {
            if (string.IsNullOrWhiteSpace(dateString))
                return DateTime.MinValue;

            var cleaned = Regex.Replace(DecodeHTMLEntities(dateString), @"\s+", " ").Trim();

            // ISO dates with a time part ("2018-08-15T00:00:00Z") are read by their date alone,
            // so no time zone can move the day.
            var isoMatch = Regex.Match(cleaned, @"^(\d{4}-\d{2}-\d{2})(?:[T ].*)?$");
            if (isoMatch.Success)
                cleaned = isoMatch.Groups[1].Value;

            // Ordinal suffixes ("15th August 2018") are dropped.
            cleaned = Regex.Replace(cleaned, @"\b(\d{1,2})(st|nd|rd|th)\b", "$1", RegexOptions.IgnoreCase);

            DateTime parsed;
            if (DateTime.TryParseExact(cleaned, KnownDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
                return parsed;

            if (DateTime.TryParse(cleaned, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces, out parsed))
                return parsed;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Parses a date with the given .NET format. Returns DateTime.MinValue when it does not fit.
        /// </summary>
        public static DateTime ConvertStringToDateUsingFormat(string dateString, string format)
        {
            if (string.IsNullOrWhiteSpace(dateString) || string.IsNullOrEmpty(format))
                return DateTime.MinValue;

            var cleaned = Regex.Replace(DecodeHTMLEntities(dateString), @"\s+", " ").Trim();
            DateTime parsed;
            if (DateTime.TryParseExact(cleaned, format, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
                return parsed;

            // A value carrying more than the format describes (a time after "yyyy-MM-dd") is read
            // by its beginning.
            if (cleaned.Length > format.Length && DateTime.TryParseExact(cleaned.Substring(0, format.Length), format, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
                return parsed;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Turns "1.2.3" or "1.2.3.4" into a Version; an unreadable string gives 0.0.
        /// </summary>
        public static Version ConvertVersionString(string versionString)
        {
            Version version;
            if (!string.IsNullOrWhiteSpace(versionString) && Version.TryParse(versionString.Trim(), out version))
                return version;

            return new Version(0, 0);
        }

        #endregion

        #region Prices

        /// <summary>
        /// Reads a price such as "£1.49", "1,49 €", "EUR 1.49" or "$1,299.00". The number becomes
        /// Price and whatever currency text surrounds it becomes CurrencyIndicator; CurrencyCode is
        /// left for the caller to work out from the indicator.
        /// </summary>
        public static PriceData ParsePriceDataFromString(string rawPrice)
        {
            double price = 0;
            string indicator = "";

            if (!string.IsNullOrWhiteSpace(rawPrice))
            {
                var text = DecodeHTMLEntities(rawPrice).Trim();
                var numberMatch = Regex.Match(text, @"\d+(?:[.,\s]\d+)*");
                if (numberMatch.Success)
                {
                    price = ParseDecimalNumber(numberMatch.Value);
                    indicator = (text.Substring(0, numberMatch.Index) + text.Substring(numberMatch.Index + numberMatch.Length)).Trim();
                }
                else
                {
                    indicator = text;
                }

                // Only the currency itself is kept, e.g. "Price: £" becomes "£".
                var currencyMatch = Regex.Match(indicator, @"\b[A-Za-z]{3}\b|[^\sA-Za-z0-9.,:\-]+");
                indicator = currencyMatch.Success ? currencyMatch.Value.Trim() : "";
            }

            return new PriceData(price, indicator, null, null, null);
        }

        /// <summary>
        /// Reads "1.49", "1,49", "1,299.00", "1.299,00" or "1 299,00". A single separator followed
        /// by three digits is a thousands separator, otherwise the last separator is the decimal
        /// point.
        /// </summary>
        private static double ParseDecimalNumber(string number)
        {
            var digits = Regex.Replace(number, @"\s", "");
            int lastSeparator = Math.Max(digits.LastIndexOf('.'), digits.LastIndexOf(','));
            if (lastSeparator >= 0)
            {
                var separator = digits[lastSeparator];
                int decimals = digits.Length - lastSeparator - 1;
                bool onlyOneKindOfSeparator = digits.IndexOf(separator == '.' ? ',' : '.') < 0;
                bool isThousandsSeparator = onlyOneKindOfSeparator && (decimals == 3 || digits.Count(c => c == separator) > 1);

                var integerPart = Regex.Replace(isThousandsSeparator ? digits : digits.Substring(0, lastSeparator), @"[.,]", "");
                var fractionPart = isThousandsSeparator ? "0" : digits.Substring(lastSeparator + 1);
                digits = integerPart + "." + fractionPart;
            }

            double value;
            return double.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        #endregion

        #region URLs and query strings

        public static string URLEncode(string text)
        {
            return text == null ? "" : HttpUtility.UrlEncode(text);
        }

        public static string URLDecode(string text)
        {
            return text == null ? "" : HttpUtility.UrlDecode(text);
        }

        /// <summary>
        /// Appends query parameters ("a=1&amp;b=2") to a URL. A parameter whose name the URL
        /// already carries is not added twice.
        /// </summary>
        public static string AddQueryParametersToUrl(string url, string queryParameters)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrWhiteSpace(queryParameters))
                return url;

            var existing = GetNameValuePairsFromQueryString(url);
            var toAdd = new List<string>();
            foreach (var pair in queryParameters.Trim().TrimStart('?', '&').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = pair.Split('=')[0];
                if (!existing.AllKeys.Contains(HttpUtility.UrlDecode(name)))
                    toAdd.Add(pair);
            }

            if (toAdd.Count == 0)
                return url;

            var fragment = "";
            var hashIndex = url.IndexOf('#');
            if (hashIndex >= 0)
            {
                fragment = url.Substring(hashIndex);
                url = url.Substring(0, hashIndex);
            }

            var joiner = url.Contains("?") ? (url.EndsWith("?") || url.EndsWith("&") ? "" : "&") : "?";
            return url + joiner + string.Join("&", toAdd) + fragment;
        }

        /// <summary>
        /// The query parameters of a URL (or of a bare query string), decoded.
        /// </summary>
        public static NameValueCollection GetNameValuePairsFromQueryString(string url)
        {
            if (string.IsNullOrEmpty(url))
                return new NameValueCollection();

            var query = url;
            var hashIndex = query.IndexOf('#');
            if (hashIndex >= 0)
                query = query.Substring(0, hashIndex);

            var questionIndex = query.IndexOf('?');
            if (questionIndex >= 0)
                query = query.Substring(questionIndex + 1);
            else if (query.Contains("://") || !query.Contains("="))
                return new NameValueCollection();

            return HttpUtility.ParseQueryString(query);
        }

        /// <summary>
        /// Puts "http://" in front of an address that names no protocol.
        /// </summary>
        public static string EnsureUrlHasHttpProtocol(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            url = url.Trim();
            return Regex.IsMatch(url, @"^[a-zA-Z][a-zA-Z0-9+.\-]*://") ? url : "http://" + url;
        }

        /// <summary>
        /// The extension of the file a URL points at, without the dot ("" when there is none).
        /// Query string and fragment are ignored.
        /// </summary>
        public static string GetFileExtentionFromURL(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "";

            var path = url;
            var cut = path.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
                path = path.Substring(0, cut);

            var lastSlash = path.LastIndexOf('/');
            var fileName = lastSlash >= 0 ? path.Substring(lastSlash + 1) : path;
            var dot = fileName.LastIndexOf('.');
            if (dot < 0 || dot == fileName.Length - 1)
                return "";

            var extension = fileName.Substring(dot + 1);
            return Regex.IsMatch(extension, @"^[A-Za-z0-9]{1,5}$") ? extension : "";
        }

        /// <summary>
        /// Whether a preview URL can be played: not empty and not pointing at a picture, a page or
        /// a media type the player does not stream.
        /// </summary>
        public static bool MediaIsValidPreview(string previewUrl)
        {
            if (string.IsNullOrWhiteSpace(previewUrl))
                return false;

            if (previewUrl.Trim().StartsWith("rtmp", StringComparison.OrdinalIgnoreCase))
                return false;

            var extension = GetFileExtentionFromURL(previewUrl).ToLowerInvariant();
            return !InvalidPreviewExtensions.Contains(extension);
        }

        #endregion

        #region HTML, regex and general text

        /// <summary>
        /// Decodes HTML entities ("&amp;amp;", "&amp;#39;", "&amp;eacute;"); non-breaking spaces
        /// become plain spaces.
        /// </summary>
        public static string DecodeHTMLEntities(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
        }

        /// <summary>
        /// Returns the first capture group of the pattern's first match (the whole match when the
        /// pattern has no group), or null when nothing matches.
        /// </summary>
        public static string ExtractFromStringUsingRegex(string source, string pattern)
        {
            if (source == null || string.IsNullOrEmpty(pattern))
                return null;

            var match = Regex.Match(source, pattern, RegexOptions.Singleline);
            if (!match.Success)
                return null;

            return match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;
        }

        /// <summary>
        /// Keeps only the digits of the text, plus any character listed in keepCharacters (e.g. "."
        /// to keep a decimal point).
        /// </summary>
        public static string ExtractNumbersFromString(string source, string keepCharacters)
        {
            if (string.IsNullOrEmpty(source))
                return source;

            var keep = keepCharacters ?? "";
            var result = new StringBuilder();
            foreach (var c in source)
            {
                if (char.IsDigit(c) || keep.IndexOf(c) >= 0)
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// True for a non-empty string made only of digits.
        /// </summary>
        public static bool StringIsNumber(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(char.IsDigit);
        }

        /// <summary>
        /// Upper-cases the first letter of every word. With lowerCaseRest the other letters are
        /// lower-cased too; otherwise they are left as they are.
        /// </summary>
        public static string Capitalise(string text, bool lowerCaseRest = false)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var result = new StringBuilder(text.Length);
            bool startOfWord = true;
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c) || c == '-' || c == '/' || c == '(')
                {
                    result.Append(c);
                    startOfWord = true;
                }
                else if (startOfWord)
                {
                    result.Append(char.ToUpperInvariant(c));
                    startOfWord = false;
                }
                else
                {
                    result.Append(lowerCaseRest ? char.ToLowerInvariant(c) : c);
                }
            }
            return result.ToString();
        }

        public static string TruncateString(string text, int maxLength)
        {
            if (text == null || text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength);
        }

        public static string StringListToString(IEnumerable<string> list, string separator)
        {
            return list == null ? "" : string.Join(separator, list);
        }

        /// <summary>
        /// True when any string of the first array equals any string of the second (trimmed).
        /// </summary>
        public static bool AnyStringMatchesInArrays(string[] first, string[] second, bool ignoreCase)
        {
            if (first == null || second == null)
                return false;

            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return first.Any(a => a != null && second.Any(b => b != null && string.Equals(a.Trim(), b.Trim(), comparison)));
        }

        /// <summary>
        /// A log-friendly beginning of a possibly very large string, with its full length.
        /// </summary>
        public static string LargeStringDebugSnippet(string prefix, string content)
        {
            const int snippetLength = 500;
            if (content == null)
                return prefix + "[null]";

            if (content.Length <= snippetLength)
                return prefix + content;

            return prefix + content.Substring(0, snippetLength) + "...[" + content.Length + " chars]";
        }

        public static string DumpNameValueCollectionToString(NameValueCollection collection)
        {
            if (collection == null)
                return "";

            return string.Join(", ", collection.AllKeys.Select(key => key + "=" + collection[key]));
        }

        /// <summary>
        /// The cookies the container would send to the given URL, as "name=value; ...".
        /// </summary>
        public static string DumpCookieContainerToString(CookieContainer cookieContainer, string url)
        {
            if (cookieContainer == null || string.IsNullOrEmpty(url))
                return "";

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return "";

            return string.Join("; ", cookieContainer.GetCookies(uri).Cast<Cookie>().Select(cookie => cookie.Name + "=" + cookie.Value));
        }

        public static string LoadFileIntoString(string filePath)
        {
            return File.ReadAllText(filePath);
        }

        /// <summary>
        /// "1 track", "3 tracks", "0 tracks".
        /// </summary>
        public static string MakePlural(this int count, string word)
        {
            return count + " " + (count == 1 ? word : word + "s");
        }

        #endregion

        #region Track titles and file names

        /// <summary>
        /// Removes the mix information from a title: bracketed parts such as "(Extended Mix)" or
        /// "[Dub]" and a dashed suffix such as " - Radio Edit".
        /// </summary>
        public static string RemoveMixFromTrackName(string title)
        {
            if (string.IsNullOrEmpty(title))
                return title ?? "";

            var stripped = BracketedMixRegex.Replace(title, "");
            stripped = DashedMixRegex.Replace(stripped, "");
            return Regex.Replace(stripped, @"\s{2,}", " ").Trim();
        }

        /// <summary>
        /// Removes a trailing "(Original Mix)", "[Original Mix]" or "- Original Mix" from a title,
        /// since the original mix is the track itself.
        /// </summary>
        public static string RemoveOriginalMixSuffixFromTrackTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
                return title;

            return OriginalMixSuffixRegex.Replace(title, "").Trim();
        }

        /// <summary>
        /// True when two tracks are mixes of the same track: same artist and the same title once
        /// the mix information is removed (ignoring case).
        /// </summary>
        public static bool TrackNamesWithoutMixMatch(DLL_Track first, DLL_Track second)
        {
            if (first == null || second == null)
                return false;

            return string.Equals((first.Artist ?? "").Trim(), (second.Artist ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(RemoveMixFromTrackName(first.Title), RemoveMixFromTrackName(second.Title), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The identity of a track in the lists and on screen: its duplicate comparison key.
        /// </summary>
        public static string GetTrackID(DLL_Track track)
        {
            return TrackComparisonManager.BuildComparisonTrackKey(track);
        }

        /// <summary>
        /// The file name (without extension) a track's cover art is cached under: "Artist - Title"
        /// with characters that are unsafe in file names replaced.
        /// </summary>
        public static string MakeCoverArtFilename(DLL_Track track)
        {
            var name = (track.Artist ?? "") + " - " + (track.Title ?? "");
            var safe = new StringBuilder(name.Length);
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var c in name)
            {
                safe.Append(invalid.Contains(c) || c == '.' ? '_' : c);
            }
            return safe.ToString().Trim();
        }

        /// <summary>
        /// Replaces characters that are not allowed in a file name. The directory part of a full
        /// path is kept as it is.
        /// </summary>
        public static string MakeFilepathSafe(string filepath)
        {
            if (string.IsNullOrEmpty(filepath))
                return filepath;

            var separatorIndex = filepath.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            var directory = separatorIndex >= 0 ? filepath.Substring(0, separatorIndex + 1) : "";
            var fileName = filepath.Substring(separatorIndex + 1);

            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            var safe = new StringBuilder(fileName.Length);
            foreach (var c in fileName)
            {
                safe.Append(invalid.Contains(c) ? '_' : c);
            }
            return directory + safe;
        }

        /// <summary>
        /// "C:\dir\file.db" becomes "C:\dir\file_20180815-143000.db".
        /// </summary>
        public static string AppendTimeStampToFileName(string filepath)
        {
            var directory = Path.GetDirectoryName(filepath) ?? "";
            var name = Path.GetFileNameWithoutExtension(filepath);
            var extension = Path.GetExtension(filepath);
            return Path.Combine(directory, name + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + extension);
        }

        #endregion
    }
}
