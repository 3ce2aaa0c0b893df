/*
 * Finds ledger rows in the open company's DuckDB database whose kszamla starts with 5 or 8, or
 * whose tszamla starts with 9, and shows them with summary counts. InitializeAsync loads the
 * journal list and sets a default date range from the company year while auto-reload is off, then
 * runs one load. After that, changing either date reloads automatically. LoadDataAsync copies the
 * filters, runs LoadInvalidEntries on a background thread, and uses a version counter so that only
 * the newest load writes its results.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.ViewModels;

public partial class OppositeSignEntriesViewModel : ObservableObject
{
    /// <summary>
    /// Starts true so that setting dates during initialization does not start loads early;
    /// InitializeAsync clears it once the filters are in place.
    /// </summary>
    private bool _suppressAutoLoad = true;

    /// <summary>
    /// Incremented on every load so only the most recent load applies its results.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private ObservableCollection<OppositeSignEntryRow> _rows = new();

    [ObservableProperty]
    private string _queryStatistics = string.Empty;

    [ObservableProperty]
    private string _credit58CountText = "–";

    [ObservableProperty]
    private string _debit9CountText = "–";

    [ObservableProperty]
    private string _totalCountText = "–";

    [ObservableProperty]
    private string _totalAmountText = "–";

    [ObservableProperty]
    private string _analysisConclusion = string.Empty;

    [ObservableProperty]
    private DateTime? _fromDate;

    [ObservableProperty]
    private DateTime? _toDate;

    /// <summary>
    /// Replaced as a whole by LoadAuditJournalsAsync, and every item starts selected.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<NaploItem> _naplok = new();

    [ObservableProperty]
    private string _selectedNaplokText = "Mind";

    partial void OnFromDateChanged(DateTime? value)
    {
        // The returned task is discarded; LoadDataAsync catches and reports its own errors.
        if (!_suppressAutoLoad)
        {
            _ = LoadDataAsync();
        }
    }

    partial void OnToDateChanged(DateTime? value)
    {
        if (!_suppressAutoLoad)
        {
            _ = LoadDataAsync();
        }
    }

    /// <summary>
    /// For example, 3 of 5 journals selected gives "3 / 5 napló"; an empty journal list gives "–".
    /// </summary>
    public void UpdateSelectedNaplokText()
    {
        if (Naplok.Count == 0)
        {
            SelectedNaplokText = "–";
            return;
        }

        var selectedCount = Naplok.Count(n => n.IsSelected);
        if (selectedCount == Naplok.Count)
        {
            SelectedNaplokText = "Mind";
        }
        else if (selectedCount == 0)
        {
            SelectedNaplokText = "Nincs kiválasztva";
        }
        else
        {
            SelectedNaplokText = $"{selectedCount} / {Naplok.Count} napló";
        }
    }

    public List<int>? GetSelectedNaploCodes()
    {
        // Null means no journal filter, either because no journals are loaded or because all are
        // selected. An empty list means none are selected, which BuildJournalFilterClause turns
        // into a clause that matches nothing.
        if (Naplok.Count == 0 || Naplok.All(n => n.IsSelected))
            return null;

        return Naplok.Where(n => n.IsSelected).Select(n => n.Kod).ToList();
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        // Keeps the FromDate and ToDate assignments below from each starting a separate load.
        _suppressAutoLoad = true;
        await LoadAuditJournalsAsync();

        // For example, year 2023 gives 2023-01-01 to 2023-12-31; if no year resolves, the dates
        // keep their current values.
        if (TryResolveOpenCompanyYear(out var year))
        {
            FromDate = new DateTime(year, 1, 1);
            ToDate = new DateTime(year, 12, 31);
        }

        _suppressAutoLoad = false;

        await LoadDataAsync();
    }

    private async Task LoadAuditJournalsAsync()
    {
        // With no open company, Naplok is left as it was.
        if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
        {
            return;
        }

        var dbPath = CompanyGuard.DatabasePath;

        List<NaploItem> naploItems;
        // Any query failure leaves the list empty, and GetSelectedNaploCodes then applies no
        // journal filter.
        try
        {
            naploItems = await Task.Run(() =>
            {
                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT kod, nev FROM auditxml_naplok ORDER BY kod";
                var items = new List<NaploItem>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    items.Add(new NaploItem
                    {
                        Kod = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        Nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        IsSelected = true
                    });
                }
                return items;
            });
        }
        catch
        {
            naploItems = new List<NaploItem>();
        }

        Naplok = new ObservableCollection<NaploItem>(naploItems);
        UpdateSelectedNaplokText();
    }

    [RelayCommand]
    private async Task ClearDateFilterAsync()
    {
        // Clears both dates and then reloads once, instead of reloading after each change.
        _suppressAutoLoad = true;
        FromDate = null;
        ToDate = null;
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen())
        {
            return;
        }

        // Only the date parts are compared. An invalid range shows a warning and keeps the
        // previous rows and counts.
        if (FromDate.HasValue && ToDate.HasValue && FromDate.Value.Date > ToDate.Value.Date)
        {
            Dialog.Warning("A kezdő dátum nem lehet későbbi, mint a záró dátum.", "Érvénytelen dátumszűrés");
            return;
        }

        // Any later load increments the counter, which marks this load's results as stale.
        var version = ++_loadVersion;
        IsLoading = true;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var dbPath = CompanyGuard.DatabasePath;
            // The filter values are copied here on the calling thread, so the background query
            // never reads the bound properties.
            var naploCodes = GetSelectedNaploCodes();
            var fromDate = FromDate?.Date;
            var toDate = ToDate?.Date;

            var entries = await Task.Run(() =>
                LoadInvalidEntries(dbPath, naploCodes, fromDate, toDate));
            
            sw.Stop();

            // A newer load has started since this one, so these results are dropped.
            if (version != _loadVersion)
            {
                return;
            }

            Rows = new ObservableCollection<OppositeSignEntryRow>(entries);

            // One row can carry both flags, so the two counts can add up to more than the total; a
            // row with kszamla 5xx and tszamla 9xx counts in both.
            var credit58 = entries.Count(r => r.HasCredit58Error);
            var debit9 = entries.Count(r => r.HasDebit9Error);
            var total = entries.Count;
            // Absolute values are summed, so amounts of -1000 and 500 give 1500.
            var amount = entries.Sum(r => Math.Abs(r.Osszeg));

            Credit58CountText = credit58.ToString("N0");
            Debit9CountText = debit9.ToString("N0");
            TotalCountText = total.ToString("N0");
            TotalAmountText = amount.ToString("N0");
            AnalysisConclusion = total == 0
                ? "✅ Nem találhatók ellentétes oldalra könyvelt 5/8 vagy 9-es tételek"
                : $"⚠️ {total:N0} potenciálisan hibás oldalra könyvelt tétel azonosítva";

            // A missing end is shown as "...". For example, only a start date of 2024-03-01 gives
            // " • Időszak: 2024-03-01 – ...".
            var dateInfo = fromDate.HasValue || toDate.HasValue
                ? $" • Időszak: {fromDate?.ToString("yyyy-MM-dd") ?? "..."} – {toDate?.ToString("yyyy-MM-dd") ?? "..."}"
                : string.Empty;
            
            // Appears only when a journal filter is actually applied.
            var journalInfo = naploCodes != null
                ? $" • Napló: {SelectedNaplokText}"
                : string.Empty;
            
            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {DateTime.Now:HH:mm:ss}{journalInfo}{dateInfo}";
        }
        catch (Exception ex)
        {
            // After an error, Rows and the summary texts keep their previous values.
            Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            // Only the newest load clears IsLoading, so an older load finishing late cannot hide
            // the indicator while a newer one is still running.
            if (version == _loadVersion)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Runs synchronously on a background thread and opens its own read-only connection for each
    /// call.
    /// </summary>
    private static List<OppositeSignEntryRow> LoadInvalidEntries(
        string databasePath,
        List<int>? naploCodes,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        var entries = new List<OppositeSignEntryRow>();
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var cmd = connection.CreateCommand();

        var dateClause = BuildDateFilterClause("v", fromDate, toDate);
        var journalClause = BuildJournalFilterClause("v", naploCodes);

        // The WHERE clause keeps a row when the first non-blank character of kszamla is 5 or 8, or
        // that of tszamla is 9. Because of that, the ELSE label of hiba_tipus applies only to rows
        // with a 9 in tszamla. Results are sorted by date, then document number, then largest
        // absolute amount, and capped at 5000 rows, so the summary counts cover at most 5000
        // entries.
        cmd.CommandText = $@"
            SELECT
                COALESCE(v.bizszam, '') AS bizszam,
                COALESCE(v.naplo_nev, '') AS naplo_nev,
                COALESCE(CAST(v.teljdatum AS VARCHAR), '') AS teljdatum,
                COALESCE(CAST(v.rogzitve AS VARCHAR), '') AS rogzitve,
                COALESCE(v.tszamla, '') AS tszamla,
                COALESCE(v.tszamla_nev, '') AS tszamla_nev,
                COALESCE(v.kszamla, '') AS kszamla,
                COALESCE(v.kszamla_nev, '') AS kszamla_nev,
                COALESCE(v.osszeg, 0) AS osszeg,
                COALESCE(v.partner_nev, '') AS partner_nev,
                COALESCE(v.partner_kod, '') AS partner_kod,
                COALESCE(v.szoveg, '') AS szoveg,
                CASE
                    WHEN LEFT(TRIM(COALESCE(v.kszamla, '')), 1) IN ('5', '8')
                     AND LEFT(TRIM(COALESCE(v.tszamla, '')), 1) = '9'
                        THEN '5/8 számla követel oldalon; 9-es számla tartozik oldalon'
                    WHEN LEFT(TRIM(COALESCE(v.kszamla, '')), 1) IN ('5', '8')
                        THEN '5/8 számla követel oldalon'
                    ELSE '9-es számla tartozik oldalon'
                END AS hiba_tipus,
                CASE WHEN LEFT(TRIM(COALESCE(v.kszamla, '')), 1) IN ('5', '8') THEN TRUE ELSE FALSE END AS has_credit58_error,
                CASE WHEN LEFT(TRIM(COALESCE(v.tszamla, '')), 1) = '9' THEN TRUE ELSE FALSE END AS has_debit9_error
            FROM v_auditxml_teljes v
            WHERE (
                    LEFT(TRIM(COALESCE(v.kszamla, '')), 1) IN ('5', '8')
                 OR LEFT(TRIM(COALESCE(v.tszamla, '')), 1) = '9'
            )
              {journalClause}
              {dateClause}
            ORDER BY v.teljdatum, v.bizszam, ABS(v.osszeg) DESC
            LIMIT 5000";

        // The column ordinals must match the SELECT order. teljdatum and rogzitve arrive as text
        // because of their VARCHAR casts.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            entries.Add(new OppositeSignEntryRow
            {
                Bizszam = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                NaploNev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                TeljdatumFormatted = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                RogzitveFormatted = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Tszamla = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                TszamlaNev = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                Kszamla = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                KszamlaNev = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                Osszeg = reader.IsDBNull(8) ? 0m : reader.GetDecimal(8),
                PartnerNev = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                PartnerKod = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                Szoveg = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                HibaTipus = reader.IsDBNull(12) ? string.Empty : reader.GetString(12),
                HasCredit58Error = !reader.IsDBNull(13) && reader.GetBoolean(13),
                HasDebit9Error = !reader.IsDBNull(14) && reader.GetBoolean(14)
            });
        }

        return entries;
    }

    /// <summary>
    /// The result starts with " AND " because it is appended after the WHERE condition. For
    /// example, a start date of 2024-01-01 alone gives " AND CAST(v.teljdatum AS DATE) &gt;=
    /// '2024-01-01'".
    /// </summary>
    private static string BuildDateFilterClause(string alias, DateTime? fromDate, DateTime? toDate)
    {
        var clauses = new List<string>();
        if (fromDate.HasValue)
        {
            clauses.Add($"CAST({alias}.teljdatum AS DATE) >= '{fromDate.Value:yyyy-MM-dd}'");
        }
        if (toDate.HasValue)
        {
            clauses.Add($"CAST({alias}.teljdatum AS DATE) <= '{toDate.Value:yyyy-MM-dd}'");
        }

        return clauses.Count == 0 ? string.Empty : " AND " + string.Join(" AND ", clauses);
    }

    private static string BuildJournalFilterClause(string alias, List<int>? naploCodes)
    {
        if (naploCodes == null)
            return string.Empty;

        // An empty list means no journal is selected, so the result is empty.
        if (naploCodes.Count == 0)
            return " AND 1 = 0";

        // The codes are integers and are joined directly; for example, [1, 3] gives "v.naplo_kod
        // IN (1, 3)".
        var codes = string.Join(", ", naploCodes);
        return $" AND {alias}.naplo_kod IN ({codes})";
    }

    /// <summary>
    /// Accepts CegEv as a whole number from 1900 to 2100. Otherwise it takes the first four of all
    /// the digits in it: "2023/2024" gives the digits "20232024" and so 2023, and "FY 2022" gives
    /// 2022.
    /// </summary>
    private static bool TryResolveOpenCompanyYear(out int year)
    {
        year = 0;
        var cegEv = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cegEv))
        {
            return false;
        }

        if (int.TryParse(cegEv, out year) && year >= 1900 && year <= 2100)
        {
            return true;
        }

        var digits = new string(cegEv.Where(char.IsDigit).ToArray());
        if (digits.Length >= 4 && int.TryParse(digits[..4], out year) && year >= 1900 && year <= 2100)
        {
            return true;
        }

        // Reset because a TryParse above may have left an out-of-range value in year.
        year = 0;
        return false;
    }
}
