using System;
using System.IO;
using APICommon.Common;

namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// Common work of the third-party account managers.
    /// </summary>
    public abstract class BaseAPIManager
    {
        private static readonly log4net.ILog BaseLogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Downloads the profile picture to the given file, replacing an older copy. Returns the
        /// file path, or null when there is no picture URL or the download fails.
        /// </summary>
        protected string CacheAvatar(WebClientWrapper.IWebClient webClient, string avatarUrl, string targetFilePath)
        {
            if (string.IsNullOrEmpty(avatarUrl) || string.IsNullOrEmpty(targetFilePath))
            {
                return null;
            }

            try
            {
                var directory = Path.GetDirectoryName(targetFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (File.Exists(targetFilePath))
                {
                    File.Delete(targetFilePath);
                }

                webClient.DownloadFile(avatarUrl, targetFilePath);
                return File.Exists(targetFilePath) ? targetFilePath : null;
            }
            catch (Exception ex)
            {
                BaseLogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed caching avatar from URL[" + avatarUrl + "]"));
                return null;
            }
        }
    }
}
