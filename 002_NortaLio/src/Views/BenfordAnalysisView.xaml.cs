/*
 * Builds the view for a Benford first-digit analysis. It binds to a view model taken from the
 * dependency-injection container, loads data sources once the view is loaded, and turns the view
 * model's result rows and charts into Excel, PDF and CSV exports. Each export handler first calls
 * TryGetRows, which copies the Benford rows and stops with a message when there is nothing to
 * export, and then asks for a target path. The Excel export passes two sheet definitions built
 * from DataTables to a shared export service. The PDF export renders three charts offscreen to PNG
 * and lays them out with QuestPDF, and both CSV exports go through WriteCsvFile.
 */
using System.CodeDom.Compiler;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace NortaLio.Views;

/// <summary>
/// Benford-analízis ablak - első számjegy eloszlás vizsgálata
/// </summary>
public partial class BenfordAnalysisView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Column set for the first-digit table, where keys and values are identical. The keys equal
    /// the column names that BuildDataTable adds. The values give the header text for the PDF table
    /// and the Benford CSV, in the same order as the six cells each row writes.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        ["Számjegy"] = "Számjegy",
        ["Benford %"] = "Benford %",
        ["Db"] = "Db",
        ["Tényleges %"] = "Tényleges %",
        ["Eltérés"] = "Eltérés",
        ["Státusz"] = "Státusz"
    };

    /// <summary>
    /// Column set for the mantissa histogram. The keys match the columns added in
    /// BuildMantissaHistogramDataTable, and the values are the headers of the Mantissa CSV.
    /// </summary>
    private static readonly Dictionary<string, string> MantissaColumnMapping = new()
    {
        ["Sáv"] = "Sáv",
        ["Tartomány"] = "Tartomány",
        ["Db"] = "Db",
        ["%"] = "%"
    };

    /// <summary>
    /// Relative help path that BtnHelp_Click passes to DocumentationHelper.Open.
    /// </summary>
    public string DocumentationPath => "elemzesek/benford_analysis/";

    public BenfordAnalysisView()
    {
        InitializeComponent();
        // The QuestPDF license mode is set here, before BtnExportPdf_Click can generate any
        // document.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        // GetRequiredService throws if no BenfordAnalysisViewModel is registered, so the view
        // cannot be built without that registration. All later handlers read the view model back
        // from DataContext.
        DataContext = App.Current.Services.GetRequiredService<BenfordAnalysisViewModel>();

        // WPF can raise Loaded again when the control is re-attached to the visual tree, so this
        // handler may set the legend and reload data sources more than once.
        Loaded += async (_, _) =>
        {
            // The on-screen chart keeps its legend at the bottom. The offscreen export in
            // RenderChartToPng places the legend on the right instead.
            BenfordChart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom;

            // The pattern check skips loading if DataContext has been replaced by something other
            // than the view model.
            if (DataContext is BenfordAnalysisViewModel vm)
            {
                await vm.LoadDataSourcesCommand.ExecuteAsync(null);
            }
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a window; the null-conditional
        // then makes the click do nothing.
        Window.GetWindow(this)?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(DocumentationPath);
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's attached context menu on a normal click. Setting PlacementTarget
        // anchors the menu to the button so it appears directly below it. A button without a
        // context menu does nothing.
        if (sender is Button button && button.ContextMenu is not null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Exports two worksheets to one workbook: the first-digit table and the mantissa histogram
    /// bins. Only the Benford rows are checked for emptiness, so the mantissa sheet is built even
    /// when it has no rows.
    /// </summary>
    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
        {
            return;
        }

        // The default file name includes a timestamp down to the second, for example
        // Benford_elemzés_2024-03-05_141530.xlsx.
        var saveDialog = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Benford_elemzés_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        ExcelExportService.ExportWorkbook(
            Window.GetWindow(this),
            saveDialog.FileName,
            new ExcelExportSheetDefinition
            {
                SheetName = "Benford",
                DataTable = BuildDataTable(rows),
                Title = "Benford-analízis",
                Subtitle = "Első számjegy eloszlásának vizsgálata",
                ExtraInfoLines = BuildExtraInfo(vm),
                ColumnMapping = ColumnMapping
            },
            new ExcelExportSheetDefinition
            {
                SheetName = "Mantissa Arc",
                DataTable = BuildMantissaHistogramDataTable(vm.MantissaHistogramExportRows),
                Title = "Mantissa Arc teszt",
                Subtitle = "Mantissza-hisztogram bin értékek",
                ExtraInfoLines = BuildMantissaExtraInfo(vm),
                ColumnMapping = MantissaColumnMapping
            });
    }

    /// <summary>
    /// Builds a one-page A4 PDF layout with a header, the digit table, the distribution chart, the
    /// mantissa summary and two mantissa charts side by side. The save path is chosen before any
    /// rendering, and cancelling the dialog leaves no side effects.
    /// </summary>
    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
        {
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Filter = "PDF fájl (*.pdf)|*.pdf",
            FileName = $"Benford_elemzés_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
            Title = "PDF export mentése"
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        // The three charts are rasterised up front, on the UI thread, so the QuestPDF composition
        // below only embeds finished PNG byte arrays. Each array is empty when the view model has
        // no series or axes for that chart.
        var benfordChartPng = RenderBenfordChartToPng();
        var mantissaArcChartPng = RenderMantissaArcChartToPng();
        var mantissaHistogramChartPng = RenderMantissaHistogramChartToPng();

        // The wait cursor and the stopwatch start after the dialog and the chart rendering. The
        // reported duration covers only document generation and writing.
        Mouse.OverrideCursor = Cursors.Wait;
        var stopwatch = Stopwatch.StartNew();
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        var appSettings = AppSettings.Instance;

        try
        {
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Header()
                        .Column(col =>
                        {
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(tc =>
                                {
                                    tc.Item().Text("Benford-analízis")
                                        .FontSize(18)
                                        .Bold()
                                        .FontColor("#4F46E5");

                                    tc.Item().PaddingTop(2)
                                        .Text("Első számjegy eloszlásának vizsgálata")
                                        .FontSize(9)
                                        .FontColor(Colors.Grey.Darken2);
                                });

                                row.AutoItem().AlignRight().PaddingLeft(20).Column(ic =>
                                {
                                    // Company name and tax number are printed only when company
                                    // info is set. The export timestamp below is printed in every
                                    // case.
                                    if (appSettings.OpenCompanyInfo != null)
                                    {
                                        ic.Item().AlignRight().Text(appSettings.OpenCompanyInfo.Cegnev)
                                            .FontSize(10)
                                            .Bold()
                                            .FontColor(Colors.Grey.Darken3);

                                        ic.Item().AlignRight().Text($"Adószám: {appSettings.OpenCompanyInfo.Adoszam}")
                                            .FontSize(8)
                                            .FontColor(Colors.Grey.Darken1);
                                    }

                                    ic.Item().AlignRight().PaddingTop(2).Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                        .FontSize(7)
                                        .FontColor(Colors.Grey.Medium);
                                });
                            });

                            // The same four summary lines that the Excel sheet receives are laid
                            // out side by side in one header row.
                            col.Item().PaddingTop(4).Row(row =>
                            {
                                foreach (var line in BuildExtraInfo(vm))
                                {
                                    row.AutoItem().PaddingRight(16).Text(line)
                                        .FontSize(8)
                                        .FontColor(Colors.Grey.Darken2);
                                }
                            });

                            col.Item().PaddingTop(6).PaddingBottom(4).LineHorizontal(1).LineColor("#4F46E5");
                        });

                    page.Content()
                        .PaddingTop(8)
                        .Column(mainCol =>
                        {
                            mainCol.Item().Table(table =>
                            {
                                // Six relative widths that add up to 6.6, so the digit column gets
                                // 0.7/6.6, about 11% of the table width. The count of widths must
                                // match the six header cells and the six cells written per row.
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(0.7f);
                                    cols.RelativeColumn(1.3f);
                                    cols.RelativeColumn(1.1f);
                                    cols.RelativeColumn(1.3f);
                                    cols.RelativeColumn(1.1f);
                                    cols.RelativeColumn(1.1f);
                                });

                                table.Header(header =>
                                {
                                    // Header cells come from ColumnMapping.Values, so changing
                                    // that dictionary changes the PDF header but not the row cells
                                    // written below.
                                    foreach (var headerCol in ColumnMapping.Values)
                                    {
                                        header.Cell().BorderBottom(2).BorderColor("#4F46E5")
                                            .PaddingVertical(5).PaddingHorizontal(4)
                                            .Text(headerCol)
                                            .FontSize(8)
                                            .SemiBold();
                                    }
                                });

                                // QuestPDF places cells row by row, so exactly six cells per data
                                // row keep the columns aligned. Suspicious digits get a light red
                                // background and red deviation text.
                                foreach (var row in rows)
                                {
                                    var bgColor = row.IsSuspicious ? "#FEF2F2" : "#FFFFFF";

                                    table.Cell().Element(c => Cell(c, bgColor)).Text(row.Digit.ToString()).FontSize(9).Bold().AlignCenter();
                                    table.Cell().Element(c => Cell(c, bgColor)).AlignRight().Text($"{row.ExpectedPct:N2}%").FontSize(9);
                                    table.Cell().Element(c => Cell(c, bgColor)).AlignRight().Text($"{row.ActualCount:N0}").FontSize(9);
                                    table.Cell().Element(c => Cell(c, bgColor)).AlignRight().Text($"{row.ActualPct:N2}%").FontSize(9);
                                    table.Cell().Element(c => Cell(c, bgColor)).AlignRight()
                                        .Text(row.DeviationFormatted)
                                        .FontSize(9)
                                        .FontColor(row.IsSuspicious ? "#DC2626" : Colors.Black);
                                    table.Cell().Element(c => Cell(c, bgColor)).AlignCenter().Text(row.Status).FontSize(9);
                                }
                            });

                            mainCol.Item().PaddingTop(16).PaddingBottom(6).Text("📊 Eloszlás diagram").FontSize(9).SemiBold().FontColor(Colors.Grey.Darken2);

                            // An aspect ratio of 2 matches the 1200×600 size used by
                            // RenderBenfordChartToPng, so the image fills its box without
                            // letterboxing.
                            mainCol.Item()
                                .AspectRatio(2f)
                                .Border(0.5f)
                                .BorderColor(Colors.Grey.Lighten2)
                                .Image(benfordChartPng)
                                .FitArea();

                            mainCol.Item().PaddingTop(18).PaddingBottom(6).Text("🧭 Mantissa Arc teszt").FontSize(9).SemiBold().FontColor(Colors.Grey.Darken2);
                            // A blank or null summary from the view model is replaced with a fixed
                            // notice, so the box is never empty.
                            mainCol.Item()
                                .Border(0.5f)
                                .BorderColor(Colors.Grey.Lighten2)
                                .Background("#F9FAFB")
                                .Padding(8)
                                .Text(string.IsNullOrWhiteSpace(vm.MantissaSummaryText) ? "A Mantissa Arc teszt összegzése nem áll rendelkezésre." : vm.MantissaSummaryText)
                                .FontSize(8)
                                .FontColor(Colors.Grey.Darken2);

                            // The two mantissa charts share the row equally, with a fixed 12-point
                            // gap between them. Each is capped at 220 points high, and FitArea
                            // scales the image inside that box.
                            mainCol.Item().PaddingTop(10).Row(row =>
                            {
                                row.RelativeItem().Column(col =>
                                {
                                    col.Item().Text("Pontfelhő körre vetítve").FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
                                    col.Item()
                                    .PaddingTop(4)
                                        .Height(220)
                                        .Border(0.5f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Image(mantissaArcChartPng)
                                        .FitArea();
                                });

                                row.ConstantItem(12);

                                row.RelativeItem().Column(col =>
                                {
                                    col.Item().Text("Mantissza-hisztogram").FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
                                    col.Item()
                                        .PaddingTop(4)
                                        .Height(220)
                                        .Border(0.5f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Image(mantissaHistogramChartPng)
                                        .FitArea();
                                });
                            });
                        });

                    page.Footer()
                        .BorderTop(1)
                        .BorderColor(Colors.Grey.Lighten2)
                        .PaddingTop(6)
                        .Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Text($"Business Data Wizard v{version} • Benford-analízis")
                                .FontSize(7)
                                .FontColor(Colors.Grey.Medium);

                            // CurrentPageNumber and TotalPages are filled in by QuestPDF during
                            // layout, producing text such as "Oldal 1 / 1".
                            row.RelativeItem().AlignCenter().Text(t =>
                            {
                                t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Medium));
                                t.Span("Oldal ");
                                t.CurrentPageNumber();
                                t.Span(" / ");
                                t.TotalPages();
                            });

                            row.RelativeItem().AlignRight().Text(DateTime.Now.ToString("yyyy. MM. dd."))
                                .FontSize(7)
                                .FontColor(Colors.Grey.Medium);
                        });
                });
            }).GeneratePdf(saveDialog.FileName);

            // The cursor is reset before the message box so that the dialog is not shown under a
            // wait cursor. The catch block resets it for the same reason.
            stopwatch.Stop();
            Mouse.OverrideCursor = null;

            var result = MessageBox.Show(
                $"A PDF fájl sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\n" +
                $"Időtartam: {stopwatch.ElapsedMilliseconds} ms\n\nSzeretné megnyitni a fájlt?",
                "Export kész",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                // UseShellExecute hands the path to the shell, which opens it in the application
                // associated with .pdf files.
                Process.Start(new ProcessStartInfo
                {
                    FileName = saveDialog.FileName,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Hiba történt a PDF export során:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Shared cell styling for the table rows: the background from the suspicious flag, a thin
        // bottom rule and 4-point padding. It is a static local function because it needs no
        // instance state.
        static IContainer Cell(IContainer c, string bg) =>
            c.Background(bg)
                .BorderBottom(0.5f)
                .BorderColor(Colors.Grey.Lighten3)
                .PaddingVertical(4)
                .PaddingHorizontal(4);
    }

    /// <summary>
    /// Thin wrappers that pick a chart's series and axes from the view model and a fixed pixel
    /// size. They return an empty array when DataContext is not the view model.
    /// </summary>
    private byte[] RenderBenfordChartToPng()
    {
        if (DataContext is not BenfordAnalysisViewModel vm)
        {
            return Array.Empty<byte>();
        }

        return RenderChartToPng(vm.Series, vm.XAxes, vm.YAxes, width: 1200, height: 600);
    }

    private byte[] RenderMantissaArcChartToPng()
    {
        if (DataContext is not BenfordAnalysisViewModel vm)
        {
            return Array.Empty<byte>();
        }

        // The arc chart is rendered square, 900×900, which keeps the circle round. It is shown in
        // a 220-point-high box in the PDF.
        return RenderChartToPng(vm.MantissaArcSeries, vm.MantissaArcXAxes, vm.MantissaArcYAxes, width: 900, height: 900);
    }

    private byte[] RenderMantissaHistogramChartToPng()
    {
        if (DataContext is not BenfordAnalysisViewModel vm)
        {
            return Array.Empty<byte>();
        }

        return RenderChartToPng(vm.MantissaHistogramSeries, vm.MantissaHistogramXAxes, vm.MantissaHistogramYAxes, width: 1200, height: 650);
    }

    /// <summary>
    /// Renders a cartesian chart offscreen with SkiaSharp and returns PNG bytes. If the series, X
    /// axes or Y axes array is empty, it returns an empty array and draws nothing.
    /// </summary>
    private static byte[] RenderChartToPng(
        LiveChartsCore.ISeries[] series,
        LiveChartsCore.SkiaSharpView.Axis[] xAxes,
        LiveChartsCore.SkiaSharpView.Axis[] yAxes,
        int width,
        int height)
    {
        if (series.Length == 0 || xAxes.Length == 0 || yAxes.Length == 0)
        {
            return Array.Empty<byte>();
        }

        var chart = new LiveChartsCore.SkiaSharpView.SKCharts.SKCartesianChart
        {
            Width = width,
            Height = height,
            Series = series,
            XAxes = xAxes,
            YAxes = yAxes,
            Background = SKColors.White,
            LegendPosition = LiveChartsCore.Measure.LegendPosition.Right
        };

        // The image and its encoded data are disposed at the end of the method; ToArray copies the
        // bytes into a managed array first.
        using var image = chart.GetImage();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Writes the first-digit table as a semicolon-separated CSV. It uses the numeric Deviation
    /// with two decimals, whereas the Excel and PDF exports use DeviationFormatted.
    /// </summary>
    private void BtnExportCsvBenford_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
        {
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Benford_elemzés_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése (Benford)"
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        WriteCsvFile(
            saveDialog.FileName,
            ColumnMapping.Values,
            rows.Select(r => new[]
            {
                r.Digit.ToString(),
                r.ExpectedPct.ToString("F2"),
                r.ActualCount.ToString(),
                r.ActualPct.ToString("F2"),
                r.Deviation.ToString("F2"),
                r.Status.Replace(";", ",")
            }),
            $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {{0}} ms alatt.\n\nFájl: {saveDialog.FileName}");
    }

    /// <summary>
    /// TryGetRows is called only to get the view model and to require that a Benford analysis
    /// exists. The mantissa rows are then checked on their own, with a separate message when they
    /// are empty.
    /// </summary>
    private void BtnExportCsvMantissa_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out _))
        {
            return;
        }

        var rows = vm.MantissaHistogramExportRows.ToList();

        if (rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható Mantissa Arc adat. Először futtasson le egy elemzést!",
                "Nincs adat",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"MantissaArc_elemzés_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése (Mantissa Arc)"
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        WriteCsvFile(
            saveDialog.FileName,
            MantissaColumnMapping.Values,
            rows.Select((row, index) => new[]
            {
                (index + 1).ToString(),
                row.Range,
                row.Count.ToString(),
                row.Percentage.ToString("F2")
            }),
            $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {{0}} ms alatt.\n\nFájl: {saveDialog.FileName}");
    }

    /// <summary>
    /// Writes a header line and then one line per row, each value escaped and joined with
    /// semicolons. On success it reports the elapsed time through successMessage, and any exception
    /// is shown in an error dialog instead of being thrown.
    /// </summary>
    private static void WriteCsvFile(string filePath, IEnumerable<string> headers, IEnumerable<string[]> rows, string successMessage)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        var sw = Stopwatch.StartNew();

        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps other processes
            // from opening it while it is written.
            using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            // Encoding.UTF8 makes StreamWriter write a byte order mark before the accented header
            // names.
            using var writer = new StreamWriter(stream, Encoding.UTF8);

            writer.WriteLine(string.Join(";", headers.Select(EscapeCsvValue)));

            foreach (var row in rows)
            {
                writer.WriteLine(string.Join(";", row.Select(EscapeCsvValue)));
            }

            sw.Stop();
            Mouse.OverrideCursor = null;

            MessageBox.Show(
                string.Format(successMessage, sw.ElapsedMilliseconds.ToString("N0")),
                "Export kész",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Doubles every double quote and wraps the value in quotes only if it contains a semicolon, a
    /// quote or a line break. For example, a;"b becomes "a;""b", while abc stays unchanged. Null
    /// becomes an empty field.
    /// </summary>
    private static string EscapeCsvValue(string value)
    {
        var normalized = value ?? string.Empty;
        var needsQuotes = normalized.Contains(';') || normalized.Contains('"') || normalized.Contains('\n') || normalized.Contains('\r');
        normalized = normalized.Replace("\"", "\"\"");

        return needsQuotes ? $"\"{normalized}\"" : normalized;
    }

    /// <summary>
    /// Copies the view model's rows into a list, so later enumeration in an export is not affected
    /// by changes to Rows. When it returns true, vm is non-null and rows has at least one element.
    /// Otherwise it shows an information message and returns false.
    /// </summary>
    private bool TryGetRows(out BenfordAnalysisViewModel? vm, out List<BenfordRow> rows)
    {
        vm = DataContext as BenfordAnalysisViewModel;
        rows = vm?.Rows.ToList() ?? [];

        if (vm is null || rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat. Először futtasson le egy elemzést!",
                "Nincs adat",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Four summary lines shared by the Excel Benford sheet and the PDF header. A missing data
    /// source or column is shown as a dash.
    /// </summary>
    private static List<string> BuildExtraInfo(BenfordAnalysisViewModel vm)
    {
        return
        [
            $"Adatforrás: {vm.SelectedDataSource?.DisplayName ?? "–"}",
            $"Elemzett mező: {vm.SelectedValueColumn?.DisplayName ?? "–"}",
            $"Elemzett tételek: {vm.TotalCountText}",
            $"Gyanús számjegyek: {vm.SuspiciousCountText}"
        ];
    }

    /// <summary>
    /// The same first three lines as BuildExtraInfo, with the mantissa summary in place of the
    /// suspicious-digit count.
    /// </summary>
    private static List<string> BuildMantissaExtraInfo(BenfordAnalysisViewModel vm)
    {
        return
        [
            $"Adatforrás: {vm.SelectedDataSource?.DisplayName ?? "–"}",
            $"Elemzett mező: {vm.SelectedValueColumn?.DisplayName ?? "–"}",
            $"Elemzett tételek: {vm.TotalCountText}",
            $"Mantissa összegzés: {vm.MantissaSummaryText}"
        ];
    }

    /// <summary>
    /// Column names must stay equal to the keys of ColumnMapping. Numeric columns are typed as int
    /// or double, while the deviation is stored as its preformatted string.
    /// </summary>
    private static DataTable BuildDataTable(IEnumerable<BenfordRow> rows)
    {
        var table = new DataTable();
        table.Columns.Add("Számjegy", typeof(int));
        table.Columns.Add("Benford %", typeof(double));
        table.Columns.Add("Db", typeof(int));
        table.Columns.Add("Tényleges %", typeof(double));
        table.Columns.Add("Eltérés", typeof(string));
        table.Columns.Add("Státusz", typeof(string));

        foreach (var row in rows)
        {
            table.Rows.Add(
                row.Digit,
                row.ExpectedPct,
                row.ActualCount,
                row.ActualPct,
                row.DeviationFormatted,
                row.Status);
        }

        return table;
    }

    /// <summary>
    /// The bands are numbered from 1 in enumeration order, because MantissaHistogramRow supplies
    /// only the range, count and percentage.
    /// </summary>
    private static DataTable BuildMantissaHistogramDataTable(IEnumerable<MantissaHistogramRow> rows)
    {
        var table = new DataTable();
        table.Columns.Add("Sáv", typeof(int));
        table.Columns.Add("Tartomány", typeof(string));
        table.Columns.Add("Db", typeof(int));
        table.Columns.Add("%", typeof(double));

        var index = 1;
        foreach (var row in rows)
        {
            table.Rows.Add(
                index,
                row.Range,
                row.Count,
                row.Percentage);
            index++;
        }

        return table;
    }

}
