/*
 * Loads monthly balance movements per account from the company's DuckDB database, flags unusual
 * months, and exposes summary texts, a filterable row list and a closing-balance trend chart for
 * binding. LoadDataAsync validates the threshold and cleans the account filter on the UI thread,
 * then runs the SQL in LoadBalanceMovements on a background task. Back on the calling context it
 * runs FlagAnomalies, fills the summary properties and stores the result in _allRows. ApplyFilter
 * and UpdateChart both read _allRows, so toggling the anomaly filter or selecting a row never
 * queries the database again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace NortaLio.ViewModels
{
    /// <summary>
    /// ViewModel a számlák egyenlegmozgás-elemzéséhez.
    /// </summary>
    public partial class BalanceMovementViewModel : ObservableObject
    {
        // =============================================================
        //  Observable Properties
        // =============================================================
        
        [ObservableProperty]
        private string _accountFilterInput = string.Empty;

        /// <summary>
        /// Threshold as a percentage in text form, parsed and range-checked only when LoadDataAsync
        /// runs; editing it has no effect until the next load.
        /// </summary>
        [ObservableProperty]
        private string _anomaliaKuszobInput = "50";

        /// <summary>
        /// Changing this re-runs ApplyFilter through the generated change hook, filtering the
        /// cached rows without a new query.
        /// </summary>
        [ObservableProperty]
        private bool _showOnlyAnomalies;

        /// <summary>
        /// Replaced wholesale by ApplyFilter rather than modified in place, so the view always
        /// receives a new collection instance.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BalanceMovementRow> _rows = new();

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _queryStatistics = string.Empty;

        [ObservableProperty]
        private string _analyzedAccountsText = "–";

        [ObservableProperty]
        private string _anomalyCountText = "–";

        [ObservableProperty]
        private string _maxJumpText = "–";

        [ObservableProperty]
        private string _analysisConclusion = string.Empty;

        /// <summary>
        /// Drives the chart: every change calls UpdateChart, and setting it to null clears the
        /// chart.
        /// </summary>
        [ObservableProperty]
        private BalanceMovementRow? _selectedRow;

        [ObservableProperty]
        private string _chartTitle = "📈 Válasszon ki egy számlát a trenddiagram megtekintéséhez";

        // LiveCharts 2
        [ObservableProperty]
        private ISeries[] _series = Array.Empty<ISeries>();

        /// <summary>
        /// X and Y axes are rebuilt together with Series in UpdateChart and emptied together in
        /// ClearChart, so labels and values stay in step.
        /// </summary>
        [ObservableProperty]
        private Axis[] _xAxes = Array.Empty<Axis>();

        [ObservableProperty]
        private Axis[] _yAxes = Array.Empty<Axis>();

        // Cached data for chart updates
        private List<BalanceMovementRow> _allRows = new();

        // =============================================================
        //  Commands
        // =============================================================

        [RelayCommand]
        private async Task LoadDataAsync()
        {
            // Stops before any validation or loading when CompanyGuard.RequireOpen reports false.
            if (!CompanyGuard.RequireOpen()) return;

            // Küszöbérték validálása
            if (!double.TryParse(AnomaliaKuszobInput?.Replace(",", "."), NumberStyles.Any,
                                 CultureInfo.InvariantCulture, out var kuszob) || kuszob <= 0 || kuszob > 1000)
            {
                // The comma is replaced before parsing with the invariant culture, so "12,5" and
                // "12.5" both become 12.5; "0", negative values and anything above 1000 land here.
                Dialog.Warning(
                    "Az anomália küszöb értéke 1–1000 közé essen!",
                    "Érvénytelen érték");
                return;
            }

            // Setting SelectedRow to null clears the chart through its change hook only if a row
            // was selected. The explicit ClearChart covers the case where it was already null and
            // no change fires.
            IsLoading = true;
            SelectedRow = null;
            ClearChart();

            try
            {
                // Times only the query and flagging; the summary property updates that follow are
                // outside the measured span.
                var sw = Stopwatch.StartNew();

                // dbPath a UI threadben
                string dbPath = CompanyGuard.DatabasePath;

                // Számlaszám szűrő karakterszűrése.
                // Az engedélyezett karakterek: betűk, számok, kötőjelek.
                string safeFilter = new string((AccountFilterInput ?? string.Empty)
                                               .Where(c => char.IsLetterOrDigit(c) || c == '-')
                                               .ToArray());

                // The background lambda receives only the two plain strings, not view-model
                // properties. The query result comes back as a fresh list that no bound view is
                // using yet.
                var rows = await Task.Run(() =>
                    LoadBalanceMovements(dbPath, safeFilter));

                // Anomália flag-ek beállítása (Task.Run-on kívül)
                FlagAnomalies(rows, kuszob);

                // After the await, flagging runs on the resumed context and mutates the rows
                // before they are published to _allRows or Rows.
                sw.Stop();

                // Assigned only after a successful load, so on an exception the previous rows,
                // summary texts and list remain in place.
                _allRows = rows;

                // Összesítés
                int accountCount = rows.Select(r => r.Szamlaszam).Distinct().Count();
                // Counts distinct account numbers across all loaded rows, regardless of the
                // anomaly filter.
                int anomalyCount = rows.Count(r => r.IsAnomaly);
                // Max throws on an empty sequence, so an empty result reports 0 instead.
                decimal maxJump  = rows.Count > 0 ? rows.Max(r => Math.Abs(r.Valtozas)) : 0;

                AnalyzedAccountsText = $"{accountCount:N0}";
                AnomalyCountText     = $"{anomalyCount:N0}";
                MaxJumpText          = $"{maxJump:N0}";

                // The threshold is shown with N0, so a fractional value such as 12.5 is displayed
                // rounded in the conclusion text.
                AnalysisConclusion = anomalyCount == 0
                    ? $"✅ Nem találhatók szokatlan egyenleg-mozgások ({kuszob:N0}%-os küszöb felett)"
                    : $"⚠️ {anomalyCount} szokatlan egyenleg-mozgás azonosítva ({kuszob:N0}%-os küszöbnél)";

                // Row count here is monthly rows, one per account and month that had postings, not
                // individual ledger entries.
                QueryStatistics =
                    $"Lekérdezés: {sw.ElapsedMilliseconds} ms • " +
                    $"Számlák: {accountCount:N0} • " +
                    $"Havi sorok: {rows.Count:N0} • {DateTime.Now:HH:mm:ss}";

                // Re-applies the current anomaly toggle to the newly loaded rows.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Dialog.Error(
                    $"Hiba az adatok betöltése során:\n\n{ex.Message}",
                    "Hiba");
            }
            finally
            {
                // Runs on both success and failure, so the loading indicator cannot stay on after
                // an error.
                IsLoading = false;
            }
        }

        // =============================================================
        //  Filter
        // =============================================================

        private void ApplyFilter()
        {
            // Always starts from the full cached set, so switching the toggle off restores every
            // row.
            var filtered = ShowOnlyAnomalies
                ? _allRows.Where(r => r.IsAnomaly)
                : _allRows;

            Rows = new ObservableCollection<BalanceMovementRow>(filtered);
        }

        // OnShowOnlyAnomaliesChanged – generálva az ObservablePropertyGenerator-ral
        partial void OnShowOnlyAnomaliesChanged(bool value) => ApplyFilter();

        // OnSelectedRowChanged – generálva az ObservablePropertyGenerator-ral
        partial void OnSelectedRowChanged(BalanceMovementRow? value) => UpdateChart(value);

        // =============================================================
        //  Anomália detektálás – C# ciklus
        // =============================================================

        private static void FlagAnomalies(List<BalanceMovementRow> rows, double kuszob)
        {
            // Each row is judged only on its own values; no rule compares it with other months of
            // the same account.
            foreach (var group in rows.GroupBy(r => r.Szamlaszam))
            {
                foreach (var row in group)
                {
                    // Collects every rule that matches, so one month can carry several anomaly
                    // labels joined with " • ".
                    var tipusok = new List<string>();

                    // 1) Változás-százalék
                    if (row.ValtozasPct >= kuszob)
                        tipusok.Add($"⚠️ {row.ValtozasPctFormatted} változás");

                    // 2) Előjelváltás nagy összegnél
                    if (Math.Abs(row.Nyito) > 1000 && Math.Abs(row.Zaro) > 1000 &&
                        Math.Sign((double)row.Nyito) != Math.Sign((double)row.Zaro))
                        tipusok.Add("🔄 Előjel-váltás");

                    // Rows matching no rule are left untouched; they keep whatever IsAnomaly and
                    // AnomaliaTipus they were constructed with.
                    if (tipusok.Count > 0)
                    {
                        // Sign-change example: opening 5000 and closing -2000 are both above 1000
                        // in absolute value with opposite signs, so the row is flagged. An opening
                        // balance of 0 can never trigger this rule.
                        row.IsAnomaly        = true;
                        row.AnomaliaTipus    = string.Join(" • ", tipusok);
                    }
                }
            }
        }

        // =============================================================
        //  Adatbetöltő – DuckDB SQL (window functions)
        // =============================================================

        /// <summary>
        /// Betölti a BDW havi egyenlegmozgásait DuckDB window function-nel.
        /// FONTOS: auditxml_tetelek és auditxml_szamlaszamok táblák.
        /// </summary>
        /// <param name="databasePath">Aktív DuckDB fájl abszolút útja.</param>
        /// <param name="accountFilter">
        /// Számlaszám prefix szűrő (üres = minden számla).
        /// CALLER felelős a bemenet karakterszűréséért (alfanumerikus + kötőjel).
        /// </param>
        private static List<BalanceMovementRow> LoadBalanceMovements(
            string databasePath, string accountFilter)
        {
            // An empty filter switches the query to the top-150 mode; a non-empty one restricts
            // both posting branches by account-number prefix instead.
            bool hasFilter = !string.IsNullOrEmpty(accountFilter);

            // ── WHERE feltételek – már szűrt sub-queryk belsejében ──────────────
            // A számlaszám prefix szűrő a GROUP BY ELŐTT szűr, így a pre-filter
            // a forgalom-számítást is helyesen csak az érintett számlákra végzi.
            string tartozikWhere = hasFilter
                ? " AND t.tartozik LIKE $accountFilter"
                : string.Empty;
            // Each branch filters its own account column, so an entry is counted for a matching
            // debit account even when its credit account does not match, and vice versa.
            string kovetelWhere  = hasFilter
                ? " AND t.kovetel  LIKE $accountFilter"
                : string.Empty;

            // Top 150 számla (forgalom szerint) – csak szűrés nélkül alkalmaz
            string topAccountsCte = hasFilter
                ? string.Empty
                : """
                top_accounts AS (
                    SELECT szamlaszam FROM (
                        SELECT tartozik AS szamlaszam, SUM(ABS(osszeg)) AS forgalom
                        FROM auditxml_tetelek
                        WHERE teljdatum IS NOT NULL AND tartozik IS NOT NULL AND tartozik != ''
                        GROUP BY 1
                        UNION ALL
                        SELECT kovetel, SUM(ABS(osszeg))
                        FROM auditxml_tetelek
                        WHERE teljdatum IS NOT NULL AND kovetel IS NOT NULL AND kovetel != ''
                        GROUP BY 1
                    ) sub
                    GROUP BY szamlaszam
                    ORDER BY SUM(forgalom) DESC
                    LIMIT 150
                ),
                """;

            // The joins and the CTE are emitted only together; without the filter both joins
            // require top_accounts to exist, and with it none of them appear.
            string topJoinTartozik = hasFilter
                ? string.Empty
                : " INNER JOIN top_accounts ta ON t.tartozik = ta.szamlaszam";
            string topJoinKovetel = hasFilter
                ? string.Empty
                : " INNER JOIN top_accounts ta ON t.kovetel  = ta.szamlaszam";

            // Each posting becomes two movements, +amount on the debit side and +amount on the
            // credit side, and the monthly net is debit minus credit. The running sums over
            // ev*100+honap then give the balances, ordering e.g. 112 before 201. With monthly nets
            // 100 and -30, the first month gets opening 0 (COALESCE over an empty window) and
            // closing 100; the second gets opening 100 and closing 70. Months without postings
            // produce no row, so the opening balance equals the closing balance of the previous
            // month that had postings.
            string sql = $"""
                WITH {topAccountsCte}monthly AS (
                    SELECT
                        szamlaszam,
                        ev, honap,
                        SUM(tartozik_o)             AS tartozik,
                        SUM(kovetel_o)              AS kovetel,
                        SUM(tartozik_o - kovetel_o) AS netto_mozgas
                    FROM (
                        -- Tartozik ág: a terhelendő számla kap +osszeg mozgást
                        SELECT
                            t.tartozik                                          AS szamlaszam,
                            CAST(EXTRACT(YEAR  FROM t.teljdatum) AS INTEGER)   AS ev,
                            CAST(EXTRACT(MONTH FROM t.teljdatum) AS INTEGER)   AS honap,
                            t.osszeg                                            AS tartozik_o,
                            CAST(0 AS DECIMAL)                                  AS kovetel_o
                        FROM auditxml_tetelek t{topJoinTartozik}
                        WHERE t.teljdatum IS NOT NULL
                          AND t.tartozik IS NOT NULL
                          AND t.tartozik != ''{tartozikWhere}

                        UNION ALL

                        -- Kovetel ág: a jóváírandó számla kap +osszeg mozgást a kovetel oldalon
                        SELECT
                            t.kovetel                                           AS szamlaszam,
                            CAST(EXTRACT(YEAR  FROM t.teljdatum) AS INTEGER)   AS ev,
                            CAST(EXTRACT(MONTH FROM t.teljdatum) AS INTEGER)   AS honap,
                            CAST(0 AS DECIMAL)                                  AS tartozik_o,
                            t.osszeg                                            AS kovetel_o
                        FROM auditxml_tetelek t{topJoinKovetel}
                        WHERE t.teljdatum IS NOT NULL
                          AND t.kovetel IS NOT NULL
                          AND t.kovetel != ''{kovetelWhere}
                    ) moves
                    GROUP BY szamlaszam, ev, honap
                ),
                with_running AS (
                    SELECT
                        m.szamlaszam,
                        m.ev, m.honap,
                        m.tartozik, m.kovetel,
                        COALESCE(
                            SUM(m.netto_mozgas) OVER (
                                PARTITION BY m.szamlaszam
                                ORDER BY m.ev * 100 + m.honap
                                ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING
                            ), 0
                        ) AS nyito,
                        SUM(m.netto_mozgas) OVER (
                            PARTITION BY m.szamlaszam
                            ORDER BY m.ev * 100 + m.honap
                            ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW
                        ) AS zaro
                    FROM monthly m
                )
                SELECT
                    r.szamlaszam,
                    COALESCE(s.nev, '') AS szamla_nev,
                    r.ev, r.honap,
                    r.nyito, r.tartozik, r.kovetel, r.zaro
                FROM with_running r
                LEFT JOIN auditxml_szamlaszamok s ON r.szamlaszam = s.kod
                ORDER BY r.szamlaszam, r.ev * 100 + r.honap
                """;

            // Rows arrive ordered by account and period, and this order is kept in the returned
            // list.
            var result = new List<BalanceMovementRow>();

            // ⚠️ MINDIG DatabaseConnectionHelper.CreateReadOnlyConnection – NE cseréld!
            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
            using var command    = connection.CreateCommand();
            command.CommandText  = sql;
            // The parameter is added only when the SQL contains $accountFilter. The appended "%"
            // turns the cleaned input into a prefix match, e.g. "381" matches "3811" and "38100".
            if (hasFilter)
                command.Parameters.Add(new DuckDBParameter("accountFilter", accountFilter + "%"));
            // Column indexes below follow the SELECT list order: account, name, year, month,
            // opening, debit, credit, closing.
            using var reader     = command.ExecuteReader();

            while (reader.Read())
            {
                // Year and month are read without null checks because both branches exclude rows
                // with a null teljdatum; the amounts fall back to 0 when null.
                result.Add(new BalanceMovementRow
                {
                    Szamlaszam = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    SzamlaNev  = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    Ev         = reader.GetInt32(2),
                    Honap      = reader.GetInt32(3),
                    Nyito      = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                    Tartozik   = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                    Kovetel    = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6),
                    Zaro       = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7)
                });
            }

            // The connection, command and reader are disposed by their using declarations when the
            // method returns.
            return result;
        }

        // =============================================================
        //  Chart frissítés
        // =============================================================

        private void UpdateChart(BalanceMovementRow? row)
        {
            // A null row occurs when the selection is cleared, including the reset at the start of
            // each load.
            if (row == null)
            {
                ClearChart();
                return;
            }

            // Reads the full cache, not the filtered Rows, so the chart shows every month of the
            // account even while only anomalies are listed.
            var related = _allRows
                .Where(r => r.Szamlaszam == row.Szamlaszam)
                .OrderBy(r => r.Ev * 100 + r.Honap)
                .ToList();

            // Guards against a selected row whose account is no longer in the cache after a
            // reload.
            if (related.Count == 0)
            {
                ClearChart();
                return;
            }

            // Labels and values are built from the same sorted list, so the label at each index
            // belongs to the value at that index.
            var xLabels = related.Select(r => r.IdoszakFormatted).ToArray();
            // LineSeries<double> needs double values, so the decimal closing balances are
            // converted here.
            var yValues = related.Select(r => (double)r.Zaro).ToArray();

            // A single line series of closing balances; Fill is null so the area under the line
            // stays unfilled.
            Series = new ISeries[]
            {
                new LineSeries<double>
                {
                    Name       = "Záró egyenleg",
                    Values     = yValues,
                    Fill       = null,
                    Stroke     = new SolidColorPaint(new SKColor(99, 102, 241)) { StrokeThickness = 2 },
                    GeometryStroke = new SolidColorPaint(new SKColor(99, 102, 241)) { StrokeThickness = 2 },
                    GeometrySize = 8
                }
            };

            // Labels are rotated to fit one label per month on the axis.
            XAxes = new Axis[]
            {
                new Axis
                {
                    Labels        = xLabels,
                    TextSize      = 10,
                    LabelsRotation = -30
                }
            };

            // Y values are formatted with N0, showing whole numbers with group separators.
            YAxes = new Axis[]
            {
                new Axis
                {
                    Labeler  = v => $"{v:N0}",
                    TextSize = 10
                }
            };

            // Falls back to the account number alone when the account has no name, which
            // LoadBalanceMovements stores as an empty string.
            string szlaInfo = string.IsNullOrEmpty(row.SzamlaNev)
                ? row.Szamlaszam
                : $"{row.Szamlaszam} – {row.SzamlaNev}";
            ChartTitle = $"📈 {szlaInfo}";
        }

        /// <summary>
        /// Resets the chart and title to the same state as the field initializers, the view shown
        /// before any selection.
        /// </summary>
        private void ClearChart()
        {
            Series = Array.Empty<ISeries>();
            XAxes  = Array.Empty<Axis>();
            YAxes  = Array.Empty<Axis>();
            ChartTitle = "📈 Válasszon ki egy számlát a trenddiagram megtekintéséhez";
        }
    }
}
