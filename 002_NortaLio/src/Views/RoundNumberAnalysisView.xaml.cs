/*
 * Code-behind for the round-number analysis screen, which shows the view model's rows and chart
 * and exports them. The constructor resolves the view model from the app's service container and
 * starts loading data sources once the control is loaded. Double-clicking a row opens a drill-down
 * window for that divisor. Excel, PDF and CSV exports all start with TryGetRows, which takes a
 * fixed copy of the rows or stops with a message. The PDF and CSV headers take their titles from
 * ColumnMapping, so its order must match the six cells written for each row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SkiaSharp;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NortaLio.Views;

public partial class RoundNumberAnalysisView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Relative help path that the help button passes to DocumentationHelper.Open; it is exposed
    /// through IContextHelpProvider.
    /// </summary>
    public string DocumentationPath => "elemzesek/round_number_analysis/";

    /// <summary>Exportált oszlopnevek mapping-je.</summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        { "Szint",      "Szint" },
        { "Db",         "Db" },
        { "Tényleges %", "Tényleges %" },
        { "Várható %",  "Várható %" },
        { "Arány",      "Arány" },
        { "Státusz",    "Státusz" }
    };

    public RoundNumberAnalysisView()
    {
        InitializeComponent();
        // QuestPDF reads this static license setting when a document is generated, so it has to be
        // set before any PDF export runs.
        QuestPDF.Settings.License = LicenseType.Community;
        // GetRequiredService throws if the view model is not registered, so the view cannot be
        // built without it.
        DataContext = App.Current.Services.GetRequiredService<RoundNumberAnalysisViewModel>();
        // WPF can raise Loaded again each time the control re-enters the visual tree, so
        // data-source loading may run more than once over the control's lifetime.
        Loaded += async (s, e) =>
        {
            RoundChart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom;
            if (DataContext is RoundNumberAnalysisViewModel vm)
                await vm.LoadDataSourcesCommand.ExecuteAsync(null);
        };
    }

    /// <summary>
    /// The null-conditional call does nothing when the control is not hosted in a window.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
        => Window.GetWindow(this)?.Close();

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => DocumentationHelper.Open(DocumentationPath);

    /// <summary>
    /// Opens the drill-down only when a RoundNumberRow is selected, a company file is open and a
    /// data source is selected; otherwise it returns silently.
    /// </summary>
    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not RoundNumberAnalysisViewModel vm) return;
        if (dataGrid.SelectedItem is not RoundNumberRow row) return;

        // Coalescing null to empty lets one IsNullOrEmpty check reject both a missing path and a
        // blank one.
        var filePath = AppSettings.Instance.OpenCompanyFilePath ?? string.Empty;
        if (string.IsNullOrEmpty(filePath) || vm.SelectedDataSource == null) return;

        // The window is modeless (Show, not ShowDialog). Setting Owner keeps it above the analysis
        // window and closes it with that window.
        var drillWin = new RoundNumberDrillDownView(
            filePath, vm.SelectedDataSource, row.DivisorValue, row.DivisorLabel)
        {
            Owner = Window.GetWindow(this)
        };
        drillWin.Show();
    }

    /// <summary>
    /// A plain left click shows the button's attached context menu, anchored just below the button.
    /// Without a menu, the click does nothing.
    /// </summary>
    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Exports the rows as an .xlsx file. The default file name carries the local time as
    /// yyyy-MM-dd_HHmmss, so repeated exports get distinct names.
    /// </summary>
    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;
        var dlg = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Kerek_számok_elemzése_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };
        if (dlg.ShowDialog() != true) return;
        var win = Window.GetWindow(this);
        // The DataTable keeps Db and the percentages as numeric columns, so the workbook receives
        // numbers rather than formatted text.
        var dt = BuildDataTable(rows);
        // The same three info strings appear in the PDF header, so both exports describe the data
        // source identically.
        var extra = BuildExtraInfo(vm);
        ExcelExportService.ExportDataTable(win, dt, dlg.FileName, "Kerek számok vizsgálata",
            "Kerek összegek arányának vizsgálata – manipuláció és becslés azonosítása",
            extra, ColumnMapping);
    }

    /// <summary>
    /// Lays out and writes a one-definition A4 PDF: header, results table, chart image and footer.
    /// </summary>
    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PDF fájl (*.pdf)|*.pdf",
            FileName = $"Kerek_számok_elemzése_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
            Title = "PDF export mentése"
        };
        if (dlg.ShowDialog() != true) return;
        // The chart is rendered before the wait cursor is set and outside the try. An empty result
        // only drops the chart from the document.
        var chartPng = RenderChartToPng();
        Mouse.OverrideCursor = Cursors.Wait;
        var sw = Stopwatch.StartNew();
        // ToString(3) keeps major.minor.build; "1.0.0" is used when the assembly has no version.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var appSettings = AppSettings.Instance;
        try
        {
            // QuestPDF flows the table across as many pages as needed and repeats the header and
            // footer on each page.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem(1).Column(tc =>
                            {
                                tc.Item().Text("Kerek számok vizsgálata").FontSize(18).Bold().FontColor("#1D4ED8");
                                tc.Item().PaddingTop(2).Text("Kerek összegek arányának vizsgálata – manipuláció és becslés azonosítása")
                                    .FontSize(9).FontColor(Colors.Grey.Darken2);
                            });
                            row.AutoItem().PaddingLeft(20).AlignRight().Column(ic =>
                            {
                                // Company name and tax number are printed only when company info
                                // is loaded; the export timestamp is always printed.
                                if (appSettings.OpenCompanyInfo != null)
                                {
                                    ic.Item().AlignRight().Text(appSettings.OpenCompanyInfo.Cegnev)
                                        .FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                                    ic.Item().AlignRight().Text("Adószám: " + appSettings.OpenCompanyInfo.Adoszam)
                                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                                }
                                ic.Item().PaddingTop(2).AlignRight()
                                    .Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                    .FontSize(7).FontColor(Colors.Grey.Medium);
                            });
                        });
                        col.Item().PaddingTop(4).Row(row =>
                        {
                            foreach (var info in BuildExtraInfo(vm))
                                row.AutoItem().PaddingRight(16).Text(info).FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                        col.Item().PaddingTop(6).PaddingBottom(4).LineHorizontal(1).LineColor("#1D4ED8");
                    });

                    page.Content().PaddingTop(8).Column(mainCol =>
                    {
                        mainCol.Item().Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                // There are six relative widths, one per ColumnMapping entry. They
                                // total 8.4, so a 1.5 column gets 1.5/8.4 ≈ 17.9% of the table
                                // width and a 1.2 column about 14.3%.
                                cols.RelativeColumn(1.5f); cols.RelativeColumn(1.2f);
                                cols.RelativeColumn(1.5f); cols.RelativeColumn(1.5f);
                                cols.RelativeColumn(1.2f); cols.RelativeColumn(1.5f);
                            });
                            table.Header(header =>
                            {
                                // Header labels follow ColumnMapping's enumeration order, which
                                // must line up with the six cells written for each row below.
                                foreach (var h in ColumnMapping.Values)
                                    header.Cell().BorderBottom(2).BorderColor("#1D4ED8")
                                        .PaddingVertical(5).PaddingHorizontal(3)
                                        .Text(h).FontSize(7).SemiBold();
                            });
                            // Each row emits exactly six cells, filling one table row. Suspicious
                            // rows get a pale red background and red status text.
                            foreach (var r in rows)
                            {
                                var bg = r.IsSuspicious ? "#FEF2F2" : "#FFFFFF";
                                table.Cell().Background(bg).Element(TxtCell)
                                    .Text(r.DivisorLabel).FontSize(7).Bold();
                                table.Cell().Background(bg).Element(NumCell)
                                    .Text(r.Count.ToString("N0")).FontSize(7);
                                table.Cell().Background(bg).Element(NumCell)
                                    .Text($"{r.Percentage:N2}%").FontSize(7);
                                table.Cell().Background(bg).Element(NumCell)
                                    .Text($"{r.ExpectedPct:N3}%").FontSize(7);
                                table.Cell().Background(bg).Element(NumCell)
                                    .Text(r.RatioFormatted).FontSize(7);
                                table.Cell().Background(bg).Element(TxtCell)
                                    .Text(r.Status).FontSize(7)
                                    .FontColor(r.IsSuspicious ? "#B91C1C" : Colors.Black);
                            }
                            // The summary spans all six columns as the final table row, built from
                            // the view model's preformatted count texts.
                            table.Cell().ColumnSpan(6).Background("#1D4ED8")
                                .PaddingVertical(6).PaddingHorizontal(8)
                                .Text($"Összes tétel: {vm.TotalCountText}  •  Kerek (×10): {vm.RoundCountText}  •  Gyanús szintek: {vm.SuspiciousCountText}")
                                .FontSize(9).Bold().FontColor(Colors.White);
                        });
                        mainCol.Item().PaddingTop(16).PaddingBottom(6)
                            .Text("📊 Várható vs. tényleges eloszlás diagram")
                            .FontSize(9).SemiBold().FontColor(Colors.Grey.Darken2);
                        // The chart is added only if rendering produced bytes. AspectRatio(2)
                        // matches the 1200×600 image, so it fits without distortion.
                        if (chartPng.Length > 0)
                            mainCol.Item().AspectRatio(2).Border(0.5f).BorderColor(Colors.Grey.Lighten2)
                                .Image(chartPng).FitArea();
                    });

                    // The footer shows the version, "Oldal N / M" page numbering from QuestPDF's
                    // page counters, and the export date.
                    page.Footer().BorderTop(1)
                        .BorderColor(Colors.Grey.Lighten2).PaddingTop(6).Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Text("Business Data Wizard v" + version + " • Kerek számok analízis")
                                .FontSize(7).FontColor(Colors.Grey.Medium);
                            row.RelativeItem().AlignCenter().Text(t =>
                            {
                                t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Medium));
                                t.Span("Oldal "); t.CurrentPageNumber();
                                t.Span(" / "); t.TotalPages();
                            });
                            row.RelativeItem().AlignRight().Text(DateTime.Now.ToString("yyyy. MM. dd."))
                                .FontSize(7).FontColor(Colors.Grey.Medium);
                        });
                });
            }).GeneratePdf(dlg.FileName);
            sw.Stop();
            Mouse.OverrideCursor = null;

            // On Yes, UseShellExecute opens the PDF in the shell's default application for .pdf
            // files.
            if (MessageBox.Show(
                $"A PDF fájl sikeresen létrehozva!\n\nFájl: {dlg.FileName}\n" +
                $"Exportált sorok: {rows.Count:N0}\nIdőtartam: {sw.ElapsedMilliseconds} ms\n\n" +
                "Szeretné megnyitni a fájlt?",
                "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show("Hiba történt a PDF export során:\n\n" + ex.Message, "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Draws the chart off-screen with the view model's series and axes at 1200×600 on white, and
    /// returns PNG bytes. It returns an empty array when there is no view model.
    /// </summary>
    private byte[] RenderChartToPng()
    {
        if (DataContext is not RoundNumberAnalysisViewModel vm) return [];
        var c = new LiveChartsCore.SkiaSharpView.SKCharts.SKCartesianChart
        {
            Width = 1200,
            Height = 600,
            Series = vm.Series,
            XAxes = vm.XAxes,
            YAxes = vm.YAxes,
            Background = SkiaSharp.SKColors.White,
            LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom
        };
        using var image = c.GetImage();
        using var data  = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Cell style for numeric columns: same border and padding as TxtCell, but right-aligned so
    /// digits line up.
    /// </summary>
    private static QuestPDF.Infrastructure.IContainer NumCell(QuestPDF.Infrastructure.IContainer c)
        => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
            .PaddingVertical(3).PaddingHorizontal(3).AlignRight();

    /// <summary>
    /// Cell style for text columns, left-aligned, with a thin bottom rule between rows.
    /// </summary>
    private static QuestPDF.Infrastructure.IContainer TxtCell(QuestPDF.Infrastructure.IContainer c)
        => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
            .PaddingVertical(3).PaddingHorizontal(3);

    /// <summary>
    /// Writes a semicolon-separated CSV. FileMode.Create truncates an existing file, and
    /// FileShare.None blocks other access while writing.
    /// </summary>
    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;
        var dlg = new SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Kerek_számok_elemzése_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése"
        };
        if (dlg.ShowDialog() != true) return;
        Mouse.OverrideCursor = Cursors.Wait;
        var sw = Stopwatch.StartNew();
        try
        {
            using var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            // StreamWriter with Encoding.UTF8 writes a byte-order mark first, which lets
            // spreadsheet programs detect UTF-8 and show the accented headers correctly.
            using var writer = new StreamWriter(fs, System.Text.Encoding.UTF8);
            writer.WriteLine(string.Join(";", ColumnMapping.Values));
            foreach (var r in rows)
                writer.WriteLine(string.Join(";",
                    Csv(r.DivisorLabel), r.Count.ToString("N0"),
                    r.Percentage.ToString("F2"), r.ExpectedPct.ToString("F3"),
                    Csv(r.RatioFormatted), Csv(r.Status)));
            sw.Stop();
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Export sikeres!\n\n{rows.Count:N0} sor exportálva {sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dlg.FileName}",
                "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show("Export hiba:\n\n" + ex.Message, "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies Rows with ToList so an export works on a fixed snapshot. If it returns true, vm is
    /// non-null and rows is non-empty. Otherwise it shows a message and every caller stops.
    /// </summary>
    private bool TryGetRows(out RoundNumberAnalysisViewModel? vm, out List<RoundNumberRow> rows)
    {
        vm = DataContext as RoundNumberAnalysisViewModel;
        rows = vm?.Rows?.ToList() ?? [];
        if (vm == null || rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat. Először futtasson le egy elemzést!",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns three labels in a fixed order: data source (a dash when none is selected), total
    /// item count and suspicious-level count.
    /// </summary>
    private static List<string> BuildExtraInfo(RoundNumberAnalysisViewModel vm)
    {
        var dataSourceLabel = "Adatforrás: " + (vm.SelectedDataSource?.DisplayName ?? "–");
        return [dataSourceLabel, "Összes tétel: " + vm.TotalCountText, "Gyanús szintek: " + vm.SuspiciousCountText];
    }

    /// <summary>
    /// Column names equal ColumnMapping's keys, which lets the Excel exporter map each column to
    /// its display title.
    /// </summary>
    private static DataTable BuildDataTable(IEnumerable<RoundNumberRow> rows)
    {
        var dt = new DataTable();
        dt.Columns.Add("Szint", typeof(string));
        dt.Columns.Add("Db", typeof(int));
        dt.Columns.Add("Tényleges %", typeof(double));
        dt.Columns.Add("Várható %", typeof(double));
        dt.Columns.Add("Arány", typeof(string));
        dt.Columns.Add("Státusz", typeof(string));
        foreach (var r in rows)
            dt.Rows.Add(r.DivisorLabel, r.Count, r.Percentage, r.ExpectedPct, r.RatioFormatted, r.Status);
        return dt;
    }

    /// <summary>
    /// Quotes a value only when it contains ';', a newline or a double quote, doubling inner
    /// quotes. For example, a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value)
        => value.Contains(';') || value.Contains('\n') || value.Contains('"')
            ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
