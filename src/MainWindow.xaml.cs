using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using RemoteSysManager.Commands;
using RemoteSysManager.Utils;
using RemoteSysManager.Views;
using RemoteSysManager.Windows;

namespace RemoteSysManager
{
    public partial class MainWindow : Window
    {
        #region Fields

        /// <summary>
        /// How many hosts the Add hosts dialog accepts at once without a licence.
        /// </summary>
        private const int UnlicensedMaxHosts = 10;

        /// <summary>
        /// The main window, set when it is built; the dialogs and command classes read it.
        /// </summary>
        public static MainWindow? Instance;

        /// <summary>
        /// How many hosts the Add hosts dialog accepts at once; int.MaxValue once a licence is
        /// verified.
        /// </summary>
        public int maxHosts = UnlicensedMaxHosts;

        /// <summary>
        /// The ExecuteActionsOnPublicAddresses setting, read again before each action.
        /// </summary>
        public bool executeActionsOnPublicAddresses;

        /// <summary>
        /// Hosts waiting for a deployment or copy. Every access locks the list itself.
        /// </summary>
        public List<Host> DeploymentQueue = new List<Host>();

        /// <summary>
        /// The commands of each section by its name, Quick Access included.
        /// </summary>
        internal readonly Dictionary<string, ObservableCollection<Command>> _actionsBySection = new Dictionary<string, ObservableCollection<Command>>();

        private readonly AppStateManager _appStateManager = new AppStateManager();

        /// <summary>
        /// The context menu of every host grid, from the window's resources.
        /// </summary>
        internal ContextMenu DataGridContextMenu = null!;

        /// <summary>
        /// Every line of the session log; SessionLog shows those that match FilterHosts.
        /// </summary>
        private string fullSessionLog = string.Empty;

        private bool isRemoveHostsButtonClickedAssigned;
        private bool isAddGridButtonClickedAssigned;
        private bool isDeleteGridButtonClickedAssigned;

        /// <summary>
        /// The running pings by the PingGuid of their host.
        /// </summary>
        private readonly Dictionary<string, PingCommand> _pingCommands = new Dictionary<string, PingCommand>();

        #endregion

        #region Start and Exit

        public MainWindow()
        {
            // Checked before the window is built, so a copy that an elevated one replaces neither
            // shows nor saves anything.
            if (IsSettingOn(_appStateManager.LoadAppSettings(), "StartAsAdmin") && !Functions.IsRunningAsAdmin() && StartElevatedCopy())
            {
                Application.Current.Shutdown();
                return;
            }

            InitializeComponent();
            Instance = this;
            // Window resources are built on first use; this also wires the menu's Opened handler.
            DataGridContextMenu = (ContextMenu)FindResource(nameof(DataGridContextMenu));

            try
            {
                _appStateManager.LoadAppState();
            }
            catch (Exception)
            {
                _appStateManager.LoadDefaultAppState();
            }

            // The full version's handlers replace these once the licence is verified.
            RemoveHostsButton.Click += DisabledButton_Click;
            AddGridButton.Click += DisabledButton_Click;
            DeleteGridButton.Click += DisabledButton_Click;
            CheckLicense();
        }

        /// <summary>
        /// The full version needs a licence file valid for this release whose activation the
        /// licensing service confirms.
        /// </summary>
        private async void CheckLicense()
        {
            if (await LicenseManager.CheckLicenseFile(false, _applicationReleaseDate) && await LicenseManager.VerifyLicenseActivation())
            {
                EnableFullVersion();
            }
        }

        private void DisabledButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("This feature is available in the full version only.", "Full version", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// A boolean setting is on only when it is saved as true.
        /// </summary>
        private static bool IsSettingOn(JObject? settings, string name)
        {
            return settings?[name]?.Value<bool>() == true;
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            _appStateManager.SaveAppState();
            StopAllPings();
            App app = (App)Application.Current;
            app.CancelAllDeploymentCommands();
            app.CancelAllCopies();

            if (IsSettingOn(_appStateManager.LoadAppSettings(), "DeleteTrustedHosts") && Functions.IsRunningAsAdmin())
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddScript("Clear-Item -Path WSMan:\\localhost\\Client\\TrustedHosts -Force").Invoke();
                }
            }
        }

        #endregion

        #region Session Log

        /// <summary>
        /// The log action of every command class, safe from any thread: on the UI thread the line
        /// goes to the full log and, when it matches the filter, to SessionLog.
        /// </summary>
        public void LogToSession(string message, string host, string command)
        {
            Dispatcher.BeginInvoke(() =>
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{host}] {command}: {message}";
                fullSessionLog += line + "\n";
                if (line.Contains(FilterHosts.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    SessionLog.AppendText(line + "\n");
                    SessionLog.ScrollToEnd();
                }
            });
        }

        #endregion

        #region Host Grids

        /// <summary>
        /// The DataGrid of the selected grid tab, or null.
        /// </summary>
        public DataGrid? GetCurrentTable()
        {
            return (MainTabControl.SelectedItem as TabItem)?.Content as DataGrid;
        }

        /// <summary>
        /// Adds a grid tab holding hosts and selects it.
        /// </summary>
        internal DataGrid AddHostGrid(string name, IEnumerable<Host> hosts)
        {
            DataGrid dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                ItemsSource = new ObservableCollection<Host>(hosts),
                ContextMenu = DataGridContextMenu,
                ColumnHeaderStyle = (Style)FindResource("HostsColumnHeaderStyle")
            };
            dataGrid.SelectionChanged += HostsDataGrid_SelectionChanged;
            EnsureDataGridColumnExists(dataGrid, "Host", "HostAddress");

            TabItem tab = new TabItem { Header = name, Content = dataGrid };
            MainTabControl.Items.Add(tab);
            MainTabControl.SelectedItem = tab;
            return dataGrid;
        }

        /// <summary>
        /// Adds a text column bound to the Host property bindingPath, unless the grid has a column
        /// with that header. The cells of the columns keyed in Host.CommandStyles take their font
        /// and colour from it.
        /// </summary>
        public void EnsureDataGridColumnExists(DataGrid? dataGrid, string header, string bindingPath)
        {
            if (dataGrid == null || dataGrid.Columns.Any(column => column.Header?.ToString() == header))
            {
                return;
            }

            DataGridTextColumn newColumn = new DataGridTextColumn { Header = header, Binding = new Binding(bindingPath) };
            if (header is "Ping Reply" or "Status" or "Port Test")
            {
                Style cellStyle = new Style(typeof(TextBlock));
                cellStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding($"CommandStyles[{header}].FontColor")));
                cellStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new Binding($"CommandStyles[{header}].FontFamily")));
                cellStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, new Binding($"CommandStyles[{header}].FontSize")));
                newColumn.ElementStyle = cellStyle;
            }
            dataGrid.Columns.Add(newColumn);
        }

        /// <summary>
        /// The nearest visual ancestor of child that is a T, or null.
        /// </summary>
        public static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }

        /// <summary>
        /// The "Add" tab of the dialog appends its hosts to the current grid; the "Add / Replace"
        /// tab replaces the grid's hosts with them.
        /// </summary>
        private void AddHostsButton_Click(object sender, RoutedEventArgs e)
        {
            AddHosts addHosts = new AddHosts();
            if (addHosts.ShowDialog() == true && GetCurrentTable()?.ItemsSource is ObservableCollection<Host> hosts)
            {
                if (addHosts.AddHostsTabControl.SelectedIndex == 1)
                {
                    hosts.Clear();
                }
                foreach (string hostAddress in addHosts.ValidHosts)
                {
                    hosts.Add(new Host { HostAddress = hostAddress });
                }
                CurrentGridItemsCountTextblock.Text = $"Total hosts: {hosts.Count}";
                _appStateManager.SaveAppState();
            }
        }

        private void RemoveHostsButton_Click(object sender, RoutedEventArgs e)
        {
            DataGrid? dataGrid = GetCurrentTable();
            if (dataGrid?.ItemsSource is ObservableCollection<Host> hosts)
            {
                foreach (Host host in dataGrid.SelectedItems.Cast<Host>().ToList())
                {
                    hosts.Remove(host);
                }
                _appStateManager.SaveAppState();
            }
        }

        private void AddGridButton_Click(object sender, RoutedEventArgs e)
        {
            string? gridName = AskValue("Grid name:")?.Trim();
            if (!string.IsNullOrEmpty(gridName))
            {
                AddHostGrid(gridName, []);
                _appStateManager.SaveAppState();
            }
        }

        /// <summary>
        /// Deletes the current grid with its hosts, but never the last one.
        /// </summary>
        private void DeleteGridButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainTabControl.Items.Count <= 1)
            {
                MessageBox.Show("The last grid cannot be deleted.", "Delete grid", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MainTabControl.SelectedItem is TabItem tab
                && MessageBox.Show($"Delete the grid \"{tab.Header}\" and its hosts?", "Delete grid", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                MainTabControl.Items.Remove(tab);
                MainTabControl.SelectedIndex = 0;
                _appStateManager.SaveAppState();
            }
        }

        /// <summary>
        /// Asks for one value; null when the question is cancelled.
        /// </summary>
        private static string? AskValue(string label)
        {
            TextInput textInput = new TextInput("", label);
            return textInput.ShowDialog() == true ? textInput.ResponseText : null;
        }

        #endregion

        #region Execute Commands

        /// <summary>
        /// Click handler of every command button and menu item, whose Tag is the Command: runs it
        /// on each selected host of the current grid. Deployments and copies go through
        /// DeploymentQueue.
        /// </summary>
        private async void ExecuteCommand(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not Command command)
            {
                return;
            }

            DataGrid? dataGrid = GetCurrentTable();
            List<Host> hosts = dataGrid?.SelectedItems.Cast<Host>().ToList() ?? [];
            if (hosts.Count == 0)
            {
                MessageBox.Show("Please select at least one host.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            JObject? settings = _appStateManager.LoadAppSettings();
            executeActionsOnPublicAddresses = IsSettingOn(settings, "ExecuteActionsOnPublicAddresses");
            bool isPasswordEncrypted = IsSettingOn(settings, "PasswordEncryption");
            // The Settings window's defaults; a value below 1 counts as 1. The delay between hosts
            // is in milliseconds.
            int maxConcurrentCommands = Math.Max(1, (int?)settings?["MaxConcurrentCommands"] ?? 30);
            int maxConcurrentDeployments = Math.Max(1, (int?)settings?["MaxConcurrentDeployments"] ?? 10);
            int actionsDelay = Math.Max(0, (int?)settings?["ActionsDelay"] ?? 0);
            App app = (App)Application.Current;

            (Func<Host, Task>? action, string? columnHeader, string? bindingPath) = command.CommandType switch
            {
                "PowerShell" or "CMD" => (host => RunShellCommand(host, command.Name, command.CommandText, command.CommandType == "CMD", isPasswordEncrypted, false, false), "Output", "CommandOutput"),
                "Deployment" => (async host =>
                {
                    using DeploymentCommand deployment = await Task.Run(() => new DeploymentCommand(host, LogToSession, Dispatcher, CommandLog, command.Name, command.DeploymentFilePath, command.DeploymentParameters, command.CopyDeploymentFolder, command.LeaveDeploymentFolder, command.RetrieveDeploymentConsoleOutput, command.DeploymentWorkingDirectory, isPasswordEncrypted, command.DeploymentDelay));
                    if (!LeaveDeploymentQueue(host)) return;
                    app.RegisterDeploymentCommand(deployment);
                    try
                    {
                        await Task.Run(deployment.ExecuteDeploymentCommandAsync);
                    }
                    finally
                    {
                        app.UnregisterDeploymentCommand(deployment);
                    }
                }, "Output", "CommandOutput"),
                "Copy" => (async host =>
                {
                    Copy copy = new Copy(host, LogToSession, Dispatcher, command, isPasswordEncrypted);
                    if (!LeaveDeploymentQueue(host)) return;
                    app.RegisterCopy(copy);
                    try
                    {
                        await Task.Run(copy.ExecuteCopyAsync);
                    }
                    finally
                    {
                        app.UnregisterCopy(copy);
                    }
                }, "Output", "CommandOutput"),
                "Embedded" => GetEmbeddedAction(command.Name, isPasswordEncrypted),
                _ => ((Func<Host, Task>?)null, (string?)null, (string?)null)
            };

            if (action == null)
            {
                return;
            }

            if (columnHeader != null && bindingPath != null)
            {
                EnsureDataGridColumnExists(dataGrid, columnHeader, bindingPath);
            }

            int maxConcurrent = maxConcurrentCommands;
            if (command.CommandType is "Deployment" or "Copy")
            {
                maxConcurrent = maxConcurrentDeployments;
                lock (DeploymentQueue)
                {
                    DeploymentQueue.AddRange(hosts);
                }
                Func<Host, Task> startQueued = action;
                action = host =>
                {
                    // A host that Stop Deployment or Cancel took out of the queue does not start; it
                    // leaves the queue only as its job is registered (LeaveDeploymentQueue).
                    lock (DeploymentQueue)
                    {
                        if (!DeploymentQueue.Contains(host))
                        {
                            return Task.CompletedTask;
                        }
                    }
                    return startQueued(host);
                };
            }

            await RunOnHostsAsync(hosts, maxConcurrent, actionsDelay, command.Name, action);
        }

        /// <summary>
        /// The built-in action named name and the column its result goes to. A value the action
        /// needs is asked once here; a cancelled question gives no action.
        /// </summary>
        private (Func<Host, Task>? Action, string? ColumnHeader, string? BindingPath) GetEmbeddedAction(string name, bool isPasswordEncrypted)
        {
            switch (name)
            {
                case "Ping":
                    return (host => { StartPing(host); return Task.CompletedTask; }, "Ping Reply", "PingReply");
                case "Stop ping":
                    return (host => { StopPing(host); return Task.CompletedTask; }, null, null);
                case "Hostname":
                    return (host => Task.Run(() => new GetHostnameCommand(host, LogToSession, Dispatcher).GetHostnameAsync()), "Hostname", "Hostname");
                case "Tracert":
                    string? parameters = AskValue("Tracert parameters (may be empty):");
                    return (parameters == null ? null : host => Task.Run(() => new Tracert(host, LogToSession, Dispatcher, CommandLog).ExecuteTracertAsync(parameters)), "Tracert", "Tracert");
                case "Port test":
                    string? port = AskValue("Port:");
                    return (port == null ? null : host => Task.Run(() => new PortTest(host, LogToSession, Dispatcher).ExecutePortTestAsync(port)), "Port Test", "PortTest");
                case "Speed test":
                    return (host => Task.Run(() => new LanSpeedTest(host, LogToSession, Dispatcher, isPasswordEncrypted).ExecuteSpeedTest()), "Speed Test", "SpeedTest");
                case "Remote desktop":
                    return (host => Task.Run(() => new RemoteDesktop(host, LogToSession, Dispatcher).OpenRdpConnection()), null, null);
                case "PowerShell session":
                    return (host => Task.Run(() => new PowershellSession(host, LogToSession, Dispatcher, isPasswordEncrypted).StartSession()), null, null);
                case "Telnet":
                    return (host => Task.Run(() => new Telnet(host, LogToSession, Dispatcher).StartTelnet()), null, null);
                case "Services":
                case "Disk":
                case "Event":
                case "Shares":
                case "Computer":
                    return (host => Task.Run(() => new MmcLauncher(host, LogToSession, Dispatcher, name).LaunchMmc()), null, null);
                case "Mac Address":
                    return (host => RunShellCommand(host, name, $"Get-CimInstance -ClassName Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=True' -ComputerName '{host.HostAddress.Replace("'", "''")}' | Select-Object -ExpandProperty MACAddress", false, isPasswordEncrypted, true, true), "Mac Address", "MacAddress");
                case "Logged Users":
                    return (host => RunShellCommand(host, name, $"quser '/server:{host.HostAddress.Replace("'", "''")}'", false, isPasswordEncrypted, true, true), "Logged Users", "LoggedUsers");
                case "Shares visible":
                    return (host => RunShellCommand(host, name, $"net view '\\\\{host.HostAddress.Replace("'", "''")}'", false, isPasswordEncrypted, true, true), "Output", "CommandOutput");
                case "Query":
                case "Start":
                case "Stop":
                case "Restart":
                    // ShellCommand reads the service name from the third word of the command.
                    string? service = AskValue("Service name:");
                    string verb = name == "Query" ? "Get" : name;
                    return (service == null ? null : host => RunShellCommand(host, name, $"{verb}-Service -Name \"{service}\"", false, isPasswordEncrypted, true, false), "Output", "CommandOutput");
                case "Terminate":
                    string? process = AskValue("Process name:");
                    return (process == null ? null : host => RunShellCommand(host, name, $"Stop-Process -Name \"{process}\" -Force", false, isPasswordEncrypted, true, false), "Output", "CommandOutput");
                default:
                    return (null, null, null);
            }
        }

        /// <summary>
        /// Takes host out of DeploymentQueue as its job is registered (both on the UI thread, as
        /// Stop Deployment is), or as a Copy is cancelled; false when it was out already.
        /// </summary>
        internal bool LeaveDeploymentQueue(Host host)
        {
            lock (DeploymentQueue)
            {
                return DeploymentQueue.Remove(host);
            }
        }

        private Task RunShellCommand(Host host, string commandName, string commandText, bool useCmd, bool isPasswordEncrypted, bool isEmbedded, bool isLocal)
        {
            return Task.Run(() => new ShellCommand(host, LogToSession, Dispatcher, commandName, commandText, useCmd, CommandLog, isPasswordEncrypted, isEmbedded, isLocal).ExecuteCommandAsync());
        }

        /// <summary>
        /// Starts action for each host in turn, at most maxConcurrent at once and delayMs apart. A
        /// failure is logged for its host and the others go on.
        /// </summary>
        private async Task RunOnHostsAsync(List<Host> hosts, int maxConcurrent, int delayMs, string commandName, Func<Host, Task> action)
        {
            using SemaphoreSlim throttle = new SemaphoreSlim(maxConcurrent);
            List<Task> running = new List<Task>();
            foreach (Host host in hosts)
            {
                await throttle.WaitAsync();
                running.Add(RunOnHostAsync(host));
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs);
                }
            }
            await Task.WhenAll(running);

            async Task RunOnHostAsync(Host host)
            {
                try
                {
                    await action(host);
                }
                catch (Exception ex)
                {
                    LogToSession("Error: " + ex.Message, host.HostAddress, commandName);
                }
                finally
                {
                    throttle.Release();
                }
            }
        }

        /// <summary>
        /// Starts, or restarts, the ping that the host's PingGuid names.
        /// </summary>
        private void StartPing(Host host)
        {
            if (!_pingCommands.TryGetValue(host.PingGuid ?? "", out PingCommand? pingCommand))
            {
                pingCommand = new PingCommand(host, LogToSession, Dispatcher);
                host.PingGuid = Guid.NewGuid().ToString();
                _pingCommands[host.PingGuid] = pingCommand;
            }
            pingCommand.StartPing();
        }

        private void StopPing(Host host)
        {
            if (_pingCommands.Remove(host.PingGuid ?? "", out PingCommand? pingCommand))
            {
                pingCommand.StopPing();
            }
            host.PingGuid = "";
        }

        /// <summary>
        /// Stops every ping and clears the hosts' PingGuid.
        /// </summary>
        internal void StopAllPings()
        {
            foreach (PingCommand pingCommand in _pingCommands.Values)
            {
                pingCommand.StopPing();
            }
            _pingCommands.Clear();

            foreach (Host host in GetAllDataGrids().SelectMany(dataGrid => dataGrid.Items.OfType<Host>()))
            {
                host.PingGuid = "";
            }
        }

        #endregion

        #region Sections

        /// <summary>
        /// Asks a name and adds an empty section with its tab and Actions submenu. An empty name or
        /// one in use is refused.
        /// </summary>
        private void AddNewSection()
        {
            string? sectionName = AskValue("Section name:")?.Trim();
            if (sectionName == null)
            {
                return;
            }

            if (sectionName == "" || _actionsBySection.ContainsKey(sectionName))
            {
                MessageBox.Show("Please enter a name that no other section uses.", "Add section", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AddSectionTab(sectionName);
            UpdateSectionsWithCommands(new Dictionary<string, ObservableCollection<Command>>(_actionsBySection) { [sectionName] = [] });
        }

        /// <summary>
        /// Adds the tab (a ScrollViewer holding a WrapPanel) and the Actions submenu of a section
        /// that has none; UpdateSectionsWithCommands fills both.
        /// </summary>
        internal void AddSectionTab(string sectionName)
        {
            if (DynamicTabControlCommands.Items.OfType<TabItem>().Any(tab => tab.Tag?.ToString() == sectionName))
            {
                return;
            }

            DynamicTabControlCommands.Items.Add(new TabItem
            {
                Header = sectionName,
                Tag = sectionName,
                Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new WrapPanel() }
            });
            ActionsMenu.Items.Insert(ActionsMenu.Items.IndexOf(AddSectionMenuItem), new MenuItem { Header = sectionName });
        }

        /// <summary>
        /// Opens the editor of the section named in the item's Tag; OK applies every section and
        /// Quick Access, Cancel changes nothing.
        /// </summary>
        private void ManageCommands_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag?.ToString() is not string sectionName || !_actionsBySection.ContainsKey(sectionName))
            {
                return;
            }

            ManageCommands editor = new ManageCommands(sectionName, _actionsBySection);
            if (editor.ShowDialog() == true)
            {
                _actionsBySection["Quick Access"] = editor.UpdatedSections["Quick Access"];
                UpdateSectionsWithCommands(editor.UpdatedSections);
                UpdateQuickAccessCommands(_actionsBySection["Quick Access"]);
            }
        }

        #endregion

        #region Command Management

        /// <summary>
        /// Returns every command from all sections except Quick Access. A command found in several
        /// sections appears once, by Command's equality.
        /// </summary>
        private List<Command> GetAllCommands()
        {
            var allCommands = new List<Command>();

            // Combine all sections except for "Quick Access" into one list
            foreach (var section in this._actionsBySection)
            {
                // Quick Access only holds references to commands from other sections, so including
                // it would offer them twice in the selection dialog.
                if (section.Key != "Quick Access")
                {
                    // Add operations from each section to the combined list
                    allCommands.AddRange(section.Value);
                }
            }

            // Remove duplicates
            var distinctCommands = allCommands.Distinct().ToList();

            // Use this list for the selection dialog
            return distinctCommands;
        }

        #endregion

        #region Quick Access Section
        /// <summary>
        /// Rebuilds the Quick Access buttons and menu from selectedCommands. A null or empty list
        /// only shows a placeholder label and leaves the stored Quick Access list unchanged.
        /// </summary>
        internal void UpdateQuickAccessCommands(ObservableCollection<Command>? selectedCommands)
        {
            // Clear existing children in the Quick Access section
            QuickAccessWrapPanel.Children.Clear();

            // The menu is rebuilt from scratch on every call, so calling this repeatedly never
            // duplicates entries.
            QuickAccessMenuSection.Items.Clear();

            MenuItem editQuickAccessMenuItem = new() { Header = "Choose actions..." };
            editQuickAccessMenuItem.Click += EditQuickAccessButton_Click;
            QuickAccessMenuSection.Items.Add(editQuickAccessMenuItem);
            

            // If there are selected commands, display them
            if (selectedCommands == null || selectedCommands.Count == 0)
            {
                // Add a label indicating no commands are selected
                Label noCommandsLabel = new()
                {
                    Content = "This section is empty. Click the Edit button to add your favorite or most used commands.",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                QuickAccessWrapPanel.Children.Add(noCommandsLabel);
            }
            else
            {
                // Assigned on the first pass because 0 % 3 == 0, so the null-conditional add below
                // never skips a button.
                StackPanel? currentPanel = null;
                int buttonCount = 0;

                if (selectedCommands.Count > 0)
                {
                    // The separator goes just before "Choose actions...", so that edit item always
                    // stays last in the menu.
                    QuickAccessMenuSection.Items.Insert(this.QuickAccessMenuSection.Items.Count - 1, new Separator());
                }

                foreach (Command operation in selectedCommands)
                {
                    // Starts a new vertical column every 3 buttons; 7 commands give columns of 3,
                    // 3 and 1.
                    if (buttonCount % 3 == 0)
                    {
                        currentPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                        QuickAccessWrapPanel.Children.Add(currentPanel);
                    }

                    Button dynamicButton = new()
                    {
                        Content = operation.Name,
                        Tag = operation,
                        Style = (Style)Application.Current.Resources["CommandButtonsSmall"]
                    };

                    dynamicButton.Click += ExecuteCommand;
                    currentPanel?.Children.Add(dynamicButton);

                    // Add each command to the Quick Access menu under ActionsMenu
                    MenuItem quickAccessMenuItem = new() { Header = operation.Name, Tag = operation };
                    quickAccessMenuItem.Click += ExecuteCommand;
                    // Count - 2 places each command just above the separator and the edit item, so
                    // commands keep their selection order and the last two entries stay separator
                    // then "Choose actions...".
                    this.QuickAccessMenuSection.Items.Insert(this.QuickAccessMenuSection.Items.Count - 2, quickAccessMenuItem);
                    buttonCount++;
                }

                // Stores the collection that was rendered, so the buttons, the menu and the saved
                // state all come from the same list.
                this._actionsBySection["Quick Access"] = selectedCommands;
            }
        }

        private void EditQuickAccessButton_Click(object sender, RoutedEventArgs e)
        {
            // Get the QuickAccess TabItem
            var quickAccessTab = DynamicTabControlCommands.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Tag?.ToString() == "Quick Access");

            if (quickAccessTab != null)
            {
                // Select the Quick Access tab
                this.DynamicTabControlCommands.SelectedItem = quickAccessTab;
            }

            // Get all available commands from the actionsBySection and exclude the "Quick Access" section
            var allCommands = GetAllCommands();

            // Get currently selected commands from the Quick Access section
            var currentlySelectedCommands = this._actionsBySection.ContainsKey("Quick Access")
                ? this._actionsBySection["Quick Access"]
                : [];

            // Pass the available commands (excluding Quick Access) and the currently selected commands to the dialog
            SelectQuickAccessCommands dialog = new(allCommands, currentlySelectedCommands);

            // On cancel the Quick Access list and its UI stay as they were, but the app state is
            // still saved below.
            if (dialog.ShowDialog() == true)
            {
                // Clear existing Quick Access commands and update with new selections
                this._actionsBySection["Quick Access"] = new ObservableCollection<Command>(dialog.SelectedOrderedCommands);

                // Refresh Quick Access section
                this.UpdateQuickAccessCommands(this._actionsBySection["Quick Access"]);
            }

            // Save the updated app state
            this._appStateManager.SaveAppState();
        }


        #endregion

        #region Dynamically Generated Tabs

        /// <summary>
        /// Syncs tabs and menus with updatedActionsBySection. Sections missing from it lose their
        /// tab and entry, and the rest are re-rendered. Quick Access is skipped here because
        /// UpdateQuickAccessCommands owns its rendering.
        /// </summary>
        public void UpdateSectionsWithCommands(Dictionary<string, ObservableCollection<Command>> updatedActionsBySection)
        {
            // Computed before the loop below adds keys, so only sections absent from the update
            // are removed.
            var tabsToRemove = this._actionsBySection.Keys.Except(updatedActionsBySection.Keys).ToList();
            foreach (var tabName in tabsToRemove)
            {
                var tabToRemove = DynamicTabControlCommands.Items.OfType<TabItem>()
                    .FirstOrDefault(t => t.Tag?.ToString() == tabName);

                if (tabToRemove != null)
                {
                    DynamicTabControlCommands.Items.Remove(tabToRemove);
                }

                // The section's submenu in ActionsMenu goes with its tab.
                var menuToRemove = ActionsMenu.Items.OfType<MenuItem>()
                    .FirstOrDefault(m => m.Header.ToString() == tabName);

                if (menuToRemove != null)
                {
                    ActionsMenu.Items.Remove(menuToRemove);
                }

                this._actionsBySection.Remove(tabName);
            }

            foreach (var tabName in updatedActionsBySection.Keys)
            {
                if (tabName == "Quick Access") continue;

                this._actionsBySection[tabName] = updatedActionsBySection[tabName];

                // Find the tab that matches the tabName
                var tab = DynamicTabControlCommands.Items.OfType<TabItem>()
                            .FirstOrDefault(t => t.Tag?.ToString() == tabName);

                // A section is only re-rendered when its tab already exists with a ScrollViewer
                // holding a WrapPanel; otherwise only the dictionary entry is updated.
                if (tab?.Content is ScrollViewer scrollViewer && scrollViewer.Content is WrapPanel wrapPanel)
                {
                    // Clear existing content in the WrapPanel
                    wrapPanel.Children.Clear();

                    // Access the dynamic section menu for the current section
                    var sectionMenu = ActionsMenu.Items.OfType<MenuItem>()
                        .FirstOrDefault(m => m.Header.ToString() == tabName);

                    if (sectionMenu != null)
                    {
                        // Clear existing sub-items in the dynamic section
                        sectionMenu.Items.Clear();

                        // Add the "Edit section..." menu item
                        MenuItem editSectionMenuItem = new() { Header = $"Edit section...", Tag = tabName };
                        editSectionMenuItem.Click += ManageCommands_Click;
                        sectionMenu.Items.Add(editSectionMenuItem);
                    }

                    // Add the commands to the WrapPanel in the current tab
                    StackPanel currentPanel = new() { Orientation = System.Windows.Controls.Orientation.Vertical };
                    // One column is always added, even when the section has no commands.
                    wrapPanel.Children.Add(currentPanel);

                    int buttonCount = 0;

                    if (updatedActionsBySection[tabName].Count > 0)
                    {
                        // Placed before the "Edit section..." item, which therefore stays last.
                        sectionMenu?.Items.Insert(sectionMenu.Items.Count - 1, new Separator());
                    }

                    foreach (Command operation in updatedActionsBySection[tabName])
                    {
                        // Starts a new column after 3 buttons, the same grouping of 3 per column
                        // as Quick Access.
                        if (buttonCount >= 3)
                        {
                            currentPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                            wrapPanel.Children.Add(currentPanel);
                            buttonCount = 0;
                        }

                        Button dynamicButton = new()
                        {
                            Content = operation.Name,
                            Style = (Style)Application.Current.Resources["CommandButtonsSmall"],
                            Tag = operation
                        };
                        dynamicButton.Click += ExecuteCommand;
                        currentPanel.Children.Add(dynamicButton);

                        // Add the menu item to the sectionMenu
                        MenuItem commandMenuItem = new() { Header = operation.Name, Tag = operation };
                        commandMenuItem.Click += ExecuteCommand;
                        // Count - 2 keeps each command above the separator and the edit item, in
                        // list order.
                        sectionMenu?.Items.Insert(sectionMenu.Items.Count - 2, commandMenuItem);

                        buttonCount++;
                    }
                }
            }

            // Save the updated state after updating the sections
            this._appStateManager.SaveAppState();
            
        }


        #endregion

        #region Event Handlers

        private void HostsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                // A HashSet keeps the per-row lookup below constant time, since every row in the
                // grid is checked.
                var selectedHosts = new HashSet<Host>(dataGrid.SelectedItems.Cast<Host>());

                this.CurrentGridItemsCountTextblock.Text = $"Total hosts: {dataGrid.Items.Count}";
                this.CurrentGridSelectedItemsCountTextblock.Text = $"Selected hosts: {selectedHosts.Count}";

                foreach (Host host in dataGrid.Items)
                {
                    if (host != null)
                    {
                        var shouldBeSelected = selectedHosts.Contains(host);
                        // The write only happens when the value differs, so unchanged hosts do not
                        // get redundant assignments.
                        if (host.IsSelected != shouldBeSelected)
                        {
                            host.IsSelected = shouldBeSelected;
                        }
                    }
                }

                // The combined output is rebuilt only while its tab is visible. Switching grid
                // tabs or opening the Output tab rebuilds it (MainTabControl_SelectionChanged,
                // OutputTabControl_SelectionChanged).
                if (this.CommandOutputTab.IsSelected)
                {
                    this.UpdateCombinedOutput(dataGrid);
                }
            }
        }

        /// <summary>
        /// Opening the Output tab shows the output of the current grid's selected hosts.
        /// </summary>
        private void OutputTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CommandOutputTab.IsSelected && GetCurrentTable() is DataGrid dataGrid)
            {
                UpdateCombinedOutput(dataGrid);
            }
        }

        /// <summary>
        /// Builds one RTF fragment from the output of the selected hosts. Each host gets a bold
        /// address line followed by its output. Hosts with empty output are left out, and when
        /// nothing remains the log is cleared instead of set.
        /// </summary>
        private void UpdateCombinedOutput(DataGrid dataGrid)
        {
            StringBuilder combinedOutput = new();

            foreach (Host host in dataGrid.SelectedItems)
            {
                if (host.IsSelected && !string.IsNullOrEmpty(host.CommandOutputTab))
                {
                    // \b and \b0 are RTF control words that turn bold on and off, so the address
                    // is written in bold.
                    combinedOutput.Append($"\\b {host.HostAddress} \\b0\n");
                    combinedOutput.Append("\\par ");
                    combinedOutput.Append(host.CommandOutputTab);
                    combinedOutput.Append("\\par");
                }
            }

            if (combinedOutput.Length > 0)
            {
                RichTextBoxUtils.SetRtfToRichTextBox(this.CommandLog, combinedOutput.ToString());
            }
            else
            {
                this.CommandLog.Document.Blocks.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the grid context menu from ActionsMenu each time it opens, so it reflects the
        /// current sections. Only entries with sub-items, plus the credentials and stop-deployment
        /// entries, are copied.
        /// </summary>
        private void DataGridContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu dataGridContextMenu) return;

            dataGridContextMenu.Items.Clear();

            foreach (var item in this.ActionsMenu.Items)
            {
                if (item is MenuItem menuItem && (menuItem.HasItems || menuItem.Header.ToString() == "Specify credentials" || menuItem.Header.ToString() == "Stop Deployment"))
                {
                    MenuItem copiedMenuItem = new() { Header = menuItem.Header };
                    bool isQuickAccessEditMenuItem = false;
                    bool isEditMenuItem = false;
                    bool hasSeparatorInEditMenu = false;

                    if (menuItem.Header.ToString() == "Specify credentials" && menuItem.Items.Count == 0)
                    {
                        copiedMenuItem.Click += SpecifyCredentials_Click;
                    }

                    if (menuItem.Header.ToString() == "Stop Deployment" && menuItem.Items.Count == 0)
                    {
                        copiedMenuItem.Click += StopDeployment_Click;
                    }

                    // A Quick Access menu holding only "Choose actions..." is empty, so its one
                    // sub-item is wired to the edit handler instead of ExecuteCommand.
                    if (menuItem.Header.ToString() == "Quick Access" && menuItem.Items.Count == 1 && menuItem.Items[0] is MenuItem editQuickAccessMenuItem && editQuickAccessMenuItem.Header.ToString() == "Choose actions...")
                    {
                        isQuickAccessEditMenuItem = true;

                    }

                    // A section holding only "Edit section..." is likewise empty, so that sub-item
                    // opens the section editor.
                    if (menuItem.Header.ToString() != "Quick Access" && menuItem.Items.Count == 1 && menuItem.Items[0] is MenuItem editSectionMenuItem && editSectionMenuItem.Header.ToString() == "Edit section...")
                    {
                        isEditMenuItem = true;
                    }

                    // Loop through the items (commands) within the context menu
                    foreach (var subItem in menuItem.Items)
                    {
                        if (subItem is MenuItem subMenuItem)
                        {
                            MenuItem copiedSubMenuItem = new()
                            {
                                Header = subMenuItem.Header,
                                Tag = subMenuItem.Tag  // This ensures the command is still accessible
                            };

                            if (isQuickAccessEditMenuItem == true)
                            {
                                copiedSubMenuItem.Click += EditQuickAccessButton_Click;
                            }
                            else if (isEditMenuItem == true)
                            {
                                copiedSubMenuItem.Click += ManageCommands_Click;
                            }
                            else
                            {
                                copiedSubMenuItem.Click += this.ExecuteCommand;  // Attach the same event handler
                            }

                            copiedMenuItem.Items.Add(copiedSubMenuItem);  // Add the copied sub-item to the copied context menu item
                        }
                        else if (subItem is Separator)
                        {
                            // The separator marks the end of the commands, so copying stops there
                            // and the edit item that follows is recreated below with the right
                            // handler.
                            hasSeparatorInEditMenu = true;
                            break;
                        }
                    }

                    if (hasSeparatorInEditMenu)
                    {
                        // Tag carries the section name, matching how UpdateSectionsWithCommands
                        // tags its "Edit section..." items.
                        MenuItem editMenuItem = new() { Header = menuItem.Header.ToString() == "Quick Access" ? "Choose actions..." : "Edit section...", Tag = menuItem.Header.ToString() };
                        if (menuItem.Header.ToString() == "Quick Access")
                        {
                            editMenuItem.Click += EditQuickAccessButton_Click;
                            copiedMenuItem.Items.Add(new Separator());
                            copiedMenuItem.Items.Add(editMenuItem);
                        } 
                        else
                        {
                            editMenuItem.Click += ManageCommands_Click;
                            copiedMenuItem.Items.Add(new Separator());
                            copiedMenuItem.Items.Add(editMenuItem);
                        }

                    }
                    // Add the copied MenuItem (with its sub-items) to the context menu
                    dataGridContextMenu.Items.Add(copiedMenuItem);
                }
            }
        }

        /// <summary>
        /// The cast chain assumes this item sits in a column header's ContextMenu, and any other
        /// placement throws an InvalidCastException.
        /// </summary>
        private void RemoveColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            ContextMenu parent = (ContextMenu)menuItem.Parent;
            DataGridColumnHeader columnHeader = (DataGridColumnHeader)parent.PlacementTarget;
            DataGridColumn columnToRemove = columnHeader.Column;

            // Find the DataGrid that contains the column
            DataGrid? dataGrid = FindParent<DataGrid>(columnHeader);

            if (dataGrid != null && columnToRemove != null)
            {
                dataGrid.Columns.Remove(columnToRemove);

                // Removing the Ping Reply column also stops pinging, since nothing is left to show
                // the replies.
                if (columnToRemove.Header.ToString() == "Ping Reply")
                {
                    StopAllPings();
                }
            }
        }

        #endregion

        #region Menu Options

        private void AddMenuSection_Click(object sender, RoutedEventArgs e)
        {
            AddNewSection();
        }

        #endregion

        #region Hosts

        // Handle TabControl SelectionChanged event
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from inner selectors such as the DataGrid, so only the
            // TabControl's own selection changes are handled.
            if (e.OriginalSource is TabControl)
            {
                var tabControl = sender as TabControl;
                if (tabControl?.SelectedItem is TabItem selectedTab)
                {
                    // Get the DataGrid inside the selected TabItem
                    if (selectedTab.Content is DataGrid activeDataGrid)
                    {
                        // The shared context menu is attached to whichever grid is active, so it
                        // always acts on the visible hosts.
                        activeDataGrid.ContextMenu = this.DataGridContextMenu;
                        this.UpdateCombinedOutput(activeDataGrid);
                        this.CurrentGridItemsCountTextblock.Text = $"Total hosts: {activeDataGrid.Items.Count}";
                        this.CurrentGridSelectedItemsCountTextblock.Text = $"Selected hosts: {activeDataGrid.SelectedItems.Count}";
                    }
                }
            }
        }
        #endregion

        #region Exit

        private void ExitApplication_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        #endregion
    }
}
