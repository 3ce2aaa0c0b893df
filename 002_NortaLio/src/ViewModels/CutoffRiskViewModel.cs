/*
 * Loads journals and cutoff-risk entry lines from the open company's database through read-only
 * connections and publishes them as bindable properties, counters and a conclusion for a view. It
 * also supplies the user prompt for the base class's AI analysis. InitializeAsync loads the
 * journal list, sets FordulonapDatum to 31 December of the company year (or the current year),
 * re-enables automatic loading and runs one load. After that, each change to a window size,
 * include flag or the date starts LoadDataAsync. That method snapshots the settings, runs
 * LoadCutoffRows on a thread-pool thread and publishes the result only if its version from
 * _loadVersion is still the latest.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;

namespace NortaLio.ViewModels
{
    public partial class CutoffRiskViewModel : AiAnalysisViewModelBase
    {
        // Guard: ObservablePropertyGenerator generates setters that call OnXxxChanged() even programmatically.
        // OnFordulonapElottiNapokChanged(), OnIncludeMasIdoszakChanged() stb. would fire LoadDataAsync() during
        // InitializeAsync(), breaking the guard. The partial On%PropName%Changed() methods below check this flag.
        private bool _suppressAutoLoad = true;

        // Incremented on every load so only the most recent load applies its results.
        private int _loadVersion;

        /// <summary>
        /// Set true when a load starts and cleared only by the load whose version is still current,
        /// so an older load that finishes late cannot hide the indicator of a newer one.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Replaced with a new collection on each publish rather than mutated in place;
        /// GenerateAiAnalysisAsync uses its Count to decide whether there is anything to analyse.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CutoffRiskRow> _rows = new();

        /// <summary>
        /// Holds elapsed milliseconds, wall-clock time, the date and, when a journal filter is
        /// active, the journal label; cleared when every detection method is off.
        /// </summary>
        [ObservableProperty]
        private string _queryStatistics = string.Empty;

        /// <summary>
        /// This and the next three counters show "–" until a load publishes; then they hold
        /// N0-formatted counts per KockazatTipus label, and BuildAiUserPrompt copies them verbatim
        /// into the prompt.
        /// </summary>
        [ObservableProperty]
        private string _elotteTotalText = "–";

        [ObservableProperty]
        private string _utanaTotalText = "–";

        [ObservableProperty]
        private string _masIdoszakText = "–";

        [ObservableProperty]
        private string _totalCountText = "–";

        /// <summary>
        /// Empty until the first load; then either the no-risk text, the found-count text, or the
        /// hint that a method must be switched on.
        /// </summary>
        [ObservableProperty]
        private string _analysisConclusion = string.Empty;

        /// <summary>
        /// Subtracted from the date to get the start of the pattern 1 window: 15 with 2024-12-31
        /// gives 2024-12-16.
        /// </summary>
        [ObservableProperty]
        private int _fordulonapElottiNapok = 15;

        /// <summary>
        /// Added to the date to get the end of the pattern 2 window: 15 with 2024-12-31 gives
        /// 2025-01-15.
        /// </summary>
        [ObservableProperty]
        private int _fordulonapUtaniNapok = 15;

        /// <summary>
        /// Each flag enables one query in LoadCutoffRows; with all three false, LoadDataAsync
        /// clears the results and shows a hint instead of querying.
        /// </summary>
        [ObservableProperty]
        private bool _includeElotte = true;

        [ObservableProperty]
        private bool _includeUtana = true;

        [ObservableProperty]
        private bool _includeMasIdoszak = true;

        /// <summary>
        /// Null until InitializeAsync assigns it; while null, LoadDataAsync warns and stops, and
        /// only the date part is used in queries.
        /// </summary>
        [ObservableProperty]
        private DateTime? _fordulonapDatum;

        /// <summary>
        /// Replaced wholesale by LoadAuditJournalsAsync, with every item starting ticked.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<NaploItem> _naplok = new();

        /// <summary>
        /// The "Mind" default matches the all-ticked state the journal loader creates.
        /// </summary>
        [ObservableProperty]
        private string _selectedNaplokText = "Mind";

        /// <summary>Update the combo label from the current selection state.</summary>
        public void UpdateSelectedNaplokText()
        {
            // This check must come first: with no journals, selectedCount and Count are both 0 and
            // the next test would wrongly report "Mind".
            if (Naplok.Count == 0)
            {
                SelectedNaplokText = "–";
                return;
            }

            var selectedCount = Naplok.Count(n => n.IsSelected);

            if (selectedCount == Naplok.Count)
            {
                SelectedNaplokText = "Mind";
                return;
            }

            if (selectedCount == 0)
            {
                SelectedNaplokText = "Nincs kiválasztva";
                return;
            }

            // For example, 3 of 8 journals ticked gives "3 / 8 napló".
            SelectedNaplokText = $"{selectedCount} / {Naplok.Count} napló";
        }

        /// <summary>Return the selected napló codes, or null if "all" is selected or no journal is loaded.</summary>
        public List<int>? GetSelectedNaploCodes()
        {
            // Returning null when every journal is ticked lets the query skip the IN filter
            // entirely. With none ticked the list is empty, and BuildJournalFilterClause turns
            // that into a clause that matches nothing, so "Nincs kiválasztva" gives no rows.
            if (Naplok.Count == 0 || Naplok.All(n => n.IsSelected))
                return null;

            // Codes come out in collection order, which is ascending kod as loaded.
            return Naplok.Where(n => n.IsSelected).Select(n => n.Kod).ToList();
        }

        /// <summary>
        /// Nothing is loaded here; data arrives only when the view runs the InitializeAsync
        /// command.
        /// </summary>
        public CutoffRiskViewModel()
        {
        }

        partial void OnFordulonapElottiNapokChanged(int value)
        {
            // Fire-and-forget: several quick changes can start overlapping loads; only the one
            // started last publishes Rows and the counters.
            if (!_suppressAutoLoad) LoadDataAsync();
        }

        partial void OnFordulonapUtaniNapokChanged(int value)
        {
            if (!_suppressAutoLoad) LoadDataAsync();
        }

        partial void OnIncludeElotteChanged(bool value)
        {
            if (!_suppressAutoLoad) LoadDataAsync();
        }

        partial void OnIncludeUtanaChanged(bool value)
        {
            if (!_suppressAutoLoad) LoadDataAsync();
        }

        partial void OnIncludeMasIdoszakChanged(bool value)
        {
            if (!_suppressAutoLoad) LoadDataAsync();
        }

        partial void OnFordulonapDatumChanged(DateTime? value)
        {
            if (!_suppressAutoLoad) LoadDataAsync();
        }

        /// <summary>
        /// The order of steps matters: journals first, then the date while auto-loading is
        /// suppressed, then exactly one explicit load.
        /// </summary>
        [RelayCommand]
        private async Task InitializeAsync()
        {
            _suppressAutoLoad = true;  // logika: ne töltsön automatikusan inicializáláskor
            // Loading journals before any data load means the first query already sees the journal
            // list; with an empty list GetSelectedNaploCodes returns null and no filter applies.
            await LoadAuditJournalsAsync();

            // Falls back to the current calendar year when the company year is missing or cannot
            // be parsed into 1900–2100.
            if (TryResolveOpenCompanyYear(out var year))
            {
                FordulonapDatum = new DateTime(year, 12, 31);
            }
            else
            {
                FordulonapDatum = new DateTime(DateTime.Today.Year, 12, 31);
            }
            // Re-enabled only after the date is assigned, so the assignment above does not start a
            // load and the explicit call below is the single initial load.
            _suppressAutoLoad = false;

            await LoadDataAsync();
        }

        /// <summary>
        /// Without an open company it returns early and leaves Naplok and its label unchanged.
        /// </summary>
        private async Task LoadAuditJournalsAsync()
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
                return;

            // Read on the calling thread so the background query below only works on a plain
            // string.
            var dbPath = CompanyGuard.DatabasePath;

            List<NaploItem> list;
            try
            {
                // The query runs on a thread-pool thread; the connection, command and reader are
                // opened and disposed there.
                list = await Task.Run(() =>
                {
                    using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT kod, nev FROM auditxml_naplok ORDER BY kod";
                    var rows = new List<NaploItem>();
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // A NULL kod becomes 0 and a NULL nev becomes an empty string, so every
                        // row yields an item.
                        rows.Add(new NaploItem
                        {
                            Kod = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                            Nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            IsSelected = true  // default: all selected
                        });
                    }

                    return rows;
                });
            }
            catch
            {
                // Any failure gives an empty list, which turns off the journal filter
                // (GetSelectedNaploCodes returns null) and sets the label to "–".
                list = new List<NaploItem>();
            }

            // Assigning a new collection raises one property change for the whole list instead of
            // one per item.
            Naplok = new ObservableCollection<NaploItem>(list);
            UpdateSelectedNaplokText();
        }

        [RelayCommand]
        private async Task LoadDataAsync()
        {
            // With no open company it returns without touching _loadVersion, IsLoading or the
            // published results.
            if (!CompanyGuard.RequireOpen()) return;

            // At least one detection method must be on
            if (!IncludeElotte && !IncludeUtana && !IncludeMasIdoszak)
            {
                // Bumping the version makes any load still in flight discard its results instead
                // of overwriting this cleared state; IsLoading is reset here because that load's
                // finally block will no longer match.
                ++_loadVersion;
                IsLoading = false;
                Rows = new ObservableCollection<CutoffRiskRow>();
                ElotteTotalText = "0";
                UtanaTotalText = "0";
                MasIdoszakText = "0";
                TotalCountText = "0";
                AnalysisConclusion = "ℹ\uFE0F Legalább egy vizsgálati módszert be kell kapcsolni.";
                QueryStatistics = string.Empty;
                return;
            }

            if (!FordulonapDatum.HasValue)
            {
                Dialog.Warning("Kérem adja meg a fordulónapot!", "Hiányzó adat");
                return;
            }

            // The captured version is compared after the await and in finally to find out whether
            // a newer load has started meanwhile.
            var version = ++_loadVersion;
            IsLoading = true;
            try
            {
                var sw = Stopwatch.StartNew();

                var dbPath = CompanyGuard.DatabasePath;
                // Every input is copied on the calling thread before going to the background, so a
                // setting changed during the query does not mix into this run; that change starts
                // its own load.
                var fordulonapDatum = FordulonapDatum.Value.Date;
                var elotteNap = FordulonapElottiNapok;
                var utanaNap = FordulonapUtaniNapok;
                var inclElotte = IncludeElotte;
                var inclUtana = IncludeUtana;
                var inclMas = IncludeMasIdoszak;
                var naploCodes = GetSelectedNaploCodes();

                var rows = await Task.Run(() =>
                {
                    return LoadCutoffRows(dbPath, fordulonapDatum, elotteNap, utanaNap,
                        inclElotte, inclUtana, inclMas, naploCodes);
                });

                sw.Stop();
                // A stale load returns here without publishing, and its finally block leaves
                // IsLoading to the newer load.
                if (version != _loadVersion)
                    return;
                Rows = new ObservableCollection<CutoffRiskRow>(rows);

                // Counts match the labels passed to ReadRow; because duplicates are dropped in
                // pattern order, each row is counted once, under the first pattern that produced
                // it.
                var elotteCount = rows.Count(r => r.KockazatTipus == "Fordulónap előtt");
                var utanaCount = rows.Count(r => r.KockazatTipus == "Fordulónap után");
                var masIdoCount = rows.Count(r => r.KockazatTipus == "Más időszak könyvelve");
                var totalCount = rows.Count;

                ElotteTotalText = elotteCount.ToString("N0");
                UtanaTotalText = utanaCount.ToString("N0");
                MasIdoszakText = masIdoCount.ToString("N0");
                TotalCountText = totalCount.ToString("N0");

                AnalysisConclusion = totalCount == 0
                    ? "✅ Nem azonosítható cutoff kockázatú tétel"
                    : $"⚠\uFE0F {totalCount:N0} cutoff kockázatú tétel azonosítva";

                var timestamp = DateTime.Now.ToString("HH:mm:ss");
                // The journal label is added only while a filter is active, so a full selection
                // adds nothing.
                var naploInfo = naploCodes != null ? " • Napló: " + SelectedNaplokText : string.Empty;
                QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {timestamp} • Fordulónap: {fordulonapDatum:yyyy-MM-dd}{naploInfo}";
            }
            catch (Exception ex)
            {
                // The error is shown even if a newer load has started, because the version is
                // checked only on the success path.
                Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
            }
            finally
            {
                // The version test keeps a superseded load from clearing the indicator of the load
                // that replaced it.
                if (version == _loadVersion)
                    IsLoading = false;
            }
        }

        /// <summary>
        /// Runs on a background thread. Queries the auditxml_tetelek table for three
        /// cutoff-risk patterns:
        ///   1. Fordulónap előtt: teljesítés within X days BEFORE fordulónap AND rögzítés AFTER fordulónap
        ///   2. Fordulónap után:  rögzítés within Y days AFTER fordulónap AND teljesítés on or BEFORE fordulónap
        ///   3. Más időszak:      teljesítés year ≠ rögzítés year, one of them in the fordulónap year
        /// </summary>
        private static List<CutoffRiskRow> LoadCutoffRows(
            string databasePath,
            DateTime fordulonapDatum,
            int elotteNap,
            int utanaNap,
            bool inclElotte,
            bool inclUtana,
            bool inclMas,
            List<int>? naploCodes)
        {
            // seen holds the dedup keys shared by all three patterns, so a line found by an
            // earlier pattern is not added again by a later one.
            var results = new List<CutoffRiskRow>();
            var seen = new HashSet<string>();

            // One connection serves all enabled queries and is disposed when the method returns.
            using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);

            // The same clause is appended to every WHERE; the alias b is the auditxml_bizonylatok
            // join in each query.
            var naploClause = BuildJournalFilterClause("b", naploCodes);

            // ── Pattern 1: Fordulónap előtt (deferral risk) ──
            if (inclElotte)
            {
                using var cmd1 = conn.CreateCommand();
                // Both bounds are inclusive date strings: with 15 days and 2024-12-31 this matches
                // teljdatum from 2024-12-16 to 2024-12-31, recorded after 2024-12-31.
                var windowStart = fordulonapDatum.AddDays(-elotteNap).ToString("yyyy-MM-dd");
                var fordulonapStr = fordulonapDatum.ToString("yyyy-MM-dd");

                // tavolsag_nap is rogzitve minus teljdatum in days, and LIMIT 2000 caps this
                // pattern before dedup, keeping the largest absolute amounts.
                cmd1.CommandText = $@"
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
                    COALESCE(t.partner, '') AS partner_kod,
                    DATEDIFF('day', CAST(t.teljdatum AS DATE), CAST(t.rogzitve AS DATE)) AS tavolsag_nap
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_naplok n ON b.naplo = n.kod
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE CAST(t.teljdatum AS DATE) >= '{windowStart}'
                  AND CAST(t.teljdatum AS DATE) <= '{fordulonapStr}'
                  AND t.rogzitve IS NOT NULL
                  AND CAST(t.rogzitve AS DATE) > '{fordulonapStr}'
                  {naploClause}
                ORDER BY ABS(t.osszeg) DESC
                LIMIT 2000";

                using var r1 = cmd1.ExecuteReader();
                while (r1.Read())
                {
                    var row = ReadRow(r1, "Fordulónap előtt");
                    // Lines equal on voucher number, both accounts, amount and teljdatum collapse
                    // into one; the first one read wins, including repeats within the same query.
                    var key = $"{row.Bizszam}|{row.Tszamla}|{row.Kszamla}|{row.Osszeg}|{row.TeljdatumFormatted}";
                    if (seen.Add(key))
                        results.Add(row);
                }
            }

            // ── Pattern 2: Fordulónap után (early recognition risk) ──
            if (inclUtana)
            {
                using var cmd2 = conn.CreateCommand();
                // Starting at the day after the date leaves out lines recorded on the date itself:
                // with 2024-12-31 and 15 days the rogzitve range is 2025-01-01 to 2025-01-15.
                var fordulonapPlusOne = fordulonapDatum.AddDays(1).ToString("yyyy-MM-dd");
                var windowEnd = fordulonapDatum.AddDays(utanaNap).ToString("yyyy-MM-dd");
                var fordulonapStr = fordulonapDatum.ToString("yyyy-MM-dd");

                // A line with teljdatum 2024-12-20 recorded on 2025-01-05 also matches pattern 1;
                // when both run, dedup keeps it under the "Fordulónap előtt" label.
                cmd2.CommandText = $@"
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
                    COALESCE(t.partner, '') AS partner_kod,
                    DATEDIFF('day', CAST(t.teljdatum AS DATE), CAST(t.rogzitve AS DATE)) AS tavolsag_nap
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_naplok n ON b.naplo = n.kod
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE CAST(t.rogzitve AS DATE) >= '{fordulonapPlusOne}'
                  AND CAST(t.rogzitve AS DATE) <= '{windowEnd}'
                  AND t.teljdatum IS NOT NULL
                  AND CAST(t.teljdatum AS DATE) <= '{fordulonapStr}'
                  {naploClause}
                ORDER BY ABS(t.osszeg) DESC
                LIMIT 2000";

                using var r2 = cmd2.ExecuteReader();
                while (r2.Read())
                {
                    var row = ReadRow(r2, "Fordulónap után");
                    var key = $"{row.Bizszam}|{row.Tszamla}|{row.Kszamla}|{row.Osszeg}|{row.TeljdatumFormatted}";
                    if (seen.Add(key))
                        results.Add(row);
                }
            }

            // ── Pattern 3: Más időszak könyvelve (accrual/deferral mismatch) ──
            if (inclMas)
            {
                using var cmd3 = conn.CreateCommand();
                // Only the year of the date matters for this pattern; the day windows are not
                // used.
                var fordulonapYear = fordulonapDatum.Year;

                // For year 2024 a line with teljdatum 2024-11-30 and rogzitve 2025-03-01 matches,
                // as does one from 2023-12-28 recorded in 2024; this pattern is capped at 1000
                // rows.
                cmd3.CommandText = $@"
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
                    COALESCE(t.partner, '') AS partner_kod,
                    DATEDIFF('day', CAST(t.teljdatum AS DATE), CAST(t.rogzitve AS DATE)) AS tavolsag_nap
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_naplok n ON b.naplo = n.kod
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE t.teljdatum IS NOT NULL
                  AND t.rogzitve IS NOT NULL
                  AND YEAR(CAST(t.teljdatum AS DATE)) <> YEAR(CAST(t.rogzitve AS DATE))
                  AND (YEAR(CAST(t.teljdatum AS DATE)) = {fordulonapYear} OR YEAR(CAST(t.rogzitve AS DATE)) = {fordulonapYear})
                  {naploClause}
                ORDER BY ABS(t.osszeg) DESC
                LIMIT 1000";

                using var r3 = cmd3.ExecuteReader();
                while (r3.Read())
                {
                    // Lines already found by pattern 1 or 2 are dropped here, so this label only
                    // counts lines that matched none of the enabled earlier patterns.
                    var row = ReadRow(r3, "Más időszak könyvelve");
                    var key = $"{row.Bizszam}|{row.Tszamla}|{row.Kszamla}|{row.Osszeg}|{row.TeljdatumFormatted}";
                    if (seen.Add(key))
                        results.Add(row);
                }
            }

            // Sort by absolute amount descending
            return results.OrderByDescending(r => Math.Abs(r.Osszeg)).ToList();
        }

        /// <summary>
        /// Null means no filter, an empty list means match nothing, and otherwise an IN list
        /// restricts the voucher journal.
        /// </summary>
        private static string BuildJournalFilterClause(string alias, List<int>? naploCodes)
        {
            if (naploCodes == null)
                return string.Empty;

            // No journal selected: no row may match.
            if (naploCodes.Count == 0)
                return " AND FALSE";

            // For codes [1, 3] this yields " AND b.naplo IN (1, 3)"; the codes are ints, so they
            // are joined as bare numbers.
            return $" AND {alias}.naplo IN ({string.Join(", ", naploCodes)})";
        }

        /// <summary>
        /// "2024" parses directly; "2024/2025" fails direct parsing, its digits are "20242025", and
        /// the first four give 2024; "FY24" has only two digits and fails.
        /// </summary>
        private static bool TryResolveOpenCompanyYear(out int year)
        {
            year = 0;
            var ev = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(ev))
                return false;

            if (int.TryParse(ev, out year) && year is >= 1900 and <= 2100)
                return true;

            // Keeps only digit characters, so separators and letters anywhere in the text are
            // ignored.
            var digits = new string(ev.Where(char.IsDigit).ToArray());
            if (digits.Length >= 4 && int.TryParse(digits.Substring(0, 4), out year) && year is >= 1900 and <= 2100)
                return true;

            // Reset because a failed or out-of-range parse can leave a non-zero value in year.
            year = 0;
            return false;
        }

        /// <summary>
        /// Column ordinals follow the SELECT list shared by all three queries, so any change to one
        /// SELECT must keep the same column order in all three.
        /// </summary>
        private static CutoffRiskRow ReadRow(DbDataReader reader, string kockazatTipus)
        {
            var teljRaw = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            var rogRaw = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
            // Convert accepts whatever integer type the DATEDIFF column comes back as; NULL maps
            // to 0.
            var tavolsag = reader.IsDBNull(10) ? 0 : Convert.ToInt32(reader.GetValue(10));

            // TeljdatumFormatted and RogzitveFormatted keep the first ten characters, the date
            // part of a text such as "2024-12-20 10:15:00"; shorter text is kept whole.
            return new CutoffRiskRow
            {
                Bizszam = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                NaploNev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                TeljdatumFormatted = teljRaw.Length >= 10 ? teljRaw.Substring(0, 10) : teljRaw,
                RogzitveFormatted = rogRaw.Length >= 10 ? rogRaw.Substring(0, 10) : rogRaw,
                Szoveg = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                Tszamla = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                Kszamla = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                Osszeg = reader.IsDBNull(7) ? 0m : Convert.ToDecimal(reader.GetValue(7)),
                PartnerNev = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                PartnerKod = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                FordulonapTavolsagNap = tavolsag,
                KockazatTipus = kockazatTipus
            };
        }

        // ── IA értékelés ────────────────────────────────────────────────────────

        protected override string AiSystemPrompt =>
            "Te egy tapasztalt könyvvizsgáló asszisztens vagy, aki cutoff (időbeli elhatárolás) kockázat elemzést végez\r\n" +
            "magyar nyelvű könyvvizsgálati munkadokumentum számára (ISA 250 / IAS 1).\r\n\r\n" +
            "KÖTELEZŐ szabályok – ezektől nem térhetsz el:\r\n" +
            "1. KIZÁRÓLAG az alábbiakban átadott, számszerű adatokat és tétellistát használd az értékeléshez.\r\n" +
            "   Tilos bármilyen értéket kitalálni, feltételezni, becsülni, vagy az átadottaktól eltérő adatot közölni.\r\n" +
            "2. Az elemzés végén NE adj javaslatokat, ajánlásokat, következő lépéseket vagy általános üzleti tanácsokat.\r\n" +
            "3. Szakmai, tömör, bekezdésekbe tagolt szöveget írj, könyvvizsgálati munkadokumentumba illő stílusban, magyarul.\r\n" +
            "4. Az elemzés kötelező elemei: a fordulónap körüli tételek kockázati értékelése, az időszak-eltérések\r\n" +
            "   mintázatának elemzése, a jelentős összegű tételek azonosítása és értékelése.\r\n\r\n" +
            "FORMÁZÁSI IRÁNYELVEK:\r\n" +
            "1. A szöveg legyen jól tagolt, használj rövid bekezdéseket.\r\n" +
            "2. Használj világos, közérthető nyelvezetet, de maradj szakmai.\r\n" +
            "3. Használj markdown-szerű formázást a fontosabb megállapítások kiemelésére (pl. félkövér, dőlt, felsorolás).\r\n" +
            "4. Ne használj szimbólumokat, ikonokat vagy emojikat a szövegben.\r\n" +
            "5. Ne ismételd meg szó szerint a bemeneti adatokat, hanem értelmezd és fogalmazd át őket a szövegben.\r\n" +
            "6. Ne használj általános, semmitmondó kifejezéseket, hanem konkrétan értékeld a helyzetet a bemeneti adatok alapján.";

        /// <summary>
        /// The check uses the published Rows, so a stale or empty result blocks the call before the
        /// base class's RunAiAnalysisAsync is reached.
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
        /// The parameters come from the current properties, while the counters, conclusion and rows
        /// come from the last published load, so a setting changed after that load shows here with
        /// older results.
        /// </summary>
        protected override string BuildAiUserPrompt()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Értékeld az alábbi cutoff (időbeli elhatárolás) kockázat elemzés eredményeit könyvvizsgálati munkadokumentum számára!");
            sb.AppendLine();
            sb.AppendLine("=== ELEMZÉSI PARAMÉTEREK ===");
            sb.AppendLine($"Fordulónap: {FordulonapDatum?.ToString("yyyy-MM-dd") ?? "–"}");
            sb.AppendLine($"Fordulónap előtti vizsgálati ablak: {FordulonapElottiNapok} nap");
            sb.AppendLine($"Fordulónap utáni vizsgálati ablak: {FordulonapUtaniNapok} nap");
            // The filter line appears only when not every journal is ticked, matching the rule in
            // GetSelectedNaploCodes.
            if (GetSelectedNaploCodes() != null)
                sb.AppendLine($"Napló szűrés: {SelectedNaplokText}");
            sb.AppendLine();
            sb.AppendLine("=== KOCKÁZATI KATEGÓRIÁK ===");
            sb.AppendLine($"Fordulónap előtti (késő könyvelés): {ElotteTotalText} tétel");
            sb.AppendLine($"Fordulónap utáni (korai könyvelés): {UtanaTotalText} tétel");
            sb.AppendLine($"Más időszakba könyvelt:             {MasIdoszakText} tétel");
            sb.AppendLine($"Összes azonosított tétel:           {TotalCountText}");
            sb.AppendLine($"Következtetés: {AnalysisConclusion}");
            sb.AppendLine();

            // The snapshot lets the grouping and the row list below enumerate the same data.
            var rows = Rows.ToList();

            // Partner breakdown (top 10)
            var topPartners = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.PartnerNev))
                .GroupBy(r => r.PartnerNev)
                .OrderByDescending(g => g.Sum(r => Math.Abs(r.Osszeg)))
                .Take(10)
                .ToList();

            // Partners are ranked by their sum of absolute amounts but printed with the signed
            // sum: lines of +100 and −100 rank as 200 yet show 0 Ft.
            if (topPartners.Count > 0)
            {
                sb.AppendLine("=== PARTNERENKÉNTI MEGOSZLÁS (top 10, összeg szerint) ===");
                foreach (var p in topPartners)
                {
                    sb.AppendLine($"  {p.Key}: {p.Count()} tétel, összesen {p.Sum(r => r.Osszeg):N0} Ft");
                }
                sb.AppendLine();
            }

            // Row data
            sb.AppendLine($"=== TÉTELEK LISTÁJA (első {Math.Min(rows.Count, 50)} sor) ===");
            // The column order of this header matches the field order of the line written for each
            // row below.
            sb.AppendLine("Bizonylatszám | Napló | Teljesítés | Rögzítve | Távolság (nap) | Összeg (Ft) | T.számla | K.számla | Partner | Szöveg | Kockázat típusa");
            // Rows are already sorted by absolute amount, so the 50 lines sent are the largest
            // ones.
            foreach (var r in rows.Take(50))
            {
                sb.AppendLine($"{r.Bizszam} | {r.NaploNev} | {r.TeljdatumFormatted} | {r.RogzitveFormatted} | {r.FordulonapTavolsagNap} | {r.Osszeg:N0} | {r.Tszamla} | {r.Kszamla} | {r.PartnerNev} | {r.Szoveg} | {r.KockazatTipus}");
            }

            // The prompt text is returned to the base class, which calls this override.
            return sb.ToString();
        }
    }
}
