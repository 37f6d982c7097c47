using System.Windows.Forms;
using Microsoft.Win32;

namespace Sollavan.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.8.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Root URL of the product's REST API (App.config); a local run points it at the stand-in server.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.sollavan.example/api")]
        public string RestServiceRootUrl {
            get {
                return ((string)(this["RestServiceRootUrl"]));
            }
        }
        
        /// <summary>
        /// The update check's file naming the latest version.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://static.musicservice.example/software/windows/latest.txt")]
        public string LatestVersionUrl {
            get {
                return ((string)(this["LatestVersionUrl"]));
            }
        }
        
        /// <summary>
        /// The update check's installer download.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://static.musicservice.example/software/windows/full/Trackhunter.exe")]
        public string LatestPackageUrl {
            get {
                return ((string)(this["LatestPackageUrl"]));
            }
        }
        
        /// <summary>
        /// The exchange-rate feed, %COUNTRYCODE% standing for the base currency.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://%COUNTRYCODE%.fxexchangerate.com/rss.xml")]
        public string ExchangeRateFeedUrl {
            get {
                return ((string)(this["ExchangeRateFeedUrl"]));
            }
        }
    }
}
