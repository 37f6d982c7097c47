/*
 * Hosts a fixed-size dialog around an embedded Internet Explorer browser control. The control
 * loads the page described by a WebDialogSpec, and the form hands each navigated URL to
 * ApplicationLogic. Construction first writes a per-executable browser emulation value under the
 * current user's registry hive, then builds the form, sizes it by action, and subscribes to the
 * browser's closing event. On Load the form takes its title from the spec and navigates with the
 * spec's URL, target frame, post data and headers. After each navigation the dialog closes if the
 * controller reports the result as handled, a redirect URL is reached, or a page closes its own
 * window.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ComponentModel;
using Core;
using Core.WebDialog;

namespace Sollavan
{
	public class WindowClosingEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the text given to the constructor, which GetInfo returns unchanged;
		/// ExtendedWebBrowser always passes "Window is closing".
		/// </summary>
		private string EventInfo;
		public WindowClosingEventArgs(string Text)
		{
			this.EventInfo = Text;
		}
		public string GetInfo()
		{
			return this.EventInfo;
		}
	}

	public class ExtendedWebBrowser : WebBrowser
	{
		public delegate void WindowClosingEventHandler(object source, WindowClosingEventArgs e);
		public event WindowClosingEventHandler WindowClosing;

		//Browser messages are recieved in WndProc
		//The constants for the messages are in the private section

		private const int WM_PARENTNOTIFY = 528;
		private const int WM_DESTROY = 0x0002;
		//Override the WndProc method  in the WebBrowser class

		protected override void WndProc(ref Message m)
		{
			// A WM_PARENTNOTIFY whose WParam equals WM_DESTROY reports that a child window is
			// being destroyed; that raises WindowClosing, which WebDialogGUI uses to close itself.
			if (m.Msg == WM_PARENTNOTIFY)
			{
				if (!DesignMode)
				{
					//Check the Wparam to see if the window has closed.
					if (m.WParam.ToInt32() == WM_DESTROY)
					{
						if (WindowClosing != null)
						{
							WindowClosing(this, new WindowClosingEventArgs("Window is closing"));
						}
					}
				}
				// Every WM_PARENTNOTIFY goes to DefWndProc rather than base.WndProc, whether or
				// not the event was raised; all other messages take the normal path.
				DefWndProc(ref m);
			}
			else
			{
				base.WndProc(ref m);
			}
		}

		//gain access to the underlying ActiveX web browser, allowing to overcome the 
		//hard coded defaults. This allows access to all ActiveX events, features, etc.
		public SHDocVw.WebBrowser ActiveXBrowser
		{
			// If ActiveXInstance is null, the cast yields null rather than throwing.
			get { return (SHDocVw.WebBrowser)ActiveXInstance; }
		}
	}

	public class WebDialogGUI : Form
	{
		private readonly ApplicationLogic _applicationController;
		private readonly WebDialogSpec _dialogSpec;
		private IContainer components;
		private ExtendedWebBrowser webBrowser;

		// stop script errors weirdness
		private void SetBrowserFeatureControlKey(string feature, string appName, uint value)
		{
			// CreateSubKey opens the key if it exists and creates it otherwise, so repeated runs
			// overwrite the same DWORD value named after the executable.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
				String.Concat(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\", feature),
				RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				if (key != null)
				{
					key.SetValue(appName, value, RegistryValueKind.DWord);
				}
			}
		}
		private void SetBrowserFeatureControl()
		{
			// make the web browser control emulate the installed Internet Explorer version
			// get the name of this executable
			string appName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

			// Bail out if we are runnning from inside VS.
			if (String.Compare(appName, "devenv.exe", StringComparison.OrdinalIgnoreCase) == 0
				|| String.Compare(appName, "XDesProc.exe", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return;
			}
			// The value is keyed by executable file name only, so any program with the same file
			// name shares it.
			SetBrowserFeatureControlKey("FEATURE_BROWSER_EMULATION", appName, GetBrowserEmulationMode());
		}

		// determine the correct MSIE version to emulate
		private static UInt32 GetBrowserEmulationMode()
		{
			// Starts at 7, which is kept when the Internet Explorer key cannot be opened, giving
			// mode 7000.
			int browserVersion = 7;
			using (RegistryKey ieKey = Registry.LocalMachine.OpenSubKey(
				@"SOFTWARE\Microsoft\Internet Explorer",
				RegistryKeyPermissionCheck.ReadSubTree,
				System.Security.AccessControl.RegistryRights.QueryValues))
			{
				if (ieKey != null)
				{
					object version = ieKey.GetValue("svcVersion");
					// svcVersion is tried first and Version only as a fallback; with neither value
					// present, the constructor fails with an ApplicationException.
					if (version == null)
					{
						version = ieKey.GetValue("Version");
						if (version == null)
							throw new ApplicationException("Microsoft Internet Explorer is required!");
					}
					// Only the major part is parsed: "11.0.9600" yields 11, which matches no case,
					// so the default 11000 stands. A non-numeric major part makes TryParse set 0,
					// which also ends at 11000.
					int.TryParse(version.ToString().Split('.')[0], out browserVersion);
				}
			}

			UInt32 mode = 11000; // Internet Explorer 11 default to edge mode

			switch (browserVersion)
			{
				case 7:
					mode = 7000; // Standards / InternetExplorer 7
					break;
				case 8:
					mode = 8000;
					break;
				case 9:
					mode = 9000;
					break;
				case 10:
					mode = 10000;
					break;
			}

			return mode;
		}

		public WebDialogGUI(ApplicationLogic applicationController, WebDialogSpec spec)
		{
			_dialogSpec = spec;
			// Called before InitializeComponent, so the emulation value is written before the
			// browser control is created.
			SetBrowserFeatureControl();
			InitializeComponent();
			
			// Set the form size based on the action requested
			switch (_dialogSpec.Action)
			{
				// Actions not listed here, such as the Facebook ones, keep the 723 by 351 client
				// size set in InitializeComponent.
				case WebDialogActions.SendFeedback:
					// set the size
					this.Size = new Size(700, 403);
					break;
				case WebDialogActions.StandardForm:
					// set the size
					this.Size = new Size(600, 392);
					break;
				case WebDialogActions.SpotifyLogin:
					// set the size
					this.Size = new Size(640, 750);
					break;
				case WebDialogActions.AppleIdLogin:
					// set the size
					this.Size = new Size(690, 720);
					break;
			}

			_applicationController = applicationController;
			// Subscribed only after InitializeComponent has created webBrowser.
			webBrowser.WindowClosing += new ExtendedWebBrowser.WindowClosingEventHandler(this.WebBrowserWindowClosing);
		}

		private void WebBrowserWindowClosing(object source, WindowClosingEventArgs e)
		{
			Close();
		}

		private void FacebookLoginGUILoad(object sender, EventArgs e)
		{
			this.Text = _dialogSpec.Title;
			// Runs on the form's Load event, so navigation starts only when the form loads.
			NavigateBrowser(_dialogSpec.URL, _dialogSpec.TargetFrame, _dialogSpec.PostData, _dialogSpec.Headers);
		}

		private void NavigateBrowser(string url, string targetFrameName, string postData, string additionalHeaders)
		{
			// Post data is sent as UTF-8 bytes; a null string passes null, so the request carries
			// no post data.
			webBrowser.Navigate(url, targetFrameName, (postData == null) ? null : Encoding.UTF8.GetBytes(postData), additionalHeaders);
		}

		private void WebBrowserNavigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			// The document text is read for every action, though only the Spotify and Apple ID
			// cases pass it on.
			var urlString = e.Url.ToString();
			var documentText = webBrowser.DocumentText;
			switch (_dialogSpec.Action)
			{
				case WebDialogActions.FacebookLogin:
					// A cancel URL closes the dialog at once. Otherwise the URL goes to
					// LoginToFacebook, and reaching FacebookManager.RedirectUrl also closes the
					// dialog whether or not the login call returned true.
					if (_applicationController.URLIsFacebookCancelLoginUrl(urlString))
					{
						Close();
						break;
					}
					else if (_applicationController.LoginToFacebook(urlString))
					{
						Close();
					}
					if (urlString.StartsWith(FacebookManager.RedirectUrl))
					{
						Close();
					}
					break;
				case WebDialogActions.FacebookLogout:
					if (_applicationController.PerformFacebookDisconnect(urlString))
					{
						Close();
					}
					break;
				case WebDialogActions.FacebookShare:
					if (urlString.StartsWith(FacebookManager.RedirectUrl))
					{
						Close();
					}
					break;
				case WebDialogActions.SpotifyLogin:
					// The controller reads the result from the URL and page text; while Processed
					// is false the dialog stays open, so later navigations are checked again.
					if (_applicationController.ProcessSpotifyAuthorisationResult(urlString, documentText).Processed)
					{
						Close();
					}
					break;
				case WebDialogActions.AppleIdLogin:
					if (_applicationController.ProcessAppleIdAuthorisationResult(urlString, documentText).Processed)
					{
						Close();
					}
					break;
				// This case never closes the dialog. The phrase check ignores case through
				// ToLower, and NewFeedbackSent is called on every navigation whose page contains
				// the phrase.
				case WebDialogActions.SendFeedback:
				{
					// Check page for 'thank you' phrase to indicate completion
					if (webBrowser.Document != null && webBrowser.DocumentText.ToLower().Contains("thank you"))
					{
						_applicationController.NewFeedbackSent();
					}
					break;
				}
				default:
					break;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The browser fills the form, suppresses script error dialogs and hides scroll bars; the
		/// browser's Navigated handler and the form's Load handler are wired here.
		/// </summary>
		private void InitializeComponent()
		{
			this.webBrowser = new Sollavan.ExtendedWebBrowser();
			this.SuspendLayout();
			// 
			// webBrowser
			// 
			this.webBrowser.AllowWebBrowserDrop = false;
			this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser.Location = new System.Drawing.Point(0, 0);
			this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser.Name = "webBrowser";
			this.webBrowser.ScriptErrorsSuppressed = true;
			this.webBrowser.ScrollBarsEnabled = false;
			this.webBrowser.Size = new System.Drawing.Size(723, 351);
			this.webBrowser.TabIndex = 0;
			this.webBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.WebBrowserNavigated);
			// 
			// WebDialogGUI
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(723, 351);
			this.Controls.Add(this.webBrowser);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WebDialogGUI";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Load += new System.EventHandler(this.FacebookLoginGUILoad);
			this.ResumeLayout(false);
		}
	}
}
