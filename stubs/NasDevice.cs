// Stand-in for a NAS device: an HTTP server on port 80 of the device's own loopback address, answering the REST
// calls of the plug-in, of discovery, of the share list and of the transfer module from the state in its device file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace QuickViewStubs
{
    [XmlRoot("device")]
    public class NasDeviceState
    {
        public string Address;
        public string Name;
        public string ModelNumber;
        public string SerialNumber;
        public string MacAddress;
        public string Description;
        public bool RaidSupport;
        public string FirmwareVersion;
        public string UpdateVersion;
        public string UpdateImage;
        public string UpdateReleaseNotes;
        public ulong StorageSize;
        public ulong StorageUsage;
        public string RaidStage;
        public string Temperature;
        [XmlArray("Users"), XmlArrayItem("User")]
        public List<DeviceUser> Users = new List<DeviceUser>();
        [XmlArray("Alerts"), XmlArrayItem("Alert")]
        public List<DeviceAlert> Alerts = new List<DeviceAlert>();
        [XmlArray("Shares"), XmlArrayItem("Share")]
        public List<string> Shares = new List<string>();
    }

    public class DeviceUser
    {
        public int Id;
        public string Name;
        public string FullName;
        public bool IsAdmin;
        public string Password;
    }

    public class DeviceAlert
    {
        public string Id;
        public string Title;
        public string Description;
        public uint Timestamp;
        /// <summary>Sent as the item's pubDate in place of the one made from Timestamp.</summary>
        public string PubDate;
    }

    public class NasDevice : IDisposable
    {
        private const string Api = "/api/1.0/rest/";
        private HttpListener _Listener;
        private readonly HashSet<string> _Sessions = new HashSet<string>();
        private int _FirmwareStep = -1;

        public NasDevice(NasDeviceState state)
        {
            State = state;
            Files = new Dictionary<string, byte[]>();
        }

        public NasDeviceState State { get; private set; }

        /// <summary>Files uploaded to the device, by "share/name".</summary>
        public Dictionary<string, byte[]> Files { get; private set; }

        public static NasDevice Load(string deviceFile)
        {
            using (var reader = File.OpenText(deviceFile))
            {
                return new NasDevice((NasDeviceState)new XmlSerializer(typeof(NasDeviceState)).Deserialize(reader));
            }
        }

        public bool IsRunning
        {
            get { return _Listener != null; }
        }

        public void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + State.Address + ":80/");
            listener.Start();
            _Listener = listener;
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        }

        /// <summary>Stops answering, as a device that is switched off.</summary>
        public void Stop()
        {
            HttpListener listener = Interlocked.Exchange(ref _Listener, null);
            if (listener != null)
            {
                listener.Close();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(x => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status = 200;
            string body = null;
            bool shutDown = false;
            try
            {
                lock (this)
                {
                    status = Handle(context.Request, out body, out shutDown);
                }
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
            }
            try
            {
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? String.Empty);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
            if (shutDown)
            {
                Stop();
            }
        }

        private int Handle(HttpListenerRequest request, out string body, out bool shutDown)
        {
            body = null;
            shutDown = false;
            string path = request.Url.AbsolutePath;
            if (!path.StartsWith(Api))
            {
                return 404;
            }
            string call = path.Substring(Api.Length);
            string method = request.HttpMethod;

            if (call.StartsWith("file_contents/") && method == "PUT")
            {
                return Store(Uri.UnescapeDataString(call.Substring("file_contents/".Length)), request);
            }

            XElement answer = null;
            switch (method + " " + call)
            {
                case "GET system_information":
                    answer = new XElement("system_information",
                        new XElement("name", State.Name),
                        new XElement("model_number", State.ModelNumber),
                        new XElement("model_description", State.Description),
                        new XElement("serial_number", State.SerialNumber),
                        new XElement("mac_address", State.MacAddress),
                        new XElement("raid_support", State.RaidSupport));
                    break;
                case "GET system_state":
                    answer = new XElement("system_state", new XElement("temperature", State.Temperature));
                    break;
                case "GET raid_status":
                    answer = new XElement("raid_status", new XElement("stage", State.RaidStage));
                    break;
                case "GET storage_usage":
                    answer = new XElement("storage_usage", new XElement("size", State.StorageSize), new XElement("usage", State.StorageUsage));
                    break;
                case "GET firmware_info":
                    bool available = !String.IsNullOrEmpty(State.UpdateVersion);
                    answer = new XElement("firmware_info",
                        new XElement("current_firmware", State.FirmwareVersion),
                        new XElement("upgrades",
                            new XElement("available", available),
                            new XElement("version", available ? State.UpdateVersion : ""),
                            new XElement("image", available ? State.UpdateImage : ""),
                            new XElement("releasenotes", available ? State.UpdateReleaseNotes : ""),
                            new XElement("master_key", false)));
                    break;
                case "GET users":
                    answer = new XElement("users", State.Users.Select(u => new XElement("user",
                        new XElement("user_id", u.Id),
                        new XElement("username", u.Name),
                        new XElement("fullname", u.FullName),
                        new XElement("is_admin", u.IsAdmin ? "true" : "false"),
                        new XElement("is_password", String.IsNullOrEmpty(u.Password) ? "false" : "true"))));
                    break;
                case "GET shares":
                    answer = new XElement("shares", State.Shares.Select(s => new XElement("share", new XElement("share_name", s))));
                    break;
                case "GET alerts":
                    answer = AlertFeed();
                    break;
                case "GET local_login":
                    DeviceUser user = State.Users.FirstOrDefault(u => u.Name == request.QueryString["username"]);
                    if (user == null || (user.Password ?? "") != (request.QueryString["password"] ?? ""))
                    {
                        return 401;
                    }
                    string session = Guid.NewGuid().ToString("N");
                    _Sessions.Add(session);
                    answer = new XElement("local_login", new XElement("session", session));
                    break;
                case "POST shutdown":
                    if (!IsAuthorized(request))
                    {
                        return 401;
                    }
                    shutDown = true;
                    break;
                case "DELETE alerts":
                    if (!IsAuthorized(request))
                    {
                        return 401;
                    }
                    if (State.Alerts.RemoveAll(a => a.Id == request.QueryString["alert_id"]) == 0)
                    {
                        return 404;
                    }
                    break;
                case "POST firmware_update":
                    if (!IsAuthorized(request))
                    {
                        return 401;
                    }
                    if (String.IsNullOrEmpty(State.UpdateVersion) || request.QueryString["image"] != State.UpdateImage)
                    {
                        return 400;
                    }
                    _FirmwareStep = 0;
                    break;
                case "GET firmware_update":
                    answer = FirmwareProgress();
                    break;
                default:
                    return 404;
            }
            body = answer == null ? null : answer.ToString();
            return 200;
        }

        private bool IsAuthorized(HttpListenerRequest request)
        {
            if (!State.Users.Any(u => u.IsAdmin && !String.IsNullOrEmpty(u.Password)))
            {
                return true;
            }
            Cookie session = request.Cookies["session"];
            return session != null && _Sessions.Contains(session.Value);
        }

        private XElement AlertFeed()
        {
            var items = State.Alerts.Select(a => new XElement("item",
                new XElement("title", a.Title),
                new XElement("link", String.Format("http://{0}/alerts?alert_id={1}&timestamp={2}", State.Address, a.Id, a.Timestamp)),
                new XElement("description", a.Description),
                new XElement("pubDate", a.PubDate ?? ((DateTime)new WDUtilities.PosixDateTime(a.Timestamp)).ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture))));
            return new XElement("rss", new XAttribute("version", "2.0"),
                new XElement("channel", new XElement("title", State.Name + " alerts"), items));
        }

        /// <summary>
        /// Each request moves a started update on: downloading 50, 100, then upgrading 50, 100, when the device
        /// runs the new version.
        /// </summary>
        private XElement FirmwareProgress()
        {
            string status = "idle";
            int percent = 0;
            if (_FirmwareStep >= 0)
            {
                _FirmwareStep = Math.Min(_FirmwareStep + 1, 4);
                status = _FirmwareStep <= 2 ? "downloading" : "upgrading";
                percent = _FirmwareStep % 2 == 1 ? 50 : 100;
                if (_FirmwareStep == 4 && !String.IsNullOrEmpty(State.UpdateVersion))
                {
                    State.FirmwareVersion = State.UpdateVersion;
                    State.UpdateVersion = null;
                }
            }
            return new XElement("firmware_update",
                new XElement("status", status),
                new XElement("completion_percent", percent),
                new XElement("error_code", ""),
                new XElement("error_description", ""));
        }

        /// <summary>Stores an upload; 409 when the file is there already, 507 when the device lacks the space.</summary>
        private int Store(string name, HttpListenerRequest request)
        {
            string share = name.Split('/')[0];
            if (!State.Shares.Contains(share))
            {
                return 404;
            }
            if (Files.ContainsKey(name))
            {
                return 409;
            }
            var content = new MemoryStream();
            request.InputStream.CopyTo(content);
            if (State.StorageUsage + (ulong)content.Length > State.StorageSize)
            {
                return 507;
            }
            // Uploads are kept only in memory and the device file is never written back, so they
            // and the added usage are lost when the process ends, unlike a real device that keeps
            // them on its disks.
            Files[name] = content.ToArray();
            State.StorageUsage += (ulong)content.Length;
            return 201;
        }
    }
}
