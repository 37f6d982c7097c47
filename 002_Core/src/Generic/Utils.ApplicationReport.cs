using System;
using System.IO;
using System.Linq;
using System.Text;
using APICommon.Common;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Generic
{
    /// <summary>
    /// Application reports (a text file with the user's description, the settings and the recent
    /// logs, sent to the product's API) and fix requests (a code the support team gave the user,
    /// answered by the API with the fix to apply).
    /// </summary>
    public static partial class Utils
    {
        private static readonly ILog ReportLogWriter = LogManager.GetLogger(typeof(Utils));

        /// <summary>
        /// How much of the end of each log file goes into a report.
        /// </summary>
        private const int MaxLogBytesPerFile = 256 * 1024;

        /// <summary>
        /// Settings that are secrets and never leave the machine in a report.
        /// </summary>
        private static readonly string[] SecretSettingNames = { "AccessKey", "ProxyPassword", "EmailLoginTempCode" };

        /// <summary>
        /// Writes a report file to the report location and returns its path, or null when it could
        /// not be written.
        /// </summary>
        /// <param name="exception">The failure being reported, null for a report the user asked for</param>
        /// <param name="reportName">Start of the file name</param>
        /// <param name="emailAddress">Where the user wants the answer sent</param>
        /// <param name="description">The user's description of the problem</param>
        /// <param name="settings">The app settings, written without their secrets</param>
        public static string CreateApplicationReport(Exception exception, string reportName, string emailAddress, string description, DLL_Settings settings)
        {
            try
            {
                var folder = string.IsNullOrEmpty(ConfigurationHelper.ApplicationReportLocation)
                    ? Path.GetTempPath()
                    : ConfigurationHelper.ApplicationReportLocation;
                Directory.CreateDirectory(folder);
                var filePath = Path.Combine(folder, string.Format("{0}_{1:yyyyMMdd_HHmmss}.txt", reportName, DateTime.Now));

                var report = new StringBuilder();
                report.AppendLine("Sollavan application report");
                report.AppendLine("Created: " + DateTime.Now.ToString("u"));
                report.AppendLine("Version: " + ApplicationLogic.GetCodeVersion());
                report.AppendLine("OS: " + Environment.OSVersion.VersionString);
                report.AppendLine("Email: " + emailAddress);
                report.AppendLine();
                report.AppendLine("== Description ==");
                report.AppendLine(description);
                if (exception != null)
                {
                    report.AppendLine();
                    report.AppendLine("== Exception ==");
                    report.AppendLine(exception.ToString());
                }

                report.AppendLine();
                report.AppendLine("== Settings ==");
                report.AppendLine(SettingsWithoutSecrets(settings));

                var logFolder = Path.Combine(ConfigurationHelper.sConfigurationPath, "logs");
                if (Directory.Exists(logFolder))
                {
                    foreach (var logFile in Directory.GetFiles(logFolder).OrderBy(f => f))
                    {
                        report.AppendLine();
                        report.AppendLine("== Log " + Path.GetFileName(logFile) + " ==");
                        report.AppendLine(ReadEndOfFile(logFile, MaxLogBytesPerFile));
                    }
                }

                File.WriteAllText(filePath, report.ToString(), Encoding.UTF8);
                ReportLogWriter.Info("Application report created [" + filePath + "]");
                return filePath;
            }
            catch (Exception ex)
            {
                ReportLogWriter.Error("Failed creating application report", ex);
                return null;
            }
        }

        /// <summary>
        /// Sends a report file made by CreateApplicationReport to the product's API. Throws when the
        /// file can't be read or the server can't be reached.
        /// </summary>
        public static SendCrashReportResult SendApplicationReport(string filePath)
        {
            var request = new ApplicationReportRequest
            {
                FileName = Path.GetFileName(filePath),
                Content = File.ReadAllText(filePath, Encoding.UTF8)
            };
            var response = ApiUtils.SendRestRequest<ApplicationReportRequest, OperationResponse>(
                ApiUtils.ApiUrl("/ApplicationReport"), "POST", request, true, false, 120);

            if (response == null)
            {
                return new SendCrashReportResult { Successful = false, Message = "Empty response from server" };
            }
            return new SendCrashReportResult { Successful = response.Success, Message = response.Message };
        }

        /// <summary>
        /// Asks the product's API for the fix that goes with a code. A failed call gives a result
        /// with Successful false.
        /// </summary>
        public static ApplicationFixResult SendApplicationFixRequest(string code)
        {
            try
            {
                var response = ApiUtils.SendRestRequest<ApplicationFixRequest, ApplicationFixResult>(
                    ApiUtils.ApiUrl("/ApplicationFix"), "POST", new ApplicationFixRequest { Code = code }, true, false, 60);
                return response ?? new ApplicationFixResult { Successful = false, Message = "Empty response from server" };
            }
            catch (Exception ex)
            {
                ReportLogWriter.Error("Failed requesting application fix [" + code + "]", ex);
                return new ApplicationFixResult { Successful = false, Message = ex.Message };
            }
        }

        private static string SettingsWithoutSecrets(DLL_Settings settings)
        {
            if (settings == null)
            {
                return "(none)";
            }
            try
            {
                var json = JObject.FromObject(settings);
                foreach (var name in SecretSettingNames)
                {
                    json.Remove(name);
                }
                return json.ToString(Formatting.Indented);
            }
            catch (Exception ex)
            {
                return "(settings could not be written: " + ex.Message + ")";
            }
        }

        private static string ReadEndOfFile(string path, int maxBytes)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var start = Math.Max(0, stream.Length - maxBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                return "(log could not be read: " + ex.Message + ")";
            }
        }

        public class ApplicationReportRequest
        {
            public string FileName { get; set; }
            public string Content { get; set; }
        }

        public class ApplicationFixRequest
        {
            public string Code { get; set; }
        }
    }

    /// <summary>
    /// The server's answer to a fix code: which fix to apply (FixCode) and its data (for fix 1, the
    /// address of a replacement database).
    /// </summary>
    public class ApplicationFixResult
    {
        public bool Successful { get; set; }

        public int FixCode { get; set; }

        public object Data { get; set; }

        public string Message { get; set; }
    }
}
