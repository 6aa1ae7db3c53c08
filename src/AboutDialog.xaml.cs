/*
 * Shows a borderless, modal about box centred on the application's main window, with its text
 * taken from Utilities' localized strings, plugin name and version. The window binds to itself, so
 * the XAML reads the get-only properties below, and each one is computed again whenever it is
 * read. Popup runs the dialog and turns the close button's true result into Yes and any other way
 * of closing into No. The two link handlers open the licence window or a web page.
 */
namespace ObsaVio.QuickViewPlugin
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Constructor

        public AboutDialog()
        {
            this.InitializeComponent();

            // borderless dialog can be moved with left mouse button
            this.MouseLeftButtonDown += this.OnMouseLeftButtonDown;

            // CenterOwner only has an effect when Owner is set, and Popup refocuses this same
            // owner once the dialog closes.
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Binding to itself lets the XAML reach TitleText and the other properties below by
            // name.
            this.DataContext = this;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Blocks until the dialog closes. In this class only Close_Click sets DialogResult to
        /// true, which gives Yes; closing any other way gives No. In both cases the owner, if there
        /// is one, gets focus back.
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
                // Joins the two parts with one space, so a localized word W and plugin name P give
                // "W P".
                return Utilities.GetLocalizedString("ABOUT") + " " + Utilities.PluginName;
            }
        }

        public string AppNameText
        {
            get
            {
                return Utilities.PluginName;
            }
        }

        public string VersionText
        {
            get
            {
                return Utilities.GetLocalizedString("VERSION");
            }
        }

        public string AppVersionText
        {
            get
            {
                return Utilities.Version.ToString();
            }
        }

        public string CopyrightText
        {
            get
            {
                return Utilities.GetLocalizedString("WD_COPYRIGHT");
            }
        }

        public string EulaLinkText
        {
            get
            {
                return Utilities.GetLocalizedString("END_USER_LICENSE_AGREEMENT");
            }
        }

        public string PrivacyPolicyLinkText
        {
            get
            {
                return Utilities.GetLocalizedString("PRIVACY_POLICY");
            }
        }

        public string CloseText
        {
            get
            {
                return Utilities.GetLocalizedString("CLOSE");
            }
        }

        #endregion

        #region Events

        private void EULA_Clicked(object sender, RoutedEventArgs e)
        {
            // Opens the licence window modally on top of this dialog, passing the link caption,
            // the culture name and the close caption; marking the event handled stops it routing
            // any further.
            new EULA(this.EulaLinkText, Utilities.CultureName, this.CloseText) { Owner = this }.ShowDialog();
            e.Handled = true;
        }

        private void PrivacyPolicy_Clicked(object sender, RoutedEventArgs e)
        {
            // Hands a fixed web address to Process.Start, which opens it with the system's default
            // handler rather than inside this dialog.
            System.Diagnostics.Process.Start("http://products.vendor.example/?id=storagetool&type=privacypolicy");
            e.Handled = true;
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held down, and that holds because
            // this runs from MouseLeftButtonDown.
            this.DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {    
            this.DialogResult = true;
            this.Close();
        }

        #endregion
    }
}
