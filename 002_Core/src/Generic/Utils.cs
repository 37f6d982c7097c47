using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using APICommon.Common;
using log4net;

namespace Core.Generic
{
    /// <summary>
    /// General helpers of Core: XML files, directories, URLs and query strings, random strings,
    /// track genres and formats. The application report and fix requests are in another part of
    /// this class.
    /// </summary>
    public static partial class Utils
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Extensions cover art may have been saved under, in the order they are looked for.
        /// </summary>
        private static readonly string[] CoverArtExtensions = { "jpg", "jpeg", "png", "gif", "bmp", "webp" };

        private const string RandomStringCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        #region XML files

        /// <summary>
        /// Reads an object written by SaveClass. Returns default (null for classes) when the file
        /// is missing or cannot be read.
        /// </summary>
        public static T LoadClass<T>(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return default(T);
            }

            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed loading [" + typeof(T).Name + "] from [" + filePath + "]", false));
                return default(T);
            }
        }

        /// <summary>
        /// Writes the object to the file as XML, replacing the file. Returns false on failure.
        /// </summary>
        public static bool SaveClass<T>(T objectToSave, string filePath)
        {
            try
            {
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !EnsureDirectoryExists(directory))
                {
                    return false;
                }

                // Written to a temporary file first, so a failed write leaves the old file intact.
                var tempPath = filePath + ".tmp";
                using (var stream = File.Create(tempPath))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, objectToSave);
                }
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                File.Move(tempPath, filePath);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed saving [" + typeof(T).Name + "] to [" + filePath + "]", false));
                return false;
            }
        }

        #endregion

        #region Files and directories

        /// <summary>
        /// Creates the directory when it does not exist. Returns false when it cannot be created.
        /// </summary>
        public static bool EnsureDirectoryExists(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                return false;
            }

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating directory [" + directoryPath + "]", false));
                return false;
            }
        }

        /// <summary>
        /// Looks for cover art saved under the given path (without extension) with any of the
        /// usual image extensions. Returns the file found, or null.
        /// </summary>
        public static string FindCoverArtFileUsingDifferentExtentions(string filePathWithoutExtension)
        {
            if (string.IsNullOrEmpty(filePathWithoutExtension))
            {
                return null;
            }

            foreach (var extension in CoverArtExtensions)
            {
                var candidate = filePathWithoutExtension + "." + extension;
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        #endregion

        #region URLs and query strings

        public static string URLEncode(string text)
        {
            return StringHelper.URLEncode(text);
        }

        public static string URLDecode(string text)
        {
            return StringHelper.URLDecode(text);
        }

        /// <summary>
        /// The parts of a URL, or null when it cannot be read.
        /// </summary>
        public static URLStructure GetStructureFromURL(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            try
            {
                return new URLStructure(url);
            }
            catch (Exception ex)
            {
                LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed reading URL [" + url + "]", false));
                return null;
            }
        }

        /// <summary>
        /// Splits "a=1&amp;b=2" (a leading "?" or "#" is ignored, and of a whole URL only the query
        /// and fragment are read) into names and values. Values are left as they are unless
        /// urlDecode is set.
        /// </summary>
        public static NameValueCollection ParseQueryString(string queryString, bool urlDecode = false)
        {
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(queryString))
            {
                return result;
            }
            // A whole URL (the web dialog hands over the page it reached) is read from its query
            // and fragment.
            if (System.Text.RegularExpressions.Regex.IsMatch(queryString, "^[A-Za-z][A-Za-z0-9+.-]*://"))
            {
                var start = queryString.IndexOfAny(new[] { '?', '#' });
                queryString = start < 0 ? "" : queryString.Substring(start + 1).Replace('#', '&');
            }

            foreach (var pair in queryString.TrimStart('?', '#').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equalsIndex = pair.IndexOf('=');
                var name = equalsIndex >= 0 ? pair.Substring(0, equalsIndex) : pair;
                var value = equalsIndex >= 0 ? pair.Substring(equalsIndex + 1) : "";
                if (urlDecode)
                {
                    name = HttpUtility.UrlDecode(name);
                    value = HttpUtility.UrlDecode(value);
                }
                result.Add(name, value);
            }
            return result;
        }

        #endregion

        #region Misc

        /// <summary>
        /// A random string of letters and digits from a cryptographic source (used for OAuth state).
        /// </summary>
        public static string RandomString(int length)
        {
            var result = new StringBuilder(length);
            var buffer = new byte[4];
            using (var random = new RNGCryptoServiceProvider())
            {
                for (int i = 0; i < length; i++)
                {
                    random.GetBytes(buffer);
                    result.Append(RandomStringCharacters[(int)(BitConverter.ToUInt32(buffer, 0) % RandomStringCharacters.Length)]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Adds the genres the track does not have yet (compared ignoring case).
        /// </summary>
        public static void AddGenresToTrack(DLL_Track track, IEnumerable<string> genres)
        {
            if (track == null || genres == null)
            {
                return;
            }

            foreach (var genre in genres)
            {
                if (!string.IsNullOrWhiteSpace(genre) && !track.Genres.Any(g => string.Equals(g, genre, StringComparison.OrdinalIgnoreCase)))
                {
                    track.Genres.Add(genre);
                }
            }
        }

        /// <summary>
        /// Whether a price's format is of the wanted kind: mp3 for lossy, wav for lossless, and
        /// with includeStems also the matching stem format ("stem-lossy" / "stem-lossless").
        /// </summary>
        public static bool TrackFormatMatches(string format, bool lossless, bool includeStems)
        {
            if (string.IsNullOrEmpty(format))
            {
                return false;
            }

            var lowerFormat = format.ToLowerInvariant();
            if (lossless)
            {
                return lowerFormat.Contains("wav") || (includeStems && lowerFormat.Contains("stem-lossless"));
            }
            return lowerFormat.Contains("mp3") || (includeStems && lowerFormat.Contains("stem-lossy"));
        }

        /// <summary>
        /// Works out the .NET format of a numeric date such as "15-08-2018", "2018-08-15" or
        /// "08-15-2018" from its parts. Returns null when the order of day and month cannot be
        /// told (both 12 or less) or the string is not such a date.
        /// </summary>
        public static string GetFormatFromDateString(string dateString, string separator)
        {
            if (string.IsNullOrWhiteSpace(dateString) || string.IsNullOrEmpty(separator))
            {
                return null;
            }

            var parts = dateString.Trim().Split(new[] { separator }, StringSplitOptions.None);
            if (parts.Length != 3 || parts.Any(p => p.Length == 0 || !p.All(char.IsDigit)))
            {
                return null;
            }

            Func<string, string, string> pattern = (part, letter) => part.Length == 1 ? letter : new string(letter[0], part.Length);

            if (parts[0].Length == 4)
            {
                if (parts[1].Length > 2 || parts[2].Length > 2)
                {
                    return null;
                }

                // Year first is always followed by month then day.
                return "yyyy" + separator + pattern(parts[1], "M") + separator + pattern(parts[2], "d");
            }

            if ((parts[2].Length != 4 && parts[2].Length != 2) || parts[0].Length > 2 || parts[1].Length > 2)
            {
                return null;
            }

            var year = new string('y', parts[2].Length);
            var first = int.Parse(parts[0]);
            var second = int.Parse(parts[1]);
            if (first > 12 && second <= 12)
            {
                return pattern(parts[0], "d") + separator + pattern(parts[1], "M") + separator + year;
            }
            if (second > 12 && first <= 12)
            {
                return pattern(parts[0], "M") + separator + pattern(parts[1], "d") + separator + year;
            }
            return null;
        }

        #endregion
    }
}
