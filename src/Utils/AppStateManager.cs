using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Controls;
using System.Windows.Data;
using Newtonsoft.Json.Linq;
using static RemoteSysManager.MainWindow;

namespace RemoteSysManager.Utils
{
    /// <summary>
    /// Keeps the settings and the window's state (sections, Quick Access and host grids) as JSON
    /// files in %LOCALAPPDATA%\RemoteSysManager.
    /// </summary>
    public class AppStateManager
    {
        /// <summary>
        /// The built-in actions of the default "Embedded Actions" section; ExecuteCommand runs
        /// each by its name.
        /// </summary>
        private static readonly string[] _embeddedActionNames =
        {
            "Ping", "Stop ping", "Hostname", "Tracert", "Port test", "Speed test",
            "Remote desktop", "PowerShell session", "Telnet",
            "Services", "Disk", "Event", "Shares", "Computer",
            "Mac Address", "Logged Users", "Shares visible",
            "Query", "Start", "Stop", "Restart", "Terminate"
        };

        private readonly string _appStatePath;
        private readonly string _appSettingsPath;

        public AppStateManager()
        {
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteSysManager");
            _appStatePath = Path.Combine(appFolder, "appState.json");
            _appSettingsPath = Path.Combine(appFolder, "settings.json");
        }

        /// <summary>
        /// The saved settings, or null while none were saved.
        /// </summary>
        public JObject? LoadAppSettings()
        {
            return File.Exists(_appSettingsPath) ? JObject.Parse(File.ReadAllText(_appSettingsPath)) : null;
        }

        public void SaveAppSettings(JObject settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_appSettingsPath)!);
            File.WriteAllText(_appSettingsPath, settings.ToString());
        }

        /// <summary>
        /// Writes the sections with their commands, Quick Access as command names, and each grid
        /// with its name, its added columns and its hosts.
        /// </summary>
        public void SaveAppState()
        {
            MainWindow window = MainWindow.Instance!;
            JObject state = new JObject
            {
                ["Sections"] = new JObject(window._actionsBySection
                    .Where(section => section.Key != "Quick Access")
                    .Select(section => new JProperty(section.Key, JArray.FromObject(section.Value)))),
                ["QuickAccess"] = new JArray(window._actionsBySection.GetValueOrDefault("Quick Access", []).Select(command => command.Name)),
                ["Grids"] = new JArray(window.GetAllDataGrids().Select(dataGrid => new JObject
                {
                    ["Name"] = ((TabItem)dataGrid.Parent).Header?.ToString(),
                    ["Columns"] = new JArray(dataGrid.Columns.OfType<DataGridTextColumn>()
                        .Where(column => column.Header?.ToString() != "Host")
                        .Select(column => new JObject { ["Header"] = column.Header?.ToString(), ["Binding"] = ((Binding)column.Binding).Path.Path })),
                    ["Hosts"] = JArray.FromObject(dataGrid.ItemsSource)
                }))
            };

            Directory.CreateDirectory(Path.GetDirectoryName(_appStatePath)!);
            File.WriteAllText(_appStatePath, state.ToString());
        }

        /// <summary>
        /// Shows the saved state (or the one in path, such as an imported file), or the default
        /// state when none was saved. A file that cannot be read throws before anything on screen
        /// changes.
        /// </summary>
        public void LoadAppState(string? path = null)
        {
            path ??= _appStatePath;
            if (!File.Exists(path))
            {
                LoadDefaultAppState();
                return;
            }

            JObject state = JObject.Parse(File.ReadAllText(path));
            var sections = state["Sections"]!.ToObject<Dictionary<string, ObservableCollection<Command>>>()!;
            var quickAccessNames = state["QuickAccess"]!.ToObject<List<string>>()!;
            var grids = state["Grids"]!.Select(grid => (
                Name: (string)grid["Name"]!,
                Columns: grid["Columns"]!.Select(column => ((string)column["Header"]!, (string)column["Binding"]!)).ToList(),
                Hosts: grid["Hosts"]!.ToObject<List<Host>>()!)).ToList();

            ShowState(sections, quickAccessNames, grids);
        }

        /// <summary>
        /// One empty grid, an empty Quick Access and the Embedded Actions section.
        /// </summary>
        public void LoadDefaultAppState()
        {
            var embeddedActions = new ObservableCollection<Command>(_embeddedActionNames.Select(name => new Command { Name = name, CommandType = "Embedded" }));
            ShowState(new Dictionary<string, ObservableCollection<Command>> { ["Embedded Actions"] = embeddedActions }, [], [("Grid 1", [], [])]);
        }

        /// <summary>
        /// Rebuilds the grid tabs, then the section tabs and menus, then Quick Access, whose names
        /// are resolved to the sections' commands.
        /// </summary>
        private static void ShowState(Dictionary<string, ObservableCollection<Command>> sections, List<string> quickAccessNames, List<(string Name, List<(string Header, string Binding)> Columns, List<Host> Hosts)> grids)
        {
            MainWindow window = MainWindow.Instance!;

            // The pings of the hosts shown until now would go on unseen and out of Stop ping's reach.
            window.StopAllPings();
            window.MainTabControl.Items.Clear();
            foreach (var grid in grids)
            {
                // FullUsername is not saved, so the Credentials column is filled again here.
                foreach (Host host in grid.Hosts.Where(host => !string.IsNullOrEmpty(host.Username)))
                {
                    host.FullUsername = host.Domain + @"\" + host.Username;
                }

                DataGrid dataGrid = window.AddHostGrid(grid.Name, grid.Hosts);
                foreach (var column in grid.Columns)
                {
                    window.EnsureDataGridColumnExists(dataGrid, column.Header, column.Binding);
                }
            }
            window.MainTabControl.SelectedIndex = 0;

            var quickAccess = new ObservableCollection<Command>(quickAccessNames
                .Select(name => sections.Values.SelectMany(commands => commands).FirstOrDefault(command => command.Name == name))
                .OfType<Command>());
            window._actionsBySection["Quick Access"] = quickAccess;

            foreach (string sectionName in sections.Keys)
            {
                window.AddSectionTab(sectionName);
            }
            window.UpdateSectionsWithCommands(new Dictionary<string, ObservableCollection<Command>>(sections) { ["Quick Access"] = quickAccess });
            window.UpdateQuickAccessCommands(quickAccess);
        }
    }
}
