using log4net;

namespace Core.Analytics
{
    /// <summary>
    /// Stand-in for the outside analytics service's client: that service can't be reached from
    /// here, so events and screen views are recorded locally in the log (logger Core.Analytics.AppClient)
    /// with the identification given to Initialise. Nothing goes over the network.
    /// </summary>
    public static class AppClient
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static bool _initialised;
        private static string _identification = string.Empty;

        public static void Initialise(string appVersion, string applicationInstanceId, long profileId, string platformIdentifier, string osVersion)
        {
            _identification = string.Format("AppVersion[{0}] AppId[{1}] ProfileId[{2}] Platform[{3}] OS[{4}]",
                appVersion, applicationInstanceId, profileId, platformIdentifier, osVersion);
            _initialised = true;
            LogWriter.Info("Analytics session started " + _identification);
        }

        public static void SendEvent(Event analyticsEvent, string label = null)
        {
            Record("Event[" + analyticsEvent + "]" + (label != null ? " Label[" + label + "]" : ""));
        }

        public static void SendEventWithValue(Event analyticsEvent, long value)
        {
            Record("Event[" + analyticsEvent + "] Value[" + value + "]");
        }

        public static void ViewScreen(Screen screen)
        {
            Record("Screen[" + screen + "]");
        }

        /// <summary>
        /// Before Initialise (analytics suppressed) nothing is recorded.
        /// </summary>
        private static void Record(string entry)
        {
            if (!_initialised)
            {
                return;
            }
            LogWriter.Info("Analytics " + entry + " " + _identification);
        }
    }
}
