/*
 * Shows a cutoff-risk analysis view backed by a CutoffRiskViewModel taken from the application's
 * service container, and exports its rows to Word, Excel or CSV. Changes to the naplo selection
 * update the view model's summary text and start a reload of the data. Every export first goes
 * through TryGetRows, which stops the export and shows a message when there is no view model or no
 * rows. The Excel and CSV exports share ColumnMapping and the fixed column order used by
 * BuildDataTable. Word export first runs the AI analysis if none exists, and double-clicking a row
 * opens a partner window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Helpers;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace NortaLio.Views;

public partial class CutoffRiskView : UserControl, Helpers.IContextHelpProvider
{
    public string DocumentationPath => "elemzesek/cutoff_risk/";

    public CutoffRiskView()
    {
        InitializeComponent();
        // The view model comes from the service container rather than XAML, so every handler below
        // checks that DataContext is still a CutoffRiskViewModel before using it.
        DataContext = App.Current.Services.GetRequiredService<CutoffRiskViewModel>();

        // Loaded can fire again when the control is re-added to the visual tree, so
        // InitializeCommand runs on each load, not just once.
        Loaded += async (s, e) =>
        {
            if (DataContext is CutoffRiskViewModel vm)
                await vm.InitializeCommand.ExecuteAsync(null);
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e) => DocumentationHelper.Open(DocumentationPath);

    private void NaploCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is CutoffRiskViewModel vm)
        {
            vm.UpdateSelectedNaplokText();
            // The reload is started without awaiting, so the click handler returns at once, and
            // the dropdown is set open again so more naplo items can be toggled in a row.
            _ = vm.LoadDataCommand.ExecuteAsync(null);
            naplokComboBox.IsDropDownOpen = true;
        }
    }

    private void BtnSelectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is CutoffRiskViewModel vm)
        {
            // All flags are set first, so the summary text is updated and the reload started once
            // for the whole batch rather than once per item.
            foreach (var naplo in vm.Naplok)
            {
                naplo.IsSelected = true;
            }
            vm.UpdateSelectedNaplokText();
            _ = vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void BtnDeselectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is CutoffRiskViewModel vm)
        {
            foreach (var naplo in vm.Naplok)
            {
                naplo.IsSelected = false;
            }
            vm.UpdateSelectedNaplokText();
            _ = vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void BtnAiAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CutoffRiskViewModel vm) return;

        // The AI window is modeless and owned by the host window, so it stays above it while the
        // view remains usable.
        var win = new CutoffRiskAiWindow(vm) { Owner = Window.GetWindow(this) };
        win.Show();
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's own context menu, which holds the Word, Excel and CSV
        // choices, anchored directly below the button.
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private async void BtnExportWord_Click(object sender, RoutedEventArgs e)
    {
        // The row list is discarded here because the Word export reads everything from the view
        // model; the call is still needed for its empty-data check.
        if (!TryGetRows(out var vm, out var _)) return;

        // Ha nincs AI elemzés és nem most készül, automatikusan lefuttatjuk
        if (!vm.HasAiAnalysis && !vm.IsGeneratingAi)
        {
            var progressWin = new AiProgressWindow(
                windowTitle: "AI elemzés",
                headerText: "🤖 AI elemzés folyamatban...",
                subtitleText: "Cutoff kockázat értékelése",
                descriptionText: "Az AI kockázatértékelés generálása folyamatban van.",
                hintText: "Ez a lépés akár 1 percig is tarthat – kérem, várjon."
            ) { Owner = Window.GetWindow(this) };
            progressWin.Show();

            // The finally block closes the progress window even when the command throws.
            try
            {
                if (vm.GenerateAiAnalysisCommand != null)
                    await vm.GenerateAiAnalysisCommand.ExecuteAsync(null);
            }
            finally
            {
                progressWin.CloseWindow();
            }
        }

        var dlg = new SaveFileDialog
        {
            Title = "Cutoff kockázat elemzés exportálása Word-be",
            Filter = "Word dokumentum (*.docx)|*.docx",
            FileName = $"Cutoff_kockázat_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
        };
        // ShowDialog returns a nullable bool, so only an explicit true continues and a cancelled
        // or closed dialog ends the export.
        if (dlg.ShowDialog() != true) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            CutoffRiskWordExportService.Export(dlg.FileName, vm);
            // The wait cursor is cleared on the success path here and again in the catch block, so
            // a failed export does not leave it stuck.
            Mouse.OverrideCursor = null;

            if (MessageBox.Show(
                $"Word dokumentum sikeresen létrehozva!\n\nFájl: {dlg.FileName}\n\nSzeretné megnyitni?",
                "Export kész",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute opens the .docx with whatever application the system has
                // associated with it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dlg.FileName,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Hiba a Word export során:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;

        var dlg = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Cutoff_kockázat_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };
        if (dlg.ShowDialog() != true) return;

        var window = Window.GetWindow(this);
        var table = BuildDataTable(rows);
        var title = "Cutoff kockázat elemzés";
        var subtitle = "Fordulónap körüli időbeli elhatárolási kockázatok azonosítása";
        var extraInfo = BuildExtraInfo(vm);
        // The mapping keys match the DataTable column names built in BuildDataTable, and each maps
        // to identical header text.
        var columnNames = ColumnMapping;
        const string sheet = "Adatok";

        ExcelExportService.ExportDataTable(window, dataTable: table, filePath: dlg.FileName,
            title: title, subtitle: subtitle, extraInfoLines: extraInfo, columnMapping: columnNames,
            sheetName: sheet);
    }

    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;

        var dlg = new SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Cutoff_kockázat_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése"
        };
        if (dlg.ShowDialog() != true) return;

        Mouse.OverrideCursor = Cursors.Wait;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps other processes
            // from opening it while the export is written.
            using var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            // Encoding.UTF8 makes the StreamWriter write a byte-order mark before the header.
            using var writer = new StreamWriter(fs, System.Text.Encoding.UTF8);

            // Header
            writer.WriteLine(string.Join(";", ColumnMapping.Values));

            // Data rows
            foreach (var r in rows)
            {
                // The fields are joined with semicolons, and semicolons inside free-text fields
                // are turned into commas so they cannot split a column; Osszeg uses F0, so 1234.56
                // is written as 1235 in the current culture.
                writer.WriteLine(string.Join(";",
                    r.Bizszam.Replace(";", ","),
                    r.NaploNev.Replace(";", ","),
                    r.TeljdatumFormatted,
                    r.RogzitveFormatted,
                    r.FordulonapTavolsagNap.ToString(),
                    r.Osszeg.ToString("F0"),
                    r.Tszamla,
                    r.Kszamla,
                    r.PartnerNev.Replace(";", ","),
                    r.Szoveg.Replace(";", ","),
                    r.KockazatTipus.Replace(";", ",")
                ));
            }

            // The elapsed time covers only the file writing, because the stopwatch starts after
            // the save dialog has closed.
            sw.Stop();
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dlg.FileName}",
                "Export kész",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Dupla kattintás esetén ugrás a partner kartonra új ablakként
        if (sender is not DataGrid grid) return;
        // A double-click on the header or on empty space leaves SelectedItem as something other
        // than a CutoffRiskRow, so the handler returns quietly.
        var row = grid.SelectedItem as NortaLio.Models.CutoffRiskRow;
        if (row == null) return;

        var companyDb = NortaLio.Models.AppSettings.Instance.OpenCompanyFilePath ?? string.Empty;
        // The partner window needs the open company file path, so nothing happens when no company
        // file is open.
        if (string.IsNullOrEmpty(companyDb)) return;

        // Ha a PartnerKod értelmezhető, amúgy partner nagy valószínűséggel létezik
        if (!string.IsNullOrEmpty(row.PartnerKod))
        {
            // The partner window is modeless and has no owner, so several can be open at once.
            var w = new NortaLio.Views.PartnerDetailsWindowView(companyDb, row.PartnerKod, row.PartnerNev);
            w.Show();
        }
    }

    // ---------- Helpers ----------

    private bool TryGetRows(out CutoffRiskViewModel vm, out List<NortaLio.Models.CutoffRiskRow> rows)
    {
        // On a false return, vm may be null, so callers return at once without touching the out
        // values.
        vm = DataContext as CutoffRiskViewModel;
        // ToList takes a snapshot, so a reload that changes Rows during an export does not affect
        // the rows already taken.
        rows = vm?.Rows.ToList() ?? new List<NortaLio.Models.CutoffRiskRow>();

        if (vm == null || rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat. Először futtasson le egy elemzést!",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }


    /// <summary>
    /// The value order sets the CSV header order, which must match the field order written for each
    /// CSV row.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        ["Bizonylatszám"] = "Bizonylatszám",
        ["Napló"] = "Napló",
        ["Teljesítés"] = "Teljesítés",
        ["Rögzítve"] = "Rögzítve",
        ["Eltérés (nap)"] = "Eltérés (nap)",
        ["Összeg (Ft)"] = "Összeg (Ft)",
        ["T.számla"] = "T.számla",
        ["K.számla"] = "K.számla",
        ["Partner"] = "Partner",
        ["Szöveg"] = "Szöveg",
        ["Kockázat típusa"] = "Kockázat típusa"
    };


    /// <summary>
    /// These lines go above the Excel table as context; a missing cutoff date prints as a dash
    /// instead of an empty value.
    /// </summary>
    private static List<string> BuildExtraInfo(CutoffRiskViewModel vm) => new()
    {
        $"Fordulónap: {vm.FordulonapDatum?.ToString("yyyy-MM-dd") ?? "–"}",
        $"Előtte (nap): {vm.FordulonapElottiNapok}",
        $"Utána (nap): {vm.FordulonapUtaniNapok}",
        $"Fordulónap előtti késő könyvelések: {vm.ElotteTotalText}",
        $"Fordulónap utáni visszadátumozás: {vm.UtanaTotalText}",
        $"Más időszakba könyvelt: {vm.MasIdoszakText}",
        $"Összes találat: {vm.TotalCountText}",
        $"Napló szűrés: {vm.SelectedNaplokText}",
        $"Következtetés: {vm.AnalysisConclusion}"
    };

    // ---------- Export builders ----------

    private static DataTable BuildDataTable(IEnumerable<NortaLio.Models.CutoffRiskRow> rows)
    {
        // The columns are positional, so the argument order in Rows.Add below must stay the same
        // as this order of declarations.
        var dt = new DataTable();
        dt.Columns.Add("Bizonylatszám", typeof(string));
        dt.Columns.Add("Napló", typeof(string));
        dt.Columns.Add("Teljesítés", typeof(string));
        dt.Columns.Add("Rögzítve", typeof(string));
        // Eltérés is typed int and Összeg decimal so the Excel export receives numbers rather than
        // text, unlike the CSV path.
        dt.Columns.Add("Eltérés (nap)", typeof(int));
        dt.Columns.Add("Összeg (Ft)", typeof(decimal));
        dt.Columns.Add("T.számla", typeof(string));
        dt.Columns.Add("K.számla", typeof(string));
        dt.Columns.Add("Partner", typeof(string));
        dt.Columns.Add("Szöveg", typeof(string));
        dt.Columns.Add("Kockázat típusa", typeof(string));

        foreach (var r in rows)
        {
            dt.Rows.Add(
                r.Bizszam,
                r.NaploNev,
                r.TeljdatumFormatted,
                r.RogzitveFormatted,
                r.FordulonapTavolsagNap,
                r.Osszeg,
                r.Tszamla,
                r.Kszamla,
                r.PartnerNev,
                r.Szoveg,
                r.KockazatTipus
            );
        }
        return dt;
    }
}
