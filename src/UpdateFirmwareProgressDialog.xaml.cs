/*
 * Runs a firmware update for one device from a modal dialog and shows its progress. The
 * constructor stores the update flag, REST client, host name and firmware URL, and makes the
 * window its own data context so its public text and flag properties feed the view. The start
 * button sets State to Updating and launches DoUpdateFirmware on a background task. That method
 * asks the device to start, polls progress once a second and posts each result to the UI thread.
 * There the State, ProgressStatus and Progress setters raise change notifications for the
 * properties computed from them.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// Interaction logic for UpdateFirmwareProgressDialog.xaml
    /// </summary>
    public partial class UpdateFirmwareProgressDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Nothing is the state before the user starts, Updating covers the polling loop, and Done
        /// and Failed are the two end states that stop it.
        /// </summary>
        public enum States { Nothing, Updating, Done, Failed };
        /// <summary>
        /// Maps the device's reported status onto the phase shown in ProgressText; any unknown
        /// status falls back to Nothing, which reads as preparing.
        /// </summary>
        public enum ProgressStatuses { Nothing, Downloading, Upgrading };

        /// <summary>
        /// When false, InstructionsText always reports the firmware as up to date and the start
        /// button never appears, whatever State holds.
        /// </summary>
        private bool _UpdateAvailable = false;

        private string _HostName = string.Empty;
        private string _UrlToFirmware = string.Empty;
        private string _DeviceSerialNumber = string.Empty;

        private RestInterface _Rest = null;

        private States _State = States.Nothing;

        /// <summary>
        /// The setter raises notifications for the text and visibility properties derived from
        /// State, so any new property that reads State needs its name added here to refresh.
        /// </summary>
        private States State
        {
            get
            {
                return _State;
            }

            set
            {
                _State = value;

                OnPropertyChanged("InstructionsText");

                OnPropertyChanged("ProgressText");
                OnPropertyChanged("IsProgressTextShown");

                OnPropertyChanged("IsStartUpdateButtonShown");
                OnPropertyChanged("IsUpdating");
                OnPropertyChanged("IsNotUpdating");
            }
        }

        private ProgressStatuses _ProgressStatus = ProgressStatuses.Nothing;

        /// <summary>
        /// Only written inside the action dispatched to the UI thread, so notifications are raised
        /// on the thread that owns the window.
        /// </summary>
        private ProgressStatuses ProgressStatus
        {
            get
            {
                return _ProgressStatus;
            }

            set
            {
                _ProgressStatus = value;

                OnPropertyChanged("ProgressStatus");
                OnPropertyChanged("ProgressText");
            }
        }

        public UpdateFirmwareProgressDialog(bool updateAvailable, RestInterface rest, string hostName, string urlToFirmware, string deviceSerialNumber)
        {
            _UpdateAvailable = updateAvailable;

            _Rest = rest;

            _HostName = hostName;

            _UrlToFirmware = urlToFirmware;

            _DeviceSerialNumber = deviceSerialNumber;

            InitializeComponent();

            // The owner lets CenterOwner place the dialog over the main window, and Popup gives
            // focus back to it afterwards.
            Owner = Application.Current.MainWindow;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            DataContext = this;

            MouseLeftButtonDown += OnMouseLeftButtonDown;
        }

        public MessageBoxResult Popup()
        {
            // Blocks until the window closes; only the Close button sets DialogResult to true, so
            // any other way of closing yields No.
            bool dialogResult = (bool)ShowDialog();
            if(Owner != null)
            {
                Owner.Focus();
            }

            if(!dialogResult)
            {
                return MessageBoxResult.No;
            }

            return MessageBoxResult.Yes;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        public string TitleText
        {
            get
            {
                return Utilities.GetLocalizedString("WD_FIRMWARE_UPDATE") + " - " + _HostName;
            }
        }

        public string InstructionsText
        {
            get
            {
                // The up-to-date message takes precedence over every State, so Done or Failed text
                // is only reachable when an update was offered.
                if(!_UpdateAvailable)
                {
                    return Utilities.GetLocalizedString("FIRMWARE_UP_TO_DATE");
                }

                switch(State)
                {
                    case States.Nothing:
                    case States.Updating:
                    default:
                        return Utilities.GetLocalizedString("FIRMWARE_UPDATE_INSTRUCTIONS");

                    case States.Done:
                        return Utilities.GetLocalizedString("FIRMWARE_UPDATE_COMPLETE");

                    case States.Failed:
                        return Utilities.GetLocalizedString("FIRMWARE_UPDATE_ERROR");
                }
            }
        }

        /// <summary>
        /// Holds the device's reported percentage as parsed in DoUpdateFirmware, so it ranges over
        /// whatever integers the device sends, normally 0 to 100.
        /// </summary>
        private double _Progress = 0.0;
        public  double Progress
        {
            get
            {
                return _Progress;
            }

            set
            {
                _Progress = value;

                OnPropertyChanged("Progress");
                OnPropertyChanged("ProgressText");
            }
        }

        public string ProgressText
        {
            get
            {
                // Example: State Updating, ProgressStatus Downloading and Progress 42 give the
                // downloading text followed by "...(42%)"; before the update starts the text is
                // empty.
                switch(State)
                {
                    case States.Nothing:
                    default:
                        return string.Empty;

                    case States.Updating:
                    {
                        switch(ProgressStatus)
                        {
                            case ProgressStatuses.Nothing:
                            default:
                                return Utilities.GetLocalizedString("PREPARING_UPDATE");

                            case ProgressStatuses.Downloading:
                                return Utilities.GetLocalizedString("DOWNLOADING_UPDATE") + "...(" + _Progress.ToString() + "%)";

                            case ProgressStatuses.Upgrading:
                                return Utilities.GetLocalizedString("INSTALLING_FIRMWARE") + "...(" + _Progress.ToString() + "%)";
                        }
                    }

                    case States.Done:
                    {
                        return Utilities.GetLocalizedString("DRIVE_IS_REBOOTING");
                    }

                    case States.Failed:
                    {
                        return Utilities.GetLocalizedString("AN_ERROR_OCCURED");
                    }
                }
            }
        }

        public bool IsDone
        {
            get
            {
                return State == States.Done;
            }
        }

        public bool IsProgressTextShown
        {
            get
            {
                return State != States.Nothing;
            }
        }

        public bool IsUpdating
        {
            get
            {
                return State == States.Updating;
            }
        }

        public bool IsNotUpdating
        {
            get
            {
                return !IsUpdating;
            }
        }

        public bool IsStartUpdateButtonShown
        {
            get
            {
                // The button appears only before an update has begun, so a Done or Failed dialog
                // cannot be restarted.
                return (_UpdateAvailable && (State == States.Nothing));
            }
        }

        public string StartUpdateButtonText
        {
            get
            {
                return Utilities.GetLocalizedString("START_UPDATE");
            }
        }

        public string CloseButtonText
        {
            get
            {
                return Utilities.GetLocalizedString("CLOSE");
            }
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user move the window by pressing the left button anywhere it is
            // not handled by a control.
            DragMove();
        }

        void OnStartUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting Updating first hides the start button and disables Close until the update
            // ends as Done or Failed.
            State = States.Updating;

            // Runs the polling loop off the UI thread so the dialog stays responsive; the task's
            // result is never observed, so DoUpdateFirmware reports every outcome through State
            // itself.
            Task.Factory.StartNew(() => DoUpdateFirmware(_Rest, _UrlToFirmware, _DeviceSerialNumber));
        }

        void OnCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult true is what makes Popup return Yes.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Returns only after the device reports completion or failure, or after a failed start or
        /// an exception; every UI change goes through the dispatcher because this runs on a worker
        /// thread.
        /// </summary>
        private void DoUpdateFirmware(RestInterface rest, string urlToFirmware, string deviceSerialNumber)
        {
            try
            {
                Utilities.Logger.Log("Firmware update start.", "ObsaVio.QuickViewPlugin.UpdateFirmwareProgressDialog");
                if(rest.StartFirmwareUpdate(urlToFirmware))
                {
                    int progress = 0;
                    bool success = false;
                    bool done = false;
                    bool failed = false;
                    string status;
                    string percent;
                    string errorCode;
                    string errorDescription;
                    do
                    {
                        // The wait comes before each poll, so the first status is read one second
                        // after the start request.
                        System.Threading.Thread.Sleep(1000);

                        success = rest.GetFirmwareUpdateProgress(out status, out percent, out errorCode, out errorDescription);
                        // If percent does not parse, TryParse leaves progress at 0, so a missing
                        // value shows as 0% rather than keeping the previous number.
                        int.TryParse(percent, out progress);

                        // Copies are taken because the dispatched action runs later on the UI
                        // thread; these loop-scoped locals keep each queued action tied to this
                        // poll's values.
                        double currentProgress = progress;
                        string currentStatus = status;
                        // Completion is recognised only as status "upgrading" with progress
                        // exactly 100; for example "upgrading" with "99" keeps polling, and
                        // "downloading" with "100" is not done.
                        done = ((status == "upgrading") && (progress == 100));
                        // A failed progress request counts as failure just like a "failed" status,
                        // so a single lost poll ends the loop.
                        failed = ((!success) || (status == "failed"));
                        bool currentDone = done;
                        bool currentFailed = failed;

                        Utilities.Logger.Log("Firmware update status=" + status + " progress=" + currentProgress.ToString() + "%", "ObsaVio.QuickViewPlugin.UpdateFirmwareProgressDialog");

                        if(done)
                        {
                            Utilities.Logger.Log("Firmware update done.", "ObsaVio.QuickViewPlugin.UpdateFirmwareProgressDialog");
                        }

                        if(failed)
                        {
                            Utilities.Logger.LogError("Firmware update failed. Error code = " + errorCode + ", Error desctription = " + errorDescription, "ObsaVio.QuickViewPlugin.UpdateFirmwareProgressDialog");
                        }

                        // Marshal onto the UI thread to update progress
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                            new System.Action(() =>
                            {
                                Progress = currentProgress;

                                // An "idle" status is shown as downloading, while any status other
                                // than idle, downloading or upgrading, including "failed", shows
                                // the preparing text.
                                if((currentStatus == "idle") || (currentStatus == "downloading"))
                                {
                                    ProgressStatus = ProgressStatuses.Downloading;
                                }
                                else if(currentStatus == "upgrading")
                                {
                                    ProgressStatus = ProgressStatuses.Upgrading;
                                }
                                else
                                {
                                    ProgressStatus = ProgressStatuses.Nothing;
                                }

                                // Done is checked before failed; when neither holds, State is set
                                // back to Updating, which raises the notifications again without
                                // changing the view.
                                if(currentDone)
                                {
                                    State = States.Done;
                                }
                                else if(currentFailed)
                                {
                                    State = States.Failed;
                                }
                                else
                                {
                                    State = States.Updating;
                                }
                            }));
                    } while(!done && !failed);

                    // The Failed state has already been posted by the last dispatched action, so
                    // only logging is left here.
                    if(failed)
                    {
                        Utilities.Logger.LogError("Firmware update failed, error code = " + errorCode + ", error description = " + errorDescription, "ObsaVio.QuickViewPlugin.UpdateFirmwareProgressDialog");
                        return;
                    }

                    Utilities.Logger.Log("Firmware update done, waiting for device reboot.", "ObsaVio.QuickViewPlugin.UpdateFirmwareProgressDialog");
                }
                else
                {
                    // A refused start request never enters the loop, so the Failed state is posted
                    // directly.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new System.Action(() => State = States.Failed));
                }
            }
            catch(Exception exception)
            {
                Utilities.Logger.LogError("Threw an exception", "ObsaVio.QuickViewPlugin.UpdateFirmwareProgressDialog", exception);
                // Any exception from the REST calls or parsing ends the update as Failed instead
                // of escaping the unobserved task.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new System.Action(() => State = States.Failed));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call does not cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if(handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
