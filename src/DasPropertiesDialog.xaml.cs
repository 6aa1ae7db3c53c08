/*
 * Shows a modal, borderless properties window for one device view model. The constructor fills an
 * ordered list of label and value rows once. Storage usage is summed from the Windows drives on
 * the device's partitions, three status codes are each read through a new ApolloDrive, and the
 * text fields come straight from the view model. The DAS property casts the view model's model to
 * DASDeviceModel and throws when it is of another kind. The rows are never refreshed after
 * construction, so they show the values from when the dialog was built. Popup maps the close
 * button to Yes.
 */
namespace ObsaVio.QuickViewPlugin
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for the Das Device Properties dialog
    /// </summary>
    public partial class DasPropertiesDialog : Window, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Constructor

        public DasPropertiesDialog(ObsaVio.DevicePlugin.IDeviceViewModel device)
        {
            // The view model is stored first because every Get method below reads it, and the
            // order of the Add calls is the order of the collection.
            _DasDeviceViewModel = device;
            _DevicePropertyList = new ObservableCollection<DasProperty>();
            // GetStorageUsage reads DAS outside any try. A device model that is not a
            // DASDeviceModel therefore throws out of this constructor; a drive DriveInfo cannot
            // read shows UNKNOWN, as the three status rows that follow do.
            _DevicePropertyList.Add(new DasProperty(Utilities.GetLocalizedString("STORAGE_USAGE"), this.GetStorageUsage()));
            _DevicePropertyList.Add(new DasProperty(Utilities.GetLocalizedString("TEMPERATURE"), this.GetDiskTemperature()));
            _DevicePropertyList.Add(new DasProperty(Utilities.GetLocalizedString("LOCKED"), this.GetLockedStatus()));
            _DevicePropertyList.Add(new DasProperty(Utilities.GetLocalizedString("RAID"), this.GetRaidStatus()));
            _DevicePropertyList.Add(new DasProperty(Utilities.GetLocalizedString("DESCRIPTION"), this.GetDescription()));
            _DevicePropertyList.Add(new DasProperty(Utilities.GetLocalizedString("MODEL_NUMBER"), this.GetModelNumber()));
            _DevicePropertyList.Add(new DasProperty(Utilities.GetLocalizedString("SERIAL_NUMBER"), this.GetSerialNumber()));

            // The rows exist before InitializeComponent and DataContext are set, so the bound list
            // is already full when the window first binds.
            this.InitializeComponent();

            // borderless dialog can be moved with left mouse button
            this.MouseLeftButtonDown += this.OnMouseLeftButtonDown;

            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            this.DataContext = this;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Yes only when Close_Click set DialogResult to true, otherwise No; the owner is refocused
        /// either way.
        /// </summary>
        public MessageBoxResult Popup()
        {
            if (!this.ShowDialog().Value)
            {
                if (this.Owner != null)
                {
                    this.Owner.Focus();
                }

                return MessageBoxResult.No;
            }

            if (this.Owner != null)
            {
                this.Owner.Focus();
            }

            return MessageBoxResult.Yes;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Private auto-properties; the list is handed to bindings read-only through
        /// DevicePropertyList.
        /// </summary>
        ObsaVio.DevicePlugin.IDeviceViewModel _DasDeviceViewModel
        {
            get;
            set;
        }

        ObservableCollection<DasProperty> _DevicePropertyList
        {
            get;
            set;
        }

        public string TitleString
        {
            get
            {
                return Utilities.GetLocalizedString("PROPERTIES");
            }
        }

        public Uri DeviceImagePath
        {
            get
            {
                // Read from the view model on each get; no change notification is raised for it.
                return this._DasDeviceViewModel.DeviceImageFrontFacing;
            }
        }

        public string DeviceName
        {
            get
            {
                return this._DasDeviceViewModel.FriendlyName;
            }
        }

        public ObservableCollection<DasProperty> DevicePropertyList
        {
            get
            {
                return _DevicePropertyList;
            }
        }

        public string CloseString
        {
            get
            {
                return Utilities.GetLocalizedString("CLOSE");
            }
        }

        #endregion

        #region Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        #endregion

        #region Device Methods

        /// <summary>
        /// Casts again on every access. A model of another type, or a null model, makes the cast
        /// give null, and this throws NullReferenceException. Inside the three status getters that
        /// exception is caught, logged and shown as UNKNOWN.
        /// </summary>
        private ObsaVio.DeviceDiscoveryModel.DASDeviceModel DAS
        {
            get
            {
                ObsaVio.DeviceDiscoveryModel.DASDeviceModel dasDeviceModel = this._DasDeviceViewModel.DeviceModel as ObsaVio.DeviceDiscoveryModel.DASDeviceModel;
                if (dasDeviceModel == null)
                {
                    throw new NullReferenceException();
                }

                return dasDeviceModel;
            }
        }

        private string GetStorageUsage()
        {
            string percentageUsed = string.Empty;

            // firmware won't give us these values until 100% initialized.
            if (this.DAS.Capacity == 0 || this.DAS.PartitionDriveLetters.Count == 0)
            {
                // Zero capacity or no drive letters gives "0%" without touching DriveInfo, which
                // also avoids dividing by a zero Capacity.
                percentageUsed = "0";
            }
            else
            {
                ulong spaceUsed = 0;
                DriveInfo driveInfo;

                try
                {
                    // Sums used bytes, taken as total size minus the free space available to the
                    // current user, over every partition letter. If any single drive fails, the
                    // whole sum is abandoned.
                    foreach (char driveLetter in this.DAS.PartitionDriveLetters)
                    {
                        driveInfo = new DriveInfo(driveLetter.ToString());
                        spaceUsed += (ulong)(driveInfo.TotalSize - driveInfo.AvailableFreeSpace);
                    }
                }
                catch (Exception ex)
                {
                    // A locked or not ready partition has no size to read.
                    Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.DasPropertiesDialog.GetStorageUsage", ex);
                    return Utilities.GetLocalizedString("UNKNOWN");
                }

                // calculate percentage used
                float percentage = (float)(spaceUsed * 100.0) / this.DAS.Capacity;
                // If the percentage is less than 1, show two digits for accuracy
                if (percentage < 1.0)
                {
                    // Example: 5 used against a capacity of 1000 gives 0.5, shown as "0.50",
                    // written with the current culture's decimal separator.
                    percentageUsed = percentage.ToString("0.00");
                }
                else
                {
                    // The cast truncates rather than rounds, so 99.9 shows as "99" and 25.7 as
                    // "25".
                    percentageUsed = ((int)percentage).ToString();
                }
            }

            // Every path that reaches this point appends the sign, for example "0%" or "25%". The
            // UNKNOWN return in the catch skips it.
            percentageUsed += "%";

            return percentageUsed;
        }

        private string GetDiskTemperature()
        {
            string diskTemperature;

            try
            {
                // Each status getter creates and disposes its own ApolloDrive, so building the
                // three rows uses three separate instances.
                using (ApolloDrive deviceApollo = new ApolloDrive())
                {
                    // Starting at -1 means that a successful call which leaves the value unchanged
                    // still ends up in default.
                    int diskStatus = -1;
                    // A false return skips the switch and falls through to the UNKNOWN return
                    // below, just as an exception does after it is logged.
                    if (deviceApollo.GetTemperature(this.DAS.DeviceID, ref diskStatus))
                    {
                        switch (diskStatus)
                        {
                            // Codes 0 to 2 map to OK, WARM and HOT; every other code shows
                            // UNKNOWN.
                            case 0:
                                diskTemperature = Utilities.GetLocalizedString("OK");
                                break;
                            case 1:
                                diskTemperature = Utilities.GetLocalizedString("WARM");
                                break;
                            case 2:
                                diskTemperature = Utilities.GetLocalizedString("HOT");
                                break;
                            default:
                                // No case for case -1
                                diskTemperature = Utilities.GetLocalizedString("UNKNOWN");
                                break;
                        }

                        return diskTemperature;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.DasPropertiesDialog.GetDiskTemperature", ex);
            }

            return Utilities.GetLocalizedString("UNKNOWN");
        }

        private string GetLockedStatus()
        {
            string lockStatus;

            try
            {
                using (ApolloDrive deviceApollo = new ApolloDrive())
                {
                    int diskStatus = -1;
                    // Codes 0 to 4 map to unencrypted, unlocked, locked, locked out and
                    // uninitialized. A false return, an exception or any other code gives UNKNOWN.
                    if (deviceApollo.GetLock(this.DAS.DeviceID, ref diskStatus))
                    {
                        switch (diskStatus)
                        {
                            case 0:
                                lockStatus = Utilities.GetLocalizedString("UNENCRYPTED");
                                break;
                            case 1:
                                lockStatus = Utilities.GetLocalizedString("UNLOCKED");
                                break;
                            case 2:
                                lockStatus = Utilities.GetLocalizedString("LOCKED");
                                break;
                            case 3:
                                lockStatus = Utilities.GetLocalizedString("LOCKEDOUT");
                                break;
                            case 4:
                                lockStatus = Utilities.GetLocalizedString("UNINITIALIZED");
                                break;
                            default:
                                // No case for case -1
                                lockStatus = Utilities.GetLocalizedString("UNKNOWN");
                                break;
                        }

                        return lockStatus;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.DasPropertiesDialog.GetLockedStatus", ex);
            }

            return Utilities.GetLocalizedString("UNKNOWN");
        }

        private string GetRaidStatus()
        {
            string raidStatus;

            try
            {
                using (ApolloDrive deviceApollo = new ApolloDrive())
                {
                    int diskStatus = -1;
                    if (deviceApollo.GetRaid(this.DAS.DeviceID, ref diskStatus))
                    {
                        // Codes 0 to 5 each have their own label; code 6 and every unlisted code
                        // both show UNKNOWN.
                        switch (diskStatus)
                        {
                            case 0:
                                raidStatus = Utilities.GetLocalizedString("NONE");
                                break;
                            case 1:
                                raidStatus = Utilities.GetLocalizedString("HEALTHY");
                                break;
                            case 2:
                                raidStatus = Utilities.GetLocalizedString("DEGRADED");
                                break;
                            case 3:
                                raidStatus = Utilities.GetLocalizedString("REBUILDING");
                                break;
                            case 4:
                                raidStatus = Utilities.GetLocalizedString("FAILED");
                                break;
                            case 5:
                                raidStatus = Utilities.GetLocalizedString("NOT_CONFIGURED");
                                break;
                            case 6:
                                raidStatus = Utilities.GetLocalizedString("UNKNOWN");
                                break;
                            default:
                                // No case for case -1
                                raidStatus = Utilities.GetLocalizedString("UNKNOWN");
                                break;
                        }

                        return raidStatus;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.DasPropertiesDialog.GetRaidStatus", ex);
            }

            return Utilities.GetLocalizedString("UNKNOWN");
        }

        private string GetDescription()
        {
            // This row and the two after it are read without any catch, so a null DeviceModel here
            // would throw out of the constructor.
            return this._DasDeviceViewModel.DeviceModel.DeviceName;
        }

        private string GetModelNumber()
        {
            return this._DasDeviceViewModel.DeviceModel.ProductID;
        }

        private string GetSerialNumber()
        {
            // Taken from the view model itself rather than from its DeviceModel.
            return this._DasDeviceViewModel.SerialNumber;
        }

        #endregion
    }
}
