/*
 * Shows a modal warning about removing an alert, with the host name in its title and a checkbox
 * whose starting state comes from the caller. The host name and check state are stored before
 * InitializeComponent, so the self-bound XAML sees them on its first binding pass. Popup returns
 * Yes only when the close button set DialogResult to true and refocuses the owner either way.
 * Afterwards IsChecked holds the checkbox's final state for the caller to read.
 */
namespace ObsaVio.QuickViewPlugin
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for AlertClearWarningDialog
    /// </summary>
    public partial class AlertClearWarningDialog : Window, INotifyPropertyChanged
    {
        #region Private Members

        /// <summary>
        /// Set once by the constructor and read only by TitleText; a null argument gives a title
        /// that ends in the separator.
        /// </summary>
        private string _HostName = string.Empty;
        private bool _IsChecked;

        #endregion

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

        public AlertClearWarningDialog(string hostname, bool isChecked)
        {
            // Both fields are filled before InitializeComponent and DataContext, so the first
            // binding pass already reads the caller's values through the properties.
            _HostName = hostname;
            _IsChecked = isChecked;

            this.InitializeComponent();

            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            this.DataContext = this;

            // borderless dialog can be moved with left mouse button
            this.MouseLeftButtonDown += this.OnMouseLeftButtonDown;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Yes means Close_Click set DialogResult to true; any other close gives No. The owner is
        /// refocused in both cases.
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

        public string TitleText
        {
            get
            {
                // Example: the host "nas1" gives the localized REMOVE_ALERT text followed by " -
                // nas1".
                return Utilities.GetLocalizedString("REMOVE_ALERT") + " - " + _HostName;
            }
        }

        public string InstructionsText
        {
            get
            {
                return Utilities.GetLocalizedString("REMOVE_ALERT_WARNING");
            }
        }

        public string CheckboxText
        {
            get
            {
                return Utilities.GetLocalizedString("DONT_SHOW_AGAIN");
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged so a bound checkbox and any listener stay in step. The
        /// caller reads this value after Popup returns to get the user's final choice.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return _IsChecked;
            }

            set
            {
                _IsChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public string CloseButtonText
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
            // Only valid while the left button is down, which the MouseLeftButtonDown subscription
            // guarantees.
            this.DragMove();
        }

        private void OnCloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        #endregion
    }
}
