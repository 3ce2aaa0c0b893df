/*
 * Counts how many nonzero amounts in a chosen data source are divisible by each power of ten from
 * 10 to 1,000,000, and shows these shares beside the share expected from uniformly distributed
 * digits. LoadDataSourcesAsync builds the source list from four places: the full AuditXML view,
 * saved AuditXML query results, the full NAV header view and saved NAV header results. It then
 * selects the first entry and runs LoadDataAsync. LoadDataAsync runs LoadRoundCounts on a worker
 * thread, turns the per-level counts into table rows and summary texts, and passes the two
 * percentage lists to BuildChart. A load counter, shared by each load and its finally block,
 * discards the results of any load that a newer one has overtaken.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace NortaLio.ViewModels;

/// <summary>
/// Kerek összeg elemzés: a nemnulla tételek közül hány osztható
/// 10/100/1000/10000/100 000/1 000 000-rel, összevetve a várható aránnyal.
/// </summary>
public partial class RoundNumberAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Index i here matches column i of the SQL in LoadRoundCounts and the count array it returns,
    /// so these entries must stay in ascending order and in step with that query. Each expected
    /// share is 100 / divisor, the chance that uniformly distributed trailing digits are all zero:
    /// 10 gives 10.0 and 1000 gives 0.1.
    /// </summary>
    private static readonly (long Divisor, string Label, double ExpectedPct)[] Levels =
    {
        (10L, "÷10", 10.0),
        (100L, "÷100", 1.0),
        (1000L, "÷1 000", 0.1),
        (10000L, "÷10 000", 0.01),
        (100000L, "÷100 000", 0.001),
        (1000000L, "÷1 000 000", 0.0001),
    };

    public RoundNumberAnalysisViewModel() { }

    /// <summary>
    /// Starts true so that no selection change made before the source list is built can start a
    /// load; LoadDataSourcesAsync clears it after its first selection.
    /// </summary>
    private bool _suppressAutoLoad = true;
    /// <summary>
    /// Incremented at the start of each load. A load whose captured number no longer matches is
    /// stale, so it neither publishes results nor clears IsLoading.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private ObservableCollection<BenfordDataSource> _dataSources = [];

    [ObservableProperty]
    private BenfordDataSource? _selectedDataSource;

    [ObservableProperty]
    private ObservableCollection<RoundNumberRow> _rows = [];

    [ObservableProperty]
    private string _queryStatistics = string.Empty;

    [ObservableProperty]
    private string _totalCountText = "–";

    [ObservableProperty]
    private string _roundCountText = "–";

    [ObservableProperty]
    private string _suspiciousCountText = "–";

    [ObservableProperty]
    private string _analysisConclusion = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private ISeries[] _series = Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] _xAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private Axis[] _yAxes = Array.Empty<Axis>();

    [RelayCommand]
    private async Task LoadDataSourcesAsync()
    {
        // Returns without building the list when RequireOpen reports false.
        if (!CompanyGuard.RequireOpen()) return;
        var dbPath = CompanyGuard.DatabasePath;

        // The full AuditXML entry has no SavedQueryId and is always first, so it stays available
        // and is the default selection even when both lookups below fail.
        var sources = new ObservableCollection<BenfordDataSource>
        {
            new()
            {
                SavedQueryId = null,
                DisplayName = "📊 Teljes AuditXML",
                ValueColumnName = "osszeg",
                DataSourceType = DataSourceType.AuditXML,
            },
        };

        try
        {
            var queryService = new SavedQueryResultService();
            var queryResults = await Task.Run(() =>
                queryService.ListSavedQueryResults(dbPath, DataSourceType.AuditXML));
            foreach (var result in queryResults)
            {
                // A saved result with no stored value column falls back to osszeg. A badge such as
                // " [devosszeg]" is added to the display name only when some other column is used.
                var valueColumn = !string.IsNullOrEmpty(result.ValueColumnName) ? result.ValueColumnName! : "osszeg";
                var valueColumnBadge = valueColumn != "osszeg" ? $" [{valueColumn}]" : string.Empty;
                sources.Add(new BenfordDataSource
                {
                    SavedQueryId = result.Id,
                    DisplayName = $"💾 {result.Name} ({result.RowCount:N0} sor){valueColumnBadge}",
                    ValueColumnName = valueColumn,
                    DataSourceType = DataSourceType.AuditXML,
                });
            }
        }
        catch { /* Fallback to just fullXML if query results fail */ }

        // NAV header database selections.
        sources.Add(new BenfordDataSource
        {
            SavedQueryId = null,
            DisplayName = "🧾 Teljes NAV Fejléc (bruttó HUF)",
            ValueColumnName = "invoice_gross_amount_huf",
            DataSourceType = DataSourceType.NAVHeader,
        });

        try
        {
            var queryService = new SavedQueryResultService();
            var queryResults = await Task.Run(() =>
                queryService.ListSavedQueryResults(dbPath, DataSourceType.NAVHeader));
            foreach (var result in queryResults)
            {
                var valueColumn = !string.IsNullOrEmpty(result.ValueColumnName)
                    ? result.ValueColumnName!
                    : "invoice_gross_amount_huf";
                var valueColumnBadge = valueColumn != "invoice_gross_amount_huf" ? $" [{valueColumn}]" : string.Empty;
                sources.Add(new BenfordDataSource
                {
                    SavedQueryId = result.Id,
                    DisplayName = $"💾 {result.Name} ({result.RowCount:N0} sor){valueColumnBadge}",
                    ValueColumnName = valueColumn,
                    DataSourceType = DataSourceType.NAVHeader,
                });
            }
        }
        catch { /* Fallback to just the full NAV header if query results fail */ }

        // The whole collection is replaced at once rather than filled in place, so the view
        // receives a single property-change notification for the new list.
        DataSources = sources;

        // Suppress the auto-reload while the initial selection is assigned
        // (OnSelectedDataSourceChanged would otherwise start a second load).
        _suppressAutoLoad = true;
        SelectedDataSource = sources[0];
        _suppressAutoLoad = false;

        // Awaited directly because the suppressed selection above did not start a load.
        await LoadDataAsync();
    }

    partial void OnSelectedDataSourceChanged(BenfordDataSource? value)
    {
        // The task is not awaited. LoadDataAsync catches its own exceptions, and overlapping loads
        // are resolved through _loadVersion.
        if (!_suppressAutoLoad && value != null) _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen()) return;

        if (SelectedDataSource == null)
            return;

        var version = ++_loadVersion;
        IsLoading = true;
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var dbPath = CompanyGuard.DatabasePath;
            // The selection is captured before the await, so a later selection change cannot swap
            // the source in the middle of the query.
            var dataSource = SelectedDataSource;

            // The query runs off the UI thread; the properties below are set after the await
            // resumes.
            var (counts, total) = await Task.Run(() => LoadRoundCounts(dbPath, dataSource));
            sw.Stop();

            // A newer load started while this one was querying, and its results take precedence.
            // This load returns, and the finally block leaves IsLoading for the newer load to
            // clear.
            if (version != _loadVersion)
                return;

            TotalCountText = $"{total:N0}";

            var rows = new ObservableCollection<RoundNumberRow>();
            var actualPcts = new List<double>(Levels.Length);
            var expectedPcts = new List<double>(Levels.Length);

            for (var i = 0; i < Levels.Length; i++)
            {
                var (divisor, label, expectedPct) = Levels[i];
                var count = counts[i];
                // Share of all nonzero items: for example, 250 amounts divisible by 10 out of
                // 1,000 give 25.0 against an expected 10.0. When there are no items, every share
                // is 0.
                var pct = total > 0 ? count * 100.0 / total : 0.0;
                rows.Add(new RoundNumberRow
                {
                    DivisorLabel = label,
                    DivisorValue = divisor,
                    Count = count,
                    Percentage = pct,
                    ExpectedPct = expectedPct,
                });
                actualPcts.Add(pct);
                expectedPcts.Add(expectedPct);
            }
            Rows = rows;

            // Levels are cumulative, so the ÷10 count already includes every rounder amount and
            // serves as the total of round items.
            var roundCount = counts[0];
            // The conclusion depends only on how many rows RoundNumberRow flags as suspicious; no
            // flagged rows gives the first message.
            var suspiciousCount = rows.Count(r => r.IsSuspicious);
            RoundCountText = total > 0 ? $"{roundCount:N0} ({roundCount * 100.0 / total:N1}%)" : "–";
            SuspiciousCountText = suspiciousCount.ToString();
            AnalysisConclusion = suspiciousCount == 0
                ? "✅ Nem észlelhető szignifikáns kerek összeg-koncentráció"
                : $"⚠️ {suspiciousCount} kerekítési szintnél kétszeres felülreprezentáltság tapasztalható";
            // The elapsed time covers only the database query, because the stopwatch stopped right
            // after it.
            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • Elemzett tételek: {total:N0} • {DateTime.Now:HH:mm:ss}";

            BuildChart(actualPcts, expectedPcts);
        }
        catch (Exception ex)
        {
            // Any failure in the query or in building rows is reported here, and the previously
            // displayed results are left unchanged.
            Dialog.Error("Hiba az adatok betöltése során:\n\n" + ex.Message, "Hiba");
        }
        finally
        {
            // Runs on success and failure alike; only the latest load clears the busy indicator.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    /// <summary>
    /// Szintenkénti kerek-szám darabszámok és a teljes (≠0) tételszám
    /// egy adatforrásra, egy lekérdezésben.
    /// </summary>
    private static (int[] Counts, int Total) LoadRoundCounts(string databasePath, BenfordDataSource dataSource)
    {
        // Each call opens its own read-only connection, which is disposed when the method returns,
        // so concurrent loads do not share a connection.
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var cmd = connection.CreateCommand();

        // Browse the selected source directly. Do not depend on
        // saved_query_results mapping metadata when a full source is selected.
        string valueColumn;
        string tableName;
        string filterClause = "";

        // Column names are interpolated into the SQL text, so only the listed names are accepted;
        // any other value falls back to the source's default column.
        if (dataSource.IsNavHeader)
        {
            valueColumn = dataSource.ValueColumnName is "invoice_gross_amount_huf"
                or "invoice_net_amount_huf"
                or "invoice_vat_amount_huf"
                ? dataSource.ValueColumnName
                : "invoice_gross_amount_huf";
            // Full sources read the whole view. Saved results read the shared data table, limited
            // to one query_result_id by the filter below.
            tableName = dataSource.IsFullNavHeader
                ? "v_nav_invoice_head"
                : "saved_query_nav_header_data";
            filterClause = dataSource.IsFullNavHeader
                ? string.Empty
                : " AND query_result_id = ?";
        }
        else
        {
            // For the full AuditXML view the column is always osszeg, whatever ValueColumnName
            // holds.
            valueColumn = dataSource.IsFullAuditXml
                ? "osszeg"
                : (dataSource.ValueColumnName is "osszeg" or "devosszeg" or "afaalap"
                    ? dataSource.ValueColumnName
                    : "osszeg");
            tableName = dataSource.IsFullAuditXml
                ? "v_auditxml_teljes"
                : "saved_query_auditxml_data";
            filterClause = dataSource.IsFullAuditXml
                ? string.Empty
                : " AND query_result_id = ?";
        }

        // A 0 összegek kizárása: a 0 nem "kerek szám", hanem valódi 0 összeg,
        // különálló probléma. A szintek kumulatívak (ami 100 000-rel osztható,
        // az 10 000-rel is).
        cmd.CommandText = $@"
            SELECT
                SUM(CASE WHEN ABS({valueColumn}) % 10 = 0 THEN 1 ELSE 0 END),
                SUM(CASE WHEN ABS({valueColumn}) % 100 = 0 THEN 1 ELSE 0 END),
                SUM(CASE WHEN ABS({valueColumn}) % 1000 = 0 THEN 1 ELSE 0 END),
                SUM(CASE WHEN ABS({valueColumn}) % 10000 = 0 THEN 1 ELSE 0 END),
                SUM(CASE WHEN ABS({valueColumn}) % 100000 = 0 THEN 1 ELSE 0 END),
                SUM(CASE WHEN ABS({valueColumn}) % 1000000 = 0 THEN 1 ELSE 0 END),
                COUNT(*)
            FROM {tableName}
            WHERE {valueColumn} <> 0{filterClause}";

        // The filter adds exactly one positional placeholder, so a parameter is bound only when
        // the filter is present. A saved-result source must therefore carry a SavedQueryId here.
        if (!string.IsNullOrEmpty(filterClause))
            cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

        using var reader = cmd.ExecuteReader();
        // An aggregate query normally returns one row; if none comes back, all counts and the
        // total are zero.
        if (!reader.Read()) return (new int[Levels.Length], 0);

        var counts = new int[Levels.Length];
        // SUM over no matching rows returns NULL, which is read as 0. COUNT(*) is the column right
        // after the six sums.
        for (var i = 0; i < Levels.Length; i++)
            counts[i] = reader.IsDBNull(i) ? 0 : (int)reader.GetInt64(i);

        var total = reader.IsDBNull(Levels.Length) ? 0 : (int)reader.GetInt64(Levels.Length);
        return (counts, total);
    }

    /// <summary>
    /// Both series take their values in Levels order, so bar i of each series lines up with the
    /// i-th X-axis label.
    /// </summary>
    private void BuildChart(List<double> actualPcts, List<double> expectedPcts)
    {
        // Grey bars show the expected share and orange bars the observed share for each divisor
        // level.
        Series =
        [
            new ColumnSeries<double>
            {
                Name = "Várható %",
                Values = expectedPcts,
                Fill = new SolidColorPaint(SKColor.Parse("#9CA3AF")),
                Stroke = null,
                MaxBarWidth = 45,
            },
            new ColumnSeries<double>
            {
                Name = "Tényleges %",
                Values = actualPcts,
                Fill = new SolidColorPaint(SKColor.Parse("#F97316")),
                Stroke = null,
                MaxBarWidth = 45,
            }
        ];

        XAxes =
        [
            new Axis
            {
                Labels = Levels.Select(l => l.Label).ToArray(),
                TextSize = 13,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#374151")),
            }
        ];

        YAxes =
        [
            new Axis
            {
                // The Y axis starts at zero and shows two decimals, so very small shares such as
                // 0.0001 appear as 0.00%.
                Name = "%",
                NameTextSize = 12,
                TextSize = 11,
                MinLimit = 0,
                Labeler = value => $"{value:N2}%",
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#374151")),
            }
        ];
    }
}
