using System.Windows;

using RemoteSysManager.Utils;

namespace RemoteSysManager.Windows
{
    public partial class ExportGrid : Window
    {
        /// <summary>
        /// Set only when Export is clicked, so it stays null if the dialog is closed any other way.
        /// </summary>
        public string SelectedFormat { get; private set; }
        public bool HostsOnly { get; private set; }
        /// <summary>
        /// Read live from the checkbox, unlike the two properties above, so it reflects the box
        /// even after cancelling.
        /// </summary>
        public bool MultipleFiles { get => MultipleFilesCheckbox.IsChecked ?? false; }
        public bool SelectedOnly { get => SelectedOnlyItemsCheckbox.IsChecked ?? false; }

        /// <summary>
        /// Constructor. Turns off the relevant option in this dialog
        /// if we only have one grid open.
        /// </summary>
        public ExportGrid(bool multipleGrids)
        {
            InitializeComponent();
            // Collapsed rather than hidden so the dialog shrinks to fit, since SizeToContent is
            // set.
            MultipleFilesCheckbox.Visibility = (multipleGrids) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Callback that fires when the Export button is pressed.
        /// Records whether the CSV, TXT, or HTML radio is selected.
        /// Members also record the user's preferences for whether to export only
        /// the host data and whether to create individual files per grid tab.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // HTML is the fallback whenever neither CSV nor TXT is checked.
            SelectedFormat = (CSV.IsChecked ?? false) ? "CSV" : (TXT.IsChecked ?? false) ? "TXT" : "HTML";
            HostsOnly = HostsOnlyCheckBox.IsChecked ?? false;

            DialogResult = true;
        }

        /// <summary>
        /// Moves the main window to the screen the program is currently on when loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }
    }
}
