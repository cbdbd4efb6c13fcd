/*
 * Lets the user tick which available commands belong in Quick Access and reorder them with up and
 * down buttons. The list box displays the dialog's own observable collection, so moves and ticks
 * change that collection, and SelectedOrderedCommands reads the ticked commands back in their
 * displayed order.
 */
using RemoteSysManager.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using static RemoteSysManager.MainWindow;

namespace RemoteSysManager.Windows
{
    public partial class SelectQuickAccessCommands : Window
    {
        private ObservableCollection<Command> _commands;

        /// <summary>
        /// Recomputed on every read, so it follows any reordering done before it is read.
        /// </summary>
        public List<Command> SelectedOrderedCommands =>
            _commands.Where(cmd => cmd.IsSelected).ToList();

        /// <summary>
        /// Current Quick Access commands come first, in their Quick Access order. The rest get
        /// int.MaxValue and, because OrderBy is stable, keep their original order after them. For
        /// Quick Access B, A and available A, B, C, the list reads B, A, C. A repeated name among
        /// the Quick Access commands makes ToDictionary throw.
        /// </summary>
        public SelectQuickAccessCommands(IEnumerable<Command> availableCommands, IEnumerable<Command> quickAccessCommands)
        {
            InitializeComponent();

            // Create a dictionary of the quick access commands with their indices
            var quickAccessDict = quickAccessCommands
                .Where(cmd => cmd.Name != null)
                .Select((cmd, index) => new { Command = cmd, Index = index })
                .ToDictionary(x => x.Command.Name ?? string.Empty, x => x.Index);

            // Initialize the ObservableCollection for binding
            _commands = new ObservableCollection<Command>(
                availableCommands.OrderBy(cmd => quickAccessDict.ContainsKey(cmd.Name ?? string.Empty)
                    ? quickAccessDict[cmd.Name ?? string.Empty]
                    : int.MaxValue));

            // Update the IsSelected property for each command
            foreach (var cmd in _commands)
            {
                // Ticked exactly when the command is in Quick Access, so a tick left by a cancelled
                // dialog is cleared.
                cmd.IsSelected = quickAccessDict.ContainsKey(cmd.Name ?? string.Empty);
            }

            // Bind the ObservableCollection directly to the ListBox
            CommandsListBox.ItemsSource = _commands;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedItem(-1);
        }

        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedItem(1);
        }

        /// <summary>
        /// A click is ignored when nothing is selected or the item is already at the top or bottom.
        /// The moved item is selected again so that repeated clicks keep moving it.
        /// </summary>
        private void MoveSelectedItem(int direction)
        {
            int oldIndex = CommandsListBox.SelectedIndex;
            if (oldIndex < 0) return;

            int newIndex = oldIndex + direction;

            if (newIndex < 0 || newIndex >= CommandsListBox.Items.Count) return;

            _commands.Move(oldIndex, newIndex);
            CommandsListBox.SelectedIndex = newIndex;
        }
    }
}
