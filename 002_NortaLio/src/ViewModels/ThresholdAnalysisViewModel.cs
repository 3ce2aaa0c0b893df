/*
 * Finds ledger or invoice amounts that fall just below a user-given threshold and shows them
 * together with summary texts. LoadDataSourcesAsync builds the source list from the full AuditXML
 * and NAV header views plus saved query results, selects the first entry and then starts a load.
 * LoadDataAsync validates the threshold and band inputs, runs the DuckDB query on a worker thread
 * through LoadThresholdEntries, and publishes the rows and totals. LoadThresholdEntries hands the
 * work to either the AuditXML loader or the NAV loader. The selection hook and both commands share
 * the _suppressAutoLoad flag and the _loadVersion counter, so a programmatic selection does not
 * load twice and only the newest load updates the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.ViewModels;

/// <summary>
/// Küszöbérték-közeli tételek ViewModelje — mindkét forrásra (AuditXML + NAV).
/// </summary>
public partial class ThresholdAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Starts true so that selection changes made before LoadDataSourcesAsync has filled the list
    /// do not start a load; that method clears it after setting the first selection.
    /// </summary>
    private bool _suppressAutoLoad = true;

    /// <summary>
    /// Incremented on every load so only the most recent load applies its results.
    /// </summary>
    private int _loadVersion;

    #region Properties

    /// <summary>
    /// Replaced as a whole by LoadDataSourcesAsync rather than edited in place; its first element
    /// is always the full AuditXML entry.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BenfordDataSource> _dataSources = new();

    [ObservableProperty]
    private BenfordDataSource? _selectedDataSource;

    /// <summary>
    /// Replaced with a new collection on each completed load; it holds at most 1000 rows because
    /// both queries are limited to that many.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ThresholdEntryRow> _rows = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _queryStatistics = string.Empty;

    /// <summary>
    /// The summary texts show a dash until the first successful load.
    /// </summary>
    [ObservableProperty]
    private string _totalCountText = "–";

    [ObservableProperty]
    private string _thresholdText = "–";

    [ObservableProperty]
    private string _affectedAmountText = "–";

    /// <summary>
    /// Az elemzés szöveges következtetése.
    /// </summary>
    [ObservableProperty]
    private string _analysisConclusion = string.Empty;

    /// <summary>
    /// Felhasználó által adott küszöbérték (felső határ).
    /// </summary>
    [ObservableProperty]
    private string _thresholdInput = "500000";

    /// <summary>
    /// Küszöb alatti sáv mérete százalékban.
    /// pl. 5 → [küszöb × 0,95, küszöb).
    /// </summary>
    [ObservableProperty]
    private string _proximityPctInput = "5";

    /// <summary>
    /// Generated property-change hook; when the user picks another source, the view reloads at once
    /// with the current threshold inputs.
    /// </summary>
    partial void OnSelectedDataSourceChanged(BenfordDataSource? value)
    {
        // The returned task is discarded; LoadDataAsync reports its own problems through dialogs.
        if (!_suppressAutoLoad && value is not null)
            _ = LoadDataAsync();
    }

    #endregion

    #region Commands

    /// <summary>
    /// Rebuilds the source list in a fixed order: full AuditXML, saved AuditXML results, full NAV
    /// header, then saved NAV results.
    /// </summary>
    [RelayCommand]
    private async Task LoadDataSourcesAsync()
    {
        if (!CompanyGuard.RequireOpen()) return;
        var dbPath = CompanyGuard.DatabasePath;

        var sources = new ObservableCollection<BenfordDataSource>();

        // Full-view entries carry no SavedQueryId, while the saved entries below carry their
        // result Id, which the loaders bind as query_result_id.
        sources.Add(new BenfordDataSource
        {
            SavedQueryId = null,
            DisplayName = "📊 Teljes AuditXML",
            ValueColumnName = "osszeg",
            DataSourceType = DataSourceType.AuditXML,
        });

        // A failure while listing saved results is swallowed, so the full-view entries still
        // appear and the method carries on.
        try
        {
            var auditResults = await Task.Run(() =>
                new SavedQueryResultService().ListSavedQueryResults(dbPath, DataSourceType.AuditXML));

            foreach (var r in auditResults)
            {
                // A saved result without a value column falls back to osszeg, and any other column
                // name is appended to the display name. For example, a result named Q with 1234
                // rows on afaalap shows as "💾 Q (1,234 sor) [afaalap]", with the group separator
                // taken from the current culture.
                var colName = !string.IsNullOrEmpty(r.ValueColumnName) ? r.ValueColumnName! : "osszeg";
                var suffix  = colName != "osszeg" ? $" [{colName}]" : string.Empty;

                sources.Add(new BenfordDataSource
                {
                    SavedQueryId       = r.Id,
                    DisplayName        = $"💾 {r.Name} ({r.RowCount:N0} sor){suffix}",
                    ValueColumnName    = colName,
                    DataSourceType     = DataSourceType.AuditXML,
                });
            }
        }
        catch
        {
            // Silent failure
        }

        sources.Add(new BenfordDataSource
        {
            SavedQueryId   = null,
            DisplayName    = "🧾 Teljes NAV Fejléc (bruttó HUF)",
            ValueColumnName = "invoice_gross_amount_huf",
            DataSourceType = DataSourceType.NAVHeader,
        });

        try
        {
            var navResults = await Task.Run(() =>
                new SavedQueryResultService().ListSavedQueryResults(dbPath, DataSourceType.NAVHeader));

            foreach (var r in navResults)
            {
                // Uses the same fallback and suffix rule as the AuditXML loop, with the gross HUF
                // column as the default.
                var colName = !string.IsNullOrEmpty(r.ValueColumnName) ? r.ValueColumnName! : "invoice_gross_amount_huf";
                var suffix  = colName != "invoice_gross_amount_huf" ? $" [{colName}]" : string.Empty;

                sources.Add(new BenfordDataSource
                {
                    SavedQueryId       = r.Id,
                    DisplayName        = $"💾 {r.Name} ({r.RowCount:N0} sor){suffix}",
                    ValueColumnName    = colName,
                    DataSourceType     = DataSourceType.NAVHeader,
                });
            }
        }
        catch
        {
            // Silent failure
        }

        DataSources = sources;

        // The selection is set while auto-load is suppressed, so the change hook does not start a
        // load and the explicit await below runs the only one.
        _suppressAutoLoad = true;
        SelectedDataSource = sources[0];
        _suppressAutoLoad = false;

        await LoadDataAsync();
    }

    /// <summary>
    /// Validates the inputs, runs the query off the UI thread, and applies the results only if no
    /// newer load has started in the meantime.
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen()) return;
        if (SelectedDataSource is null) return;

        // Spaces, dots and commas are stripped as digit grouping before parsing, so "500 000" and
        // "500.000" both become 500000. Zero, negative or non-numeric input shows a warning and
        // stops the load.
        if (!long.TryParse(ThresholdInput?.Replace(" ", "").Replace(".", "").Replace(",", ""), out var threshold) || threshold <= 0)
        {
            Dialog.Warning("Adjon meg egy érvényes, pozitív küszöbértéket!", "Érvénytelen érték");
            return;
        }

        // Accepts either decimal separator by turning a comma into a dot and parsing with the
        // invariant culture, so "2,5" gives 2.5. The band must be greater than 0 and at most 50
        // percent.
        if (!double.TryParse(ProximityPctInput?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var proximityPct)
            || proximityPct <= 0 || proximityPct > 50)
        {
            Dialog.Warning("A közelségi % értéke 0–50 közé essen!", "Érvénytelen érték");
            return;
        }

        // Claims a new version before any await; any later load increments it again and makes this
        // one stale.
        var version = ++_loadVersion;
        IsLoading = true;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var dbPath     = CompanyGuard.DatabasePath;
            // Captured into locals so the background query uses the values from the moment of the
            // call, not later property changes.
            var dataSource = SelectedDataSource;

            var entries = await Task.Run(
                () => LoadThresholdEntries(dbPath, dataSource, threshold, proximityPct));

            sw.Stop();

            // A stale load drops its results, so an older, slower query cannot overwrite a newer
            // one.
            if (version != _loadVersion)
                return;

            Rows = new ObservableCollection<ThresholdEntryRow>(entries);

            var totalCount       = entries.Count;
            // The totals cover only the returned rows, so with the 1000-row limit they sum the
            // largest matches rather than every match.
            var totalAffected    = entries.Sum(r => r.Osszeg);

            TotalCountText    = $"{totalCount:N0}";
            ThresholdText     = $"{threshold:N0}";
            AffectedAmountText = $"{totalAffected:N0}";

            AnalysisConclusion = totalCount == 0
                ? $"✅ Nem találhatók strukturált tételek a {threshold:N0} küszöb {proximityPct:N1}%-os sávjában"
                : $"⚠️ {totalCount} tétel a {threshold:N0} küszöbérték {proximityPct:N1}%-os közelségében (strukturálás kockázata)";

            // The elapsed time covers the whole Task.Run call, including scheduling, not only the
            // SQL execution.
            QueryStatistics = $"Küszöb: {threshold:N0} • Sáv: {proximityPct:N1}% • Lekérdezés: {sw.ElapsedMilliseconds} ms • {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            // Only the newest load clears the busy flag, so an older load that finishes first does
            // not hide the indicator while a newer one is still running.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    #endregion

    #region Data Loading

    /// <summary>
    /// Static and opens its own read-only connection on each call without touching view-model
    /// state, which lets LoadDataAsync run it inside Task.Run; it chooses the loader by
    /// IsNavHeader.
    /// </summary>
    private static List<ThresholdEntryRow> LoadThresholdEntries(
        string databasePath, BenfordDataSource dataSource, long threshold, double proximityPct)
    {
        return dataSource.IsNavHeader
            ? LoadNavThresholdEntries(databasePath, dataSource, threshold, proximityPct)
            : LoadAuditXmlThresholdEntries(databasePath, dataSource, threshold, proximityPct);
    }

    private static List<ThresholdEntryRow> LoadAuditXmlThresholdEntries(
        string databasePath, BenfordDataSource dataSource, long threshold, double proximityPct)
    {
        var results = new List<ThresholdEntryRow>();
        // Lower edge of the band: a threshold of 500000 with 5 percent gives 500000 × 0.95 =
        // 475000. The query keeps values strictly between 475000 and 500000, so both ends are
        // excluded.
        var lowerBound = threshold * (1.0 - proximityPct / 100.0);

        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var command = connection.CreateCommand();

        // Column names cannot be bound as parameters, so the name spliced into the SQL is limited
        // to osszeg, devosszeg or afaalap. The full view always uses osszeg, and any other saved
        // column falls back to osszeg.
        var columnName = dataSource.IsFullAuditXml
            ? "osszeg"
            : (dataSource.ValueColumnName == "osszeg"
                || dataSource.ValueColumnName == "devosszeg"
                || dataSource.ValueColumnName == "afaalap")
                ? dataSource.ValueColumnName
                : "osszeg";

        var viewName = dataSource.IsFullAuditXml
            ? "v_auditxml_teljes"
            : "saved_query_auditxml_data";
        // Saved results share one table and are told apart by query_result_id, which is bound as
        // the third parameter below.
        var params_clause = dataSource.IsFullAuditXml ? string.Empty : " AND query_result_id = ?";

        // Descending order with LIMIT 1000 keeps the rows closest to the threshold when more than
        // 1000 fall in the band. The value is aliased as osszeg so that both loaders read it at
        // ordinal 4.
        command.CommandText = $@"
            SELECT
                COALESCE(bizszam, '')           AS bizszam,
                COALESCE(CAST(teljdatum AS VARCHAR), '') AS teljdatum,
                COALESCE(partner_nev, '')        AS partner_nev,
                COALESCE(partner_kod, '')        AS partner_kod,
                {columnName}                       AS osszeg
            FROM {viewName}
            WHERE {columnName} > ?
              AND {columnName} < ?{params_clause}
            ORDER BY {columnName} DESC
            LIMIT 1000";

        // The parameter order must match the placeholders: lower bound, threshold as a double,
        // then the optional result id.
        command.Parameters.Add(new DuckDBParameter { Value = lowerBound });
        command.Parameters.Add(new DuckDBParameter { Value = (double)threshold });

        if (!dataSource.IsFullAuditXml)
            command.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // The ordinals follow the SELECT list; the text columns are already COALESCEd in SQL,
            // and a null amount becomes 0.
            results.Add(new ThresholdEntryRow
            {
                Bizszam           = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                TeljdatumFormatted = reader.IsDBNull(1) ? "–" : reader.GetString(1),
                PartnerNev        = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                PartnerKod        = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Osszeg            = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                Threshold         = threshold,
                IsNavSource       = false,
            });
        }
        return results;
    }

    private static List<ThresholdEntryRow> LoadNavThresholdEntries(
        string databasePath, BenfordDataSource dataSource, long threshold, double proximityPct)
    {
        var results = new List<ThresholdEntryRow>();
        // Computes the same band as the AuditXML loader.
        var lowerBound = threshold * (1.0 - proximityPct / 100.0);

        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var command = connection.CreateCommand();

        // Only the three HUF invoice amount columns can reach the SQL text; any other value falls
        // back to the gross amount.
        var columnName = dataSource.ValueColumnName == "invoice_gross_amount_huf"
            || dataSource.ValueColumnName == "invoice_net_amount_huf"
            || dataSource.ValueColumnName == "invoice_vat_amount_huf"
            ? dataSource.ValueColumnName
            : "invoice_gross_amount_huf";

        // Chooses between the full NAV header view and the shared saved-result table, which is
        // filtered by query_result_id.
        var viewName = dataSource.IsFullNavHeader
            ? "v_nav_invoice_head"
            : "saved_query_nav_header_data";
        var params_clause = dataSource.IsFullNavHeader ? string.Empty : " AND query_result_id = ?";

        command.CommandText = $@"
            SELECT
                COALESCE(invoice_number,  '')        AS invoice_number,
                COALESCE(CAST(issue_date AS VARCHAR), '') AS issue_date,
                COALESCE(supplier_name,   '')        AS supplier_name,
                COALESCE(supplier_tax_number, '')    AS supplier_tax_number,
                {columnName}                           AS osszeg
            FROM {viewName}
            WHERE {columnName} > ?
              AND {columnName} < ?{params_clause}
            ORDER BY {columnName} DESC
            LIMIT 1000";

        command.Parameters.Add(new DuckDBParameter { Value = lowerBound });
        command.Parameters.Add(new DuckDBParameter { Value = (double)threshold });

        if (!dataSource.IsFullNavHeader)
            command.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // The supplier tax number goes into PartnerAdoszam instead of PartnerKod, and
            // IsNavSource marks the row's origin.
            results.Add(new ThresholdEntryRow
            {
                Bizszam           = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                TeljdatumFormatted = reader.IsDBNull(1) ? "–" : reader.GetString(1),
                PartnerNev        = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                PartnerAdoszam    = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Osszeg            = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                Threshold         = threshold,
                IsNavSource       = true,
            });
        }
        return results;
    }

    #endregion
}
