using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using log4net;

namespace Core
{
    /// <summary>
    /// Checks the latest-version file (IEnvironmentSettings.LatestVersionUrl: a text file whose
    /// first line is the newest version, e.g. "1.4.2.0") against this build's version, and installs
    /// the package downloaded from LatestPackageUrl.
    /// </summary>
    public class UpdateManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const int VersionCheckTimeoutMilliseconds = 30000;

        private readonly ConfigurationHelper _configHelper;
        private readonly IEnvironmentSettings _envSettings;
        private bool _versionChecked;
        private bool _updateAvailable;

        /// <summary>
        /// Where the update package is downloaded from.
        /// </summary>
        public static string PackageUrl { get; private set; }

        /// <summary>
        /// Where the package is saved to, set by PrepareUpdate.
        /// </summary>
        public string UpdateTargetFileSystemPath { get; private set; }

        /// <summary>
        /// Newest version named by the latest-version file, once checked.
        /// </summary>
        public Version LatestVersion { get; private set; }

        public UpdateManager(ConfigurationHelper configHelper, IEnvironmentSettings envSettings)
        {
            _configHelper = configHelper;
            _envSettings = envSettings;
            PackageUrl = envSettings.LatestPackageUrl;
        }

        public bool IsVersionChecked()
        {
            return _versionChecked;
        }

        /// <summary>
        /// Reads the latest-version file once and compares it with this build. Throws when the file
        /// can't be read or holds no version, leaving the check to be done again.
        /// </summary>
        public bool UpdateIsAvailable()
        {
            if (_versionChecked)
            {
                return _updateAvailable;
            }

            string versionText;
            var request = (HttpWebRequest)WebRequest.Create(_envSettings.LatestVersionUrl);
            request.Timeout = VersionCheckTimeoutMilliseconds;
            request.ReadWriteTimeout = VersionCheckTimeoutMilliseconds;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                versionText = reader.ReadToEnd();
            }

            var firstLine = (versionText ?? string.Empty).Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Version latest;
            if (firstLine.Length == 0 || !Version.TryParse(firstLine[0].Trim(), out latest))
            {
                throw new InvalidDataException("Latest version file [" + _envSettings.LatestVersionUrl + "] holds no version");
            }

            LatestVersion = latest;
            var current = ApplicationLogic.GetCodeVersion();
            _updateAvailable = latest > current;
            _versionChecked = true;
            LogWriter.Info(string.Format("Version check Current[{0}] Latest[{1}] UpdateAvailable[{2}]", current, latest, _updateAvailable));
            return _updateAvailable;
        }

        /// <summary>
        /// A save location is valid when it is a full file path whose folder exists.
        /// </summary>
        public bool IsUpdateSaveLocationValid(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            try
            {
                if (!Path.IsPathRooted(path) || string.IsNullOrEmpty(Path.GetFileName(path)))
                {
                    return false;
                }
                var directory = Path.GetDirectoryName(path);
                return !string.IsNullOrEmpty(directory) && Directory.Exists(directory);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public void PrepareUpdate(string pathToSaveUpdate)
        {
            var directory = Path.GetDirectoryName(pathToSaveUpdate);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            UpdateTargetFileSystemPath = pathToSaveUpdate;
        }

        /// <summary>
        /// Starts the downloaded package. Returns an error message for the user, or null when the
        /// installer was started.
        /// </summary>
        public string InstallUpdate()
        {
            if (string.IsNullOrEmpty(UpdateTargetFileSystemPath) || !File.Exists(UpdateTargetFileSystemPath))
            {
                LogWriter.Error("Update package not found [" + UpdateTargetFileSystemPath + "]");
                return "The update could not be installed because the downloaded file was not found, please download it from the website.";
            }

            var fileInfo = new FileInfo(UpdateTargetFileSystemPath);
            if (fileInfo.Length == 0)
            {
                LogWriter.Error("Update package is empty [" + UpdateTargetFileSystemPath + "]");
                return "The update could not be installed because the download was incomplete, please try again.";
            }

            try
            {
                LogWriter.Info("Starting update installer [" + UpdateTargetFileSystemPath + "]");
                Process.Start(new ProcessStartInfo(UpdateTargetFileSystemPath) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed starting update installer [" + UpdateTargetFileSystemPath + "]", ex);
                return "The update could not be started: " + ex.Message;
            }
        }
    }
}
