/*
 * Finds accounting entries dated on weekends or recorded outside working hours, taken from either
 * AuditXML data or NAV invoice headers in a DuckDB database, and shows them as a grid, summary
 * counts and a day-of-week column chart. LoadDataSourcesAsync builds the list of selectable
 * sources, selects the first one and loads it; after that, each change of selection reloads
 * through OnSelectedDataSourceChanged. LoadDataAsync runs LoadWeekendEntries on a background
 * thread, which opens a read-only connection and hands off to the AuditXML or the NAV loader. Each
 * loader runs two queries: a per-weekday histogram of all dated rows and a detail list of at most
 * 1000 flagged rows. A version counter makes sure only the newest load writes its results to the
 * bound properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using SkiaSharp;

namespace NortaLio.ViewModels;

public partial class WeekendEntriesViewModel : ObservableObject
{
    /// <summary>
    /// Monday-first order matches the ISO weekday numbers 1–7 that the loaders store at index dow -
    /// 1 in dayCounts, so the chart columns line up with these labels.
    /// </summary>
    private static readonly string[] DayLabels = new[] { "Hétfő", "Kedd", "Szerda", "Csütörtök", "Péntek", "Szombat", "Vasárnap" };

    [ObservableProperty] private ObservableCollection<BenfordDataSource> _dataSources = new();
    [ObservableProperty] private BenfordDataSource? _selectedDataSource;
    [ObservableProperty] private ObservableCollection<WeekendEntryRow> _rows = new();
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _queryStatistics = string.Empty;
    [ObservableProperty] private string _weekendCountText = "–";
    [ObservableProperty] private string _outsideHoursCountText = "–";
    /// <summary>
    /// Switched to a weekend-issue caption by OnSelectedDataSourceChanged when a NAV source is
    /// selected.
    /// </summary>
    [ObservableProperty] private string _outsideHoursLabel = "MUNKAIDŐN KÍVÜLI RÖGZÍTÉS";
    [ObservableProperty] private string _totalSuspiciousText = "–";
    [ObservableProperty] private string _analysisConclusion = string.Empty;
    [ObservableProperty] private ISeries[] _series = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _xAxes = Array.Empty<Axis>();
    [ObservableProperty] private Axis[] _yAxes = Array.Empty<Axis>();

    /// <summary>
    /// Starts true so that no selection change can start a load before LoadDataSourcesAsync has
    /// filled the list; that method also sets it around its own programmatic selection.
    /// </summary>
    private bool _suppressAutoLoad = true;

    /// <summary>
    /// Incremented on every load so only the most recent load applies its results.
    /// </summary>
    private int _loadVersion;

    [RelayCommand]
    private async Task LoadDataSourcesAsync()
    {
        // When RequireOpen returns false, nothing is listed or loaded.
        if (!CompanyGuard.RequireOpen()) return;
        var dbPath = CompanyGuard.DatabasePath;

        // List order is full AuditXML, AuditXML saved results, full NAV header, NAV saved results;
        // index 0 is selected at the end.
        var sources = new ObservableCollection<BenfordDataSource>();

        // Teljes AuditXML — always first
        sources.Add(new BenfordDataSource
        {
            SavedQueryId = null,
            DisplayName = "📊 Teljes AuditXML",
            ValueColumnName = "osszeg",
            DataSourceType = DataSourceType.AuditXML
        });

        // Saved query AuditXML datasets
        try
        {
            // Listing saved results touches the database, so it runs off the UI thread.
            var queryResults = await Task.Run(() =>
            {
                var service = new SavedQueryResultService();
                return service.ListSavedQueryResults(dbPath, filterDataSource: DataSourceType.AuditXML);
            });

            foreach (var qr in queryResults)
            {
                // Saved results without a value column fall back to osszeg, and the column name is
                // shown only when it differs, e.g. "devosszeg" gives a display name ending in "
                // [devosszeg]".
                var selectedValueCol = !string.IsNullOrEmpty(qr.ValueColumnName) ? qr.ValueColumnName : "osszeg";
                var valueColSuffix = selectedValueCol != "osszeg" ? $" [{selectedValueCol}]" : string.Empty;
                sources.Add(new BenfordDataSource
                {
                    SavedQueryId = qr.Id,
                    DisplayName = $"💾 {qr.Name} ({qr.RowCount:N0} sor){valueColSuffix}",
                    ValueColumnName = selectedValueCol,
                    DataSourceType = DataSourceType.AuditXML
                });
            }
        }
        catch
        {
            // Saved queries optional — continue without them
        }

        // Teljes NAV Fejléc — always add
        sources.Add(new BenfordDataSource
        {
            SavedQueryId = null,
            DisplayName = "🧾 Teljes NAV Fejléc (bruttó HUF)",
            ValueColumnName = "invoice_gross_amount_huf",
            DataSourceType = DataSourceType.NAVHeader
        });

        // Saved query NAV Header datasets
        try
        {
            // If listing fails here, the AuditXML and full NAV entries added earlier still remain
            // in the list.
            var queryResults = await Task.Run(() =>
            {
                var service = new SavedQueryResultService();
                return service.ListSavedQueryResults(dbPath, filterDataSource: DataSourceType.NAVHeader);
            });

            foreach (var qr in queryResults)
            {
                // Same fallback rule as for AuditXML, with the gross HUF amount as the default
                // column.
                var selectedValueCol = !string.IsNullOrEmpty(qr.ValueColumnName) ? qr.ValueColumnName : "invoice_gross_amount_huf";
                var valueColSuffix = selectedValueCol != "invoice_gross_amount_huf" ? $" [{selectedValueCol}]" : string.Empty;
                sources.Add(new BenfordDataSource
                {
                    SavedQueryId = qr.Id,
                    DisplayName = $"💾 {qr.Name} ({qr.RowCount:N0} sor){valueColSuffix}",
                    ValueColumnName = selectedValueCol,
                    DataSourceType = DataSourceType.NAVHeader
                });
            }
        }
        catch
        {
            // Saved queries optional — continue without them
        }

        // Replaces the whole collection, which drops the previous selection's object.
        DataSources = sources;

        // Suppression stops OnSelectedDataSourceChanged from starting its own load, so only the
        // awaited load below runs for this selection.
        _suppressAutoLoad = true;
        SelectedDataSource = sources[0];
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen()) return;
        if (SelectedDataSource == null)
            return;

        // Each call takes a fresh version; a call whose version is no longer current after the
        // await must not touch UI state.
        var version = ++_loadVersion;
        IsLoading = true;
        try
        {
            var sw = Stopwatch.StartNew();

            var dbPath = CompanyGuard.DatabasePath;
            // Captured locally so the background work uses the source selected when the load
            // began, even if the selection changes meanwhile.
            var dataSource = SelectedDataSource;
            var (rows, dayCounts) = await Task.Run(() => LoadWeekendEntries(dbPath, dataSource));

            sw.Stop();

            // A newer load started during the await; its results win and it also owns IsLoading.
            if (version != _loadVersion)
                return;

            Rows = new ObservableCollection<WeekendEntryRow>(rows);

            // Counts are derived from the reason text, so a row can be counted in both groups.
            // Example: an AuditXML row with a Saturday teljdatum recorded on a weekday at 19:30
            // gets "Szombati teljesítés • Esti rögzítés" and adds 1 to each group but only 1 to
            // the total. The total is capped at 1000 by the queries' LIMIT.
            var weekendCount = rows.Count(r => r.Indok.Contains("teljesítés"));
            var outsideHoursCount = rows.Count(r => r.Indok.Contains("rögzítés") || r.Indok.Contains("Korai") || r.Indok.Contains("Esti") || r.Indok.Contains("kiállítás"));
            var totalToShow = rows.Count;

            WeekendCountText = $"{weekendCount:N0}";
            OutsideHoursCountText = $"{outsideHoursCount:N0}";
            TotalSuspiciousText = $"{totalToShow:N0}";

            AnalysisConclusion = totalToShow == 0
                ? "✅ Nem találhatók hétvégi vagy munkaidőn kívüli tételek"
                : $"⚠️ {totalToShow} szokatlan időpontú tétel azonosítva";

            // Elapsed time covers only the background query work, shown with the local clock time.
            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {DateTime.Now:HH:mm:ss}";

            BuildChart(dayCounts);
        }
        catch (Exception ex)
        {
            // On failure, the previous rows, counts and chart stay as they were.
            Dialog.Error("Hiba az adatok betöltése során:\n\n" + ex.Message, "Hiba");
        }
        finally
        {
            // Only the newest load clears the flag, so an older load that fails or finishes late
            // does not hide the indicator for a load still running.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    /// <summary>
    /// For NAV sources, the second counter holds weekend invoice issues instead of out-of-hours
    /// recording, hence the caption change. The reload is fire-and-forget; LoadDataAsync catches
    /// its own errors.
    /// </summary>
    partial void OnSelectedDataSourceChanged(BenfordDataSource? value)
    {
        OutsideHoursLabel = value?.IsNavHeader == true ? "HÉTVÉGI SZÁMLA KIÁLLÍTÁS" : "MUNKAIDŐN KÍVÜLI RÖGZÍTÉS";
        if (!_suppressAutoLoad && value != null)
            _ = LoadDataAsync();
    }

    // Runs on background thread — returns rows + day-of-week counts
    private static (List<WeekendEntryRow> rows, int[] dayCounts) LoadWeekendEntries(string databasePath, BenfordDataSource dataSource)
    {
        // The connection is disposed when this method returns, after the chosen loader has
        // finished reading.
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);

        return dataSource.IsNavHeader
            ? LoadWeekendEntriesNav(connection, dataSource)
            : LoadWeekendEntriesAuditXml(connection, dataSource);
    }

    /// <summary>
    /// The full view is used for the complete dataset, and the saved-results table for a saved
    /// query. The extra clause begins with " AND" so it can be appended after an existing WHERE
    /// condition, and its ? is filled with SavedQueryId.
    /// </summary>
    private static (List<WeekendEntryRow> rows, int[] dayCounts) LoadWeekendEntriesAuditXml(DuckDBConnection connection, BenfordDataSource dataSource)
    {
        var rows = new List<WeekendEntryRow>();
        var dayCounts = new int[7];

        var tableName = dataSource.IsFullAuditXml
            ? "v_auditxml_teljes"
            : "saved_query_auditxml_data";

        var whereClause = dataSource.IsFullAuditXml
            ? string.Empty
            : " AND query_result_id = ?";

        // Day-of-week distribution queries
        using (var cmd = connection.CreateCommand())
        {
            // The histogram counts every row with a teljdatum, not only flagged ones; isodow gives
            // Monday = 1 through Sunday = 7. Weekdays with no rows are absent from the result and
            // stay 0.
            cmd.CommandText = $"""
                SELECT
                    CAST(date_part('isodow', teljdatum) AS INTEGER) AS dow,
                    COUNT(*) AS cnt
                FROM {tableName}
                WHERE teljdatum IS NOT NULL{whereClause}
                GROUP BY 1
                ORDER BY 1
                """;

            // Parameters are positional and each query has exactly one ?, added only for saved
            // sources.
            if (!dataSource.IsFullAuditXml)
                cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var dow = rdr.GetInt32(0);
                // COUNT(*) comes back as a 64-bit value and is narrowed to int.
                var cnt = (int)rdr.GetInt64(1);
                // Values outside 1–7 are ignored rather than indexing past the array.
                if (dow >= 1 && dow <= 7)
                    dayCounts[dow - 1] = cnt;
            }
        }

        // Weekend + outside-hours details
        using (var cmd = connection.CreateCommand())
        {
            // Only osszeg, devosszeg or afaalap can reach the SQL text; any other name, such as
            // "foo", becomes osszeg. The full dataset always uses osszeg.
            var valueColumn = dataSource.IsFullAuditXml
                ? "osszeg"
                : dataSource.ValueColumnName is "osszeg" or "devosszeg" or "afaalap" ? dataSource.ValueColumnName : "osszeg";

            // A row qualifies with a non-zero amount and a teljdatum, plus either a weekend
            // teljdatum or a rogzitve on a weekend, before 08:00 or from 18:00. For example, 07:59
            // and 18:00 qualify but 17:59 does not. Newest teljdatum comes first.
            cmd.CommandText = $"""
                SELECT
                    COALESCE(bizszam, '') AS bizszam,
                    teljdatum,
                    rogzitve,
                    COALESCE(partner_nev, '') AS partner_nev,
                    COALESCE(partner_kod, '') AS partner_kod,
                    {valueColumn} AS osszeg
                FROM {tableName}
                WHERE {valueColumn} <> 0
                  AND teljdatum IS NOT NULL
                  AND (
                      date_part('isodow', teljdatum) >= 6
                      OR (rogzitve IS NOT NULL AND (
                          date_part('isodow', CAST(rogzitve AS DATE)) >= 6
                          OR date_part('hour', rogzitve) < 8
                          OR date_part('hour', rogzitve) >= 18
                      ))
                  ){whereClause}
                ORDER BY teljdatum DESC
                LIMIT 1000
                """;

            if (!dataSource.IsFullAuditXml)
                cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                // The SQL already coalesces these text columns, but the null checks keep the reads
                // safe against a null from the source.
                var bizszam = rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0);
                DateTime? teljdatum = rdr.IsDBNull(1) ? null : rdr.GetDateTime(1);
                DateTime? rogzitve = rdr.IsDBNull(2) ? null : rdr.GetDateTime(2);
                var partnerNev = rdr.IsDBNull(3) ? string.Empty : rdr.GetString(3);
                var partnerKod = rdr.IsDBNull(4) ? string.Empty : rdr.GetString(4);
                var osszeg = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5);

                var indokok = new List<string>();
                // Reasons are recomputed here with the same tests as the WHERE clause; .NET
                // Saturday and Sunday correspond to isodow 6 and 7.
                if (teljdatum.HasValue)
                {
                    if (teljdatum.Value.DayOfWeek == DayOfWeek.Saturday) indokok.Add("Szombati teljesítés");
                    else if (teljdatum.Value.DayOfWeek == DayOfWeek.Sunday) indokok.Add("Vasárnapi teljesítés");
                }
                // The weekend check takes precedence, so a Saturday 20:00 recording gets only
                // "Hétvégi rögzítés" and not also "Esti rögzítés".
                if (rogzitve.HasValue)
                {
                    var dow = rogzitve.Value.DayOfWeek;
                    if (dow == DayOfWeek.Sunday || dow == DayOfWeek.Saturday) indokok.Add("Hétvégi rögzítés");
                    else if (rogzitve.Value.Hour < 8) indokok.Add("Korai rögzítés");
                    else if (rogzitve.Value.Hour >= 18) indokok.Add("Esti rögzítés");
                }

                // Missing dates display as "–"; AuditXML rows carry the partner code, and
                // IsNavSource is false.
                rows.Add(new WeekendEntryRow
                {
                    Bizszam = bizszam,
                    TeljdatumFormatted = teljdatum?.ToString("yyyy-MM-dd") ?? "–",
                    RogzitveFormatted = rogzitve?.ToString("yyyy-MM-dd HH:mm") ?? "–",
                    PartnerNev = partnerNev,
                    PartnerKod = partnerKod,
                    IsNavSource = false,
                    Osszeg = osszeg,
                    Indok = string.Join(" • ", indokok)
                });
            }
        }

        return (rows, dayCounts);
    }

    /// <summary>
    /// Same two-query shape as the AuditXML loader, but on invoice delivery and issue dates, with
    /// no time-of-day test.
    /// </summary>
    private static (List<WeekendEntryRow> rows, int[] dayCounts) LoadWeekendEntriesNav(DuckDBConnection connection, BenfordDataSource dataSource)
    {
        var rows = new List<WeekendEntryRow>();
        var dayCounts = new int[7];

        var tableName = dataSource.IsFullNavHeader
            ? "v_nav_invoice_head"
            : "saved_query_nav_header_data";

        var whereClause = dataSource.IsFullNavHeader
            ? string.Empty
            : " AND query_result_id = ?";

        // Day-of-week distribution
        using (var cmd = connection.CreateCommand())
        {
            // Rows without a delivery date are binned by their issue date; rows with neither date
            // are excluded.
            cmd.CommandText = $"""
                SELECT
                    CAST(date_part('isodow', COALESCE(delivery_date, issue_date)) AS INTEGER) AS dow,
                    COUNT(*) AS cnt
                FROM {tableName}
                WHERE COALESCE(delivery_date, issue_date) IS NOT NULL{whereClause}
                GROUP BY 1
                ORDER BY 1
                """;

            if (!dataSource.IsFullNavHeader)
                cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var dow = rdr.GetInt32(0);
                var cnt = (int)rdr.GetInt64(1);
                if (dow >= 1 && dow <= 7)
                    dayCounts[dow - 1] = cnt;
            }
        }

        // Weekend NAV invoices
        {
            using var cmd = connection.CreateCommand();

            // Only the three HUF amount columns can reach the SQL text; any other value, including
            // null, falls back to the gross amount.
            var valueColumn = dataSource.ValueColumnName is
                "invoice_gross_amount_huf" or "invoice_net_amount_huf" or "invoice_vat_amount_huf"
                ? dataSource.ValueColumnName!
                : "invoice_gross_amount_huf";

            // An invoice qualifies with a non-zero amount and a delivery or issue date on Saturday
            // or Sunday. The partner name prefers the supplier, then the customer.
            cmd.CommandText = $"""
                SELECT
                    COALESCE(invoice_number, '') AS bizszam,
                    delivery_date,
                    issue_date,
                    COALESCE(supplier_name, customer_name, '') AS partner_nev,
                    COALESCE(supplier_tax_number, '') AS supplier_tax_number,
                    {valueColumn} AS osszeg
                FROM {tableName}
                WHERE {valueColumn} <> 0
                  AND (
                      (delivery_date IS NOT NULL AND date_part('isodow', delivery_date) >= 6)
                      OR (issue_date IS NOT NULL AND date_part('isodow', issue_date) >= 6)
                  ){whereClause}
                ORDER BY delivery_date DESC
                LIMIT 1000
                """;
            if (!dataSource.IsFullNavHeader)
                cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var bizszam = rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0);
                DateTime? deliveryDate = rdr.IsDBNull(1) ? null : rdr.GetDateTime(1);
                DateTime? issueDate = rdr.IsDBNull(2) ? null : rdr.GetDateTime(2);
                var partnerNev = rdr.IsDBNull(3) ? string.Empty : rdr.GetString(3);
                var supplierTax = rdr.IsDBNull(4) ? string.Empty : rdr.GetString(4);
                var osszeg = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5);

                var indokok = new List<string>();
                // Delivery and issue reasons are independent: an invoice delivered on Sunday and
                // issued on Saturday gets both "Vasárnapi teljesítés" and "Hétvégi kiállítás".
                if (deliveryDate.HasValue && deliveryDate.Value.DayOfWeek == DayOfWeek.Saturday)
                    indokok.Add("Szombati teljesítés");
                else if (deliveryDate.HasValue && deliveryDate.Value.DayOfWeek == DayOfWeek.Sunday)
                    indokok.Add("Vasárnapi teljesítés");
                if (issueDate.HasValue && (issueDate.Value.DayOfWeek == DayOfWeek.Saturday || issueDate.Value.DayOfWeek == DayOfWeek.Sunday))
                    indokok.Add("Hétvégi kiállítás");

                // For NAV rows, the recording column shows the issue date (date only), and the
                // supplier tax number goes into PartnerAdoszam instead of a partner code.
                rows.Add(new WeekendEntryRow
                {
                    Bizszam = bizszam,
                    TeljdatumFormatted = deliveryDate?.ToString("yyyy-MM-dd") ?? "–",
                    RogzitveFormatted = issueDate?.ToString("yyyy-MM-dd") ?? "–",
                    PartnerNev = partnerNev,
                    PartnerAdoszam = supplierTax,
                    IsNavSource = true,
                    Osszeg = osszeg,
                    Indok = string.Join(" • ", indokok)
                });
            }
        }

        return (rows, dayCounts);
    }

    /// <summary>
    /// Replaces the series and axis arrays rather than mutating them, so the bound chart sees a
    /// property change and redraws.
    /// </summary>
    private void BuildChart(int[] dayCounts)
    {
        Series = new ISeries[]
        {
            new ColumnSeries<double>
            {
                // Values index 0–6 follow the Monday-first order of dayCounts and DayLabels.
                Name = "Tételek naponta",
                Values = dayCounts.Select(c => (double)c).ToList(),
                Fill = new SolidColorPaint(SKColor.Parse("#6366F1")),
                Stroke = null,
                MaxBarWidth = 50
            }
        };

        XAxes = new Axis[]
        {
            new Axis
            {
                Labels = DayLabels,
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#374151")),
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                TextSize = 12
            }
        };

        YAxes = new Axis[]
        {
            new Axis
            {
                // The Y axis is fixed to start at 0, and its tick values are formatted as whole
                // numbers with group separators.
                Name = "Tételek",
                NamePaint = new SolidColorPaint(SKColor.Parse("#374151")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                TextSize = 11,
                NameTextSize = 12,
                MinLimit = 0,
                Labeler = v => $"{v:N0}"
            }
        };
    }
}
