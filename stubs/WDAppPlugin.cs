// Stand-in for the tray host's plug-in support library: the file logger, the locale strings, the software update
// service (which reads its feed from the file named by QV_UPDATE_FEED) and the shared plug-in types.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace WDAppPlugin
{
    public enum BalloonTipIcon { None, Info, Warning, Error }

    public interface IPropertyBag
    {
        Dictionary<string, string> PropertyBag { get; }
    }

    public interface ILog
    {
        void Log(string message, string location, Exception exception = null, int level = 0);
        void LogWarning(string message, string location);
        void LogError(string message, string location, Exception exception = null);
    }

    public static class LogFactory
    {
        /// <summary>
        /// Writes to LogFileName in the folder AppName under the user's local application data; LogType "None" writes
        /// nothing, and a file past LogFileMaxSize bytes is moved aside to LogFileName.old.
        /// </summary>
        public static ILog CreateLogger(NameValueCollection settings)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), settings["AppName"]);
            long maxSize;
            long.TryParse(settings["LogFileMaxSize"], out maxSize);
            bool enabled = String.Compare(settings["LogType"], "None", true) != 0;
            return new FileLog(Path.Combine(folder, settings["LogFileName"]), maxSize, enabled);
        }

        private class FileLog : ILog
        {
            private readonly string _Path;
            private readonly long _MaxSize;
            private readonly bool _Enabled;

            public FileLog(string path, long maxSize, bool enabled)
            {
                _Path = path;
                _MaxSize = maxSize;
                _Enabled = enabled;
            }

            public void Log(string message, string location, Exception exception = null, int level = 0)
            {
                Write("INFO" + (level == 0 ? "" : level.ToString()), message, location, exception);
            }

            public void LogWarning(string message, string location)
            {
                Write("WARNING", message, location, null);
            }

            public void LogError(string message, string location, Exception exception = null)
            {
                Write("ERROR", message, location, exception);
            }

            private void Write(string kind, string message, string location, Exception exception)
            {
                if (!_Enabled)
                {
                    return;
                }
                string line = String.Format("{0:o} {1} {2}: {3}{4}{5}", DateTime.Now, kind, location, message,
                    exception == null ? "" : " ", exception) + Environment.NewLine;
                lock (this)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_Path));
                    if (_MaxSize > 0 && File.Exists(_Path) && new FileInfo(_Path).Length > _MaxSize)
                    {
                        File.Copy(_Path, _Path + ".old", true);
                        File.Delete(_Path);
                    }
                    File.AppendAllText(_Path, line);
                }
            }
        }
    }

    public interface ILocale
    {
        string LookupString(string key, string appName);
        bool IsLastKeyFound { get; }
        string CultureName { get; }
        string ThreeLetterCode { get; }
    }

    public static class LocaleFactory
    {
        /// <summary>
        /// Each name is a strings file relative to the host's folder, its file name the culture ("en-US.strings"),
        /// each line KEY=text; the value is the application that the file serves.
        /// </summary>
        public static ILocale CreateLocale(NameValueCollection files)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, files.GetKey(0));
            var strings = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith("#"))
                {
                    strings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return new Locale(strings, new CultureInfo(Path.GetFileNameWithoutExtension(file)));
        }

        private class Locale : ILocale
        {
            private readonly Dictionary<string, string> _Strings;
            private readonly CultureInfo _Culture;

            [ThreadStatic]
            private static bool _IsLastKeyFound;

            public Locale(Dictionary<string, string> strings, CultureInfo culture)
            {
                _Strings = strings;
                _Culture = culture;
            }

            public string LookupString(string key, string appName)
            {
                string text;
                _IsLastKeyFound = _Strings.TryGetValue(key, out text);
                return _IsLastKeyFound ? text : key;
            }

            public bool IsLastKeyFound { get { return _IsLastKeyFound; } }
            public string CultureName { get { return _Culture.Name; } }
            public string ThreeLetterCode { get { return _Culture.ThreeLetterISOLanguageName; } }
        }
    }

    public interface IUpdate : IPropertyBag
    {
        bool IsUpdateAvailable(string swId, string parameters, out string version);
        void PresentUpdateDialog(string name, string swId, string parameters);
    }

    public static class UpdateFactory
    {
        public static IUpdate CreateUpdate()
        {
            return new Update();
        }

        /// <summary>
        /// The feed: &lt;updates&gt;&lt;update id="software id" version="1.2.3"/&gt;...&lt;/updates&gt;. An update is
        /// available when the feed's version for the id is newer than the file version of the calling plug-in.
        /// </summary>
        private class Update : IUpdate
        {
            public Update()
            {
                PropertyBag = new Dictionary<string, string>();
            }

            public Dictionary<string, string> PropertyBag { get; private set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool IsUpdateAvailable(string swId, string parameters, out string version)
            {
                return NewerVersion(swId, Assembly.GetCallingAssembly(), out version);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void PresentUpdateDialog(string name, string swId, string parameters)
            {
                string version;
                if (NewerVersion(swId, Assembly.GetCallingAssembly(), out version))
                {
                    Console.WriteLine("[update dialog] {0}: version {1} is available. Install it?", name, version);
                }
                else
                {
                    Console.WriteLine("[update dialog] {0} is up to date.", name);
                }
            }

            private static bool NewerVersion(string swId, Assembly installed, out string version)
            {
                version = String.Empty;
                string feed = Environment.GetEnvironmentVariable("QV_UPDATE_FEED");
                if (String.IsNullOrEmpty(feed) || !File.Exists(feed))
                {
                    return false;
                }
                XElement update = XDocument.Load(feed).Root.Elements("update").FirstOrDefault(u => (string)u.Attribute("id") == swId);
                if (update == null)
                {
                    return false;
                }
                var installedVersion = new Version(FileVersionInfo.GetVersionInfo(installed.Location).FileVersion);
                var offered = new Version((string)update.Attribute("version"));
                if (offered <= installedVersion)
                {
                    return false;
                }
                version = offered.ToString();
                return true;
            }
        }
    }
}
