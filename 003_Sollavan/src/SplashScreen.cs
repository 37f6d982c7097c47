/*
 * Shows a borderless start-up window on a dedicated STA background thread, so it keeps painting
 * while the calling thread is busy. ShowScreen starts that thread once and blocks for up to 5
 * seconds until the window has been shown. RunSplash builds the form and publishes it and its
 * status label under a shared lock, where UpdateStatus and CloseScreen pick them up. Those two
 * only take a snapshot of the form under the lock, then post their work to the splash thread, and
 * do nothing while no form is published.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Sollavan
{
    /// <summary>
    /// The start-up splash: a small window on its own UI thread, so it stays responsive while
    /// MainGUI's constructor loads. UpdateStatus shows the load step; CloseScreen may be called any
    /// number of times, and before ShowScreen.
    /// </summary>
    public static class SplashScreen
    {
        /// <summary>
        /// Guards _form, _statusLabel and _thread, which the caller's thread and the splash thread
        /// both touch.
        /// </summary>
        private static readonly object _lock = new object();
        private static Form _form;
        private static Label _statusLabel;
        private static Thread _thread;
        /// <summary>
        /// Signalled when the form is first shown, or when its message loop ends, and this releases
        /// ShowScreen's wait.
        /// </summary>
        private static ManualResetEvent _shown;

        public static void ShowScreen()
        {
            lock (_lock)
            {
                // A second call while a splash thread exists returns at once, without waiting for
                // the window.
                if (_thread != null)
                {
                    return;
                }
                _shown = new ManualResetEvent(false);
                // As a background thread, it does not keep the process alive if the splash is
                // never closed.
                _thread = new Thread(RunSplash) { IsBackground = true, Name = "SplashScreen" };
                // Windows Forms needs a single-threaded apartment on any thread that runs a
                // message loop.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }
            // Waits outside the lock, because RunSplash must take the same lock to publish the
            // form before it is shown.
            _shown.WaitOne(5000);
        }

        public static void UpdateStatus(string status)
        {
            Form form;
            lock (_lock)
            {
                form = _form;
            }
            RunOnSplashThread(form, () => _statusLabel.Text = status);
        }

        public static void CloseScreen()
        {
            Form form;
            lock (_lock)
            {
                form = _form;
                // Clearing _form and _thread lets later UpdateStatus calls fall through as no-ops,
                // and lets ShowScreen start a fresh splash.
                _form = null;
                _thread = null;
            }
            // Close runs on the splash thread, which ends Application.Run there and lets the
            // thread finish.
            RunOnSplashThread(form, () => form.Close());
        }

        /// <summary>
        /// BeginInvoke posts the action without waiting for it, so the caller never blocks on the
        /// splash thread. Any exception, such as a window already torn down, is swallowed.
        /// </summary>
        private static void RunOnSplashThread(Form form, Action action)
        {
            if (form == null)
            {
                return;
            }
            try
            {
                if (form.InvokeRequired)
                {
                    form.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (Exception)
            {
                // The splash window may already be gone; there is nothing left to show.
            }
        }

        private static void RunSplash()
        {
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(360, 120),
                BackColor = Color.White,
                ShowInTaskbar = false,
                TopMost = true,
                Text = "Sollavan"
            };
            var title = new Label
            {
                Text = "Sollavan",
                Font = new Font(FontFamily.GenericSansSerif, 18F, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 60,
                TextAlign = ContentAlignment.MiddleCenter
            };
            var status = new Label
            {
                Text = "Starting..",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Docking is laid out from the last-added control backwards. The title therefore takes
            // the top 60 pixels first, and the status label fills what is left.
            form.Controls.Add(status);
            form.Controls.Add(title);
            form.Shown += (sender, args) => _shown.Set();
            // Published only after the controls exist, so UpdateStatus never sees a form without
            // its label.
            lock (_lock)
            {
                _form = form;
                _statusLabel = status;
            }
            Application.Run(form);
            // Also releases ShowScreen if the loop ends before Shown ever fired.
            _shown.Set();
        }
    }
}
