/*
 * Shows the threshold-proximity analysis and lets the user drill into, export and save its
 * results. The view model is taken from the application's service container and supplies the rows
 * and inputs. Its Rows feed the drill-through windows and the Excel, PDF and CSV exports. The save
 * action does not reuse those rows: it queries the open company database again with the same
 * threshold and proximity inputs. Every database action needs
 * AppSettings.Instance.OpenCompanyFilePath to be non-empty; when it is empty, drill-through and
 * save return without any message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.ViewModels;
using System.Windows.Controls;
using DuckDB.NET.Data;
using Colors = QuestPDF.Helpers.Colors;

namespace NortaLio.Views;

/// <summary>
/// Küszöbérték közelségi elemzés nézet.
/// </summary>
public partial class ThresholdAnalysisView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Relative help path; BtnHelp_Click passes it to DocumentationHelper.Open as well.
    /// </summary>
    public string DocumentationPath => "elemzesek/threshold_analysis/";

    /// <summary>Fixed column headers for exports (order + display names).</summary>
    private static readonly Dictionary<string, string> ColumnMapping =
        new()
        {
            ["Bizonylatszám"]  = "Bizonylatszám",
            ["Dátum"]          = "Dátum",
            ["Partner"]        = "Partner",
            ["Összeg (Ft)"]    = "Összeg (Ft)",
            ["Küszöb (Ft)"]    = "Küszöb (Ft)",
            ["Eltérés (Ft)"]   = "Eltérés (Ft)",
            ["Eltérés %"]      = "Eltérés %"
        };

    /// <summary>
    /// Builds the view, resolves its view model from App.Current.Services and starts loading data
    /// sources once the control is loaded.
    /// </summary>
    public ThresholdAnalysisView()
    {
        InitializeComponent();
        // QuestPDF requires a license type to be set before any document is generated, so this
        // runs before the PDF export can be used.
        QuestPDF.Settings.License = LicenseType.Community;
        DataContext = App.Current.Services.GetRequiredService<ThresholdAnalysisViewModel>();
        // The async lambda runs on every Loaded event and awaits the view model's
        // LoadDataSourcesCommand. The data source list is therefore filled after the view appears,
        // not during construction.
        Loaded += async (s, e) =>
        {
            if (DataContext is ThresholdAnalysisViewModel vm)
                await vm.LoadDataSourcesCommand.ExecuteAsync(null);
        };
    }

    // -------------------------------------------------------------------------
    // Toolbar actions
    // -------------------------------------------------------------------------

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a window, and then nothing
        // happens.
        var window = Window.GetWindow(this);
        window?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(DocumentationPath);
    }

    // -------------------------------------------------------------------------
    // Grid double-click — detail drill-through
    // -------------------------------------------------------------------------

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // SelectedItem only identifies the row, so the handler finds the clicked column by
        // hit-testing the mouse position and walking up the visual tree to the enclosing
        // DataGridCell.
        if (DataContext is not ThresholdAnalysisViewModel)
            return;

        var grid = sender as DataGrid;
        if (grid?.SelectedItem is not ThresholdEntryRow row)
            return;

        // Determine which column was double-clicked
        var hitTest = VisualTreeHelper.HitTest(grid, e.GetPosition(grid));
        if (hitTest == null)
            return;

        // Only bound columns carry a binding path, so double-clicks on template columns or outside
        // cells are ignored.
        var cell = DataGridNavigationHelper.FindVisualParent<DataGridCell>(hitTest.VisualHit);
        if (cell?.Column is not DataGridBoundColumn col)
            return;

        // The binding path is compared with ThresholdEntryRow property names. A column bound to
        // any other property leaves every branch below unmatched, so the double-click has no
        // effect.
        var columnPath = (col.Binding as System.Windows.Data.Binding)?.Path?.Path ?? "";

        // Without an open company file there is nothing to query, and the click is ignored
        // silently.
        var settings = AppSettings.Instance;
        var dbPath = settings.OpenCompanyFilePath ?? "";
        if (string.IsNullOrEmpty(dbPath))
            return;

        // Any exception from the helpers below, including database errors and failed conversions,
        // ends up in the single error message box at the end.
        try
        {
            // NAV-sourced rows open NAV invoice windows keyed by invoice number or partner tax
            // number; other rows open the audit document and partner windows.
            if (row.IsNavSource)
            {
                // NAV source drill-through
                if (columnPath == nameof(ThresholdEntryRow.Bizszam))
                    // Open preview by invoice number directly — no extra query needed
                    new NavInvoicePreviewView(dbPath, row.Bizszam) { Owner = Window.GetWindow(this) }.Show();
                else if (columnPath == nameof(ThresholdEntryRow.PartnerNev))
                    OpenNavPartnerInvoices(row.PartnerAdoszam, row.PartnerNev, dbPath);
            }
            else
            {
                // Non-NAV rows: the Bizszam column opens the document, found through its bizid,
                // and the PartnerNev column opens the partner window keyed by PartnerKod.
                if (columnPath == nameof(ThresholdEntryRow.Bizszam))
                    OpenDocumentDetails(row.Bizszam, dbPath);
                else if (columnPath == nameof(ThresholdEntryRow.PartnerNev))
                    OpenPartnerDetails(row.PartnerKod, row.PartnerNev, dbPath);
            }
        }
        catch (Exception ex)
        {
            // The window stays usable after a failed drill-through; only the exception message is
            // shown.
            MessageBox.Show($"Hiba a részletek megjelenítése közben:\n\n{ex.Message}", "Hiba",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Resolves a Bizszam to its bizid in auditxml_bizonylatok and opens DocumentDetailsView for
    /// it. A blank Bizszam or an unmatched lookup ends with a warning instead of a window.
    /// </summary>
    private static void OpenDocumentDetails(string bizszam, string dbPath)
    {
        if (string.IsNullOrWhiteSpace(bizszam))
        {
            MessageBox.Show("Nincs bizonylatszám a kiválasztott cellában.", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A bizid of 0 stands for "not found": it remains when the query returns no row or NULL.
        int bizid = 0;
        using (var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath))
        using (var cmd = conn.CreateCommand())
        {
            // The value is bound through a positional parameter. LIMIT 1 keeps only one match when
            // several documents share a number.
            cmd.CommandText = "SELECT bizid FROM auditxml_bizonylatok WHERE bizszam = ? LIMIT 1";
            var p = cmd.CreateParameter();
            p.Value = bizszam;
            cmd.Parameters.Add(p);
            var result = cmd.ExecuteScalar();
            if (result != null && result != DBNull.Value)
                bizid = Convert.ToInt32(result);
        }

        if (bizid == 0)
        {
            MessageBox.Show($"Nem található bizonylat a(z) '{bizszam}' bizonylatszámmal.",
                            "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The window opens without an Owner, unlike the NAV preview, and is shown modeless.
        var wnd = new Views.DocumentDetailsView(dbPath, bizid);
        wnd.Show();
    }

    private static void OpenPartnerDetails(string partnerKod, string partnerNev, string dbPath)
    {
        // The partner window is keyed by PartnerKod, so a row without a code cannot be opened even
        // when it has a name.
        if (string.IsNullOrWhiteSpace(partnerKod))
        {
            MessageBox.Show("Nincs partner azonosító a kiválasztott cellában.", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var wnd = new Views.PartnerDetailsWindowView(dbPath, partnerKod, partnerNev);
        wnd.Show();
    }

    private static void OpenNavPartnerInvoices(string adoszam, string partnerNev, string dbPath)
    {
        // NAV partner lookups go by tax number, so rows without PartnerAdoszam show a warning
        // instead.
        if (string.IsNullOrWhiteSpace(adoszam))
        {
            MessageBox.Show("Nincs adószám a kiválasztott sorhoz.", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The partner is always treated as the supplier: the window filters on
        // supplier_tax_number.
        var wnd = new Views.NavPartnerInvoicesWindowView(dbPath, adoszam, partnerNev,
            partnerRoleDisplay: "Szállító",
            partnerTaxColumn: "supplier_tax_number");
        wnd.Show();
    }

    // -------------------------------------------------------------------------
    // Export menu
    // -------------------------------------------------------------------------

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's context menu directly under the button; the Excel, PDF
        // and CSV items are handled by the methods below.
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Writes the current rows to an .xlsx file through ExcelExportService, with a title, the three
    /// BuildExtraInfo lines and ColumnMapping headers.
    /// </summary>
    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
            return;

        // The default file name carries a timestamp to the second, e.g. 2024-03-05_141502.
        // OverwritePrompt is off, so the dialog itself does not ask before reusing an existing
        // file name.
        var dlg = new SaveFileDialog
        {
            Filter     = "Excel fájl (*.xlsx)|*.xlsx",
            FileName   = $"Küszöbérték_alatti_tételek_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title      = "Excel export mentése",
            OverwritePrompt = false
        };
        if (dlg.ShowDialog() != true)
            return;

        var window = Window.GetWindow(this);
        // Typed decimal columns are built first, so the amounts reach the workbook as numbers
        // rather than display strings.
        var dataTable = BuildDataTable(rows);
        ExcelExportService.ExportDataTable(
            window,
            dataTable,
            dlg.FileName,
            title: "Küszöbérték közelségi elemzés",
            subtitle: "Jóváhagyási küszöb alá strukturalt tételek",
            extraInfoLines: BuildExtraInfo(vm),
            columnMapping: ColumnMapping,
            sheetName: "Adatok");
    }

    /// <summary>
    /// Renders the rows into a landscape A4 PDF with QuestPDF: header, seven-column table, summary
    /// bar and page footer. It then offers to open the file.
    /// </summary>
    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // When TryGetRows returns true, vm is non-null; the vm! below relies on this.
        if (!TryGetRows(out var vm, out var rows))
            return;

        var dlg = new SaveFileDialog
        {
            Filter     = "PDF fájl (*.pdf)|*.pdf",
            FileName   = $"Küszöbérték_alatti_tételek_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
            Title      = "PDF export mentése"
        };
        if (dlg.ShowDialog() != true)
            return;

        // Generation runs synchronously on the UI thread, so the wait cursor is set here and
        // cleared on both the success and error paths.
        Mouse.OverrideCursor = Cursors.Wait;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The version is cut to three parts, e.g. 2.1.0; "1.0.0" is used when the assembly has no
        // version.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var appSettings = AppSettings.Instance;

        try
        {
            // The whole layout is built inside the callbacks and written to disk by GeneratePdf at
            // the end of this statement.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Relative widths sum to 13.3, so the partner column (3) gets about 22.6% of
                    // the row and the percentage column (1.2) about 9%.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                    // ── Header ──
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(tc =>
                            {
                                tc.Item().Text("Küszöbérték közelségi elemzés")
                                    .FontSize(18).Bold().FontColor("#0F766E");
                                tc.Item().PaddingTop(2).Text("Jóváhagyási küszöb alá strukturalt tételek")
                                    .FontSize(9).FontColor(Colors.Grey.Darken2);
                            });
                            row.AutoItem().PaddingLeft(20).AlignRight().Column(ic =>
                            {
                                // Company name and tax number are printed only when a company is
                                // open; the export timestamp is printed in every case.
                                if (appSettings.OpenCompanyInfo != null)
                                {
                                    ic.Item().AlignRight().Text(appSettings.OpenCompanyInfo.Cegnev ?? "")
                                        .FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                                    ic.Item().AlignRight().Text($"Adószám: {appSettings.OpenCompanyInfo.Adoszam}")
                                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                                }
                                ic.Item().AlignRight().PaddingTop(2).Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                    .FontSize(7).FontColor(Colors.Grey.Medium);
                            });
                        });
                        // Threshold, proximity band and data source are shown on one line, the
                        // same three values the Excel export receives.
                        col.Item().PaddingTop(4).Row(row =>
                        {
                            var info = BuildExtraInfo(vm);
                            foreach (var line in info)
                                row.AutoItem().PaddingRight(16).Text(line).FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                        col.Item().PaddingTop(6).PaddingBottom(4).LineHorizontal(1).LineColor("#0F766E");
                    });

                    // ── Content ──
                    page.Content().PaddingTop(8).Table(table =>
                    {
                        // The seven widths must match the seven header cells from ColumnMapping
                        // and the seven cells added per row; otherwise the cells shift into the
                        // wrong columns.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(1.5f);
                            cols.RelativeColumn(3f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.2f);
                        });

                        // Header texts are the dictionary's values, taken in enumeration order;
                        // the row cells below are written in that same order.
                        table.Header(header =>
                        {
                            foreach (var (_, dbCol) in ColumnMapping)
                                header.Cell().BorderBottom(2).BorderColor("#0F766E")
                                    .PaddingVertical(5).PaddingHorizontal(3)
                                    .Text(dbCol).FontSize(7).SemiBold();
                        });

                        // Local static helpers give text cells and right-aligned numeric cells the
                        // same border and padding.
                        static IContainer TxtCell(IContainer c) =>
                            c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                .PaddingVertical(3).PaddingHorizontal(3);

                        static IContainer NumCell(IContainer c) =>
                            c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                .PaddingVertical(3).PaddingHorizontal(3).AlignRight();

                        // Each row adds seven cells. The table wraps them into a new row after
                        // every seventh cell, so the count per row must stay at seven.
                        foreach (var row in rows)
                        {
                            table.Cell().Element(TxtCell).Text(row.Bizszam).FontSize(7);
                            table.Cell().Element(TxtCell).Text(row.TeljdatumFormatted).FontSize(7);
                            table.Cell().Element(TxtCell).Text(row.PartnerNev).FontSize(7);
                            table.Cell().Element(NumCell).Text(row.OsszegFormatted).FontSize(7);
                            // Threshold is formatted here with N0; the other amounts use the row's
                            // preformatted strings.
                            table.Cell().Element(NumCell).Text(row.Threshold.ToString("N0")).FontSize(7);
                            table.Cell().Element(NumCell).Text(row.DifferenceFormatted).FontSize(7).FontColor("#B91C1C");
                            table.Cell().Element(NumCell).Text(row.DiffPctFormatted).FontSize(7).FontColor("#B91C1C");
                        }

                        // Summary footer
                        table.Cell().ColumnSpan(7)
                            .Background("#0F766E")
                            .PaddingVertical(6)
                            .PaddingHorizontal(8)
                            .Text($"Sorok száma: {rows.Count:N0}  •  Küszöb: {vm!.ThresholdText} Ft  •  Közelség: {vm.ProximityPctInput}%")
                            .FontSize(9).Bold().FontColor(Colors.White);
                    });

                    // ── Footer ──
                    page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(6).Row(row =>
                    {
                        row.RelativeItem().AlignLeft()
                            .Text($"Business Data Wizard v{version} • Küszöbérték analízis")
                            .FontSize(7).FontColor(Colors.Grey.Medium);
                        // QuestPDF fills in the page number and total pages during layout, e.g.
                        // "Oldal 2 / 5".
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
                            .Text(DateTime.Now.ToString("yyyy. MM. dd."))
                            .FontSize(7).FontColor(Colors.Grey.Medium);
                    });
                });
            }).GeneratePdf(dlg.FileName);

            // The elapsed time covers layout and file writing only, not the save dialog.
            sw.Stop();
            Mouse.OverrideCursor = null;

            // A Yes answer opens the PDF through the shell, so the default viewer for .pdf files
            // is used.
            var result = MessageBox.Show(
                $"A PDF fájl sikeresen létrehozva!\n\n" +
                $"Fájl: {dlg.FileName}\n" +
                $"Exportált sorok: {rows.Count:N0}\n" +
                $"Időtartam: {sw.ElapsedMilliseconds} ms\n\n" +
                "Szeretné megnyitni a fájlt?",
                "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dlg.FileName,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            // The cursor is reset here as well; otherwise a failed export would leave it set to
            // wait.
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Hiba történt a PDF export során:\n\n{ex.Message}",
                            "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the rows as semicolon-separated text with a header line taken from ColumnMapping.
    /// </summary>
    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
            return;

        // This default name uses a compact timestamp (yyyyMMdd_HHmmss), unlike the Excel and PDF
        // names.
        var dlg = new SaveFileDialog
        {
            Filter     = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName   = $"Küszöbérték_alatti_tételek_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title      = "CSV export mentése"
        };
        if (dlg.ShowDialog() != true)
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // The separator is a semicolon, so the Csv helper quotes text containing it.
            const char sep = ';';
            // FileMode.Create truncates an existing file. FileShare.None keeps other processes out
            // while it is being written.
            using var stream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            // Encoding.UTF8 makes StreamWriter write a byte-order mark at the start of the new
            // file.
            using var writer = new StreamWriter(stream, Encoding.UTF8);

            writer.WriteLine(string.Join(sep, ColumnMapping.Values));

            foreach (var row in rows)
            {
                // Amounts are written with F2 from the raw decimals, e.g. 987654.5 becomes
                // 987654.50 with the current culture's decimal separator and no group separators.
                // They are not quoted, unlike the text fields.
                var values = new[]
                {
                    Csv(row.Bizszam),
                    Csv(row.TeljdatumFormatted),
                    Csv(row.PartnerNev),
                    row.Osszeg.ToString("F2"),
                    row.Threshold.ToString("F2"),
                    row.Difference.ToString("F2"),
                    Csv(row.DiffPctFormatted)
                };
                writer.WriteLine(string.Join(sep, values));
            }

            sw.Stop();
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dlg.FileName}",
                "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The message shows only the exception text; whatever was written before the failure
            // remains in the file.
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // -------------------------------------------------------------------------
    // Export helpers
    // -------------------------------------------------------------------------

    private bool TryGetRows(out ThresholdAnalysisViewModel? vm, out List<ThresholdEntryRow> rows)
    {
        // Copies the view model's rows into a list, so later changes to Rows do not affect an
        // export in progress.
        vm = DataContext as ThresholdAnalysisViewModel;
        rows = vm?.Rows.ToList() ?? [];
        // A missing view model and an empty result both produce the same "no data" message and
        // stop the export.
        if (vm == null || rows.Count == 0)
        {
            MessageBox.Show(
                "Nincs exportálható adat. Először futtasson le egy keresést!",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Provides the three context lines shared by the Excel and PDF exports; "–" stands in when no
    /// data source is selected.
    /// </summary>
    private static List<string> BuildExtraInfo(ThresholdAnalysisViewModel vm) =>
    [
        $"Küszöbérték: {vm.ThresholdText} Ft",
        $"Közelségi sáv: {vm.ProximityPctInput}%",
        $"Adatforrás: {vm.SelectedDataSource?.DisplayName ?? "–"}"
    ];

    /// <summary>Build a DataTable with "friendly" column names for Excel export.</summary>
    private static DataTable BuildDataTable(IEnumerable<ThresholdEntryRow> rows)
    {
        // Column names equal ColumnMapping's keys, which the Excel service uses to map headers.
        // Amount columns are decimal, while the date and percentage stay preformatted strings.
        var dt = new DataTable();
        dt.Columns.Add("Bizonylatszám",  typeof(string));
        dt.Columns.Add("Dátum",          typeof(string));
        dt.Columns.Add("Partner",        typeof(string));
        dt.Columns.Add("Összeg (Ft)",    typeof(decimal));
        dt.Columns.Add("Küszöb (Ft)",    typeof(decimal));
        dt.Columns.Add("Eltérés (Ft)",   typeof(decimal));
        dt.Columns.Add("Eltérés %",      typeof(string));

        foreach (var r in rows)
        {
            // Values are positional and must follow the column order above.
            dt.Rows.Add(
                r.Bizszam,
                r.TeljdatumFormatted,
                r.PartnerNev,
                r.Osszeg,
                r.Threshold,
                r.Difference,
                r.DiffPctFormatted);
        }

        return dt;
    }

    /// <summary>
    /// Quotes a field only when it contains the separator, a line feed or a double quote, and
    /// doubles inner quotes, e.g. Kft "A" becomes "Kft ""A""".
    /// </summary>
    private static string Csv(string value)
    {
        if (value.Contains(';') || value.Contains('\n') || value.Contains('"'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    // -------------------------------------------------------------------------
    // Save query result
    // -------------------------------------------------------------------------

    private async void BtnSaveResult_Click(object sender, RoutedEventArgs e)
    {
        // Saves the threshold filter's result as a reusable data source. It validates the inputs,
        // asks for name and metadata, then queries the database again off the UI thread and stores
        // the result through SavedQueryResultService.
        if (DataContext is not ThresholdAnalysisViewModel vm) return;

        // The displayed rows are only checked to be non-empty; the data that gets saved comes from
        // a new query.
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("Nincs mentendő eredmény! Először futtasson le egy keresést.",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Spaces, dots and commas are stripped before parsing, so "1 000 000" and "1.000.000" both
        // become 1000000. Zero and negative values are rejected.
        if (!long.TryParse(vm.ThresholdInput?.Replace(" ", "").Replace(".", "").Replace(",", ""), out var threshold) || threshold <= 0)
        {
            MessageBox.Show("Érvénytelen küszöbérték!", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // A comma is turned into a dot and the text is parsed with the invariant culture, so "2,5"
        // gives 2.5. Non-positive values are rejected.
        if (!double.TryParse(vm.ProximityPctInput?.Replace(",", "."), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var proximityPct) || proximityPct <= 0)
        {
            MessageBox.Show("Érvénytelen közelségi %!", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A missing data source or company file ends the save without a message.
        var dataSource = vm.SelectedDataSource;
        if (dataSource is null) return;

        var settings = AppSettings.Instance;
        var dbPath = settings.OpenCompanyFilePath ?? "";
        if (string.IsNullOrEmpty(dbPath)) return;

        // The dialog receives the data source type and database path and returns the name,
        // description, value and group-by columns and tags used below.
        var dialog = new SaveQueryResultDialog
        {
            Owner = Window.GetWindow(this),
            DataSourceType = dataSource.DataSourceType,
            DatabasePath = dbPath
        };

        if (dialog.ShowDialog() != true)
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The query runs on a thread-pool thread. The await resumes on the UI thread, so the
            // message boxes and cursor changes below happen there.
            var dbData = await Task.Run(() => BuildSaveDataTable(dbPath, dataSource, threshold, proximityPct));

            // The fresh query can return no rows even though the grid had rows; in that case
            // nothing is saved.
            if (dbData.Rows.Count == 0)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("A lekérdezés nem adott vissza eredményt!", "Nincs adat",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The stored SQL text is built separately from the executed query and records the
            // threshold and band.
            var querySql = BuildThresholdQuerySql(dataSource, threshold, proximityPct);
            var service = new SavedQueryResultService();
            // The returned id is shown to the user as the saved result's identifier.
            var id = service.SaveQueryResult(
                dbPath,
                dialog.QueryName,
                dialog.Description,
                dataSource.DataSourceType,
                querySql,
                null,
                dbData,
                dialog.ValueColumnName,
                dialog.GroupByColumnName,
                dialog.Tags);

            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Az eredmény sikeresen mentve adatforrásként!\n\n" +
                $"Név: {dialog.QueryName}\n" +
                $"Sorok száma: {dbData.Rows.Count:N0}\n" +
                $"Mentés ID: {id}",
                "Mentés sikeres", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Hiba a mentés során:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a simple DataTable of the transactions lying just below the threshold;
    /// this is what gets saved as the query result.
    /// </summary>
    private static DataTable BuildSaveDataTable(string databasePath, BenfordDataSource dataSource,
        long threshold, double proximityPct)
    {
        // The band's lower edge. For example, threshold 1,000,000 and proximity 5 give 1,000,000 ×
        // 0.95 = 950,000, and only values strictly between 950,000 and 1,000,000 are selected.
        var lowerBound = threshold * (1.0 - proximityPct / 100.0);
        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var cmd = conn.CreateCommand();

        // NAV sources select an invoice key aliased as id plus the value column. Audit sources
        // select bizid plus the value column.
        if (dataSource.IsNavHeader)
        {
            // Only the three HUF amount columns can be used; any other ValueColumnName falls back
            // to invoice_gross_amount_huf before being placed into the SQL text.
            var valueCol = dataSource.ValueColumnName == "invoice_gross_amount_huf" ||
                           dataSource.ValueColumnName == "invoice_net_amount_huf" ||
                           dataSource.ValueColumnName == "invoice_vat_amount_huf"
                ? dataSource.ValueColumnName
                : "invoice_gross_amount_huf";

            // The full NAV view keys invoices by id; saved NAV data keys them by invoice_id and is
            // restricted to one saved result.
            var table     = dataSource.IsFullNavHeader ? "v_nav_invoice_head" : "saved_query_nav_header_data";
            var keyCol    = dataSource.IsFullNavHeader ? "id" : "invoice_id";
            // For saved data the extra filter adds a third positional parameter. It must stay in
            // step with the parameter added below.
            var queryFilter = dataSource.IsFullNavHeader ? string.Empty : " AND query_result_id = ?";
            cmd.CommandText = $@"
                SELECT {keyCol} AS id, {valueCol}
                FROM {table}
                WHERE {valueCol} > ? AND {valueCol} < ?{queryFilter}";

            // Both bounds are bound as doubles, and both comparisons are strict, so a value
            // exactly at the threshold or at the lower edge is excluded.
            cmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter { Value = lowerBound });
            cmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter { Value = (double)threshold });
            // Saved sources need SavedQueryId; reading .Value throws when it is null.
            if (!dataSource.IsFullNavHeader)
                cmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter { Value = dataSource.SavedQueryId!.Value });
        }
        else
        {
            // The full audit view is always filtered on osszeg. Saved audit data may use devosszeg
            // or afaalap when the source names them; any other name falls back to osszeg.
            var allowedCols = new HashSet<string>(StringComparer.Ordinal) { "osszeg", "devosszeg", "afaalap" };
            var valueCol    = dataSource.IsFullAuditXml
                ? "osszeg"
                : (allowedCols.Contains(dataSource.ValueColumnName ?? "") ? dataSource.ValueColumnName! : "osszeg");
            var table       = dataSource.IsFullAuditXml ? "v_auditxml_teljes" : "saved_query_auditxml_data";
            var queryFilter = dataSource.IsFullAuditXml ? string.Empty : " AND query_result_id = ?";

            cmd.CommandText = $@"
                SELECT bizid, {valueCol}
                FROM {table}
                WHERE {valueCol} > ? AND {valueCol} < ?{queryFilter}";

            cmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter { Value = lowerBound });
            cmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter { Value = (double)threshold });
            if (!dataSource.IsFullAuditXml)
                cmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter { Value = dataSource.SavedQueryId!.Value });
        }

        // Columns are created from the reader's names and field types, so the table has exactly
        // the two selected columns.
        var dt = new DataTable();
        using var reader = cmd.ExecuteReader();

        for (int i = 0; i < reader.FieldCount; i++)
        {
            dt.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
        }

        while (reader.Read())
        {
            var row = dt.NewRow();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // NULLs are stored as DBNull.Value so the typed columns accept them.
                row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
            }
            dt.Rows.Add(row);
        }

        return dt;
    }

    /// <summary>
    /// A mentéskor tárolt SELECT, amely leírja a küszöb-szűrést.
    /// </summary>
    private static string BuildThresholdQuerySql(BenfordDataSource dataSource, long threshold, double proximityPct)
    {
        // Builds the SQL text stored with the saved result. Column and table follow the same
        // source flags as the executed query.
        var lowerBound = threshold * (1.0 - proximityPct / 100.0);

        // For NAV sources and saved audit sources, ValueColumnName is used as given; a default
        // applies only when it is null.
        var valueCol = dataSource.IsNavHeader
            ? (dataSource.ValueColumnName ?? "invoice_gross_amount_huf")
            : (dataSource.IsFullAuditXml ? "osszeg" : dataSource.ValueColumnName ?? "osszeg");

        var fromTable = dataSource.IsNavHeader
            ? (dataSource.IsFullNavHeader ? "v_nav_invoice_head" : "saved_query_nav_header_data")
            : (dataSource.IsFullAuditXml ? "v_auditxml_teljes" : "saved_query_auditxml_data");

        // Numbers are embedded with N0 using the current culture, so lowerBound is rounded to
        // whole units: threshold 1,000,000 and proximity 2.5 give 975,000.
        return $"-- Küszöbérték közelségi elemzés\n" +
               $"-- Küszöb: {threshold:N0} Ft | Közelségi sáv: {proximityPct:N1}%\n" +
               $"SELECT * FROM {fromTable}\n" +
               $"WHERE {valueCol} > {lowerBound:N0}\n" +
               $"  AND {valueCol} < {threshold:N0}";
    }

}
