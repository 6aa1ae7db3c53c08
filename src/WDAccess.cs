/*
 * Keeps a list, marked serializable, of wake-on-LAN devices. A device is identified by its model
 * number, MAC address and serial number taken together. Adding refuses a second entry with the
 * same three values, and removing deletes the entry that matches them. A static list of model
 * codes tells whether a model is supported.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Serialization;
using System.Linq;
using WDAppPlugin;


namespace ObsaVio.QuickViewPlugin
{
    [Serializable]
    public class WakeOnLanDeviceList
    {
        public List<WakeOnLanDeviceType> Devices { get; set; }
        
        public WakeOnLanDeviceList()
        {
            // Devices starts as an empty list so that AddDevice and FindDevice can run on a
            // freshly built instance.
            Devices = new List<WakeOnLanDeviceType>();
        }

        public bool AddDevice(string friendlyName, string modelNumber, string macAddress, string serialNumber)
        {
            WakeOnLanDeviceType d = FindDevice(modelNumber, macAddress, serialNumber);
            if (d != null)
            {
                return false;
            }

            Devices.Add(new WakeOnLanDeviceType(friendlyName, modelNumber, macAddress, serialNumber));
            return true;
        }

        public WakeOnLanDeviceType FindDevice(string modelNumber, string macAddress, string serialNumber)
        {
            // Matching uses ordinal string equality on all three fields and ignores FriendlyName,
            // so a MAC address written in another case or with other separators counts as a
            // different device.
            return Devices.FirstOrDefault(d => (
                d.ModelNumber == modelNumber &&
                d.MacAddress == macAddress &&
                d.SerialNumber == serialNumber));
        }

        public bool RemoveDevice(string modelNumber, string macAddress, string serialNumber)
        {
            WakeOnLanDeviceType d = FindDevice(modelNumber, macAddress, serialNumber);
            if (d == null)
            {
                return false;
            }
            Devices.Remove(d);
            return true;
        }
    }

    [Serializable]
    public class WakeOnLanDeviceType
    {
        public string FriendlyName { get; set; }
        public string ModelNumber { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// The empty constructor lets serializers create an instance before they set its
        /// properties.
        /// </summary>
        public WakeOnLanDeviceType()
        {
        }

        public WakeOnLanDeviceType(string friendlyName, string modelNumber, string macAddress, string serialNumber)
        {
            FriendlyName = friendlyName;
            ModelNumber = modelNumber;
            MacAddress = macAddress;
            SerialNumber = serialNumber;
        }
        
        public static bool IsSupported (string modelNumber)
        {
            // The check is exact and case-sensitive, so only codes written exactly as listed count
            // as supported.
            return ModelNumbers.Contains(modelNumber);
        }

        static List<string> ModelNumbers = new List<string>()
        {
            "LT4A",
            "KC2A",
            "BZVM",
            "BWZE",
            "BWAZ",
            "BNEZ",
            "BBAZ",
            "BVBZ",
            "BWVZ",
            "BNFA",
            "BBCL"
        };
    }
}
