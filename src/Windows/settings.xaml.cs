/*
 * Edits application settings in a modal dialog. The constructor reads stored settings through
 * AppStateManager into the checkboxes and text boxes, and the OK button rebuilds a settings object
 * from those controls and saves it through the same manager. Private-key import and export move a
 * key between a user-chosen file and CredentialManager's registry storage. The admin checkbox
 * handlers tie the trusted-hosts option to the admin option. The reset button restores the numeric
 * action fields to the same defaults the save uses for unparsable input.
 */
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using RemoteSysManager.Utils;

namespace RemoteSysManager.Windows
{
    public partial class Settings : Window
    {
        /// <summary>
        /// Created once per dialog and used both to load settings at construction and to save them
        /// on OK.
        /// </summary>
        private AppStateManager _appStateManager;

        public Settings()
        {
            InitializeComponent();
            // The controls exist only after InitializeComponent, so loading must come after it;
            // the manager is created first because LoadSettings reads through it.
            _appStateManager = new AppStateManager();
            LoadSettings();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        private void LoadSettings()
        {
            // A null result leaves every control at its XAML default. Each key is checked
            // separately, so a settings object missing one key keeps only that control at its
            // default.
            var settings = _appStateManager.LoadAppSettings();
            if (settings != null)
            {
                if (settings["StartAsAdmin"] != null)
                    StartAsAdminCheckBox.IsChecked = (bool)settings["StartAsAdmin"];

                if (settings["DeleteTrustedHosts"] != null)
                    DeleteTrustedHostsCheckBox.IsChecked = (bool)settings["DeleteTrustedHosts"];

                if (settings["PasswordEncryption"] != null)
                    PasswordEncryptionCheckBox.IsChecked = (bool)settings["PasswordEncryption"];

                if (settings["MaxConcurrentCommands"] != null)
                    MaxConcurrentCommandsTextBox.Text = settings["MaxConcurrentCommands"].ToString();

                if (settings["MaxConcurrentDeployments"] != null)
                    MaxConcurrentDeploymentsTextBox.Text = settings["MaxConcurrentDeployments"].ToString();

                if (settings["ActionsDelay"] != null)
                    ActionsDelay.Text = settings["ActionsDelay"].ToString();

                if (settings["ExecuteActionsOnPublicAddresses"] != null)
                    ExecuteActionsOnPublicAddressesCheckBox.IsChecked = (bool)settings["ExecuteActionsOnPublicAddresses"];
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // A fresh object is built rather than editing the loaded one, so the object passed to
            // SaveAppSettings holds exactly these seven keys.
            var settings = new JObject();

            // IsChecked is a nullable bool; comparing with true turns the indeterminate null state
            // into false.
            settings["StartAsAdmin"] = StartAsAdminCheckBox.IsChecked == true;
            settings["DeleteTrustedHosts"] = DeleteTrustedHostsCheckBox.IsChecked == true;
            settings["PasswordEncryption"] = PasswordEncryptionCheckBox.IsChecked == true;

            // Any text int.TryParse accepts is stored as parsed, including zero or negative
            // numbers; empty or non-numeric text such as "abc" falls back to 30, the same value
            // ResetActionsToDefaultButton_Click writes.
            if (int.TryParse(MaxConcurrentCommandsTextBox.Text, out int maxConcurrentCommands))
                settings["MaxConcurrentCommands"] = maxConcurrentCommands;
            else
                settings["MaxConcurrentCommands"] = 30;

            if (int.TryParse(MaxConcurrentDeploymentsTextBox.Text, out int maxConcurrentDeployments))
                settings["MaxConcurrentDeployments"] = maxConcurrentDeployments;
            else
                settings["MaxConcurrentDeployments"] = 10;

            if (int.TryParse(ActionsDelay.Text, out int actionsDelay))
                settings["ActionsDelay"] = actionsDelay;
            else
                settings["ActionsDelay"] = 0;

            settings["ExecuteActionsOnPublicAddresses"] = ExecuteActionsOnPublicAddressesCheckBox.IsChecked == true;

            _appStateManager.SaveAppSettings(settings);
            // Setting DialogResult closes a window opened with ShowDialog and tells the caller the
            // settings were saved.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ImportPrivateKey_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            if (openFileDialog.ShowDialog() == true)
            {
                var filePath = openFileDialog.FileName;
                var privateKey = File.ReadAllText(filePath);
                // Validity here means only that the file's text decodes as Base64; the raw text
                // read from the file is what gets stored, not the decoded bytes.
                if (IsValidPrivateKey(privateKey))
                {
                    CredentialManager.SaveKeyToRegistry(privateKey);
                    MessageBox.Show("Chiave privata importata con successo.");
                }
                else
                {
                    MessageBox.Show("Chiave privata non valida.");
                }
            }
        }

        private bool IsValidPrivateKey(string key)
        {
            try
            {
                Convert.FromBase64String(key);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private void ExportPrivateKey_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog();
            if (saveFileDialog.ShowDialog() == true)
            {
                var filePath = saveFileDialog.FileName;
                // Whatever string the registry holds is written unchanged to the chosen file,
                // replacing any existing content.
                var privateKey = CredentialManager.GetKeyFromRegistry();
                File.WriteAllText(filePath, privateKey);
                MessageBox.Show("Chiave privata esportata con successo.");
            }
        }

        private void StartAsAdminCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            DeleteTrustedHostsCheckBox.IsEnabled = true;
        }

        private void StartAsAdminCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking the admin option both disables and clears the trusted-hosts option, so a
            // save made after that stores DeleteTrustedHosts as false.
            DeleteTrustedHostsCheckBox.IsEnabled = false;
            DeleteTrustedHostsCheckBox.IsChecked = false;
        }

        private void ResetActionsToDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the text boxes change here; nothing is saved until OK is pressed.
            MaxConcurrentCommandsTextBox.Text = "30";
            MaxConcurrentDeploymentsTextBox.Text = "10";
            ActionsDelay.Text = "0";
        }
    }
}
