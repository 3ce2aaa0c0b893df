/*
 * Shows foreign-currency postings from either the audit journal tables or the NAV invoice headers,
 * and compares each booked exchange rate with the most recent MNB rate on or before the item's
 * date. LoadDataAsync runs the SQL for the selected source on a worker thread and stores the
 * unfiltered result in _allRows. ApplyFilter then derives the grid rows, the summary counters and
 * the stacked chart from that list. Currency and threshold edits only re-filter in memory, while
 * source, direction and date edits query the database again. _suppressAutoLoad and _loadVersion
 * keep batched edits and overlapping queries from publishing stale or duplicate results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace NortaLio.ViewModels
{
    public partial class FxAnalysisViewModel : ObservableObject
    {
        /// <summary>
        /// Unfiltered rows from the latest published load. ApplyFilter reads it on every currency
        /// or threshold change, so those edits never touch the database.
        /// </summary>
        private List<FxAnalysisRow> _allRows = new();
        /// <summary>
        /// Starts true so that property changes made before InitializeAsync runs do not trigger
        /// loads. It is also raised around batched edits so that they cause one load rather than
        /// one per property.
        /// </summary>
        private bool _suppressAutoLoad = true;
        /// <summary>
        /// Incremented by every LoadDataAsync call. A load whose number is no longer current does
        /// not publish its result.
        /// </summary>
        private int _loadVersion;

        /// <summary>
        /// True while a load is running. Only the load whose version is still current clears it, so
        /// an older query finishing first cannot hide the indicator.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<FxAnalysisRow> _rows = new();

        [ObservableProperty]
        private ObservableCollection<string> _availableCurrencies = new();

        /// <summary>
        /// The literal "Összes deviza" serves as the all-currencies sentinel. It is always the
        /// first entry of AvailableCurrencies, and LoadDataAsync and ApplyFilter compare against
        /// this exact string.
        /// </summary>
        [ObservableProperty]
        private string _selectedCurrency = "Összes deviza";

        /// <summary>
        /// Percentage band. A row counts as deviant when the absolute deviation is greater than or
        /// equal to this value, so a 2.0% deviation with the default 2.0 is flagged.
        /// </summary>
        [ObservableProperty]
        private double _thresholdPct = 2.0;

        [ObservableProperty]
        private string _queryStatistics = string.Empty;

        /// <summary>
        /// The counter texts keep their dash placeholder until UpdateSummary runs for the first
        /// time.
        /// </summary>
        [ObservableProperty]
        private string _totalCountText = "–";

        [ObservableProperty]
        private string _deviantCountText = "–";

        [ObservableProperty]
        private string _missingRateCountText = "–";

        [ObservableProperty]
        private string _analysisConclusion = string.Empty;

        /// <summary>
        /// The series and both axis arrays are replaced as whole arrays by BuildChart, never
        /// mutated in place, so each replacement raises a property change.
        /// </summary>
        [ObservableProperty]
        private ISeries[] _series = Array.Empty<ISeries>();

        [ObservableProperty]
        private LiveChartsCore.SkiaSharpView.Axis[] _xAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();

        [ObservableProperty]
        private LiveChartsCore.SkiaSharpView.Axis[] _yAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();

        /// <summary>
        /// The default is AuditXML, which is why the journal filter starts visible and the NAV
        /// filter starts hidden.
        /// </summary>
        [ObservableProperty]
        private DataSourceType _selectedDataSource = DataSourceType.AuditXML;

        [ObservableProperty]
        private bool _isNaploFilterVisible = true;

        // NAV-specific: invoice direction filter
        public static IReadOnlyList<string> InvoiceDirections { get; } = new[]
        {
            "Mindkettő", "Bejövő", "Kimenő"
        };

        /// <summary>
        /// Must equal one of the InvoiceDirections strings, because LoadNavFxRows matches them
        /// literally. Any other value falls through to no direction filter.
        /// </summary>
        [ObservableProperty]
        private string _selectedInvoiceDirection = "Mindkettő";

        [ObservableProperty]
        private bool _isNavFilterVisible;

        // Napló multi-select filter (populated from DuckDB on initialize)
        [ObservableProperty]
        private ObservableCollection<NaploItem> _naplok = new();

        /// <summary>
        /// This text is also appended to the statistics line whenever a journal subset is active.
        /// </summary>
        [ObservableProperty]
        private string _selectedNaplokText = "Mind";

        /// <summary>
        /// Date bounds are inclusive. LoadDataAsync drops the time part before building SQL, and
        /// either bound may be null to leave that side open.
        /// </summary>
        [ObservableProperty]
        private DateTime? _fromDate;

        [ObservableProperty]
        private DateTime? _toDate;

        /// <summary>
        /// Summarises the tick state of the journals. For example, 3 of 5 ticked gives "3 / 5
        /// napló", all ticked gives "Mind", none gives the not-selected text, and an empty list
        /// gives a dash.
        /// </summary>
        public void UpdateSelectedNaplokText()
        {
            if (Naplok.Count == 0) { SelectedNaplokText = "–"; return; }
            var selected = Naplok.Count(n => n.IsSelected);
            SelectedNaplokText = selected == Naplok.Count ? "Mind"
                : selected == 0 ? "Nincs kiválasztva"
                : $"{selected} / {Naplok.Count} napló";
        }

        /// <summary>
        /// A null result means "no journal filter", and BuildJournalFilterClause then adds no IN
        /// clause. Ticking every journal also returns null, so the SQL stays unfiltered. With none
        /// ticked, an empty list comes back, which BuildJournalFilterClause turns into a clause
        /// that matches nothing.
        /// </summary>
        public List<int> GetSelectedNaploCodes()
        {
            // An empty journal list counts as "all", so a failed journal lookup leaves the query
            // unfiltered rather than empty.
            if (Naplok.Count == 0 || Naplok.All(n => n.IsSelected))
                return null; // null = all journals
            return Naplok.Where(n => n.IsSelected).Select(n => n.Kod).ToList();
        }

        [RelayCommand]
        private async Task InitializeAsync()
        {
            // Setting FromDate and ToDate below would otherwise each start a load. With the flag
            // raised, one explicit load runs at the end instead.
            _suppressAutoLoad = true;
            // Journals must be loaded before the first query, because GetSelectedNaploCodes reads
            // them.
            await LoadAuditJournalsAsync();
            // When the company year can be resolved, the dates default to that whole calendar
            // year. Otherwise they stay as they were.
            if (TryResolveOpenCompanyYear(out int year))
            {
                FromDate = new DateTime(year, 1, 1);
                ToDate   = new DateTime(year, 12, 31);
            }
            _suppressAutoLoad = false;
            await LoadDataAsync();
        }

        private async Task LoadAuditJournalsAsync()
        {
            // Without an open company file the journal list is left untouched.
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
                return;
            var dbPath = CompanyGuard.DatabasePath;
            List<NaploItem> journals;
            try
            {
                // The query runs off the UI thread, and the connection, command and reader are
                // disposed inside the task.
                journals = await Task.Run(() =>
                {
                    using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT kod, nev FROM auditxml_naplok ORDER BY kod";
                    var result = new List<NaploItem>();
                    using var reader = cmd.ExecuteReader();
                    // Every journal starts ticked, so the initial state means "no journal filter".
                    // A null code becomes 0 and a null name becomes an empty string.
                    while (reader.Read())
                        result.Add(new NaploItem
                        {
                            Kod = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                            Nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            IsSelected = true
                        });
                    return result;
                });
            }
            catch { journals = new List<NaploItem>(); }

            // Any failure above leaves an empty list here, which UpdateSelectedNaplokText shows as
            // a dash and GetSelectedNaploCodes treats as unfiltered.
            Naplok = new ObservableCollection<NaploItem>(journals);
            UpdateSelectedNaplokText();
        }

        [RelayCommand]
        private async Task ClearDateFilterAsync()
        {
            // Clearing both dates without the flag would fire two loads, one for each date setter.
            _suppressAutoLoad = true;
            FromDate = null;
            ToDate   = null;
            _suppressAutoLoad = false;
            await LoadDataAsync();
        }

        /// <summary>
        /// Currency and threshold changes ignore _suppressAutoLoad, because they only re-filter
        /// _allRows and never query the database.
        /// </summary>
        partial void OnSelectedCurrencyChanged(string value)
        {
            ApplyFilter();
        }

        partial void OnThresholdPctChanged(double value)
        {
            ApplyFilter();
        }

        partial void OnSelectedDataSourceChanged(DataSourceType value)
        {
            // Only one source-specific filter panel is visible at a time, and it follows the
            // selected source.
            IsNaploFilterVisible = value == DataSourceType.AuditXML;
            IsNavFilterVisible   = value == DataSourceType.NAVHeader;
            if (!_suppressAutoLoad) _ = LoadDataAsync();
        }

        partial void OnSelectedInvoiceDirectionChanged(string value)
        {
            // The direction only affects the NAV query, so a change while AuditXML is selected
            // does not reload.
            if (!_suppressAutoLoad && SelectedDataSource == DataSourceType.NAVHeader)
                _ = LoadDataAsync();
        }

        /// <summary>
        /// Loads started here are fire-and-forget, and a quick series of edits can run several
        /// loads at once. Only the most recently started load overwrites _allRows when it completes.
        /// </summary>
        partial void OnFromDateChanged(DateTime? value)
        {
            // A load started here while another is in flight increments _loadVersion, and the
            // earlier load then discards its result.
            if (!_suppressAutoLoad) _ = LoadDataAsync();
        }

        partial void OnToDateChanged(DateTime? value)
        {
            if (!_suppressAutoLoad) _ = LoadDataAsync();
        }

        /// <summary>
        /// Runs the query for the selected source on a worker thread. It then rebuilds the currency
        /// list, updates the statistics line and applies the in-memory filters. Errors are shown in
        /// a dialog, and the latest load resets IsLoading.
        /// </summary>
        [RelayCommand]
        private async Task LoadDataAsync()
        {
            // Returns before touching IsLoading or _loadVersion, so no in-flight load is
            // superseded when no company is open.
            if (!CompanyGuard.RequireOpen())
                return;

            IsLoading = true;
            // Each call takes a new version. Even the date-validation early return below
            // supersedes earlier in-flight loads, so none of them publishes afterwards.
            var version = ++_loadVersion;
            try
            {
                var sw = Stopwatch.StartNew();
                var dbPath = CompanyGuard.DatabasePath;

                // ----- Validate date range -----
                if (FromDate.HasValue && ToDate.HasValue && FromDate.Value.Date > ToDate.Value.Date)
                {
                    // Only the date part is compared, so equal days with different times are
                    // accepted.
                    Dialog.Warning("A kezdő dátum nem lehet kősőbbi, mint a záró dátum.", "Érvénytelen dátumszűrés");
                    return;
                }

                // Capture date preset as plain values (avoids Nullable<DateTime> type mismatch in ternaries)
                var fromDate = FromDate.HasValue ? FromDate.Value.Date : (DateTime?)null;
                // These locals are copied on the UI thread, so the worker thread does not read the
                // bound properties for the dates.
                var toDate   = ToDate.HasValue   ? ToDate.Value.Date   : (DateTime?)null;

                // Capture napló selection before going async (only for AuditXML)
                var naploCodes = SelectedDataSource == DataSourceType.AuditXML ? GetSelectedNaploCodes() : null;

                // ----- Load FX rows from selected data source -----
                var rows = SelectedDataSource == DataSourceType.NAVHeader
                    ? await Task.Run(() => LoadNavFxRows(dbPath, fromDate, toDate, SelectedInvoiceDirection))
                    : await Task.Run(() => LoadFxRows(dbPath, naploCodes, fromDate, toDate));
                // A newer load has started since this one began, so this result is dropped without
                // touching _allRows or the UI.
                if (version != _loadVersion)
                    return;
                _allRows = rows;

                // ----- Build currency filter list -----
                var currencies = new ObservableCollection<string> { "Összes deviza" };
                // Distinct currencies are sorted ordinally by default string order, for example
                // EUR, GBP, USD, after the fixed all-currencies entry.
                foreach (var c in rows.Select(r => r.Devnem).Distinct().OrderBy(c => c))
                    currencies.Add(c);
                AvailableCurrencies = currencies;

                // If the previous currency no longer occurs in the new data, the selection falls
                // back to all currencies. That setter already runs ApplyFilter once before the
                // call below.
                if (SelectedCurrency != "Összes deviza" && !currencies.Contains(SelectedCurrency))
                    SelectedCurrency = "Összes deviza";

                sw.Stop();
                var dateLabel = (fromDate.HasValue || toDate.HasValue)
                    ? $" • Időszak: {(fromDate?.ToString("yyyy-MM-dd") ?? "...")} – {(toDate?.ToString("yyyy-MM-dd") ?? "...")}"
                    : string.Empty;
                // The journal label appears only when a subset is actually selected, because
                // naploCodes is null when every journal is ticked.
                var naploLabel = SelectedDataSource == DataSourceType.AuditXML && naploCodes != null ? $" • Napló: {SelectedNaplokText}" : string.Empty;
                var sourceLabel = SelectedDataSource == DataSourceType.NAVHeader ? "NAV számlák" : "AuditXML";
                // Elapsed time covers the query plus building the currency list, and the row count
                // is the unfiltered total.
                QueryStatistics = $"Forrás: {sourceLabel}  •  Lekérdezés: {sw.ElapsedMilliseconds} ms  •  {rows.Count:N0} devizás tétel  •  {DateTime.Now:HH:mm:ss}{naploLabel}{dateLabel}";

                ApplyFilter();
            }
            catch (Exception ex)
            {
                // Errors from either loader surface here, and _allRows keeps its previous
                // contents.
                Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
            }
            finally
            {
                // Only the current load clears IsLoading. A superseded load leaves the flag for
                // the newer one.
                if (version == _loadVersion)
                    IsLoading = false;
            }
        }

        private void ApplyFilter()
        {
            // With no data, the rows, counters and chart are still reset, so the previous source's
            // results do not linger.
            if (_allRows.Count == 0)
            {
                Rows = new ObservableCollection<FxAnalysisRow>();
                UpdateSummary(Array.Empty<FxAnalysisRow>());
                BuildChart(Array.Empty<FxAnalysisRow>());
                return;
            }

            IEnumerable<FxAnalysisRow> filtered = _allRows;

            // A null or empty selection is treated like the all-currencies sentinel.
            if (SelectedCurrency != "Összes deviza" && !string.IsNullOrEmpty(SelectedCurrency))
                filtered = filtered.Where(r => r.Devnem == SelectedCurrency);

            var rows = filtered.ToList();

            // Recalculate IsDeviant with current threshold
            foreach (var row in rows)
                row.IsDeviant = row.ElteresPct.HasValue &&
                                Math.Abs(row.ElteresPct.Value) >= ThresholdPct;

            // Re-sort: rows with rate first (by abs% desc), no-rate last
            var sorted = rows
                .OrderBy(r => !r.HasMnbRate ? 1 : 0)   // has rate first
                .ThenByDescending(r => r.ElteresPct.HasValue
                                       ? Math.Abs(r.ElteresPct.Value)
                                       : 0.0)
                .ToList();

            Rows = new ObservableCollection<FxAnalysisRow>(sorted);
            UpdateSummary(sorted);
            BuildChart(sorted);
        }

        private void UpdateSummary(IEnumerable<FxAnalysisRow> rows)
        {
            // The sequence is materialised once so the three counts do not re-enumerate a lazy
            // query.
            var list = rows.ToList();
            int total    = list.Count;
            int deviant  = list.Count(r => r.IsDeviant);
            int noRate   = list.Count(r => !r.HasMnbRate);

            TotalCountText       = $"{total:N0}";
            DeviantCountText     = deviant.ToString();
            MissingRateCountText = noRate.ToString();

            // The deviant message takes priority over the missing-rate message. For example, 2
            // deviant and 3 without a rate reports the 2 deviant items, while 0 deviant and 3
            // without a rate reports the 3 missing rates.
            AnalysisConclusion = total == 0
                ? "Nincs devizás tétel az adatbázisban"
                : deviant == 0 && noRate == 0
                    ? $"✅ Minden tétel ±{ThresholdPct:N1}%-os sávon belül van"
                    : deviant > 0
                        ? $"⚠️ {deviant} tétel meghaladja a ±{ThresholdPct:N1}%-os küszöböt"
                        : $"❓ {noRate} tételnél hiányzik az MNB árfolyamadat";
        }

        private void BuildChart(IEnumerable<FxAnalysisRow> rows)
        {
            // The index order of this list is shared by the three count lists and the X axis
            // labels, so column i of every series belongs to currencies[i].
            var currencies = rows.Select(r => r.Devnem).Distinct().OrderBy(c => c).ToList();

            // An empty input clears the series and both axes instead of leaving the previous chart
            // shown.
            if (currencies.Count == 0)
            {
                Series  = Array.Empty<ISeries>();
                XAxes   = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
                YAxes   = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
                return;
            }

            // Build per-currency counts
            var conformantCounts = new List<int>();
            var deviantCounts    = new List<int>();
            var noRateCounts     = new List<int>();

            foreach (var curr in currencies)
            {
                // The three counts split each currency's rows into disjoint groups that add up to
                // its row total. For example, 10 EUR rows with 7 within the band, 2 deviant and 1
                // without a rate stack to a column of 10.
                var rowsForCurr = rows.Where(r => r.Devnem == curr).ToList();
                conformantCounts.Add(rowsForCurr.Count(r => r.HasMnbRate && !r.IsDeviant));
                deviantCounts.Add(rowsForCurr.Count(r => r.HasMnbRate && r.IsDeviant));
                noRateCounts.Add(rowsForCurr.Count(r => !r.HasMnbRate));
            }

            var colorConformant = SKColor.Parse("#059669");
            var colorDeviant    = SKColor.Parse("#DC2626");
            var colorNoRate     = SKColor.Parse("#9CA3AF");

            // The three series stack in this order, from conformant at the bottom through deviant
            // to missing rate at the top.
            Series = new ISeries[]
            {
                new StackedColumnSeries<int>
                {
                    Name   = "✅ Megfelelő",
                    Values = conformantCounts,
                    Fill   = new SolidColorPaint(colorConformant),
                    Stroke = null,
                    MaxBarWidth = 60
                },
                new StackedColumnSeries<int>
                {
                    Name   = "⚠️ Eltérés",
                    Values = deviantCounts,
                    Fill   = new SolidColorPaint(colorDeviant),
                    Stroke = null,
                    MaxBarWidth = 60
                },
                new StackedColumnSeries<int>
                {
                    Name   = "❓ Hiányzó arf.",
                    Values = noRateCounts,
                    Fill   = new SolidColorPaint(colorNoRate),
                    Stroke = null,
                    MaxBarWidth = 60
                }
            };

            XAxes = new[]
            {
                new LiveChartsCore.SkiaSharpView.Axis
                {
                    // Labels are positional, so they line up with the count lists only because
                    // both come from the same sorted currency list.
                    Labels      = currencies.ToArray(),
                    TextSize    = 14,
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#374151")),
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB"))
                }
            };

            YAxes = new[]
            {
                new LiveChartsCore.SkiaSharpView.Axis
                {
                    // MinStep 1 and MinLimit 0 keep the item-count axis on whole numbers starting
                    // at zero.
                    Name           = "Tételek száma",
                    NameTextSize   = 12,
                    TextSize       = 11,
                    MinStep        = 1,
                    MinLimit       = 0,
                    Labeler        = v => $"{v:N0}",
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                    LabelsPaint     = new SolidColorPaint(SKColor.Parse("#6B7280")),
                    NamePaint       = new SolidColorPaint(SKColor.Parse("#374151"))
                }
            };
        }

        /// <summary>
        /// Each result row is one document number and currency pair, formed by aggregating its
        /// non-HUF ledger items.
        /// </summary>
        private static List<FxAnalysisRow> LoadFxRows(string dbPath, List<int> naploCodes, DateTime? fromDate, DateTime? toDate)
        {
            // Both clauses are either empty or begin with " AND ", so they splice directly after
            // the fixed WHERE conditions.
            var dateClause    = BuildDateFilterClause(fromDate, toDate);
            var journalClause = BuildJournalFilterClause(naploCodes);

            // The booked rate is |sum HUF| / |sum foreign|, for example 41000 / 100 = 410. The
            // rate lookup uses the earliest item date, falling back to the document date, while
            // the date filter tests the document date. The lateral join takes the newest MNB rate
            // on or before that date, divided by its unit, for example 250 per 100 units gives
            // 2.5. With no such rate the deviation is null. The deviation is (410 - 400) / 400 *
            // 100 = 2.5. HAVING drops pairs whose foreign sum nets to zero.
            var sql = $$"""
                WITH fx_tetelek AS (
                    SELECT
                        b.bizszam,
                        COALESCE(MIN(t.teljdatum), MIN(b.datum))      AS biz_datum,
                        COALESCE(MAX(NULLIF(TRIM(t.szoveg), '')), '') AS szoveg,
                        UPPER(TRIM(t.devnem))                         AS devnem,
                        SUM(COALESCE(t.devosszeg, 0))                 AS devosszeg,
                        SUM(COALESCE(t.osszeg, 0))                    AS osszeg,
                        CASE WHEN ABS(SUM(COALESCE(t.devosszeg, 0))) > 0
                             THEN ABS(SUM(COALESCE(t.osszeg, 0))) / ABS(SUM(COALESCE(t.devosszeg, 0)))
                             ELSE NULL END                                                      AS konyvelt_arfolyam,
                        COALESCE(MAX(NULLIF(TRIM(p.nev), '')), '')                              AS partner_nev,
                        COALESCE(string_agg(DISTINCT CAST(t.tartozik AS VARCHAR), ', '), '')    AS tartozik_szamla,
                        COALESCE(string_agg(DISTINCT CAST(t.kovetel AS VARCHAR), ', '), '')     AS kovetel_szamla
                    FROM auditxml_tetelek t
                    JOIN  auditxml_bizonylatok b ON t.bizid = b.bizid
                    LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                    WHERE t.devnem IS NOT NULL
                      AND TRIM(t.devnem) != ''
                      AND UPPER(TRIM(t.devnem)) != 'HUF'
                      {{dateClause}}{{journalClause}}
                    GROUP BY b.bizszam, UPPER(TRIM(t.devnem))
                    HAVING SUM(COALESCE(t.devosszeg, 0)) != 0
                )
                SELECT
                    fx.bizszam,
                    fx.biz_datum,
                    fx.szoveg,
                    fx.devnem,
                    fx.devosszeg,
                    fx.osszeg,
                    fx.konyvelt_arfolyam,
                    er.mnb_arfolyam,
                    er.mnb_rate_date,
                    CASE
                        WHEN er.mnb_arfolyam IS NOT NULL
                         AND fx.konyvelt_arfolyam IS NOT NULL
                         AND er.mnb_arfolyam > 0
                        THEN (fx.konyvelt_arfolyam - er.mnb_arfolyam)
                             / er.mnb_arfolyam * 100.0
                        ELSE NULL
                    END                                              AS elteres_pct,
                    fx.partner_nev,
                    fx.tartozik_szamla,
                    fx.kovetel_szamla
                FROM fx_tetelek fx
                LEFT JOIN LATERAL (
                    SELECT rate_huf / unit AS mnb_arfolyam,
                           rate_date       AS mnb_rate_date
                    FROM currency_exchange_rates
                    WHERE currency_code = fx.devnem
                      AND source        = 'mnb'
                      AND rate_date    <= fx.biz_datum
                    ORDER BY rate_date DESC
                    LIMIT 1
                ) er ON true
                ORDER BY
                    CASE WHEN elteres_pct IS NULL THEN 1 ELSE 0 END,
                    ABS(elteres_pct) DESC NULLS LAST
                """;

            var result = new List<FxAnalysisRow>();

            // The connection is read-only and opened per call on the worker thread, and it is
            // disposed when the method returns.
            using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            using var reader = cmd.ExecuteReader();
            // Column positions follow the SELECT list. Null text becomes an empty string, null
            // amounts become 0, and null rates or dates stay null.
            while (reader.Read())
            {
                result.Add(new FxAnalysisRow
                {
                    Bizszam      = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    BizDatum     = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                    Szoveg       = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Devnem       = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    DevOsszeg    = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                    Osszeg       = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                    KonyveltArfolyam = reader.IsDBNull(6) ? null : Convert.ToDouble(reader.GetValue(6)),
                    MnbArfolyam  = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                    MnbRateDate  = reader.IsDBNull(8) ? null : reader.GetDateTime(8),
                    ElteresPct   = reader.IsDBNull(9) ? null : reader.GetDouble(9),
                    PartnerNev   = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    TartozikSzamla = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    KovetelSzamla  = reader.IsDBNull(12) ? "" : reader.GetString(12),
                });
            }

            return result;
        }

        /// <summary>
        /// Both bounds are inclusive and compared as dates. For example, only a start date yields "
        /// AND CAST(b.datum AS DATE) &gt;= 'yyyy-MM-dd'", and no bounds yield an empty string.
        /// </summary>
        private static string BuildDateFilterClause(DateTime? fromDate, DateTime? toDate)
        {
            var clauses = new List<string>();
            if (fromDate.HasValue) clauses.Add($"CAST(b.datum AS DATE) >= '{fromDate.Value:yyyy-MM-dd}'");
            if (toDate.HasValue)   clauses.Add($"CAST(b.datum AS DATE) <= '{toDate.Value:yyyy-MM-dd}'");
            return clauses.Count > 0 ? " AND " + string.Join(" AND ", clauses) : string.Empty;
        }

        /// <summary>
        /// Same shape as the journal version, but it tests the NAV header's issue_date column.
        /// </summary>
        private static string BuildNavDateFilterClause(DateTime? fromDate, DateTime? toDate)
        {
            var clauses = new List<string>();
            if (fromDate.HasValue) clauses.Add($"issue_date >= '{fromDate.Value:yyyy-MM-dd}'");
            if (toDate.HasValue)   clauses.Add($"issue_date <= '{toDate.Value:yyyy-MM-dd}'");
            return clauses.Count > 0 ? " AND " + string.Join(" AND ", clauses) : string.Empty;
        }

        private static List<FxAnalysisRow> LoadNavFxRows(string dbPath, DateTime? fromDate, DateTime? toDate, string selectedDirection)
        {
            var dateClause = BuildNavDateFilterClause(fromDate, toDate);
            // Only the two specific direction labels add a condition. "Mindkettő" or any other
            // value leaves both directions in the result.
            var directionClause = selectedDirection switch
            {
                "Bejövő" => " AND invoice_direction = 'INBOUND'",
                "Kimenő" => " AND invoice_direction = 'OUTBOUND'",
                _ => string.Empty
            };

            // Each invoice header is one row, with no grouping. The partner is the customer for
            // outbound invoices and the supplier otherwise. The booked rate comes from the
            // header's stored exchange rate rather than from a division. The MNB lookup and the
            // deviation formula match LoadFxRows, and the text and account columns are returned
            // blank so that both loaders produce the same columns.
            var sql = $$"""
                WITH nav_fx AS (
                    SELECT
                        invoice_number                                      AS bizszam,
                        issue_date                                          AS biz_datum,
                        CASE invoice_direction
                             WHEN 'OUTBOUND' THEN COALESCE(customer_name, '')
                             ELSE COALESCE(supplier_name, '') END           AS partner_nev,
                        UPPER(TRIM(currency_code))                          AS devnem,
                        invoice_gross_amount                                AS devosszeg,
                        invoice_gross_amount_huf                            AS osszeg,
                        CAST(exchange_rate AS DOUBLE)                       AS konyvelt_arfolyam
                    FROM v_nav_invoice_head
                    WHERE currency_code IS NOT NULL
                      AND TRIM(currency_code) != ''
                      AND UPPER(TRIM(currency_code)) != 'HUF'
                      AND invoice_gross_amount IS NOT NULL
                      AND invoice_gross_amount != 0{{dateClause}}{{directionClause}}
                )
                SELECT
                    nav_fx.bizszam,
                    nav_fx.biz_datum,
                    ''                                                      AS szoveg,
                    nav_fx.devnem,
                    nav_fx.devosszeg,
                    nav_fx.osszeg,
                    nav_fx.konyvelt_arfolyam,
                    er.mnb_arfolyam,
                    er.mnb_rate_date,
                    CASE
                        WHEN er.mnb_arfolyam IS NOT NULL
                         AND nav_fx.konyvelt_arfolyam IS NOT NULL
                         AND er.mnb_arfolyam > 0
                        THEN (nav_fx.konyvelt_arfolyam - er.mnb_arfolyam)
                             / er.mnb_arfolyam * 100.0
                        ELSE NULL
                    END                                                     AS elteres_pct,
                    nav_fx.partner_nev,
                    ''                                                      AS tartozik_szamla,
                    ''                                                      AS kovetel_szamla
                FROM nav_fx
                LEFT JOIN LATERAL (
                    SELECT rate_huf / unit AS mnb_arfolyam,
                           rate_date       AS mnb_rate_date
                    FROM currency_exchange_rates
                    WHERE currency_code = nav_fx.devnem
                      AND source        = 'mnb'
                      AND rate_date    <= nav_fx.biz_datum
                    ORDER BY rate_date DESC
                    LIMIT 1
                ) er ON true
                ORDER BY
                    CASE WHEN elteres_pct IS NULL THEN 1 ELSE 0 END,
                    ABS(elteres_pct) DESC NULLS LAST
                """;

            var result = new List<FxAnalysisRow>();

            using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Text and account fields are set to empty strings directly rather than read from
                // the constant columns.
                result.Add(new FxAnalysisRow
                {
                    Bizszam      = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    BizDatum     = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                    Szoveg       = "",
                    Devnem       = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    DevOsszeg    = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                    Osszeg       = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                    KonyveltArfolyam = reader.IsDBNull(6) ? null : Convert.ToDouble(reader.GetValue(6)),
                    MnbArfolyam  = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                    MnbRateDate  = reader.IsDBNull(8) ? null : reader.GetDateTime(8),
                    ElteresPct   = reader.IsDBNull(9) ? null : reader.GetDouble(9),
                    PartnerNev   = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    TartozikSzamla = "",
                    KovetelSzamla  = "",
                });
            }

            return result;
        }

        /// <summary>
        /// A null list yields no clause ("all journals"); an empty list yields a clause that
        /// matches nothing, so an empty selection gives no rows.
        /// </summary>
        private static string BuildJournalFilterClause(List<int> naploCodes)
        {
            if (naploCodes == null)
                return string.Empty;
            if (naploCodes.Count == 0)
                return " AND FALSE";

            // Codes are joined into an IN list, for example [1, 5] gives " AND b.naplo IN (1, 5)",
            // which filters on the document's journal.
            var codes = string.Join(", ", naploCodes);
            return $@" AND b.naplo IN ({codes})";
        }

        /// <summary>
        /// Ceg.ev értékéből (pl. '2025-01-01') az év számát adja vissza.
        /// </summary>
        private static bool TryResolveOpenCompanyYear(out int year)
        {
            // year is reset to 0 so every false return leaves it at 0.
            year = 0;
            var cegEv = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(cegEv))
                return false;

            // A value that is itself a plain year in the range 1900–2100 is accepted directly.
            if (int.TryParse(cegEv, out year) && year >= 1900 && year <= 2100)
                return true;

            // Otherwise all digits are concatenated and the first four are tried. For example, "FY
            // 2024" gives digits "2024", which becomes 2024, while a value with fewer than four
            // digits fails.
            var digits = new string(cegEv.Where(char.IsDigit).ToArray());
            if (digits.Length >= 4 && int.TryParse(digits[..4], out year) && year >= 1900 && year <= 2100)
                return true;

            year = 0;
            return false;
        }
    }
}
