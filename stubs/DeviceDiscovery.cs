// Stand-in for the device discovery library: instead of searching the network it asks each loopback address listed in
// QV_NAS_ADDRESSES (comma separated) who it is, and hands out a view model for each NAS that answers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace ObsaVio.DeviceDiscoveryModel
{
    using ObsaVio.DevicePlugin;
    using ObsaVio.DeviceViewModel;

    public class DeviceModelBase
    {
        public string DeviceName { get; set; }
        public string FriendlyName { get; set; }
        public string ProductID { get; set; }
    }

    public class NASDeviceModel : DeviceModelBase
    {
        public string IP { get; set; }
        public Uri URL { get; set; }
        public string DeviceUniqueID { get; set; }
        public string SerialNumber { get; set; }
        public string ModelNumber { get; set; }
        public string MacAddress { get; set; }
        public string PresentationURL { get; set; }
    }

    public class DASDeviceModel : DeviceModelBase
    {
        public ulong Capacity { get; set; }
        public List<char> PartitionDriveLetters { get; set; }
        public string DeviceID { get; set; }
    }

    public class DeviceViewModelEventArgs : EventArgs
    {
        public DeviceViewModelEventArgs(IDeviceViewModel deviceView)
        {
            DeviceView = deviceView;
        }

        public IDeviceViewModel DeviceView { get; private set; }
    }

    public class DeviceDiscovery : INotifyPropertyChanged
    {
        private readonly Dictionary<string, NASViewModelBase> _Answered = new Dictionary<string, NASViewModelBase>();

        public DeviceDiscovery(bool discoverNas)
        {
        }

        public event EventHandler<DeviceViewModelEventArgs> DeviceViewAdded;
        public event EventHandler<DeviceViewModelEventArgs> DeviceViewRemoved;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsNASDiscoveryInProgress { get; private set; }
        public bool IsDASDiscoveryInProgress { get { return false; } }
        public bool IsNASDiscoveryCompleted { get; private set; }

        public void StartNASDiscovery()
        {
            IsNASDiscoveryInProgress = true;
            new Thread(Discover) { IsBackground = true }.Start();
        }

        private void Discover()
        {
            string list = Environment.GetEnvironmentVariable("QV_NAS_ADDRESSES") ?? "";
            foreach (string address in list.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                IPAddress ip;
                if (!IPAddress.TryParse(address, out ip) || !IPAddress.IsLoopback(ip))
                {
                    continue;
                }
                NASViewModelBase view = Ask(address);
                if (view != null)
                {
                    _Answered[address] = view;
                    Raise(DeviceViewAdded, view);
                }
                else if (_Answered.TryGetValue(address, out view))
                {
                    _Answered.Remove(address);
                    Raise(DeviceViewRemoved, view);
                }
            }
            IsNASDiscoveryCompleted = true;
            IsNASDiscoveryInProgress = false;
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs("NASDiscoveryCompleted"));
            }
        }

        private void Raise(EventHandler<DeviceViewModelEventArgs> handler, IDeviceViewModel view)
        {
            if (handler != null)
            {
                handler(this, new DeviceViewModelEventArgs(view));
            }
        }

        /// <summary>The device's view model, the same one each time it answers, or null when it does not.</summary>
        private NASViewModelBase Ask(string address)
        {
            XElement info;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://" + address + "/api/1.0/rest/system_information");
                request.Timeout = 3000;
                using (var response = request.GetResponse())
                {
                    info = XElement.Load(response.GetResponseStream());
                }
            }
            catch (Exception)
            {
                return null;
            }
            NASViewModelBase view;
            if (!_Answered.TryGetValue(address, out view))
            {
                view = new NASViewModelBase(new NASDeviceModel());
            }
            var model = (NASDeviceModel)view.DeviceModel;
            model.IP = address;
            model.FriendlyName = (string)info.Element("name");
            model.DeviceName = (string)info.Element("model_description");
            model.ModelNumber = (string)info.Element("model_number");
            model.ProductID = model.ModelNumber;
            model.SerialNumber = (string)info.Element("serial_number");
            model.MacAddress = (string)info.Element("mac_address");
            model.DeviceUniqueID = "nas:" + model.SerialNumber;
            model.PresentationURL = "http://" + address + "/";
            view.IsSupportsRaidConfiguration = (bool)info.Element("raid_support");
            return view;
        }
    }
}

namespace ObsaVio.DevicePlugin
{
    using ObsaVio.DeviceDiscoveryModel;

    public interface IDeviceViewModel
    {
        DeviceModelBase DeviceModel { get; }
        string FriendlyName { get; }
        string DeviceName { get; }
        string SerialNumber { get; }
        string DeviceUniqueID { get; }
        Uri DeviceImageFrontFacing { get; }
    }
}

namespace ObsaVio.DeviceViewModel
{
    using ObsaVio.DeviceDiscoveryModel;
    using ObsaVio.DevicePlugin;

    public class NASViewModelBase : IDeviceViewModel
    {
        public NASViewModelBase(NASDeviceModel model)
        {
            DeviceModel = model;
        }

        public DeviceModelBase DeviceModel { get; private set; }
        public string FriendlyName { get { return DeviceModel.FriendlyName; } }
        public string DeviceName { get { return DeviceModel.DeviceName; } }
        public string SerialNumber { get { return ((NASDeviceModel)DeviceModel).SerialNumber; } }
        public string DeviceUniqueID { get { return ((NASDeviceModel)DeviceModel).DeviceUniqueID; } }
        public Uri DeviceImageFrontFacing { get { return null; } }
        public bool IsSupportsRaidConfiguration { get; set; }
    }
}
