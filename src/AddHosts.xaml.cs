/*
 * A WPF dialog collects hostnames or IPs, one per line, from one of two tabs and hands them back
 * to the caller. Each tab's button splits its own text box into non-blank lines and passes them to
 * InsertHosts, which warns and keeps the dialog open if the list is empty or longer than
 * MainWindow.Instance.maxHosts. Otherwise it stores the list in ValidHosts and sets DialogResult,
 * so the caller can read ValidHosts.
 */
using System;
using System.Windows;
using RemoteSysManager.Utils;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace RemoteSysManager
{
    public partial class AddHosts : Window
    {
        /// <summary>
        /// Empty from the constructor until InsertHosts accepts a list.
        /// </summary>
        public List<string> ValidHosts { get; set; }

        private void InsertHosts(List<string> validHosts)
        {
            if (validHosts.Any())
            {
                // With no MainWindow.Instance the limit check is skipped; with maxHosts 5, six
                // lines warn and store nothing.
                if (MainWindow.Instance != null && validHosts.Count > MainWindow.Instance.maxHosts)
                {
                    MessageBox.Show("If you want to add more than " + MainWindow.Instance.maxHosts.ToString() + 
                        " hosts, please buy the full version.", "Hosts limit reached", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    ValidHosts = validHosts;
                    // Setting DialogResult closes a window shown with ShowDialog.
                    DialogResult = true;
                }
            }
            else
            {
                MessageBox.Show(
                    "Per favore, inserisci almeno un IP/hostname valido.",
                    "Input Non Valido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            string hostsInput = HostsTextBoxAdd.Text.Trim();
            // Splitting on all three line-break styles with RemoveEmptyEntries drops blank lines,
            // so "a\r\n\r\nb" gives "a" and "b".
            string[] splittedHosts = hostsInput.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            List<string> validHosts = new List<string>();

            foreach (string host in splittedHosts)
            {
                // Catches space-only lines, which RemoveEmptyEntries keeps; kept lines are not
                // trimmed.
                if (!string.IsNullOrWhiteSpace(host))
                {
                    validHosts.Add(host);
                }
            }

            InsertHosts(validHosts);
        }

        private void AddReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            string hostsInput = HostsTextBoxAddReplace.Text.Trim();
            // Same parsing as AddButton_Click, reading the replace tab's text box.
            string[] splittedHosts = hostsInput.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            List<string> validHosts = new List<string>();

            foreach (string host in splittedHosts)
            {
                if (!string.IsNullOrWhiteSpace(host))
                {
                    validHosts.Add(host);
                }
            }

            InsertHosts(validHosts);
        }

        public AddHosts()
        {
            InitializeComponent();
            ValidHosts = new List<string>();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        private void AddHostsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 shows the add button; any other index shows the replace button.
            if (AddHostsTabControl.SelectedIndex == 0)
            {
                AddButton.Visibility = Visibility.Visible;
                AddReplaceButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                AddButton.Visibility = Visibility.Collapsed;
                AddReplaceButton.Visibility = Visibility.Visible;
            }
        }
    }
}
