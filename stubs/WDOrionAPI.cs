// Stand-in for the NAS device API library: the local login against a device and the XML data classes of its answers.
using System;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WDOrionAPI
{
    public class Orion
    {
        private readonly string _IpAddress;

        public Orion(string ipAddress)
        {
            _IpAddress = ipAddress;
        }

        public bool LoginSuccess { get; private set; }

        /// <summary>The session the device gave at the last good login, sent as the "session" cookie.</summary>
        public string Session { get; private set; }

        public void LocalLogin(string username, string password, object state)
        {
            LoginSuccess = false;
            Session = null;
            string address = String.Format("http://{0}/api/1.0/rest/local_login?username={1}&password={2}",
                _IpAddress, Uri.EscapeDataString(username ?? ""), Uri.EscapeDataString(password ?? ""));
            using (var client = new WebClient())
            {
                Session = (string)XElement.Parse(client.DownloadString(address)).Element("session");
                LoginSuccess = true;
            }
        }
    }
}

namespace WDOrionAPI.Serializable
{
    [XmlRoot("system_information")]
    public class SystemInformation
    {
        [XmlElement("model_description")]
        public string ModelDescription { get; set; }
    }

    [XmlRoot("system_state")]
    public class SystemState
    {
        [XmlElement("temperature")]
        public string Temperature { get; set; }
    }

    [XmlRoot("raid_status")]
    public class UserRaidStatus
    {
        [XmlElement("stage")]
        public string Stage { get; set; }
    }

    [XmlRoot("storage_usage")]
    public class StorageUsage
    {
        [XmlElement("size")]
        public ulong Size { get; set; }

        [XmlElement("usage")]
        public ulong Usage { get; set; }
    }
}
