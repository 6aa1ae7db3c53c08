/*
 * Reads a NAS device's state and sends its admin commands over HTTP. Each public method goes
 * through Call, which sends one request and returns the answer body as text, then reads that text
 * as XML, either whole into a serializable type through Get or element by element. LoginToDevice
 * must come before any call that needs a session. Errors differ by method: most let WebException
 * and XML errors reach the caller, Succeeds turns an HTTP error answer into false, and
 * GetFirmwareUpdateProgress turns any WebException into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using WDOrionAPI;
using WDOrionAPI.Serializable;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// REST client of a NAS device, over http://{IpAddress}/api/1.0/rest/... Requests carry the session of the last
    /// good login through Orion, as the device's admin requests need when the admin has a password.
    /// </summary>
    public class RestInterface : IDisposable
    {
        public RestInterface(string ipAddress)
        {
            IpAddress = ipAddress;
            // Orion lives as long as this instance, so a session it gets at login is reused by
            // every later Call.
            Orion = new Orion(ipAddress);
        }

        public string IpAddress { get; private set; }

        public Orion Orion { get; private set; }

        public SystemInformation GetSystemInformation()
        {
            return Get<SystemInformation>("system_information");
        }

        public SystemState GetSystemState()
        {
            return Get<SystemState>("system_state");
        }

        public UserRaidStatus GetUserRaidStatus()
        {
            return Get<UserRaidStatus>("raid_status");
        }

        public StorageUsage GetStorageUsage()
        {
            return Get<StorageUsage>("storage_usage");
        }

        public Version GetDeviceFirmwareVersion()
        {
            // The Version constructor throws when current_firmware is missing or not a valid
            // version. '2.10.302' gives major 2, minor 10, build 302.
            return new Version((string)XElement.Parse(Call("GET", "firmware_info", IpAddress)).Element("current_firmware"));
        }

        public bool IsFirmwareUpdateAvailable(out string newVersion, out string urlToFirmware, out string urlToReleaseNotes, out bool isMasterKey)
        {
            // A missing upgrades element fails with NullReferenceException, and a missing
            // available or master_key fails with ArgumentNullException from the bool cast. Missing
            // string elements give null.
            XElement upgrades = XElement.Parse(Call("GET", "firmware_info", IpAddress)).Element("upgrades");
            newVersion = (string)upgrades.Element("version");
            urlToFirmware = (string)upgrades.Element("image");
            urlToReleaseNotes = (string)upgrades.Element("releasenotes");
            isMasterKey = (bool)upgrades.Element("master_key");
            return (bool)upgrades.Element("available");
        }

        /// <summary>
        /// The device's admin user, and whether a login is needed: it is when an admin has a password.
        /// </summary>
        public bool GetAdminUser(string ipAddress, out string adminUsername, out bool loginRequired)
        {
            // This asks the ipAddress argument, not IpAddress, though it still sends this
            // instance's session.
            List<UserInfo> users = XElement.Parse(Call("GET", "users", ipAddress)).Elements("user")
                .Select(u => new UserInfo((string)u.Element("user_id"), (string)u.Element("username"), (string)u.Element("fullname"), (string)u.Element("is_admin"), (string)u.Element("is_password")))
                .ToList();
            adminUsername = UserInfo.GetAdminUser(users).UserName;
            loginRequired = UserInfo.IsDeviceLocked(users);
            // Returns true whenever it returns at all; failures come out as exceptions.
            return true;
        }

        public bool LoginToDevice(string username, string password)
        {
            try
            {
                // Only WebException is swallowed; the result then comes from Orion.LoginSuccess.
                Orion.LocalLogin(username, password, null);
            }
            catch (WebException)
            {
            }
            return Orion.LoginSuccess;
        }

        public void Shutdown(string username, string password)
        {
            // The login result is ignored: the shutdown is sent anyway, and a refusal reaches the
            // caller as a WebException.
            LoginToDevice(username, password);
            Call("POST", "shutdown", IpAddress);
        }

        public bool ClearAlert(string alertId)
        {
            // The id is escaped, so 'a b&c' is sent as alert_id=a%20b%26c.
            return Succeeds("DELETE", "alerts?alert_id=" + Uri.EscapeDataString(alertId));
        }

        public bool StartFirmwareUpdate(string urlToFirmware)
        {
            return Succeeds("POST", "firmware_update?image=" + Uri.EscapeDataString(urlToFirmware));
        }

        /// <summary>
        /// Status is idle, downloading, upgrading or failed; false when the device does not answer the request.
        /// </summary>
        public bool GetFirmwareUpdateProgress(out string status, out string percent, out string errorCode, out string errorDescription)
        {
            // The outputs start empty for the false path. After an answer, a missing element gives
            // null.
            status = percent = errorCode = errorDescription = string.Empty;
            XElement progress;
            try
            {
                progress = XElement.Parse(Call("GET", "firmware_update", IpAddress));
            }
            catch (WebException)
            {
                return false;
            }
            status = (string)progress.Element("status");
            percent = (string)progress.Element("completion_percent");
            errorCode = (string)progress.Element("error_code");
            errorDescription = (string)progress.Element("error_description");
            return true;
        }

        public void Dispose()
        {
        }

        private T Get<T>(string call)
        {
            using (var reader = new StringReader(Call("GET", call, IpAddress)))
            {
                // A new serializer is made on every call, and a root element that T does not
                // expect makes Deserialize throw InvalidOperationException.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        private bool Succeeds(string method, string call)
        {
            try
            {
                Call(method, call, IpAddress);
                return true;
            }
            catch (WebException e) when (e.Response != null)
            {
                return false;
            }
        }

        private string Call(string method, string call, string ipAddress)
        {
            var request = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}/api/1.0/rest/{1}", ipAddress, call));
            request.Method = method;
            request.Timeout = 10000;
            if (Orion.Session != null)
            {
                request.Headers.Add(HttpRequestHeader.Cookie, "session=" + Orion.Session);
            }
            if (method != "GET")
            {
                // Requests other than GET carry no body, and a ContentLength of 0 states that in
                // the header.
                request.ContentLength = 0;
            }
            // GetResponse throws WebException for an HTTP error status too, not only for a failed
            // connection.
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
