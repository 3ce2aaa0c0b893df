/*
 * Builds a table of monthly debit and credit turnover for one general-ledger account, read from
 * the open company's DuckDB file and broken down by counter account. InitializeAsync loads the
 * journal filter items and the account suggestions, then moves the default date window to the
 * company year. LoadDataAsync checks the inputs and runs QueryAndPivot on a worker thread. It then
 * publishes ResultTable, ResultMonths and the summary texts and raises DataLoaded. QueryAndPivot
 * reads the account name and the per-month sums, GetMonthsInRange fixes the month columns, and
 * BuildPivotTable lays them out with three columns per month and a closing total row.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.ViewModels;

/// <summary>
/// Ellenszámla forgalom – Vertical pivot: ellenszámlák soronként, havi oszlop 3 részre bontva
/// (F = Forgalom, T = Tartozik, K = Követel).
/// </summary>
public partial class CounterAccountTurnoverViewModel : ObservableObject
{
    // ── Input properties ──────────────────────────────────────────────────────

    [ObservableProperty] private string _fokonyviSzam = string.Empty;
    /// <summary>
    /// These defaults cover the current calendar year; InitializeAsync replaces both when the open
    /// company's year can be resolved.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _dateTo = new(DateTime.Today.Year, 12, 31);
    /// <summary>
    /// Items start fully selected after loading, and the selection here feeds both
    /// GetSelectedNaploCodes and the summary text.
    /// </summary>
    [ObservableProperty] private ObservableCollection<NaploItem> _naplok = [];
    [ObservableProperty] private string _selectedNaplokText = "Mind";

    // ── UI state properties ───────────────────────────────────────────────────

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private string _accountTitle = "Adjon meg egy főkönyvi számot a lekérdezéshez";
    [ObservableProperty] private string _queryStatistics = string.Empty;
    /// <summary>
    /// The dash placeholders stay until the first query replaces them.
    /// </summary>
    [ObservableProperty] private string _ellenszamlaCountText = "–";
    [ObservableProperty] private string _osszForgalomText = "–";
    [ObservableProperty] private string _osszTartozikText = "–";
    [ObservableProperty] private string _osszKovetelText = "–";

    /// <summary>Result pivot table.</summary>
    public DataTable? ResultTable { get; private set; }

    /// <summary>Month columns in result order (year + month only).</summary>
    public List<(int Year, int Month)> ResultMonths { get; private set; } = [];

    /// <summary>All account suggestions for autocomplete.</summary>
    public IReadOnlyList<AccountSuggestion> AllAccounts { get; private set; } = [];

    /// <summary>Raised after the DataTable is built.</summary>
    public event Action? DataLoaded;

    // ── Initialization ────────────────────────────────────────────────────────

    public async Task InitializeAsync()
    {
        // Both loaders return quietly when no company is open, so initialization still reaches the
        // year lookup and never fails because of missing data.
        await LoadNaplokAsync();
        await LoadAccountSuggestionsAsync();

        if (TryResolveOpenCompanyYear(out var year))
        {
            DateFrom = new DateTime(year, 1, 1);
            DateTo = new DateTime(year, 12, 31);
        }
    }

    public void SetFokonyviSzam(string value)
    {
        // LoadDataAsync trims again and strips disallowed characters, so this only normalizes the
        // value that is shown.
        FokonyviSzam = value.Trim();
    }

    /// <summary>Betölti az ismert főkönyvi számlák listáját autocomplete-hez.</summary>
    private async Task LoadAccountSuggestionsAsync()
    {
        if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            return;

        string dbPath = AppSettings.Instance.OpenCompanyFilePath!;

        try
        {
            // The read runs on the thread pool so the UI stays responsive; MIN(nev) picks one name
            // when several rows share the same tkod.
            AllAccounts = await Task.Run(() =>
            {
                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                using var command = connection.CreateCommand();
                command.CommandText = @"SELECT tkod, MIN(nev) FROM auditxml_szamlaszamok GROUP BY tkod ORDER BY tkod";
                var rows = new List<AccountSuggestion>();

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string kod = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    string nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                    // Rows with a blank code are skipped, so every suggestion has a usable account
                    // number.
                    if (!string.IsNullOrWhiteSpace(kod))
                        rows.Add(new AccountSuggestion(kod, nev));
                }

                return rows;
            });
        }
        catch
        {
            // Any database failure leaves autocomplete empty instead of showing an error.
            AllAccounts = [];
        }
    }

    /// <summary>Betölti a napló-szűrő listát a megnyitott cég adataiból.</summary>
    private async Task LoadNaplokAsync()
    {
        if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            return;

        string dbPath = AppSettings.Instance.OpenCompanyFilePath!;
        List<NaploItem> naploList;

        try
        {
            naploList = await Task.Run(() =>
            {
                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT kod, nev FROM auditxml_naplok ORDER BY kod";
                var items = new List<NaploItem>();
                using var reader = cmd.ExecuteReader();
                // A null code becomes 0, and every item starts selected, so the initial filter
                // reads "Mind" and applies no journal restriction.
                while (reader.Read())
                    items.Add(new NaploItem
                    {
                        Kod = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        Nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        IsSelected = true
                    });
                return items;
            });
        }
        catch
        {
            naploList = [];
        }

        // A new collection is assigned, rather than the old one being filled, so bindings get the
        // property change; on failure it becomes empty and the text becomes a dash.
        Naplok = new ObservableCollection<NaploItem>(naploList);
        UpdateSelectedNaplokText();
    }

    /// <summary>Az openCompanyInfo.cegEv alapján meghatározza az éves dátumablak-alapértéket.</summary>
    private static bool TryResolveOpenCompanyYear(out int year)
    {
        year = 0;
        var cegEv = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cegEv))
            return false;

        // A plain value such as "2023" parses directly; years outside 1900–2100 fall through to
        // the digit scan.
        if (int.TryParse(cegEv, out year) && year is >= 1900 and <= 2100)
            return true;

        // Fallback: keep only the digits and try the first four, e.g. "2023/2024" gives "20232024"
        // and then 2023.
        string digits = new string(cegEv.Where(char.IsDigit).ToArray());
        if (digits.Length >= 4 && int.TryParse(digits[..4], out year) && year is >= 1900 and <= 2100)
            return true;

        year = 0;
        return false;
    }

    // ── Load command ──────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!AppSettings.Instance.HasOpenCompany ||
            string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
        {
            Dialog.Warning("Nincs megnyitott cég!", "Figyelmeztetés");
            return;
        }

        string accountInput = FokonyviSzam.Trim();
        if (string.IsNullOrEmpty(accountInput))
        {
            Dialog.Warning("Kérem adja meg a főkönyvi számot!", "Hiányzó adat");
            return;
        }

        // Only letters, digits, '-', '.' and '_' are kept, e.g. "311 00" becomes "31100"; this
        // cleaned value is used for the query and for the title.
        string account = new string(accountInput.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        if (string.IsNullOrEmpty(account))
        {
            Dialog.Warning("A főkönyvi szám érvénytelen karaktereket tartalmaz.", "Érvénytelen");
            return;
        }

        if (DateFrom > DateTo)
        {
            Dialog.Warning("A 'Dátumtól' nem lehet nagyobb a 'Dátumig' értéknél!", "Érvénytelen dátum");
            return;
        }

        // HasData is cleared first so the view hides stale results while the query runs.
        IsLoading = true;
        HasData = false;

        try
        {
            string dbPath = AppSettings.Instance.OpenCompanyFilePath!;
            // Values are copied on the UI thread before Task.Run, so the worker never reads bound
            // properties.
            DateTime dateFrom = DateFrom.Date;
            DateTime dateTo = DateTo.Date;
            List<int>? naploCodes = GetSelectedNaploCodes();

            var sw = System.Diagnostics.Stopwatch.StartNew();

            var result = await Task.Run(() => QueryAndPivot(dbPath, account, dateFrom, dateTo, naploCodes));

            sw.Stop();

            ResultTable = result.Table;
            ResultMonths = result.Months;

            // One row is subtracted for the VÉGÖSSZEG row, which BuildPivotTable adds only when at
            // least one counter-account row exists.
            var ellenszamlaSzam = result.Table.Rows.Count > 0 ? result.Table.Rows.Count - 1 : 0;
            EllenszamlaCountText = ellenszamlaSzam.ToString("N0");
            // Total turnover is debit plus credit, e.g. 1,000 debit and 400 credit give 1,400.
            OsszForgalomText = (result.TotalT + result.TotalK).ToString("N0");
            OsszTartozikText = result.TotalT.ToString("N0");
            OsszKovetelText = result.TotalK.ToString("N0");

            AccountTitle = string.IsNullOrEmpty(result.AccountName)
                ? account
                : account + " – " + result.AccountName;

            // The counts and totals are updated even when there are no items; only HasData and the
            // statistics text tell the two cases apart.
            HasData = result.RawCount > 0;
            var naploInfo = naploCodes != null ? " • Napló: " + SelectedNaplokText : string.Empty;
            QueryStatistics = result.RawCount > 0
                ? $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {ellenszamlaSzam} ellenszámla • {result.RawCount:N0} tétel • {DateTime.Now:HH:mm:ss}{naploInfo}"
                : $"Lekérdezés: {sw.ElapsedMilliseconds} ms • Nem található tétel ezen a számlán a megadott időszakban{naploInfo}";

            // Raised only after ResultTable and ResultMonths are set, so handlers see the new
            // table and month list together.
            DataLoaded?.Invoke();
        }
        catch (Exception ex)
        {
            // Any failure in the query or the pivot ends here; the earlier results are kept,
            // HasData stays false, and the finally block still clears IsLoading.
            Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── Pivot query ───────────────────────────────────────────────────────────

    private sealed record QueryResult(
        DataTable Table,
        List<(int Year, int Month)> Months,
        string AccountName,
        int RawCount,
        decimal TotalT,
        decimal TotalK);

    /// <summary>
    /// Opens one read-only connection for the name lookup and the main query, then builds the pivot
    /// and totals after the connection is closed.
    /// </summary>
    private static QueryResult QueryAndPivot(
        string dbPath,
        string account,
        DateTime dateFrom,
        DateTime dateTo,
        List<int>? naploCodes)
    {
        string accountName = string.Empty;
        var rawRows = new List<(string Ellenszamla, string Nev, int Ev, int Honap, decimal Tartozik, decimal Kovetel)>();

        using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath))
        {
            // Fetch account name
            using (var cmd = connection.CreateCommand())
            {
                // If no row matches, accountName stays empty and the title shows only the account
                // number.
                cmd.CommandText = "SELECT nev FROM auditxml_szamlaszamok WHERE tkod = $account LIMIT 1";
                cmd.Parameters.Add(new DuckDBParameter("account", account));
                var scalar = cmd.ExecuteScalar();
                if (scalar != null && scalar != DBNull.Value)
                    accountName = scalar.ToString() ?? string.Empty;
            }

            // The alias "b" matches the bizonylatok join in the main query, where the naplo column
            // is filtered.
            string naploFilter = BuildJournalFilter("b", naploCodes);

            // Main query – detailed raw rows
            using (var cmd = connection.CreateCommand())
            {
                // The UNION ALL turns each posting where the account is the debit side into a
                // debit amount against the credit account, and each credit-side posting into a
                // credit amount against the debit account. The inner join keeps only items whose
                // bizid has a voucher row. Dates are inlined as yyyy-MM-dd literals, and grouping
                // yields at most one row per counter account, name and month.
                cmd.CommandText = $@"
                SELECT
                    sub.ellenszamla,
                    COALESCE(s.nev, '') AS nev,
                    CAST(EXTRACT(YEAR  FROM sub.teljdatum) AS INTEGER) AS ev,
                    CAST(EXTRACT(MONTH FROM sub.teljdatum) AS INTEGER) AS honap,
                    SUM(sub.tartozik) AS tartozik,
                    SUM(sub.kovetel)  AS kovetel
                FROM (
                    SELECT t.kszamla AS ellenszamla, t.osszeg AS tartozik, 0::DECIMAL AS kovetel, t.teljdatum, t.bizid
                    FROM auditxml_tetelek t
                    WHERE t.tszamla = $account
                    UNION ALL
                    SELECT t.tszamla AS ellenszamla, 0::DECIMAL AS tartozik, t.osszeg AS kovetel, t.teljdatum, t.bizid
                    FROM auditxml_tetelek t
                    WHERE t.kszamla = $account
                ) sub
                JOIN auditxml_bizonylatok b ON sub.bizid = b.bizid
                LEFT JOIN (SELECT tkod, MIN(nev) AS nev FROM auditxml_szamlaszamok GROUP BY tkod) s ON sub.ellenszamla = s.tkod
                WHERE CAST(sub.teljdatum AS DATE) >= CAST('{dateFrom:yyyy-MM-dd}' AS DATE)
                  AND CAST(sub.teljdatum AS DATE) <= CAST('{dateTo:yyyy-MM-dd}' AS DATE)
                  {naploFilter}
                GROUP BY 1, 2, 3, 4
                ORDER BY 1, 3, 4";
                // The single parameter binds both $account references in the subquery.
                cmd.Parameters.Add(new DuckDBParameter("account", account));

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Null columns become an empty string or zero, so later sums and lookups never
                    // see DBNull.
                    rawRows.Add((
                        Ellenszamla: reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                        Nev: reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        Ev: reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        Honap: reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        Tartozik: reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                        Kovetel: reader.IsDBNull(5) ? 0m : reader.GetDecimal(5)));
                }
            }
        }

        // Build month list from date range
        var months = GetMonthsInRange(dateFrom, dateTo);

        // Build pivot DataTable
        var pivotTable = BuildPivotTable(rawRows, months);

        // Because the SQL date filter keeps only months inside the range, these sums match the
        // grand-total row of the pivot.
        decimal totalT = rawRows.Sum(r => r.Tartozik);
        decimal totalK = rawRows.Sum(r => r.Kovetel);

        return new QueryResult(pivotTable, months, accountName, rawRows.Count, totalT, totalK);
    }

    /// <summary>Returns distinct months (ascending) that overlap with the date range.</summary>
    private static List<(int Year, int Month)> GetMonthsInRange(DateTime from, DateTime to)
    {
        // The day parts are dropped by moving to the first of the month, e.g. 2024-03-15 to
        // 2024-05-02 gives (2024,3), (2024,4), (2024,5), so partial months are included.
        var result = new List<(int, int)>();
        var cur = new DateTime(from.Year, from.Month, 1);
        var last = new DateTime(to.Year, to.Month, 1);
        while (cur <= last)
        {
            result.Add((cur.Year, cur.Month));
            cur = cur.AddMonths(1);
        }
        return result;
    }

    /// <summary>
    /// Builds a vertical pivot DataTable.
    /// Columns: szamla, nev, is_total, f_YYYY_MM, t_YYYY_MM, k_YYYY_MM (3 per month), ossz_F, ossz_T, ossz_K; plus a VÉGÖSSZEG row.
    /// </summary>
    private static DataTable BuildPivotTable(
        List<(string Ellenszamla, string Nev, int Ev, int Honap, decimal Tartozik, decimal Kovetel)> rawRows,
        List<(int Year, int Month)> months)
    {
        var dt = new DataTable();

        // Fixed columns
        dt.Columns.Add("szamla", typeof(string));
        dt.Columns.Add("nev", typeof(string));
        // The flag marks the VÉGÖSSZEG row so consumers can tell it from a counter-account row
        // without parsing the name.
        dt.Columns.Add("is_total", typeof(bool));

        // 3 columns per month: F (forgalom), T (tartozik), K (követel)
        foreach (var (year, month) in months)
        {
            // The order within each month is F, T, K, named for example f_2024_03, t_2024_03 and
            // k_2024_03.
            dt.Columns.Add(FCol(year, month), typeof(decimal));
            dt.Columns.Add(TCol(year, month), typeof(decimal));
            dt.Columns.Add(KCol(year, month), typeof(decimal));
        }
        dt.Columns.Add("ossz_F", typeof(decimal));
        dt.Columns.Add("ossz_T", typeof(decimal));
        dt.Columns.Add("ossz_K", typeof(decimal));

        decimal totalF = 0m, totalT = 0m, totalK = 0m;
        // Per-month accumulators for the total row, keyed by (year, month) and seeded with zero,
        // so months without postings still have an entry.
        var totalRowByF = months.ToDictionary(m => m, _ => 0m);
        var totalRowByT = months.ToDictionary(m => m, _ => 0m);
        var totalRowByK = months.ToDictionary(m => m, _ => 0m);

        // One row per unique ellenszamla
        var grouped = rawRows
            .GroupBy(r => r.Ellenszamla)
            .OrderBy(g => g.Key);

        // Rows come out in ascending counter-account order; the name is taken from the group's
        // first row.
        foreach (var group in grouped)
        {
            var dtRow = dt.NewRow();
            dtRow["szamla"] = group.Key;
            dtRow["nev"] = group.First().Nev;
            dtRow["is_total"] = false;

            decimal rowSumF = 0, rowSumT = 0, rowSumK = 0;

            foreach (var (year, month) in months)
            {
                // A month with no posting yields the default tuple, whose amounts are 0, so the
                // cells hold zeros rather than DBNull.
                var entry = group.FirstOrDefault(r => r.Ev == year && r.Honap == month);
                decimal t = entry.Tartozik;
                decimal k = entry.Kovetel;
                // F is the month's turnover, e.g. T = 100 and K = 40 give F = 140.
                decimal f = t + k;

                dtRow[FCol(year, month)] = f;
                dtRow[TCol(year, month)] = t;
                dtRow[KCol(year, month)] = k;

                rowSumF += f;
                rowSumT += t;
                rowSumK += k;

                totalRowByF[(year, month)] += f;
                totalRowByT[(year, month)] += t;
                totalRowByK[(year, month)] += k;
            }

            dtRow["ossz_F"] = rowSumF;
            dtRow["ossz_T"] = rowSumT;
            dtRow["ossz_K"] = rowSumK;
            dt.Rows.Add(dtRow);

            totalF += rowSumF;
            totalT += rowSumT;
            totalK += rowSumK;
        }

        // Summary “VÉGÖSSZEG” row
        if (dt.Rows.Count > 0)
        {
            // The total row is added only when counter-account rows exist, so an empty result is a
            // table with columns but no rows.
            var totalRow = dt.NewRow();
            totalRow["szamla"] = string.Empty;
            totalRow["nev"] = "VÉGÖSSZEG";
            totalRow["is_total"] = true;

            foreach (var (year, month) in months)
            {
                totalRow[FCol(year, month)] = totalRowByF[(year, month)];
                totalRow[TCol(year, month)] = totalRowByT[(year, month)];
                totalRow[KCol(year, month)] = totalRowByK[(year, month)];
            }

            totalRow["ossz_F"] = totalF;
            totalRow["ossz_T"] = totalT;
            totalRow["ossz_K"] = totalK;
            dt.Rows.Add(totalRow);
        }

        return dt;
    }

    // ── Column naming helpers ─────────────────────────────────────────────────

    internal static string FCol(int year, int month) => $"f_{year:D4}_{month:D2}";
    /// <summary>
    /// Names are zero-padded so they sort and match the view's lookups; (2024, 3) gives t_2024_03.
    /// </summary>
    internal static string TCol(int year, int month) => $"t_{year:D4}_{month:D2}";
    internal static string KCol(int year, int month) => $"k_{year:D4}_{month:D2}";

    // ── Journal (Napló) filter helpers ────────────────────────────────────────

    private static string BuildJournalFilter(string alias, List<int>? codes)
    {
        // null means no journal restriction; an empty list becomes AND FALSE so nothing matches;
        // otherwise the codes are listed, e.g. [1, 5] gives "AND b.naplo IN (1, 5)".
        if (codes == null) return string.Empty;
        if (codes.Count == 0) return "AND FALSE";
        return $"AND {alias}.naplo IN ({string.Join(", ", codes)})";
    }

    /// <summary>Napló-szűrő szöveg frissítése a kijelölt opciókból.</summary>
    public void UpdateSelectedNaplokText()
    {
        // With no journals loaded, the text is a dash; otherwise it is "Mind", "Egyik sem" or a
        // count such as "3 / 7 napló".
        if (Naplok.Count == 0) { SelectedNaplokText = "–"; return; }
        int selected = Naplok.Count(n => n.IsSelected);
        SelectedNaplokText = selected == Naplok.Count ? "Mind"
            : selected == 0 ? "Egyik sem"
            : $"{selected} / {Naplok.Count} napló";
    }

    /// <summary>Kijelölt napló kódjai; null = mind kijelölt.</summary>
    public List<int>? GetSelectedNaploCodes()
    {
        // Returns null when every journal is selected or none exist, so the query adds no filter;
        // with none selected it returns an empty list.
        if (Naplok.Count == 0 || Naplok.All(n => n.IsSelected)) return null;
        return Naplok.Where(n => n.IsSelected).Select(n => n.Kod).ToList();
    }

    /// <summary>Mindegyik naplót bekapcsolja.</summary>
    public void SelectAllNaplok()
    {
        // Selection changes on the items do not refresh the text by themselves, so it is updated
        // after the loop.
        foreach (var n in Naplok) n.IsSelected = true;
        UpdateSelectedNaplokText();
    }

    /// <summary>Mindegyik naplót kikapcsolja.</summary>
    public void DeselectAllNaplok()
    {
        foreach (var n in Naplok) n.IsSelected = false;
        UpdateSelectedNaplokText();
    }

    /// <summary>
    /// Exportálási alcím: tartalmazza a főkönyvi számot és a dátumablakot.
    /// </summary>
    public string ExportSubtitle =>
        $"Főkönyvi szám: {AccountTitle}  •  Időszak: {DateFrom:yyyy.MM.dd} – {DateTo:yyyy.MM.dd}";
}
