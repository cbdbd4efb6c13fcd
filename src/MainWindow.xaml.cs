using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using RemoteSysManager.Services;
using RemoteSysManager.Utils;
using RemoteSysManager.Views;
using RemoteSysManager.Windows;

namespace RemoteSysManager
{
    public partial class MainWindow : Window
    {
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
        private void UpdateQuickAccessCommands(ObservableCollection<Command>? selectedCommands)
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
        /// Syncs tabs and menus with updatedactionsBySection. Sections missing from it lose their
        /// tab and entry, and the rest are re-rendered. Quick Access is skipped here because
        /// UpdateQuickAccessCommands owns its rendering.
        /// </summary>
        public void UpdateSectionsWithCommands(Dictionary<string, ObservableCollection<Command>> updatedactionsBySection)
        {
            // Computed before the loop below adds keys, so only sections absent from the update
            // are removed.
            var tabsToRemove = this._actionsBySection.Keys.Except(updatedactionsBySection.Keys).ToList();
            foreach (var tabName in tabsToRemove)
            {
                var tabToRemove = DynamicTabControlCommands.Items.OfType<TabItem>()
                    .FirstOrDefault(t => t.Tag?.ToString() == tabName);

                if (tabToRemove != null)
                {
                    DynamicTabControlCommands.Items.Remove(tabToRemove);
                }

                // The section's menu entry in ActionsMenu is not removed here; only the tab and
                // the dictionary entry are.
                this._actionsBySection.Remove(tabName);
            }

            foreach (var tabName in updatedactionsBySection.Keys)
            {
                if (tabName == "Quick Access") continue;

                this._actionsBySection[tabName] = updatedactionsBySection[tabName];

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

                    if (updatedactionsBySection[tabName].Count > 0)
                    {
                        // Placed before the "Edit section..." item, which therefore stays last.
                        sectionMenu?.Items.Insert(sectionMenu.Items.Count - 1, new Separator());
                    }

                    foreach (Command operation in updatedactionsBySection[tabName])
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

                // The combined output is rebuilt only while its tab is visible. Switching tabs
                // rebuilds it in MainTabControl_SelectionChanged.
                if (this.CommandOutputTab.IsSelected)
                {
                    this.UpdateCombinedOutput(dataGrid);
                }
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
                    foreach (var item2 in menuItem.Items)
                    {
                        if (item2 is MenuItem subMenuItem)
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
                        else if (item2 is Separator)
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
