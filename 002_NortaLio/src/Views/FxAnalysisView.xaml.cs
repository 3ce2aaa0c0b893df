/*
 * Shows foreign-currency items compared with MNB rates, using a view model taken from the
 * application's service container, and runs that view model's initialize command once the control
 * has loaded. Journal checkbox and select-all handlers change each item's IsSelected flag, refresh
 * the summary text, then start a reload. Excel, PDF and CSV exports all read the view model's
 * current Rows through TryGetRows and take their headers from the shared ColumnMapping, whose key
 * order sets column order. Double-clicking a document-number cell opens a detail window chosen by
 * the selected data source.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.ViewModels;
using DuckDB.NET.Data;
using LiveChartsCore.SkiaSharpView.SKCharts;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Colors = QuestPDF.Helpers.Colors;

namespace NortaLio.Views;

/// <summary>
/// Devizás tételek elemzése – import-naplók alapján választott napló szerint megjeleníti a
/// tételeket (MNB árfolyam összehasonlítással), szűrhető rögzített státuszra, mentett
/// MNB-kurzuslista létrehozására alkalmas. Az elszámolásban eltérő árfolyam az MNB-hez
/// viszonyítva → kiugró eltérés jelzés.
/// </summary>
public partial class FxAnalysisView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Oszlop-név → megjelenítési név (Excel/PDF/CSV oszlopfejlécek magyarul).
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        { "Bizszam", "Bizonylatszám" },
        { "BizDatumFormatted", "Dátum" },
        { "Devnem", "Deviza" },
        { "DevOsszegFormatted", "Dev.összeg" },
        { "OsszegFormatted", "HUF összeg" },
        { "KonyveltArfolyamFormatted", "Könyvelt arf." },
        { "MnbArfolyamFormatted", "MNB arf." },
        { "ElteresPctFormatted", "Eltérés %" },
        { "PartnerNev", "Partner" },
        { "TartozikSzamla", "T.számla" },
        { "KovetelSzamla", "K.számla" },
        { "Status", "Státusz" },
        { "MnbRateDateFormatted", "MNB arf. dátuma" }
    };

    /// <summary>
    /// Relative help path, opened by the help button through DocumentationHelper and also exposed
    /// through IContextHelpProvider.
    /// </summary>
    public string DocumentationPath => "elemzesek/fx_analysis/";

    public FxAnalysisView()
    {
        // Must run first: the named elements used later (FxChart, naplokComboBox, cmbDataSource)
        // exist only after the XAML is loaded.
        this.InitializeComponent();

        // QuestPDF needs a license type set before any document is generated, so it is set here,
        // before the PDF export can run.
        QuestPDF.Settings.License = LicenseType.Community;

        // The handlers below cast DataContext back to this type and do nothing when the cast
        // fails.
        DataContext = App.Current.Services.GetRequiredService<FxAnalysisViewModel>();

        // WPF can raise Loaded more than once, for example when the control is moved in the visual
        // tree, so the initialize command may run again.
        this.Loaded += async (s, e) =>
        {
            // The on-screen chart's legend is placed at the bottom, matching the legend position
            // of the PNG rendered for the PDF.
            FxChart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom;
            // DataContext biztosan be van állítva a konstruktorban
            var vm = DataContext as FxAnalysisViewModel;
            if (vm != null)
            {
                // Awaited inside the async lambda, so the constructor returns at once and
                // initialization finishes later on the UI thread.
                await vm.InitializeCommand.ExecuteAsync(null);
            }
        };
    }

    // ==================== Közös eseménykezelők ====================

    private void BtnClose_Click(object sender, RoutedEventArgs e) =>
        Window.GetWindow(this)?.Close();

    /// <summary>
    /// Opens the documentation at the same path that DocumentationPath reports.
    /// </summary>
    private void BtnHelp_Click(object sender, RoutedEventArgs e) =>
        DocumentationHelper.Open(DocumentationPath);

    /// <summary>
    /// Runs after the clicked checkbox has changed its item's selection, so the text and the reload
    /// both see the new state.
    /// </summary>
    private void NaploCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as FxAnalysisViewModel;
        if (vm != null)
        {
            vm.UpdateSelectedNaplokText();
            // The reload is discarded, not awaited, so the handler returns immediately and the
            // list can stay open during loading.
            _ = vm.LoadDataCommand.ExecuteAsync(null);
            // Lenyílóit nyitva tartjuk a további jelölésekhez
            naplokComboBox.IsDropDownOpen = true;
        }
    }

    /// <summary>
    /// All flags are set first and a single reload follows, rather than one reload per journal.
    /// </summary>
    private void BtnSelectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as FxAnalysisViewModel;
        if (vm == null) return;
        foreach (var naplo in vm.Naplok)
        {
            naplo.IsSelected = true;
        }
        vm.UpdateSelectedNaplokText();
        _ = vm.LoadDataCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Mirrors select-all: clears every flag, then reloads once with nothing selected.
    /// </summary>
    private void BtnDeselectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as FxAnalysisViewModel;
        if (vm == null) return;
        foreach (var naplo in vm.Naplok)
        {
            naplo.IsSelected = false;
        }
        vm.UpdateSelectedNaplokText();
        _ = vm.LoadDataCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Adatforrás váltásakor (NAV számlák / AuditXML) beállítja a ViewModel kiválasztott forrását.
    /// </summary>
    private void CmbDataSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var vm = DataContext as FxAnalysisViewModel;
        if (vm == null) return;

        // Index 1 maps to AuditXML; any other index, including -1 when nothing is selected, maps
        // to NAVHeader.
        vm.SelectedDataSource = cmbDataSource.SelectedIndex == 1 ? DataSourceType.AuditXML : DataSourceType.NAVHeader;
    }

    /// <summary>
    /// Opens the button's context menu under the button on a normal click; a button without a menu
    /// does nothing.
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

    // ==================== Adatgyűjtés az exporthoz ====================

    private bool TryGetRows(out FxAnalysisViewModel? vm, out IReadOnlyList<FxAnalysisRow> rows)
    {
        // Both out values get defaults before any return, so on false vm is null and rows is
        // empty.
        vm = null;
        rows = Array.Empty<FxAnalysisRow>();

        // Shows an information message and returns false when there is no view model or Rows is
        // empty, so every export stops before its save dialog.
        var current = DataContext as FxAnalysisViewModel;

        // Ha nincs ViewModel vagy nincs adat, nincs mit exportálni
        if (current == null || current.Rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        vm = current;
        rows = current.Rows;
        return true;
    }

    /// <summary>
    /// Rekordok → DataTable az Excel exporthoz (mappolt oszlopfejlécekkel).
    /// </summary>
    private static DataTable BuildDataTable(IReadOnlyList<FxAnalysisRow> rows)
    {
        // Columns are named by the mapping keys, while row values are added by position; values
        // line up with keys only while the mapping enumerates in declaration order and the
        // argument order below matches it.
        var dt = new DataTable();
        foreach (var col in ColumnMapping.Keys)
        {
            // Columns added by name alone hold strings, so the formatted text values are stored
            // unchanged.
            dt.Columns.Add(col);
        }
        foreach (var r in rows)
        {
            // Thirteen values for thirteen columns; passing more values than there are columns
            // makes Rows.Add throw.
            dt.Rows.Add(
                r.Bizszam,
                r.BizDatumFormatted,
                r.Devnem,
                r.DevOsszegFormatted,
                r.OsszegFormatted,
                r.KonyveltArfolyamFormatted,
                r.MnbArfolyamFormatted,
                r.ElteresPctFormatted,
                r.PartnerNev,
                r.TartozikSzamla,
                r.KovetelSzamla,
                r.Status,
                r.MnbRateDateFormatted);
        }
        return dt;
    }

    /// <summary>
    /// PDF szűrő-összefoglaló sorok – a felhasználó által beállított feltételek magyarázata.
    /// </summary>
    private static List<string> BuildExtraInfo(FxAnalysisViewModel vm) =>
    [
        "Forrás: " + (vm.SelectedDataSource == DataSourceType.NAVHeader ? "NAV számlák" : "AuditXML"),
        "Elemzett tételek: " + vm.TotalCountText,
        "Eltérő tételek: " + vm.DeviantCountText,
        "Hiányzó MNB árfolyam: " + vm.MissingRateCountText,
        $"Küszöb: ±{vm.ThresholdPct:N1}%",
        vm.SelectedCurrency == "Összes deviza" ? "Deviza: összes" : "Deviza szűrő: " + vm.SelectedCurrency
    ];

    // ==================== Excel ====================

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        // Stops with the no-data message before any dialog when there is nothing to export.
        if (!TryGetRows(out var vm, out var rows)) return;

        // The default name carries a timestamp down to the second, for example
        // Devizas_arfolyam_elemzes_2024-03-05_142233.xlsx.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Devizas_arfolyam_elemzes_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };

        // A cancelled or closed dialog returns false or null, and both end the handler.
        if (saveDialog.ShowDialog() != true) return;
        var parentWin = System.Windows.Window.GetWindow(this);

        var dt = BuildDataTable(rows);
        string filePath = saveDialog.FileName;
        // vm is non-null here because TryGetRows set it before returning true; the subtitle and
        // the extra lines follow the selected data source.
        ExcelExportService.ExportDataTable(
            parentWin, dt, filePath,
            title: "💱 Devizás tételek elemzése",
            subtitle: vm!.SelectedDataSource == DataSourceType.NAVHeader
                ? "NAV számlák devizás tételek árfolyam-eltérése az MNB hivatalos árfolyamokhoz képest"
                : "AuditXML devizás tételek árfolyam-eltérése az MNB hivatalos árfolyamokhoz képest",
            extraInfoLines: BuildExtraInfo(vm),
            columnMapping: ColumnMapping,
            sheetName: "Adatok"
        );
    }

    // ==================== PDF ====================

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // Same data gate as the Excel export.
        if (!TryGetRows(out var vm, out var rows)) return;

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF fájl (*.pdf)|*.pdf",
            FileName = $"Devizas_arfolyam_elemzes_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
            Title = "PDF export mentése"
        };

        if (saveDialog.ShowDialog() != true) return;

        // Előbb a diagram képmásolata (SkiaSharp-alapú renderer – nem kell az aktív megjelenítésben levőnek lennie)
        byte[] chartPng = RenderChartToPng();

        // The wait cursor is set only after the dialog closes and is cleared on both the success
        // and the error path.
        Mouse.OverrideCursor = Cursors.Wait;
        // Measures layout and writing time, shown in the completion message.
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        // Company data for the header is read from the settings instance while the document is
        // being composed.
        AppSettings app = AppSettings.Instance;

        try
        {
            // The whole document is laid out and written by GeneratePdf at the end; layout or file
            // errors land in the catch below.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape A4 with a 25-point margin, and 8-point Arial as the default text
                    // style for every element.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(25);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                    // ---------- FEJLÉC ----------
                    page.Header().Column(col =>
                    {
                        // The title column takes the remaining width, and the company block on the
                        // right takes only the width its text needs.
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(tc =>
                            {
                                tc.Item().Text("💱 Devizás tételek árfolyam-elemzése").FontSize(16).Bold().FontColor("#4F46E5");
                                tc.Item().PaddingTop(2).Text("MNB hivatalos árfolyamokhoz viszonyított eltérés")
                                    .FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            row.AutoItem().PaddingLeft(16).AlignRight().Column(ic =>
                            {
                                // Cégadatok (OpenCompanyInfo)
                                if (app.OpenCompanyInfo is { } ci)
                                {
                                    // Name and tax number appear only when a company is open; the
                                    // export timestamp below is always printed.
                                    ic.Item().AlignRight().Text(ci.Cegnev).FontSize(9).Bold().FontColor(Colors.Grey.Darken3);
                                    ic.Item().AlignRight().Text("Adószám: " + ci.Adoszam).FontSize(7).FontColor(Colors.Grey.Darken1);
                                }
                                ic.Item().AlignRight().PaddingTop(2).Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                    .FontSize(7).FontColor(Colors.Grey.Medium);
                            });
                        });

                        // Szűrő-összefoglaló (a felhasználó által beállított feltételek)
                        col.Item().PaddingTop(4).Row(row =>
                        {
                            // The same summary lines as in the Excel export, placed side by side
                            // in one row; vm is non-null after TryGetRows.
                            foreach (var line in BuildExtraInfo(vm!))
                            {
                                row.AutoItem().PaddingRight(12).Text(line).FontSize(7).FontColor(Colors.Grey.Darken2);
                            }
                        });

                        // A one-point accent line separates the header from the table on every
                        // page.
                        col.Item().PaddingTop(5).PaddingBottom(3)
                            .LineHorizontal(1).LineColor("#4F46E5");
                    });

                    // ---------- TARTALOM ----------
                    page.Content().PaddingTop(8).Column(mainCol =>
                    {
                        // Adattábla
                        mainCol.Item().Table(table =>
                        {
                            // Relative widths share the page width in proportion; the ten values
                            // add up to 12.0, so Partner gets 2.0/12 or one sixth of it.
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(1.4f); // Bizonylat
                                cols.RelativeColumn(1.1f); // Dátum
                                cols.RelativeColumn(0.6f); // Deviza
                                cols.RelativeColumn(1.2f); // Dev.összeg
                                cols.RelativeColumn(1.2f); // HUF összeg
                                cols.RelativeColumn(1.3f); // Könyvelt arf.
                                cols.RelativeColumn(1.2f); // MNB arf.
                                cols.RelativeColumn(0.9f); // Eltérés %
                                cols.RelativeColumn(2.0f); // Partner
                                // This tenth column takes the "Státusz" header looked up by key,
                                // matching the Status cells written here; reordering the mapping
                                // moves the first nine headers without moving cells.
                                cols.RelativeColumn(1.1f); // Státusz
                            });

                            // QuestPDF repeats a table header on every page the table spans.
                            table.Header(header =>
                            {
                                // The first nine mapped names plus the status name go into the
                                // PDF header, which works only because the PDF shows the first
                                // nine columns in mapping order; the two account columns and the
                                // rate date are left out, so the header count, the ten column
                                // definitions and the cells written per row must stay equal.
                                foreach (var headerName in ColumnMapping.Values.Take(9).Append(ColumnMapping["Status"]))
                                {
                                    header.Cell().BorderBottom(2).BorderColor("#4F46E5")
                                        .PaddingVertical(4).PaddingHorizontal(3)
                                        .Text(headerName).FontSize(7).SemiBold();
                                }
                            });

                            // Shared cell style: the row background, a thin grey bottom border and
                            // 3-point padding, applied to every data cell.
                            static IContainer Cell(IContainer c, string bg) =>
                                c.Background(bg).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                    .PaddingVertical(3).PaddingHorizontal(3);

                            // QuestPDF puts each Cell() call into the next free slot, so exactly
                            // ten calls per item fill one table row in the column order defined
                            // above.
                            foreach (var r in rows)
                            {
                                // Deviation takes priority over a missing rate: a deviant row
                                // without an MNB rate still gets the red tint; a non-deviant row
                                // without a rate gets amber, and all others get white.
                                string bg = r.IsDeviant ? "#FEF2F2" : (r.HasMnbRate ? "#FFFFFF" : "#FFFBEB");
                                table.Cell().Element(c => Cell(c, bg)).Text(r.Bizszam).FontSize(7);
                                table.Cell().Element(c => Cell(c, bg)).Text(r.BizDatumFormatted).FontSize(7);
                                table.Cell().Element(c => Cell(c, bg)).AlignCenter().Text(r.Devnem).FontSize(7).Bold();
                                table.Cell().Element(c => Cell(c, bg)).AlignRight().Text(r.DevOsszegFormatted).FontSize(7);
                                table.Cell().Element(c => Cell(c, bg)).AlignRight().Text(r.OsszegFormatted).FontSize(7);
                                table.Cell().Element(c => Cell(c, bg)).AlignRight().Text(r.KonyveltArfolyamFormatted).FontSize(7);
                                table.Cell().Element(c => Cell(c, bg)).AlignRight().Text(r.MnbArfolyamFormatted).FontSize(7);
                                // The percentage text is red only for deviant rows, on top of the
                                // row background.
                                table.Cell().Element(c => Cell(c, bg)).AlignRight().Text(r.ElteresPctFormatted).FontSize(7)
                                    .FontColor(r.IsDeviant ? "#DC2626" : Colors.Black);
                                table.Cell().Element(c => Cell(c, bg)).Text(r.PartnerNev).FontSize(7);
                                table.Cell().Element(c => Cell(c, bg)).AlignCenter().Text(r.Status).FontSize(7);
                            }
                        });

                        // Diagram
                        if (chartPng.Length > 0)
                        {
                            // The chart section appears only when rendering produced bytes, that
                            // is when there were series and no rendering error.
                            mainCol.Item().PaddingTop(14).PaddingBottom(5)
                                .Text("📊 Tételek megoszlása devizánként")
                                .FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);

                            // FitArea scales the 1000×500 image to fit within the 200-point height
                            // limit, keeping its 2:1 aspect ratio.
                            mainCol.Item().MaxHeight(200)
                                .Border(0.5f).BorderColor(Colors.Grey.Lighten2)
                                .Image(chartPng)
                                .FitArea();
                        }
                    });

                    // ---------- LÁBLÉC ----------
                    page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(5)
                        .Row(row =>
                        {
                            // Three equal relative items: product and version on the left, page
                            // counter in the centre, date on the right.
                            row.RelativeItem().AlignLeft()
                                .Text($"Business Data Wizard v{version} • Devizás tételek elemzése")
                                .FontSize(6).FontColor(Colors.Grey.Medium);

                            row.RelativeItem().AlignCenter().Text(t =>
                            {
                                t.DefaultTextStyle(s => s.FontSize(6).FontColor(Colors.Grey.Medium));
                                t.Span("Oldal ");
                                // QuestPDF fills in the current and total page numbers while
                                // rendering, for example "Oldal 2 / 5".
                                t.CurrentPageNumber();
                                t.Span(" / ");
                                t.TotalPages();
                            });

                            row.RelativeItem().AlignRight()
                                .Text(DateTime.Now.ToString("yyyy. MM. dd."))
                                .FontSize(6).FontColor(Colors.Grey.Medium);
                        });
                });
            })
            .GeneratePdf(saveDialog.FileName);

            // Stopped only after GeneratePdf has written the file, so the time covers layout and
            // writing.
            sw.Stop();

            // The cursor is cleared before the message box so the dialog is not shown under the
            // wait cursor.
            Mouse.OverrideCursor = null;
            if (MessageBox.Show($"A PDF fájl sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\nIdőtartam: {sw.ElapsedMilliseconds} ms\n\nSzeretné megnyitni?",
                "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute opens the file with the program associated with .pdf; without it
                // .NET would try to run the file itself.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Any layout or write error clears the cursor and shows the exception text.
            Mouse.OverrideCursor = null;
            MessageBox.Show("Hiba a PDF export során:\n\n" + ex.Message, "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ==================== CSV ====================

    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        // Same data gate as the other exports.
        if (!TryGetRows(out var vm, out var rows)) return;

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Devizas_arfolyam_elemzes_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése"
        };

        if (saveDialog.ShowDialog() != true) return;

        // Same cursor and timing handling as the PDF export.
        Mouse.OverrideCursor = Cursors.Wait;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // The whole file is built in memory and written with a single call.
            var csv = new StringBuilder();

            // Fejléc – magyar névvel
            csv.AppendLine(string.Join(";", ColumnMapping.Values));

            // Adatsorok
            foreach (var r in rows)
            {
                // Thirteen fields in mapping order, matching the thirteen header names written
                // from ColumnMapping.Values, with each field escaped for the semicolon separator.
                csv.AppendLine(string.Join(";",
                    CsvEscape(r.Bizszam),
                    CsvEscape(r.BizDatumFormatted),
                    CsvEscape(r.Devnem),
                    CsvEscape(r.DevOsszegFormatted),
                    CsvEscape(r.OsszegFormatted),
                    CsvEscape(r.KonyveltArfolyamFormatted),
                    CsvEscape(r.MnbArfolyamFormatted),
                    CsvEscape(r.ElteresPctFormatted),
                    CsvEscape(r.PartnerNev),
                    CsvEscape(r.TartozikSzamla),
                    CsvEscape(r.KovetelSzamla),
                    CsvEscape(r.Status),
                    CsvEscape(r.MnbRateDateFormatted)));
            }

            // Encoding.UTF8 writes a byte-order mark at the start, marking the file as UTF-8 for
            // the accented headers and values.
            File.WriteAllText(saveDialog.FileName, csv.ToString(), Encoding.UTF8);

            sw.Stop();

            Mouse.OverrideCursor = null;
            // The message reports the row count and the elapsed time, and offers to open the file.
            if (MessageBox.Show($"A CSV fájl sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\n{rows.Count} sor  •  {sw.ElapsedMilliseconds} ms\n\nSzeretné megnyitni?",
                "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = saveDialog.FileName, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Write errors, such as a file locked by another program, clear the cursor and show
            // the exception text.
            Mouse.OverrideCursor = null;
            MessageBox.Show("Hiba a CSV export során:\n\n" + ex.Message, "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ==================== PNG → Diagram ====================

    /// <summary>
    /// Az aktuális diagram állapotát SkiaSharp-pal PNG képre rendereli (nem függ a WPF elem méretétől),
    /// fehér háttérrel és alul elhelyezett jelmagyarázattal.
    /// </summary>
    private byte[] RenderChartToPng()
    {
        // Returns an empty array when there is no view model or no series, and the PDF export then
        // leaves out the chart section.
        var vm = DataContext as FxAnalysisViewModel;
        if (vm == null || vm.Series.Length == 0)
            return Array.Empty<byte>();

        try
        {
            // Renders off screen at a fixed 1000×500 size from the view model's series and axes,
            // so the size of the on-screen chart does not matter.
            var renderer = new SKCartesianChart
            {
                Width = 1000,
                Height = 500,
                Series = vm.Series,
                XAxes = vm.XAxes,
                YAxes = vm.YAxes,
                Background = SKColors.White,
                LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom
            };
            // Both the image and the encoded data are disposed by using; ToArray copies the bytes
            // out first, so the returned array stays valid.
            using var img = renderer.GetImage();
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch
        {
            // Any rendering failure gives an empty array, so the PDF is still created without the
            // chart.
            return Array.Empty<byte>();
        }
    }

    // ==================== Segédmetódusok ====================

    private static string CsvEscape(string value) =>
        (value.Contains(';') || value.Contains('"') || value.Contains('\n'))
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    // ==================== Cella-dupla-klikk ====================

    /// <summary>
    /// A rács (DataGrid) minden sorában a "Bizszam" cellára dupla kattintásra, ugyanúgy megnyitja
    /// a megfelelő részlet-ablakot (NAV: NavInvoicePreviewView, AuditXML: DocumentDetailsView).
    /// </summary>
    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Runs for a double-click anywhere in the grid; the checks below narrow it to a
        // document-number cell of a selected row.
        var vm = DataContext as FxAnalysisViewModel;

        // Extra guard: Ha mégis null lenne, return
        if (vm == null) return;

        // Only a DataGrid sender is handled.
        var dataGrid = sender as DataGrid;
        if (dataGrid == null) return;

        // Ellenőrizzük, hogy van-e kijelölt sor
        if (dataGrid.SelectedItem is not FxAnalysisRow rec) return;

        // The selected item tells which row was hit but not which column, so the clicked visual is
        // found at the mouse position.
        var hit = VisualTreeHelper.HitTest(dataGrid, e.GetPosition(dataGrid));
        if (hit == null) return;

        // Walks up from the hit visual to its cell; a header or an empty area has no cell and ends
        // here.
        var cell = DataGridNavigationHelper.FindVisualParent<DataGridCell>(hit.VisualHit);
        // Only bound columns carry a Binding; template columns fail this cast and are ignored.
        var column = cell?.Column as DataGridBoundColumn;
        if (column == null) return;

        // Only the cell bound to "Bizszam" opens details; a double-click on the Partner cell,
        // whose path is "PartnerNev", does nothing.
        var bindingPath = (column.Binding as System.Windows.Data.Binding)?.Path?.Path ?? "";
        if (bindingPath != "Bizszam") return;

        // Adatbázis útvonal
        string dbPath = AppSettings.Instance.OpenCompanyFilePath ?? "";
        // Without an open company database nothing opens and no message is shown.
        if (string.IsNullOrEmpty(dbPath)) return;

        try
        {
            // NAV rows open a preview by document number directly; every other source first looks
            // up the document id.
            if (vm.SelectedDataSource == DataSourceType.NAVHeader)
            {
                // NAV: számla előnézet a bizonylatszám alapján
                var preview = new NavInvoicePreviewView(dbPath, rec.Bizszam);
                // Show is not modal, so several preview windows can be open at once.
                preview.Show();
            }
            else
            {
                // AuditXML: bizonylatszám → bizId visszakeresése, és megnyitjuk a DocumentDetailsView-t
                OpenDocumentDetails(rec.Bizszam, dbPath);
            }
        }
        catch (Exception ex)
        {
            // Errors from opening a window or from the lookup in OpenDocumentDetails are shown
            // here.
            MessageBox.Show($"Hiba a részletek megjelenítése közben:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// AuditXML bizonylat részletek: DuckDB – auditxml_bizonylatok.bizid lekérése bizszam alapján,
    /// majd new DocumentDetailsView(dbPath, bizId).Show().
    /// </summary>
    private static void OpenDocumentDetails(string bizszam, string dbPath)
    {
        // An empty or whitespace document number gets a warning instead of a query.
        if (string.IsNullOrWhiteSpace(bizszam))
        {
            MessageBox.Show("Nincs bizonylatszám a kiválasztott cellában.", "Figyelmeztetés",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Zero serves as the not-found marker checked after the query.
        int bizId = 0;
        // The read-only connection and the command are disposed at the end of the block, before
        // the detail window opens.
        using (var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath))
        using (var cmd = conn.CreateCommand())
        {
            // The positional ? parameter is bound by order; LIMIT 1 without ORDER BY returns one
            // unspecified id when the document number occurs more than once.
            cmd.CommandText = @"SELECT bizid FROM auditxml_bizonylatok WHERE bizszam = ? LIMIT 1";
            var p = cmd.CreateParameter();
            p.Value = bizszam;
            cmd.Parameters.Add(p);
            // ExecuteScalar returns null when no row matches and DBNull when bizid is null; both
            // leave bizId at 0.
            var result = cmd.ExecuteScalar();
            // Convert.ToInt32 accepts any integer column type, but a value beyond the int range
            // throws, and the caller's catch reports it.
            if (result is not null and not DBNull)
                bizId = Convert.ToInt32(result);
        }

        // A missing document, or a stored id of 0, gets the not-found warning naming the document
        // number.
        if (bizId == 0)
        {
            MessageBox.Show("Nem található bizonylat a(z) '" + bizszam + "' bizonylatszámmal.", "Figyelmeztetés",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Opens a non-modal detail window from the database path and the id found.
        var details = new DocumentDetailsView(dbPath, bizId);
        details.Show();
    }
}
