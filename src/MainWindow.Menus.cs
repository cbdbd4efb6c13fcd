/*
 * Handles the main window's menu and toolbar actions on the hosts shown in MainTabControl, where
 * each tab whose content is a DataGrid lists Host rows. The credentials handler reads the
 * encryption setting through _appStateManager, prefills a dialog from one selected host, then
 * writes the result to every selected row. Export and import move the state file under
 * LocalApplicationData through _appStateManager. License import can lift maxHosts and rewire three
 * buttons, while other handlers filter fullSessionLog, cancel work through App, export grids and
 * restart elevated. Command is a bindable row type whose setters raise PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json.Linq;

using RemoteSysManager.Windows;
using RemoteSysManager.Utils;

namespace RemoteSysManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prefills the dialog only when exactly one host is selected and it already has both a
        /// username and a password. After OK, it applies the same dialog values to every host
        /// selected in the current grid at that moment.
        /// </summary>
        private void SpecifyCredentials_Click(object sender, RoutedEventArgs e)
        {
            // An empty array means no prefill; the Length check below picks the empty dialog in
            // that case.
            object[] credentials = { };

            DataGrid dataGrid = GetCurrentTable();
            // With no current grid, hosts stays null and the empty dialog is shown.
            List<Host> hosts = dataGrid?.SelectedItems.Cast<Host>().ToList();

            JObject appSettings = _appStateManager.LoadAppSettings();
            // Encryption is on only when the PasswordEncryption setting is saved as true.
            bool passwordEncryption = IsSettingOn(appSettings, "PasswordEncryption");

            SpecifyCredentials specifyCredentialsDialog;
            if (hosts != null && hosts.Count == 1)
            {
                Host? selectedHost = hosts.FirstOrDefault();
                if (selectedHost != null)
                {
                    // If the settings could not be loaded, or the host lacks a username or
                    // password, credentials stays empty and the dialog opens blank.
                    if (appSettings != null && selectedHost.Username != null && selectedHost.Username != string.Empty && selectedHost.Password != null && selectedHost.Password != string.Empty)
                    {
                        if (passwordEncryption)
                        {
                            string decryptedPassword = string.Empty;
                            // If decryption throws, the dialog still gets the username and domain,
                            // with an empty password.
                            try
                            {
                                decryptedPassword = CredentialManager.DecryptPassword(selectedHost.Password);
                            }
                            catch (Exception)
                            {
                            }
                            // The order username, password, domain must match the
                            // SpecifyCredentials constructor arguments used below.
                            credentials = [selectedHost.Username, decryptedPassword, selectedHost.Domain];
                        }
                        else
                        {
                            credentials = [selectedHost.Username, selectedHost.Password, selectedHost.Domain];
                        }
                    }
                }

                if (credentials.Length > 0)
                {
                    // Domain may be null on a host, hence the null-conditional call on the third
                    // element only.
                    specifyCredentialsDialog = new SpecifyCredentials(credentials[0].ToString(), credentials[1].ToString(), credentials[2]?.ToString());
                }
                else
                {
                    specifyCredentialsDialog = new SpecifyCredentials(null, null, null);
                }
            }
            else
            {
                specifyCredentialsDialog = new SpecifyCredentials(null, null, null);
            }

            if (specifyCredentialsDialog.ShowDialog() == true)
            {
                // The key is fetched once and reused for every selected host; it stays null when
                // encryption is off because EncryptData is then never called.
                byte[] key = passwordEncryption ? CredentialManager.RetrieveUserKey() : null;

                // The grid is read again here, so the selection at the moment OK is pressed
                // decides which hosts are changed, and any number of hosts can be set at once.
                DataGrid currentDataGrid = GetCurrentTable();
                if (currentDataGrid != null)
                {
                    foreach (Host selectedHost in currentDataGrid.SelectedItems)
                    {
                        // Both a username and a password are needed. If either is empty, every
                        // selected host has all four credential fields cleared, so confirming a
                        // blank dialog removes the credentials.
                        if (!string.IsNullOrEmpty(specifyCredentialsDialog.Username) && !string.IsNullOrEmpty(specifyCredentialsDialog.Password))
                        {
                            selectedHost.Username = specifyCredentialsDialog.Username;

                            // With encryption on, the stored value is the Base64 text of the
                            // encrypted bytes, which is the string DecryptPassword receives when
                            // the dialog is prefilled.
                            selectedHost.Password = passwordEncryption
                               ? Convert.ToBase64String(CredentialManager.EncryptData(specifyCredentialsDialog.Password, key))
                               : specifyCredentialsDialog.Password;

                            if (string.IsNullOrEmpty(specifyCredentialsDialog.Domain))
                            {
                                selectedHost.Domain = selectedHost.HostAddress;
                            }
                            else
                            {
                                selectedHost.Domain = specifyCredentialsDialog.Domain;
                            }

                            selectedHost.FullUsername = selectedHost.Domain + @"\" + specifyCredentialsDialog.Username;
                        }
                        else
                        {
                            selectedHost.Username = string.Empty;
                            selectedHost.Password = string.Empty;
                            selectedHost.Domain = string.Empty;
                            selectedHost.FullUsername = string.Empty;
                        }
                    }
                }

                // Makes sure the grid has a "Credentials" column bound to FullUsername, so the
                // values set above are visible.
                EnsureDataGridColumnExists(currentDataGrid, "Credentials", "FullUsername");
            }
        }
        /// <summary>
        /// Reads the grid straight from the selected tab and warns when there is no grid or no
        /// selected host. Otherwise it asks App to cancel both the deployment commands and the file
        /// copies of the selected hosts, then logs that the signal was sent.
        /// </summary>
        private void StopDeployment_Click(object sender, RoutedEventArgs e)
        {
            TabItem? selectedTab = MainTabControl.SelectedItem as TabItem;
            if (selectedTab == null) return;

            DataGrid currentHostsDataGrid = selectedTab.Content as DataGrid;
            if (currentHostsDataGrid == null)
            {
                MessageBox.Show("Ensure a data grid is present.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<Host> selectedHosts = currentHostsDataGrid.SelectedItems.Cast<Host>().ToList();
            if (selectedHosts.Count == 0)
            {
                MessageBox.Show("Please select at least one host.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The cast gives access to the cancel methods defined on the program's own Application
            // subclass.
            App? app = (App)Application.Current;
            app.CancelSelectedDeploymentCommands(selectedHosts);
            app.CancelSelectedCopies(selectedHosts);

            LogToSession($"Deployment/copy stop signal sent for selected hosts.", "selected hosts", "selected deployments");
        }
        /// <summary>
        /// Rebuilds SessionLog from fullSessionLog on every keystroke, keeping the full text intact
        /// so clearing the filter brings every line back. Lines are split on '\n', empty ones are
        /// dropped, and the match ignores case, so "err" keeps "ERROR: timeout". An empty filter
        /// keeps every non-empty line.
        /// </summary>
        private void FilterHosts_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filterText = FilterHosts.Text.ToLower().Trim();

            // Dispatcher.Invoke runs the delegate synchronously on the UI thread, which owns
            // SessionLog.
            Dispatcher.Invoke(new Action(() =>
            {
                var filteredLines = fullSessionLog.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                          .Where(line => line.Contains(filterText, StringComparison.OrdinalIgnoreCase));
                // The box is cleared before matching lines are appended so earlier results do not
                // remain; scrolling to the end shows the newest match.
                SessionLog.Clear();
                foreach (var line in filteredLines)
                {
                    SessionLog.AppendText(line + "\n");
                }
                SessionLog.ScrollToEnd();
            }
            ));
        }

        /// <summary>
        /// Any failure in saving or copying is caught and shown in an error box instead of leaving
        /// the handler.
        /// </summary>
        private void ExportConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Export copies from this path and import writes to it, so both handlers must
                // build it the same way.
                string appStatePath = Path.Combine(appDataPath, "RemoteSysManager", "appState.json");

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "JSON Files (*.json)|*.json",
                    DefaultExt = "json",

                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // The state is saved first, so the copy holds what is shown now. overwrite is
                    // true, so an existing target file is replaced without asking.
                    _appStateManager.SaveAppState();
                    File.Copy(appStatePath, saveFileDialog.FileName, true);
                    MessageBox.Show("Configurazione esportata con successo!", "Esportazione Configurazione", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Errore durante l'esportazione della configurazione: {ex.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Loads the chosen file into the application first, then replaces the local state file
        /// with it. Errors from either step are shown in a message box.
        /// </summary>
        private void ImportConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string appStatePath = Path.Combine(appDataPath, "RemoteSysManager", "appState.json");

                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "JSON Files (*.json)|*.json",
                    DefaultExt = "json"
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    // Creates the folder if needed so the copy below does not fail when no local
                    // state exists yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(appStatePath));
                    // The imported file is read and shown first; one that cannot be read throws
                    // before it replaces the live state.
                    _appStateManager.LoadAppState(openFileDialog.FileName);

                    // overwrite is true, so any existing local state file is replaced by the
                    // imported one.
                    File.Copy(openFileDialog.FileName, appStatePath, true);

                    MessageBox.Show("Configurazione importata con successo!", "Importazione Configurazione", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Errore durante l'importazione della configurazione: {ex.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the settings window modally; its result is not read here.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = new Settings();
            settings.ShowDialog();
        }

        /// <summary>
        /// Reads the chosen file and passes its text, with the release date, to LicenseManager. The
        /// full version is switched on only when that call returns true; read errors and errors
        /// from the call are shown in a message box.
        /// </summary>
        private async void ImportLicense_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*",
                DefaultExt = ".lic"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string licenseFilePath = openFileDialog.FileName;

                try
                {
                    string licenseContent = File.ReadAllText(licenseFilePath);
                    bool validLicense = await LicenseManager.ImportAndEncryptLicense(licenseContent, _applicationReleaseDate);
                    if (validLicense)
                    {
                        EnableFullVersion();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Errore durante l'importazione della licenza: {ex.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Lifts the host cap and gives the three buttons their full-version handlers.
        /// </summary>
        private void EnableFullVersion()
        {
            // int.MaxValue serves as no cap on the number of hosts.
            maxHosts = int.MaxValue;
            RemoveHostsButton.Click -= DisabledButton_Click;
            AddGridButton.Click -= DisabledButton_Click;
            DeleteGridButton.Click -= DisabledButton_Click;

            // Each flag keeps a repeated call from attaching the same handler twice, which would
            // make it run twice per click. Removing DisabledButton_Click above does nothing if it
            // was not attached.
            if (!isRemoveHostsButtonClickedAssigned)
            {
                RemoveHostsButton.Click += RemoveHostsButton_Click;
                isRemoveHostsButtonClickedAssigned = true;
            }

            if (!isAddGridButtonClickedAssigned)
            {
                AddGridButton.Click += AddGridButton_Click;
                isAddGridButtonClickedAssigned = true;
            }

            if (!isDeleteGridButtonClickedAssigned)
            {
                DeleteGridButton.Click += DeleteGridButton_Click;
                isDeleteGridButtonClickedAssigned = true;
            }
        }
        /// <summary>
        /// Hands the check to LicenseManager with the release date; its outcome is not read here.
        /// </summary>
        private async void LicenseInfo_Click(object sender, RoutedEventArgs e)
        {
            await LicenseManager.CheckLicenseFile(true, _applicationReleaseDate);
        }
        /// <summary>
        /// The menu header text decides the mode and must read exactly "Current grid" or "All
        /// grids". With any other header the dialog still opens, but nothing is exported after OK.
        /// </summary>
        private void ExportGrid_Click(object sender, RoutedEventArgs e)
        {
            // Get the clicked MenuItem
            MenuItem clickedItem = (MenuItem)sender;

            // Determine the export option based on the header text
            string exportOption = clickedItem.Header.ToString();

            // Check if the exportOption is "All grids"
            bool exportAllGrids = exportOption == "All grids";

            // Create an instance of ExportGrid
            ExportGrid exporter = new ExportGrid(exportAllGrids);

            // Perform export operation based on the exportOption
            if (exporter.ShowDialog() == true)
            {
                // Perform operations based on export option
                if (exportOption == "Current grid")
                {
                    // Get the current DataGrid from the active TabItem
                    DataGrid currentDataGrid = GetCurrentTable();

                    // Export data from the current DataGrid
                    if (currentDataGrid != null)
                    {
                        exporter.ExportData(currentDataGrid);
                    }
                }
                else if (exportOption == "All grids")
                {
                    // Retrieve and process all DataGrids associated with TabItems
                    IEnumerable<DataGrid> allDataGrids = GetAllDataGrids();
                    exporter.ExportAllDataGrids(allDataGrids);
                }
            }
        }
        /// <summary>
        /// Collects grids in tab order and skips tabs whose content is not a DataGrid; the list is
        /// empty when no tab holds one.
        /// </summary>
        public IEnumerable<DataGrid> GetAllDataGrids()
        {
            List<DataGrid> dataGrids = new List<DataGrid>();

            foreach (TabItem tabItem in MainTabControl.Items)
            {
                DataGrid dataGrid = tabItem.Content as DataGrid;
                if (dataGrid != null)
                {
                    dataGrids.Add(dataGrid);
                }
            }

            return dataGrids;
        }
        /// <summary>
        /// Does nothing when already running as administrator. Otherwise, after a Yes, this
        /// instance shuts down only once the elevated copy has started.
        /// </summary>
        private void RestartWithAdminRights_Click(object sender, RoutedEventArgs e)
        {
            if (!Functions.IsRunningAsAdmin())
            {
                MessageBoxResult result = MessageBox.Show("The application will be restarted with administrator privileges. Do you want to continue? You will lose any unsaved data.", "Restart with Admin Rights", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // This copy ends only when the elevated one started.
                if (result == MessageBoxResult.Yes && StartElevatedCopy())
                {
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Starts a copy of the program with administrator rights; false when it did not start.
        /// </summary>
        private static bool StartElevatedCopy()
        {
            // MainModule.FileName is the running executable's path. UseShellExecute must be true
            // for the "runas" verb to take effect.
            ProcessStartInfo startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                UseShellExecute = true,
                Verb = "runas" // Ask for elevation
            };

            try
            {
                // A declined elevation prompt throws here.
                Process.Start(startInfo);
                return true;
            }
            catch (Exception)
            {
                // On failure a warning is shown and false keeps the current instance running.
                MessageBox.Show("L'applicazione richiede privilegi di amministratore per funzionare correttamente.", "Permessi necessari", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Compares against the release date through Functions.UpdateAvailable. The update notice
        /// is shown modeless with Show, while the no-update case uses a modal MessageBox.
        /// </summary>
        private async void UpdateAvailable_Click(object sender, RoutedEventArgs e)
        {
            bool updateAvailable = await Functions.UpdateAvailable(_applicationReleaseDate);
            if (updateAvailable)
            {
                CustomMessageBox customMessageBox = new CustomMessageBox(true, 150, 300, "Update Available", "An update is available.");
                customMessageBox.Show();
            }
            else
            {
                MessageBox.Show("No updates available.", "Update Check", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("RemoteSysManager v1.0\n\n", "About", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The same release date is passed to license import, the license check and the update
        /// check.
        /// </summary>
        private static readonly DateTime _applicationReleaseDate = new DateTime(2024, 7, 17);
        /// <summary>
        /// Static, so one dictionary is shared by every MainWindow instance and can be reached from
        /// other classes.
        /// </summary>
        public static Dictionary<string, string> HostOutputs = new Dictionary<string, string>();

        public partial class Command : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing fields for the bindable properties of Command. The IsSelected and bool
            /// setters raise PropertyChanged only when the value really changes. The string setters
            /// raise it on every assignment, even of the same value.
            /// </summary>
            private bool _isSelected;
            private string _commandText;
            private string _commandType;
            private string _deploymentFilePath;
            private string _deploymentParameters;
            private bool _copyDeploymentFolder;
            private bool _leaveDeploymentFolder;
            private bool _retrieveDeploymentConsoleOutput;
            private string _deploymentWorkingDirectory;
            private int? _deploymentDelay;

            /// <summary>
            /// Name is an auto-property and raises no change notification, so bound views are not
            /// told when it changes.
            /// </summary>
            public string Name { get; set; }

            public string CommandText
            {
                get => _commandText;
                set
                {
                    _commandText = value;
                    OnPropertyChanged(nameof(CommandText));
                }
            }

            public string CommandType
            {
                get => _commandType;
                set
                {
                    _commandType = value;
                    OnPropertyChanged(nameof(CommandType));
                }
            }

            /// <summary>
            /// The equality check keeps repeated assignments, such as a select-all pass, from
            /// raising extra notifications.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                    }
                }
            }

            public string DeploymentFilePath
            {
                get => _deploymentFilePath;
                set
                {
                    _deploymentFilePath = value;
                    OnPropertyChanged(nameof(DeploymentFilePath));
                }
            }
            public string DeploymentParameters
            {
                get => _deploymentParameters;
                set
                {
                    _deploymentParameters = value;
                    OnPropertyChanged(nameof(DeploymentParameters));
                }
            }
            public bool CopyDeploymentFolder
            {
                get => _copyDeploymentFolder;
                set
                {
                    if (_copyDeploymentFolder != value)
                    {
                        _copyDeploymentFolder = value;
                        OnPropertyChanged(nameof(CopyDeploymentFolder));
                    }
                }
            }
            public bool LeaveDeploymentFolder
            {
                get => _leaveDeploymentFolder;
                set
                {
                    if (_leaveDeploymentFolder != value)
                    {
                        _leaveDeploymentFolder = value;
                        OnPropertyChanged(nameof(LeaveDeploymentFolder));
                    }
                }
            }
            public bool RetrieveDeploymentConsoleOutput
            {
                get => _retrieveDeploymentConsoleOutput;
                set
                {
                    if (_retrieveDeploymentConsoleOutput != value)
                    {
                        _retrieveDeploymentConsoleOutput = value;
                        OnPropertyChanged(nameof(RetrieveDeploymentConsoleOutput));
                    }
                }
            }
        }
    }
}
