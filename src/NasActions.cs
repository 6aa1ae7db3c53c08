using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using WDOrionAPI.Serializable;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// This class provides the actions that can be invoked against NAS devices.
    /// </summary>
    public class NasActions
    {
        /// <summary>
        /// Built once on the first LookupOlcUrl call and then reused. Lookups use the upper-cased
        /// model number, so every key added here must be upper case or it can never match.
        /// </summary>
        private static Dictionary<string, string> _OlcDeviceIdDictionary;
        private static Dictionary<string, string> _ProdPageDeviceIdDictionary;

        /// <summary>
        /// Create a link to Online Learning Center for device.
        /// </summary>
        /// <param name="modelNumber">model number of device</param>
        /// <returns>url to olc</returns>
        public static string LookupOlcUrl(string modelNumber)
        {
            // This check is case-insensitive and returns before any other table is consulted, so
            // this model never reaches the dictionaries below.
            if (String.Compare(modelNumber, "BAGX", true) == 0)
            {
                return "http://products.devicecenter.example/cloud/?type=product&device=wcg2";
            }

            string modelNo = modelNumber.ToUpper();
            // These models all get the same fixed address with no language parameter, and they
            // skip both dictionaries.
            if (String.Compare(modelNo, "WDBVPL", true) == 0 || String.Compare(modelNo, "WDBP2P", true) == 0 || String.Compare(modelNo, "WDBSMT", true) == 0 || String.Compare(modelNo, "WDBAMJ0", true) == 0)
            {
                return "http://learn.devicecenter.example";
            }

            // This is the fallback result. A model found in neither dictionary gets the setup
            // address with only the language parameter.
            string urlOlcStart = "http://setup.devicecenter.example/?language=" + Utilities.CultureName;
            string urlProdPageStartMyCloud = "http://www.devicecenter.example/learn/?language=" + Utilities.CultureName;

            if (_OlcDeviceIdDictionary == null)
            {
                _OlcDeviceIdDictionary = new Dictionary<string, string>();
                _OlcDeviceIdDictionary.Add("AP1NC", "mbl");
                _OlcDeviceIdDictionary.Add("AP2NC", "mbld");
            }

            if (_ProdPageDeviceIdDictionary == null)
            {
                _ProdPageDeviceIdDictionary = new Dictionary<string, string>();

                _ProdPageDeviceIdDictionary.Add("WDBLJT", "MyPassportWireless");
                _ProdPageDeviceIdDictionary.Add("WDBK8Z", "MyPassportWireless");
                _ProdPageDeviceIdDictionary.Add("WDBDAF", "MyPassportWireless");
                _ProdPageDeviceIdDictionary.Add("SQ", "mycloud");
                _ProdPageDeviceIdDictionary.Add("GLCR", "mycloud");

                _ProdPageDeviceIdDictionary.Add("BZVM", "mycloudmirror");
                _ProdPageDeviceIdDictionary.Add("BWVZ", "mycloudmirror");

                _ProdPageDeviceIdDictionary.Add("KC2A", "MyCloudEX2");
                _ProdPageDeviceIdDictionary.Add("BVBZ", "MyCloudEX2Ultra");
                _ProdPageDeviceIdDictionary.Add("LT4A", "MyCloudEX4");
                _ProdPageDeviceIdDictionary.Add("BWAZ", "MyCloudEX2100");
                _ProdPageDeviceIdDictionary.Add("BWZE", "MyCloudEX4100");
                _ProdPageDeviceIdDictionary.Add("BBAZ", "MyCloudDL2100");
                _ProdPageDeviceIdDictionary.Add("BNEZ", "MyCloudDL4100");
                _ProdPageDeviceIdDictionary.Add("BBCL", "MyCloudPR2100");
                _ProdPageDeviceIdDictionary.Add("BNFA", "MyCloudPR4100");
            }

            // The first dictionary is checked first, so a key present in both would use the setup
            // address form.
            if (_OlcDeviceIdDictionary.ContainsKey(modelNo))
            {
                urlOlcStart = urlOlcStart + "&mod=product&device=" + _OlcDeviceIdDictionary[modelNo];
            }
            else if (_ProdPageDeviceIdDictionary.ContainsKey(modelNo))
            {
                // This replaces the base address instead of appending to it. For example, "SQ"
                // gives the learn address with "?language=<culture>&id=mycloud".
                urlOlcStart = urlProdPageStartMyCloud + "&id=" + _ProdPageDeviceIdDictionary[modelNo];
            }

            return urlOlcStart;
        }

        /// <summary>
        /// GetSystemInformation
        /// </summary>
        /// <param name="ipAddress">address for NAS device</param>
        /// <returns>System information containing serial number, mac address, etc</returns>
        public static SystemInformation GetSystemInformation(string ipAddress)
        {
            // Any failure, including constructing the RestInterface, is logged and turned into a
            // null return, so callers must check for null.
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    return rest.GetSystemInformation();
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : ipAddress = " + ipAddress, "ObsaVio.QuickViewPlugin.NasActions.GetSystemInformation", e);
            }

            return null;
        }

        /// <summary>
        /// Get the current system status of the device; e.g. is the temperature ok, is there an active alert, etc.
        /// </summary>
        /// <param name="ipAddress">address for NAS device</param>
        /// <returns>Health status of the devices</returns>
        public static string GetSystemState(string ipAddress)
        {
            // The empty string is returned when the device sends no state or no temperature, or
            // when the call throws. Any other temperature text maps to the localized "UNKNOWN".
            string stateStr = string.Empty;
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    SystemState systemState = rest.GetSystemState();
                    if (systemState != null && !String.IsNullOrEmpty(systemState.Temperature))
                    {
                        switch (systemState.Temperature.ToUpper())
                        {
                            case "GOOD": stateStr = Utilities.GetLocalizedString("GOOD_mnu"); break;
                            case "BAD": stateStr = Utilities.GetLocalizedString("BAD_mnu"); break;
                            default: stateStr = Utilities.GetLocalizedString("UNKNOWN"); break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : ipAddress = " + ipAddress, "ObsaVio.QuickViewPlugin.NasActions.GetSystemInformation", e);
            }

            return stateStr;
        }

        /// <summary>
        /// GetUserRaidStatus
        /// </summary>
        /// <param name="ipAddress">address for the NAS device</param>
        /// <returns>Health status of the RAID volume</returns>
        public static string GetUserRaidStatus(string ipAddress)
        {
            // The empty string is returned when there is no status or stage, or on an exception.
            string stateStr = string.Empty;
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    UserRaidStatus raidStatus = rest.GetUserRaidStatus();
                    if (raidStatus != null && !String.IsNullOrEmpty(raidStatus.Stage))
                    {
                        switch (raidStatus.Stage.ToUpper())
                        {
                            case "GOOD": stateStr = Utilities.GetLocalizedString("GOOD_mnu"); break;
                            case "BAD": stateStr = Utilities.GetLocalizedString("BAD_mnu"); break;
                            // Three different stage values are all shown to the user as the single
                            // localized "FAILED" text.
                            case "FAILED":
                            case "FAILED_DRIVE":
                            case "STOPPED": stateStr = Utilities.GetLocalizedString("FAILED"); break;
                            case "REBUILDING": stateStr = Utilities.GetLocalizedString("REBUILDING"); break;
                            default: stateStr = Utilities.GetLocalizedString("UNKNOWN");break;
                       }
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : ipAddress = " + ipAddress, "ObsaVio.QuickViewPlugin.NasActions.GetUserRaidStatus", e);
            }

            return stateStr;
        }

        /// <summary>
        /// GetStorageUsage
        /// </summary>
        /// <param name="ipAddress">address for the NAS device</param>
        /// <returns>StorageInfo containing total and free space</returns>
        public static StorageUsage GetStorageUsage(string ipAddress)
        {
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    return rest.GetStorageUsage();
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : ipAddress = " + ipAddress, "ObsaVio.QuickViewPlugin.NasActions.GetStorageUsage", e);
            }

            return null;
        }

        /// <summary>
        /// Shutdown an NAS device
        /// </summary>
        /// <param name="ipAddress">address for the NAS device</param>
        /// <returns>true when shutdown succeeds</returns>
        public static bool ShutdownNAS(string ipAddress)
        {
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    string adminUserName;
                    string adminPassword;

                    // The admin login must succeed first, because the shutdown request is sent
                    // with the credentials it yields.
                    bool loginStatus = DoAdminLogin(rest, out adminUserName, out adminPassword);
                    if (loginStatus == false)
                    {
                        return false;
                    }

                    rest.Shutdown(adminUserName, adminPassword);
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : ipAddress = " + ipAddress, "ObsaVio.QuickViewPlugin.NasActions.ShutdownNAS", e);
                return false;
            }

            // True means only that the shutdown request was sent without throwing.
            return true;
        }

        /// <summary>
        /// Get the firmware version of a device.
        /// </summary>
        /// <param name="ipAddress">address for the device</param>
        /// <returns>Firmware version string</returns>
        public static Version GetFirmwareVersion(string ipAddress)
        {
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    return rest.GetDeviceFirmwareVersion();
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : ipAddress = " + ipAddress, "ObsaVio.QuickViewPlugin.NasActions.GetFirmwareVersion", e);
            }
	
            // On failure this returns a default Version (0.0), not null, so callers compare
            // against that instead of checking for null.
            return new Version();
        }

        /// <summary>
        /// Used to determine if there is a firmware update availble for a specific device.
        /// </summary>
        /// <param name="ipAddress">address for the device</param>
        /// <param name="newVersion">Version string for the new firmware</param>
        public static bool IsFirmwareUpdateAvailable(string ipAddress, out string newVersion)
        {
            // The out value stays empty when the device call throws.
            newVersion = string.Empty;
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    string urlToFirmware;
                    string urlToReleaseNotes;
                    return IsFirmwareUpdateAvailable(rest, out newVersion, out urlToFirmware, out urlToReleaseNotes);
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : ipAddress = " + ipAddress, "ObsaVio.QuickViewPlugin.NasActions.IsFirmwareUpdateAvailable", e);
            }

            return false;
        }

        /// <summary>
        /// Perform a firmware update on the specified device.
        /// </summary>
        /// <param name="ipAddress">address for the device</param>
        /// <param name="deviceSerialNumber">device serial number</param>
        public static FirmwareUpdateResult DoFirmwareUpdate(string hostName, string ipAddress, string deviceSerialNumber)
        {
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    string username, password;
                    if (DoAdminLogin(rest, out username, out password))
                    {
                        string version, urlToFirmware, urlToReleaseNotes;
                        // The update check runs only after a successful admin login, using the
                        // same RestInterface session.
                        var isUpdateAvailable = IsFirmwareUpdateAvailable(rest, out version, out urlToFirmware, out urlToReleaseNotes);

                        // The dialog is shown even when no update is available. It gets that flag
                        // and decides what to display, and the result is read only after it
                        // closes.
                        var updateFirmwareProgressDialog = new UpdateFirmwareProgressDialog(isUpdateAvailable, rest, hostName, urlToFirmware, deviceSerialNumber);
                        updateFirmwareProgressDialog.Popup();

                        // NoUpdateAvailable is tested before IsDone, so a dialog that did nothing
                        // is not reported as a cancel.
                        if (!isUpdateAvailable) { return FirmwareUpdateResult.NoUpdateAvailable; }
                        if (!updateFirmwareProgressDialog.IsDone) { return FirmwareUpdateResult.UserCanceled; }

                        return FirmwareUpdateResult.UpdateSucceeded;
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : hostname = " + hostName + ", ipAddress = " + ipAddress + ", deviceSerialNumber = " + deviceSerialNumber, "ObsaVio.QuickViewPlugin.NasActions.DoFirmwareUpdate", e);
            }

            // Failed is also returned when the admin login does not succeed, not only when an
            // exception is thrown.
            return FirmwareUpdateResult.Failed;
        }

        /// <summary>
        /// Determine if the specified model supports clearing of alerts.
        /// </summary>
        /// <param name="modelNumber">the model number of the device</param>
        /// <returns>true if it does support clear alert</returns>
        public static bool SupportsClearAlert(string modelNumber)
        {
            // This returns true for every model number; the argument is not read.
            return true;
        }

        /// <summary>
        /// Determine if the device is a cloud device.
        /// </summary>
        /// <param name="modelNumber">the model number of the device</param>
        /// <returns>true if it is a cloud device</returns>
        public static bool IsGlacier(string modelNumber)
        {
            // This is an exact, case-insensitive match against a single model code.
            return String.Compare(modelNumber, "GLCR", true) == 0;
        }

        /// <summary>
        /// Clear and alert from an NAS device
        /// </summary>
        /// <param name="ipAddress">address for the NAS device</param>
        /// <param name="alertId">alert ID to clear</param>
        public static bool ClearAlert(string ipAddress, string alertId)
        {
            try
            {
                using (RestInterface rest = new RestInterface(ipAddress))
                {
                    string username, password;
                    if (DoAdminLogin(rest, out username, out password))
                    {
                        return rest.ClearAlert(alertId);
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : device = " + ipAddress + ", alert ID = " + alertId, "ObsaVio.QuickViewPlugin.NasActions.ClearAlert", e);
            }

            return false;
        }

        public static bool WakeOnLan(string macAddress)
        {
            try
            {
                // Sanitize the MAC address into hex bytes
                byte[] macBytes = MacAddressToByteArray(macAddress);

                // Construct WOL payload
                byte[] packet = new byte[17 * 6];

                // Packet is FF:FF:FF:FF:FF:FF, then the target MAC repeated 16 times
                for (int i = 0; i < 6; i++)
                {
                    packet[i] = 0xFF;
                }

                // The loop starts at 1 so the MAC copies fill offsets 6 through 101, after the
                // 0xFF header.
                for (int i = 1; i <= 16; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        packet[i * 6 + j] = macBytes[j];
                    }
                }

                // Send packet via UDP, to the WakeOnLanAddress setting or else to the broadcast address
                using (UdpClient client = new UdpClient())
                {
                    // With the setting empty the packet goes to the limited broadcast address on UDP
                    // port 4000, so it reaches only the local subnet.
                    string wakeOnLanAddress = Utilities.GetAppSetting("WakeOnLanAddress");
                    client.Connect(String.IsNullOrEmpty(wakeOnLanAddress) ? IPAddress.Broadcast : IPAddress.Parse(wakeOnLanAddress), 4000);
                    client.Send(packet, packet.Length);
                }

                // True means the datagram was handed to the socket; no reply from the device is
                // awaited.
                return true;
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception : macAddress = " + macAddress, "ObsaVio.QuickViewPlugin.NasActions.WakeOnLan", e);
            }

            return false;
        }

        /// <summary>
        /// Perform a login based on the firmware version on NAS devices, if required.
        /// </summary>
        private static bool DoAdminLogin(RestInterface rest, out string adminUsername, out string adminPassword)
        {
            adminUsername = String.Empty;
            adminPassword = String.Empty;

            try
            {
                bool loginRequired;
                // False from GetAdminUser means no admin user could be determined, and the method
                // falls through to return false.
                if (rest.GetAdminUser(rest.IpAddress, out adminUsername, out loginRequired))
                {
                    if (loginRequired)
                    {
                        var passwordDialog = new DevicePasswordDialog(adminUsername, rest.Orion);
                        MessageBoxResult result = passwordDialog.Popup();
                        // Any result other than No counts as success here, and the dialog's
                        // AdminPassword is returned as it stands.
                        if (result != MessageBoxResult.No) // OK or cancel
                        {
                            adminPassword = passwordDialog.AdminPassword;
                            return true;
                        }
                    }
                    else // no login required
                    {
                        // When no password is required, the login is attempted with an empty
                        // password.
                        return rest.LoginToDevice(adminUsername, adminPassword);
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.NasActions.DoAdminLogin", e);
            }

            return false;
        }

        /// <summary>
        /// Get firmware url from server and extract the firmware version from the url.
        /// </summary>
        private static bool IsFirmwareUpdateAvailable(RestInterface rest, out string newVersion, out string urlToFirmware, out string urlToReleaseNotes)
        {
            newVersion = string.Empty;
            urlToFirmware = string.Empty;
            urlToReleaseNotes = string.Empty;

            try
            {
                bool isMasterKey;
                bool status = rest.IsFirmwareUpdateAvailable(out newVersion, out urlToFirmware, out urlToReleaseNotes, out isMasterKey);
                // An update is reported only when the device supplies both a firmware URL and a
                // version and the master-key flag is false.
                bool requirePasswordVerify = !String.IsNullOrEmpty(urlToFirmware) && !String.IsNullOrEmpty(newVersion) && !isMasterKey;

                // Even when this returns false, the out values keep whatever the device returned.
                return status && requirePasswordVerify;
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.NasActions.IsFirmwareUpdateAvailable", e);
            }

            return false;
        }

        // Convert the macAddress property to a byte array
        private static byte[] MacAddressToByteArray(string macAddress)
        {
            // When the parsing below is skipped, the result stays all zeros.
            byte[] byteArray = new byte[6];
            if (!String.IsNullOrEmpty(macAddress) && macAddress.Length >= 12)
            {
                // Colons and dashes are removed, so "00:11:22:33:44:55" and "00-11-22-33-44-55"
                // both become twelve hex digits.
                var mac = macAddress.Replace(":", string.Empty).Replace("-", string.Empty);
                for (int i = 0; i <= 5; i++)
                {
                    // Each pair of hex digits becomes one byte, for example "1A" gives 0x1A. A
                    // string with fewer than twelve digits left makes Substring throw, and the
                    // caller logs that failure.
                    byteArray[i] = byte.Parse(mac.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                }
            }
            return byteArray;
        }

        /// <summary>
        /// The members have the implicit values 0 to 3 in the order shown, so reordering them
        /// changes any stored or compared numeric value.
        /// </summary>
        public enum FirmwareUpdateResult
        {
            UserCanceled,
            Failed,
            NoUpdateAvailable,
            UpdateSucceeded,
        }
    }
}
