/*
 * Builds and maintains a device menu and notifications for network storage devices: discovery
 * events fill NASes, BuildNASMenu turns that list plus remembered wake-on-LAN devices into
 * _MenuNAS, and MenuChanged tells the reader to fetch MenuItems again. The constructor creates
 * four timers that drive periodic NAS discovery, software and NAS firmware update checks, and
 * alert polling. Their callbacks run on thread-pool threads, so the shared lists and menus are
 * guarded by locks on the collections themselves. When transfers are enabled, status events from
 * the WDTransferMain singleton rewrite a device's upload submenu and raise notifications through
 * the callback registered via Notify. Lazily created RelayCommands are bound to the menu entries,
 * and Dispose stops the timers, the transfer module when this instance enabled it, and queued
 * background work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MVVM;
using ObsaVio.DeviceDiscoveryModel;
using ObsaVio.DevicePlugin;
using ObsaVio.WDTransfer;
using ObsaVio.WDTransfer.Models.FileTransfer;
using WDAppPlugin;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;
using WDMenu.Factories;
using WDMenu.Functions;
using WDNotify.Factories;
using WDNotify.Functions;
using System.Collections;
using WDUtilities;
using System.Security.Principal;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// The constructor starts the timers and the transfer hookup, so Dispose is what stops them.
    /// Until then the timers keep calling back into this object on thread-pool threads.
    /// </summary>
    public class QV : IWDMenu, IWDNotify, IPropertyBag, IDisposable
    {
        /// <summary>
        /// Held for the lifetime of this object. Whether this instance created it decides whether
        /// the transfer module is enabled, as set in the constructor.
        /// </summary>
        private Mutex _SingleInstanceMutex;

        private DeviceDiscovery _DeviceDiscovery;
        /// <summary>
        /// Holds DeviceUniqueID values. NASDeviceMenuItems reads it to decide whether the firmware
        /// entry is visible, and OnCheckForNasFirmwareUpdate rebuilds it from scratch on each run.
        /// </summary>
        private List<String> _FirmwareUpdateAvailableList;   // List of NASes with firmware update available
        /// <summary>
        /// Maps a NAS that was just told to shut down to its one-shot timer. While a model with the
        /// same serial number is present here, OnDeviceViewModelAdded ignores that NAS, so it is
        /// not listed as active while it powers off.
        /// </summary>
        private Dictionary<NASDeviceModel, Timer> _NasShutdownDevices;

        /// <summary>
        /// Discovered NASes keyed by DeviceUniqueID, so a device reported twice is kept once. The
        /// collection itself is the lock for every read and write of it.
        /// </summary>
        private readonly SortedList<string, IDeviceViewModel> NASes;
        private readonly SortedList<string, IDeviceViewModel> DASes;
        private readonly SortedList<string, IDeviceViewModel> WDTVs;

        private readonly IMenuOption _AboutQuickViewMenu;
        private readonly IMenuOption _SoftwareUpdateQuickViewMenu;

        /// <summary>
        /// Cancelled in Dispose. This keeps queued tasks that have not started from running, and it
        /// ends the five-second stagger wait in CheckForAlerts early so the check is skipped.
        /// </summary>
        private CancellationTokenSource _CTS;

        /// <summary>
        /// Start delays and periods come from app settings. Callbacks run on thread-pool threads
        /// and may overlap with each other and with discovery and transfer event handlers.
        /// </summary>
        private Timer _NasDiscoveryTimer;
        private Timer _SoftwareUpdateCheckTimer;
        private Timer _NasFirmwareUpdateCheckTimer;
        private Timer _NasAlertCheckingTimer;

        /// <summary>
        /// Once true, OnCheckForSoftwareUpdate returns at once on every later tick. It goes back to
        /// false only when a check throws.
        /// </summary>
        public bool IsUpdateAvailable;

        /// <summary>
        /// Last transfer status applied to any device menu. A notification is raised only when a
        /// new status differs from it in kind, so the first event after start-up never notifies.
        /// </summary>
        private TransferStatus _PreviousStatus;

        /// <summary>
        /// Top-level NAS menu entries. Each Tag is either the IDeviceViewModel or the
        /// WakeOnLanDeviceType the entry stands for, and the list object is also the lock that
        /// guards the list and edits to its entries.
        /// </summary>
        private readonly List<IMenuItem> _MenuNAS;
        private readonly List<IMenuItem> _MenuDAS;
        private readonly List<IMenuItem> _MenuWDTV;

        /// <summary>
        /// Runs once before any instance exists. It installs CertificateValidationCallback for
        /// every HTTPS request in the process and enables TLS 1.0, 1.1 and 1.2.
        /// </summary>
        static QV()
        {
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallback;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// IP addresses of discovered NASes, compared case-insensitively. The field is static
        /// because the static certificate callback reads it, so all instances share one set.
        /// </summary>
        private static readonly HashSet<string> _NasHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The constructor overwrites this from the Transfer app setting and then clears it when
        /// another instance in the same session already owns the mutex.
        /// </summary>
        private bool _TransferEnabled = true;

        /// <summary>
        /// Localized texts resolved once per instance by the field initializers before the
        /// constructor body runs. Several are composite format strings that
        /// ChangeMenuItemTransferStatus and BuildTransferMenu fill with counts or device names.
        /// </summary>
        private string ALL_FILES_SUCCESSFULLY_UPLOADED = Utilities.GetLocalizedString("ALL_FILES_SUCCESSFULLY_UPLOADED");
        private string SOME_FILES_UPLOADED_FORMAT = Utilities.GetLocalizedString("SOME_FILES_SUCCESSFULLY_UPLOADED");
        private string NO_FILE_UPLOADED_FORMAT = Utilities.GetLocalizedString("NO_FILE_SUCCESSFULLY_UPLOADED_txt");
        private string UPLOAD_COMPLETE = Utilities.GetLocalizedString("UPLOAD_COMPLETE");
        private string FILES_FAILED_TO_UPLOAD = Utilities.GetLocalizedString("FILES_FAILED_TO_UPLOAD");
        private string FILE_FAILED_TO_UPLOAD = Utilities.GetLocalizedString("FILE_FAILED_TO_UPLOAD");
        private string CONNECTION_LOST = Utilities.GetLocalizedString("CONNECTION_LOST");
        private string CONNECTION_RESTORED = Utilities.GetLocalizedString("CONNECTION_RESTORED");
        private string CONNECTION_RESTORED_2 = Utilities.GetLocalizedString("CONNECTION_RESTORED_2");
        private string CONNECTION_RESTORED_MSG = Utilities.GetLocalizedString("CONNECTION_RESTORED_MSG");
        private string RECONNECTING_TO_DEVICE2 = Utilities.GetLocalizedString("RECONNECTING_TO_DEVICE2");
        private string UPLOAD_HAS_BEEN_PAUSED_LOST_CONNECTION = Utilities.GetLocalizedString("UPLOAD_HAS_BEEN_PAUSED_LOST_CONNECTION");
        private string UPLOAD_HAS_BEEN_PAUSED_DRIVE_FULL_TEXT = Utilities.GetLocalizedString("UPLOAD_HAS_BEEN_PAUSED_DRIVE_FULL_TEXT");
        private string UPLOAD_FILES_TEXT = Utilities.GetLocalizedString("UPLOAD_FILES");
        private string UPLOADING_FILE_TEXT = Utilities.GetLocalizedString("UPLOADING_FILE");
        private string TIME_REMAINING_TEXT = Utilities.GetLocalizedString("TIME_REMAINING");
        private string RECONNECTING_TO_DEVICE_TEXT = Utilities.GetLocalizedString("RECONNECTING_TO_DEVICE");
        private string UPLOAD_ERROR_TEXT = Utilities.GetLocalizedString("UPLOAD_ERROR");
        private string UPLOAD_ERRORS_TEXT = Utilities.GetLocalizedString("UPLOAD_ERRORS");
        private string PAUSE_UPLOAD_TEXT = Utilities.GetLocalizedString("PAUSE_UPLOAD");
        private string CANCEL_UPLOAD_TEXT = Utilities.GetLocalizedString("CANCEL_UPLOAD");
        private string RESUME_UPLOAD_TEXT = Utilities.GetLocalizedString("RESUME_UPLOAD");
        private string UPLOAD_PAUSED_TEXT = Utilities.GetLocalizedString("UPLOAD_PAUSED");

        public QV()
        {
            Utilities.Logger.Log(Utilities.PluginName + " " + Utilities.Version, "ObsaVio.QuickViewPlugin.QV.ctor");

            _MenuNAS = new List<IMenuItem>();
            _MenuDAS = new List<IMenuItem>();
            _MenuWDTV = new List<IMenuItem>();

            _CTS = new CancellationTokenSource();
            _FirmwareUpdateAvailableList = new List<string>();
            _NasShutdownDevices = new Dictionary<NASDeviceModel, Timer>();

            NASes = new SortedList<string, IDeviceViewModel>();
            DASes = new SortedList<string, IDeviceViewModel>();
            WDTVs = new SortedList<string, IDeviceViewModel>();

            // Must exist before the code below runs: DoFirstTimeActions, the discovery handlers
            // and the timer callbacks all end up calling MenuChanged.Set.
            MenuChanged = new AutoResetEvent(false);

            if (_DeviceDiscovery == null)
            {
                // Added and removed views update NASes and rebuild the menu. The property change
                // marks the end of a discovery round.
                _DeviceDiscovery = new DeviceDiscovery(true);
                _DeviceDiscovery.DeviceViewAdded += OnDeviceViewModelAdded;
                _DeviceDiscovery.DeviceViewRemoved += OnDeviceViewModelRemoved;
                _DeviceDiscovery.PropertyChanged += OnDevicePropertyChanged;
            }

            // Case-insensitive match against "True", so "true" or "TRUE" enable transfers. A
            // missing or any other value disables them.
            _TransferEnabled = String.Compare(Utilities.GetAppSetting("Transfer"), Boolean.TrueString, true) == 0;

            // Make sure the DALMEVIA Transfer module does not get confused when there are multiple instances running.
            // Only one instance will launch at a time per session
            string mutexName = string.Format("WDAccessInstance{0}", Process.GetCurrentProcess().SessionId);
            bool created = false;
            // The name carries the session id, so each session gets its own mutex. Because
            // initiallyOwned is true, created is true only for the first instance in this session,
            // and that instance owns the mutex until Dispose.
            _SingleInstanceMutex = new Mutex(true, mutexName, out created);

            // A second instance in the same session keeps running with transfers disabled. It
            // therefore never subscribes to transfer status and never terminates the transfer
            // module in Dispose.
            _TransferEnabled = _TransferEnabled && (created);

            Utilities.Logger.Log("DALMEVIA Access instance: mutexName = " + mutexName, "ObsaVio.QuickViewPlugin.QV.ctor");

            // Command reads the lazily created property, so this entry uses the same RelayCommand
            // instance for the whole lifetime.
            _AboutQuickViewMenu = new MenuOption(String.Format("{0} {1}", Utilities.GetLocalizedString("ABOUT"), Utilities.PluginName), null, null)
            {
                Command = AboutQuickViewCommand,
                CommandParameter = string.Empty
            };

            _SoftwareUpdateQuickViewMenu = new MenuOption(Utilities.GetLocalizedString("SOFTWARE_UPDATE"), null, null)
            {
                Command = SoftwareUpdateCommand,
                CommandParameter = string.Empty,
                IsVisible = false  // Add it to the menu only if software update is available
            };

            // Each timer keeps firing at its period until Dispose. OnDiscoverDevices and
            // OnCheckNasAlerts only queue tasks, while the two update checks run inline on the
            // timer thread.
            _NasDiscoveryTimer = new Timer((x) => { OnDiscoverDevices(); }, null, Utilities.GetAppSettingAsTimeSpan("NasDiscoveryStart"), Utilities.GetAppSettingAsTimeSpan("NasDiscoveryPeriod"));
            _SoftwareUpdateCheckTimer = new Timer((x) => { OnCheckForSoftwareUpdate(); }, null, Utilities.GetAppSettingAsTimeSpan("SoftwareUpdateCheckStart"), Utilities.GetAppSettingAsTimeSpan("SoftwareUpdateCheckPeriod"));
            _NasFirmwareUpdateCheckTimer = new Timer((x) => { OnCheckForNasFirmwareUpdate(); }, null, Utilities.GetAppSettingAsTimeSpan("NasFirmwareUpdateCheckStart"), Utilities.GetAppSettingAsTimeSpan("NasFirmwareUpdateCheckPeriod"));
            _NasAlertCheckingTimer = new Timer((x) => { OnCheckNasAlerts(); }, null, Utilities.GetAppSettingAsTimeSpan("NasAlertCheckStart"), Utilities.GetAppSettingAsTimeSpan("NasAlertCheckPeriod"));

            // If the transfer singleton cannot be reached, the error is logged and the plugin
            // continues with menus only. _TransferEnabled keeps the value computed above.
            try
            {
                if (_TransferEnabled)
                {
                    WDTransferMain transfer = WDTransferMain.GetInstance();
                    if (transfer != null)
                    {
                        transfer.DeviceDiscovery = this._DeviceDiscovery;
                        // Status events rewrite the upload entries of the matching device's
                        // submenu through OnTransferStatusEvent.
                        transfer.TransferStatusEvent += OnTransferStatusEvent;
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.ctor", e);
            }

            // Runs last so the initial menu and the first-run notification are built after every
            // field they read has been set.
            DoFirstTimeActions();
        }

        /// <summary>
        /// Tries the NAS menu first and falls back to the DAS menu only when no NAS entry has the
        /// serial number in the status.
        /// </summary>
        public void OnTransferStatusEvent(object sender, TransferStatusEventArgs args)
        {
            TransferStatus status = args.Status;
            if (!ChangeMenuItemTransferStatus(_MenuNAS, status))
            {
                ChangeMenuItemTransferStatus(_MenuDAS, status);
            }
        }

        /// <summary>
        /// Finds the first top-level entry whose device serial matches the status, ignoring case,
        /// and rewrites its upload entries. When the status kind changed since the previous event,
        /// it also posts a notification. Returns false without touching _PreviousStatus when no
        /// entry matches.
        /// </summary>
        private bool ChangeMenuItemTransferStatus(List<IMenuItem> menu, TransferStatus status)
        {
            bool found = false;
            // The lock covers the find, the submenu rewrite and the _PreviousStatus update, so two
            // status events for the same menu cannot interleave.
            lock (menu)
            {
                MenuOption menuOption = menu.Find(m => m.Tag is IDeviceViewModel && string.Compare(((IDeviceViewModel)m.Tag).SerialNumber, status.SerialNumber, true) == 0) as MenuOption;
                if (menuOption != null)
                {
                    // Children is the device's own submenu. BuildTransferMenu takes that child
                    // list's lock while editing it, nested inside this one.
                    BuildTransferMenu(menuOption.Children, (IDeviceViewModel)menuOption.Tag, status);
                    MenuChanged.Set();
                    found = true;

                    // Send transfer status events to a notification alert
                    if ((_PreviousStatus != null) &&
                        (_PreviousStatus.Status != status.Status))
                    {
                        IDeviceViewModel deviceViewModel = (IDeviceViewModel)menuOption.Tag;
                        string appName = Utilities.PluginName;
                        string name = string.Empty;
                        string description = string.Empty;
                        string type = deviceViewModel.FriendlyName;

                        switch (status.Status)
                        {
                            case TransferStatusEnum.TRANSFER_COMPLETE_success:
                                // Upload completed successfully
                                name = UPLOAD_COMPLETE;
                                description = ALL_FILES_SUCCESSFULLY_UPLOADED;
                                break;
                            case TransferStatusEnum.TRANSFER_COMPLETE_errors:
                                // Upload completed with errors
                                name = UPLOAD_COMPLETE;
                                // Example: ErrorCount 2 of TotalCount 5 picks the some-files
                                // format filled with 3 and 5, then the plural failure text with 2.
                                // ErrorCount 5 of 5 picks the no-file format with 0 and 5.
                                // ErrorCount 1 picks the singular failure text.
                                string successFormatString = (status.ErrorCount < status.TotalCount) ? SOME_FILES_UPLOADED_FORMAT : NO_FILE_UPLOADED_FORMAT;
                                string errorFormatString = (status.ErrorCount == 1) ? FILE_FAILED_TO_UPLOAD : FILES_FAILED_TO_UPLOAD;
                                description = string.Format(successFormatString, status.TotalCount - status.ErrorCount, status.TotalCount) + " " + string.Format(errorFormatString, status.ErrorCount);
                                break;
                            case TransferStatusEnum.TRANSFER_PAUSED_network_connection_lost:
                                // Lost network connection
                                name = CONNECTION_LOST;
                                description = string.Format(RECONNECTING_TO_DEVICE2, type) + " " + string.Format(UPLOAD_HAS_BEEN_PAUSED_LOST_CONNECTION, type);
                                break;
                            case TransferStatusEnum.TRANSFER_PAUSED_drive_full:
                                // Device drive is full
                                name = CONNECTION_LOST;
                                description = UPLOAD_HAS_BEEN_PAUSED_DRIVE_FULL_TEXT;
                                break;
                            // RUNNING notifies only when it follows a lost connection, a wait for
                            // network or a full drive. Any other previous status leaves
                            // description empty, so nothing is posted.
                            case TransferStatusEnum.TRANSFER_RUNNING:
                                if (_PreviousStatus.Status == TransferStatusEnum.TRANSFER_PAUSED_network_connection_lost)
                                {
                                    // Reconnected to network
                                    name = CONNECTION_RESTORED;
                                    description = CONNECTION_RESTORED_2 + " " + CONNECTION_RESTORED_MSG;
                                }
                                else if ((_PreviousStatus.Status == TransferStatusEnum.TRANSFER_WAITING_FOR_NETWORK) ||
                                         (_PreviousStatus.Status == TransferStatusEnum.TRANSFER_PAUSED_drive_full))
                                {
                                    // Resumed from pause
                                    name = CONNECTION_RESTORED;
                                    description = CONNECTION_RESTORED_MSG;
                                }
                                break;
                        }

                        // Statuses not handled in the switch, such as TRANSFER_PAUSED, leave
                        // description empty and produce no notification.
                        if ((String.IsNullOrEmpty(description) == false))
                        {
                            // Name reads as device name, a dash, then the event. These
                            // notifications set no Type or ID, so NotificationRemoved ignores them
                            // when one is dismissed.
                            Notification notification = new Notification()
                            {
                                AppName = appName,
                                Color = "black",
                                Name = string.Format("{0} - {1}", type, name),
                                Description = description,
                                Time = DateTime.Now
                            };

                            PostNotification(notification);
                        }
                    }

                    // A single field serves every device. The change test therefore compares
                    // against the last status seen for any matched device, not per device.
                    _PreviousStatus = status;
                }
            }
            return found;
        }

        /// <summary>
        /// Accepts any certificate that has no policy errors. Otherwise it accepts the certificate
        /// only when the sender is an HttpWebRequest whose target host is one of the NAS IPs in
        /// _NasHosts. Other request types, or a request without an Address, are rejected.
        /// </summary>
        public static bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chainSsl, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // NAS has self signed certificate
            HttpWebRequest request = sender as HttpWebRequest;
            if (request == null || request.Address == null)
            {
                return false;
            }

            // Locked because discovery handlers may add hosts on another thread while a request is
            // being validated.
            lock (_NasHosts)
            {
                return _NasHosts.Contains(request.Address.Host);
            }
        }
        
        /// <summary>
        /// Stops the transfer module only if this instance enabled it, then disposes the timers and
        /// the session mutex. Cancelling _CTS last makes any stagger waits in CheckForAlerts return
        /// early so those checks are skipped. Timer callbacks that are already running may still
        /// finish after this returns.
        /// </summary>
        public void Dispose()
        {
            if (_TransferEnabled)
            {
                var transferManager = WDTransferMain.GetInstance();
                transferManager.Terminate();
            }

            Utilities.Logger.Log(Utilities.PluginName + " " + Utilities.Version, "", null, 3);

            if (_NasAlertCheckingTimer != null)
            {
                _NasAlertCheckingTimer.Dispose();
                _NasAlertCheckingTimer = null;
            }
            _NasDiscoveryTimer.Dispose();
            _SoftwareUpdateCheckTimer.Dispose();
            _NasFirmwareUpdateCheckTimer.Dispose();
            _SingleInstanceMutex.Dispose();
            _CTS.Cancel();
        }

        /// <summary>
        /// Starts one NAS discovery round unless this Windows user already has one running or the
        /// discovery object reports one in progress. Found devices arrive later through
        /// OnDeviceViewModelAdded and OnDevicePropertyChanged.
        /// </summary>
        private void DiscoverDevices()
        {
            // Make sure only one device discovery runs at a time for each user account
            // The user account name is used so that the mutex name is distinct for each user account
            WindowsIdentity wIdentity = WindowsIdentity.GetCurrent();
            string cleanUserName = Regex.Replace(wIdentity.Name, @"\W|_", "");
            string mutexName = String.Format("DiscoverDevices{0}", cleanUserName);
            bool created = false;
            // created is false whenever another open handle to a mutex of this name exists. In
            // that case this round is skipped entirely instead of waiting.
            using (var mutex = new Mutex(true, mutexName, out created))
            {
                if (created)
                {
                    if (!_DeviceDiscovery.IsDASDiscoveryInProgress && !_DeviceDiscovery.IsNASDiscoveryInProgress)
                    {
                        try
                        {
                            Utilities.Logger.Log("Starting device discovery", "ObsaVio.QuickViewPlugin.QV.DiscoverDevices");

                            // The lists are emptied before the new round so devices that have gone
                            // away drop out. The menu keeps its old entries until the next
                            // BuildNASMenu, triggered by an add, a removal or completion of
                            // discovery.
                            lock (NASes)
                            {
                                NASes.Clear();
                            }

                            lock (DASes)
                            {
                                DASes.Clear();
                            }

                            lock (WDTVs)
                            {
                                WDTVs.Clear();
                            }

                            _DeviceDiscovery.StartNASDiscovery();
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.DiscoverDevices", e);
                        }
                    }
                    // Released on the thread that acquired it, as Mutex requires. The using block
                    // then closes the handle.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Handles only NAS views. It records the NAS IP for the certificate callback, then adds
        /// the view unless its DeviceUniqueID is already known or its serial matches a NAS in its
        /// post-shutdown window.
        /// </summary>
        private void OnDeviceViewModelAdded(object sender, DeviceViewModelEventArgs args)
        {
            if (args == null || args.DeviceView == null)
            {
                return;
            }

            IDeviceViewModel deviceViewModel = args.DeviceView;
            if (deviceViewModel.DeviceModel is NASDeviceModel)
            {
                NASDeviceModel nasDeviceModel = deviceViewModel.DeviceModel as NASDeviceModel;

                // Done for every NAS view that reaches this point, including ones ignored below.
                UriBuilder uri = new UriBuilder(Uri.UriSchemeHttp, nasDeviceModel.IP);
                nasDeviceModel.URL = uri.Uri;

                // From here on, the certificate callback accepts certificate errors from this
                // host, even if the NAS is not added below.
                if (!String.IsNullOrEmpty(nasDeviceModel.IP))
                {
                    lock (_NasHosts)
                    {
                        _NasHosts.Add(nasDeviceModel.IP);
                    }
                }

                bool added = false;
                lock (NASes)
                {
                    if (!NASes.ContainsKey(nasDeviceModel.DeviceUniqueID))
                    {
                        // NAS is about to shut down and may still be on the network
                        lock (_NasShutdownDevices)
                        {
                            // Serial numbers are compared ignoring case. NASes is locked first and
                            // _NasShutdownDevices second, and this is the only place the two are
                            // held together.
                            var keys = _NasShutdownDevices.Keys;
                            var nas = keys.FirstOrDefault(x => string.Compare(x.SerialNumber, nasDeviceModel.SerialNumber, true) == 0);
                            if (nas == null)
                            {
                                NASes.Add(nasDeviceModel.DeviceUniqueID, deviceViewModel);
                                added = true;
                            }
                        }
                    }
                }

                // The remaining steps run outside the NASes lock: remembering the device for
                // wake-on-LAN, queuing an alert check and rebuilding the menu.
                if (added)
                {
                    Utilities.Logger.Log("NAS discovered: " + nasDeviceModel.DeviceName + ", " + nasDeviceModel.IP + ", " + nasDeviceModel.DeviceUniqueID, "ObsaVio.QuickViewPlugin.QV.DiscoverDevices.DeviceViewModelAdded");
                    // Remembers the device so it can later be offered as a wake-on-LAN entry once
                    // it is no longer among the discovered NASes.
                    Utilities.AddWakeOnLanDevice(nasDeviceModel.FriendlyName, nasDeviceModel.ModelNumber, nasDeviceModel.MacAddress, nasDeviceModel.SerialNumber);
                    Task.Factory.StartNew(() => CheckForAlerts(deviceViewModel), _CTS.Token);
                    BuildNASMenu();
                }
            }
        }

        /// <summary>
        /// Drops the NAS from NASes and rebuilds the menu. BuildNASMenu may then list it as a
        /// wake-on-LAN entry if it was remembered and discovery has completed.
        /// </summary>
        private void OnDeviceViewModelRemoved(object sender, DeviceViewModelEventArgs args)
        {
            if (args == null || args.DeviceView == null)
            {
                return;
            }

            IDeviceViewModel deviceViewModel = args.DeviceView;
            if (deviceViewModel.DeviceModel is NASDeviceModel)
            {
                NASDeviceModel nasDeviceModel = deviceViewModel.DeviceModel as NASDeviceModel;
                
                bool removed = false;
                lock (NASes)
                {
                    if (NASes.ContainsKey(nasDeviceModel.DeviceUniqueID))
                    {
                        NASes.Remove(nasDeviceModel.DeviceUniqueID);
                        removed = true;
                    }
                }

                if (removed)
                {
                    Utilities.Logger.Log("NAS going away: " + nasDeviceModel.DeviceName + ", " + nasDeviceModel.IP + ", " + nasDeviceModel.DeviceUniqueID, "ObsaVio.QuickViewPlugin.QV.DiscoverDevices.DeviceViewModelRemoved");
                    BuildNASMenu();
                }
            }
        }

        /// <summary>
        /// A completed discovery round rebuilds the menu. Wake-on-LAN entries can only appear from
        /// this point on.
        /// </summary>
        private void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "NASDiscoveryCompleted")
            {
                Utilities.Logger.Log("Finished NAS discovery", "ObsaVio.QuickViewPlugin.QV.DiscoverDevices.OnDevicePropertyChanged");
                BuildNASMenu();
            }
        }

        /// <summary>
        /// Pulls the Unix timestamp out of the alert link. Returns 0 when there is no link or no
        /// part, split on '&amp;', that starts with "timestamp". Example: a link ending in
        /// ?alert_id=7&amp;timestamp=1234 splits into a part ending in alert_id=7 and the part
        /// timestamp=1234. That part splits on '=' and yields 1234. A link with timestamp directly
        /// after '?' yields 0, because that part starts with the path. A non-numeric or
        /// out-of-range value makes Convert.ToUInt32 throw.
        /// </summary>
        private uint epoch(nas3g.rssChannelItem alert)
        {
            uint timestamp = 0;

            if (!String.IsNullOrWhiteSpace(alert.link))
            {
                var parts = alert.link.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                var timestampString = parts.FirstOrDefault(x => x.StartsWith("timestamp", StringComparison.InvariantCultureIgnoreCase));
                if (!String.IsNullOrWhiteSpace(timestampString))
                {
                    parts = timestampString.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    timestampString = parts.LastOrDefault();
                    if (!String.IsNullOrWhiteSpace(timestampString))
                    {
                        timestamp = Convert.ToUInt32(timestampString);
                    }
                }
            }

            return timestamp;
        }

        /// <summary>
        /// Posts one notification for one feed item. The time comes from pubDate when it parses and
        /// otherwise from the link timestamp. Type carries the NAS IP and ID the alert_id value,
        /// which NotificationRemoved later uses to clear the alert on the device. Any failure is
        /// logged and only this item is skipped.
        /// </summary>
        private void NotifyAlert(IDeviceViewModel nasDeviceViewModel, nas3g.rssChannelItem alert)
        {
            NASDeviceModel nasDeviceModel = nasDeviceViewModel.DeviceModel as NASDeviceModel;

            try
            {
                DateTime time;
                // Four characters starting at index 25 are cut from pubDate before parsing. A null
                // pubDate or one shorter than 29 characters throws here, and the catch skips the
                // item. If parsing fails, the link timestamp is converted through PosixDateTime
                // instead.
                if (!DateTime.TryParse(alert.pubDate.Remove(25, 4), out time))
                {
                    PosixDateTime posixTime = new PosixDateTime(epoch(alert));
                    time = (DateTime)posixTime;
                }

                string idString = "";
                string alert_id = @"alert_id=";
                if (alert.link != null)
                {
                    // Splitting on both '?' and '&' finds alert_id whether it comes first or later
                    // in the query. For ?alert_id=7&timestamp=1234, idString becomes 7. Without
                    // alert_id, idString stays empty, and NotificationRemoved then ignores the
                    // notification.
                    string[] stringSeparators = new string[] { @"?", @"&" };
                    string[] link = alert.link.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string s in link)
                    {
                        if (s.StartsWith(alert_id))
                        {
                            idString = s.Substring(alert_id.Length);
                            break;
                        }
                    }
                }

                Notification notification = new Notification()
                {
                    AppName = Utilities.PluginName,
                    Color = "black",
                    Name = string.Format("{0} - {1}", nasDeviceModel.FriendlyName, alert.title),
                    Description = alert.description,
                    Type = nasDeviceModel.IP,
                    ID = idString,
                    Time = time
                };

                PostNotification(notification);
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.NotifyAlert", e);
            }
        }

        /// <summary>
        /// Fetches the device's alert feed with a GET, deserializes it as nas3g.rss and posts every
        /// item, ordered by link timestamp, oldest first. Network, parse and timestamp errors
        /// propagate to the caller, which logs them.
        /// </summary>
        private void CheckForAlerts(IDeviceViewModel nasDeviceViewModel, string page)
        {
            HttpWebRequest request = WebRequest.Create(page) as HttpWebRequest;
            request.Method = "GET";

            using (WebResponse response = request.GetResponse())
            using (Stream dataStream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(dataStream))
            {
                string responseFromServer = reader.ReadToEnd();
                XmlSerializer serializer = new XmlSerializer(typeof(nas3g.rss));
                // DTD processing is ignored and no XmlResolver is set, so the response cannot make
                // the reader load external entities or documents.
                XmlReaderSettings xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (StringReader stringReader = new StringReader(responseFromServer))
                {
                    nas3g.rss alertFeed = serializer.Deserialize(XmlReader.Create(stringReader, xmlSettings)) as nas3g.rss;
                    if (alertFeed != null)
                    {
                        foreach (var channel in alertFeed.channel)
                        {
                            if (channel != null && channel.item != null && channel.item.Count() > 0)
                            {
                                // OrderBy is stable: items with equal timestamps keep feed order,
                                // and items without a timestamp count as 0 and come first.
                                foreach (var item in channel.item.OrderBy(x => epoch(x)))
                                {
                                    if (item != null)
                                    {
                                        NotifyAlert(nasDeviceViewModel, item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the device's alert URL and uses it as a per-host mutex, so only one check per NAS
        /// runs at a time in the session. It then waits five seconds unless Dispose cancels, runs
        /// the fetch, and logs any failure.
        /// </summary>
        private void CheckForAlerts(IDeviceViewModel nasDeviceViewModel)
        {
            NASDeviceModel nasDeviceModel = nasDeviceViewModel.DeviceModel as NASDeviceModel;

            string page = string.Format("http://{0}/api/1.0/rest/alerts", nasDeviceModel.IP);

            // Make sure there is only one check for alerts per host
            string cleanHost = Regex.Replace(page, @"\W|_", "");
            bool created = false;
            using (var mutex = new Mutex(true, cleanHost, out created))
            {
                if (created)
                {
                    // Stagger the start of the check
                    if (!_CTS.Token.WaitHandle.WaitOne(5000))
                    {
                        try
                        {
                            CheckForAlerts(nasDeviceViewModel, page);
                        }
                        catch(Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.CheckForAlerts", e);
                        }
                    }
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Rebuilds _MenuNAS from a sorted snapshot of NASes plus the remembered wake-on-LAN
        /// devices that are not currently discovered, then signals MenuChanged. Each rebuild
        /// creates new entries, so enabled or visible flags that commands set on the old entries
        /// are lost.
        /// </summary>
        private void BuildNASMenu()
        {
            Utilities.Logger.Log("Rebuilding the NAS menu.", "ObsaVio.QuickViewPlugin.QV.BuildNASMenu");

            try
            {
                IEnumerable<IDeviceViewModel> nasDeviceViewModels = Enumerable.Empty<IDeviceViewModel>();
                lock (NASes)
                {
                    // ToArray copies the values under the lock. OrderBy by FriendlyName is lazy,
                    // but it runs over that copy, so enumerating it later does not touch NASes.
                    nasDeviceViewModels = NASes.Values.ToArray().OrderBy(s => s.FriendlyName);
                }

                IEnumerable<WakeOnLanDeviceType> wakeOnLanDevices = Enumerable.Empty<WakeOnLanDeviceType>();
                List<WakeOnLanDeviceType> wakeOnLanDeviceList = Utilities.WakeOnLanDeviceList.Devices;
                // Wake-on-LAN entries appear only after a discovery round has completed, so a NAS
                // that simply has not answered yet is not offered for waking. A remembered device
                // is hidden while a discovered NAS has the same FriendlyName, compared
                // case-sensitively.
                if (_DeviceDiscovery.IsNASDiscoveryCompleted && wakeOnLanDeviceList != null && wakeOnLanDeviceList.Count > 0)
                {
                    wakeOnLanDevices = wakeOnLanDeviceList.Where(d => nasDeviceViewModels.FirstOrDefault(x => string.Compare(x.FriendlyName, d.FriendlyName) == 0) == null);
                }

                // Both Selects are lazy, so NASDeviceMenuItems, including its network share
                // enumeration, runs during AddRange below while _MenuNAS is locked. MenuItems uses
                // TryEnter, so a read during a rebuild returns only the fixed entries instead of
                // blocking.
                IEnumerable<IMenuOption> nasDeviceMenu = nasDeviceViewModels.Select(x => new MenuOption(x.DeviceModel.FriendlyName, NASDeviceMenuItems(x), x));
                IEnumerable<IMenuOption> wakeOnLanMenu = wakeOnLanDevices.Select(wolDevice => new MenuOption(wolDevice.FriendlyName, NASDeviceWakeOnLanMenuItems(wolDevice), wolDevice));

                lock (_MenuNAS)
                {
                    _MenuNAS.Clear();
                    _MenuNAS.AddRange(nasDeviceMenu);
                    _MenuNAS.AddRange(wakeOnLanMenu);
                }

                MenuChanged.Set();
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.BuildNASMenu", e);
            }
        }

        /// <summary>
        /// Moves discovery off the timer thread. A cancelled _CTS keeps a task that has not started
        /// from running.
        /// </summary>
        private void OnDiscoverDevices()
        {
            Task.Factory.StartNew(DiscoverDevices, _CTS.Token);
        }

        /// <summary>
        /// Asks the update service once per timer tick until an update is found. It then posts one
        /// notification, shows the Software update entry and stops checking. No Internet connection
        /// or no update manager ends the tick without changing any state.
        /// </summary>
        private void OnCheckForSoftwareUpdate()
        {
            if (IsUpdateAvailable)
            {
                return;
            }

            string Location_CheckForSoftwareUpdate = "ObsaVio.QuickViewPlugin.SoftwareUpdate.OnCheckForSoftwareUpdate";
            try
            {
                Utilities.Logger.Log("Checking for software update", Location_CheckForSoftwareUpdate);

                if (Utilities.TestInternetConnection() == false)
                {
                    Utilities.Logger.LogWarning("Not connected to Internet, cannot check for software update.", Location_CheckForSoftwareUpdate);
                    return;
                }

                IUpdate updateManager = Utilities.UpdateManager;
                if (updateManager == null)
                {
                    Utilities.Logger.LogError("Cannot check for software update, update manager instance was null", Location_CheckForSoftwareUpdate);
                    return;
                }


                var swID = Utilities.GetAppSetting("UpdateSWID");
                string UpdateVersion = String.Empty;



                // The out parameter receives the version text used in the notification name and
                // the log.
                IsUpdateAvailable = Utilities.UpdateManager.IsUpdateAvailable(swID, "", out UpdateVersion);
                if (IsUpdateAvailable)
                {
                    // The notification is posted from the thread pool. The menu entry is made
                    // visible right away without waiting for the post.
                    ThreadPool.QueueUserWorkItem(n =>
                    {
                        try
                        {
                            Notification notification = new Notification()
                            {
                                Color = "Green",
                                Name = Utilities.GetLocalizedString("SOFTWARE_UPDATE_AVAILABLE") + " " + UpdateVersion,
                                Description = Utilities.GetLocalizedString("SOFTWARE_UPDATE_DESCRIPTION"),
                                Time = DateTime.Now,
                                Action = new SoftwareUpdateNotificationAction()
                            };
                            PostNotification(notification);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.Log("Threw exception", Location_CheckForSoftwareUpdate, e);
                        }
                    });

                    _SoftwareUpdateQuickViewMenu.IsVisible = true;
                    MenuChanged.Set();

                    Utilities.Logger.Log("Software version " + UpdateVersion + " is available", Location_CheckForSoftwareUpdate);
                }
                else
                {
                    Utilities.Logger.Log("No software update available", Location_CheckForSoftwareUpdate);
                }

            }
            catch (Exception e)
            {
                // Resetting the flag lets the next tick retry after a failure.
                this.IsUpdateAvailable = false;
                Utilities.Logger.LogError("Threw exception", Location_CheckForSoftwareUpdate, e);
            }
        }

        /// <summary>
        /// Asks each NAS currently in the menu whether newer firmware exists, records the IDs that
        /// have one, and rebuilds the menu after each hit so the firmware entry becomes visible.
        /// Wake-on-LAN entries are skipped because their Tag is not a device view model.
        /// </summary>
        private void OnCheckForNasFirmwareUpdate()
        {
            const string Location_CheckForNasFirmwareUpdate = "ObsaVio.QuickViewPlugin.QV.OnCheckForNasFirmwareUpdate";

            try
            {
                // Get local copy of NAS menu to do firmware updates on it

                List<IMenuItem> menu = new List<IMenuItem>();
                // Works from a copy because BuildNASMenu, called inside the loop, replaces the
                // contents of _MenuNAS.
                lock (_MenuNAS)
                {
                    menu = _MenuNAS.ToList();
                }

                // Cleared first, so a device whose check now reports nothing, or throws, loses its
                // firmware entry at the next rebuild.
                _FirmwareUpdateAvailableList.Clear();

                foreach (var m in menu)
                {
                    if (m != null && m.Tag != null)
                    {
                        IDeviceViewModel dvm = m.Tag as IDeviceViewModel;
                        if (dvm != null)
                        {
                            NASDeviceModel nasDeviceModel = dvm.DeviceModel as NASDeviceModel;

                            string updateVersionInformation;
                            if (NasActions.IsFirmwareUpdateAvailable(nasDeviceModel.IP, out updateVersionInformation))
                            {
                                _FirmwareUpdateAvailableList.Add(nasDeviceModel.DeviceUniqueID);
                                BuildNASMenu();
                                string message = string.Format("NAS firmware update version {0} is available for: {1} {2} {3}", updateVersionInformation, nasDeviceModel.FriendlyName, nasDeviceModel.IP, nasDeviceModel.SerialNumber);
                                Utilities.Logger.Log(message, Location_CheckForNasFirmwareUpdate);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", Location_CheckForNasFirmwareUpdate, e);
            }
        }

        /// <summary>
        /// Starts one alert check per known NAS. The per-host mutex in CheckForAlerts drops a check
        /// that overlaps a running one for the same device.
        /// </summary>
        private void OnCheckNasAlerts()
        {
            IEnumerable<IDeviceViewModel> nasDevices = Enumerable.Empty<IDeviceViewModel>();
            lock (NASes)
            {
                nasDevices = NASes.Values.ToArray();
            }

            foreach (IDeviceViewModel nasDeviceViewModel in nasDevices)
            {
                Task.Factory.StartNew(() => CheckForAlerts(nasDeviceViewModel), _CTS.Token);
            }
        }

        // Wait two minutes to show any discovered NAS devices as active after issuing ShutDown command.
        private void AddNasShutdownTimer(NASDeviceModel nasDeviceModel)
        {
            // Fires once because the period is Timeout.Infinite. Dictionary.Add throws if this
            // model is already waiting, and the shutdown command's catch logs that.
            TimerCallback tcb = (x) => { NasShutdownTimer(nasDeviceModel); };
            Timer timer = new Timer(tcb, null, 120000, Timeout.Infinite);
            lock (_NasShutdownDevices)
            {
                _NasShutdownDevices.Add(nasDeviceModel, timer);
            }
        }

        /// <summary>
        /// Ends the shutdown window. It disposes the one-shot timer, lets OnDeviceViewModelAdded
        /// accept the NAS again, and rebuilds the menu, which drops the shut-down NAS because the
        /// command already removed it from NASes.
        /// </summary>
        private void NasShutdownTimer(NASDeviceModel nasDeviceModel)
        {
            lock (_NasShutdownDevices)
            {
                if (_NasShutdownDevices.Keys.Contains(nasDeviceModel))
                {
                    _NasShutdownDevices[nasDeviceModel].Dispose();
                    _NasShutdownDevices.Remove(nasDeviceModel);
                }
            }
            BuildNASMenu();
        }

        /// <summary>
        /// Returns the model of the first NAS whose FriendlyName equals hostname, ignoring case.
        /// Returns null when nothing matches or the match's model is not a NASDeviceModel.
        /// </summary>
        private NASDeviceModel FindNasByHostname(string hostname)
        {
            NASDeviceModel nasDeviceModel = null;

            IDeviceViewModel ndvm = null;
            lock (NASes)
            {
                IList<IDeviceViewModel> models = NASes.Values;
                ndvm = models.FirstOrDefault(x => string.Compare(x.FriendlyName, hostname, true) == 0);
            }
            if (ndvm != null && ndvm.DeviceModel != null)
            {
                nasDeviceModel = ndvm.DeviceModel as NASDeviceModel;
            }

            return nasDeviceModel;
        }
        #region Commands

        /// <summary>
        /// Each command property creates its RelayCommand on first read and returns the same
        /// instance afterwards, so every menu entry bound to it shares one command.
        /// </summary>
        protected RelayCommand<string> aboutQuickViewCommand;
        public RelayCommand<string> AboutQuickViewCommand
        {
            get
            {
                return aboutQuickViewCommand ?? (aboutQuickViewCommand = new RelayCommand<string>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("About dialog", "ObsaVio.QuickViewPlugin.QV.AboutQuickViewCommand");
                            // The entry is disabled while the dialog is shown. finally re-enables
                            // it after Popup returns or throws.
                            _AboutQuickViewMenu.IsEnabled = false;
                            AboutDialog aboutDialog = new AboutDialog();
                            aboutDialog.Popup();
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.AboutQuickViewCommand", e);
                        }
                        finally
                        {
                            _AboutQuickViewMenu.IsEnabled = true;
                        }
                    }));
            }
        }

        protected RelayCommand<string> softwareUpdateCommand;
        public RelayCommand<string> SoftwareUpdateCommand
        {
            get
            {
                return softwareUpdateCommand ?? (softwareUpdateCommand = new RelayCommand<string>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Software update", "ObsaVio.QuickViewPlugin.QV.SoftwareUpdateCommand");
                            // Uses the same UpdateSWID setting as the periodic check in
                            // OnCheckForSoftwareUpdate.
                            Utilities.UpdateManager.PresentUpdateDialog(Utilities.PluginName, Utilities.GetAppSetting("UpdateSWID"), "");
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.UpdatePluginCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> uploadFilesQuickViewCommand;
        public RelayCommand<IDeviceViewModel> UploadFilesQuickViewCommand
        {
            get
            {
                return uploadFilesQuickViewCommand ?? (uploadFilesQuickViewCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        try
                        {
                            // A null parameter opens the transfer window in device-selection mode.
                            // Otherwise the device model picks the NAS or DAS overload, and a
                            // model of neither type does nothing.
                            if (param == null)
                            {
                                // Launch WDTransfer so the user can select a device to transfer files to
                                Utilities.Logger.Log("Launching WDTransfer - select device mode", "ObsaVio.QuickViewPlugin.QV.UploadFilesQuickViewCommand");
                                WDTransferMain transfer = WDTransferMain.GetInstance();
                                transfer.Show(_DeviceDiscovery, true);
                            }
                            else
                            {
                                // Launch WDTransfer so the user can transfer files to the specified device
                                Utilities.Logger.Log("Launching WDTransfer : " + param.DeviceName + ", " + param.FriendlyName + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.UploadFilesQuickViewCommand");
                                NASDeviceModel nasDeviceModel = param.DeviceModel as NASDeviceModel;
                                if (nasDeviceModel != null)
                                {
                                    WDTransferMain transfer = WDTransferMain.GetInstance();
                                    transfer.Show(_DeviceDiscovery, nasDeviceModel);
                                }
                                else
                                {
                                    DASDeviceModel dasDeviceModel = param.DeviceModel as DASDeviceModel;
                                    if (dasDeviceModel != null)
                                    {
                                        WDTransferMain transfer = WDTransferMain.GetInstance();
                                        transfer.Show(_DeviceDiscovery, dasDeviceModel);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.UploadFilesQuickViewCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> uploadFilesShowErrorsCommand;
        public RelayCommand<IDeviceViewModel> UploadFilesShowErrorsCommand
        {
            get
            {
                return uploadFilesShowErrorsCommand ?? (uploadFilesShowErrorsCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        try
                        {
                            // The device only appears in the log. ShowTransferError takes no
                            // device.
                            if (param == null)
                            {
                                Utilities.Logger.Log("Upload files SHOW ERRORS on unspecified device", "ObsaVio.QuickViewPlugin.QV.UploadFilesShowErrorsCommand");
                            }
                            else
                            {
                                Utilities.Logger.Log("Upload files SHOW ERRORS on device: " + param.FriendlyName + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.UploadFilesShowErrorsCommand");
                            }
                            WDTransferMain transfer = WDTransferMain.GetInstance();
                            transfer.ShowTransferError(_DeviceDiscovery);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.UploadFilesShowErrorsCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> uploadFilesPauseCommand;
        public RelayCommand<IDeviceViewModel> UploadFilesPauseCommand
        {
            get
            {
                return uploadFilesPauseCommand ?? (uploadFilesPauseCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        try
                        {
                            // Here and in the resume and cancel commands, param is used only for
                            // logging. The call acts on whatever transfer the WDTransferMain
                            // singleton is running.
                            Utilities.Logger.Log("Upload files PAUSE on device: " + param.FriendlyName + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.UploadFilesPauseCommand");
                            WDTransferMain transfer = WDTransferMain.GetInstance();
                            transfer.Pause();
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.UploadFilesPauseCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> uploadFilesResumeCommand;
        public RelayCommand<IDeviceViewModel> UploadFilesResumeCommand
        {
            get
            {
                return uploadFilesResumeCommand ?? (uploadFilesResumeCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Upload files RESUME on device: " + param.FriendlyName + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.UploadFilesResumeCommand");
                            WDTransferMain transfer = WDTransferMain.GetInstance();
                            transfer.Resume();
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.UploadFilesResumeCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> uploadFilesCancelCommand;
        public RelayCommand<IDeviceViewModel> UploadFilesCancelCommand
        {
            get
            {
                return uploadFilesCancelCommand ?? (uploadFilesCancelCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Upload files CANCEL on device: " + param.FriendlyName + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.UploadFilesCancelCommand");
                            WDTransferMain transfer = WDTransferMain.GetInstance();
                            transfer.Stop();
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.UploadFilesCancelCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> updateFirmwareQuickViewCommand;
        public RelayCommand<IDeviceViewModel> UpdateFirmwareQuickViewCommand
        {
            get
            {
                return updateFirmwareQuickViewCommand ?? (updateFirmwareQuickViewCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        // The sequence is: disable the Firmware update child, run
                        // DoFirmwareUpdate, re-enable the child, then act on the result.
                        NASDeviceModel nasDeviceModel = param.DeviceModel as NASDeviceModel;
                        try
                        {
                            Utilities.Logger.Log("Update firmware on device: " + nasDeviceModel.IP + ", " + nasDeviceModel.FriendlyName + ", " + nasDeviceModel.SerialNumber, "ObsaVio.QuickViewPlugin.QV.UpdateFirmwareQuickViewCommand");
                            // The child is found by its displayed text, so this localized string
                            // must match the one NASDeviceMenuItems used when building the entry.
                            ChangeChildMenuOptionEnabledState(_MenuNAS, param, Utilities.GetLocalizedString("FIRMWARE_UPDATE"), false);

                            NasActions.FirmwareUpdateResult result = NasActions.DoFirmwareUpdate(nasDeviceModel.FriendlyName, nasDeviceModel.IP, nasDeviceModel.SerialNumber);

                            ChangeChildMenuOptionEnabledState(_MenuNAS, param, Utilities.GetLocalizedString("FIRMWARE_UPDATE"), true);
                            switch (result)
                            {
                                case NasActions.FirmwareUpdateResult.NoUpdateAvailable:
                                    _FirmwareUpdateAvailableList.Remove(param.DeviceUniqueID);
                                    // With no update available, the ID leaves the list and the
                                    // entry is hidden at once instead of waiting for a rebuild.
                                    ChangeChildMenuOptionVisualState(_MenuNAS, param, Utilities.GetLocalizedString("FIRMWARE_UPDATE"), false);
                                    break;
                                case NasActions.FirmwareUpdateResult.UpdateSucceeded:
                                    _FirmwareUpdateAvailableList.Remove(param.DeviceUniqueID);
                                    // After a firmware update, we need to remove the device from the NAS list
                                    RemoveDevice(NASes, _MenuNAS, param, false);
                                    break;
                                case NasActions.FirmwareUpdateResult.UserCanceled:
                                    // This isn't an error.  Nothing to do.
                                    break;
                                // A failure leaves the list and the menu as they are, with the
                                // entry re-enabled above for another try.
                                case NasActions.FirmwareUpdateResult.Failed:
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.UpdateFirmwareQuickViewCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<string> openCommand;
        public RelayCommand<string> OpenCommand
        {
            get
            {
                return openCommand ?? (openCommand = new RelayCommand<string>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Open share: " + param, "ObsaVio.QuickViewPlugin.QV.OpenCommand");
                            // With shell execute, the explore verb opens the \\IP path in an
                            // Explorer window.
                            Process.Start(new ProcessStartInfo(param) { UseShellExecute = true, Verb = "explore" } );
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.OpenCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<string> browseCommand;
        public RelayCommand<string> BrowseCommand
        {
            get
            {
                return browseCommand ?? (browseCommand = new RelayCommand<string>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Browse to: " + param, "ObsaVio.QuickViewPlugin.QV.BrowseCommand");
                            // With shell execute, the open verb hands the URL to its default
                            // handler. This serves both the NAS settings page and the
                            // learning-center link.
                            Process.Start(new ProcessStartInfo(param) { UseShellExecute = true, Verb = "open" });
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.BrowseCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<string> mapCommand;
        public RelayCommand<string> MapCommand
        {
            get
            {
                return mapCommand ?? (mapCommand = new RelayCommand<string>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Open map network share dialog: " + param, "ObsaVio.QuickViewPlugin.QV.MapCommand");
                            NetworkAPI.PopupMapNetworkShareDialog(param);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.MapCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<string[]> createShortCutCommand;
        public RelayCommand<string[]> CreateShortCutCommand
        {
            get
            {
                return createShortCutCommand ?? (createShortCutCommand = new RelayCommand<string[]>(
                    param =>
                    {
                        try
                        {
                            // param[0] is the share's UNC path and param[1] the .lnk path on the
                            // desktop, as built in NASDeviceMenuItems. A shorter array throws, and
                            // the catch logs it.
                            Utilities.Logger.Log("Create shortcut for " + param[0] + ", " + param[1], "ObsaVio.QuickViewPlugin.QV.CreateShortCutCommand");
                            Shell.CreateShortcutOld(param[0], param[1], null, null);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.CreateShortCutCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> nasShutdownCommand;
        public RelayCommand<IDeviceViewModel> NasShutdownCommand
        {
            get
            {
                return nasShutdownCommand ?? (nasShutdownCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        try
                        {
                            NASDeviceModel nasDeviceModel = param.DeviceModel as NASDeviceModel;
                            Utilities.Logger.Log("Shut down device: " + nasDeviceModel.FriendlyName + ", " + nasDeviceModel.IP + ", " + nasDeviceModel.SerialNumber, "ObsaVio.QuickViewPlugin.QV.NasShutdownCommand");
                            // The whole device entry is disabled while the request is sent and is
                            // re-enabled only if sending fails.
                            ChangeMenuOptionEnabledState(_MenuNAS, param, false);

                            bool shutdownSent = NasActions.ShutdownNAS(nasDeviceModel.IP);
                            if (!shutdownSent)
                            {
                                ChangeMenuOptionEnabledState(_MenuNAS, param, true);
                                return;
                            }

                            // On success the NAS leaves NASes at once, and the timer below blocks
                            // its rediscovery. The disabled menu entry stays until the next
                            // rebuild.
                            lock (NASes)
                            {
                                NASes.Remove(param.DeviceUniqueID);
                            }
                            AddNasShutdownTimer(nasDeviceModel);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.ShutDownCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<IDeviceViewModel> nasPropertiesCommand;
        public RelayCommand<IDeviceViewModel> NasPropertiesCommand
        {
            get
            {
                return nasPropertiesCommand ?? (nasPropertiesCommand = new RelayCommand<IDeviceViewModel>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Open properties dialog for device: " + param.FriendlyName + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.NasPropertiesCommand");
                            ChangeChildMenuOptionEnabledState(_MenuNAS, param, Utilities.GetLocalizedString("PROPERTIES"), false);
                            NasPropertiesDialog nasPropertiesDialog = new NasPropertiesDialog(param);
                            nasPropertiesDialog.Popup();
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.NasPropertiesCommand", e);
                        }
                        finally
                        {
                            ChangeChildMenuOptionEnabledState(_MenuNAS, param, Utilities.GetLocalizedString("PROPERTIES"), true);
                        }
                    }));
            }
        }

        protected RelayCommand<WakeOnLanDeviceType> wakeNasCommand;
        public RelayCommand<WakeOnLanDeviceType> WakeNasCommand
        {
            get
            {
                return wakeNasCommand ?? (wakeNasCommand = new RelayCommand<WakeOnLanDeviceType>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Wake up device: " + param.FriendlyName + ", " + param.ModelNumber + ", " + param.MacAddress + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.WakeNasCommand");
                            // The entry is matched by reference to this same WakeOnLanDeviceType
                            // object. It stays disabled until a rebuild replaces it.
                            ChangeMenuOptionEnabledState(_MenuNAS, param, false);
                            NasActions.WakeOnLan(param.MacAddress);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.WakeDeviceCommand", e);
                        }
                    }));
            }
        }

        protected RelayCommand<WakeOnLanDeviceType> forgetNasCommand;
        public RelayCommand<WakeOnLanDeviceType> ForgetNasCommand
        {
            get
            {
                return forgetNasCommand ?? (forgetNasCommand = new RelayCommand<WakeOnLanDeviceType>(
                    param =>
                    {
                        try
                        {
                            Utilities.Logger.Log("Forget WakeOnLan device: " + param.FriendlyName + ", " + param.ModelNumber + ", " + param.MacAddress + ", " + param.SerialNumber, "ObsaVio.QuickViewPlugin.QV.ForgetDeviceCommand");

                            IMenuItem menuOption = null;
                            lock (_MenuNAS)
                            {
                                // Tag is compared by reference. If nothing matches, Remove(null)
                                // returns false and the stored device is still deleted below.
                                menuOption = _MenuNAS.Find(m => m.Tag == param);
                                _MenuNAS.Remove(menuOption);
                            }
                            MenuChanged.Set();

                            Utilities.RemoveWakeOnLanDevice(param.ModelNumber, param.MacAddress, param.SerialNumber);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.ForgetDeviceCommand", e);
                        }
                    }));
            }
        }

        #endregion

        /// <summary>
        /// Brings the upload entries of one device submenu in line with a transfer status. Entries
        /// are keyed by their Tag strings (UPLOAD_FILES, PAUSE_UPLOAD, RESUME_UPLOAD,
        /// CANCEL_UPLOAD, UPLOAD_ERRORS), not by their text, and each state adds the entries it
        /// needs and removes the rest. When no status is passed, the singleton's current status is
        /// used only if its serial number matches this device, ignoring case.
        /// </summary>
        private void BuildTransferMenu(List<IMenuItem> items, IDeviceViewModel deviceViewModel, TransferStatus transferStatus = null)
        {
            MenuOption menuOption = null;
            if (transferStatus == null)
            {
                WDTransferMain transfer = WDTransferMain.GetInstance();
                var status  = transfer.GetTransferStatus();
                if ((status != null) && (string.Compare(status.SerialNumber,deviceViewModel.SerialNumber,true)==0))
                {
                    transferStatus = status;
                }
            }

            // With no transfer for this device, only UPLOAD_FILES remains. AddMenuOption leaves an
            // existing entry's text as it was.
            if (transferStatus == null)
            {
                // no transfer status or transfer to a different device, offer the user the chance to start one
                RemoveMenuOption(items, "PAUSE_UPLOAD");
                RemoveMenuOption(items, "RESUME_UPLOAD");
                RemoveMenuOption(items, "CANCEL_UPLOAD");
                RemoveMenuOption(items, "UPLOAD_ERRORS");
                menuOption = AddMenuOption(items, "UPLOAD_FILES", UPLOAD_FILES_TEXT, UploadFilesQuickViewCommand, deviceViewModel);
                menuOption.IsEnabled = true;
                return;
            }

            string textToShow;
            switch (transferStatus.Status)
            {
                case TransferStatusEnum.TRANSFER_RUNNING:
                    // Example: Count 3 and TotalCount 10 fill the uploading-file format, with the
                    // time-remaining text on a second line. PAUSE and then CANCEL are inserted
                    // after UPLOAD_FILES, giving Upload, Pause, Cancel in that order.
                    textToShow = string.Format(UPLOADING_FILE_TEXT, transferStatus.Count, transferStatus.TotalCount);
                    string timeRemaining = string.Format(TIME_REMAINING_TEXT, transferStatus.EstimatedTimeMessage);
                    menuOption = UpdateMenuOption(items, "UPLOAD_FILES", textToShow + Environment.NewLine + timeRemaining, UploadFilesQuickViewCommand, deviceViewModel);
                    menuOption.IsEnabled = true;
                    InsertAfterMenuOption(items, "UPLOAD_FILES", "PAUSE_UPLOAD", PAUSE_UPLOAD_TEXT, UploadFilesPauseCommand, deviceViewModel);
                    InsertAfterMenuOption(items, "PAUSE_UPLOAD", "CANCEL_UPLOAD", CANCEL_UPLOAD_TEXT, UploadFilesCancelCommand, deviceViewModel);
                    RemoveMenuOption(items, "RESUME_UPLOAD");
                    RemoveMenuOption(items, "UPLOAD_ERRORS");
                    break;
                case TransferStatusEnum.TRANSFER_WAITING_FOR_NETWORK:
                case TransferStatusEnum.TRANSFER_PAUSED_network_connection_lost:
                case TransferStatusEnum.TRANSFER_PAUSED_drive_full:
                    // All three waiting states show the reconnecting text and still offer Pause
                    // and Cancel.
                    textToShow = RECONNECTING_TO_DEVICE_TEXT;
                    menuOption = UpdateMenuOption(items, "UPLOAD_FILES", textToShow, UploadFilesQuickViewCommand, deviceViewModel);
                    menuOption.IsEnabled = true;
                    InsertAfterMenuOption(items, "UPLOAD_FILES", "PAUSE_UPLOAD", PAUSE_UPLOAD_TEXT, UploadFilesPauseCommand, deviceViewModel);
                    InsertAfterMenuOption(items, "PAUSE_UPLOAD", "CANCEL_UPLOAD", CANCEL_UPLOAD_TEXT, UploadFilesCancelCommand, deviceViewModel);
                    RemoveMenuOption(items, "RESUME_UPLOAD");
                    RemoveMenuOption(items, "UPLOAD_ERRORS");
                    break;
                case TransferStatusEnum.TRANSFER_COMPLETE_errors:
                    menuOption = UpdateMenuOption(items, "UPLOAD_FILES", UPLOAD_FILES_TEXT, UploadFilesQuickViewCommand, deviceViewModel);
                    menuOption.IsEnabled = true;

                    // Exactly one error picks the singular text. Zero or more than one picks the
                    // plural.
                    if (transferStatus.ErrorCount == 1)
                    {
                        textToShow = string.Format(UPLOAD_ERROR_TEXT, transferStatus.ErrorCount);
                    }
                    else
                    {
                        textToShow = string.Format(UPLOAD_ERRORS_TEXT, transferStatus.ErrorCount);
                    }
                    InsertAfterMenuOption(items, "UPLOAD_FILES", "UPLOAD_ERRORS", textToShow, UploadFilesShowErrorsCommand, deviceViewModel);
                    RemoveMenuOption(items, "PAUSE_UPLOAD");
                    RemoveMenuOption(items, "RESUME_UPLOAD");
                    RemoveMenuOption(items, "CANCEL_UPLOAD");
                    break;
                case TransferStatusEnum.TRANSFER_PAUSED:
                    textToShow = string.Format(UPLOADING_FILE_TEXT, transferStatus.Count, transferStatus.TotalCount);
                    textToShow += Environment.NewLine;
                    textToShow += UPLOAD_PAUSED_TEXT;

                    menuOption = UpdateMenuOption(items, "UPLOAD_FILES", textToShow, UploadFilesQuickViewCommand, deviceViewModel);
                    // The main entry is disabled while paused, and Resume with Cancel takes the
                    // place of Pause.
                    menuOption.IsEnabled = false;
                    RemoveMenuOption(items, "PAUSE_UPLOAD");
                    RemoveMenuOption(items, "UPLOAD_ERRORS");
                    InsertAfterMenuOption(items, "UPLOAD_FILES", "RESUME_UPLOAD", RESUME_UPLOAD_TEXT, UploadFilesResumeCommand, deviceViewModel);
                    InsertAfterMenuOption(items, "RESUME_UPLOAD", "CANCEL_UPLOAD", CANCEL_UPLOAD_TEXT, UploadFilesCancelCommand, deviceViewModel);
                    break;
                // Any other status resets the submenu to a plain Upload files entry.
                default:
                    menuOption = UpdateMenuOption(items, "UPLOAD_FILES", UPLOAD_FILES_TEXT, UploadFilesQuickViewCommand, deviceViewModel);
                    menuOption.IsEnabled = true;
                    RemoveMenuOption(items, "PAUSE_UPLOAD");
                    RemoveMenuOption(items, "RESUME_UPLOAD");
                    RemoveMenuOption(items, "CANCEL_UPLOAD");
                    RemoveMenuOption(items, "UPLOAD_ERRORS");
                    break;
            }
        }

        /// <summary>
        /// Builds the initial menu and, on the first run, posts a ready-to-use notification. The
        /// flag is cleared before posting, so the message is not repeated even if it is dropped
        /// because no notify callback is registered yet.
        /// </summary>
        private void DoFirstTimeActions()
        {
            BuildNASMenu();

            if(Utilities.IsFirstTime)
            {
                Utilities.IsFirstTime = false;
                ThreadPool.QueueUserWorkItem(n =>
                {
                    try
                    {
                        Notification notification = new Notification()
                        {
                            Color = "black",
                            Name = Utilities.GetLocalizedString("READY_TO_USE"),
                            Description = Utilities.GetLocalizedString("ACCESS"),
                            Time = DateTime.Now,
                            Type = string.Empty,
                            ID = string.Empty
                        };
                        PostNotification(notification);
                    }
                    catch(Exception e)
                    {
                        Utilities.Logger.Log("Threw exception", "ObsaVio.QuickViewPlugin.QV.DoFirstTimeActions", e);
                    }
                });
            }
        }

        /// <summary>
        /// Builds one NAS's submenu in this order: upload entries when transfers are enabled, Open,
        /// Map and Create shortcut submenus per share, Settings, Properties, Firmware update
        /// (hidden unless listed), Shut down unless IsGlacier accepts the model, and the
        /// learning-center link. An exception part-way is logged, and the entries built so far are
        /// returned.
        /// </summary>
        private IEnumerable<IMenuItem> NASDeviceMenuItems(IDeviceViewModel nasDeviceViewModel)
        {
            List<IMenuItem> menu = new List<IMenuItem>();
            try
            {
                NASDeviceModel nasDeviceModel = nasDeviceViewModel.DeviceModel as NASDeviceModel;
                List<string> shares = new List<string>();

                try
                {
                    NetworkAPI.EnumNetDiskShares(nasDeviceModel.IP, ref shares);
                }
                catch (Exception e)
                {
                    // If the device is powered off, typically, EnumNetDiskShares will throw an exception
                    // So let's log this, but disregard it.  The share count will be zero.
                    Utilities.Logger.LogError("Threw an exception calling EnumNetDiskShares on " + nasDeviceModel.IP, "ObsaVio.QuickViewPlugin.QV.NASDeviceMenuItems", e);
                }

                // Transfer options menu
                if (_TransferEnabled)
                {
                    // The list starts empty, so the upload entries land at the top, ahead of the
                    // first separator, and later inserts keep them there.
                    BuildTransferMenu(menu, nasDeviceViewModel);
                }

                // Separator
                menu.Add(new MenuSeparator());

                // NAS options
                menu.Add(new MenuOption(Utilities.GetLocalizedString("OPEN"), null, null)
                {
                    Command = OpenCommand,
                    CommandParameter = string.Format(@"\\{0}", nasDeviceModel.IP)
                });

                // No shares, for example when enumeration failed, means no Map or Create shortcut
                // submenus.
                if (shares.Count() > 0)
                {
                    menu.Add(new MenuOption(Utilities.GetLocalizedString("MAP"),
                        shares.Select(x => new MenuOption(x, null, null) { Command = MapCommand, CommandParameter = string.Format(@"\\{0}\{1}", nasDeviceModel.IP, x) }), null));

                    // Example: a share Public on a NAS named Office gives the target \\<IP>\Public
                    // and the link <Desktop>\Public on Office.lnk.
                    menu.Add(new MenuOption(Utilities.GetLocalizedString("CREATE_SHORTCUT"),
                        shares.Select(x => new MenuOption(x, null, null) { Command = CreateShortCutCommand, CommandParameter = new string[] { string.Format(@"\\{0}\{1}", nasDeviceModel.IP, x), string.Format(@"{0}\{1} on {2}.lnk", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), x, nasDeviceModel.FriendlyName) } }), null));
                }

                // Separator
                menu.Add(new MenuSeparator());

                // Settings
                string nasLink = String.Format(@"http://{0}", nasDeviceModel.IP);
                menu.Add(new MenuOption(Utilities.GetLocalizedString("SETTINGS"), null, null)
                {
                    Command = BrowseCommand,
                    CommandParameter = nasLink
                });

                menu.Add(new MenuOption(Utilities.GetLocalizedString("PROPERTIES"), null, null)
                {
                    Command = NasPropertiesCommand,
                    CommandParameter = nasDeviceViewModel
                });

                menu.Add(new MenuOption(Utilities.GetLocalizedString("FIRMWARE_UPDATE"), null, null)
                {
                    Command = UpdateFirmwareQuickViewCommand,
                    CommandParameter = nasDeviceViewModel,
                    IsVisible = _FirmwareUpdateAvailableList.Contains(nasDeviceModel.DeviceUniqueID)
                });

                if (!NasActions.IsGlacier(nasDeviceModel.ModelNumber))
                {
                    menu.Add(new MenuOption(Utilities.GetLocalizedString("SHUT_DOWN"), null, null)
                    {
                        Command = NasShutdownCommand,
                        CommandParameter = nasDeviceViewModel
                    });
                }

                // Help
                menu.Add(new MenuOption(Utilities.GetLocalizedString("LEARNING_CENTER"), null, null)
                {
                    Command = BrowseCommand,
                    CommandParameter = NasActions.LookupOlcUrl(nasDeviceModel.ModelNumber)
                });
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.NASDeviceMenuItems", e);
            }

            return menu.ToArray();
        }

        /// <summary>
        /// Submenu for a remembered device that is not currently discovered. Both entries carry the
        /// same WakeOnLanDeviceType object, which is also the parent entry's Tag.
        /// </summary>
        private IEnumerable<IMenuItem> NASDeviceWakeOnLanMenuItems(WakeOnLanDeviceType wakeOnLanDeviceType)
        {
            List<IMenuItem> menu = new List<IMenuItem>();

            try
            {
                menu.Add(new MenuOption(Utilities.GetLocalizedString("WAKE_THIS_DEVICE"), null, null)
                {
                    Command = WakeNasCommand,
                    CommandParameter = wakeOnLanDeviceType
                });

                menu.Add(new MenuOption(Utilities.GetLocalizedString("FORGET_THIS_DEVICE"), null, null)
                {
                    Command = ForgetNasCommand,
                    CommandParameter = wakeOnLanDeviceType
                });
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.NASDeviceWakeOnLanMenuItems", e);
            }

            return menu.ToArray();
        }

        /// <summary>
        /// Returns the entry whose string Tag equals tag, creating and appending one only if none
        /// exists. An existing entry keeps its text, command and parameter. Casting both sides to
        /// string makes == compare contents rather than references.
        /// </summary>
        private MenuOption AddMenuOption(List<IMenuItem> items, object tag, string text,
            RelayCommand<IDeviceViewModel> command, IDeviceViewModel parameter)
        {
            MenuOption menuOption = null;
            lock (items)
            {
                menuOption = (MenuOption)items.Find(m => (string)m.Tag == (string)tag);
                if (menuOption == null)
                {
                    menuOption = new MenuOption(text, null, null)
                    {
                        Command = command,
                        CommandParameter = parameter,
                        Tag = tag
                    };
                    items.Add(menuOption);
                }
            }
            return menuOption;
        }

        /// <summary>
        /// Places an entry with the given tag right after the entry tagged afterTag, or appends it
        /// when afterTag is missing. An entry that already exists is returned where it is, not
        /// moved. IconUri is always overwritten, so omitting icon clears it.
        /// </summary>
        private MenuOption InsertAfterMenuOption(List<IMenuItem> items, string afterTag, object tag, string text,
            RelayCommand<IDeviceViewModel> command, IDeviceViewModel parameter, Uri icon = null)
        {
            MenuOption menuOption = null;
            lock (items)
            {
                menuOption = (MenuOption)items.Find(m => (string)m.Tag == afterTag);
                if (menuOption == null)
                {
                    // If the "after" item doesn't exist, just add it
                    menuOption = AddMenuOption(items, tag, text, command, parameter);
                }
                else
                {
                    // Get the index of the "after" item
                    int afterIndex = items.IndexOf(menuOption);

                    menuOption = (MenuOption)items.Find(m => (string)m.Tag == (string)tag);
                    if (menuOption == null)
                    {
                        // If the target item doesn't exist, insert it after the index
                        menuOption = new MenuOption(text, null, null)
                        {
                            Command = command,
                            CommandParameter = parameter,
                            Tag = tag
                        };
                        // The search for tag does not change the list, so afterIndex is still
                        // valid here.
                        items.Insert(afterIndex + 1, menuOption);
                    }
                }

                // Update icon
                menuOption.IconUri = icon;
            }
            return menuOption;
        }

        /// <summary>
        /// Removes the first entry with this string tag. An absent tag is ignored.
        /// </summary>
        private void RemoveMenuOption(List<IMenuItem> items, string tag)
        {
            lock (items)
            {
                var menuOption = items.Find(m => (string)m.Tag == tag);
                if (menuOption != null)
                {
                    items.Remove(menuOption);
                }
            }
        }

        /// <summary>
        /// Finds the entry by tag and overwrites its text. Command and parameter change only when
        /// non-null, while IconUri is always set, so a call without icon clears it. A missing entry
        /// is appended through AddMenuOption, which re-enters the same lock.
        /// </summary>
        private MenuOption UpdateMenuOption(List<IMenuItem> items, string tag, string text, RelayCommand<IDeviceViewModel> command = null, IDeviceViewModel parameter = null, Uri icon = null)
        {
            MenuOption menuOption = null;
            lock (items)
            {
                menuOption = (MenuOption)items.Find(m => (string)m.Tag == tag);
                if (menuOption == null)
                {
                    menuOption = AddMenuOption(items, tag, text, command, parameter);
                }
                else
                {
                    menuOption.Tag = tag;
                    menuOption.Text = text;

                    if (command != null)
                    {
                        menuOption.Command = command;
                    }

                    if (parameter != null)
                    {
                        menuOption.CommandParameter = parameter;
                    }
                }

                // Update icon
                menuOption.IconUri = icon;
            }
            return menuOption;
        }

        /// <summary>
        /// Matches the top-level entry whose Tag is this exact object and signals MenuChanged only
        /// when it finds one.
        /// </summary>
        private bool ChangeMenuOptionEnabledState(List<IMenuItem> menu, object tag, bool enabled)
        {
            lock (menu)
            {
                MenuOption menuOption = FindMenuOption(menu, tag);
                if (menuOption != null)
                {
                    menuOption.IsEnabled = enabled;
                    MenuChanged.Set();
                    return true;
                }
            }
            return false;
        }

        private bool ChangeChildMenuOptionEnabledState(List<IMenuItem> menu, object tag, string itemText, bool enabled)
        {
            lock (menu)
            {
                MenuOption menuOption = FindChildMenuOption(menu, tag, itemText);
                if (menuOption != null)
                {
                    menuOption.IsEnabled = enabled;
                    MenuChanged.Set();
                    return true;
                }
            }
            return false;
        }

        private bool ChangeChildMenuOptionVisualState(List<IMenuItem> menu, object tag, string itemText, bool visible)
        {
            lock (menu)
            {
                MenuOption menuOption = FindChildMenuOption(menu, tag, itemText);
                if (menuOption != null)
                {
                    menuOption.IsVisible = visible;
                    MenuChanged.Set();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up the top-level entry by Tag reference, then its child by exact, case-sensitive
        /// text.
        /// </summary>
        private MenuOption FindChildMenuOption(List<IMenuItem> menu, object tag, string itemText)
        {
            MenuOption menuOption = FindMenuOption(menu, tag);
            if (menuOption != null)
            {
                return FindChildMenuOption(menuOption, itemText);
            }
            return null;
        }

        /// <summary>
        /// Comparing two object-typed values uses reference equality. The caller must pass the very
        /// view model or wake-on-LAN object the entry was built with.
        /// </summary>
        private MenuOption FindMenuOption(List<IMenuItem> menu, object tag)
        {
            return menu.Find(m => m.Tag == tag) as MenuOption;
        }

        private MenuOption FindChildMenuOption(MenuOption moParent, string itemText)
        {
            return moParent.Children.Find(mo => mo is MenuOption && string.Compare((mo as MenuOption).Text, itemText) == 0) as MenuOption;
        }

        /// <summary>
        /// Removes the device from the given list by DeviceUniqueID, then either disables or
        /// removes its top-level menu entry. Returns false when no entry has this object as its
        /// Tag.
        /// </summary>
        private bool RemoveDevice(SortedList<string, IDeviceViewModel> deviceList, List<IMenuItem> menu, IDeviceViewModel deviceViewModel, bool disableMenuItem = false)
        {
            lock (deviceList)
            {
                deviceList.Remove(deviceViewModel.DeviceUniqueID);
            }

            lock (menu)
            {
                MenuOption menuOption = FindMenuOption(menu, deviceViewModel);
                if (menuOption != null)
                {
                    if (disableMenuItem)
                    {
                        menuOption.IsEnabled = false;
                    }
                    else
                    {
                        menu.Remove(menuOption);
                    }
                    MenuChanged.Set();
                    return true;
                }
            }
            return false;
        }

        #region IWDMenu

        public string AppName
        {
            get
            {
                return Utilities.PluginName;
            }
        }

        public string AppVersion
        {
            get
            {
                return Utilities.Version.ToString();
            }
        }

        /// <summary>
        /// Returns the NAS entries, a separator when there are any, then About and Software update.
        /// TryEnter keeps this getter from blocking, so during a rebuild it returns without device
        /// entries. The copy is shallow: submenu lists are still shared with later updates.
        /// </summary>
        public IEnumerable<IMenuItem> MenuItems
        {
            get
            {
                IEnumerable<IMenuItem> aggregateMenu = Enumerable.Empty<IMenuItem>();

                if (Monitor.TryEnter(_MenuNAS))
                {
                    try
                    {
                        aggregateMenu = _MenuNAS.ToArray(); // Shallow Copy
                    }
                    finally
                    {
                        Monitor.Exit(_MenuNAS);
                    }
                }

                var menus = new List<IMenuItem>();
                menus.AddRange(aggregateMenu);

                if (menus.Count() > 0)
                {
                    menus.Add(new MenuSeparator());
                }

                menus.Add(_AboutQuickViewMenu);
                menus.Add(_SoftwareUpdateQuickViewMenu);

                return menus;
            }
        }

        public void DoDefaultAction()
        {
        }

        /// <summary>
        /// Set releases one waiter and then resets, so several changes made before anyone waits
        /// collapse into a single signal.
        /// </summary>
        public AutoResetEvent MenuChanged
        {
            get;
            private set;
        }

        public string LaunchCommandArgument
        {
            get { return string.Empty; }
        }

        #endregion

        #region IPropertyBag

        public Dictionary<string, string> PropertyBag
        {
            get;
            protected set;
        }

        #endregion

        #region IWDNotify

        /// <summary>
        /// Static, so the last callback registered through any instance is the one every instance's
        /// PostNotification uses.
        /// </summary>
        private static NotifyHandler _callback;

        public string Locale { get; set; }

        public string[] GetSupportedLocales()
        {
            return new string[0];
        }

        /// <summary>
        /// Swaps in the callback atomically and returns no task. NotifyUpdate does the same.
        /// </summary>
        public Task Notify(NotifyHandler callback, CancellationToken cancellationToken)
        {
            Interlocked.Exchange(ref _callback, callback);
            return null;
        }

        public Task NotifyUpdate(NotifyHandler callback, CancellationToken cancellationToken)
        {
            Interlocked.Exchange(ref _callback, callback);
            return null;
        }

        public IWDNotification GetNotification(string id)
        {
            return null;
        }

        /// <summary>
        /// Logs the arguments joined by spaces. It acts only when the second argument equals
        /// LaunchWDTransfer and transfers are enabled, opening the transfer window in
        /// device-selection mode. Example: ["x", "LaunchWDTransfer"] opens the window, while a
        /// single argument does nothing.
        /// </summary>
        public void ExternalNotification(string[] parameters)
        {
            string parametersText = string.Empty;
            
            if (parameters != null)
            {
                foreach (string s in parameters)
                {
                    parametersText += s + " ";
                }
            }

            Utilities.Logger.Log("Start", "ObsaVio.QuickViewPlugin.QV.ExternalNotification : parameters=" + parametersText);

            try
            {
                if (parameters != null && parameters.Count() > 1)
                {
                    if (String.Compare(parameters[1], "LaunchWDTransfer") == 0 && _TransferEnabled)
                    {
                        WDTransferMain transfer = WDTransferMain.GetInstance();
                        transfer.Show(_DeviceDiscovery, true);

                        Utilities.Logger.Log("Invoked method ObsaVio.WDTransfer.WDTransferMain.instance.Show()", "ObsaVio.QuickViewPlugin.QV.ExternalNotification");
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogError("Threw exception", "ObsaVio.QuickViewPlugin.QV.ExternalNotification", e);
            }
        }

        // This method gets notification from Notifications, i.e., the user wants to dismiss the indicated notification
        // We only deal with alert notifications, which we can call back to the device to dismiss.
        public void NotificationRemoved(IWDNotification notification)
        {
            // Only notifications from NotifyAlert set both Type (the NAS IP) and ID. Transfer,
            // update and first-run notifications are ignored here.
            if (notification != null && (string.IsNullOrEmpty(notification.Type) == false) && (string.IsNullOrEmpty(notification.ID) == false))
            {
                // Name has the form friendly name, " - ", title, so the first part is the device's
                // FriendlyName. A friendly name that itself contains " - " is cut short and will
                // not be found.
                var names = notification.Name.Split(new string[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Count() > 0 && string.IsNullOrEmpty(names[0]) == false)
                {
                    string hostname = names[0].Trim();
                    NASDeviceModel nasDeviceModel = FindNasByHostname(hostname);
                    if (nasDeviceModel == null)
                    {
                        return;
                    }

                    if (NasActions.SupportsClearAlert(nasDeviceModel.ModelNumber))
                    {
                        try
                        {
                            NasActions.ClearAlert(notification.Type, notification.ID);
                        }
                        catch (Exception e)
                        {
                            Utilities.Logger.Log("Threw exception", "ObsaVio.QuickViewPlugin.QV.NotificationRemoved", e);
                        }
                    }
                    else if ((Utilities.HideNotificationRemoveWarning == false) && (isBusy == false))
                    {
                        // Models that cannot clear alerts get a warning dialog on the dispatcher
                        // instead, unless the user chose to hide it. isBusy keeps a second dialog
                        // from opening while one is shown.
                        ObservableObject.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            isBusy = true;
                            AlertClearWarningDialog alertDialog = new AlertClearWarningDialog(hostname, Utilities.HideNotificationRemoveWarning);
                            alertDialog.Popup();
                            // The checkbox choice is saved, so a checked box suppresses the
                            // warning on later dismissals.
                            Utilities.HideNotificationRemoveWarning = alertDialog.IsChecked;
                            isBusy = false;
                        }), new object[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Set and cleared on the dispatcher thread inside the dialog callback of
        /// NotificationRemoved.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Drops the notification when no callback is registered. Otherwise the callback runs on a
        /// thread-pool thread, so callers never wait on it, and anything it throws is logged.
        /// </summary>
        public void PostNotification(IWDNotification notification)
        {
            if (_callback != null)
            {
                WaitCallback wcb = (n) =>
                {
                    try
                    {
                        _callback(n as IWDNotification);
                    }
                    catch (Exception e)
                    {
                        Utilities.Logger.Log("WaitCallback notification threw exception", "ObsaVio.QuickViewPlugin.QV.PostNotification", e);
                    }
                };
                ThreadPool.QueueUserWorkItem(wcb, notification);
            }
        }

        #endregion
    }
}
