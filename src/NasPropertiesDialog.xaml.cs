/*
 * A modal WPF dialog shows a property list for a NAS device. Once the window loads, a background
 * task queries the device at its IP address through NasActions and builds a new collection of
 * label/value rows. The finished collection is sent to the UI thread through the dispatcher, where
 * the DevicePropertyList setter swaps it in and raises a change notification. The device image and
 * name come straight from the view model, and the labels are localized strings. The Close button
 * sets DialogResult to true, so Popup then returns Yes.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;

using ObsaVio.QuickViewPlugin;
using ObsaVio.DeviceDiscoveryModel;
using WDOrionAPI.Serializable;
using ObsaVio.DevicePlugin;
using ObsaVio.DeviceViewModel;

using WDUtilities.Converters;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// Interaction logic for NasPropertiesDialog.xaml
    /// </summary>
    public partial class NasPropertiesDialog : Window, INotifyPropertyChanged
    {
        IDeviceViewModel _DeviceViewModel;
        /// <summary>
        /// Cast with as, so this is null for any other model type; Window_Loaded and GetDeviceInfo
        /// read its IP, name, serial number and presentation URL.
        /// </summary>
        NASDeviceModel _NasDeviceModel;

        /// <summary>
        /// Starts empty, so the bound list shows no rows until the background query delivers its
        /// collection.
        /// </summary>
        ObservableCollection<NasProperty> _DevicePropertyList;

        public event PropertyChangedEventHandler PropertyChanged;

        public NasPropertiesDialog( IDeviceViewModel device)
        {
            _DeviceViewModel = device;
            _NasDeviceModel = device.DeviceModel as NASDeviceModel;
            _DevicePropertyList = new ObservableCollection<NasProperty>();

            InitializeComponent();

            this.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(OnMouseLeftButtonDown);

            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            DataContext = this;
        }

        /// <summary>
        /// Show dialog
        /// </summary>
        public MessageBoxResult Popup()
        {
            bool result = ShowDialog().Value;
            if (Owner != null)
                Owner.Focus();
            if (!result)
                return MessageBoxResult.No;
            return MessageBoxResult.Yes;
        }

		public String TitleString
        {
            get { return Utilities.GetLocalizedString("PROPERTIES"); }
        }

        public Uri DeviceImagePath
        {
            get { return _DeviceViewModel.DeviceImageFrontFacing; }
        }

        public string DeviceName
        {
            get { return _DeviceViewModel.FriendlyName; }
        }

        public ObservableCollection<NasProperty> DevicePropertyList
        {
            get { return _DevicePropertyList; }
            set
            {
                // The old collection is emptied before the field takes the new instance, and the
                // notification is raised after the lock so bindings pick up the new collection.
                lock (_DevicePropertyList)
                {
                    _DevicePropertyList.Clear();
                    _DevicePropertyList = value;
                }
                OnPropertyChanged("DevicePropertyList");
            }
        }

        public String CloseString
        {
            get
            {
                return Utilities.GetLocalizedString("CLOSE");
            }
        }

        /// <summary>
        /// Runs on a worker thread and only builds a local collection, touching no UI element; the
        /// rows appear in the order they are added here.
        /// </summary>
        private void GetDeviceInfo(string ipAddress)
        {
            ObservableCollection<NasProperty> propertyList = new ObservableCollection<NasProperty>();

            SystemInformation systemInformation = NasActions.GetSystemInformation(ipAddress);
            // The description row appears only when system information is returned; the model
            // name, IP, serial number and web page rows are always added.
            if (systemInformation != null)
                propertyList.Add(new NasProperty(Utilities.GetLocalizedString("DESCRIPTION"), systemInformation.ModelDescription));
            propertyList.Add(new NasProperty(Utilities.GetLocalizedString("MODEL_NAME"), _NasDeviceModel.DeviceName));
            propertyList.Add(new NasProperty(Utilities.GetLocalizedString("IP_ADDRESS"), ipAddress));
            propertyList.Add(new NasProperty(Utilities.GetLocalizedString("SERIAL_NUMBER"), _NasDeviceModel.SerialNumber));

            // Get device firmware version
            Version firmwareVersion = NasActions.GetFirmwareVersion(ipAddress);
            // A device that gives no version comes back as the default Version (0.0): no row then.
            string firmwareVersionString = firmwareVersion == new Version() ? string.Empty : string.Format("{0}.{1}.{2}", firmwareVersion.Major, firmwareVersion.Minor, firmwareVersion.Build);
            if (!string.IsNullOrEmpty(firmwareVersionString))
                propertyList.Add(new NasProperty(Utilities.GetLocalizedString("FIRMWARE_VERSION_lbl"), firmwareVersionString));

            // Add web page
            propertyList.Add(new NasProperty(Utilities.GetLocalizedString("DEVICE_WEBPAGE"), _NasDeviceModel.PresentationURL));

            // Add free user space
            StorageUsage storageUsage = NasActions.GetStorageUsage(ipAddress);
            if (storageUsage != null)
            {
                // Add storage space
                ulong totalSize = storageUsage.Size;
                ulong totalUsage = storageUsage.Usage;
                // Free space is size minus usage, e.g. a size of 4,000 with 1,500 used gives
                // 2,500; both values are formatted with "N2".
                ulong totalFree = totalSize - totalUsage;
                string totalFreeString = BytesToString.TotalString(totalFree, "N2");
                propertyList.Add(new NasProperty(Utilities.GetLocalizedString("FREE_SPACE"), totalFreeString));
                string totalSizeString = BytesToString.TotalString(totalSize, "N2");
                propertyList.Add(new NasProperty(Utilities.GetLocalizedString("TOTAL_SIZE"), totalSizeString));
            }

            // Add device raid status if device supports raid configuration
            NASViewModelBase nasViewModelBase = _DeviceViewModel as NASViewModelBase;
            // The RAID row is added only for view models that are NASViewModelBase, report RAID
            // support and return a non-empty status.
            if ((nasViewModelBase != null) && nasViewModelBase.IsSupportsRaidConfiguration)
            {
                string raidStatus = NasActions.GetUserRaidStatus(ipAddress);
                if(!string.IsNullOrEmpty(raidStatus))
                    propertyList.Add(new NasProperty(Utilities.GetLocalizedString("RAID_STATUS_lbl"), raidStatus));
            }

            // Get device temperature
            string temperature = NasActions.GetSystemState(ipAddress);
            // GetSystemState supplies the text for the temperature row, which is skipped when it
            // is empty.
            if (!string.IsNullOrEmpty(temperature))
                propertyList.Add(new NasProperty(Utilities.GetLocalizedString("TEMPERATURE"), temperature));

            // The setter must run on the UI thread, so the assignment is queued at Send, the
            // highest dispatcher priority; BeginInvoke does not wait, so the worker finishes right
            // away.
            Action action = () => { this.DevicePropertyList = propertyList; };
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, action);
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The device queries run on a thread-pool task so the network calls do not block the
            // dialog as it opens.
            Task.Factory.StartNew(() => { GetDeviceInfo(_NasDeviceModel.IP); });
        }

        void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            // The Close button always yields Yes from Popup; closing the window any other way
            // yields No.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Invoke PropertyChanged manually, since we are implementing INotifyPropertyChanged.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
