/*
 * Shows the rows of one data source whose amount is a non-zero whole multiple of a chosen divisor,
 * and lets the user export or save them. The constructor picks the amount column and builds the
 * grid columns for the source kind. The Loaded event then runs the query on a worker thread and
 * keeps the string-typed result in _currentData, which the Excel, PDF and CSV exports all read.
 * Saving runs a second, uncapped query that keeps the database's own value types. Both executed
 * queries read either a full view or a saved-result table, and they filter the saved-result table
 * by the source's saved query id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using MenuItem = System.Windows.Controls.MenuItem;

namespace NortaLio.Views;

public partial class RoundNumberDrillDownView : Window
{
    /// <summary>
    /// Path of the DuckDB database. Each query opens it read-only, and it is also handed to
    /// double-click navigation and to the save dialog.
    /// </summary>
    private readonly string              _dbPath;
    private readonly BenfordDataSource   _dataSource;
    /// <summary>
    /// Right operand of the % test, passed as a query parameter; _divisorLabel is used only for
    /// titles and file names.
    /// </summary>
    private readonly long                _divisorValue;
    private readonly string              _divisorLabel;
    /// <summary>
    /// Comes from ResolveValueCol, so it only ever holds one of the column names listed there. It
    /// is placed directly into SQL text and grid bindings.
    /// </summary>
    private readonly string              _valueCol;
    /// <summary>
    /// Stays null until the first load succeeds. The exports and saving treat null or an empty
    /// table as nothing to do.
    /// </summary>
    private          DataTable?          _currentData;

    // ------------------------------------------------------------------ //
    //  Konstruktor                                                         //
    // ------------------------------------------------------------------ //

    public RoundNumberDrillDownView(
        string            dbPath,
        BenfordDataSource dataSource,
        long              divisorValue,
        string            divisorLabel)
    {
        // Must run before the named XAML elements such as txtTitle and dataGrid are used below.
        InitializeComponent();
        // QuestPDF needs a license type before it generates a document. This is a static,
        // process-wide setting, so opening another window only writes the same value again.
        QuestPDF.Settings.License =
            QuestPDF.Infrastructure.LicenseType.Community;

        _dbPath       = dbPath;
        _dataSource   = dataSource;
        _divisorValue = divisorValue;
        _divisorLabel = divisorLabel;
        // Resolved before SetupColumns, because the NavHeader amount column binds to this name.
        _valueCol     = ResolveValueCol(dataSource);

        Title            = $"Kerekítési szint: {divisorLabel}";
        txtTitle.Text    = $"🔵 {divisorLabel} szinthez tartozó tételek";
        txtSubtitle.Text = $"Adatforrás: {dataSource.DisplayName}";
        txtCardTitle.Text= $"📋 {divisorLabel} kerekítési szinthez tartozó tételek (max. 5 000)";

        // Columns are built in code, and the query waits for Loaded, so the window appears first
        // and fills once the background query returns.
        SetupColumns();
        Loaded += async (_, _) => await LoadDataAsync();
    }

    // ------------------------------------------------------------------ //
    //  Oszlopok felállítása adatforrás típusa szerint                     //
    // ------------------------------------------------------------------ //

    private void SetupColumns()
    {
        // Clearing first means a repeated call does not stack a second set of columns.
        dataGrid.Columns.Clear();

        // The grid shows four columns. The tax number and partner code that RunQuery also returns
        // appear only in the exports, through GetColumnMapping.
        if (_dataSource.IsNavHeader)
        {
            // NavHeader: számlaszám, dátum, szállító, összeg
            AddTextColumn("invoice_number",        "Számlaszám",     width: 200, fontFamily: "Consolas");
            AddTextColumn("issue_date",            "Dátum",          width: 95,  fontFamily: "Consolas");
            AddTextColumn("supplier_name",         "Szállító",       star: true);
            // Binds to the resolved name itself, because the NavHeader query returns the amount
            // without an alias.
            AddTextColumn(_valueCol,               "Összeg (HUF)",   width: 140, alignRight: true, bold: true, fontFamily: "Consolas");
        }
        else
        {
            // AuditXml: bizonylatszám, dátum, partner, összeg
            AddTextColumn("bizszam",          "Bizonylatszám",   width: 180, fontFamily: "Consolas");
            AddTextColumn("teljdatum",        "Dátum",           width: 95,  fontFamily: "Consolas");
            AddTextColumn("partner_nev",      "Partner",         star: true);
            // Always binds to "osszeg", whichever column was resolved, because RunQuery aliases
            // the AuditXml amount to that name.
            AddTextColumn("osszeg",           "Összeg (Ft)",     width: 130, alignRight: true, bold: true, fontFamily: "Consolas");
        }
    }

    private void AddTextColumn(
        string  path,
        string  header,
        double  width      = 0,
        bool    star       = false,
        bool    alignRight = false,
        bool    bold       = false,
        string? fontFamily = null)
    {
        // A star width takes whatever space the fixed columns leave. Every call here passes either
        // star or an explicit width, since the default width of 0 would give a zero-width column.
        var col = new DataGridTextColumn
        {
            Header  = header,
            Binding = new Binding(path),
            Width   = star
                ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : new DataGridLength(width)
        };

        // One TextBlock style carries only the requested setters. ElementStyle styles the display
        // cells, not the editing element.
        var style = new Style(typeof(TextBlock));
        if (alignRight) style.Setters.Add(
            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        if (bold) style.Setters.Add(
            new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        if (fontFamily is not null) style.Setters.Add(
            new Setter(TextBlock.FontFamilyProperty,
                       new System.Windows.Media.FontFamily(fontFamily)));
        col.ElementStyle = style;

        dataGrid.Columns.Add(col);
    }

    // ------------------------------------------------------------------ //
    //  Adatok betöltése (háttérszálon)                                    //
    // ------------------------------------------------------------------ //

    private async Task LoadDataAsync()
    {
        // Timing covers the hop to the thread pool as well as the query, and is shown in the
        // status text.
        var sw = Stopwatch.StartNew();
        try
        {
            // RunQuery does blocking DuckDB work on the thread pool. The await resumes on the UI
            // thread, so the grid assignment below runs on the dispatcher. Query errors, including
            // a missing SavedQueryId, surface here and land in the catch.
            DataTable result = await Task.Run(RunQuery);
            sw.Stop();

            _currentData = result;
            // Binding the DefaultView lets the grid sort through the view without reordering the
            // table that the exports read.
            dataGrid.ItemsSource = result.DefaultView;

            txtStats.Text = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • " +
                            $"{result.Rows.Count:N0} tétel • Dupla kattintással részletek nyithatók";
        }
        catch (Exception ex)
        {
            // On failure _currentData keeps its previous value, so the grid and the exports stay
            // unchanged.
            MessageBox.Show(
                "Hiba az adatok betöltése során:\n\n" + ex.Message,
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------------------------------------------------ //
    //  Lekérdezés végrehajtása                                            //
    // ------------------------------------------------------------------ //

    private DataTable RunQuery()
    {
        // Full sources read a whole view and need no extra filter. Saved sources read a table
        // shared by saved results, so filterCond adds a query_result_id predicate with a second
        // placeholder.
        string sourceTable, filterCond;

        if (_dataSource.IsNavHeader)
        {
            sourceTable = _dataSource.IsFullNavHeader ? "v_nav_invoice_head" : "saved_query_nav_header_data";
            filterCond  = _dataSource.IsFullNavHeader ? string.Empty : " AND query_result_id = ?";
        }
        else
        {
            sourceTable = _dataSource.IsFullAuditXml ? "v_auditxml_teljes" : "saved_query_auditxml_data";
            filterCond  = _dataSource.IsFullAuditXml ? string.Empty : " AND query_result_id = ?";
        }

        // NavHeader keeps the amount under its own column name, while AuditXml aliases it to
        // osszeg. COALESCE turns null text into '', and dates are cast to VARCHAR so they reach
        // the string table in DuckDB's text form.
        string selectCols = _dataSource.IsNavHeader
            ? $"invoice_number, CAST(issue_date AS VARCHAR) AS issue_date, COALESCE(supplier_name,'') AS supplier_name, COALESCE(supplier_tax_number,'') AS supplier_tax_number, {_valueCol}"
            : $"COALESCE(bizszam,'') AS bizszam, COALESCE(CAST(teljdatum AS VARCHAR),'') AS teljdatum, COALESCE(partner_nev,'') AS partner_nev, COALESCE(partner_kod,'') AS partner_kod, {_valueCol} AS osszeg";

        using DuckDBConnection conn = DatabaseConnectionHelper.CreateReadOnlyConnection(_dbPath);
        using DuckDBCommand    cmd  = conn.CreateCommand();
        // A row matches when its absolute amount divides evenly by the divisor.
        // For example, with divisor 1000, -25000 gives 25000 % 1000 = 0 and matches, while 25500
        // does not. Zero amounts are excluded explicitly, because 0 would match every divisor.
        cmd.CommandText = $"""
            SELECT {selectCols}
            FROM   {sourceTable}
            WHERE  {_valueCol} <> 0
              AND  ABS({_valueCol}) % ? = 0{filterCond}
            ORDER BY ABS({_valueCol}) DESC
            LIMIT 5000
            """;

        // DuckDB ? placeholders are positional. The divisor must be added first to match ABS(...)
        // % ?, and the saved id second.
        cmd.Parameters.Add(new DuckDBParameter { Value = _divisorValue });
        // A non-empty filterCond means a saved source, which must carry a SavedQueryId. Otherwise
        // .Value throws InvalidOperationException, and that exception ends in LoadDataAsync's
        // catch.
        if (!string.IsNullOrEmpty(filterCond))
            cmd.Parameters.Add(new DuckDBParameter { Value = _dataSource.SavedQueryId!.Value });

        using DuckDBDataReader rdr = cmd.ExecuteReader();
        // Rows arrive largest absolute amount first and stop at 5 000, so when there are more
        // matches the smallest are dropped. Every column is typed string, so the grid and the
        // exports print each value's ToString form.
        var dt = new DataTable();

        for (int i = 0; i < rdr.FieldCount; i++)
            dt.Columns.Add(rdr.GetName(i), typeof(string));

        while (rdr.Read())
        {
            DataRow row = dt.NewRow();
            // Database nulls, including the uncoalesced amount column, become empty strings, so no
            // DBNull reaches the grid or the exports.
            for (int i = 0; i < rdr.FieldCount; i++)
                row[i] = rdr.IsDBNull(i) ? string.Empty : rdr.GetValue(i)?.ToString() ?? string.Empty;
            dt.Rows.Add(row);
        }
        return dt;
    }

    // ------------------------------------------------------------------ //
    //  Dupla kattintás → navigáció                                        //
    // ------------------------------------------------------------------ //

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        DataGridNavigationHelper.HandleDoubleClick(dataGrid, e, _dbPath);

    // ------------------------------------------------------------------ //
    //  Export alapértelmezett gomb                                        //
    // ------------------------------------------------------------------ //

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // The pattern does nothing when the sender is not a Button or has no ContextMenu. Setting
        // PlacementTarget with Bottom opens the menu directly under the button on a normal click.
        if (sender is Button btn && btn.ContextMenu is { } menu)
        {
            menu.PlacementTarget = btn;
            menu.Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen          = true;
        }
    }

    // ------------------------------------------------------------------ //
    //  Excel export                                                        //
    // ------------------------------------------------------------------ //

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        // TryGetData shows its own message, so this handler just returns.
        if (!TryGetData(out var table)) return;

        // SafeLabel strips awkward characters from the label, and the timestamp gives each export
        // a distinct name down to the second. With OverwritePrompt off, choosing an existing file
        // asks for no confirmation.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Kerek_{SafeLabel()}_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title    = "Excel export mentése",
            OverwritePrompt = false
        };
        if (dialog.ShowDialog() != true) return;

        // Uses the same column mapping as the CSV and PDF exports, so all three formats share the
        // same column order and headers.
        ExcelExportService.ExportDataTable(
            ownerWindow:  this,
            dataTable:    table,
            filePath:     dialog.FileName,
            title:        $"Kerek számok – {_divisorLabel} szint",
            subtitle:     $"Adatforrás: {_dataSource.DisplayName}",
            extraInfoLines: BuildExtraInfo(),
            columnMapping:  GetColumnMapping(),
            sheetName:      "Adatok");
    }

    // ------------------------------------------------------------------ //
    //  PDF export                                                          //
    // ------------------------------------------------------------------ //

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetData(out var table)) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "PDF fájl (*.pdf)|*.pdf",
            FileName = $"Kerek_{SafeLabel()}_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
            Title    = "PDF export mentése"
        };
        if (dialog.ShowDialog() != true) return;

        // PDF generation runs synchronously on the UI thread. The wait cursor set here is cleared
        // on both the success path and the error path.
        Mouse.OverrideCursor = Cursors.Wait;
        var sw = Stopwatch.StartNew();

        // ToString(3) gives major.minor.build, with "1.0.0" used when the assembly carries no
        // version.
        string version = System.Reflection.Assembly.GetExecutingAssembly()
                             .GetName().Version?.ToString(3) ?? "1.0.0";
        var cfg        = AppSettings.Instance;

        // Oszlopsorrend
        var columnMapping = GetColumnMapping();
        // Turned into a list so columns can be addressed by index. The index drives the relative
        // widths below, so the widths assume GetColumnMapping's five-entry order.
        var displayCols   = columnMapping.ToList();

        // Összeg oszlop kereshető kulcs
        string amountKey  = _dataSource.IsNavHeader ? _valueCol : "osszeg";

        // Static local cell styles with the same border and padding. NumCell adds right alignment,
        // and the choice between them is made per cell below.
        static QuestPDF.Infrastructure.IContainer TxtCell(QuestPDF.Infrastructure.IContainer c) =>
            c.BorderBottom(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
             .PaddingVertical(3).PaddingHorizontal(3);

        static QuestPDF.Infrastructure.IContainer NumCell(QuestPDF.Infrastructure.IContainer c) =>
            c.BorderBottom(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
             .PaddingVertical(3).PaddingHorizontal(3).AlignRight();

        try
        {
            QuestPDF.Fluent.Document
                .Create(container =>
                {
                    container.Page(page =>
                    {
                        // A4 landscape with 30-point margins. The 8-point Arial default applies to
                        // any text that sets no size of its own.
                        page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                        page.Margin(30);
                        page.DefaultTextStyle(x =>
                            x.FontSize(8).FontFamily("Arial"));

                        // Header
                        page.Header().Column(col =>
                        {
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(tc =>
                                {
                                    tc.Item().Text($"Kerek számok – {_divisorLabel} szint")
                                        .FontSize(18).Bold().FontColor("#1D4ED8");
                                    tc.Item().PaddingTop(2)
                                        .Text($"Adatforrás: {_dataSource.DisplayName}")
                                        .FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                });
                                row.AutoItem().PaddingLeft(20).AlignRight().Column(ic =>
                                {
                                    // Company name and tax number appear only when the settings
                                    // hold OpenCompanyInfo. The export time is always shown.
                                    if (cfg.OpenCompanyInfo is { } co)
                                    {
                                        ic.Item().AlignRight().Text(co.Cegnev)
                                            .FontSize(10).Bold().FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);
                                        ic.Item().AlignRight().Text("Adószám: " + co.Adoszam)
                                            .FontSize(8).FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                                    }
                                    ic.Item().AlignRight().PaddingTop(2)
                                        .Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                        .FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                                });
                            });

                            col.Item().PaddingTop(4)
                                .Row(infoRow =>
                                {
                                    // The BuildExtraInfo lines sit side by side, 16 points apart.
                                    // Their row count comes from _currentData, which is the same
                                    // table as table here.
                                    foreach (var info in BuildExtraInfo())
                                        infoRow.AutoItem().PaddingRight(16)
                                            .Text(info).FontSize(8)
                                            .FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                });

                            col.Item().PaddingTop(6).PaddingBottom(4)
                                .LineHorizontal(1).LineColor("#1D4ED8");
                        });

                        // Tartalom – adattábla
                        page.Content().PaddingTop(8).Table(tbl =>
                        {
                            tbl.ColumnsDefinition(cols =>
                            {
                                // Relative widths by position: 2.2, 1.4, 3.0, 1.5, and 1.8 for any
                                // later column. With five columns the total is 9.9, so the name
                                // column gets 3.0/9.9, about 30% of the table width.
                                for (int i = 0; i < displayCols.Count; i++)
                                    cols.RelativeColumn(i == 0 ? 2.2f : i == 1 ? 1.4f : i == 2 ? 3.0f : i == 3 ? 1.5f : 1.8f);
                            });

                            // Fejléc
                            tbl.Header(header =>
                            {
                                // Cells placed in the table header repeat at the top of every page
                                // the table spans.
                                foreach (var kv in displayCols)
                                    header.Cell()
                                        .BorderBottom(2)
                                        .BorderColor("#1D4ED8")
                                        .PaddingVertical(5).PaddingHorizontal(3)
                                        .Text(kv.Value).SemiBold().FontSize(7);
                            });

                            // Adatsorok
                            foreach (DataRow r in table.Rows)
                            {
                                for (int c = 0; c < displayCols.Count; c++)
                                {
                                    // Cells are looked up by column name. Every mapping key exists
                                    // in the string table because RunQuery's select list produces
                                    // those names; a missing key would throw and end in the catch.
                                    string cellVal = r[displayCols[c].Key]?.ToString() ?? string.Empty;
                                    bool   isAmt   = displayCols[c].Key == amountKey;
                                    // QuestPDF fills cells row by row and starts a new row after
                                    // displayCols.Count cells, so each DataRow must emit exactly
                                    // that many.
                                    tbl.Cell()
                                        .Element(isAmt ? NumCell : TxtCell)
                                        .Text(cellVal).FontSize(7);
                                }
                            }

                            // Összesítő sor
                            tbl.Cell().ColumnSpan((uint)displayCols.Count)
                                .Background("#1D4ED8")
                                .PaddingVertical(6).PaddingHorizontal(8)
                                .Text($"Sorok száma: {table.Rows.Count:N0}  •  Kerekítési szint: {_divisorLabel}  •  {_dataSource.DisplayName}")
                                .Bold().FontSize(9).FontColor(QuestPDF.Helpers.Colors.White);
                        });

                        // Footer
                        page.Footer().BorderTop(1)
                            .BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2)
                            .PaddingTop(6).Row(row =>
                            {
                                row.RelativeItem().AlignLeft()
                                    .Text($"Business Data Wizard v{version} • Kerek számok – {_divisorLabel}")
                                    .FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                                // QuestPDF fills in the page numbers during layout, giving text
                                // such as "Oldal 3 / 7" on each page.
                                row.RelativeItem().AlignCenter().Text(t =>
                                {
                                    t.DefaultTextStyle(s => s.FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Medium));
                                    t.Span("Oldal ");
                                    t.CurrentPageNumber();
                                    t.Span(" / ");
                                    t.TotalPages();
                                });
                                row.RelativeItem().AlignRight()
                                    .Text(DateTime.Now.ToString("yyyy. MM. dd."))
                                    .FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                            });
                    });
                })
                .GeneratePdf(dialog.FileName);

            // The timer stops before the dialog, so the reported time excludes however long the
            // user takes to answer.
            sw.Stop();
            // Mouse.OverrideCursor is application-wide, so it is cleared before the prompt
            // appears.
            Mouse.OverrideCursor = null;

            var res = MessageBox.Show(
                $"A PDF fájl sikeresen létrehozva!\n\n" +
                $"Fájl: {dialog.FileName}\n" +
                $"Exportált sorok: {table.Rows.Count:N0}\n" +
                $"Időtartam: {sw.ElapsedMilliseconds} ms\n\n" +
                $"Szeretné megnyitni a fájlt?",
                "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information);

            // UseShellExecute lets the operating system open the PDF with its associated program.
            // On .NET Core this must be set explicitly, because the default there is false.
            if (res == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo
                {
                    FileName        = dialog.FileName,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            // Without this reset, a failed export would leave the application-wide wait cursor in
            // place.
            Mouse.OverrideCursor = null;
            MessageBox.Show("Hiba történt a PDF export során:\n\n" + ex.Message,
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------------------------------------------------ //
    //  CSV export                                                          //
    // ------------------------------------------------------------------ //

    private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetData(out var table)) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
            FileName = $"Kerek_{SafeLabel()}_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title    = "CSV export mentése"
        };
        if (dialog.ShowDialog() != true) return;

        // Uses the same wait-cursor handling as the PDF export: it is cleared on both the success
        // path and the error path.
        Mouse.OverrideCursor = Cursors.Wait;
        var sw = Stopwatch.StartNew();
        var columnMapping = GetColumnMapping();

        // Wraps a value in quotes when it contains the ';' separator, a newline or a quote,
        // doubling inner quotes. For example, Kft "Alfa" becomes "Kft ""Alfa""". Other values are
        // written unchanged.
        static string Csv(string value)
        {
            if (value.Contains(';') || value.Contains('\n') || value.Contains('"'))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps others from
            // opening it during the write.
            using var fs = new System.IO.FileStream(
                dialog.FileName, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None);
            // Encoding.UTF8 makes StreamWriter write a UTF-8 byte-order mark at the start of the
            // file.
            using var writer = new System.IO.StreamWriter(
                fs, System.Text.Encoding.UTF8);

            // Headers come from the mapping's values and cells from its keys. Both are read from
            // the same dictionary, so each header lines up with its column.
            writer.WriteLine(string.Join(";", columnMapping.Values));
            foreach (DataRow r in table.Rows)
            {
                var cells = columnMapping.Keys
                    .Select(k => Csv(r[k]?.ToString() ?? string.Empty));
                writer.WriteLine(string.Join(";", cells));
            }

            sw.Stop();
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Export sikeres!\n\n{table.Rows.Count:N0} sor exportálva " +
                $"{sw.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dialog.FileName}",
                "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show("Export hiba:\n\n" + ex.Message,
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------------------------------------------------ //
    //  Eredmény mentése                                                    //
    // ------------------------------------------------------------------ //

    private async void BtnSaveResult_Click(object sender, RoutedEventArgs e)
    {
        // This check only confirms that loading finished. The rows that get saved come from a
        // fresh query, not from _currentData.
        if (_currentData is null || _currentData.Rows.Count == 0)
        {
            MessageBox.Show(
                "Nincs mentendő eredmény! Várja meg az adatok betöltését.",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string dbPath = _dbPath;
        // An empty path ends the handler without a message.
        if (string.IsNullOrEmpty(dbPath)) return;

        // The dialog receives the source type and the database path. After OK it supplies the
        // name, description, value and group columns, and tags used below.
        var dialog = new SaveQueryResultDialog
        {
            Owner              = this,
            DataSourceType     = _dataSource.DataSourceType,
            DatabasePath       = dbPath
        };
        if (dialog.ShowDialog() != true) return;

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // BuildSaveDataTable has no 5 000 limit, so it can save more rows than the grid shows.
            // An empty result is reported and nothing is saved.
            DataTable saveable = await Task.Run(BuildSaveDataTable);
            if (saveable.Rows.Count == 0)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("A lekérdezés nem adott vissza eredményt!",
                    "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The SQL text is stored alongside the saved rows; it is not executed here.
            string sqlQuery  = BuildRoundNumberQuerySql();
            var    svc       = new SavedQueryResultService();
            // Returns the id of the new saved result, which the success message shows.
            long   resultId  = svc.SaveQueryResult(
                databasePath:       dbPath,
                name:               dialog.QueryName,
                description:        dialog.Description,
                dataSource:         _dataSource.DataSourceType,
                querySql:           sqlQuery,
                queryConditionsJson: null,
                resultData:         saveable,
                valueColumnName:    dialog.ValueColumnName,
                groupByColumnName:  dialog.GroupByColumnName,
                tags:               dialog.Tags);

            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Az eredmény sikeresen mentve adatforrásként!\n\n" +
                $"Név: {dialog.QueryName}\n" +
                $"Sorok száma: {saveable.Rows.Count:N0}\n" +
                $"Mentés ID: {resultId}",
                "Mentés sikeres", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show("Hiba a mentés során:\n\n" + ex.Message,
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Applies the same filter and parameter order as RunQuery but selects only an id and the
    /// amount, without LIMIT or ORDER BY, and keeps the reader's types.
    /// </summary>
    private DataTable BuildSaveDataTable()
    {
        string sourceTable, filterCond, colSelect;

        if (_dataSource.IsNavHeader)
        {
            sourceTable = _dataSource.IsFullNavHeader ? "v_nav_invoice_head" : "saved_query_nav_header_data";
            // The full NavHeader view names its key id, while the saved table names it invoice_id.
            // Aliasing both to id gives the saved rows the same column name either way.
            string idCol = _dataSource.IsFullNavHeader ? "id" : "invoice_id";
            filterCond  = _dataSource.IsFullNavHeader ? string.Empty : " AND query_result_id = ?";
            colSelect   = $"{idCol} AS id, {_valueCol}";
        }
        else
        {
            sourceTable = _dataSource.IsFullAuditXml ? "v_auditxml_teljes" : "saved_query_auditxml_data";
            filterCond  = _dataSource.IsFullAuditXml ? string.Empty : " AND query_result_id = ?";
            // AuditXml saves the document id and the amount, aliased to osszeg whichever column
            // was resolved.
            colSelect   = $"bizid, {_valueCol} AS osszeg";
        }

        using DuckDBConnection conn = DatabaseConnectionHelper.CreateReadOnlyConnection(_dbPath);
        using DuckDBCommand    cmd  = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT {colSelect}
            FROM   {sourceTable}
            WHERE  {_valueCol} <> 0
              AND  ABS({_valueCol}) % ? = 0{filterCond}
            """;
        cmd.Parameters.Add(new DuckDBParameter { Value = _divisorValue });
        if (!string.IsNullOrEmpty(filterCond))
            cmd.Parameters.Add(new DuckDBParameter { Value = _dataSource.SavedQueryId!.Value });

        using DuckDBDataReader rdr = cmd.ExecuteReader();
        var dt = new DataTable();
        // GetFieldType keeps the reader's own CLR types instead of strings. Nulls are stored as
        // DBNull.Value, which typed columns accept.
        for (int i = 0; i < rdr.FieldCount; i++)
            dt.Columns.Add(rdr.GetName(i), rdr.GetFieldType(i));

        while (rdr.Read())
        {
            DataRow row = dt.NewRow();
            for (int i = 0; i < rdr.FieldCount; i++)
                row[i] = rdr.IsDBNull(i) ? DBNull.Value : rdr.GetValue(i);
            dt.Rows.Add(row);
        }
        return dt;
    }

    /// <summary>
    /// Builds a readable SQL text with comment lines and the divisor written as a literal. For
    /// example, divisor 1000 on column osszeg yields "AND ABS(osszeg) % 1000 = 0".
    /// </summary>
    private string BuildRoundNumberQuerySql()
    {
        string srcTable = _dataSource.IsNavHeader
            ? (_dataSource.IsFullNavHeader ? "v_nav_invoice_head" : "saved_query_nav_header_data")
            : (_dataSource.IsFullAuditXml  ? "v_auditxml_teljes"  : "saved_query_auditxml_data");

        return
            $"-- Kerek számok elemzés – {_divisorLabel} szint\n" +
            $"-- Adatforrás: {_dataSource.DisplayName}\n" +
            $"SELECT * FROM {srcTable}\n" +
            $"WHERE {_valueCol} <> 0\n" +
            $"  AND ABS({_valueCol}) % {_divisorValue} = 0";
    }

    // ------------------------------------------------------------------ //
    //  Segédmetódusok                                                      //
    // ------------------------------------------------------------------ //

    private bool TryGetData([NotNullWhen(true)] out DataTable? table)
    {
        // NotNullWhen(true) lets callers use table without a null check after a true return. On
        // false, the user has already been told why.
        table = _currentData;
        if (table is null || table.Rows.Count == 0)
        {
            MessageBox.Show(
                "Nincs exportálható adat. Várja meg az adatok betöltését!",
                "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    /// <summary>
    /// When _currentData is null, the interpolated count is null and prints as empty text, so the
    /// last line ends after the colon.
    /// </summary>
    private List<string> BuildExtraInfo() =>
    [
        $"Kerekítési szint: {_divisorLabel}",
        $"Adatforrás: {_dataSource.DisplayName}",
        $"Tételek száma: {_currentData?.Rows.Count:N0}"
    ];

    /// <summary>
    /// Keys must equal the string table's column names: _valueCol for NavHeader, because RunQuery
    /// does not alias it, and osszeg for AuditXml. The order of the five entries drives the CSV
    /// columns and the PDF widths.
    /// </summary>
    private Dictionary<string, string> GetColumnMapping()
    {
        if (_dataSource.IsNavHeader)
            return new Dictionary<string, string>
            {
                ["invoice_number"]    = "Számlaszám",
                ["issue_date"]        = "Dátum",
                ["supplier_name"]     = "Szállító",
                ["supplier_tax_number"] = "Adószám",
                [_valueCol]           = "Összeg (HUF)"
            };
        return new Dictionary<string, string>
        {
            ["bizszam"]     = "Bizonylatszám",
            ["teljdatum"]   = "Dátum",
            ["partner_nev"] = "Partner",
            ["partner_kod"] = "Partner kód",
            ["osszeg"]      = "Összeg (Ft)"
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Removes "÷" and "/" and turns spaces into underscores. For example, "÷ 1 000" becomes
    /// "_1_000", giving file names that start with "Kerek__1_000_".
    /// </summary>
    private string SafeLabel() =>
        _divisorLabel.Replace("÷", "").Replace(" ", "_").Replace("/", "");

    /// <summary>
    /// For NavHeader, a requested net or VAT column is kept and anything else, including null,
    /// falls back to gross. A full AuditXml source always uses osszeg, even when "afaalap" was
    /// requested. A saved AuditXml source keeps osszeg, devosszeg or afaalap.
    /// </summary>
    private static string ResolveValueCol(BenfordDataSource ds)
    {
        if (ds.IsNavHeader)
            return ds.ValueColumnName is
                "invoice_gross_amount_huf" or
                "invoice_net_amount_huf"   or
                "invoice_vat_amount_huf"
                    ? ds.ValueColumnName
                    : "invoice_gross_amount_huf";
        return ds.IsFullAuditXml ? "osszeg"
             : ds.ValueColumnName is "osszeg" or "devosszeg" or "afaalap"
             ? ds.ValueColumnName : "osszeg";
    }
}
