using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// ContentFetcher's cache of downloaded pages: one file per URL in the "Cache" folder under
    /// the application path, valid for a fixed number of seconds after it was written, so
    /// repeated requests within one job are fetched once.
    /// </summary>
    public class DataCache
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _cacheDirectory;
        private readonly TimeSpan _lifetime;

        /// <param name="appPath">Directory the cache folder is made in</param>
        /// <param name="lifetimeSeconds">How long an entry stays valid, in seconds</param>
        public DataCache(string appPath, int lifetimeSeconds)
        {
            _cacheDirectory = Path.Combine(appPath, "Cache");
            _lifetime = TimeSpan.FromSeconds(lifetimeSeconds);
        }

        /// <summary>
        /// The content cached for the URL, or null when there is none or it has expired (an
        /// expired entry is deleted).
        /// </summary>
        public string GetCachedData(string url)
        {
            var filePath = GetCacheFilePath(url);
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }

                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(filePath) > _lifetime)
                {
                    File.Delete(filePath);
                    return null;
                }

                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed reading cache for URL[" + url + "]", false));
                return null;
            }
        }

        /// <summary>
        /// Stores the content for the URL, replacing an older entry.
        /// </summary>
        public void PutCachedData(string url, string content)
        {
            if (content == null)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(_cacheDirectory);
                File.WriteAllText(GetCacheFilePath(url), content, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed writing cache for URL[" + url + "]", false));
            }
        }

        private string GetCacheFilePath(string url)
        {
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(url ?? ""));
                var name = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    name.Append(b.ToString("x2"));
                }
                return Path.Combine(_cacheDirectory, name + ".cache");
            }
        }
    }
}
