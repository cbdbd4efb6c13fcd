using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using RemoteSysManager.Utils;
using static RemoteSysManager.MainWindow;

namespace RemoteSysManager.Views
{
    /// <summary>
    /// Edits the commands of one section, or deletes the section. The commands are edited as
    /// copies, so Cancel leaves the section as it was; OK hands back every section.
    /// </summary>
    public partial class ManageCommands : Window
    {
        private readonly string _sectionName;
        private readonly Dictionary<string, ObservableCollection<Command>> _actionsBySection;
        private readonly ObservableCollection<Command> _commands = new ObservableCollection<Command>();
        /// <summary>
        /// The copy of each of the section's commands, so Quick Access follows the edit.
        /// </summary>
        private readonly Dictionary<Command, Command> _copies = new Dictionary<Command, Command>();
        private bool _sectionDeleted;

        /// <summary>
        /// Every section after the edit, Quick Access included; set when the dialog closes with OK.
        /// </summary>
        public Dictionary<string, ObservableCollection<Command>> UpdatedSections { get; private set; } = new Dictionary<string, ObservableCollection<Command>>();

        public ManageCommands(string sectionName, Dictionary<string, ObservableCollection<Command>> actionsBySection)
        {
            InitializeComponent();
            Title = "Edit section - " + sectionName;
            _sectionName = sectionName;
            _actionsBySection = actionsBySection;

            foreach (Command command in actionsBySection[sectionName])
            {
                Command copy = JsonConvert.DeserializeObject<Command>(JsonConvert.SerializeObject(command))!;
                _copies[command] = copy;
                _commands.Add(copy);
            }
            CommandsListBox.ItemsSource = _commands;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        private void AddCommandButton_Click(object sender, RoutedEventArgs e)
        {
            Command command = new Command { Name = "New command", CommandType = "PowerShell" };
            _commands.Add(command);
            CommandsListBox.SelectedItem = command;
        }

        private void RemoveCommandButton_Click(object sender, RoutedEventArgs e)
        {
            if (CommandsListBox.SelectedItem is Command command)
            {
                _commands.Remove(command);
            }
        }

        /// <summary>
        /// Name raises no change notification, so the list is refreshed to show a new name.
        /// </summary>
        private void NameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommandsListBox.Items.Refresh();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            if (CommandsListBox.SelectedItem is Command command && openFileDialog.ShowDialog(this) == true)
            {
                command.DeploymentFilePath = openFileDialog.FileName;
            }
        }

        private void DeleteSectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show($"Delete the section \"{_sectionName}\" and its commands?", "Delete section", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _sectionDeleted = true;
                _commands.Clear();
                Accept();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (_commands.Any(command => string.IsNullOrWhiteSpace(command.Name)))
            {
                MessageBox.Show("Every command needs a name.", "Edit section", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Quick Access and the saved state find a command by its name, so each name is used once.
            HashSet<string> otherNames = _actionsBySection.Where(section => section.Key != _sectionName && section.Key != "Quick Access").SelectMany(section => section.Value.Select(command => command.Name)).ToHashSet();
            if (_commands.Select(command => command.Name).Distinct().Count() < _commands.Count || _commands.Any(command => otherNames.Contains(command.Name)))
            {
                MessageBox.Show("Every command needs a name of its own, in this section and in the others.", "Edit section", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Accept();
        }

        /// <summary>
        /// Quick Access keeps the copies of the section's commands that are still there.
        /// </summary>
        private void Accept()
        {
            UpdatedSections = new Dictionary<string, ObservableCollection<Command>>(_actionsBySection);
            if (_sectionDeleted)
            {
                UpdatedSections.Remove(_sectionName);
            }
            else
            {
                UpdatedSections[_sectionName] = _commands;
            }

            UpdatedSections["Quick Access"] = new ObservableCollection<Command>(_actionsBySection["Quick Access"]
                .Select(command => _copies.TryGetValue(command, out Command? copy) ? (_commands.Contains(copy) ? copy : null) : command)
                .OfType<Command>());
            DialogResult = true;
        }
    }
}
