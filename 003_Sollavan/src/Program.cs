/*
 * Starts the application. It allows one instance only, sets a debug flag from the command line,
 * starts App Center crash reporting, installs handlers for uncaught exceptions and runs the main
 * form behind a splash screen. Unhandled exceptions are reported and the process exits with code
 * 1, except the missing-dependency case, which shows a message instead.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Core;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Sollavan
{
    static class Program
    {
        [STAThread]
        static void Main(string[] arguments)
        {
            bool createdNew;

            // Owns the named mutex from creation. createdNew is false if another process already
            // created it.
            Mutex mutex = new Mutex(true, "Sollavan", out createdNew);
            // The && short-circuits, so the file lock is tried only when the mutex is new. Both
            // must succeed for the app to start.
            createdNew = createdNew && InstanceFileLock.Acquire("Sollavan");

            if (!createdNew)
            {
                GUIHelper.ShowUnboundMessage("Sollavan problem", "Sollavan is already running",
                    MessageType.Exclamation, MessageButtons.Ok);
                return;
            }

            bool debugMode = false;
            // Only the first argument is checked, and ToLower makes "Debug" or "DEBUG" count too.
            if (arguments.Length > 0 && arguments[0].ToLower().Equals("debug"))
            {
                debugMode = true;
            }

            AppCenter.Start("YOUR-APPCENTER-APP-SECRET",
                typeof(Analytics), typeof(Crashes));

            // ThreadException catches exceptions on the UI thread; UnhandledException below
            // catches them from any thread. Both report the exception, then exit with code 1.
            Application.ThreadException += ApplicationThreadException;
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                HandleUncaughtException((Exception) args.ExceptionObject);
                Environment.Exit(1);
            };

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                SplashScreen.ShowScreen();
                Application.Run(new MainGUI(debugMode));
            }
            catch (Exception e)
            {
                // Closed first so the splash screen is not left showing during the message or the
                // exit.
                SplashScreen.CloseScreen();

                // NOTE: we get the 0x80040154 exception due to a missing windows media player .dll file. Better to catch
                // so that we can produce a friendly user message.
                if (e.Message.Contains("0x80040154"))
                {
                    GUIHelper.ShowMessage("Sollavan is missing a dependency",
                        "The most common reason for this is that Windows Media Player is not installed or may be corrupt." + 
                        "\n\nAt this time Sollavan on Windows needs Windows Media Player to be installed so please " +
                        "install Windows Media Player if you wish to use Sollavan.\n\n" +
                        "However, if Windows Media Player is installed and working correctly then please contact " +
                        "support@helpdesk.example and quote this error:\n\n" +
                        APICommon.Common.ErrorHandler.ExtractExceptionInfo(e, false) + "]",
                        MessageType.Error, MessageButtons.Ok);
                }
                else
                {
                    HandleUncaughtException(e);
                    Environment.Exit(1);
                }
            }

            // Keeps the mutex reachable until Main ends. Otherwise it could be collected while the
            // form runs, releasing the single-instance guard.
            GC.KeepAlive(mutex);
        }

        static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            HandleUncaughtException(e.Exception);
            Environment.Exit(1);
        }

        private static void HandleUncaughtException(Exception uncaughtException)
        {
            // Sends the exception to App Center Crashes. Every caller exits right after this.
            Crashes.TrackError(uncaughtException);
        }
    }
}
