/*
 * Code-behind for a WPF view that lists opposite-sign postings. It takes its view model from the
 * app's service container and runs the view model's initialize command once the control has
 * loaded. Journal checkboxes and the select-all and deselect-all buttons change the view model's
 * selection, refresh its summary text and reload the data. Both exports first snapshot the rows
 * through TryGetRows: the Excel path builds a DataTable for the shared exporter, while the CSV
 * path writes a semicolon-separated file directly. Double-clicking a row opens a partner details
 * window for the open company file.
 */
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using EvraTia.Shared.Library;
using EvraTia.Shared.Library.Services;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;

namespace NortaLio.Views;

public partial class OppositeSignEntriesView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Maps each header to itself; it is passed to the Excel exporter and its values form the CSV
    /// header line. Keep its entries in the same order as the BuildDataTable columns and the
    /// per-row CSV fields, because the header and the data are written separately.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        ["Bizonylatszám"] = "Bizonylatszám",
        ["Napló"] = "Napló",
        ["Teljesítés"] = "Teljesítés",
        ["Rögzítve"] = "Rögzítve",
        ["Összeg (Ft)"] = "Összeg (Ft)",
        ["T.számla"] = "T.számla",
        ["K.számla"] = "K.számla",
        ["Partner"] = "Partner",
        ["Szöveg"] = "Szöveg",
        ["Hiba típusa"] = "Hiba típusa",
    };

    public string DocumentationPath => "elemzesek/opposite_sign_entries/";

    public OppositeSignEntriesView()
    {
        InitializeComponent();
        // Assigned after InitializeComponent, so it replaces any DataContext set in XAML; the
        // handlers below still type-check it before use.
        DataContext = App.Current.Services.GetRequiredService<OppositeSignEntriesViewModel>();
        // Initialization waits for Loaded and is awaited inside the async handler.
        Loaded += async (s, e) =>
        {
            if (DataContext is OppositeSignEntriesViewModel vm)
            {
                await vm.InitializeCommand.ExecuteAsync(null);
            }
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        window?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(DocumentationPath);
    }

    private void NaploCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is OppositeSignEntriesViewModel vm)
        {
            // Refresh the selected-journals label, reload with the new selection, then reopen the
            // dropdown so more journals can be ticked without opening it again.
            vm.UpdateSelectedNaplokText();
            vm.LoadDataCommand.ExecuteAsync(null);
            naplokComboBox.IsDropDownOpen = true;
        }
    }

    private void BtnSelectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OppositeSignEntriesViewModel vm) return;
        // Every flag is set first, so the label refresh and reload happen once rather than once
        // per journal.
        foreach (var naplo in vm.Naplok)
            naplo.IsSelected = true;
        vm.UpdateSelectedNaplokText();
        vm.LoadDataCommand.ExecuteAsync(null);
    }

    private void BtnDeselectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OppositeSignEntriesViewModel vm) return;
        foreach (var naplo in vm.Naplok)
            naplo.IsSelected = false;
        vm.UpdateSelectedNaplokText();
        vm.LoadDataCommand.ExecuteAsync(null);
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Shows the button's own context menu anchored below it; a button without a ContextMenu
        // does nothing.
        if (sender is Button btn && btn.ContextMenu is { } m)
        {
            m.PlacementTarget = btn;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        }
    }

    private bool TryGetRows(
        out OppositeSignEntriesViewModel? vm,
        out List<OppositeSignEntryRow> rows)
    {
        // ToList takes a fixed snapshot of the rows for the export. On false the message has
        // already been shown; on true vm is non-null, which the Excel export's vm! relies on.
        vm = DataContext as OppositeSignEntriesViewModel;
        rows = vm?.Rows.ToList() ?? new List<OppositeSignEntryRow>();

        if (vm is null || rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat. Először futtasson le egy elemzést!", "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Summary lines for the Excel export. An unset date bound prints as "...", so with only
    /// FromDate set the line reads that date in yyyy-MM-dd, a dash, then "...".
    /// </summary>
    private static List<string> BuildExtraInfo(OppositeSignEntriesViewModel vm) =>
    [
        "5/8 követel oldali találat: " + vm.Credit58CountText,
        "9 tartozik oldali találat: " + vm.Debit9CountText,
        "Összes találat: " + vm.TotalCountText,
        "Érintett összeg: " + vm.TotalAmountText,
        "Napló szűrés: " + vm.SelectedNaplokText,
        "Dátumszűrés: " + (vm.FromDate.HasValue ? vm.FromDate.Value.ToString("yyyy-MM-dd") : "...") + " – " + (vm.ToDate.HasValue ? vm.ToDate.Value.ToString("yyyy-MM-dd") : "...")
    ];

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;

        // The timestamp makes repeated export names distinct. OverwritePrompt is off, so choosing
        // an existing file asks for no confirmation here.
        var dialog = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Ellentetes_elojelu_konyvelesek_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };

        if (dialog.ShowDialog() != true) return;

        var parent = Window.GetWindow(this);
        var dt = BuildDataTable(rows);
        // Passes the parent window, the table, the target path, two heading strings, the summary
        // lines, the column mapping and the sheet name "Adatok" to the shared exporter.
        ExcelExportService.ExportDataTable(
            parent,
            dt,
            dialog.FileName,
            "Ellentétes előjelű könyvelések elemzése",
            "5/8 számlaosztály követel és 9-es számlaosztály tartozik oldalra könyvelt tételek",
            BuildExtraInfo(vm!),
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

        var dialog = new SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Ellentetes_elojelu_konyvelesek_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése"
        };

        if (dialog.ShowDialog() != true) return;

        // The wait cursor and stopwatch cover the whole write; the cursor is cleared on both the
        // success path and the error path.
        Mouse.OverrideCursor = Cursors.Wait;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // FileMode.Create truncates an existing file, and Encoding.UTF8 makes the writer start
            // with a byte order mark.
            using var fs = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(fs, Encoding.UTF8);

            writer.WriteLine(string.Join(";", ColumnMapping.Values));
            foreach (var row in rows)
            {
                // Free-text fields have their semicolons turned into commas so they cannot split a
                // record; account numbers and preformatted dates are written unchanged. F0 rounds
                // the amount with no thousands separator, so 1234.56 is written as 1235.
                writer.WriteLine(string.Join(";",
                    row.Bizszam.Replace(";", ","),
                    row.NaploNev.Replace(";", ","),
                    row.TeljdatumFormatted,
                    row.RogzitveFormatted,
                    row.Osszeg.ToString("F0"),
                    row.Tszamla,
                    row.Kszamla,
                    row.PartnerNev.Replace(";", ","),
                    row.Szoveg.Replace(";", ","),
                    row.HibaTipus.Replace(";", ",")));
            }

            sw.Stop();
            Mouse.OverrideCursor = null;

            MessageBox.Show($"Export sikeres!\n\n{rows.Count:N0} sor exportálva {sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dialog.FileName}", "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The amount column is typed decimal so it holds the numeric value rather than text, while the
    /// dates are the already-formatted strings. Rows.Add is positional, so argument order must
    /// match the column order above.
    /// </summary>
    private static DataTable BuildDataTable(IEnumerable<OppositeSignEntryRow> rows)
    {
        var dt = new DataTable();
        dt.Columns.Add("Bizonylatszám", typeof(string));
        dt.Columns.Add("Napló", typeof(string));
        dt.Columns.Add("Teljesítés", typeof(string));
        dt.Columns.Add("Rögzítve", typeof(string));
        dt.Columns.Add("Összeg (Ft)", typeof(decimal));
        dt.Columns.Add("T.számla", typeof(string));
        dt.Columns.Add("K.számla", typeof(string));
        dt.Columns.Add("Partner", typeof(string));
        dt.Columns.Add("Szöveg", typeof(string));
        dt.Columns.Add("Hiba típusa", typeof(string));

        foreach (var row in rows)
        {
            dt.Rows.Add(
                row.Bizszam, row.NaploNev,
                row.TeljdatumFormatted, row.RogzitveFormatted,
                row.Osszeg,
                row.Tszamla, row.Kszamla,
                row.PartnerNev, row.Szoveg,
                row.HibaTipus);
        }
        return dt;
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
            return;

        if (dataGrid.SelectedItem is not OppositeSignEntryRow item)
            return;

        // A missing setting becomes empty; without both a company path and a partner code, the
        // double-click is ignored.
        var openCompanyPath = AppSettings.Instance.OpenCompanyFilePath ?? string.Empty;
        if (string.IsNullOrEmpty(openCompanyPath) || string.IsNullOrEmpty(item.PartnerKod))
            return;

        // Show rather than ShowDialog, so the partner window stays non-modal beside this view.
        var window = new PartnerDetailsWindowView(openCompanyPath, item.PartnerKod, item.PartnerNev);
        window.Show();
    }
}
