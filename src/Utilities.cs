/*
 * Static helpers for the plugin. They lazily build shared services (logger, update manager,
 * locale) from settings in the plugin DLL's own .config file, keep per-user settings (first-run
 * flag, remembered wake-on-LAN devices, a warning flag) that are saved after every change, check
 * internet access, and start processes without throwing. Settings are read through the chain
 * DllPath, AppSettings, GetAppSetting, and the Logger, UpdateManager and Locale getters all depend
 * on it. Each cached field stays null until its getter first runs and is then reused for the rest
 * of the process.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using WDAppPlugin;
using ObsaVio.QuickViewPlugin.Properties;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// Misc/common methods used through the app
    /// </summary>
    static class Utilities
    {
        /// <summary>
        /// Caches behind the lazy getters below; a null value means the matching getter has not yet
        /// built the object, or failed to build it.
        /// </summary>
        private static string _DllPath = null;
        private static Version _Version = null;
        private static ILog _Logger = null;
        private static IUpdate _updateManagerInstance = null;
        private static ILocale _LocaleInstance;
        private static KeyValueConfigurationCollection _AppSettings;

        public static string PluginName
        {
            get
            {
                return "WD Access";
            }
        }

        public static string DllPath
        {
            get
            {
                if (_DllPath == null)
                {
                    // Location of the assembly that holds Utilities; AppSettings passes this path
                    // to OpenExeConfiguration, which opens the file named "<dll path>.config".
                    _DllPath = Assembly.GetAssembly(typeof(Utilities)).Location;
                }
                return _DllPath;
            }
        }

        public static Version Version
        {
            get
            {
                if (_Version == null)
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                    _Version = new Version(fileVersionInfo.FileVersion);
                }
                return _Version;
            }
        }

        /// <summary>
        /// Shared logger
        /// </summary>
        public static ILog Logger
        {
            get
            {
                if (_Logger == null)
                {
                    // Setup the text to insert the application name and the username.
                    NameValueCollection nvc = new NameValueCollection
                    {
                        {"AppName", Path.Combine(PluginName, System.Environment.UserName)},
                        {"LogType", GetAppSetting("LogType")},
                        {"LogFileName", PluginName + ".log"},
                        {"LogFileMaxSize", GetAppSetting("LogFileMaxSize")}
                    };
                    // GetAppSetting returns an empty string for missing keys, so an absent LogType
                    // or LogFileMaxSize reaches the factory as "". AppName becomes "WD
                    // Access\<user name>" on Windows.
                    _Logger = LogFactory.CreateLogger(nvc);
                }
                return _Logger;
            }
        }

        /// <summary>
        /// Shared UpdateManager
        /// </summary>
        public static IUpdate UpdateManager
        {
            get
            {
                if (_updateManagerInstance == null)
                {
                    _updateManagerInstance = UpdateFactory.CreateUpdate();
                    // UpgradeCode is added only once, when the instance is created, so later
                    // changes to the setting are not seen while the process runs.
                    _updateManagerInstance.PropertyBag.Add("UpgradeCode", GetAppSetting("UpgradeCode"));
                }
                return _updateManagerInstance;
            }
        }

        /// <summary>
        /// Looks up and returns the string from the locale file listed in the plugin .config file.
        /// </summary>
        public static string GetLocalizedString(string tuid)
        {
            // IsLastKeyFound describes the most recent lookup, so it must be checked right after
            // this call. A missing key is logged and then raised as MissingFieldException, and
            // callers must handle that.
            string append = Locale.LookupString(tuid, PluginName);
            if (!Locale.IsLastKeyFound)
            {
                Logger.LogError("Localization string not found. Key = " + tuid, "ObsaVio.QuickViewPlugin.Utilities.GetLocalizedString", null);
                throw new MissingFieldException();
            }
            return append;
        }

        public static string CultureName
        {
            get
            {
                return Locale.CultureName;
            }
        }
        public static string ThreeLetterCode
        {
            get
            {
                return Locale.ThreeLetterCode;
            }
        }

        private static ILocale Locale
        {
            get
            {
                if (_LocaleInstance == null)
                {
                    NameValueCollection nameValues = new NameValueCollection();
                    // The key is a relative path, plugin folder plus the Locale setting, for
                    // example "WD Access\<Locale value>". The plugin name is stored as its value.
                    string locale = Path.Combine(PluginName, GetAppSetting("Locale"));
                    nameValues.Add(locale, PluginName);
                    _LocaleInstance = LocaleFactory.CreateLocale(nameValues);
                }
                return _LocaleInstance;
            }
        }





        /// <summary>
        /// Read App.config settings.   Cannot use ConfigurationManager because plugin is not running as app.
        /// </summary>
        public static KeyValueConfigurationCollection AppSettings
        {
            get
            {
                if (_AppSettings == null)
                {
                    // Open the .config file of the plugin dll
                    Configuration config = ConfigurationManager.OpenExeConfiguration(DllPath);

                    // Get the AppSetting value.
                    if (config != null)
                    {
                        // If no configuration object is returned, _AppSettings stays null and the
                        // next read tries again; GetAppSetting then falls back to an empty string.
                        _AppSettings = config.AppSettings.Settings;
                    }
                }
                return _AppSettings;
            }
        }




        /// <summary>
        /// Read App.config setting as string
        /// </summary>
        public static string GetAppSetting(string key)
        {
            try
            {
                // A missing key makes the indexer return null, and a null AppSettings collection
                // throws too. Both cases end in the catch, so callers cannot tell a missing key
                // from an empty value.
                return AppSettings[key].Value;
            }
            catch
            {
                return string.Empty;
            }
        }





        /// <summary>
        /// Read App.config setting as timespan
        /// </summary>
        public static TimeSpan GetAppSettingAsTimeSpan(string key)
        {
            string timeValue = GetAppSetting(key);
            if (!String.IsNullOrEmpty(timeValue))
            {
                char[] delimiter = { ',' };
                // The expected format is "days,hours,minutes,seconds,milliseconds"; for example,
                // "0, 1, 30, 0, 0" gives 1 hour 30 minutes. Empty entries are dropped, so
                // "0,,1,30,0,0" still yields five items and is read as hours 1, minutes 30.
                string[] items = timeValue.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                if (items != null && items.Length == 5)
                {
                    // Convert.ToInt32 throws FormatException on a non-numeric part, and nothing
                    // here catches it, so the exception reaches the caller.
                    int days = Convert.ToInt32(items[0].Trim());
                    int hours = Convert.ToInt32(items[1].Trim());
                    int minutes = Convert.ToInt32(items[2].Trim());
                    int seconds = Convert.ToInt32(items[3].Trim());
                    int milliseconds = Convert.ToInt32(items[4].Trim());
                    return new TimeSpan(days, hours, minutes, seconds, milliseconds);
                }
            }
            // A missing value or a field count other than five gives TimeSpan.Zero. That is not
            // the same as the -1 ms "disabled" value from GetDisabledAsTimeSpan.
            return new TimeSpan();
        }




        /// <summary>
        /// Use disabled as timespan
        /// </summary>
        public static TimeSpan GetDisabledAsTimeSpan()
        {
            // Setting for disabled in milliseconds for timeout is -1
            return Timeout.InfiniteTimeSpan;
        }




        /// <summary>
        /// First time flag
        /// </summary>
        public static bool IsFirstTime
        {
            get
            {
                // Settings.Default holds the generated user settings, shared by every property
                // below.
                return Settings.Default.FirstRun;
            }
            set
            {
                Settings.Default.FirstRun = value;
                // Every assignment is written to storage at once, so setting the flag in a loop
                // saves it each time.
                Settings.Default.Save();
            }
        }




        /// <summary>
        /// Get remembered WakeOnLanDeviceList
        /// </summary>
        public static WakeOnLanDeviceList WakeOnLanDeviceList
        {
            get
            {
                return Settings.Default.RememberedDevices;
            }
        }




        /// <summary>
        /// Add wake on lan device
        /// </summary>
        public static bool AddWakeOnLanDevice(string friendlyName, string modelNumber, string macAddress, string serialNumber)
        {
            bool isAdded = false;
            // An unsupported model returns false without touching the remembered list. The list is
            // saved only when AddDevice reports a change.
            if (WakeOnLanDeviceType.IsSupported(modelNumber))
            {
                isAdded = Settings.Default.RememberedDevices.AddDevice(friendlyName, modelNumber, macAddress, serialNumber);
                if (isAdded)
                {
                    Settings.Default.Save();
                }
            }
            return isAdded;
        }




        /// <summary>
        /// Remove wake on lan device
        /// </summary>
        public static bool RemoveWakeOnLanDevice(string modelNumber, string macAddress, string serialNumber)
        {
            bool isRemoved = false;
            if (WakeOnLanDeviceType.IsSupported(modelNumber))
            {
                // Same pattern as adding: the model check comes first, and the settings are saved
                // only when RemoveDevice returns true.
                isRemoved = Settings.Default.RememberedDevices.RemoveDevice(modelNumber, macAddress, serialNumber);
                if (isRemoved)
                {
                    Settings.Default.Save();
                }
            }
            return isRemoved;
        }




        /// <summary>
        /// Is wake on lan exists
        /// </summary>
        public static bool IsWakeOnLanDeviceExists(string modelNumber, string macAddress, string serialNumber)
        {
            bool result = false;
            if (WakeOnLanDeviceType.IsSupported(modelNumber))
            {
                // A null result from FindDevice means the device is not remembered. Unsupported
                // models always report false, even if a matching entry exists.
                result = Settings.Default.RememberedDevices.FindDevice(modelNumber, macAddress, serialNumber) != null;
            }
            return result;
        }




        /// <summary>
        /// Hide notification remove warning flag
        /// </summary>
        public static bool HideNotificationRemoveWarning
        {
            get
            {
                return Settings.Default.HideNotificationRemoveWarning;
            }
            set
            {
                Settings.Default.HideNotificationRemoveWarning = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Test Internet Connection by sending http request to MS.
        /// </summary>
        public static bool TestInternetConnection()
        {
            bool result = false;
            // Only an HTTP 200 reply counts as connected; the body is not read.
            string url = "http://www.msftncsi.com/ncsi.txt";

            HttpStatusCode status = HttpStatusCode.Unused;
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpResponse = null;
            try
            {
                Uri uri = new Uri(url);
                httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                // This timeout limits the GetResponse call, so the method can block the calling
                // thread for up to 30 seconds.
                httpWebRequest.Timeout = 30000; //milliseconds, 30 seconds
                // For error status codes such as 404 or 500, GetResponse throws WebException
                // instead of returning. Those cases, like DNS or timeout failures, are logged in
                // the catch and return false.
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                status = httpResponse.StatusCode;
                if (status == HttpStatusCode.OK)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogError("Threw exception, HTTP request failed: " + url, "ObsaVio.QuickViewPlugin.TestInternetConnection", ex);
            }
            finally
            {
                if (httpResponse != null)
                {
                    // Closing the response releases the connection. A null response means the
                    // request failed before any reply arrived.
                    httpResponse.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Test launching Process without throwing exception.
        /// </summary>
        public static Process LaunchProcess(string path)
        {
            Process process;
            try
            {
                // Process.Start returns null when no new process is started. Failures such as a
                // missing file are caught and also give null, so callers must check for null and
                // cannot tell the two cases apart.
                process = Process.Start(path);
            }
            catch
            {
                return null;
            }
            return process;
        }

    }
}
