using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;

using RemoteSysManager.Utils;

namespace RemoteSysManager.Windows
{
    public partial class LicenseImport : Window
    {
        private DispatcherTimer? timer;

        public LicenseImport(dynamic licenseData)
        {
            InitializeComponent();

            LicenseEmailAddress.Content = licenseData.email;
            // Parsed with the invariant culture so the stored string reads the same on every
            // machine, then shown in the user's short date format.
            LicenseExpiration.Content = ((DateTime)DateTime.Parse(licenseData.expiration, System.Globalization.CultureInfo.InvariantCulture)).ToString("d");
            // Checked once straight away so the indicator is not blank for the first ten seconds.
            UpdateInternetConnectionStatus();

            timer = new()
            {
                Interval = TimeSpan.FromSeconds(10),
            };

            // Ticks run on the UI thread, so the handler can touch the indicator and label
            // directly.
            timer.Tick += (object? sender, EventArgs args) => UpdateInternetConnectionStatus();
            timer.Start();
        }

        /// <summary>
        /// Callback that fires when the Activate License button is pressed.
        /// Simply records that the user wants to proceed with the license.
        /// </summary>
        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Moves the main window to the screen the program is currently on when loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        /// <summary>
        /// Checks the internet connection and changes the connection indicator
        /// if the status of the connection changes.
        /// </summary>
        private async void UpdateInternetConnectionStatus()
        {
            // Async void, so an exception thrown here is not seen by the caller; the awaits may
            // also finish after the window has closed.
            bool isInternetAvailable = await Functions.IsInternetAvailableAsync();

            if (isInternetAvailable)
            {
                InternetConnectionIndicator.Fill = new SolidColorBrush(Colors.Green);
                InternetStatusLabel.Visibility = Visibility.Hidden;
            }
            else
            {
                InternetConnectionIndicator.Fill = new SolidColorBrush(Colors.Red);
                InternetStatusLabel.Visibility = Visibility.Visible;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (timer is not null)
            {
                timer.Stop();
                // Stopped on closing so the timer no longer keeps checking the connection for a
                // window that is gone.
                timer = null;
            }

            base.OnClosing(e);
        }
    }
}
