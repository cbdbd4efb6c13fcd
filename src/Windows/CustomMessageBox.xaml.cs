using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using RemoteSysManager.Utils;

namespace RemoteSysManager.Windows
{
    /// <summary>
    /// A modeless message window whose lines can be selected and copied, such as the licence and
    /// user IDs. The update notice also offers the vendor's download page.
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        public CustomMessageBox(bool isUpdateNotice, int height, int width, string title, params string[] lines)
        {
            InitializeComponent();
            Height = height;
            Width = width;
            Title = title;

            foreach (string line in lines)
            {
                LinesPanel.Children.Add(new TextBox
                {
                    Text = line,
                    IsReadOnly = true,
                    BorderThickness = new Thickness(0),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            DownloadButton.Visibility = isUpdateNotice ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // The vendor's download page.
            Process.Start(new ProcessStartInfo(LicenseManager._licenseCheckUrl + "download") { UseShellExecute = true });
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
