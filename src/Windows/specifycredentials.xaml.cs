/*
 * Collects a username, password and optional domain in a modal dialog and exposes them as
 * properties backed directly by the input controls. On construction it queries the WS-Management
 * client TrustedHosts setting through PowerShell. When the process is not elevated and that list
 * has no bare "*" entry, it enlarges the window and shows a warning. Callers read the properties
 * after ShowDialog returns true.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Windows;
using RemoteSysManager.Utils;

namespace RemoteSysManager.Windows
{
    public partial class SpecifyCredentials : Window
    {
        private bool AreAllHostsInTrustedHosts()
        {
            // Reads the Value of the WSMan TrustedHosts item, a comma-separated list: "srv1, *"
            // becomes ["srv1", "*"] and returns true, while "10.0.0.*" returns false because only
            // an exact "*" entry counts. No result or a non-string value also returns false.
            using (var ps = PowerShell.Create())
            {
                ps.AddScript("Get-Item WSMan:\\localhost\\Client\\TrustedHosts");
                var result = ps.Invoke();
                if (result.Count > 0)
                {
                    var trustedHostsValue = result[0].Properties["Value"].Value as string;
                    if (trustedHostsValue != null)
                    {
                        var trustedHosts = trustedHostsValue.Split(',').Select(h => h.Trim()).ToList();
                        return trustedHosts.Contains("*");
                    }
                }
                return false;
            }
        }

        public SpecifyCredentials(string username = null, string password = null, string domain = null)
        {
            InitializeComponent();

            // Check if the application is running as administrator and all hosts are trusted
            if (!Functions.IsRunningAsAdmin() && !AreAllHostsInTrustedHosts())
            {
                // Increase window height by 60 pixels to show the warning
                Height = 250 + 60;
                // Min and Max height are pinned to the same 310 pixels as Height, so the enlarged
                // window cannot be resized vertically.
                MinHeight = 250 + 60;
                MaxHeight = 250 + 60;
                AdminWarning.Visibility = Visibility.Visible;
            }

            // Null or empty arguments leave the boxes at their XAML contents instead of
            // overwriting them.
            if (!string.IsNullOrEmpty(username))
            {
                Username = username;
            }

            if (!string.IsNullOrEmpty(password))
            {
                Password = password;
            }

            if (!string.IsNullOrEmpty(domain))
            {
                Domain = domain;
            }
        }

        public string Username
        {
            get { return InputUsernameBox.Text; }
            set { InputUsernameBox.Text = value; }
        }

        public string Password
        {
            get { return InputPasswordBox.Password; }
            set { InputPasswordBox.Password = value; }
        }

        public string Domain
        {
            get { return InputDomainBox.Text; }
            set { InputDomainBox.Text = value; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Domain may stay empty. Only username and password are required, and the dialog stays
            // open while either is missing.
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            {
                MessageBox.Show("Please fill username and password fields.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                DialogResult = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing still returns true, so the caller gets an accepted dialog with empty
            // values, unlike Cancel, which returns false.
            Username = string.Empty;
            Password = string.Empty;
            Domain = string.Empty;
            DialogResult = true;
        }
    }
}
