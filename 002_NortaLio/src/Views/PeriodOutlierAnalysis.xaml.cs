/*
 * Code-behind for a view that shows period outlier rows, plus two binding converters. The control
 * takes its view model from the app's service container and runs its initialize command whenever
 * it loads. Journal checkbox and select-all clicks refresh the selection text and then start a
 * data reload. The Word, Excel and CSV exports each begin with TryGetRows, which copies the
 * current rows and stops with a message if there are none. Excel export builds a DataTable whose
 * column names match the ColumnMapping keys, and CSV export writes the ColumnMapping values as its
 * header line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.Views;

public partial class PeriodOutlierAnalysis : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Relative help path that the help button passes to DocumentationHelper.Open.
    /// </summary>
    public string DocumentationPath => "elemzesek/period_outlier_analysis/";

    /// <summary>
    /// Keys and values are identical. The keys must equal the DataTable column names in
    /// BuildDataTable, and the CSV header depends on Values coming out in the listed order, which
    /// must match the field order written for each CSV row.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        ["Időszak"] = "Időszak",
        ["Adatforrás"] = "Adatforrás",
        ["Elemzés"] = "Elemzés",
        ["Dimenzió"] = "Dimenzió",
        ["Aktuális összeg"] = "Aktuális összeg",
        ["Történeti átlag"] = "Történeti átlag",
        ["Eltérés %"] = "Eltérés %",
        ["Aktuális db"] = "Aktuális db",
        ["Átlag db"] = "Átlag db",
        ["Db eltérés %"] = "Db eltérés %",
        ["Z-score"] = "Z-score",
        ["Előzmény hó"] = "Előzmény hó",
        ["Kockázat"] = "Kockázat"
    };

    public PeriodOutlierAnalysis()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model type is not registered, so the control
        // cannot be built without it.
        DataContext = App.Current.Services.GetRequiredService<PeriodOutlierAnalysisModel>();

        // Loaded can fire again when the control is re-added to the visual tree, and
        // InitializeCommand then runs again.
        Loaded += async (_, _) =>
        {
            if (DataContext is PeriodOutlierAnalysisModel model)
            {
                await model.InitializeCommand.ExecuteAsync(null);
            }
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(DocumentationPath);
    }

    private void NaploCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is PeriodOutlierAnalysisModel model)
        {
            model.UpdateSelectedNaplokText();
            // The reload is not awaited, so the click handler returns at once while the load runs.
            _ = model.LoadDataCommand.ExecuteAsync(null);
            // Reopens the drop-down after each toggle so several journals can be ticked in a row.
            naplokComboBox.IsDropDownOpen = true;
        }
    }

    private void BtnSelectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PeriodOutlierAnalysisModel model)
            return;
        // Every item is flagged first, then the text is updated once and a single reload is
        // started, rather than one reload per item.
        foreach (var item in model.Naplok)
            item.IsSelected = true;
        model.UpdateSelectedNaplokText();
        _ = model.LoadDataCommand.ExecuteAsync(null);
    }

    private void BtnDeselectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PeriodOutlierAnalysisModel model)
            return;
        foreach (var item in model.Naplok)
            item.IsSelected = false;
        model.UpdateSelectedNaplokText();
        _ = model.LoadDataCommand.ExecuteAsync(null);
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.ContextMenu is null)
            return;
        // A button's context menu normally opens on right-click, so a left click opens it here,
        // placed below the button.
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.Placement = PlacementMode.Bottom;
        btn.ContextMenu.IsOpen = true;
    }

    private void BtnAiAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PeriodOutlierAnalysisModel vm)
            return;

        // Show the AI analysis dialog
        var aiDialog = new PeriodOutlierAnalysisAiWindow(vm)
        {
            Owner = Window.GetWindow(this)
        };
        // Show is modeless, so the analysis window and this view stay usable together, and Owner
        // keeps the dialog above its parent window.
        aiDialog.Show();
    }

    private async void BtnExportWord_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
            return;

        // Automatikus AI generálás, ha még nem történt meg
        if (!vm.HasAiAnalysis && !vm.IsGeneratingAi)
        {
            var progressWin = new AiProgressWindow(
                "AI elemzés",
                "🤖 AI elemzés folyamatban...",
                "Időszaki kiugrások könyvvizsgálati értékelése",
                "Az AI kockázatértékelés generálása folyamatban van.",
                "Ez a lépés akár 1 percig is tarthat – kérem, várjon.")
            { Owner = Window.GetWindow(this) };
            progressWin.Show();
            try
            {
                // The property pattern skips generation when the command is null.
                if (vm.GenerateAiAnalysisCommand is { } genCmd)
                    await genCmd.ExecuteAsync(null);
            }
            finally
            {
                // The progress window is closed in finally, so it disappears even if generation
                // throws.
                progressWin.CloseWindow();
            }
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Időszaki kiugrás elemzés exportálása Word-be",
            Filter = "Word dokumentum (*.docx)|*.docx",
            FileName = $"Idoszaki_kiugrasok_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The export runs on the UI thread, and the wait cursor marks the blocking period.
            PeriodOutlierAnalysisWordExportService.Export(dialog.FileName, vm);
            // The cursor is reset before the message box so the prompt does not show a busy
            // cursor.
            Mouse.OverrideCursor = null;

            var result = MessageBox.Show(
                $"Word dokumentum sikeresen létrehozva!\n\nFájl: {dialog.FileName}\n\nSzeretné megnyitni?",
                "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                // UseShellExecute opens the .docx in whatever application the system associates
                // with that extension.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // The cursor is reset here as well, because the exception may be thrown before the
            // reset in the try block.
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Hiba a Word export során:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
            return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Idoszaki_kiugrasok_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };

        if (dialog.ShowDialog() != true)
            return;

        var owner = Window.GetWindow(this);
        // Each value keeps its typed column (decimal, double or int), so the workbook gets numbers
        // rather than preformatted text.
        var dataTable = BuildDataTable(rows);

        ExcelExportService.ExportDataTable(
            ownerWindow: owner,
            dataTable: dataTable,
            filePath: dialog.FileName,
            title: "Szokatlan időszaki kiugrások elemzése",
            subtitle: "AuditXML és NAV adatok havi forgalmi kiugrásainak összehasonlító vizsgálata",
            extraInfoLines: BuildExtraInfo(vm),
            columnMapping: ColumnMapping);
    }

    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
            return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Idoszaki_kiugrasok_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése"
        };

        if (dialog.ShowDialog() != true)
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None blocks other access
            // while it is written.
            using var fs = new System.IO.FileStream(dialog.FileName,
                System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            // Encoding.UTF8 makes the writer emit a byte-order mark before the accented Hungarian
            // header text.
            using var writer = new System.IO.StreamWriter(fs, System.Text.Encoding.UTF8);

            writer.WriteLine(string.Join(";", ColumnMapping.Values));

            foreach (var row in rows)
            {
                // Semicolons inside text fields become commas so they cannot split a row into
                // extra columns. Numbers use the current culture's fixed-point formats; for
                // example, a ZScore of 1.2345 with "F2" is written as 1.23 or 1,23 depending on
                // the culture.
                writer.WriteLine(string.Join(";",
                    row.PeriodLabel,
                    row.SourceLabel.Replace(";", ","),
                    row.AnalysisLabel.Replace(";", ","),
                    row.DimensionLabel.Replace(";", ","),
                    row.CurrentAmount.ToString("F0"),
                    row.HistoricalAverageAmount.ToString("F0"),
                    row.AmountDeviationPct.ToString("F1"),
                    row.CurrentCount.ToString(),
                    row.HistoricalAverageCount.ToString("F1"),
                    row.CountDeviationPct.ToString("F1"),
                    row.ZScore.ToString("F2"),
                    row.HistoricalPeriods.ToString(),
                    row.RiskLevel.Replace(";", ",")));
            }

            // The timing covers only the writing, since the stopwatch starts after the dialog
            // closes.
            sw.Stop();
            Mouse.OverrideCursor = null;

            MessageBox.Show(
                $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dialog.FileName}",
                "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies Rows into a list so every export works on one fixed snapshot. It returns false with
    /// an information message when there is no view model or no row, and vm may then be null.
    /// </summary>
    private bool TryGetRows(out PeriodOutlierAnalysisModel vm, out List<PeriodOutlierAnalysisRow> rows)
    {
        vm = DataContext as PeriodOutlierAnalysisModel;
        rows = vm?.Rows.ToList() ?? [];

        if (vm is null || rows.Count == 0)
        {
            MessageBox.Show(
                "Nincs exportálható adat. Először futtasson le egy elemzést!",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Summary lines for the Excel header, built from the view model's display texts. An open date
    /// bound is shown as "...".
    /// </summary>
    private static System.Collections.Generic.List<string> BuildExtraInfo(PeriodOutlierAnalysisModel vm)
    {
        return new List<string>
        {
            $"Kiugró esetek: {vm.OutlierCountText}",
            $"Magas kockázat: {vm.HighRiskCountText}",
            $"Max. eltérés: {vm.MaxDeviationText}",
            $"Érintett összeg: {vm.AffectedAmountText}",
            $"Napló szűrés: {vm.SelectedNaplokText}",
            $"NAV irány: {vm.SelectedInvoiceDirection}",
            $"Dátumszűrés: {(vm.FromDate.HasValue ? vm.FromDate.Value.ToString("yyyy-MM-dd") : "...")} – {(vm.ToDate.HasValue ? vm.ToDate.Value.ToString("yyyy-MM-dd") : "...")}"
        };
    }

    /// <summary>
    /// The values passed to Rows.Add are positional, so they must follow the column order declared
    /// here.
    /// </summary>
    private static System.Data.DataTable BuildDataTable(IEnumerable<PeriodOutlierAnalysisRow> rows)
    {
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Időszak", typeof(string));
        dt.Columns.Add("Adatforrás", typeof(string));
        dt.Columns.Add("Elemzés", typeof(string));
        dt.Columns.Add("Dimenzió", typeof(string));
        dt.Columns.Add("Aktuális összeg", typeof(decimal));
        dt.Columns.Add("Történeti átlag", typeof(double));
        dt.Columns.Add("Eltérés %", typeof(double));
        dt.Columns.Add("Aktuális db", typeof(int));
        dt.Columns.Add("Átlag db", typeof(double));
        dt.Columns.Add("Db eltérés %", typeof(double));
        dt.Columns.Add("Z-score", typeof(double));
        dt.Columns.Add("Előzmény hó", typeof(int));
        dt.Columns.Add("Kockázat", typeof(string));

        foreach (var row in rows)
        {
            dt.Rows.Add(
                row.PeriodLabel, row.SourceLabel, row.AnalysisLabel, row.DimensionLabel,
                row.CurrentAmount, row.HistoricalAverageAmount, row.AmountDeviationPct,
                row.CurrentCount, row.HistoricalAverageCount, row.CountDeviationPct,
                row.ZScore, row.HistoricalPeriods, row.RiskLevel);
        }

        return dt;
    }
}

/// <summary>
/// Returns Visible for every item container except the first, so an element such as a separator
/// appears only between items.
/// </summary>
public class IndexToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is System.Windows.Controls.ContentPresenter presenter)
        {
            var itemsControl = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(presenter);
            if (itemsControl != null)
            {
                // IndexFromContainer returns -1 for an element that is not a generated container,
                // which falls into the Collapsed branch.
                var index = itemsControl.ItemContainerGenerator.IndexFromContainer(presenter);
                return index > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
        return System.Windows.Visibility.Collapsed;
    }
    /// <summary>
    /// The binding is one-way, so converting back is unsupported.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new System.NotSupportedException();
}

/// <summary>
/// Az enum bool-ká alakítása. parameter = enum érték neve.
/// </summary>
public class EnumToBooleanConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null bound value or a missing parameter gives unchecked.
        if (value == null || parameter == null) return false;
        string enumValue = parameter.ToString() ?? "";
        // A value that matches no named member, such as a cast integer, gives false before
        // parsing.
        if (!System.Enum.IsDefined(value.GetType(), value)) return false;
        // The parameter is parsed as a member name of the value's own type and compared; for
        // example, Incoming with parameter "Incoming" gives true. Enum.Parse throws if the name
        // does not exist.
        return System.Enum.Parse(value.GetType(), enumValue).Equals(value);
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Without a parameter, the source is left unchanged.
        if (parameter == null) return System.Windows.Data.Binding.DoNothing;
        string enumValue = parameter.ToString() ?? "";
        // Only a checked state writes the enum back. Unchecking returns DoNothing, so the button
        // losing its check does not overwrite the value set by the newly checked one.
        if (bool.TryParse(value.ToString(), out bool isChecked) && isChecked)
        {
            return System.Enum.Parse(targetType, enumValue);
        }
        return System.Windows.Data.Binding.DoNothing;
    }
}
