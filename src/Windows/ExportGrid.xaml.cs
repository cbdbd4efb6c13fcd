using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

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

        /// <summary>
        /// Asks where to save, then writes the grid in the chosen format.
        /// </summary>
        public void ExportData(DataGrid dataGrid)
        {
            Export(new List<DataGrid> { dataGrid });
        }

        /// <summary>
        /// Writes every grid into one file under its tab name, or, with MultipleFiles, a file per
        /// grid named after the chosen file and the grid's tab.
        /// </summary>
        public void ExportAllDataGrids(IEnumerable<DataGrid> dataGrids)
        {
            Export(dataGrids.ToList());
        }

        private void Export(List<DataGrid> dataGrids)
        {
            string extension = SelectedFormat.ToLower();
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = $"{SelectedFormat} files (*.{extension})|*.{extension}",
                DefaultExt = extension
            };
            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                if (MultipleFiles && dataGrids.Count > 1)
                {
                    string basePath = Path.Combine(Path.GetDirectoryName(saveFileDialog.FileName)!, Path.GetFileNameWithoutExtension(saveFileDialog.FileName));
                    foreach (DataGrid dataGrid in dataGrids)
                    {
                        string gridName = string.Concat(GetGridName(dataGrid).Split(Path.GetInvalidFileNameChars()));
                        File.WriteAllText($"{basePath}-{gridName}.{extension}", Format(new List<DataGrid> { dataGrid }));
                    }
                }
                else
                {
                    File.WriteAllText(saveFileDialog.FileName, Format(dataGrids));
                }
                MessageBox.Show("Export completed.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// One table per grid: a header row, then a row per host (the selected ones with
        /// SelectedOnly), with every column or, with HostsOnly, the Host column alone. Several
        /// grids in one file are each headed by their tab name.
        /// </summary>
        private string Format(List<DataGrid> dataGrids)
        {
            StringBuilder builder = new StringBuilder();
            foreach (DataGrid dataGrid in dataGrids)
            {
                List<DataGridTextColumn> columns = dataGrid.Columns.OfType<DataGridTextColumn>()
                    .Where(column => !HostsOnly || column.Header?.ToString() == "Host").ToList();
                IEnumerable<object> rows = SelectedOnly ? dataGrid.SelectedItems.Cast<object>() : dataGrid.Items.Cast<object>();
                List<string[]> table = [columns.Select(column => column.Header?.ToString() ?? "").ToArray(),
                    .. rows.Select(row => columns.Select(column => GetCellText(column, row)).ToArray())];
                string? title = dataGrids.Count > 1 ? GetGridName(dataGrid) : null;

                switch (SelectedFormat)
                {
                    case "CSV":
                        if (title != null) builder.AppendLine(QuoteCsv(title));
                        table.ForEach(line => builder.AppendLine(string.Join(",", line.Select(QuoteCsv))));
                        break;
                    case "TXT":
                        if (title != null) builder.AppendLine(title);
                        table.ForEach(line => builder.AppendLine(string.Join("\t", line)));
                        break;
                    default:
                        if (title != null) builder.AppendLine($"<h2>{WebUtility.HtmlEncode(title)}</h2>");
                        builder.AppendLine("<table border=\"1\">");
                        for (int i = 0; i < table.Count; i++)
                        {
                            string cellTag = i == 0 ? "th" : "td";
                            builder.AppendLine("<tr>" + string.Concat(table[i].Select(cell => $"<{cellTag}>{WebUtility.HtmlEncode(cell)}</{cellTag}>")) + "</tr>");
                        }
                        builder.AppendLine("</table>");
                        break;
                }
                builder.AppendLine();
            }
            return builder.ToString();
        }

        private static string GetGridName(DataGrid dataGrid)
        {
            return (dataGrid.Parent as TabItem)?.Header?.ToString() ?? "Grid";
        }

        /// <summary>
        /// Reads the row's property that the column is bound to.
        /// </summary>
        private static string GetCellText(DataGridTextColumn column, object row)
        {
            string? path = (column.Binding as Binding)?.Path?.Path;
            return path == null ? "" : row.GetType().GetProperty(path)?.GetValue(row)?.ToString() ?? "";
        }

        private static string QuoteCsv(string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
