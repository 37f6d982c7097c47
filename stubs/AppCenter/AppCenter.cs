// Stand-in for the Microsoft.AppCenter SDK (Microsoft.AppCenter, .Analytics, .Crashes), which is
// not served here. Start records which services were asked for; TrackError and TrackEvent write
// their records to a local file (appcenter.log in the temp folder) instead of sending them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// The services passed to Start; empty until Start is called.
        /// </summary>
        public static IList<Type> StartedServices { get; private set; } = new List<Type>();

        /// <summary>
        /// The local file every record is appended to.
        /// </summary>
        public static string LogFilePath { get; set; } = Path.Combine(Path.GetTempPath(), "appcenter.log");

        public static void Start(string appSecret, params Type[] services)
        {
            StartedServices = new List<Type>(services);
            Record("Start", string.Join(",", services.Select(s => s.Name)));
        }

        internal static void Record(string kind, string text)
        {
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(LogFilePath,
                        string.Format("{0:u} {1} {2}{3}", DateTime.UtcNow, kind, text, Environment.NewLine));
                }
            }
            catch (Exception)
            {
                // Recording must never bring down the caller, which is often an error handler.
            }
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            AppCenter.Record("Event", name + (properties == null ? "" : " " +
                string.Join(";", properties.Select(p => p.Key + "=" + p.Value))));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            AppCenter.Record("Error", exception == null ? "(null)" : exception.ToString());
        }
    }
}
