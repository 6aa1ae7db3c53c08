/*
 * Exercises device queries and admin commands against devices that Stage.Device loads from their
 * XML descriptions and starts at new loopback addresses, with no plug-in run involved. The static
 * NasActions calls read system, state, storage and firmware data from the address alone.
 * RestInterface instead keeps a login per instance, so its admin calls only succeed after a
 * successful LoginToDevice on that same instance. The collection attribute groups the class with
 * the other plug-in tests, which share one Stage and do not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ObsaVio.QuickViewPlugin.Tests
{
    [Collection("plug-in")]
    public class DeviceTests
    {
        [Fact]
        public void PropertiesDataComesFromTheDevice()
        {
            using (var nas1 = Stage.Device("nas1"))
            {
                string ip = nas1.State.Address;
                Assert.Equal("4-bay storage server", NasActions.GetSystemInformation(ip).ModelDescription);
                Assert.Equal("Good", NasActions.GetSystemState(ip));
                Assert.Equal("Good", NasActions.GetUserRaidStatus(ip));
                var storage = NasActions.GetStorageUsage(ip);
                // Size and Usage are unsigned 64-bit byte counts, hence the UL suffixes:
                // 4000000000000 is 4 TB in decimal units and 1500000000000 is 1.5 TB.
                Assert.Equal(4000000000000UL, storage.Size);
                Assert.Equal(1500000000000UL, storage.Usage);
                Assert.Equal(new Version(2, 31, 149), NasActions.GetFirmwareVersion(ip));
                string version;
                // The device offers 2.31.204 against the installed 2.31.149, so an update is
                // reported and its version string comes back through the out parameter.
                Assert.True(NasActions.IsFirmwareUpdateAvailable(ip, out version));
                Assert.Equal("2.31.204", version);
            }
        }

        [Fact]
        public void StatesMapToTheirTexts()
        {
            // Stage.Device runs the change callback before Start, so each device answers with the
            // edited raid stage and temperature from its first request.
            using (var nas1 = Stage.Device("nas1", s => { s.RaidStage = "failed_drive"; s.Temperature = "BAD"; }))
            using (var nas2 = Stage.Device("nas2", s => { s.RaidStage = "resyncing"; s.Temperature = "hot"; }))
            {
                Assert.Equal("Failed", NasActions.GetUserRaidStatus(nas1.State.Address));
                Assert.Equal("Bad", NasActions.GetSystemState(nas1.State.Address));
                // Values with no known mapping, here "resyncing" and "hot", fall to "Unknown",
                // while "failed_drive" and "BAD" map to Failed and Bad.
                Assert.Equal("Unknown", NasActions.GetUserRaidStatus(nas2.State.Address));
                Assert.Equal("Unknown", NasActions.GetSystemState(nas2.State.Address));
                string version;
                Assert.False(NasActions.IsFirmwareUpdateAvailable(nas2.State.Address, out version));
            }
        }

        [Fact]
        public void NoAnswerGivesTheEmptyResults()
        {
            // No device listens at a fresh address, so every query fails to connect, and each
            // returns its own empty value instead of throwing: null objects, empty strings,
            // version 0.0 and false.
            string ip = Stage.NewAddress();
            Assert.Null(NasActions.GetSystemInformation(ip));
            Assert.Equal("", NasActions.GetSystemState(ip));
            Assert.Equal("", NasActions.GetUserRaidStatus(ip));
            Assert.Null(NasActions.GetStorageUsage(ip));
            Assert.Equal(new Version(0, 0), NasActions.GetFirmwareVersion(ip));
            string version;
            Assert.False(NasActions.IsFirmwareUpdateAvailable(ip, out version));
            // The out version is set to an empty string, not left null, when no answer comes.
            Assert.Equal("", version);
        }

        [Fact]
        public void AdminActionsNeedTheAdminsLoginWhenItHasAPassword()
        {
            using (var nas1 = Stage.Device("nas1"))
            using (var rest = new RestInterface(nas1.State.Address))
            {
                string admin;
                bool loginRequired;
                // The first argument repeats the instance's own address; the call reports the
                // admin's name and whether a password must be given.
                Assert.True(rest.GetAdminUser(rest.IpAddress, out admin, out loginRequired));
                Assert.Equal("owner", admin);
                Assert.True(loginRequired);

                // A failed login leaves the instance without a session, so ClearAlert fails with
                // it; the right password then lets the same alert ID clear.
                Assert.False(rest.LoginToDevice("owner", "wrong"));
                Assert.False(rest.ClearAlert("7"));
                Assert.True(rest.LoginToDevice("owner", "s3cret"));
                Assert.True(rest.ClearAlert("7"));
                // Clearing alert 7 removes it from the device's own state, leaving only alert 4 of
                // the two nas1 began with.
                Assert.Equal(new[] { "4" }, nas1.State.Alerts.Select(a => a.Id));

                rest.Shutdown("owner", "s3cret");
                // The shutdown is awaited by polling IsRunning every 50 ms for up to 20 seconds;
                // after it, queries get no answer and return null.
                Stage.Until(() => !nas1.IsRunning, "the device to shut down");
                Assert.Null(NasActions.GetSystemInformation(nas1.State.Address));
            }
        }

        [Fact]
        public void WithoutAnAdminPasswordTheEmptyLoginWorks()
        {
            using (var nas2 = Stage.Device("nas2"))
            using (var rest = new RestInterface(nas2.State.Address))
            {
                string admin;
                bool loginRequired;
                Assert.True(rest.GetAdminUser(rest.IpAddress, out admin, out loginRequired));
                Assert.Equal("admin", admin);
                Assert.False(loginRequired);
                Assert.True(rest.LoginToDevice(admin, ""));
                Assert.True(rest.ClearAlert("12"));
                // A second clear of the same ID fails because the alert is gone, so ClearAlert
                // also reports false for an unknown ID.
                Assert.False(rest.ClearAlert("12"));
            }
        }

        [Fact]
        public void FirmwareUpdateRunsToUpgradingAt100()
        {
            using (var nas1 = Stage.Device("nas1"))
            using (var rest = new RestInterface(nas1.State.Address))
            {
                Assert.True(rest.LoginToDevice("owner", "s3cret"));
                // An image address other than the device's own UpdateImage is refused.
                Assert.False(rest.StartFirmwareUpdate("http://127.0.0.11/firmware/other.bin"));
                Assert.True(rest.StartFirmwareUpdate(nas1.State.UpdateImage));
                var seen = new List<string>();
                string status, percent, errorCode, errorDescription;
                do
                {
                    Assert.True(rest.GetFirmwareUpdateProgress(out status, out percent, out errorCode, out errorDescription));
                    seen.Add(status + " " + percent);
                } while (!(status == "upgrading" && percent == "100") && seen.Count < 10);
                Assert.Equal(new[] { "downloading 50", "downloading 100", "upgrading 50", "upgrading 100" }, seen);
                // Once the upgrade finishes, the device reports the offered version as its
                // installed firmware.
                Assert.Equal(new Version(2, 31, 204), rest.GetDeviceFirmwareVersion());
            }
        }
    }
}
