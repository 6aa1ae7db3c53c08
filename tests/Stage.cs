using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ObsaVio.WDTransfer;
using QuickViewStubs;
using WDMenu.Factories;
using WDNotify.Functions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObsaVio.QuickViewPlugin.Tests
{
    [CollectionDefinition("plug-in")]
    public class PluginCollection : ICollectionFixture<Stage>
    {
    }

    /// <summary>
    /// What the tests run on: settings, log and desktop folders of their own, the connectivity check as the proxy,
    /// and stand-in devices each at an address of its own.
    /// </summary>
    public class Stage : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "quickview-tests-" + Guid.NewGuid().ToString("N"));
        private static int _LastAddress = 20;

        public Stage()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
            Internet = new ConnectivityCheck(new IPEndPoint(IPAddress.Loopback, 0));
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Internet.Port, true);
            // The plug-in keeps the host's callback across instances: a first start hands it in, so that a notification
            // the plug-in posts before a later run's Notify reaches that run.
            new Run("").Dispose();
        }

        public static ConnectivityCheck Internet { get; private set; }

        public void Dispose()
        {
            Internet.Dispose();
            Directory.Delete(Root, true);
        }

        /// <summary>The device of stubs/devices/NAME.xml, started at a new address.</summary>
        public static NasDevice Device(string name, Action<NasDeviceState> change = null)
        {
            NasDevice device = NasDevice.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices", name + ".xml"));
            device.State.Address = NewAddress();
            if (change != null)
            {
                change(device.State);
            }
            device.Start();
            return device;
        }

        public static string NewAddress()
        {
            return "127.0.0." + Interlocked.Increment(ref _LastAddress);
        }

        public static void Until(Func<bool> condition, string what, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("Waited in vain for " + what);
                }
                Thread.Sleep(50);
            }
        }

        public static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }
    }

    /// <summary>
    /// One run of the host: the plug-in created, with discovery of the addresses given at once, the other timers off
    /// unless a setting given as "Key=value" says otherwise, and its notifications collected.
    /// </summary>
    public class Run : IDisposable
    {
        private static Run _Current;

        public readonly QV Plugin;
        private readonly List<IWDNotification> _Notifications = new List<IWDNotification>();

        public Run(string addresses, params string[] settings)
        {
            Environment.SetEnvironmentVariable("QV_NAS_ADDRESSES", addresses);
            var values = new Dictionary<string, string>
            {
                { "NasDiscoveryStart", "0,0,0,0,0" },
                { "NasDiscoveryPeriod", "0,0,0,0,-1" },
                { "SoftwareUpdateCheckStart", "0,0,0,0,-1" },
                { "NasFirmwareUpdateCheckStart", "0,0,0,0,-1" },
                { "NasAlertCheckStart", "0,0,0,0,-1" },
                { "WakeOnLanAddress", "" }
            };
            foreach (string setting in settings)
            {
                values[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);
            }
            foreach (var value in values)
            {
                Utilities.AppSettings[value.Key].Value = value.Value;
            }
            Properties.Settings.Default.RememberedDevices.Devices.Clear();

            _Current = this;
            // Created on a thread of its own, as in a host's process: the instance mutex it takes is let go when
            // that thread ends.
            QV plugin = null;
            var host = new Thread(() => plugin = new QV());
            host.Start();
            host.Join();
            Plugin = plugin;
            Plugin.Notify(Collect, CancellationToken.None);
        }

        private static void Collect(IWDNotification notification)
        {
            Run run = _Current;
            lock (run._Notifications)
            {
                run._Notifications.Add(notification);
            }
        }

        public IWDNotification[] Notifications
        {
            get { lock (_Notifications) { return _Notifications.ToArray(); } }
        }

        public IWDNotification WaitFor(string name)
        {
            Stage.Until(() => Notifications.Any(n => n.Name == name), "notification " + name);
            return Notifications.First(n => n.Name == name);
        }

        public MenuOption Entry(string text)
        {
            return Plugin.MenuItems.OfType<MenuOption>().FirstOrDefault(m => m.Text == text);
        }

        public MenuOption WaitForEntry(string text)
        {
            Stage.Until(() => Entry(text) != null, "menu entry " + text);
            return Entry(text);
        }

        /// <summary>The texts of an entry's items, "-" for a separator.</summary>
        public static string[] Texts(MenuOption entry)
        {
            lock (entry.Children)
            {
                return entry.Children.Select(m => m is MenuOption ? ((MenuOption)m).Text : "-").ToArray();
            }
        }

        public static MenuOption Item(MenuOption entry, string text)
        {
            lock (entry.Children)
            {
                return entry.Children.OfType<MenuOption>().FirstOrDefault(m => m.Text == text);
            }
        }

        public static void Click(MenuOption item)
        {
            item.Command.Execute(item.CommandParameter);
        }

        /// <summary>Disposes the plug-in; then, as the host's process ends, its transfer events go.</summary>
        public void Dispose()
        {
            Plugin.Dispose();
            WDTransferMain.GetInstance().TransferStatusEvent -= Plugin.OnTransferStatusEvent;
        }
    }
}
