/*
 * A modal WPF dialog asks for the administrator password of the given user name, checks its length
 * as it is typed and verifies it by calling LocalLogin on the supplied Orion object when OK is
 * pressed. The password is entered in either a plain text box or a masked password box, and each
 * box's change handler copies the value into AdminPassword, clears the error and recomputes
 * whether OK is enabled. The window is its own DataContext, so property-change notifications drive
 * the bound visibility, error text and OK state. Popup shows the dialog and turns DialogResult
 * into Yes or No.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using WDOrionAPI;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// Interaction logic for DevicePasswordDialog.xaml
    /// </summary>
    public partial class DevicePasswordDialog : Window, INotifyPropertyChanged
    {
        Orion Orion { get; set; }
        string _HiddenText = string.Empty;
        string _Error_Text = string.Empty;
        bool _IsShowPasswordChecked;
        int _MinimumPasswordLength;
        int _MaximumPasswordLength;
        bool _IsPasswordValid;
        /// <summary>
        /// Set only while HiddenPasswordBox_PasswordChanged raises the AdminPassword notification,
        /// so that if this updates the clear text box, its TextChanged handler does not write the
        /// value back into the password box being typed in.
        /// </summary>
        bool _BlockHiddenPasswordBoxUpdate;

        public string AdminUsername { get; set; }
        public string AdminPassword { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public DevicePasswordDialog(string adminUsername, Orion orion)
        {
            Orion = orion;
            AdminUsername = adminUsername;
            // These must be set before InitializeComponent, because OnInitialized, which runs
            // during it, copies the maximum into both boxes' MaxLength.
            _MinimumPasswordLength = 1;
            _MaximumPasswordLength = 16;
            InitializeComponent();

            this.MouseLeftButtonDown += OnMouseLeftButtonDown;

            // Centers the dialog over the application's main window, which Popup refocuses after
            // the dialog closes.
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Set through the property so the notifications fire and the masked box starts out as
            // the visible one.
            IsShowPasswordChecked = false;

            DataContext = this;
        }

        /// <summary>
        /// Show confirmation dialog.
        /// </summary>
        public MessageBoxResult Popup()
        {
            // Cancel sets DialogResult to false, and closing the window without a result also
            // gives false, so both come back as No.
            bool result = ShowDialog().Value;
            if (Owner != null)
                Owner.Focus();
            if (!result)
                return MessageBoxResult.No;
            return MessageBoxResult.Yes;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            _ClearPasswordTextBox.MaxLength = _MaximumPasswordLength;
            _HiddenPasswordBox.MaxLength = _MaximumPasswordLength;
        }

		public bool IsShowPasswordChecked
		{
			get
			{
				return _IsShowPasswordChecked;
			}
			set
			{
				_IsShowPasswordChecked = value;
				OnPropertyChanged("IsShowPasswordChecked");
				OnPropertyChanged("HiddenPasswordBoxVisibility");
			}
		}

		/// <summary>
		/// A bool rather than a Visibility, the inverse of the check box; it has no setter, so
		/// IsShowPasswordChecked raises its notification.
		/// </summary>
		public bool HiddenPasswordBoxVisibility
		{
			get
			{
				return !IsShowPasswordChecked;
			}
		}

        /// <summary>
        /// IsOnlyPasswordCharacters returns true for every input, so length alone decides: "abc" is
        /// valid, while an empty string or 17 characters is not.
        /// </summary>
        private void UpdateIsPasswordValid()
        {
            bool valid = IsPasswordLengthValid(AdminPassword);
            valid = valid && IsOnlyPasswordCharacters(AdminPassword);

            IsPasswordValid = valid;
        }

		public bool IsPasswordValid
		{
			get
			{
				return _IsPasswordValid;
			}
			set
			{
				// Only IsOkButtonEnabled is notified, because that is the property derived from
				// this value.
				_IsPasswordValid = value;
				OnPropertyChanged("IsOkButtonEnabled");
			}
		}

		public bool IsOkButtonEnabled
		{
			get
			{
				return IsPasswordValid;
			}
		}

		/// <summary>
		/// Text to display as an error. If this text is empty, no error text is displayed.
		/// </summary>
		public string Error_Text
		{
			get
			{
				return _Error_Text;
			}
			set
			{
				_Error_Text = value;
				OnPropertyChanged("Error_Text");
				OnPropertyChanged("ErrorTextVisibility");
			}
		}

		public Visibility ErrorTextVisibility
		{
			get{
                // Text shorter than two characters, including empty, leaves the error Hidden,
                // which keeps its layout space rather than collapsing it.
                if (_Error_Text.Length > 1)
                    return Visibility.Visible;
                return Visibility.Hidden;
			}
		}

		public String TitleText
		{
			get{
				// The localized strings are looked up again on every read.
				return Utilities.GetLocalizedString("ADMIN_PASSWORD_REQUIRED");
			}
		}
		public String MessageText
		{
			get{
				return Utilities.GetLocalizedString("ENTER_ADMIN_PASSWORD");
			}
		}
		public String ShowPasswordString
		{
			get{
				return Utilities.GetLocalizedString("SHOW_PASSWORD");
			}
		}
		public String CancelString
		{
			get{
				return Utilities.GetLocalizedString("CANCEL");
			}
		}
		public String OkString
		{
			get{
				return Utilities.GetLocalizedString("OK");
			}
		}

		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Gives focus to whichever of the two boxes is currently shown.
			if (IsShowPasswordChecked)
			{
				_ClearPasswordTextBox.Focus();
			}
			else
			{
				_HiddenPasswordBox.Focus();
			}
		}

		void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Pressing the left button on the window surface lets the user drag the borderless
			// dialog.
			DragMove();
		}

		/// <summary>
		/// Invoke PropertyChanged manually, since we are implementing INotifyPropertyChanged.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			// With no subscribers the event is null, so the check avoids a NullReferenceException.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		void ClearPasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			Error_Text = string.Empty;
			AdminPassword = _ClearPasswordTextBox.Text;

            UpdateIsPasswordValid();

			// Mirrors the typed text into the masked box, except during the password box's own
			// notification.
			if (!_BlockHiddenPasswordBoxUpdate)
				_HiddenPasswordBox.Password = AdminPassword;

			// One '*' per character, so "abc" gives "***".
			_HiddenText = string.Empty;
			for (int index = 0; index < AdminPassword.Length; index++)
				_HiddenText += '*';

			OnPropertyChanged("AdminPassword");
		}

		void HiddenPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			Error_Text = string.Empty;
			AdminPassword = _HiddenPasswordBox.Password;

            UpdateIsPasswordValid();

			// The flag brackets only this notification, so the masked box cannot be overwritten
			// while it is the source.
			_BlockHiddenPasswordBoxUpdate = true;
			OnPropertyChanged("AdminPassword");
			_BlockHiddenPasswordBoxUpdate = false;
		}

		void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Validates that the password is the correct administrator password.
		/// </summary>
		void Ok_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The finally block restores the arrow cursor on every path, including the early
				// return after a failed login.
				Application.Current.MainWindow.Cursor  = Cursors.Wait;

				try
				{
					// Any exception from LocalLogin is ignored; success is judged only by
					// LoginSuccess afterwards.
					Orion.LocalLogin(AdminUsername, AdminPassword, null);
				}
				catch { }

				// On failure the dialog stays open showing the error, and the next edit in either
				// box clears it.
				if (!Orion.LoginSuccess)
				{
					Error_Text = Utilities.GetLocalizedString("INVALID_PASSWORD");
					return;
				}

				// Return a true value so the caller knows that this password is valid.
				DialogResult = true;
				Close();
			}
			finally
			{
				Application.Current.MainWindow.Cursor = Cursors.Arrow;
			}
		}

        private bool IsPasswordLengthValid(string password)
        {
            // Both bounds are inclusive, so lengths 1 through 16 pass.
            return password.Length >= _MinimumPasswordLength
                && password.Length <= _MaximumPasswordLength;
        }

        private bool IsOnlyPasswordCharacters(string password)
        {
            return true;
        }
    }
}
