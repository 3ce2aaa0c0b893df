/*
 * WPF code-behind for a partner-concentration (Pareto) screen. It takes its view model from the
 * application's service provider and has the view model load data sources whenever the control is
 * loaded. The close, help and AI buttons act on the hosting window, the documentation helper and a
 * separate AI window. The Excel, CSV and Word exports each start with TryGetRows, which shows a
 * notice and stops when there is nothing to export. The Word export can first generate the AI
 * analysis, then embeds a PNG snapshot of the chart. Excel headers and the CSV header both come
 * from ColumnMapping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using LiveChartsCore.SkiaSharpView.WPF;

namespace NortaLio.Views;

public partial class PartnerConcentrationView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Keys must match the column names created in BuildDataTable; values are the header texts
    /// users see. For example, the "Db" column is shown as "Tranzakciók (db)".
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        ["#"] = "#",
        ["Partner neve"] = "Partner neve",
        ["Adószám"] = "Adószám",
        ["Db"] = "Tranzakciók (db)",
        ["Forgalom (Ft)"] = "Forgalom (Ft)",
        ["Részarány"] = "Részarány (%)",
        ["Kumulált %"] = "Kumulált (%)",
        ["Pareto 80%"] = "Pareto 80%"
    };

    /// <summary>
    /// Relative path passed to DocumentationHelper.Open by the help button; it is also exposed
    /// through IContextHelpProvider.
    /// </summary>
    public string DocumentationPath => "elemzesek/partner_concentration/";

    public PartnerConcentrationView()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model is not registered, so the view cannot be
        // built without it.
        DataContext = App.Current.Services.GetRequiredService<PartnerConcentrationViewModel>();
        // WPF raises Loaded each time the control enters the visual tree, so data sources are
        // reloaded after every re-attach, not just once.
        Loaded += async (s, e) =>
        {
            if (DataContext is PartnerConcentrationViewModel vm)
                await vm.LoadDataSourcesCommand.ExecuteAsync(null);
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

    private void BtnAiAnalysis_Click(object sender, RoutedEventArgs e)

    {
      if (DataContext is not PartnerConcentrationViewModel vm)
        return;

      // The window is shown modelessly. Because it is owned by this view's window, it stays above
      // that window and closes with it.
      var aiWindow = new PartnerConcentrationAiWindow(vm)
      {
        Owner = Window.GetWindow(this)
      };
      aiWindow.Show();
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's context menu directly below it. PlacementTarget is set
        // because a menu opened from code has no target of its own.
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;

        // With OverwritePrompt off, picking an existing file asks for no confirmation here.
        var dialog = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Partner_koncentráció_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };

        if (dialog.ShowDialog() != true) return;

        var window = Window.GetWindow(this);
        var dataTable = BuildDataTable(rows);
        var filePath = dialog.FileName;
        var title = "Partner-koncentráció elemzés (Pareto)";
        var description = "Partnerek forgalom szerinti megoszlása – kumulált % alapján";
        // TryGetRows has already returned true, so vm is not null here.
        var extraInfo = BuildExtraInfo(vm!);
        var columnMapping = ColumnMapping;
        var sheetName = "Adatok";

        ExcelExportService.ExportDataTable(
            window,
            dataTable,
            filePath,
            title,
            description,
            extraInfo,
            columnMapping,
            sheetName);
    }

    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out _, out var rows)) return;

        var dialog = new SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Partner_koncentráció_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése"
        };

        if (dialog.ShowDialog() != true) return;

        Mouse.OverrideCursor = Cursors.Wait;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps other processes
            // out while it is written.
            using var fileStream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            // A StreamWriter using Encoding.UTF8 writes a byte-order mark at the start of the
            // file.
            using var writer = new StreamWriter(fileStream, Encoding.UTF8);

            // The header comes from the mapping's values. Each row below lists its values in a
            // fixed array order, so the two must be kept in step.
            writer.WriteLine(string.Join(";", ColumnMapping.Values));

            foreach (var row in rows)
            {
                // Fields are separated by semicolons, so semicolons in partner names become
                // commas. Numbers use the current culture: a SharePct of 12.345 becomes "12.35" or
                // "12,35", and an amount of 1234567.6 becomes "1234568".
                var values = new[]
                {
                    row.Rank.ToString(),
                    row.PartnerName.Replace(";", ","),
                    row.TaxNumber,
                    row.TransactionCount.ToString(),
                    row.TotalAmount.ToString("F0"),
                    row.SharePct.ToString("F2"),
                    row.CumulativePct.ToString("F2"),
                    row.IsPareto80 ? "Igen" : "Nem"
                };
                writer.WriteLine(string.Join(";", values));
            }

            stopwatch.Stop();
            // The wait cursor is reset on both the success path and the error path, before any
            // message box appears.
            Mouse.OverrideCursor = null;

            MessageBox.Show(
                $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {stopwatch.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dialog.FileName}",
                "Export kész",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Export hiba:\n\n{ex.Message}",
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnExportWord_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;

        // The AI analysis is generated only when none exists yet and none is running. If one is
        // already in progress, the export continues without waiting for it.
        if (vm != null && !vm.HasAiAnalysis && !vm.IsGeneratingAi)
        {
            var progressWindow = new AiProgressWindow(
              windowTitle: "AI elemzés",
              headerText: "🤖 AI elemzés folyamatban...",
              subtitleText: "Partner-koncentráció / Pareto kockázatértékelés",
              descriptionText: "Az AI partner-koncentráció elemzés generálása folyamatban van.",
              hintText: "Ez a lépés akár 1 percig is tarthat – kérem, várjon.")
            {
                Owner = Window.GetWindow(this)
            };
            try
            {
                progressWindow.Show();
                // The command is awaited only when it is an IAsyncRelayCommand; otherwise this
                // step does nothing.
                if (vm.GenerateAiAnalysisCommand is IAsyncRelayCommand cmd)
                    await cmd.ExecuteAsync(null);
            }
            finally
            {
                // The progress window closes even if generation throws. That exception is not
                // caught in this method.
                progressWindow.CloseWindow();
            }
        }

        var dialog = new SaveFileDialog
        {
            Title = "Partner-koncentráció exportálása Word-be",
            Filter = "Word dokumentum (*.docx)|*.docx",
            FileName = $"Partner_koncentráció_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
        };

        if (dialog.ShowDialog() != true) return;

        // The chart is captured before the export starts. A null result means the export gets no
        // chart image.
        var chartBytes = CaptureChartAsBytes();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            PartnerConcentrationWordExportService.Export(
                dialog.FileName, vm!, chartBytes);
            Mouse.OverrideCursor = null;

            if (MessageBox.Show(
                $"Word dokumentum sikeresen létrehozva!\n\nFájl: {dialog.FileName}\n\nSzeretné megnyitni?",
                "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // With UseShellExecute, the document opens in whatever application is associated
                // with .docx.
                Process.Start(new ProcessStartInfo
                {
                    FileName = dialog.FileName,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Hiba a Word export során:\n\n{ex.Message}",
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private byte[]? CaptureChartAsBytes()
    {
        try
        {
            // An element that is not laid out, such as a collapsed one, has zero size. Rendering
            // it would fail, so it is skipped.
            if (ParetoChart.ActualWidth <= 0 || ParetoChart.ActualHeight <= 0) return null;
            // At 96 DPI one pixel equals one device-independent unit. Fractional sizes are
            // truncated, so a width of 612.7 gives 612 pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)ParetoChart.ActualWidth, (int)ParetoChart.ActualHeight,
                96, 96, System.Windows.Media.PixelFormats.Default);
            bitmap.Render(ParetoChart);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    private bool TryGetRows(out PartnerConcentrationViewModel? vm, out List<PartnerConcentrationRow> rows)
    {
        vm   = DataContext as PartnerConcentrationViewModel;
        // The rows are copied into a list, so the export works on a fixed snapshot even if the
        // collection changes later.
        rows = vm?.Rows.ToList() ?? new List<PartnerConcentrationRow>();
        // The same notice covers both a missing view model and an empty result.
        if (vm == null || rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat. Először futtasson le egy elemzést!",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Summary lines passed to the Excel export. "–" stands in when no data source is selected.
    /// </summary>
    private static List<string> BuildExtraInfo(PartnerConcentrationViewModel vm) =>
    [
        $"Adatforrás: {vm.SelectedDataSource?.DisplayName ?? "–"}",
        $"Összes partner: {vm.TotalPartnersText}",
        $"Pareto 80% határ: {vm.Pareto80CountText}",
        $"Top 5 részesedés: {vm.Top5PctText}"
    ];

    private static DataTable BuildDataTable(IEnumerable<PartnerConcentrationRow> rows)
    {
        var dt = new DataTable();
        // These column names are the ColumnMapping keys; renaming one here without updating the
        // mapping breaks the header lookup.
        dt.Columns.Add("#",              typeof(int));
        dt.Columns.Add("Partner neve",   typeof(string));
        dt.Columns.Add("Adószám",        typeof(string));
        dt.Columns.Add("Db",             typeof(int));
        dt.Columns.Add("Forgalom (Ft)",  typeof(decimal));
        dt.Columns.Add("Részarány",      typeof(double));
        dt.Columns.Add("Kumulált %",     typeof(double));
        dt.Columns.Add("Pareto 80%",     typeof(string));

        foreach (var row in rows)
        {
            // Values are positional and must follow the column order defined above.
            dt.Rows.Add(
                row.Rank,
                row.PartnerName,
                row.TaxNumber,
                row.TransactionCount,
                row.TotalAmount,
                row.SharePct,
                row.CumulativePct,
                row.IsPareto80 ? "Igen" : "Nem");
        }

        return dt;
    }}
