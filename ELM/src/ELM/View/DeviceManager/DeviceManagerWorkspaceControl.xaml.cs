using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CsvHelper;
using CsvHelper.Configuration;
using ELM.Model.Devices;
using ELM.Model.Diagnostics;
using ELM.ViewModel;
using ELM.ViewModel.DeviceManager;

namespace ELM.View.DeviceManager
{
    /// <summary>
    /// The Device manager workspace: tabs for the project's controllers, the discovered
    /// inventory (naming, assignment import, device settings), auto-configure, the
    /// transaction queue and the supported devices, all bound to
    /// <see cref="DeviceManagerWorkspaceViewModel"/>.
    /// </summary>
    public partial class DeviceManagerWorkspaceControl : UserControl
    {
        public DeviceManagerWorkspaceControl()
        {
            InitializeComponent();
        }

        public void init(MainViewModel vm)
        {
            // Without a view model the control keeps whatever DataContext it already had.
            if (vm is null) return;
            var workspace = vm.DeviceManagerWorkspace;
            DataContext = workspace;
            // The embedded queue panel binds to the queue ViewModel, not the workspace.
            if (workspace.Queue is not null)
                queuePanel.DataContext = workspace.Queue;
        }

        private void OpenSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to launch the browser is swallowed, so the button then does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://github.com/example-dev/ELM") { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Right-click on an inventory row moves the selection (extending it when Ctrl is
        /// held) BEFORE the context menu opens, so every action acts on a selection the
        /// user can see -- not whatever was left selected last time.
        /// </summary>
        private void InventoryList_RightDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? node = e.OriginalSource as DependencyObject;
            // The click lands on an inner element of the row template, so walk up the visual tree
            // to the row that contains it.
            while (node is not null && node is not ListViewItem)
                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            // A right-click on empty list space leaves the selection unchanged.
            if (node is not ListViewItem item) return;
            // Clicking a row that is already selected keeps the multi-selection, so the menu can
            // act on all of them.
            if (!item.IsSelected && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
                inventoryList.SelectedItems.Clear();
            item.IsSelected = true;
        }

        /// <summary>Set the name = focus the editable field and select its value so it reads as the staged edit.</summary>
        private void SetName_Click(object sender, RoutedEventArgs e)
        {
            // A disabled box cannot take focus, so the action does nothing when no single device
            // is editable.
            if (nameBox.IsEnabled)
            {
                nameBox.Focus();
                nameBox.SelectAll();
            }
        }

        private void Identify_Click(object sender, RoutedEventArgs e)
            => (DataContext as DeviceManagerWorkspaceViewModel)?.IdentifySelected();

        private void AddToAutoConfigure_Click(object sender, RoutedEventArgs e)
        {
            // Snapshot the selection as a list so the view model works on a fixed set even if the
            // selection changes while it runs.
            var selected = inventoryList.SelectedItems.OfType<Gateway>().ToList();
            (DataContext as DeviceManagerWorkspaceViewModel)?.AddSelectedToAutoConfigure(selected);
        }

        private void ImportFromFile_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not DeviceManagerWorkspaceViewModel vm) return;
            var path = ViewConstants.browseForFile("Import device assignments", "", "CSV or tab-separated file|*.csv;*.tsv;*.txt|All files|*.*");
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                vm.ImportAssignmentRows(ReadAssignmentFile(path));
            }
            catch (Exception ex)
            {
                // Read and parse errors go into the summary line rather than a dialog; the rows
                // already parsed are not imported because the read happens before the import call.
                vm.ReconcileSummary = "! Could not read the file: " + ex.Message;
            }
        }

        /// <summary>
        /// The assignment file: one device per row, three columns -- MAC, name, IP.
        /// Rows with an empty MAC are skipped; the delimiter is sniffed from the first
        /// data line (tab when it has tabs and no commas, else comma) and quoted fields
        /// are handled by CsvHelper.
        /// </summary>
        private static List<(string Mac, string Name, string Ip)> ReadAssignmentFile(string path)
        {
            // The whole file is read first because the delimiter is sniffed from its text before
            // the CSV reader is built.
            var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = false,
                Delimiter = LooksTabSeparated(text) ? "\t" : ",",
                IgnoreBlankLines = true,
                MissingFieldFound = null,
                BadDataFound = null,
            };
            var rows = new List<(string, string, string)>();
            using var textReader = new StringReader(text);
            using var reader = new CsvReader(textReader, config);
            while (reader.Read())
            {
                // TryGetField fails on a missing column, so a row with only a MAC gives an empty
                // name and IP.
                var mac = (reader.TryGetField<string>(0, out var m) ? m : "")?.Trim() ?? "";
                if (mac.Length == 0)
                    continue;
                var name = (reader.TryGetField<string>(1, out var n) ? n : "")?.Trim() ?? "";
                var ip = (reader.TryGetField<string>(2, out var i) ? i : "")?.Trim() ?? "";
                rows.Add((mac, name, ip));
            }
            return rows;
        }

        /// <summary>True when the first data line is tab-separated (and has no commas), else false → assume CSV.</summary>
        private static bool LooksTabSeparated(string text)
        {
            // Normalising CRLF to LF means Windows line endings do not leave a stray carriage
            // return in the inspected line.
            foreach (var rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                var line = rawLine.Trim();
                // Blank lines and lines starting with '#' are skipped, so a comment header does
                // not decide the delimiter.
                if (line.Length == 0 || line[0] == '#') continue;
                // Only the first remaining line counts: "aa\tbb\tcc" is tab, "aa\tb,b\tcc" is
                // comma. An all-blank file returns false and is read as CSV.
                return line.Contains('\t', StringComparison.Ordinal) && !line.Contains(',', StringComparison.Ordinal);
            }
            return false;
        }

        private void OpenWebpage_Click(object sender, RoutedEventArgs e)
        {
            // The row button's DataContext is the row's device; the context-menu item has no
            // device of its own, so it falls back to the selected one.
            Gateway? gateway = (sender as FrameworkElement)?.DataContext as Gateway
                ?? (DataContext as DeviceManagerWorkspaceViewModel)?.SelectedGateway;
            var ip = gateway?.Ip;
            if (string.IsNullOrWhiteSpace(ip))
            {
                Log.Warn("[DM] Open webpage skipped: device has no IP address");
                return;
            }
            var target = "http://" + ip.Trim() + "/";
            try
            {
                // UseShellExecute is needed for a URL to open in the default browser instead of
                // being treated as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
                Log.Info("[DM] Opened device webpage: " + target);
            }
            catch (Exception ex)
            {
                Log.Warn($"[DM] Could not open device webpage {target}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
