/*
 * Code-behind for a WPF user control that lists groups of duplicate ledger rows held by a view
 * model taken from the application's service container. When the control loads, it asks that view
 * model to load its data sources. Double-clicking a partner or document cell opens a detail window
 * for that value. The three export buttons go through TryGetRows, which copies the view model's
 * Rows into a list and stops with a message when there is nothing to export. ColumnMapping
 * supplies the headers, and BuildDataTable, the PDF cell loop and the CSV line array all emit the
 * same seven fields in that same order.
 */
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using QuestPDF.Elements.Table;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NortaLio.Helpers;

namespace NortaLio.Views;

    /// <summary>
    /// Duplikált tételek elemzés nézet — kódbehúzással
    /// </summary>
    public partial class DuplicateEntriesView : UserControl, IContextHelpProvider
    {
        /// <summary>
        /// Relative help path that the help button passes to DocumentationHelper.Open, exposed
        /// through IContextHelpProvider.
        /// </summary>
        public string DocumentationPath => "elemzesek/duplicate_entries/";

        /// <summary>
        /// Belső oszlopnevek → megjelenítési nevek leképezése
        /// </summary>
        private static readonly Dictionary<string, string> ColumnMapping = new()
        {
            ["Összeg (Ft)"] = "Összeg (Ft)",
            ["Dátum"] = "Dátum",
            ["T.számla"] = "T.számla",
            ["K.számla"] = "K.számla",
            ["Partner"] = "Partner",
            ["Db"] = "Db",
            ["Bizonylatok"] = "Bizonylatok",
        };

        /// <summary>
        /// Sets up the control in a fixed order: XAML first, then the process-wide QuestPDF
        /// licence, then the view model, then the load hook.
        /// </summary>
        public DuplicateEntriesView()
	    {
		    InitializeComponent();
		    // QuestPDF reads this static licence setting when a document is generated, so it has
		    // to be set before BtnExportPdf_Click can call GeneratePdf.
		    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

		    // GetRequiredService throws instead of returning null if the view model type is not
		    // registered, so the DataContext checks below only fail if something replaces
		    // DataContext later.
		    DataContext = App.Current.Services.GetRequiredService<DuplicateEntriesViewModel>();

		    // WPF raises Loaded each time the control enters a visual tree, so the data sources
		    // load again whenever the control is re-attached, not only once.
		    Loaded += async (s, e) =>
		    {
			    if (DataContext is DuplicateEntriesViewModel vm)
				    await vm.LoadDataSourcesCommand.ExecuteAsync(null);
		    };
	    }

	    /// <summary>
	    /// The null-conditional covers the case where the control is not hosted in a Window.
	    /// </summary>
	    private void BtnClose_Click(object sender, RoutedEventArgs e)
		    => Window.GetWindow(this)?.Close();


        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }

        /// <summary>
        /// Works out which column was double-clicked by hit-testing the mouse position. Only the
        /// PartnerNev and Bizonylatok binding paths lead anywhere; double-clicks on any other
        /// column are ignored.
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not DuplicateEntriesViewModel) return;

            var dataGrid = sender as DataGrid;
            // The row comes from SelectedItem, which normally already points at the clicked row
            // because the first click of the double-click selects it.
            if (dataGrid?.SelectedItem is not DuplicateEntryRow row) return;

            // Kattintás pozíciója → cella oszlop meghatározása
            var hitTest = System.Windows.Media.VisualTreeHelper.HitTest(dataGrid, e.GetPosition(dataGrid));
            // The hit test returns null when the click lands outside any visual of the grid.
            if (hitTest == null) return;

            // The hit visual is usually an element inside the cell, such as its text, so the
            // enclosing DataGridCell is looked for to reach its column.
            var cell = DataGridNavigationHelper.FindVisualParent<DataGridCell>(hitTest.VisualHit);
            // Only bound columns carry a Binding whose path can be read; template and other
            // columns stop here.
            if (cell?.Column is not DataGridBoundColumn boundColumn) return;

            // The binding path names the row property shown in the column, for example
            // "PartnerNev". It becomes an empty string when the binding is not a plain Binding,
            // and an empty string matches neither branch below.
            var propName = (boundColumn.Binding as System.Windows.Data.Binding)?.Path?.Path ?? "";
            // Both detail windows need the open company file path, so nothing opens when no
            // company file is open.
            var dbPath = AppSettings.Instance.OpenCompanyFilePath ?? "";
            if (string.IsNullOrEmpty(dbPath)) return;

            // Errors thrown while building or showing either detail window are reported in a
            // message box instead of escaping the mouse handler.
            try
            {
                if (propName == "PartnerNev")
                {
                    OpenPartnerDetails(row.PartnerKod, row.PartnerNev, dbPath);
                }
                else if (propName == "Bizonylatok")
                {
                    OpenBizonylatFilter(row.Bizonylatok, dbPath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba a részletek megjelenítése közben:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A blank partner code only produces a warning. Otherwise a non-modal partner window opens
        /// and is given the database path, the code and the display name.
        /// </summary>
        private static void OpenPartnerDetails(string partnerKod, string partnerNev, string dbPath)
        {
            if (string.IsNullOrWhiteSpace(partnerKod))
            {
                MessageBox.Show("Nincs partner azonosító a kiválasztott sorhoz.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            new PartnerDetailsWindowView(dbPath, partnerKod, partnerNev).Show();
        }

        /// <summary>
        /// Opens the query builder on the AuditXML source with one condition, bizszam In the row's
        /// Bizonylatok text passed unchanged. AutoRun asks the window to run the query at once. A
        /// blank value returns silently.
        /// </summary>
        private static void OpenBizonylatFilter(string bizonylatok, string dbPath)
        {
            if (string.IsNullOrWhiteSpace(bizonylatok)) return;

            var qbParams = new QueryBuilderParameters
            {
                DataSource = DataSourceType.AuditXML,
                Conditions =
                [
                    new QueryBuilderConditionParameter
                    {
                        FieldColumnName = "bizszam",
                        OperatorType = OperatorType.In,
                        Value = bizonylatok
                    }
                ],
                AutoRun = true
            };

            // Show rather than ShowDialog, so several query windows can stay open beside this
            // view.
            new QueryBuilderWindowView(dbPath, qbParams).Show();
        }

        /// <summary>
        /// Export gomb: megnyitja a ContextMenu-t
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // A left click does not open a button's ContextMenu by itself, so it is opened here
            // explicitly, anchored to the button and dropped below it.
            if (sender is Button btn && btn.ContextMenu != null)
            {
                // Helyezd el a ContextMenu-t a gomb alá
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        // ─────────────────────────────────────────────
        // Excel export
        // ─────────────────────────────────────────────
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // The row list is a snapshot taken by TryGetRows; vm is non-null whenever this check
            // passes.
            if (!TryGetRows(out var vm, out List<DuplicateEntryRow> rows)) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Duplikált_tételek_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "Excel export mentése",
                OverwritePrompt = false
            };
            if (dlg.ShowDialog() != true) return;

            var wnd = Window.GetWindow(this);
            // The DataTable keeps the amount as decimal and the count as int, so the Excel writer
            // receives typed values rather than the formatted strings used in the PDF.
            var dataTable = BuildDataTable(rows);
            // The title, subtitle and filter lines match the ones printed in the PDF header.
            // ColumnMapping's keys are the DataTable's column names.
            ExcelExportService.ExportDataTable(
                wnd, dataTable, dlg.FileName,
                title: "Duplikált tételek elemzés",
                subtitle: "Azonos összeg, dátum, számla és partner kombinációk",
                extraInfoLines: BuildExtraInfo(vm),
                sheetName: "Adatok",
                columnMapping: ColumnMapping);
        }

        // ─────────────────────────────────────────────
        // PDF export
        // ─────────────────────────────────────────────
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // PDF export builds the whole document with QuestPDF and writes it synchronously on
            // the UI thread, so the wait cursor stays until GeneratePdf returns.
            if (!TryGetRows(out var vm, out var rows)) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF fájl (*.pdf)|*.pdf",
                FileName = $"Duplikált_tételek_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                Title = "PDF export mentése"
            };
            if (dlg.ShowDialog() != true) return;

            // The wait cursor is cleared on both the success path and the catch path.
            Mouse.OverrideCursor = Cursors.Wait;
            var sw = Stopwatch.StartNew();
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            var appSettings = AppSettings.Instance;

            // Static local cell styles share a light bottom border and padding. NumCell aligns
            // right, CtrCell centres, and TxtCell keeps the default alignment.
            static IContainer NumCell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .PaddingVertical(3).PaddingHorizontal(3).AlignRight();
            static IContainer TxtCell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .PaddingVertical(3).PaddingHorizontal(3);
            static IContainer CtrCell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .PaddingVertical(3).PaddingHorizontal(3).AlignCenter();

            try
            {
                // The layout lambdas are run when GeneratePdf is called, so vm, rows and
                // appSettings are read at that moment.
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // A landscape page gives the seven columns more width.
                        page.Size(PageSizes.A4.Landscape()); // Fekvő — sok oszlop
                        page.Margin(30);
                        page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                        // ── Fejléc ──
                        page.Header().Column(col =>
                        {
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(tc =>
                                {
                                    tc.Item().Text("Duplikált tételek elemzés")
                                        .FontSize(18).Bold().FontColor("#B91C1C");
                                    tc.Item().PaddingTop(2).Text("Azonos összeg, dátum, számla és partner kombinációk")
                                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                                });
                                // AutoItem sizes the company block to its text and RelativeItem
                                // takes the rest, so long company names push the title column
                                // narrower.
                                row.AutoItem().PaddingLeft(20).AlignRight().Column(ic =>
                                {
                                    // Company name and tax number are printed only when company
                                    // info is loaded; the export timestamp is always printed.
                                    if (appSettings.OpenCompanyInfo != null)
                                    {
                                        ic.Item().AlignRight().Text(appSettings.OpenCompanyInfo.Cegnev)
                                            .FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                                        ic.Item().AlignRight().Text("Adószám: " + appSettings.OpenCompanyInfo.Adoszam)
                                            .FontSize(8).FontColor(Colors.Grey.Darken1);
                                    }
                                    ic.Item().AlignRight().PaddingTop(2)
                                        .Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                        .FontSize(7).FontColor(Colors.Grey.Medium);
                                });
                            });
                            // Szűrő infók
                            col.Item().PaddingTop(4).Row(row =>
                            {
                                // Each extra info line becomes its own auto-sized item, so the
                                // filter descriptions sit side by side on one line.
                                foreach (var info in BuildExtraInfo(vm))
                                    row.AutoItem().PaddingRight(16).Text(info)
                                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            col.Item().PaddingTop(6).PaddingBottom(4).LineHorizontal(1)
                                .LineColor("#B91C1C");
                        });

                        // ── Tartalom — tábla ──
                        page.Content().PaddingTop(8).Table(table =>
                        {
                            // The widths are relative and add up to 12.5, so Partner and
                            // Bizonylatok each get 3.0/12.5 = 24% of the table width and Db gets
                            // 0.8/12.5 = 6.4%.
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(1.8f);  // Összeg
                                cols.RelativeColumn(1.5f);  // Dátum
                                cols.RelativeColumn(1.2f);  // T.számla
                                cols.RelativeColumn(1.2f);  // K.számla
                                cols.RelativeColumn(3.0f);  // Partner
                                cols.RelativeColumn(0.8f);  // Db
                                cols.RelativeColumn(3.0f);  // Bizonylatok
                            });

                            // Fejléc
                            table.Header(header =>
                            {
                                // Header cells come from ColumnMapping.Values. Their number has to
                                // match the seven column definitions, or every following cell
                                // shifts position.
                                foreach (var h in ColumnMapping.Values)
                                    header.Cell().BorderBottom(2).BorderColor("#B91C1C")
                                        .PaddingVertical(5).PaddingHorizontal(3)
                                        .Text(h).SemiBold().FontSize(7);
                            });

                            // Adatsorok
                            foreach (var r in rows)
                            {
                                // QuestPDF fills cells left to right and wraps to a new row after
                                // seven cells, so these seven calls have to stay in column order.
                                table.Cell().Element(NumCell)
                                    .Text(r.OsszegFormatted).SemiBold().FontSize(7);
                                table.Cell().Element(TxtCell)
                                    .Text(r.TeljdatumFormatted).FontSize(7);
                                table.Cell().Element(TxtCell)
                                    .Text(r.Tszamla).FontSize(7);
                                table.Cell().Element(TxtCell)
                                    .Text(r.Kszamla).FontSize(7);
                                table.Cell().Element(TxtCell)
                                    .Text(r.PartnerNev).FontSize(7);
                                // The duplicate count is centred and highlighted in the report's
                                // accent colour.
                                table.Cell().Element(CtrCell)
                                    .Text(r.DupCount.ToString()).Bold().FontSize(7).FontColor("#B91C1C");
                                table.Cell().Element(TxtCell)
                                    .Text(r.Bizonylatok).FontSize(7);
                            }

                            // Összesítő sor
                            table.Cell().ColumnSpan(7)
                                .Background("#B91C1C")
                                .PaddingVertical(6).PaddingHorizontal(8)
                                .Text($"Csoportok száma: {rows.Count:N0}  •  Adatforrás: {vm.SelectedDataSource?.DisplayName ?? "–"}  •  {(vm.OnlyWithPartner ? "Csak partnerrel" : "Minden tétel")}")
                                .FontSize(9).Bold().FontColor(Colors.White);
                        });

                        // ── Lábléc ──
                        page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(6).Row(row =>
                        {
                            // The footer is split into three equal parts: app version on the left,
                            // page counter in the middle, export date on the right.
                            row.RelativeItem().AlignLeft().Text(
                                $"Business Data Wizard v{version} • Duplikált tételek elemzés")
                                .FontSize(7).FontColor(Colors.Grey.Medium);
                            row.RelativeItem().AlignCenter()
                                .Text(t =>
                                {
                                    t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Medium));
                                    // CurrentPageNumber and TotalPages are filled in by QuestPDF
                                    // for each page, for example "Oldal 2 / 5".
                                    t.Span("Oldal "); t.CurrentPageNumber();
                                    t.Span(" / "); t.TotalPages();
                                });
                            row.RelativeItem().AlignRight()
                                .Text(DateTime.Now.ToString("yyyy. MM. dd.")).FontSize(7).FontColor(Colors.Grey.Medium);
                        });
                      });
                }).GeneratePdf(dlg.FileName);

                // The elapsed time covers layout plus file writing and is reported to the user.
                sw.Stop();
                Mouse.OverrideCursor = null;
                // UseShellExecute hands the file to the operating system, which opens it in the
                // default PDF viewer.
                if (MessageBox.Show(
                    $"A PDF fájl sikeresen létrehozva!\n\nFájl: {dlg.FileName}\n" +
                    $"Exportált sorok: {rows.Count:N0}\nIdőtartam: {sw.ElapsedMilliseconds} ms\n\n" +
                    "Szeretné megnyitni a fájlt?",
                    "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any layout or write error, including a locked target file, ends here after the
                // cursor is restored.
                Mouse.OverrideCursor = null;
                MessageBox.Show("Hiba történt a PDF export során:\n\n" + ex.Message,
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ─────────────────────────────────────────────
        // CSV export
        // ─────────────────────────────────────────────
        private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
        {
            // The CSV export does not need the view model, only the row snapshot.
            if (!TryGetRows(out _, out var rows)) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
                FileName = $"Duplikált_tételek_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Title = "CSV export mentése"
            };
            if (dlg.ShowDialog() != true) return;

            Mouse.OverrideCursor = Cursors.Wait;
            var sw = Stopwatch.StartNew();

            try
            {
                // FileMode.Create truncates an existing file. FileShare.None makes the open fail
                // if another program holds the file, and that failure is caught below.
                using var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
                // Encoding.UTF8 writes a byte-order mark, which helps spreadsheet programs detect
                // UTF-8 for the accented headers.
                using var writer = new StreamWriter(fs, Encoding.UTF8);

                // Header — mapped column names
                writer.WriteLine(string.Join(";", ColumnMapping.Values));

                // Data
                foreach (var r in rows)
                {
                    // F2 formats with the current culture, so under a comma-decimal culture 1234.5
                    // becomes "1234,50". The semicolon separator keeps that comma from splitting
                    // the field. Numeric fields skip Csv because their formatting cannot produce a
                    // semicolon, quote or newline.
                    var line = new[]
                    {
                        r.Osszeg.ToString("F2"),
                        Csv(r.TeljdatumFormatted),
                        Csv(r.Tszamla),
                        Csv(r.Kszamla),
                        Csv(r.PartnerNev),
                        r.DupCount.ToString(),
                        Csv(r.Bizonylatok),
                    };
                    // Fields are joined in ColumnMapping order, so each line lines up with the
                    // header.
                    writer.WriteLine(string.Join(";", line));
                }

                // The success message reports the row count and the elapsed milliseconds.
                sw.Stop();
                Mouse.OverrideCursor = null;
                MessageBox.Show(
                    $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dlg.FileName}",
                    "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Export hiba:\n\n" + ex.Message,
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ─────────────────────────────────────────────
        // Helpers
        // ─────────────────────────────────────────────
        private bool TryGetRows(out DuplicateEntriesViewModel? vm, out List<DuplicateEntryRow> rows)
        {
            // Shared gate for the three exports. It returns false after showing a message when
            // there is no view model or no rows, and true otherwise, with vm non-null and rows
            // non-empty.
            vm = DataContext as DuplicateEntriesViewModel;
            // ToList copies Rows so the export works on a fixed set even if the view model
            // replaces its rows meanwhile. When the view model is missing, the copy is an empty
            // list.
            rows = vm?.Rows.ToList() ?? [];
            if (vm == null || rows.Count == 0)
            {
                MessageBox.Show("Nincs exportálható adat. Először futtasson le egy keresést!",
                    "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Extra info sorok az export fejléchez.
        /// </summary>
        private static List<string> BuildExtraInfo(DuplicateEntriesViewModel vm) =>
        [
            $"Adatforrás: {vm.SelectedDataSource?.DisplayName ?? "–"}",
            vm.OnlyWithPartner ? "Szűrő: csak partnerrel rendelkező tételek" : "Szűrő: minden tétel (partner nélkül is)"
        ];

        /// <summary>
        /// The column names equal ColumnMapping's keys, and the Excel export relies on that match
        /// to find display names.
        /// </summary>
        private static System.Data.DataTable BuildDataTable(IEnumerable<DuplicateEntryRow> rows)
        {
            var dt = new System.Data.DataTable();
            dt.Columns.Add("Összeg (Ft)", typeof(decimal));
            dt.Columns.Add("Dátum", typeof(string));
            dt.Columns.Add("T.számla", typeof(string));
            dt.Columns.Add("K.számla", typeof(string));
            dt.Columns.Add("Partner", typeof(string));
            dt.Columns.Add("Db", typeof(int));
            dt.Columns.Add("Bizonylatok", typeof(string));
            // Values are added positionally, so their order must follow the column definitions
            // above.
            foreach (var r in rows)
                dt.Rows.Add(r.Osszeg, r.TeljdatumFormatted, r.Tszamla,
                    r.Kszamla, r.PartnerNev, r.DupCount, r.Bizonylatok);
            return dt;
        }

        /// <summary>
        /// Quotes a text field when it contains a semicolon, newline or double quote, and doubles
        /// any inner quotes. For example, A "B";C becomes "A ""B"";C". Fields without these
        /// characters are returned unchanged.
        /// </summary>
        private static string Csv(string value)
        {
            if (value.Contains(';') || value.Contains('\n') || value.Contains('"'))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
    }
