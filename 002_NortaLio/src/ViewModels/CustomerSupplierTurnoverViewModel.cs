/*
 * Loads turnover grouped by account and partner from the open company's DuckDB file, for a chosen
 * date range and partner role filter, and exposes the rows and summary texts for binding. Both
 * commands end in LoadDataAsync; InitializeAsync first sets the range from the company year.
 * LoadDataAsync validates the input, runs LoadRows on a worker thread, then writes Rows and the
 * summary strings from its result. LoadRows builds account filters through PartnerAccountPatterns,
 * runs one aggregated SQL query, and packs the rows, a distinct partner count and the column
 * totals into a QueryResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.ViewModels;

/// <summary>
/// Vevő-szállító forgalom összesítés ViewModel-je.
/// </summary>
public class CustomerSupplierTurnoverViewModel : ObservableObject
{
    private bool _isLoading;
    private bool _hasData;
    /// <summary>
    /// The default range is the current calendar year; InitializeAsync replaces it with the open
    /// company's year when that can be parsed.
    /// </summary>
    private DateTime _dateFrom = new(DateTime.Today.Year, 1, 1);
    private DateTime _dateTo = new(DateTime.Today.Year, 12, 31);
    private ObservableCollection<CustomerSupplierTurnoverRow> _rows = new();
    /// <summary>
    /// The dash placeholders stay in the summary texts until the first successful load.
    /// </summary>
    private string _rowCountText = "–";
    private string _partnerCountText = "–";
    private string _tartozikForgalomText = "–";
    private string _kovetelForgalomText = "–";
    private string _nettoEgyenlegText = "–";
    private string _queryStatistics = "Válasszon időszakot, majd kattintson a Lekérdezés gombra.";
    private string _accountPatternSourceText = string.Empty;
    /// <summary>
    /// This must match an entry of PartnerTypeFilters; any value not listed in ResolveRoleTypes
    /// falls to its both-roles branch.
    /// </summary>
    private string _selectedPartnerTypeFilter = "Mindkettő";

    public IReadOnlyList<string> PartnerTypeFilters { get; } = new[]
    {
        "Mindkettő", "Csak vevők", "Csak szállítók",
    };

    public CustomerSupplierTurnoverViewModel()
    {
        InitializeCommand = new AsyncRelayCommand(InitializeAsync);
        LoadDataCommand = new AsyncRelayCommand(LoadDataAsync);
    }

    public IAsyncRelayCommand InitializeCommand { get; }
    public IAsyncRelayCommand LoadDataCommand { get; }

    public DateTime DateFrom
    {
        get => _dateFrom;
        set => SetProperty(ref _dateFrom, value);
    }

    public DateTime DateTo
    {
        get => _dateTo;
        set => SetProperty(ref _dateTo, value);
    }

    public ObservableCollection<CustomerSupplierTurnoverRow> Rows
    {
        get => _rows;
        set => SetProperty(ref _rows, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool HasData
    {
        get => _hasData;
        set => SetProperty(ref _hasData, value);
    }

    public string RowCountText
    {
        get => _rowCountText;
        set => SetProperty(ref _rowCountText, value);
    }

    public string PartnerCountText
    {
        get => _partnerCountText;
        set => SetProperty(ref _partnerCountText, value);
    }

    public string TartozikForgalomText
    {
        get => _tartozikForgalomText;
        set => SetProperty(ref _tartozikForgalomText, value);
    }

    public string KovetelForgalomText
    {
        get => _kovetelForgalomText;
        set => SetProperty(ref _kovetelForgalomText, value);
    }

    public string NettoEgyenlegText
    {
        get => _nettoEgyenlegText;
        set => SetProperty(ref _nettoEgyenlegText, value);
    }

    public string QueryStatistics
    {
        get => _queryStatistics;
        set => SetProperty(ref _queryStatistics, value);
    }

    public string AccountPatternSourceText
    {
        get => _accountPatternSourceText;
        set => SetProperty(ref _accountPatternSourceText, value);
    }

    public string ExportSubtitle =>
        $"Időszak: {DateFrom:yyyy.MM.dd} – {DateTo:yyyy.MM.dd} • Szűrő: {SelectedPartnerTypeFilter} • Partneri számlaszűrés: {AccountPatternSourceText}";

    public string SelectedPartnerTypeFilter
    {
        get => _selectedPartnerTypeFilter;
        set => SetProperty(ref _selectedPartnerTypeFilter, value);
    }

    private async Task InitializeAsync()
    {
        // With no company open this returns quietly, while LoadDataAsync shows a warning for the
        // same case.
        if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            return;

        var (from, to) = ResolveDefaultDateRange();
        DateFrom = from;
        DateTo = to;

        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
        {
            Dialog.Warning("Nincs megnyitott cég!", "Figyelmeztetés");
            return;
        }

        // Equal dates are allowed and query that single day, because both SQL bounds are
        // inclusive.
        if (DateFrom > DateTo)
        {
            Dialog.Warning("A 'Dátumtól' nem lehet nagyobb a 'Dátumig' értéknél!", "Érvénytelen dátum");
            return;
        }

        IsLoading = true;
        try
        {
            var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
            var sw = Stopwatch.StartNew();
            // The filter is read once so the query and the status message below use the same
            // value.
            var partnerTypeFilter = SelectedPartnerTypeFilter;

            // The query runs off the calling thread, and the awaited result is applied afterwards.
            // Only the date part is passed, and the SQL casts both sides to DATE.
            var result = await Task.Run(() => LoadRows(dbPath, DateFrom.Date, DateTo.Date, partnerTypeFilter));
            sw.Stop();

            // A new collection is assigned instead of clearing the old one, so the Rows setter
            // raises a change notification.
            Rows = new ObservableCollection<CustomerSupplierTurnoverRow>(result.Rows);
            HasData = result.Rows.Count > 0;

            RowCountText = result.Rows.Count.ToString("N0");
            PartnerCountText = result.PartnerCount.ToString("N0");
            TartozikForgalomText = result.TotalTartozik.ToString("N0");
            KovetelForgalomText = result.TotalKovetel.ToString("N0");

            var netto = result.TotalTartozik - result.TotalKovetel;
            // The sign becomes a prefix. For example, totals of 1500 and 2000 give netto -500,
            // shown as "K: 500"; equal totals show "0".
            NettoEgyenlegText = netto == 0m ? "0" : $"{(netto > 0 ? "T" : "K")}: {Math.Abs(netto):N0}";

            AccountPatternSourceText = result.AccountPatternSource;
            QueryStatistics = result.Rows.Count > 0
                ? $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {result.Rows.Count:N0} sor • {result.PartnerCount:N0} partner • {partnerTypeFilter} • {DateFrom:yyyy.MM.dd} – {DateTo:yyyy.MM.dd}"
                : $"Lekérdezés: {sw.ElapsedMilliseconds} ms • Nincs találat a megadott időszakban ({partnerTypeFilter}; {DateFrom:yyyy.MM.dd} – {DateTo:yyyy.MM.dd})";
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown inside LoadRows on the worker thread, ends here
            // and leaves the previous rows and texts unchanged.
            Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            // This runs on success and on error, so the loading state never stays set.
            IsLoading = false;
        }
    }

    private static QueryResult LoadRows(string dbPath, DateTime dateFrom, DateTime dateTo, string partnerTypeFilter)
    {
        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var patternCheckCmd = conn.CreateCommand();
        // Whether configured patterns exist decides both the label text below and how BuildFilter
        // builds its conditions.
        var configuredPatternsAvailable = PartnerAccountPatterns.HasConfiguredPatterns(patternCheckCmd);
        var roleTypes = ResolveRoleTypes(partnerTypeFilter);
        var roleLabel = string.Join(" + ", roleTypes.Select(ToRoleDisplayName));
        var accountPatternSource = configuredPatternsAvailable
            ? $"AuditXML paraméterek ({roleLabel})"
            : $"alapértelmezett minták ({string.Join(", ", PartnerAccountPatterns.GetFallbackPatterns(roleTypes).Select(pattern => pattern.Replace('%', '*')))})";
        // The two filter strings are spliced into the SQL text as conditions on the account column
        // of each side, not passed as parameters.
        var tszamlaFilter = PartnerAccountPatterns.BuildFilter("t.tszamla", configuredPatternsAvailable, roleTypes);
        var kszamlaFilter = PartnerAccountPatterns.BuildFilter("t.kszamla", configuredPatternsAvailable, roleTypes);

        using var cmd = conn.CreateCommand();
        // The CTE turns each item into up to two movements: its tszamla side fills
        // tartozik_forgalom and its kszamla side fills kovetel_forgalom. UNION ALL keeps duplicate
        // movements, so equal amounts are summed rather than merged. Groups with a blank account
        // are dropped, and so are groups whose two sums are both zero. The partner name falls back
        // to '(Ismeretlen partner)' when a code has no name, or '(Nincs partner)' when the code is
        // blank.
        cmd.CommandText = $"""
            WITH movements AS (
                SELECT
                    t.tszamla AS szamlaszam,
                    COALESCE(t.partner, '') AS partner_kod,
                    t.osszeg AS tartozik_forgalom,
                    0::DECIMAL(18,2) AS kovetel_forgalom
                FROM auditxml_tetelek t
                INNER JOIN auditxml_bizonylatok b ON b.bizid = t.bizid
                WHERE CAST(b.datum AS DATE) >= CAST(? AS DATE)
                  AND CAST(b.datum AS DATE) <= CAST(? AS DATE)
                  AND {tszamlaFilter}

                UNION ALL

                SELECT
                    t.kszamla AS szamlaszam,
                    COALESCE(t.partner, '') AS partner_kod,
                    0::DECIMAL(18,2) AS tartozik_forgalom,
                    t.osszeg AS kovetel_forgalom
                FROM auditxml_tetelek t
                INNER JOIN auditxml_bizonylatok b ON b.bizid = t.bizid
                WHERE CAST(b.datum AS DATE) >= CAST(? AS DATE)
                  AND CAST(b.datum AS DATE) <= CAST(? AS DATE)
                  AND {kszamlaFilter}
            )
            SELECT
                m.szamlaszam,
                COALESCE(NULLIF(TRIM(sz.nev), ''), '') AS megnevezes,
                m.partner_kod,
                COALESCE(
                    NULLIF(TRIM(p.nev), ''),
                    CASE WHEN TRIM(m.partner_kod) <> '' THEN '(Ismeretlen partner)' ELSE '(Nincs partner)' END) AS partner_nev,
                SUM(m.tartozik_forgalom) AS tartozik_forgalom,
                SUM(m.kovetel_forgalom)  AS kovetel_forgalom
            FROM movements m
            LEFT JOIN auditxml_szamlaszamok sz ON m.szamlaszam = sz.kod
            LEFT JOIN auditxml_partnerek p ON m.partner_kod = p.kod
            WHERE COALESCE(TRIM(m.szamlaszam), '') <> ''
            GROUP BY 1, 2, 3, 4
            HAVING SUM(m.tartozik_forgalom) <> 0 OR SUM(m.kovetel_forgalom) <> 0
            ORDER BY m.szamlaszam, m.partner_kod, partner_nev;
            """;

        // The placeholders bind by position, so the four values follow the order of the '?' marks:
        // from and to for the tszamla half, then again for the kszamla half.
        cmd.Parameters.Add(new DuckDBParameter(dateFrom));
        cmd.Parameters.Add(new DuckDBParameter(dateTo));
        cmd.Parameters.Add(new DuckDBParameter(dateFrom));
        cmd.Parameters.Add(new DuckDBParameter(dateTo));

        var rows = new List<CustomerSupplierTurnoverRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Null sums are read as zero, so a row always carries numeric amounts.
            var tartozikForgalom = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4);
            var kovetelForgalom = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);
            // Only one balance column gets the net value. For example, 300 and 100 give a
            // TartozikEgyenleg of 200 and a KovetelEgyenleg of 0. Equal amounts leave both columns
            // at zero.
            var netto = tartozikForgalom - kovetelForgalom;

            rows.Add(new CustomerSupplierTurnoverRow
            {
                Szamlaszam = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                Megnevezes = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                PartnerKod = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                PartnerNev = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                TartozikForgalom = tartozikForgalom,
                KovetelForgalom = kovetelForgalom,
                TartozikEgyenleg = netto > 0m ? netto : 0m,
                KovetelEgyenleg = netto < 0m ? Math.Abs(netto) : 0m,
            });
        }

        // Partners are counted across all accounts by a trimmed, upper-cased key. A code of "P1 "
        // with the name "Alpha" becomes "P1|ALPHA". A blank code uses the name alone, so every
        // codeless row sharing "(Nincs partner)" counts once.
        var partnerCount = rows
            .Select(r => string.IsNullOrWhiteSpace(r.PartnerKod)
                ? r.PartnerNev.Trim().ToUpperInvariant()
                : r.PartnerKod.Trim().ToUpperInvariant() + "|" + r.PartnerNev.Trim().ToUpperInvariant())
            .Distinct()
            .Count();
        // The totals are summed from the returned rows, so groups dropped by the HAVING clause add
        // nothing to them.
        return new QueryResult(
            rows,
            partnerCount,
            rows.Sum(r => r.TartozikForgalom),
            rows.Sum(r => r.KovetelForgalom),
            accountPatternSource);
    }

    private static (DateTime From, DateTime To) ResolveDefaultDateRange()
    {
        // Without a usable company year, the range falls back to the current calendar year.
        if (TryResolveOpenCompanyYear(out var year))
            return (new DateTime(year, 1, 1), new DateTime(year, 12, 31));

        return (new DateTime(DateTime.Today.Year, 1, 1), new DateTime(DateTime.Today.Year, 12, 31));
    }

    /// <summary>
    /// The filter display strings map to role keys. "Mindkettő" and any unknown value select both
    /// roles.
    /// </summary>
    private static IReadOnlyList<string> ResolveRoleTypes(string partnerTypeFilter)
    {
        return partnerTypeFilter switch
        {
            "Csak vevők" => new[] { "vevo" },
            "Csak szállítók" => new[] { "szallito" },
            _ => new[] { "vevo", "szallito" },
        };
    }

    /// <summary>
    /// Unknown role keys are returned unchanged.
    /// </summary>
    private static string ToRoleDisplayName(string roleType)
    {
        return roleType switch
        {
            "vevo" => "vevő",
            "szallito" => "szállító",
            _ => roleType,
        };
    }

    /// <summary>
    /// A year is accepted only within 1900–2100. On failure, year is set to 0 and the method
    /// returns false.
    /// </summary>
    private static bool TryResolveOpenCompanyYear(out int year)
    {
        year = 0;

        var cegev = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cegev)) return false;

        // A plain number such as "2023" is accepted directly.
        if (int.TryParse(cegev, out year) && year >= 1900 && year <= 2100)
            return true;

        // Otherwise the first four digits are used. For example, "2023/2024" yields the digits
        // "20232024", which give 2023.
        var digits = new string(cegev.Where(char.IsDigit).ToArray());
        if (digits.Length >= 4 && int.TryParse(digits[..4], out year) && year >= 1900 && year <= 2100)
            return true;

        year = 0;
        return false;
    }

    /// <summary>
    /// Belső record a query eredmény csomagolására.
    /// </summary>
    private sealed record QueryResult(
        List<CustomerSupplierTurnoverRow> Rows,
        int PartnerCount,
        decimal TotalTartozik,
        decimal TotalKovetel,
        string AccountPatternSource);
}
