/*
 * Code-behind for the reversal and correction analysis screen. It takes ReversalAnalysisViewModel
 * from the application service container as its DataContext and runs the view model's
 * InitializeCommand once the control has loaded. The Naplok checkbox and select-all/deselect-all
 * handlers change the IsSelected flags, refresh the selection text and start LoadDataCommand
 * without awaiting it. The Word, Excel and CSV export handlers first pass through TryGetRows,
 * which stops with a message when there is no view model or no row. Double-clicking a grid row
 * opens a partner details window when a company file is open and the row has a partner code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace NortaLio.Views
{
    public partial class ReversalAnalysisView : UserControl, IContextHelpProvider
    {
        /// <summary>
        /// Relative documentation path, exposed through IContextHelpProvider and opened by the help
        /// button.
        /// </summary>
        public string DocumentationPath => "elemzesek/reversal_analysis/";

        public ReversalAnalysisView()
        {
            InitializeComponent();
            this.DataContext = App.Current.Services.GetRequiredService<ReversalAnalysisViewModel>();
            // Initialization waits for Loaded, and the lambda is async so InitializeCommand can be
            // awaited without blocking the UI thread.
            this.Loaded += async (_, _) =>
            {
                if (this.DataContext is ReversalAnalysisViewModel viewModel)
                {
                    await viewModel.InitializeCommand.ExecuteAsync(null);
                }
            };
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the control is not hosted in a window, so Close
            // is called only when a window exists.
            var window = Window.GetWindow(this);
            window?.Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e) =>
            DocumentationHelper.Open(DocumentationPath);

        private void NaploCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ReversalAnalysisViewModel viewModel)
            {
                // The selection text is refreshed before the reload so it matches the new flags.
                // The reload starts without being awaited, and the dropdown is forced open so more
                // entries can be toggled one after another.
                viewModel.UpdateSelectedNaplokText();
                _ = viewModel.LoadDataCommand.ExecuteAsync(null);
                naplokComboBox.IsDropDownOpen = true;
            }
        }

        private void BtnSelectAllNaplok_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not ReversalAnalysisViewModel viewModel)
                return;

            // Every flag is set first, and then the text is refreshed and the data reloaded once,
            // not once per entry.
            foreach (var naplo in viewModel.Naplok)
            {
                naplo.IsSelected = true;
            }
            viewModel.UpdateSelectedNaplokText();
            _ = viewModel.LoadDataCommand.ExecuteAsync(null);
        }

        private void BtnDeselectAllNaplok_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not ReversalAnalysisViewModel viewModel)
                return;

            // Same flow with every flag cleared. The empty selection is still passed on to
            // LoadDataCommand.
            foreach (var naplo in viewModel.Naplok)
            {
                naplo.IsSelected = false;
            }
            viewModel.UpdateSelectedNaplokText();
            _ = viewModel.LoadDataCommand.ExecuteAsync(null);
        }

        private void BtnAiAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not ReversalAnalysisViewModel vm) return;
            // Show keeps the window modeless. The window gets this view's view model instance, so
            // both display the same state, and Owner keeps it tied to the hosting window.
            var win = new ReversalAnalysisAiWindow(vm) { Owner = Window.GetWindow(this) };
            win.Show();
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's ContextMenu directly below it on a normal click. A button without
            // a ContextMenu does nothing.
            if (sender is Button { ContextMenu: not null } button)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private async void BtnExportWord_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetRows(out var vm, out var rows)) return;

            // When no AI analysis exists and none is running, one is generated first behind a
            // progress window. If generation is already running, the export goes ahead without
            // waiting for it.
            if (!vm!.HasAiAnalysis && !vm.IsGeneratingAi)
            {
                var progressWin = new AiProgressWindow(
                    "AI elemzés",
                    "🤖 AI elemzés folyamatban...",
                    "ISA 240 – Sztornó / korrekciós tételek kockázatértékelése",
                    "Az AI kockázatértékelés generálása folyamatban van.",
                    "Ez a lépés akár 1 percig is tarthat – kérem, várjon.")
                {
                    Owner = Window.GetWindow(this)
                };
                progressWin.Show();
                // The finally block closes the progress window even if generation throws.
                try
                {
                    var command = vm.GenerateAiAnalysisCommand;
                    if (command != null) await command.ExecuteAsync(null);
                }
                finally { progressWin.CloseWindow(); }
            }

            var saveDialog = new SaveFileDialog
            {
                Title = "Sztornó / korrekció elemzés exportálása Word-be",
                Filter = "Word dokumentum (*.docx)|*.docx",
                FileName = $"Sztornó_elemzés_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
            };
            if (saveDialog.ShowDialog() != true) return;

            try
            {
                // The wait cursor is cleared before the confirmation box and again in the catch,
                // so a failed export does not leave it set.
                Mouse.OverrideCursor = Cursors.Wait;
                ReversalAnalysisWordExportService.Export(saveDialog.FileName, vm!);
                Mouse.OverrideCursor = null;

                if (MessageBox.Show(
                    $"Word dokumentum sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\n\nSzeretné megnyitni?",
                    "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute lets the operating system open the .docx with the
                    // application associated with that extension.
                    Process.Start(new ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba a Word export során:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps each exported column name to its header text. The keys match the BuildDataTable
        /// column names, and the values form the CSV header line, so both places must be kept in
        /// step when a column is added or reordered.
        /// </summary>
        private static readonly Dictionary<string, string> ColumnMapping = new()
        {
            ["Bizonylatszám"] = "Bizonylatszám",
            ["Napló"] = "Napló",
            ["Dátum"] = "Dátum",
            ["Rögzítve"] = "Rögzítve",
            ["Késés (nap)"] = "Késés (nap)",
            ["Összeg (Ft)"] = "Összeg (Ft)",
            ["T.számla"] = "T.számla",
            ["K.számla"] = "K.számla",
            ["Partner"] = "Partner",
            ["Szöveg"] = "Szöveg",
            ["Detektálás módja"] = "Detektálás módja"
        };

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetRows(out var vm, out var rows)) return;

            // OverwritePrompt is off, so the dialog asks nothing when an existing file is chosen.
            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Sztornó_elemzés_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "Excel export mentése",
                OverwritePrompt = false
            };

            if (saveDialog.ShowDialog() != true) return;

            var owner = Window.GetWindow(this);
            var table = BuildDataTable(rows);
            var extraInfo = BuildExtraInfo(vm!);

            // The owner window, both titles, the extra info lines, ColumnMapping and the sheet
            // name Adatok are passed to ExcelExportService along with the table. The trailing
            // arguments are passed as they stand.
            ExcelExportService.ExportDataTable(
                owner,
                table,
                saveDialog.FileName,
                "Sztornó / korrekciós tételek elemzése",
                "Visszavont, helyesbített és tükrözött T/K páros könyvelések azonosítása (ISA 240)",
                extraInfo,
                ColumnMapping,
                "Adatok",
                null,
                null,
                null,
                true);
        }

        private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetRows(out var vm, out var rows)) return;

            var saveDialog = new SaveFileDialog
            {
                Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
                FileName = $"Sztornó_elemzés_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Title = "CSV export mentése"
            };

            if (saveDialog.ShowDialog() != true) return;

            Mouse.OverrideCursor = Cursors.Wait;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // FileMode.Create truncates an existing file, and FileShare.None blocks any other
                // access while writing. A file held open by another program raises an IOException,
                // which the catch reports.
                using var fileStream = new FileStream(saveDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
                // Encoding.UTF8 writes a byte order mark, so readers can detect UTF-8 for the
                // accented header names.
                using var writer = new StreamWriter(fileStream, Encoding.UTF8);

                // The header line takes its names from ColumnMapping's values, and each data line
                // below writes the same eleven fields in the same order.
                writer.WriteLine(string.Join(";", ColumnMapping.Values));

                foreach (var row in rows)
                {
                    // Semicolon is the separator, so text fields have ';' replaced by ','. The
                    // account and date fields are written as they are. The amount uses F0, which
                    // rounds away the decimals, so 12345.67 becomes 12346, with no thousands
                    // separator.
                    writer.WriteLine(string.Join(";",
                        row.Bizszam.Replace(";", ","),
                        row.NaploNev.Replace(";", ","),
                        row.TeljdatumFormatted,
                        row.RogzitveFormatted,
                        row.KesesiNapok.ToString(),
                        row.Osszeg.ToString("F0"),
                        row.Tszamla,
                        row.Kszamla,
                        row.PartnerNev.Replace(";", ","),
                        row.Szoveg.Replace(";", ","),
                        row.DetektalasMod.Replace(";", ",")));
                }

                stopwatch.Stop();
                Mouse.OverrideCursor = null;

                // N0 groups digits by the current culture, so 1234 rows shows as 1,234 in an
                // English culture.
                MessageBox.Show(
                    $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {stopwatch.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {saveDialog.FileName}",
                    "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ToList copies Rows into a new list, so the export works on a snapshot. On failure the
        /// out list is empty rather than null, and the user is told to run an analysis first.
        /// </summary>
        private bool TryGetRows(out ReversalAnalysisViewModel? vm, out List<ReversalEntryRow> rows)
        {
            vm = this.DataContext as ReversalAnalysisViewModel;
            rows = vm?.Rows.ToList() ?? new List<ReversalEntryRow>();

            if (vm is null || rows.Count == 0)
            {
                MessageBox.Show("Nincs exportálható adat. Először futtasson le egy elemzést!", "Nincs adat",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each line pairs a label with a view model summary value. A missing FromDate or ToDate
        /// shows as "..." on its side of the dash.
        /// </summary>
        private static List<string> BuildExtraInfo(ReversalAnalysisViewModel vm) => new()
        {
            $"Negatív összeg: {vm.NegativeCountText}",
            $"Kulcsszó egyezés: {vm.KeywordCountText}",
            $"T/K pár egyezés: {vm.PairCountText}",
            $"Összes találat: {vm.TotalCountText}",
            $"Napló szűrés: {vm.SelectedNaplokText}",
            $"Dátumszűrés: {(vm.FromDate.HasValue ? vm.FromDate.Value.ToString("yyyy-MM-dd") : "...")} – {(vm.ToDate.HasValue ? vm.ToDate.Value.ToString("yyyy-MM-dd") : "...")}",
            $"Következtetés: {vm.AnalysisConclusion}"
        };

        /// <summary>
        /// The delay column is int and the amount column is decimal, so the spreadsheet receives
        /// numbers instead of text. Rows.Add takes its values by position, so the argument order
        /// must match the order in which the columns are added.
        /// </summary>
        private static DataTable BuildDataTable(IEnumerable<ReversalEntryRow> rows)
        {
            var table = new DataTable();
            table.Columns.Add("Bizonylatszám", typeof(string));
            table.Columns.Add("Napló", typeof(string));
            table.Columns.Add("Dátum", typeof(string));
            table.Columns.Add("Rögzítve", typeof(string));
            table.Columns.Add("Késés (nap)", typeof(int));
            table.Columns.Add("Összeg (Ft)", typeof(decimal));
            table.Columns.Add("T.számla", typeof(string));
            table.Columns.Add("K.számla", typeof(string));
            table.Columns.Add("Partner", typeof(string));
            table.Columns.Add("Szöveg", typeof(string));
            table.Columns.Add("Detektálás módja", typeof(string));

            foreach (var row in rows)
            {
                table.Rows.Add(
                    row.Bizszam, row.NaploNev, row.TeljdatumFormatted,
                    row.RogzitveFormatted, row.KesesiNapok, row.Osszeg,
                    row.Tszamla, row.Kszamla, row.PartnerNev,
                    row.Szoveg, row.DetektalasMod);
            }

            return table;
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid) return;
            if (grid.SelectedItem is not ReversalEntryRow row) return;

            // Nothing opens unless a company file path is set and the row has a partner code. The
            // partner window is modeless and has no Owner.
            var filePath = AppSettings.Instance.OpenCompanyFilePath ?? string.Empty;
            if (string.IsNullOrEmpty(filePath)) return;

            if (!string.IsNullOrEmpty(row.PartnerKod))
            {
                var win = new PartnerDetailsWindowView(filePath, row.PartnerKod, row.PartnerNev);
                win.Show();
            }
        }
    }
}
