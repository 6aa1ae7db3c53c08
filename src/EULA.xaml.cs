/*
 * Shows a license window whose title and close-button text come from the constructor and can be
 * bound to, because the window is its own data context. The constructor loads a culture-specific
 * HTML page from embedded resources into PART_EULA. If that throws, it tries the en_US page
 * instead, and it ignores any failure after that. Clicks on hyperlinks in the page are caught and
 * passed to the operating system to open.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// Interaction logic for EULA.xaml
    /// </summary>
    public partial class EULA : Window
    {
        #region Private Variables

        private string _Title = string.Empty;
        private string _Close = string.Empty;

        #endregion

        #region Constructors

        public EULA(string title, string cultureName, string close)
        {
            _Title = title;
            _Close = close;

            InitializeComponent();
            // Bindings resolve against this window, so they can read TitleText and CloseText.
            this.DataContext = this;

            // Registered on the browser so link clicks in the loaded HTML reach
            // HandleHyperlinkClick.
            PART_EULA.AddHandler(System.Windows.Documents.Hyperlink.RequestNavigateEvent, new RoutedEventHandler(HandleHyperlinkClick));

            // now read the correct EULA.html for this locale
            try
            {
                // For culture name "fr-FR" the resource name becomes
                // ObsaVio.QuickViewPlugin.Locale.EULA.fr_FR.lproj.EULA.html; a null cultureName
                // throws here and the outer catch leaves the page empty.
                Assembly asm = GetType().Assembly;

                // resource names use underscores instead of the dashes in culture names.
                string streamName =
                    string.Format(
                        "ObsaVio.QuickViewPlugin.Locale.EULA.{0}.lproj.EULA.html",
                        cultureName.Replace('-', '_')
                    );
                try
                {
                    Stream htmlStream = asm.GetManifestResourceStream(streamName);
                    PART_EULA.NavigateToStream(htmlStream);
                }
                catch (Exception)
                {
                    // fallback to English
                    streamName =
                        string.Format(
                            "ObsaVio.QuickViewPlugin.Locale.EULA.{0}.lproj.EULA.html",
                            "en_US"
                        );
                    // If this also throws, the outer catch leaves the window open with no page
                    // loaded.
                    PART_EULA.NavigateToStream(asm.GetManifestResourceStream(streamName));
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region Public Properties

        public string TitleText
        {
            get { return _Title; }
        }

        public string CloseText
        {
            get { return _Close; }
        }
        #endregion

        #region Private Methods

        private void HandleHyperlinkClick(object inSender, RoutedEventArgs args)
        {
            // process hyperlinks with open
            System.Windows.Documents.Hyperlink link = args.Source as System.Windows.Documents.Hyperlink;
            if (link != null)
            {
                try
                {
                    System.Diagnostics.Process.Start(link.NavigateUri.ToString());
                }
                catch { }
                // Set for every Hyperlink source, even when starting the process failed.
                args.Handled = true;
            }
        }

        #endregion
    }
}
