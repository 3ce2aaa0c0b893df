/*
 * Lists groups of repeated rows from a DuckDB database, taken either from the full audit view or
 * from one saved query result, and shows summary figures for them. LoadDataSourcesAsync builds the
 * source list, which is a fixed full-view entry followed by the saved results. It selects the
 * first entry with auto-load suppressed and then runs one load. After that, changing the selected
 * source or the partner filter starts LoadDataAsync again. A version counter lets only the newest
 * load publish rows and clear the busy flag, while LoadDuplicates queries on a worker thread.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.ViewModels;

public partial class DuplicateEntriesViewModel : ObservableObject
{
    // ---- Source selection ----
    [ObservableProperty]
    private ObservableCollection<BenfordDataSource> _dataSources = new();

    [ObservableProperty]
    private BenfordDataSource? _selectedDataSource;

    /// <summary>When true, auto-load is suppressed (during initial LoadDataSourcesAsync sequence).</summary>
    private bool _suppressAutoLoad = true;

    /// <summary>Incremented on every load so only the most recent load applies its results.</summary>
    private int _loadVersion;

    /// <summary>
    /// The load is fire-and-forget because the change hook cannot await; LoadDataAsync catches its
    /// own exceptions and reports them in a dialog.
    /// </summary>
    partial void OnSelectedDataSourceChanged(BenfordDataSource? value)
    {
        if (!_suppressAutoLoad && value != null)
            _ = LoadDataAsync();
    }

    // ---- Filter ----
    [ObservableProperty]
    private bool _onlyWithPartner = true;

    partial void OnOnlyWithPartnerChanged(bool value)
    {
        if (!_suppressAutoLoad)
            _ = LoadDataAsync();
    }

    // ---- Result ----
    [ObservableProperty]
    private ObservableCollection<DuplicateEntryRow> _rows = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _queryStatistics = string.Empty;

    [ObservableProperty]
    private string _totalGroupsText = "–";

    [ObservableProperty]
    private string _affectedRowsText = "–";

    [ObservableProperty]
    private string _maxDupCountText = "–";

    [ObservableProperty]
    private string _analysisConclusion = string.Empty;

    // ---- Commands ----
    [RelayCommand]
    private async Task LoadDataSourcesAsync()
    {
        // Leaves DataSources untouched when RequireOpen reports false.
        if (!CompanyGuard.RequireOpen()) return;

        var dbPath = CompanyGuard.DatabasePath;
        var sources = new ObservableCollection<BenfordDataSource>
        {
            new() { DisplayName = "📊 Teljes AuditXML", ValueColumnName = "osszeg" }
        };

        try
        {
            // The saved-result listing runs off the UI thread; if it fails, the list keeps only
            // the full-view entry.
            var savedList = await Task.Run(() =>
            {
                var svc = new SavedQueryResultService();
                return svc.ListSavedQueryResults(dbPath, DataSourceType.AuditXML);
            });
            foreach (var info in savedList)
            {
                // Saved results without a value column fall back to osszeg. The name gets a column
                // hint only for other columns, so "devosszeg" appends " [devosszeg]".
                var targetCol = !string.IsNullOrEmpty(info.ValueColumnName)
                    ? info.ValueColumnName : "osszeg";
                var colHint = targetCol != "osszeg" ? $" [{targetCol}]" : string.Empty;
                sources.Add(new BenfordDataSource
                {
                    SavedQueryId = info.Id,
                    DisplayName = $"💾 {info.Name} ({info.RowCount:N0} sor){colHint}",
                    ValueColumnName = targetCol
                });
            }
        }
        catch { /* hibák esetén csak az alap forrás marad */ }

        DataSources = sources;
        // The flag is set around the assignment so the change hook does not start a second load;
        // the awaited call below runs the single initial load.
        _suppressAutoLoad = true;
        SelectedDataSource = sources[0];
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen()) return;
        if (SelectedDataSource == null) return;

        // Each call takes a new version number. If another load starts while this one awaits, this
        // result is dropped at the check below, and the finally block leaves IsLoading to the
        // newer call.
        var version = ++_loadVersion;
        IsLoading = true;
        try
        {
            var sw = Stopwatch.StartNew();
            var dbPath = CompanyGuard.DatabasePath;
            // Copied into locals so the worker thread uses the values as they were when the load
            // started, even if the user changes them meanwhile.
            var dataSource = SelectedDataSource;
            var onlyWithPartner = OnlyWithPartner;

            var list = await Task.Run(() =>
                LoadDuplicates(dbPath, dataSource, onlyWithPartner));

            sw.Stop();

            if (version != _loadVersion)
                return;

            Rows = new ObservableCollection<DuplicateEntryRow>(list);

            var total = list.Count;
            // The affected count adds up group sizes. For example, groups of 3 and 2 rows give 2
            // groups, 5 affected rows and a maximum of 3.
            var totalAffected = list.Sum(r => r.DupCount);
            var maxDup = list.Count > 0 ? list.Max(r => r.DupCount) : 0;

            TotalGroupsText = $"{total:N0}";
            AffectedRowsText = $"{totalAffected:N0}";
            MaxDupCountText = maxDup > 0 ? $"{maxDup}" : "–";

            AnalysisConclusion = total == 0
                ? "✅ Nem találhatók duplikált tételek"
                : $"⚠️ {total} duplikált csoport azonosítva ({totalAffected:N0} érintett tétel)";

            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    private static List<DuplicateEntryRow> LoadDuplicates(
        string databasePath,
        BenfordDataSource dataSource,
        bool onlyWithPartner)
    {
        var list = new List<DuplicateEntryRow>();

        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var cmd = conn.CreateCommand();

        // The column name is interpolated into the SQL text, so it is limited to three known
        // names, with osszeg used for anything else. The full view always uses osszeg.
        var targetCol = dataSource.IsFullAuditXml
            ? "osszeg"
            : dataSource.ValueColumnName is "osszeg"
                  or "devosszeg"
                  or "afaalap"
                  ? dataSource.ValueColumnName : "osszeg";

        var tableName = dataSource.IsFullAuditXml ? "v_auditxml_teljes" : "saved_query_auditxml_data";
        // The placeholder appears only for saved results and is bound to SavedQueryId below.
        var whereClause = dataSource.IsFullAuditXml
            ? string.Empty
            : " AND query_result_id = ?";

        var partnerClause = onlyWithPartner
            ? " AND TRIM(COALESCE(partner_nev, '')) <> ''"
            : string.Empty;

        // Rows count as duplicates when they share the value, date, tszamla, kszamla and partner
        // name, and more than one such row exists. Zero values are excluded, partner_kod takes the
        // smallest code in each group, and document numbers are joined in sorted order. The
        // largest groups come first, then larger absolute amounts, up to 500 groups.
        cmd.CommandText = $"""
            SELECT
                {targetCol} AS osszeg,
                COALESCE(CAST(teljdatum AS VARCHAR), '') AS teljdatum,
                COALESCE(tszamla, '') AS tszamla,
                COALESCE(kszamla, '') AS kszamla,
                COALESCE(partner_nev, '') AS partner_nev,
                COALESCE(MIN(partner_kod), '') AS partner_kod,
                COUNT(*) AS cnt,
                STRING_AGG(COALESCE(bizszam, ''), ', ' ORDER BY bizszam) AS bizonylatok
            FROM {tableName}
            WHERE {targetCol} <> 0{whereClause}{partnerClause}
            GROUP BY {targetCol}, teljdatum, tszamla, kszamla, partner_nev
            HAVING COUNT(*) > 1
            ORDER BY cnt DESC, ABS({targetCol}) DESC
            LIMIT 500
            """;

        // This relies on SavedQueryId being set for every saved-result source.
        if (!dataSource.IsFullAuditXml)
            cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new DuplicateEntryRow
            {
                Osszeg = reader.IsDBNull(0) ? 0m : reader.GetDecimal(0),
                TeljdatumFormatted = reader.IsDBNull(1) ? "–" : reader.GetString(1),
                Tszamla = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                Kszamla = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                PartnerNev = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                PartnerKod = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                DupCount = reader.IsDBNull(6) ? 0 : (int)reader.GetInt64(6),
                Bizonylatok = reader.IsDBNull(7) ? string.Empty : reader.GetString(7)
            });
        }

        return list;
    }
}
