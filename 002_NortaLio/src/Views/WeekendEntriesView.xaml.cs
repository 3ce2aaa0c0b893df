/*
 * Shows the weekend and out-of-hours entry analysis. The analysis state lives in a
 * WeekendEntriesViewModel taken from the service container, and this view adds the actions around
 * it. Double-clicking a document-number or partner cell opens a detail window, chosen by whether
 * the row comes from NAV data or from the AuditXML tables. The Excel, PDF and CSV exports all
 * start from TryGetRows, which snapshots the view model's Rows, and they share the six column
 * names in ColumnMapping. Saving a result queries the company database again on a worker thread,
 * using the weekend rules plus the working-hours rules for AuditXML, and stores the id and value
 * columns with a SQL description.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.ViewModels;
using LiveChartsCore.SkiaSharpView.SKCharts;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Colors = QuestPDF.Helpers.Colors;

namespace NortaLio.Views;

/// <summary>
/// Hétvégi / munkaidőn kívüli tételek megjelenítése – ViewModel-alapú elemzési nézet.
/// </summary>
public partial class WeekendEntriesView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Relative help path, opened by BtnHelp_Click and exposed through IContextHelpProvider.
    /// </summary>
    public string DocumentationPath => "elemzesek/weekend_entries/";

    /// <summary>
    /// Each key maps to itself. The values give the header text for the PDF table and the CSV first
    /// line, and the whole map goes to the Excel export. Entry order must match the six cells
    /// written per row in each export, and the column names in BuildDataTable must equal these
    /// keys.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        ["Bizonylatszám"] = "Bizonylatszám",
        ["Teljesítés"] = "Teljesítés",
        ["Rögzítve"] = "Rögzítve",
        ["Partner"] = "Partner",
        ["Összeg"] = "Összeg",
        ["Indok"] = "Indok"
    };

    /// <summary>
    /// Builds the control, sets the QuestPDF licence before any PDF export can run, and binds the
    /// view model resolved from the application's service container.
    /// </summary>
    public WeekendEntriesView()
    {
        InitializeComponent();

        // QuestPDF licensz beállítása (Community = ingyenes)
        QuestPDF.Settings.License = LicenseType.Community;

        // GetRequiredService throws if WeekendEntriesViewModel is not registered, so construction
        // fails rather than leaving DataContext empty.
        DataContext = App.Current.Services.GetRequiredService<WeekendEntriesViewModel>();

        // Chart legenda megjelenítése
        Loaded += async (s, e) =>
        {
            // Runs inside the Loaded handler because the chart control from XAML is used here and
            // the data sources are loaded once the view is in the tree.
            WeekendChart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom;

            // Induláskor betöltjük az adatforrásokat
            if (DataContext is WeekendEntriesViewModel vm)
                await vm.LoadDataSourcesCommand.ExecuteAsync(null);
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a window, and the
        // null-conditional call then does nothing.
        Window? window = Window.GetWindow(this);
        window?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(DocumentationPath);
    }

    // ====================================================================
    // DOUBLE-CLICK KEZELÉSE
    // ====================================================================

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The handler needs the view model, a selected WeekendEntryRow, a hit on a bound cell and
        // an open company file; if any is missing it returns silently.
        if (DataContext is not WeekendEntriesViewModel vm)
            return;

        // Acts on the grid's SelectedItem, which the first click of the double-click has normally
        // selected, not on a row found from the hit test.
        if (sender is not DataGrid grid || grid.SelectedItem is not WeekendEntryRow row)
            return;

        // Hit-testing at the mouse position and walking up to the enclosing DataGridCell tells
        // which column was clicked, since SelectedItem only identifies the row.
        Point point = e.GetPosition(grid);
        HitTestResult? hitResult = VisualTreeHelper.HitTest(grid, point);
        if (hitResult == null)
            return;

        DataGridCell? cell = DataGridNavigationHelper.FindVisualParent<DataGridCell>(hitResult.VisualHit);
        if (cell?.Column is not DataGridBoundColumn column)
            return;

        // The binding path selects the action. Only "Bizszam" and "PartnerNev" do anything, and
        // other columns or template columns without a Binding give an empty path and are ignored.
        string columnPath = (column.Binding as Binding)?.Path?.Path ?? "";
        // Every detail window reads from the currently open company file, so without one there is
        // nothing to show.
        string dbPath = AppSettings.Instance.OpenCompanyFilePath ?? "";
        if (string.IsNullOrEmpty(dbPath))
            return;

        try
        {
            // NAV rows are opened by document number and tax number, while AuditXML rows go
            // through the database document id or the partner code.
            if (row.IsNavSource)
            {
                if (columnPath == "Bizszam")
                {
                    NavInvoicePreviewView previewWindow = new(dbPath, row.Bizszam);
                    previewWindow.Show();
                }
                else if (columnPath == "PartnerNev")
                {
                    OpenCompanyInfoWindow(row.PartnerAdoszam);
                }
            }
            else
            {
                if (columnPath == "Bizszam")
                {
                    OpenDocumentDetails(row.Bizszam, dbPath);
                }
                else if (columnPath == "PartnerNev")
                {
                    OpenPartnerDetails(row.PartnerKod, row.PartnerNev, dbPath);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the lookups or window constructors below, including a failed
            // database query, ends here as an error box instead of escaping the UI event.
            MessageBox.Show(
                $"Hiba a részletek megjelenítése közben:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static void OpenDocumentDetails(string bizszam, string dbPath)
    {
        // A blank document number is rejected before opening a database connection.
        if (string.IsNullOrWhiteSpace(bizszam))
        {
            MessageBox.Show(
                "Nincs bizonylatszám a kiválasztott cellában.",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // 0 doubles as the not-found marker: it stays 0 when the query returns no row or NULL.
        int bizid = 0;
        using (DuckDB.NET.Data.DuckDBConnection conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath))
        {
            using DuckDB.NET.Data.DuckDBCommand cmd = conn.CreateCommand();
            // LIMIT 1 means that if several documents share the number, only one bizid is used.
            // The value is passed as a positional parameter, not spliced into the SQL.
            cmd.CommandText = "SELECT bizid FROM auditxml_bizonylatok WHERE bizszam = ? LIMIT 1";
            DbParameter p = cmd.CreateParameter();
            p.Value = bizszam;
            cmd.Parameters.Add(p);
            object? result = cmd.ExecuteScalar();
            // Convert.ToInt32 throws when the stored value does not fit in an int, and the
            // caller's catch reports it.
            if (result is not null and not DBNull)
                bizid = Convert.ToInt32(result);
        }

        // Reached both when the number is unknown and when the stored id is NULL. Either way the
        // user gets a warning naming the searched number.
        if (bizid == 0)
        {
            MessageBox.Show(
                $"Nem található bizonylat a(z) '{bizszam}' bizonylatszámmal.",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        DocumentDetailsView win = new(dbPath, bizid);
        win.Show();
    }

    private static void OpenPartnerDetails(string partnerKod, string partnerNev, string dbPath)
    {
        // The partner code is the key the details window needs. The name is passed along only as
        // given.
        if (string.IsNullOrWhiteSpace(partnerKod))
        {
            MessageBox.Show(
                "Nincs partner azonosító a kiválasztott cellában.",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        PartnerDetailsWindowView win = new(dbPath, partnerKod, partnerNev);
        win.Show();
    }

    private static void OpenCompanyInfoWindow(string adoszam)
    {
        if (string.IsNullOrWhiteSpace(adoszam))
        {
            MessageBox.Show(
                "Nincs adószám a kiválasztott sorhoz.",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Keeps only the digits of the tax number and passes the first eight. For example
        // "12345678-2-41" becomes "12345678241" and then "12345678". Inputs with fewer than eight
        // digits are refused with a warning.
        string digitsOnly = new string(adoszam.Where(char.IsDigit).ToArray());
        if (digitsOnly.Length < 8)
        {
            MessageBox.Show(
                $"Érvénytelen adószám formátum: {adoszam}",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        string adoazonosito = digitsOnly.Substring(0, 8);
        CompanyInfoWindow win = new(adoazonosito);
        win.Show();
    }

    // ====================================================================
    // EXPORT HANDLERS
    // ====================================================================

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Kontextus menü megnyitása
        if (sender is Button btnExport && btnExport.ContextMenu != null)
        {
            // Opens the button's own ContextMenu on a normal click, anchored beneath the button.
            // Without a ContextMenu the click does nothing.
            btnExport.ContextMenu.PlacementTarget = btnExport;
            btnExport.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btnExport.ContextMenu.IsOpen = true;
        }
    }

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        // When this returns true, vm is non-null and rows holds at least one entry, which is what
        // the null-forgiving vm! below relies on.
        if (!TryGetRows(out WeekendEntriesViewModel? vm, out List<WeekendEntryRow> rows))
            return;

        // The default name carries a timestamp, so repeated exports in the same session get
        // distinct names.
        Microsoft.Win32.SaveFileDialog sfd = new()
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Hétvégi_tételek_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };
        if (sfd.ShowDialog() != true)
            return;

        Window? hostWindow = Window.GetWindow(this);
        // Builds the table from the same row snapshot that TryGetRows checked, so the export
        // matches what was counted, even if the view model changes meanwhile.
        DataTable dataTable = BuildDataTable(rows);
        string filePath = sfd.FileName!;
        string title = "Hétvégi / munkaidőn kívüli tételek";
        string description = "Hétvégi teljesítésű és munkaidőn kívül rögzített tételek azonosítása";
        List<string> extraInfo = BuildExtraInfo(vm!);
        Dictionary<string, string> columnMapping = ColumnMapping;
        string sheetName = "Adatok";

        // File writing, any cursor handling and the result message for Excel are left entirely to
        // ExcelExportService.
        ExcelExportService.ExportDataTable(
            hostWindow, dataTable, filePath,
            title, description, extraInfo, columnMapping, sheetName);
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // Same preconditions as the Excel export: a view model with at least one row.
        if (!TryGetRows(out WeekendEntriesViewModel? vm, out List<WeekendEntryRow> rows))
            return;

        Microsoft.Win32.SaveFileDialog sfd = new()
        {
            Filter = "PDF fájl (*.pdf)|*.pdf",
            FileName = $"Hétvégi_tételek_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
            Title = "PDF export mentése"
        };
        if (sfd.ShowDialog() != true)
            return;

        // The chart is rendered before the wait cursor is set and outside the try block, so a
        // rendering failure here is not caught by the handler below.
        byte[] chartPng = RenderChartToPng();

        // The wait cursor is set only after the save dialog closes. Every path inside the try
        // resets it before showing a message box.
        Mouse.OverrideCursor = Cursors.Wait;
        Stopwatch sw = Stopwatch.StartNew();
        string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
            ?? "1.0.0";
        AppSettings appSettings = AppSettings.Instance;

        try
        {
            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    // A landscape A4 page with 30-point margins. QuestPDF repeats the header and
                    // footer on each page while the table flows across as many pages as it needs.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    // HEADER
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(tc =>
                            {
                                tc.Item().Text("🌙 Hétvégi / munkaidőn kívüli tételek")
                                    .FontSize(18).Bold().FontColor("#4F46E5");
                                tc.Item().PaddingTop(2).Text("Hétvégi teljesítésű és munkaidőn kívül rögzített tételek azonosítása").FontSize(9).FontColor(Colors.Grey.Darken2);
                            });
                            row.AutoItem().PaddingLeft(20).AlignRight().Column(ic =>
                            {
                                // The company name and tax number lines appear only when company
                                // info is loaded. The export timestamp is always shown.
                                if (appSettings.OpenCompanyInfo is not null)
                                {
                                    ic.Item().AlignRight().Text(appSettings.OpenCompanyInfo.Cegnev)
                                        .FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                                    ic.Item().AlignRight().Text($"Adószám: {appSettings.OpenCompanyInfo.Adoszam}")
                                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                                }
                                ic.Item().PaddingTop(2).AlignRight().Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                    .FontSize(7).FontColor(Colors.Grey.Medium);
                            });
                        });

                        col.Item().PaddingTop(4).Row(row =>
                        {
                            // Prints the four summary lines from BuildExtraInfo side by side, each
                            // sized to its text, with 16 points of spacing.
                            List<string> infoLines = BuildExtraInfo(vm!);
                            foreach (string line in infoLines)
                            {
                                row.AutoItem().PaddingRight(16).Text(line)
                                    .FontSize(8).FontColor(Colors.Grey.Darken2);
                            }
                        });

                        col.Item().PaddingTop(6).PaddingBottom(4)
                            .LineHorizontal(1).LineColor("#4F46E5");
                    });

                    // CONTENT: Table + Chart
                    page.Content().PaddingTop(8).Column(mainCol =>
                    {
                        // --- Table ---
                        mainCol.Item().Table(table =>
                        {
                            // The relative widths add up to 10, so Bizonylatszám gets 16% of the
                            // table width, Partner 22% and Indok 27%. The order must match the six
                            // cells added per row below.
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(1.6f);
                                cols.RelativeColumn(1f);
                                cols.RelativeColumn(1.5f);
                                cols.RelativeColumn(2.2f);
                                cols.RelativeColumn(1f);
                                cols.RelativeColumn(2.7f);
                            });

                            // Header
                            table.Header(header =>
                            {
                                // Header texts come from ColumnMapping.Values, so renaming a value
                                // there changes the PDF header as well as the CSV header.
                                foreach (var col in ColumnMapping.Values)
                                {
                                    header.Cell().BorderBottom(2).BorderColor("#4F46E5")
                                        .PaddingVertical(5).PaddingHorizontal(4)
                                        .Text(col).FontSize(8).SemiBold();
                                }
                            });

                            // Rows
                            foreach (WeekendEntryRow row in rows)
                            {
                                // The static local function supplies one shared cell style: a
                                // light bottom border and 4-point padding.
                                static IContainer CellStyle(IContainer c) =>
                                    c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                     .PaddingVertical(4).PaddingHorizontal(4);

                                table.Cell().Element(CellStyle).Text(row.Bizszam).FontSize(8);
                                table.Cell().Element(CellStyle).Text(row.TeljdatumFormatted).FontSize(8);
                                table.Cell().Element(CellStyle).Text(row.RogzitveFormatted).FontSize(8);
                                table.Cell().Element(CellStyle).Text(row.PartnerNev).FontSize(8);
                                // Amounts use the already formatted string and are right-aligned
                                // so digits line up. Indok is coloured to stand out.
                                table.Cell().Element(CellStyle).AlignRight().Text(row.OsszegFormatted).FontSize(8);
                                table.Cell().Element(CellStyle).Text(row.Indok).FontSize(8).FontColor("#C2410C");
                            }
                        });

                        // --- Chart ---
                        mainCol.Item().PaddingTop(16).PaddingBottom(6)
                            .Text("📊 Tételek naponta").FontSize(9).SemiBold().FontColor(Colors.Grey.Darken2);

                        // The 3:1 aspect ratio matches the 1200×400 pixel image from
                        // RenderChartToPng, so FitArea fills the box without empty bands.
                        mainCol.Item().AspectRatio(3f).Border(0.5f).BorderColor(Colors.Grey.Lighten2)
                            .Image(chartPng).FitArea();
                    });

                    // FOOTER
                    page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(6)
                        .Row(row =>
                        {
                            // The footer is split into three equal parts: a product label with
                            // version, page numbers, and the print date.
                            row.RelativeItem().AlignLeft()
                                .Text($"Business Data Wizard v{version} • Hétvégi tételek")
                                .FontSize(7).FontColor(Colors.Grey.Medium);
                            // CurrentPageNumber and TotalPages are filled in by QuestPDF at layout
                            // time, giving text such as "Oldal 3 / 7".
                            row.RelativeItem().AlignCenter()
                                .Text(t =>
                                {
                                    t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Medium));
                                    t.Span("Oldal ");
                                    t.CurrentPageNumber();
                                    t.Span(" / ");
                                    t.TotalPages();
                                });
                            row.RelativeItem().AlignRight()
                                .Text(DateTime.Now.ToString("yyyy. MM. dd.")).FontSize(7).FontColor(Colors.Grey.Medium);
                        });
                });
            });

            // Generation and file writing happen synchronously on the UI thread, and the stopwatch
            // measures only up to this point.
            document.GeneratePdf(sfd.FileName);
            sw.Stop();

            Mouse.OverrideCursor = null;
            MessageBoxResult result = MessageBox.Show(
                $"A PDF fájl sikeresen létrehozva!\n\nFájl: {sfd.FileName}\n" +
                $"Időtartam: {sw.ElapsedMilliseconds} ms\n\nSzeretné megnyitni a fájlt?",
                "Export kész",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                // UseShellExecute is needed to open a document path with its associated
                // application. Without it, Process.Start would try to run the PDF as an
                // executable.
                Process.Start(new ProcessStartInfo { FileName = sfd.FileName, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Resets the cursor first so the error box is not shown under a wait cursor.
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba történt a PDF export során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Redraws the view model's series and axes off-screen with SkiaSharp, because the on-screen
    /// WPF chart cannot be embedded in the PDF directly. It returns an empty array when no view
    /// model is bound.
    /// </summary>
    private byte[] RenderChartToPng()
    {
        if (DataContext is not WeekendEntriesViewModel vm)
            return [];

        // Sharing Series and axis objects with the view model keeps the PDF chart in step with the
        // on-screen one. The fixed size gives the 3:1 ratio used in the PDF.
        SKCartesianChart skChart = new()
        {
            Width = 1200,
            Height = 400,
            Series = vm.Series,
            XAxes = vm.XAxes,
            YAxes = vm.YAxes,
            Background = SKColors.White,
            LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom
        };

        using SKImage image = skChart.GetImage();
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        // Copies the encoded bytes out before the using declarations dispose the image and the
        // data buffer.
        return data.ToArray();
    }

    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        // Same preconditions as the other exports: a view model with at least one row.
        if (!TryGetRows(out WeekendEntriesViewModel? vm, out List<WeekendEntryRow> rows))
            return;

        Microsoft.Win32.SaveFileDialog sfd = new()
        {
            Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Hétvégi_tételek_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "CSV export mentése"
        };
        if (sfd.ShowDialog() != true)
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            using FileStream fs = new(sfd.FileName!, FileMode.Create, FileAccess.Write, FileShare.None);
            using StreamWriter writer = new(fs, Encoding.UTF8);

            // Fields are separated by semicolons. The header row comes from ColumnMapping in its
            // entry order.
            string[] hunHeaders = ColumnMapping.Values.ToArray();
            writer.WriteLine(string.Join(";", hunHeaders));

            foreach (WeekendEntryRow row in rows)
            {
                // In the free-text fields, semicolons are replaced by commas so a value cannot
                // spill into extra columns. The formatted date and amount strings are written as
                // they are, with no quoting.
                string[] fields =
                [
                    row.Bizszam.Replace(";", ","),
                    row.TeljdatumFormatted,
                    row.RogzitveFormatted,
                    row.PartnerNev.Replace(";", ","),
                    row.OsszegFormatted,
                    row.Indok.Replace(";", ",")
                ];
                writer.WriteLine(string.Join(";", fields));
            }

            // Writing happens synchronously within the using scope. The FileStream was opened with
            // FileMode.Create, so an existing file is truncated, and FileShare.None blocks other
            // writers meanwhile.
            sw.Stop();
            Mouse.OverrideCursor = null;

            MessageBox.Show(
                $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {sfd.FileName}",
                "Export kész",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Export hiba:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // ====================================================================
    // HELPERS
    // ====================================================================

    private bool TryGetRows(out WeekendEntriesViewModel? vm, out List<WeekendEntryRow> rows)
    {
        // Takes a copy with ToList so later changes to the view model's collection do not alter an
        // export in progress.
        vm = DataContext as WeekendEntriesViewModel;
        rows = vm?.Rows.ToList() ?? [];

        // A missing view model and an empty result both give the same "run an analysis first"
        // message and a false return.
        if (vm is null || rows.Count == 0)
        {
            MessageBox.Show(
                "Nincs exportálható adat. Először futtasson le egy elemzést!",
                "Nincs adat",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the four summary lines used in both the Excel and the PDF headers. The data-source
    /// line falls back to "–" when no source is selected.
    /// </summary>
    private static List<string> BuildExtraInfo(WeekendEntriesViewModel vm)
    {
        return
        [
            $"Adatforrás: {vm.SelectedDataSource?.DisplayName ?? "–"}",
            $"Hétvégi teljesítés: {vm.WeekendCountText}",
            $"Munkaidőn kívüli rögzítés: {vm.OutsideHoursCountText}",
            $"Összes gyanús: {vm.TotalSuspiciousText}"
        ];
    }

    private static DataTable BuildDataTable(IEnumerable<WeekendEntryRow> rows)
    {
        // All six columns are strings holding the display-formatted values, so the Excel file gets
        // the same text the grid shows. The column names equal the ColumnMapping keys.
        DataTable dt = new();
        dt.Columns.Add("Bizonylatszám", typeof(string));
        dt.Columns.Add("Teljesítés", typeof(string));
        dt.Columns.Add("Rögzítve", typeof(string));
        dt.Columns.Add("Partner", typeof(string));
        dt.Columns.Add("Összeg", typeof(string));
        dt.Columns.Add("Indok", typeof(string));

        foreach (WeekendEntryRow row in rows)
        {
            // Positional Add: the value order must follow the column order added above.
            dt.Rows.Add(
                row.Bizszam,
                row.TeljdatumFormatted,
                row.RogzitveFormatted,
                row.PartnerNev,
                row.OsszegFormatted,
                row.Indok);
        }

        return dt;
    }

    /// <summary>
    /// async void because it is a UI event handler. Every failure after the wait cursor is set is
    /// caught below and the cursor is restored.
    /// </summary>
    private async void BtnSaveResult_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeekendEntriesViewModel vm)
            return;

        // Requires that an analysis has produced rows, although the saved data comes from a fresh
        // query, not from these rows.
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show(
                "Nincs mentendő eredmény! Először futtasson le egy elemzést.",
                "Nincs adat",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Without a selected source or an open company file there is nothing to query, so the
        // handler returns without a message.
        BenfordDataSource? dataSource = vm.SelectedDataSource;
        if (dataSource is null)
            return;

        string dataSourceDb = AppSettings.Instance.OpenCompanyFilePath ?? "";
        if (string.IsNullOrEmpty(dataSourceDb))
            return;

        // The dialog collects the name, description, value/group columns and tags. It gets the
        // source type and database path before ShowDialog.
        SaveQueryResultDialog dialog = new()
        {
            Owner = Window.GetWindow(this),
            DataSourceType = dataSource.DataSourceType,
            DatabasePath = dataSourceDb
        };

        if (dialog.ShowDialog() != true)
            return;

        Mouse.OverrideCursor = Cursors.Wait;

        try
        {
            // The database query runs on a thread-pool thread so the UI stays responsive.
            // Execution resumes on the UI thread after the await, where the message boxes and
            // cursor are handled.
            DataTable dataTable = await Task.Run(() =>
                BuildWeekendSaveDataTable(dataSourceDb, dataSource));

            // The fresh query can come back empty even when the grid had rows, and in that case
            // nothing is saved.
            if (dataTable.Rows.Count == 0)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("A lekérdezés nem adott vissza eredményt!", "Nincs adat",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The SQL text saved with the result comes from BuildWeekendQuerySql. It describes the
            // rule and is not the exact parameterised command that produced dataTable.
            string sourceSql = BuildWeekendQuerySql(dataSource);

            SavedQueryResultService savedService = new();
            long savedId = savedService.SaveQueryResult(
                databasePath: dataSourceDb,
                name: dialog.QueryName,
                description: dialog.Description,
                dataSource: dataSource.DataSourceType,
                querySql: sourceSql,
                queryConditionsJson: null,
                resultData: dataTable,
                valueColumnName: dialog.ValueColumnName,
                groupByColumnName: dialog.GroupByColumnName,
                tags: dialog.Tags);

            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Az eredmény sikeresen mentve adatforrásként!\n\n" +
                $"Név: {dialog.QueryName}\n" +
                $"Sorok száma: {dataTable.Rows.Count:N0}\n" +
                $"Mentés ID: {savedId}",
                "Mentés sikeres",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Hiba a mentés során:\n\n{ex.Message}",
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens its own connection on the calling thread, picks a NAV or AuditXML query from the
    /// source's flags, and copies the full result into a DataTable. The connection is disposed when
    /// the method returns.
    /// </summary>
    private static DataTable BuildWeekendSaveDataTable(string databasePath, BenfordDataSource dataSource)
    {
        using DuckDB.NET.Data.DuckDBConnection connection =
            DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using DuckDB.NET.Data.DuckDBCommand command = connection.CreateCommand();

        // NAV sources are flagged only when the delivery or issue date falls on a weekend. The
        // time of day is not checked here.
        if (dataSource.IsNavHeader)
        {
            // Only these three names can be spliced into the SQL text. Any other or null
            // ValueColumnName falls back to the gross amount.
            string valueCol = dataSource.ValueColumnName is "invoice_gross_amount_huf" or "invoice_net_amount_huf" or "invoice_vat_amount_huf"
                ? dataSource.ValueColumnName
                : "invoice_gross_amount_huf";

            // A full NAV source reads the whole invoice view. Otherwise the saved-result table is
            // read, narrowed by query_result_id.
            string navSource = dataSource.IsFullNavHeader
                ? "v_nav_invoice_head"
                : "saved_query_nav_header_data";

            // Both tables are aliased to "id" in the output, so the saved result has the same
            // column name whichever table was read.
            string idColumn = dataSource.IsFullNavHeader ? "id" : "invoice_id";
            string savedFilter = dataSource.IsFullNavHeader
                ? string.Empty
                : " AND query_result_id = ?";

            // date_part('isodow', …) numbers Monday as 1 and Sunday as 7, so ">= 6" matches
            // Saturday and Sunday. Rows whose value column is 0 are excluded.
            command.CommandText =
                $"""
                SELECT {idColumn} AS id, {valueCol}
                FROM {navSource}
                WHERE {valueCol} <> 0
                  AND (
                      (delivery_date IS NOT NULL AND date_part('isodow', delivery_date) >= 6)
                      OR (issue_date IS NOT NULL AND date_part('isodow', issue_date) >= 6)
                  ){savedFilter}
                """;

            // Binds the single positional parameter for query_result_id. If SavedQueryId is null,
            // .Value throws InvalidOperationException, which the caller reports.
            if (!dataSource.IsFullNavHeader)
            {
                command.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter
                {
                    Value = dataSource.SavedQueryId!.Value
                });
            }
        }
        else
        {
            // A full AuditXML source always uses osszeg. Saved sources may use osszeg, devosszeg
            // or afaalap, and anything else falls back to osszeg.
            string valueCol = dataSource.IsFullAuditXml
                ? "osszeg"
                : dataSource.ValueColumnName is "osszeg" or "devosszeg" or "afaalap"
                    ? dataSource.ValueColumnName
                    : "osszeg";

            // As in the NAV branch, full sources read the view and saved sources read the saved
            // table filtered by query_result_id.
            string auditxmlSource = dataSource.IsFullAuditXml
                ? "v_auditxml_teljes"
                : "saved_query_auditxml_data";

            string savedFilter = dataSource.IsFullAuditXml
                ? string.Empty
                : " AND query_result_id = ?";

            // A row needs a non-null teljdatum. It is flagged if teljdatum is a weekend day, or if
            // rogzitve is on a weekend, before 08:00 or from 18:00 on. For example, Tuesday 07:45
            // (hour 7) and Tuesday 18:00 (hour 18) both match, while Tuesday 17:59 does not.
            command.CommandText =
                $"""
                SELECT bizid, {valueCol}
                FROM {auditxmlSource}
                WHERE {valueCol} <> 0
                  AND teljdatum IS NOT NULL
                  AND (
                      date_part('isodow', teljdatum) >= 6
                      OR (rogzitve IS NOT NULL AND (
                          date_part('isodow', CAST(rogzitve AS DATE)) >= 6
                          OR date_part('hour', rogzitve) < 8
                          OR date_part('hour', rogzitve) >= 18
                      ))
                  ){savedFilter}
                """;

            // Binds the query_result_id parameter for saved sources, with the same null behaviour
            // as the NAV branch.
            if (!dataSource.IsFullAuditXml)
            {
                command.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter
                {
                    Value = dataSource.SavedQueryId!.Value
                });
            }
        }

        // The result columns are taken from the reader's schema, so the table mirrors whichever
        // two columns the chosen query returned.
        DataTable dataTable = new();
        using DuckDB.NET.Data.DuckDBDataReader reader = command.ExecuteReader();
        for (int i = 0; i < reader.FieldCount; i++)
            dataTable.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
        while (reader.Read())
        {
            DataRow row = dataTable.NewRow();
            for (int i = 0; i < reader.FieldCount; i++)
                row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
            dataTable.Rows.Add(row);
        }
        return dataTable;
    }

    /// <summary>
    /// Builds readable SQL text to store with a saved result. It selects all columns and has no
    /// query_result_id condition, unlike the command run in BuildWeekendSaveDataTable.
    /// </summary>
    private static string BuildWeekendQuerySql(BenfordDataSource dataSource)
    {
        // The value column follows ValueColumnName with only a null fallback: the gross amount for
        // NAV, osszeg for AuditXML. A full AuditXML source always uses osszeg.
        string valueCol = dataSource.IsNavHeader
            ? dataSource.ValueColumnName ?? "invoice_gross_amount_huf"
            : dataSource.IsFullAuditXml ? "osszeg" : dataSource.ValueColumnName ?? "osszeg";
        // Uses the same four-way source choice as BuildWeekendSaveDataTable: view or saved table,
        // for NAV or AuditXML.
        string savedSource = dataSource.IsNavHeader
            ? dataSource.IsFullNavHeader ? "v_nav_invoice_head" : "saved_query_nav_header_data"
            : dataSource.IsFullAuditXml ? "v_auditxml_teljes" : "saved_query_auditxml_data";

        // The NAV text repeats the weekend test on delivery_date and issue_date used in the
        // executed query.
        if (dataSource.IsNavHeader)
        {
            return $"-- Hétvégi / munkaidőn kívüli tételek – NAV\n" +
                   $"SELECT * FROM {savedSource}\n" +
                   $"WHERE {valueCol} <> 0\n" +
                   $"  AND (\n" +
                   $"      (delivery_date IS NOT NULL AND date_part('isodow', delivery_date) >= 6)\n" +
                   $"      OR (issue_date IS NOT NULL AND date_part('isodow', issue_date) >= 6)\n" +
                   $"  )";
        }

        // The AuditXML text repeats the weekend and before-8/after-18 tests on teljdatum and
        // rogzitve from the executed query.
        return $"-- Hétvégi / munkaidőn kívüli tételek – AuditXML\n" +
               $"SELECT * FROM {savedSource}\n" +
               $"WHERE {valueCol} <> 0\n" +
               $"  AND teljdatum IS NOT NULL\n" +
               $"  AND (\n" +
               $"      date_part('isodow', teljdatum) >= 6\n" +
               $"      OR (rogzitve IS NOT NULL AND (\n" +
               $"          date_part('isodow', CAST(rogzitve AS DATE)) >= 6\n" +
               $"          OR date_part('hour', rogzitve) < 8\n" +
               $"          OR date_part('hour', rogzitve) >= 18\n" +
               $"      ))\n" +
               $"  )";
    }
}
