/*
 * Covers the wake-on-LAN path. A device seen by discovery is remembered both in the in-memory list
 * and in saved settings, keyed by model, MAC and serial. When the device stops answering, its
 * entry turns into wake and forget items. Waking sends a packet to the WakeOnLanAddress setting on
 * UDP port 4000, where the test listens, and forgetting removes the entry and both records.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ObsaVio.QuickViewPlugin.Properties;
using Xunit;

namespace ObsaVio.QuickViewPlugin.Tests
{
    [Collection("plug-in")]
    public class WakeOnLanTests
    {
        [Fact]
        public void ARememberedNasThatIsAbsentCanBeWokenAndForgotten()
        {
            // The listener binds before the run starts, so the wake packet sent to loopback port
            // 4000 is not lost.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4000)))
            using (var nas1 = Stage.Device("nas1"))
            using (var run = new Run(nas1.State.Address, "NasDiscoveryPeriod=0,0,0,3,0", "WakeOnLanAddress=127.0.0.1"))
            {
                run.WaitForEntry("nas1");
                Assert.True(Utilities.IsWakeOnLanDeviceExists("BWZE", "00:14:EE:0A:1B:2C", "WCC4E1234567"));
                Assert.NotNull(new Settings().RememberedDevices.FindDevice("BWZE", "00:14:EE:0A:1B:2C", "WCC4E1234567"));

                nas1.Stop();
                WDMenu.Factories.MenuOption entry = null;
                // With discovery every three seconds, the stopped device keeps its entry, but its
                // items become the wake and forget pair.
                Stage.Until(() => Run.Item(entry = run.WaitForEntry("nas1"), "Wake this device") != null, "the wake item");
                Assert.Equal(new[] { "Wake this device", "Forget this device" }, Run.Texts(entry));

                Run.Click(Run.Item(entry, "Wake this device"));
                IPEndPoint from = null;
                byte[] packet = listener.Receive(ref from);
                // A wake packet is six 0xFF bytes followed by the MAC repeated sixteen times: 6 +
                // 16 × 6 = 102 bytes, and the loop checks each copy.
                Assert.Equal(102, packet.Length);
                Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
                for (int i = 6; i < 102; i += 6)
                {
                    Assert.Equal(new byte[] { 0x00, 0x14, 0xEE, 0x0A, 0x1B, 0x2C }, packet.Skip(i).Take(6));
                }
                // After the wake request is sent, the entry is disabled.
                Assert.False(entry.IsEnabled);

                Run.Click(Run.Item(entry, "Forget this device"));
                Assert.Null(run.Entry("nas1"));
                Assert.Empty(Utilities.WakeOnLanDeviceList.Devices);
                Assert.Empty(new Settings().RememberedDevices.Devices);
            }
        }

        [Fact]
        public void RememberedDevicesAreKeyedByModelMacAndSerial()
        {
            var list = new WakeOnLanDeviceList();
            Assert.True(list.AddDevice("nas1", "BWZE", "AA:BB", "S1"));
            // The same key with a new friendly name is a duplicate and is refused, while a new
            // serial makes a new key; lookups compare the MAC with case counted, so lowercase
            // finds nothing.
            Assert.False(list.AddDevice("renamed", "BWZE", "AA:BB", "S1"));
            Assert.True(list.AddDevice("nas1", "BWZE", "AA:BB", "S2"));
            Assert.Null(list.FindDevice("BWZE", "aa:bb", "S1"));
            Assert.Equal("nas1", list.FindDevice("BWZE", "AA:BB", "S1").FriendlyName);
            Assert.True(list.RemoveDevice("BWZE", "AA:BB", "S1"));
            Assert.False(list.RemoveDevice("BWZE", "AA:BB", "S1"));
            Assert.Single(list.Devices);

            // The static helper refuses both GLCR and the lowercase bwze, unlike the list above,
            // which took BWZE.
            Assert.False(Utilities.AddWakeOnLanDevice("nas2", "GLCR", "AA:BB", "S3"));
            Assert.False(Utilities.AddWakeOnLanDevice("nas3", "bwze", "AA:BB", "S3"));
        }
    }
}
