/*
 * Drives the whole plug-in through Run, which builds it on a thread of its own with the device
 * addresses and timer settings given, then checks its menu tree, notifications and side effects. A
 * timer setting holds days, hours, minutes, seconds and milliseconds, so a value such as
 * "NasFirmwareUpdateCheckStart=0,0,0,2,0" gives that timer two seconds in place of Run's default
 * that keeps it off. Results come from background work, so assertions wait through Stage.Until,
 * WaitFor or WaitForEntry, and menu children are read under a lock on the Children list. Some
 * tests call Utilities and NasActions directly, without a run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ObsaVio.QuickViewPlugin.Properties;
using Xunit;

namespace ObsaVio.QuickViewPlugin.Tests
{
    [Collection("plug-in")]
    public class MenuTests
    {
        [Fact]
        public void ReadyToUseIsPostedOnTheFirstStartOnly()
        {
            // FirstRun is saved as true so the first run sees a first start; the later check uses
            // a fresh Settings instance, which reads what the plug-in saved, not the shared
            // Default.
            Settings.Default.FirstRun = true;
            Settings.Default.Save();
            using (var run = new Run(""))
            {
                run.WaitFor("Ready to use");
                // Masking with Ssl3 checks that starting the plug-in leaves SSL 3.0 out of the
                // process-wide protocol set.
                Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
            }
            Assert.False(new Settings().FirstRun);
            using (var run = new Run(""))
            {
                // Nothing signals that a notification will not come, so the second run gets a
                // second to post before the check.
                Thread.Sleep(1000);
                Assert.DoesNotContain(run.Notifications, n => n.Name == "Ready to use");
            }
        }

        [Fact]
        public void EachNasGetsItsMenuAndLeavesItWhenItStopsAnswering()
        {
            using (var nas1 = Stage.Device("nas1"))
            using (var nas2 = Stage.Device("nas2"))
            using (var run = new Run(nas1.State.Address + "," + nas2.State.Address, "NasDiscoveryPeriod=0,0,0,2,0"))
            {
                var top = new WDMenu.Factories.MenuOption[0];
                // Five top-level items are one per device, a separator that the as-cast turns into
                // null, then the about and software update items; the assignment in the lambda
                // keeps the last snapshot for the assertions.
                Stage.Until(() => (top = run.Plugin.MenuItems.Select(m => m as WDMenu.Factories.MenuOption).ToArray()).Length == 5, "both devices");
                Assert.Equal(new[] { "nas1", "nas2", null, "About WD Access", "Software update" }, top.Select(m => m == null ? null : m.Text));
                // The software update item stays hidden because this run keeps the software update
                // check off.
                Assert.False(top[4].IsVisible);

                var first = top[0];
                string ip = nas1.State.Address;
                Assert.Equal("Upload files", Run.Texts(first)[0]);
                // SkipWhile drops the upload part above the first separator, which changes during
                // transfers, and compares the rest; nas1 has Shut down and nas2 lacks it.
                Assert.Equal(new[] { "-", "Open", "Map network drive", "Create shortcut", "-", "Settings", "Properties", "Firmware update", "Shut down", "Learning center" }, Run.Texts(first).SkipWhile(t => t != "-"));
                Assert.Equal(@"\\" + ip, Run.Item(first, "Open").CommandParameter);
                // Each share submenu lists the device's shares, and a share's parameter is the UNC
                // path of the address plus the share name, as for Backups.
                Assert.Equal(new[] { "Public", "Backups" }, Run.Texts(Run.Item(first, "Map network drive")));
                Assert.Equal(@"\\" + ip + @"\Backups", Run.Item(Run.Item(first, "Map network drive"), "Backups").CommandParameter);
                Assert.Equal(new[] { "Public", "Backups" }, Run.Texts(Run.Item(first, "Create shortcut")));
                Assert.Equal("http://" + ip, Run.Item(first, "Settings").CommandParameter);
                Assert.False(Run.Item(first, "Firmware update").IsVisible);
                Assert.Equal("http://www.devicecenter.example/learn/?language=en-US&id=MyCloudEX4100", Run.Item(first, "Learning center").CommandParameter);

                var second = top[1];
                Assert.Equal(new[] { "-", "Open", "Map network drive", "Create shortcut", "-", "Settings", "Properties", "Firmware update", "Learning center" }, Run.Texts(second).SkipWhile(t => t != "-"));
                Assert.Equal(new[] { "Public" }, Run.Texts(Run.Item(second, "Map network drive")));

                // With discovery every two seconds, the stopped nas2 misses the next round, so its
                // entry goes while nas1's stays.
                nas2.Stop();
                Stage.Until(() => run.Entry("nas2") == null && run.Entry("nas1") != null, "nas2 to leave the menu");
                // 4.5 seconds spans two more discovery rounds, showing that nas2 does not come
                // back and nas1 keeps its entry.
                Thread.Sleep(4500);
                Assert.Null(run.Entry("nas2"));
                run.WaitForEntry("nas1");
            }
        }

        [Fact]
        public void EachAlertBecomesANotificationOnDiscoveryAndAgainOnTheAlertTimer()
        {
            // The device is renamed so notification names start with nas-1, and its second alert
            // gets an unparseable publication date; the test still expects both alerts to post.
            using (var nas1 = Stage.Device("nas1", s => { s.Name = "nas-1"; s.Alerts[1].PubDate = "some day last week, not a date"; }))
            using (var run = new Run(nas1.State.Address, "NasAlertCheckStart=0,0,0,6,0"))
            {
                Stage.Until(() => run.Notifications.Count(n => n.Type == nas1.State.Address) == 4, "the alerts twice", 30);
                var alerts = run.Notifications.Where(n => n.Type == nas1.State.Address).ToArray();
                // A notification's name is the device name, " - " and the alert title; Type holds
                // the device address and ID the alert ID.
                var full = alerts.First(n => n.Name == "nas-1 - Volume almost full");
                Assert.Equal("7", full.ID);
                Assert.Equal("Volume_1 is 90% full.", full.Description);
                // Alert times are the device's Unix seconds added to the 1970 epoch.
                Assert.Equal(new DateTime(1970, 1, 1).AddSeconds(1765700000), full.Time);
                var fan = alerts.First(n => n.Name == "nas-1 - Fan stopped");
                Assert.Equal("4", fan.ID);
                Assert.Equal(new DateTime(1970, 1, 1).AddSeconds(1765600000), fan.Time);
                // Alert 7 appears twice, once per posting, so repeats are not merged.
                Assert.Equal(2, alerts.Count(n => n.ID == "7"));

                // Dismissing an alert clears it on the NAS named before " - ". The admin login that this needs names WPF
                // types, which Mono lacks, so the log shows that the clear was asked of this NAS.
                run.Plugin.NotificationRemoved(full);
                // The log lies under the XDG_DATA_HOME folder that Stage points into its temporary
                // Root, in a folder named for the user.
                string log = File.ReadAllText(Path.Combine(Stage.Root, "data", "WD Access", Environment.UserName, "WD Access.log"));
                Assert.Contains("NasActions.ClearAlert: Threw exception : device = " + nas1.State.Address + ", alert ID = 7", log);
            }
        }

        [Fact]
        public void TheFirmwareTimerShowsFirmwareUpdateForTheNasThatOffersOne()
        {
            using (var nas1 = Stage.Device("nas1"))
            using (var nas2 = Stage.Device("nas2"))
            using (var run = new Run(nas1.State.Address + "," + nas2.State.Address, "NasFirmwareUpdateCheckStart=0,0,0,2,0"))
            {
                Stage.Until(() => Run.Item(run.WaitForEntry("nas1"), "Firmware update").IsVisible, "the firmware update item");
                Assert.False(Run.Item(run.WaitForEntry("nas2"), "Firmware update").IsVisible);
            }
        }

        [Fact]
        public void LearningCenterAddressFollowsTheModel()
        {
            // LookupOlcUrl picks an address by model code, and an unknown code such as ZZZZ falls
            // back to the generic setup address.
            Assert.Equal("http://products.devicecenter.example/cloud/?type=product&device=wcg2", NasActions.LookupOlcUrl("bagx"));
            Assert.Equal("http://learn.devicecenter.example", NasActions.LookupOlcUrl("wdbp2p"));
            Assert.Equal("http://setup.devicecenter.example/?language=en-US&mod=product&device=mbl", NasActions.LookupOlcUrl("ap1nc"));
            Assert.Equal("http://www.devicecenter.example/learn/?language=en-US&id=mycloud", NasActions.LookupOlcUrl("GLCR"));
            Assert.Equal("http://setup.devicecenter.example/?language=en-US", NasActions.LookupOlcUrl("ZZZZ"));
        }

        [Fact]
        public void TimerSettingsNeedAllFiveFields()
        {
            // AppSettings is written in memory and read straight back: 0,1,5,30,250 gives 0 days,
            // 1 hour, 5 minutes, 30 seconds and 250 ms.
            Utilities.AppSettings["NasAlertCheckPeriod"].Value = "0,1,5,30,250";
            Assert.Equal(new TimeSpan(0, 1, 5, 30, 250), Utilities.GetAppSettingAsTimeSpan("NasAlertCheckPeriod"));
            Utilities.AppSettings["NasAlertCheckPeriod"].Value = "5,30";
            // Two fields, or a key that is not there, both give TimeSpan.Zero, not an exception.
            Assert.Equal(TimeSpan.Zero, Utilities.GetAppSettingAsTimeSpan("NasAlertCheckPeriod"));
            Assert.Equal(TimeSpan.Zero, Utilities.GetAppSettingAsTimeSpan("NoSuchSetting"));
        }

        [Fact]
        public void CreateShortcutWritesTheShareShortcutAndMapAsksForTheShare()
        {
            using (var nas2 = Stage.Device("nas2"))
            using (var run = new Run(nas2.State.Address))
            {
                var entry = run.WaitForEntry("nas2");
                // Click runs the item's command with its own parameter, as the host menu would.
                Run.Click(Run.Item(Run.Item(entry, "Create shortcut"), "Public"));
                // The shortcut is named after the share and device, and lands in the Desktop
                // folder that XDG_DESKTOP_DIR points to under Root; its text holds the target UNC
                // path.
                string shortcut = Path.Combine(Stage.Root, "Desktop", "Public on nas2.lnk");
                Assert.Contains(@"Target=\\" + nas2.State.Address + @"\Public", File.ReadAllText(shortcut));

                // Mapping writes its request for the share to standard output, which Printed swaps
                // out and captures during the click.
                string printed = Stage.Printed(() => Run.Click(Run.Item(Run.Item(entry, "Map network drive"), "Public")));
                Assert.Contains(@"\\" + nas2.State.Address + @"\Public", printed);
            }
        }
    }
}
