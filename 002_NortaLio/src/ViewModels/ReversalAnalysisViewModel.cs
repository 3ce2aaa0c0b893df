/*
 * Finds reversal and correction ledger items in the open company's DuckDB audit database and shows
 * them for review, with optional filters by journal and by performance date. Three detection
 * passes (negative amount, reversal keywords in the item text, and debit/credit account pairs with
 * equal amounts in different vouchers) run on a background thread in that order. They merge into
 * one deduplicated list, where the first pass to find an item sets its detection label. The count
 * texts and the conclusion are computed from those labels. BuildAiUserPrompt then turns the same
 * properties and rows into the prompt for the AI analysis. InitializeAsync must run first: until
 * then _suppressAutoLoad stays true and filter changes do not reload.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.ViewModels;

public partial class ReversalAnalysisViewModel : AiAnalysisViewModelBase
{
    /// <summary>
    /// True only while the newest load is running; superseded loads never clear it (see
    /// _loadVersion).
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Replaced with a new collection on each load rather than changed in place; BuildAiUserPrompt
    /// and GenerateAiAnalysisAsync read it as the current result set.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ReversalEntryRow> _rows = new();

    [ObservableProperty]
    private string _queryStatistics = string.Empty;

    /// <summary>
    /// The four count texts show "–" until the first load, then N0-formatted numbers that
    /// BuildAiUserPrompt copies into the prompt as they are.
    /// </summary>
    [ObservableProperty]
    private string _negativeCountText = "–";

    [ObservableProperty]
    private string _keywordCountText = "–";

    [ObservableProperty]
    private string _pairCountText = "–";

    [ObservableProperty]
    private string _totalCountText = "–";

    [ObservableProperty]
    private string _analysisConclusion = string.Empty;

    /// <summary>
    /// Each detection toggle starts a reload through its partial On…Changed handler once
    /// initialisation has finished; turning all three off clears the results instead of querying.
    /// </summary>
    [ObservableProperty]
    private bool _includeNegativeAmount = true;

    [ObservableProperty]
    private bool _includeKeywordSearch = true;

    [ObservableProperty]
    private bool _includePairSearch = true;

    // ── Napló szűrő ──────────────────────────────────────────────────────────

    [ObservableProperty]
    private ObservableCollection<NaploItem> _naplok = new();

    /// <summary>
    /// "Mind" means no journal filter; LoadDataAsync and BuildAiUserPrompt include this text only
    /// when GetSelectedNaploCodes returns a list.
    /// </summary>
    [ObservableProperty]
    private string _selectedNaplokText = "Mind";

    /// <summary>
    /// Has to be called after the journal list or any IsSelected flag changes, because the text is
    /// not updated automatically. For example, 2 of 5 selected gives "2 / 5 napló".
    /// </summary>
    public void UpdateSelectedNaplokText()
    {
        // An empty list means no journals were loaded, either because the query failed or because
        // the table has no rows, so there is nothing to summarise.
        if (Naplok.Count == 0)
        {
            SelectedNaplokText = "–";
            return;
        }
        var selected = Naplok.Count(n => n.IsSelected);
        if (selected == Naplok.Count)
            SelectedNaplokText = "Mind";
        else if (selected == 0)
            SelectedNaplokText = "Nincs kiválasztva";
        else
            SelectedNaplokText = $"{selected} / {Naplok.Count} napló";
    }

    /// <summary>
    /// Visszaadja a kiválasztott napló kódokat; ha mind ki van jelölve, null-t ad (nem szűr).
    /// </summary>
    public List<int>? GetSelectedNaploCodes()
    {
        // null means "do not filter", which also covers the case where the journal list could not
        // be loaded. For example, 3 of 3 selected gives null, and codes 1 and 4 selected out of 3
        // gives [1, 4].
        if (Naplok.Count == 0 || Naplok.All(n => n.IsSelected))
            return null;
        // If none are selected this returns an empty list. BuildJournalFilterClause turns an
        // empty list into a clause that matches nothing, so the result is empty.
        return Naplok.Where(n => n.IsSelected).Select(n => n.Kod).ToList();
    }

    // ── Dátumszűrő ──────────────────────────────────────────────────────────

    [ObservableProperty]
    private DateTime? _fromDate;

    [ObservableProperty]
    private DateTime? _toDate;

    /// <summary>Minden keresési feltételre reagáló property indítja az auto-reload-ot.</summary>
    private bool _suppressAutoLoad = true;

    /// <summary>Minden betöltés növeli; csak a legutóbbi betöltés teszi közzé az eredményét.</summary>
    private int _loadVersion;

    /// <summary>
    /// Each handler starts the load and discards the task. Overlapping loads caused by quick
    /// toggling are resolved by _loadVersion, so only the last one updates the view.
    /// </summary>
    partial void OnIncludeNegativeAmountChanged(bool value) { if (!_suppressAutoLoad) _ = LoadDataAsync(); }
    partial void OnIncludeKeywordSearchChanged(bool value)  { if (!_suppressAutoLoad) _ = LoadDataAsync(); }
    partial void OnIncludePairSearchChanged(bool value)     { if (!_suppressAutoLoad) _ = LoadDataAsync(); }
    partial void OnFromDateChanged(DateTime? value)         { if (!_suppressAutoLoad) _ = LoadDataAsync(); }
    partial void OnToDateChanged(DateTime? value)           { if (!_suppressAutoLoad) _ = LoadDataAsync(); }

    // ── Commands ────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task InitializeAsync()
    {
        // Suppression keeps the FromDate and ToDate assignments below from each starting their own
        // load; one explicit load runs at the end instead.
        _suppressAutoLoad = true;
        await LoadAuditJournalsAsync();
        // A company year of 2025 sets the filter to 2025-01-01 through 2025-12-31. When no year
        // can be resolved, the date filter keeps its current values.
        if (TryResolveOpenCompanyYear(out var year))
        {
            FromDate = new DateTime(year, 1, 1);
            ToDate = new DateTime(year, 12, 31);
        }
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    /// <summary>
    /// Fills Naplok with every journal, all marked selected, so the default state applies no
    /// journal filter.
    /// </summary>
    private async Task LoadAuditJournalsAsync()
    {
        if (!AppSettings.Instance.HasOpenCompany ||
            string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            return;

        var dbPath = CompanyGuard.DatabasePath;

        List<NaploItem> loaded;
        try
        {
            // Runs on a thread-pool thread with its own read-only connection, which is disposed
            // before the list returns to the caller.
            loaded = await Task.Run(() =>
            {
                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT kod, nev FROM auditxml_naplok ORDER BY kod";
                var items = new List<NaploItem>();
                using var reader = command.ExecuteReader();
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
        catch { loaded = new List<NaploItem>(); }

        // Any failure while reading leaves an empty list, which makes the summary "–" and turns
        // off journal filtering.
        Naplok = new ObservableCollection<NaploItem>(loaded);
        UpdateSelectedNaplokText();
    }

    [RelayCommand]
    private async Task ClearDateFilterAsync()
    {
        // Clearing both dates with suppression on gives a single reload instead of two.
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
            return;

        // Only the date parts are compared, so two filter values on the same day with different
        // times are still valid.
        if (FromDate.HasValue && ToDate.HasValue && FromDate.Value.Date > ToDate.Value.Date)
        {
            Dialog.Warning(
                "A kezdő dátum nem lehet későbbi, mint a záró dátum.",
                "Érvénytelen dátumszűrés");
            return;
        }

        if (!IncludeNegativeAmount && !IncludeKeywordSearch && !IncludePairSearch)
        {
            // Incrementing the version makes any load already running discard its result.
            // IsLoading is cleared here because that load's finally block will no longer do it.
            ++_loadVersion;
            IsLoading = false;
            Rows = new ObservableCollection<ReversalEntryRow>();
            NegativeCountText = "0";
            KeywordCountText = "0";
            PairCountText = "0";
            TotalCountText = "0";
            AnalysisConclusion = "ℹ️ Legalább egy detektálási módszert be kell kapcsolni.";
            QueryStatistics = string.Empty;
            return;
        }

        // Records which request this is; after the await, the result is published only if no newer
        // load has started.
        var version = ++_loadVersion;
        IsLoading = true;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var dbPath = CompanyGuard.DatabasePath;
            // The filter values are copied into locals before Task.Run so the background query
            // sees one consistent set even if the user changes the properties meanwhile.
            var includeNeg = IncludeNegativeAmount;
            var includeKw = IncludeKeywordSearch;
            var includePair = IncludePairSearch;
            var fromDate = FromDate?.Date;
            var toDate = ToDate?.Date;
            var naploCodes = GetSelectedNaploCodes();

            var rows = await Task.Run(() =>
                LoadReversals(dbPath, includeNeg, includeKw, includePair, naploCodes, fromDate, toDate));
            sw.Stop();

            // A stale result is dropped without touching Rows or the counts; the newer load will
            // publish its own.
            if (version != _loadVersion)
                return;

            Rows = new ObservableCollection<ReversalEntryRow>(rows);

            // These checks must match the labels LoadReversals gives each row: an exact match for
            // negatives, and prefix matches for keyword and pair labels, which carry variable text
            // after the prefix.
            var negativeCount = rows.Count(r => r.DetektalasMod == "Negatív összeg");
            var keywordCount  = rows.Count(r => r.DetektalasMod.StartsWith("Kulcsszó"));
            var pairCount     = rows.Count(r => r.DetektalasMod.StartsWith("T/K pár"));
            var totalCount    = rows.Count;

            NegativeCountText = negativeCount.ToString("N0");
            KeywordCountText  = keywordCount.ToString("N0");
            PairCountText     = pairCount.ToString("N0");
            TotalCountText    = totalCount.ToString("N0");

            AnalysisConclusion = totalCount == 0
                ? "✅ Nem azonosíthatók sztornó vagy korrekciós tételek"
                : $"⚠️ {totalCount:N0} sztornó / korrekciós tétel azonosítva";

            // For example, only a from date gives " • Időszak: 2025-01-01 – ...".
            var dateLabel = fromDate.HasValue || toDate.HasValue
                ? $" • Időszak: {(fromDate.HasValue ? fromDate.Value.ToString("yyyy-MM-dd") : "...")}" +
                  $" – {(toDate.HasValue ? toDate.Value.ToString("yyyy-MM-dd") : "...")}"
                : string.Empty;
            var naploLabel = naploCodes is not null
                ? $" • Napló: {SelectedNaplokText}"
                : string.Empty;
            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {DateTime.Now:HH:mm:ss}{naploLabel}{dateLabel}";
        }
        catch (Exception ex)
        {
            Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            // Only the current load may clear the busy flag; an older one finishing late must not
            // hide the spinner of a newer load.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    // ── Lekérdezés ──────────────────────────────────────────────────────────

    /// <summary>
    /// Három detektálási módszerrel keres sztornó/korrekciós tételeket:
    ///
    /// 1. Negatív összegű tételek – szintaktikailag biztos sztornó jelölő.
    /// 2. Pozitív összegű, sztornó/korrekciós szöveges jelölőt tartalmazó tételek.
    /// 3. T/K pár egyezés: pozitív tétel (t1: Tszamla=A, Kszamla=B) és tétel
    ///    (t2: Tszamla=B, Kszamla=A) között, azonos összeggel.
    /// </summary>
    private static List<ReversalEntryRow> LoadReversals(
        string databasePath,
        bool includeNegative,
        bool includeKeyword,
        bool includePair,
        List<int>? naploCodes,
        DateTime? fromDate,
        DateTime? toDate)
    {
        // seenKeys makes the passes mutually exclusive per key. Because negative, keyword and pair
        // run in that order, an item found by both the keyword and pair passes keeps the keyword
        // label.
        var rows = new List<ReversalEntryRow>();
        var seenKeys = new HashSet<string>();

        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);

        // ── MÓDSZER 1: Negatív összegű tételek ──────────────────────────────
        if (includeNegative)
        {
            using var cmd = connection.CreateCommand();
            // The date filter uses the item alias t and the journal filter uses the voucher alias
            // b; both are appended after the fixed WHERE condition.
            var dateWhere = BuildDateFilterClause("t", fromDate, toDate);
            var naploWhere = BuildJournalFilterClause("b", naploCodes);
            cmd.CommandText = $@"
                SELECT
                    COALESCE(b.bizszam, '') AS bizszam,
                    COALESCE(n.nev, '') AS naplo_nev,
                    COALESCE(CAST(t.teljdatum AS VARCHAR), '') AS teljdatum,
                    COALESCE(CAST(t.rogzitve AS VARCHAR), '') AS rogzitve,
                    COALESCE(t.szoveg, '') AS szoveg,
                    COALESCE(t.tszamla, '') AS tszamla,
                    COALESCE(t.kszamla, '') AS kszamla,
                    t.osszeg,
                    COALESCE(p.nev, '') AS partner_nev,
                    COALESCE(t.partner, '') AS partner_kod
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_naplok n ON b.naplo = n.kod
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE t.osszeg < 0
                  {naploWhere}
                  {dateWhere}
                ORDER BY t.osszeg ASC
                LIMIT 2000";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = ReadRow(reader, detektalasMod: "Negatív összeg");
                // The key leaves out the item text and partner. Two items that share voucher
                // number, journal, accounts, amount and date become one row.
                var key = $"{row.Bizszam}|{row.NaploNev}|{row.Tszamla}|{row.Kszamla}|{row.Osszeg}|{row.TeljdatumFormatted}";
                if (seenKeys.Add(key))
                    rows.Add(row);
            }
        }

        // ── MÓDSZER 2: Kulcsszó egyezés ─────────────────────────────────────
        if (includeKeyword)
        {
            using var cmd = connection.CreateCommand();
            var dateWhere = BuildDateFilterClause("t", fromDate, toDate);
            var naploWhere = BuildJournalFilterClause("b", naploCodes);
            // Amount >= 0 keeps this pass separate from the negative pass. The LIKE patterns are
            // matched against the lowercased text, and the largest 2000 amounts are kept.
            cmd.CommandText = $@"
                SELECT
                    COALESCE(b.bizszam, '') AS bizszam,
                    COALESCE(n.nev, '') AS naplo_nev,
                    COALESCE(CAST(t.teljdatum AS VARCHAR), '') AS teljdatum,
                    COALESCE(CAST(t.rogzitve AS VARCHAR), '') AS rogzitve,
                    COALESCE(t.szoveg, '') AS szoveg,
                    COALESCE(t.tszamla, '') AS tszamla,
                    COALESCE(t.kszamla, '') AS kszamla,
                    t.osszeg,
                    COALESCE(p.nev, '') AS partner_nev,
                    COALESCE(t.partner, '') AS partner_kod
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_naplok n ON b.naplo = n.kod
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE t.osszeg >= 0
                  {naploWhere}
                  {dateWhere}
                  AND (   LOWER(t.szoveg) LIKE '%sztorn%'
                       OR LOWER(t.szoveg) LIKE '%storn%'
                       OR LOWER(t.szoveg) LIKE '%korrekc%'
                       OR LOWER(t.szoveg) LIKE '%helyesb%'
                       OR LOWER(t.szoveg) LIKE '%visszav%'
                       OR LOWER(t.szoveg) LIKE '%érvényt%'
                       OR LOWER(t.szoveg) LIKE '%módosít%')
                ORDER BY ABS(t.osszeg) DESC
                LIMIT 2000";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The trimmed item text is appended to the "Kulcsszó: " label, which is why
                // LoadDataAsync counts this pass by prefix.
                var txt = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
                var row = ReadRow(reader, detektalasMod: "Kulcsszó: " + txt.Trim());
                var key = $"{row.Bizszam}|{row.NaploNev}|{row.Tszamla}|{row.Kszamla}|{row.Osszeg}|{row.TeljdatumFormatted}";
                if (seenKeys.Add(key))
                    rows.Add(row);
            }
        }

        // ── MÓDSZER 3: T/K pár egyezés ──────────────────────────────────────
        if (includePair)
        {
            using var cmd = connection.CreateCommand();
            var dateWhere = BuildDateFilterClause("a", fromDate, toDate);
            var naploWhere = BuildJournalFilterClause("b", naploCodes);
            // Item a (debit A, credit B) joins every item b2 in another voucher with debit B,
            // credit A and the same positive amount; only a is returned. Each matching counterpart
            // yields one result row, so duplicates use up the LIMIT 200 before dedup collapses
            // them. The date and journal filters apply to a and its voucher only, not to the
            // counterpart.
            cmd.CommandText = $@"
                SELECT
                    COALESCE(b.bizszam, '') AS bizszam,
                    COALESCE(n.nev, '') AS naplo_nev,
                    COALESCE(CAST(a.teljdatum AS VARCHAR), '') AS teljdatum,
                    COALESCE(CAST(a.rogzitve AS VARCHAR), '') AS rogzitve,
                    COALESCE(a.szoveg, '') AS szoveg,
                    COALESCE(a.tszamla, '') AS tszamla,
                    COALESCE(a.kszamla, '') AS kszamla,
                    a.osszeg,
                    COALESCE(p.nev, '') AS partner_nev,
                    COALESCE(a.partner, '') AS partner_kod
                FROM auditxml_tetelek a
                JOIN auditxml_tetelek b2
                    ON a.tszamla = b2.kszamla
                   AND a.kszamla = b2.tszamla
                   AND a.osszeg  = b2.osszeg
                   AND a.bizid  <> b2.bizid
                   AND a.osszeg  > 0
                JOIN auditxml_bizonylatok b ON a.bizid = b.bizid
                LEFT JOIN auditxml_naplok n ON b.naplo = n.kod
                LEFT JOIN auditxml_partnerek p ON a.partner = p.kod
                WHERE 1 = 1
                  {naploWhere}
                  {dateWhere}
                ORDER BY a.osszeg DESC
                LIMIT 200";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var tszamla = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                var kszamla = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
                // For example, accounts 311 and 911 give the label "T/K pár: 311↔911".
                var row = ReadRow(reader, $"T/K pár: {tszamla}↔{kszamla}");
                var key = $"{row.Bizszam}|{row.NaploNev}|{row.Tszamla}|{row.Kszamla}|{row.Osszeg}|{row.TeljdatumFormatted}";
                if (seenKeys.Add(key))
                    rows.Add(row);
            }
        }

        // TeljdatumFormatted is yyyy-MM-dd, so sorting it as text gives chronological order. The
        // voucher number breaks ties, and the first 50 rows in the AI prompt are therefore the
        // earliest ones.
        return rows
            .OrderBy(r => r.TeljdatumFormatted)
            .ThenBy(r => r.Bizszam)
            .ToList();
    }

    /// <summary>
    /// Both bounds are inclusive on the date part. For example, alias t with 2025-01-01..2025-12-31
    /// gives " AND CAST(t.teljdatum AS DATE) &gt;= '2025-01-01' AND CAST(t.teljdatum AS DATE) &lt;=
    /// '2025-12-31'", and no dates give an empty string.
    /// </summary>
    private static string BuildDateFilterClause(string alias, DateTime? fromDate, DateTime? toDate)
    {
        var conditions = new List<string>();
        if (fromDate.HasValue)
            conditions.Add($"CAST({alias}.teljdatum AS DATE) >= '{fromDate.Value:yyyy-MM-dd}'");
        if (toDate.HasValue)
            conditions.Add($"CAST({alias}.teljdatum AS DATE) <= '{toDate.Value:yyyy-MM-dd}'");
        return conditions.Count > 0 ? " AND " + string.Join(" AND ", conditions) : string.Empty;
    }

    private static string BuildJournalFilterClause(string alias, List<int>? naploCodes)
    {
        // An empty list adds a condition that matches nothing, so deselecting every journal
        // returns no rows.
        if (naploCodes is null) return string.Empty;
        if (naploCodes.Count == 0) return " AND FALSE";
        // For example, alias b with codes [1, 3] gives " AND b.naplo IN (1, 3)".
        return $" AND {alias}.naplo IN ({string.Join(", ", naploCodes)})";
    }

    /// <summary>
    /// Kiolvassa a nyitott vállalkozás tárgyév (CegEv) értékét.
    /// A CegEv tipikus formátuma év-szám (pl. "2025"), de tetszőleges szöveget
    /// is tartalmazhat (pl. "Gazdasági negyedév 2025") – ezért először egy tiszta
    /// évszámot próbálunk, ha nincs, a szöveg számjegyeit összefűzve az első
    /// 4 számjegyet vesszük.
    /// </summary>
    private static bool TryResolveOpenCompanyYear(out int year)
    {
        year = 0;
        // A missing company info or year value is treated like an empty year, and no date filter
        // is set.
        var raw = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // 1. próbálkozás: a teljes string évszám (1900–2100)
        if (int.TryParse(raw, out year) && year >= 1900 && year <= 2100)
            return true;

        // 2. próbálkozás: a nem számjegy karakterek eltávolítása,
        //    majd a maradék első 4 számjegye
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // For example, "Gazdasági negyedév 2025" yields the digits "2025", so 2025. "2024/2025"
        // fails the whole-string parse, its digits are "20242025", and the result is 2024. "FY 25"
        // has fewer than four digits and fails.
        if (digits.Length >= 4 && int.TryParse(digits[..4], out year) && year >= 1900 && year <= 2100)
            return true;

        year = 0;
        return false;
    }

    // ── AI elemzés ──────────────────────────────────────────────────────────

    protected override string AiSystemPrompt { get; } = """
        Te egy tapasztalt könyvvizsgáló asszisztens vagy, aki sztornó és korrekciós könyvelési tételek elemzését végzi
        magyar nyelvű könyvvizsgálati munkadokumentum számára (ISA 240 – Csalás kockázata).

        KÖTELEZŐ szabályok – ezektől nem térhetsz el:
        1. KIZÁRÓLAG az alábbiakban átadott, számszerű adatokat és tétellistát használd az értékeléshez.
           Tilos bármilyen értéket kitalálni, feltételezni, becsülni, vagy az átadottaktól eltérő adatot közölni.
        2. Az elemzés végén NE adj javaslatokat, ajánlásokat, következő lépéseket vagy általános üzleti tanácsokat.
        3. Szakmai, tömör, bekezdésekbe tagolt szöveget írj, könyvvizsgálati munkadokumentumba illő stílusban, magyarul.
        4. Az elemzés kötelező elemei: az ISA 240 szerinti relevanciájuk értékelése, a detektálási módszerek szerinti
           megoszlás értelmezése, a késési napok mintázatának elemzése (ha releváns), a tételek összeg- és
           partnerösszefüggéseinek értékelése.

        FORMÁZÁSI IRÁNYELVEK:
        1. A szöveg legyen jól tagolt, használj rövid bekezdéseket.
        2. Használj világos, közérthető nyelvezetet, de maradj szakmai.
        3. Használj markdown-szerű formázást a fontosabb megállapítások kiemelésére (pl. félkövér, dőlt, felsorolás).
        4. Ne használj szimbólumokat, ikonokat vagy emojikat a szövegben.
        5. Ne ismételd meg szó szerint a bemeneti adatokat, hanem értelmezd és fogalmazd át őket a szövegben.
        6. Ne használj általános, semmitmondó kifejezéseket, hanem konkrétan értékeld a helyzetet a bemeneti adatok alapján.
        """;

    /// <summary>
    /// The AI analysis works on the rows already loaded, so with no rows the user is told to run
    /// the analysis first.
    /// </summary>
    [RelayCommand]
    private async Task GenerateAiAnalysisAsync()
    {
        if (Rows.Count == 0)
        {
            Dialog.Info("Nincs elemzési adat. Először futtasson le egy elemzést!", "Nincs adat");
            return;
        }

        await RunAiAnalysisAsync();
    }

    /// <summary>
    /// Builds the prompt from the properties already shown (counts, conclusion, filters) and from
    /// Rows, so it describes exactly what is on screen.
    /// </summary>
    protected override string BuildAiUserPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Értékeld az alábbi sztornó / korrekciós tételek elemzésének eredményeit könyvvizsgálati munkadokumentum számára (ISA 240)!");
        sb.AppendLine();

        sb.AppendLine("=== DETEKTÁLÁSI MÓDSZEREK ===");
        sb.AppendLine($"Negatív összegű tételek:   {NegativeCountText}");
        sb.AppendLine($"Kulcsszó egyezés:          {KeywordCountText}");
        sb.AppendLine($"T/K pár egyezés:           {PairCountText}");
        sb.AppendLine($"Összes azonosított tétel:  {TotalCountText}");
        if (GetSelectedNaploCodes() is not null)
            sb.AppendLine($"Napló szűrés: {SelectedNaplokText}");
        sb.AppendLine($"Következtetés: {AnalysisConclusion}");
        if (FromDate.HasValue || ToDate.HasValue)
            sb.AppendLine($"Dátumszűrés: {(FromDate.HasValue ? FromDate.Value.ToString("yyyy-MM-dd") : "...")} – {(ToDate.HasValue ? ToDate.Value.ToString("yyyy-MM-dd") : "...")}");
        sb.AppendLine();

        var rows = Rows.ToList();

        // Rögzítési késés statisztika
        if (rows.Any(r => r.KesesiNapok != 0))
        {
            // Only positive delays are averaged. A result with only negative delays passes the
            // outer check, but the inner count check then skips the section.
            var lates = rows.Where(r => r.KesesiNapok > 0).Select(r => r.KesesiNapok).ToList();
            if (lates.Count > 0)
            {
                sb.AppendLine($"=== RÖGZÍTÉSI KÉSÉS STATISZTIKA ===");
                sb.AppendLine($"Késéssel rögzített tételek száma: {lates.Count}");
                sb.AppendLine($"Átlagos késés: {lates.Average():N1} nap");
                sb.AppendLine($"Maximális késés: {lates.Max()} nap");
                sb.AppendLine();
            }
        }

        // Partner megoszlás
        var partners = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.PartnerNev))
            .GroupBy(r => r.PartnerNev)
            .OrderByDescending(g => g.Count())
            .Take(10)
            .ToList();
        if (partners.Count > 0)
        {
            sb.AppendLine($"=== PARTNERENKÉNTI MEGOSZLÁS (top 10) ===");
            foreach (var p in partners)
                sb.AppendLine($"  {p.Key}: {p.Count()} tétel, összesen {p.Sum(r => r.Osszeg):N0} Ft");
            sb.AppendLine();
        }

        // Tétellista (első 50 sor)
        sb.AppendLine($"=== TÉTELEK LISTÁJA (első {Math.Min(rows.Count, 50)} sor) ===");
        sb.AppendLine("Bizonylatszám | Napló | Dátum | Rögzítve | Késés (nap) | Összeg (Ft) | T.száma | K.számla | Partner | Szöveg | Detektálás módja");
        foreach (var r in rows.Take(50))
            sb.AppendLine($"{r.Bizszam} | {r.NaploNev} | {r.TeljdatumFormatted} | {r.RogzitveFormatted} | {r.KesesiNapok} | {r.Osszeg:N0} | {r.Tszamla} | {r.Kszamla} | {r.PartnerNev} | {r.Szoveg} | {r.DetektalasMod}");

        return sb.ToString();
    }

    // ── Segédmetódus ─────────────────────────────────────────────────────────

    private static ReversalEntryRow ReadRow(DbDataReader reader, string detektalasMod)
    {
        // 0: bizszam, 1: naplo_nev, 2: teljdatum, 3: rogzitve, 4: szoveg,
        // 5: tszamla, 6: kszamla, 7: osszeg, 8: partner_nev, 9: partner_kod
        var teljdatumRaw = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
        // Both dates come in as text because the queries cast them to VARCHAR; the partner and
        // account columns are read by the same fixed order in every query.
        var rogzitveRaw  = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);

        // A parse failure leaves default(DateTime), which the code below treats as "no date": it
        // shows "–" and gives no delay.
        DateTime.TryParse(teljdatumRaw, out var teljdatum);
        DateTime.TryParse(rogzitveRaw, out var rogzitve);

        int kesesiNapok = 0;
        // For example, a performance date of 2025-03-10 and a recording time of 2025-03-15 14:30
        // give 5. Recording before the performance date gives a negative number.
        if (teljdatum != default && rogzitve != default)
            kesesiNapok = (int)(rogzitve.Date - teljdatum.Date).TotalDays;

        return new ReversalEntryRow
        {
            Bizszam          = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
            NaploNev         = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            TeljdatumFormatted = teljdatum != default ? teljdatum.ToString("yyyy-MM-dd") : "–",
            RogzitveFormatted  = rogzitve  != default ? rogzitve.ToString("yyyy-MM-dd HH:mm") : "–",
            KesesiNapok      = kesesiNapok,
            Szoveg           = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            Tszamla          = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
            Kszamla          = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
            Osszeg           = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7),
            PartnerNev       = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
            PartnerKod       = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
            DetektalasMod    = detektalasMod
        };
    }
}
