/*
 * Exposes read-only ledger and invoice queries as kernel functions that a language model can call,
 * and each one returns finished Hungarian text or a Markdown table rather than data objects. Every
 * database function opens its own read-only connection through the injected service and the stored
 * path, and builds a single SQL command with positional ? placeholders. Values are bound through
 * SqlParameterBindingHelper in placeholder order, and the reader rows are then formatted into
 * strings. Argument checks run before the try block and return a message. Any later exception is
 * caught and returned as an error line, so callers always receive a string. One function reads
 * quota data from a service resolved from the WPF application's container instead of the database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NortaLio;
using EvraTia.Shared.Library.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel;
using NortaLio.Services.Interfaces;

namespace NortaLio.Services
{
    /// <summary>
    /// Holds no state beyond the two constructor-supplied references, so the kernel functions are
    /// independent of each other and can run in any order. Nothing opened in one call is reused by
    /// another.
    /// </summary>
    public class DatabasePlugin
    {
        /// <summary>
        /// Source of connections. Each function asks it for a fresh read-only connection and
        /// disposes that connection through using when the method returns.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Passed unchanged to OpenReadOnlyConnection on every call and fixed for the life of the
        /// plugin, so every query in the class reads the same database.
        /// </summary>
        private readonly string _databasePath;

        /// <summary>
        /// Lists partners with few ledger items. It groups items by partner name and tax number,
        /// keeps groups whose item count is at most minTransactions, and shows the 20 with the
        /// largest absolute turnover. The parameter works as an inclusive upper bound in HAVING.
        /// With the default 3, a partner with 3 items is listed and one with 4 is not.
        /// </summary>
        [KernelFunction]
        [Description("Szokatlan partnerkapcsolatok azonosítása - új vagy ritka partnerek")]
        public async Task<string> FindUnusualPartnerRelationshipsAsync(
            [Description("Minimum tranzakciószám a szokatlanság meghatározásához (alapértelmezett: 3)")] int minTransactions = 3)
        {
            try
            {
                // A new read-only connection is opened for this call and disposed together with
                // the command and reader when the method exits. The same pattern appears in every
                // database function below.
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                // The WHERE test on p.nev turns the LEFT JOIN into an inner match, so only items
                // linked to a named partner are counted. aktiv_honapok counts distinct month
                // numbers without the year. Items from January of two different years therefore
                // count as one active month. Ordering by absolute turnover treats credits and
                // debits alike.
                command.CommandText = @"
                SELECT 
                    p.nev as partner_nev,
                    p.adoszam,
                    COUNT(*) as tranzakciok_szama,
                    SUM(ABS(t.osszeg)) as ossz_forgalom,
                    MIN(t.teljdatum) as elso_tranzakcio,
                    MAX(t.teljdatum) as utolso_tranzakcio,
                    COUNT(DISTINCT CAST(EXTRACT(MONTH FROM t.teljdatum) AS INTEGER)) as aktiv_honapok
                FROM auditxml_tetelek t
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE p.nev IS NOT NULL AND p.nev != ''
                GROUP BY p.nev, p.adoszam
                HAVING COUNT(*) <= ?
                ORDER BY ossz_forgalom DESC
                LIMIT 20";

                // Binds minTransactions to the only placeholder, the one in HAVING. This query has
                // no other parameters.
                SqlParameterBindingHelper.AddIntParameter(command, minTransactions);

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The WHERE clause already excludes empty names, so the fallback name is a
                    // guard only. Tax numbers and dates can still be null, and they print as empty
                    // strings.
                    var partnerNev = reader.IsDBNull(0) ? "Ismeretlen" : reader.GetString(0);
                    var adoszam = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var transzCount = reader.GetInt32(2);
                    var forgalom = reader.GetDecimal(3);
                    var elso = reader.IsDBNull(4) ? "" : reader.GetDateTime(4).ToString("yyyy-MM-dd");
                    var utolso = reader.IsDBNull(5) ? "" : reader.GetDateTime(5).ToString("yyyy-MM-dd");
                    var aktivHonapok = reader.GetInt32(6);
                    
                    // Only counts of 1 and 2 get a marker. Three or more items, possible with the
                    // default or a raised minTransactions, appear without one.
                    var ritkasagJelzes = "";
                    if (transzCount == 1) ritkasagJelzes = " ⚠️ EGYSZERI";
                    else if (transzCount == 2) ritkasagJelzes = " ⚠️ RITKA";
                    
                    results.Add($"- {partnerNev} ({adoszam}){ritkasagJelzes}\n" +
                               $"  Forgalom: {forgalom:N0} Ft | Tranzakciók: {transzCount} db | Aktív hónapok: {aktivHonapok}\n" +
                               $"  Első: {elso} | Utolsó: {utolso}");
                }
                
                // The count in the heading is the number of listed partners, which LIMIT caps at
                // 20. When no partner qualifies, a fixed message replaces the list.
                return results.Count > 0 ? $"🔍 Szokatlan partnerkapcsolatok ({results.Count} db):\n\n" + string.Join("\n\n", results) : "Nem találtam szokatlan partnerkapcsolatokat.";
            }
            catch (Exception ex)
            {
                // Any failure, such as a connection, SQL or type-read error, becomes a returned
                // message, so the model sees text instead of an exception.
                return $"Hiba a szokatlan partnerek keresése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Flags calendar months whose item count is far from the monthly mean. The SQL returns one
        /// row per year and month. The C# code then computes the mean and the population standard
        /// deviation, which divides by the number of months, and marks months above mean + 2σ or
        /// below half the mean. Months with no items produce no row, so they cannot be flagged and
        /// do not lower the mean.
        /// </summary>
        [KernelFunction]
        [Description("Szokatlan tranzakciós gyakoriságok azonosítása - időszakonként")]
        public async Task<string> FindUnusualTransactionFrequencyAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                // Items with a null date are excluded, so they count in no month. Grouping and
                // ordering use positions 1 and 2, the year and month columns, which gives
                // chronological rows.
                command.CommandText = @"
                SELECT 
                    CAST(EXTRACT(YEAR FROM t.teljdatum) AS INTEGER) as ev,
                    CAST(EXTRACT(MONTH FROM t.teljdatum) AS INTEGER) as honap,
                    COUNT(*) as tranzakciok_szama,
                    SUM(ABS(t.osszeg)) as ossz_forgalom,
                    AVG(ABS(t.osszeg)) as atlag_osszeg,
                    MAX(ABS(t.osszeg)) as max_osszeg
                FROM auditxml_tetelek t
                WHERE t.teljdatum IS NOT NULL
                GROUP BY 1, 2
                ORDER BY 1, 2";

                using var reader = await command.ExecuteReaderAsync();
                
                var monthlyData = new List<(int ev, int honap, int tranzakciok_szama, decimal ossz_forgalom, decimal atlag_osszeg, decimal max_osszeg)>();
                while (await reader.ReadAsync())
                {
                    // The average column is read as a double and converted to decimal, and a null
                    // average becomes 0. The count, sum and maximum are read directly.
                    monthlyData.Add((
                        reader.GetInt32(0),
                        reader.GetInt32(1),
                        reader.GetInt32(2),
                        reader.GetDecimal(3),
                        reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetDouble(4)),
                        reader.GetDecimal(5)
                    ));
                }

                // An empty table, or one whose dates are all null, ends here. This also keeps
                // Average below from being called on an empty sequence.
                if (monthlyData.Count == 0)
                    return "Nincs elemezhető tranzakciós adat.";

                // Calculate statistics
                var avgTransactions = monthlyData.Average(x => x.tranzakciok_szama);
                // Population standard deviation. Example: monthly counts 50, 100, 100 and 150 give
                // a mean of 100. The squared deviations are 2500, 0, 0 and 2500, so the variance
                // is 1250 and σ ≈ 35.4.
                var stdDev = Math.Sqrt(monthlyData.Average(x => Math.Pow(x.tranzakciok_szama - avgTransactions, 2)));
                // Continuing the example, the high threshold is 100 + 2 × 35.4 ≈ 170.7 and the low
                // bound is 100 / 2 = 50.
                var threshold = avgTransactions + (2 * stdDev); // 2 sigma

                // Both comparisons are strict. In the example, 150 is not above 170.7 and 50 is
                // not below 50, so no month is flagged. Counts are positive, so the high threshold
                // is never below the mean and a month can meet at most one condition.
                var unusual = monthlyData.Where(x => x.tranzakciok_szama > threshold || x.tranzakciok_szama < avgTransactions / 2).ToList();
                
                var results = new List<string>();
                results.Add($"📊 Átlagos tranzakciószám havonta: {avgTransactions:N0} db");
                results.Add($"📈 Szórás: {stdDev:N0} db");
                // The thresholds are printed before the list so the reader can judge every flagged
                // month against the same numbers.
                results.Add($"⚠️ Szokatlan küszöb: > {threshold:N0} vagy < {avgTransactions / 2:N0} db\n");
                
                if (unusual.Any())
                {
                    results.Add($"🚨 Szokatlan időszakok ({unusual.Count} db):\n");
                    foreach (var u in unusual)
                    {
                        // The label is worked out again from the threshold, because the filtered
                        // list does not record which of the two conditions a month met.
                        var statusz = u.tranzakciok_szama > threshold ? "KIUGRÓ MAGAS ⬆️" : "ALACSONY ⬇️";
                        results.Add($"- {u.ev}/{u.honap:D2}: {u.tranzakciok_szama:N0} db tranzakció ({statusz})\n" +
                                   $"  Forgalom: {u.ossz_forgalom:N0} Ft | Átlag tétel: {u.atlag_osszeg:N0} Ft");
                    }
                }
                else
                {
                    results.Add("✅ Nem található jelentős eltérés a tranzakciós gyakoriságban.");
                }

                return string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a tranzakciós gyakoriságok elemzése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Runs two queries on one command. The first gets the mean and standard deviation of
        /// absolute non-zero amounts. The second lists items whose absolute amount exceeds mean +
        /// stdDevMultiplier × σ, largest first, up to topN. The sign is ignored throughout, so a
        /// large negative amount counts like a large positive one.
        /// </summary>
        [KernelFunction]
        [Description("Szokatlanul magas abszolút összegű tranzakciók azonosítása")]
        public async Task<string> FindOutlierTransactionsAsync(
            [Description("Hány szórással haladja meg a tétel abszolút összege az átlagot (alapértelmezett: 2.5)")] double stdDevMultiplier = 2.5,
            [Description("A megjelenített tételek legnagyobb száma (alapértelmezett: 10, tartomány: 1–100)")] int topN = 10)
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                // Calculate statistics from absolute transaction amounts.
                command.CommandText = @"
                SELECT 
                    AVG(ABS(osszeg)) as atlag,
                    STDDEV(ABS(osszeg)) as szoras
                FROM auditxml_tetelek
                WHERE osszeg != 0";

                // Both values start at 0, so a missing row or null aggregates lead straight to the
                // σ guard below.
                decimal avg = 0, stdDev = 0;
                using (var statsReader = await command.ExecuteReaderAsync())
                {
                    if (await statsReader.ReadAsync())
                    {
                        // AVG and STDDEV are read as doubles and converted to decimal, because the
                        // threshold and z-score arithmetic below is done in decimal.
                        avg = statsReader.IsDBNull(0) ? 0m : Convert.ToDecimal(statsReader.GetDouble(0));
                        stdDev = statsReader.IsDBNull(1) ? 0m : Convert.ToDecimal(statsReader.GetDouble(1));
                    }
                }

                // A null or zero σ stops here. That happens with an empty table or with all
                // amounts equal. The guard also keeps the z-score division below from dividing by
                // zero.
                if (stdDev == 0)
                    return "Nem lehet szórást számítani.";

                // The multiplier is cast to decimal before multiplying. Example: avg 10,000 and σ
                // 4,000 with the default 2.5 give a threshold of 20,000.
                var threshold = avg + (stdDev * (decimal)stdDevMultiplier);

                // Get large-value outlier transactions ranked by absolute amount.
                command.CommandText = @"
                SELECT 
                    b.bizszam,
                    t.szoveg,
                    t.osszeg,
                    t.teljdatum,
                    p.nev as partner_nev
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE ABS(t.osszeg) > ?
                ORDER BY ABS(t.osszeg) DESC, t.tetid, t.bizid
                LIMIT ?";

                // Order matters: the threshold is bound first and the limit second, matching the
                // order of the placeholders in the SQL.
                SqlParameterBindingHelper.AddDecimalParameter(command, threshold);
                // The requested topN goes through NormalizeLimit with default 10 and cap 100
                // before it is bound to LIMIT.
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(topN, defaultLimit: 10, maxLimit: 100));

                var results = new List<string>();
                // The statistics header is added before the rows are read, so it appears even when
                // no item passes the threshold and only the no-result line follows.
                results.Add($"📊 Statisztika:");
                results.Add($"- Átlagos tételérték: {avg:N0} Ft");
                results.Add($"- Szórás: {stdDev:N0} Ft");
                results.Add($"- Kiugró küszöb: > {threshold:N0} Ft\n");
                results.Add($"🚨 Szokatlanul MAGAS összegű tételek:\n");
                
                using (var reader = await command.ExecuteReaderAsync())
                {
                    int count = 0;
                    while (await reader.ReadAsync())
                    {
                        count++;
                        var bizszam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        var szoveg = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        var osszeg = reader.GetDecimal(2);
                        var datum = reader.IsDBNull(3) ? "" : reader.GetDateTime(3).ToString("yyyy-MM-dd");
                        var partner = reader.IsDBNull(4) ? "Nincs partner" : reader.GetString(4);
                        
                        // Distance from the mean in σ units, recomputed from the same avg and σ
                        // that set the threshold. Example: an amount of −30,000 with avg 10,000
                        // and σ 4,000 gives (30,000 − 10,000) / 4,000 = 5.0σ. Every listed row
                        // lies above the multiplier because the SQL already filtered on that
                        // threshold.
                        var zscore = Convert.ToDouble((Math.Abs(osszeg) - avg) / stdDev);
                        
                        results.Add($"{count}. {bizszam} | {datum}\n" +
                                   $"   Összeg: {osszeg:N0} Ft (⚠️ {zscore:N1}σ)\n" +
                                   $"   Partner: {partner}\n" +
                                   $"   Szöveg: {szoveg}");
                    }
                    
                    if (count == 0)
                        results.Add("Nem találtam kiugró tételeket.");
                }
                
                return string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a kiugró tranzakciók keresése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Finds runs of items with identical text and amount whose dates lie close together, using
        /// a gaps-and-islands query. Within each text-and-amount partition, items are ordered by
        /// date. A new group starts whenever the gap to the previous item exceeds daysTolerance.
        /// Groups with more than one item are reported, at most 20, largest groups first.
        /// </summary>
        [KernelFunction]
        [Description("Ismétlődő vagy duplikált tételek keresése")]
        public async Task<string> FindDuplicateTransactionsAsync(
            [Description("Dátum eltérés tolerancia napokban (alapértelmezett: 3)")] int daysTolerance = 3)
        {
            // A negative tolerance is rejected before any database work. Zero is allowed, and then
            // only items dated on the same day can share a group.
            if (daysTolerance < 0)
                return "A dátumtolerancia nem lehet negatív.";

            // Explanation added to every non-error result and formatted with the tolerance through
            // its single {0} placeholder. It tells the reader that matches can chain and that
            // undated items are left out.
            const string dateRule =
                "Dátumtolerancia: {0} nap a szomszédos tételek között. Az egyezések láncolódhatnak, " +
                "így a csoport két szélső napja ennél távolabb is lehet. A hiányzó teljesítési dátumú " +
                "tételek kimaradnak.";

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // The szomszedok step attaches the previous date within the same text and amount,
                // and excludes items without text, amount or date. The csoportok step keeps a
                // running count of group starts. Example with tolerance 3 and dates on days 1, 3
                // and 10: the start flags are 1, 0, 1, giving groups 1, 1, 2. The day 1 and day 3
                // items are reported, and HAVING drops the lone day 10 item. Days 1, 4 and 7 chain
                // into one group spanning 6 days.
                command.CommandText = @"
                WITH szomszedok AS (
                    SELECT t.bizid, t.tetid, b.bizszam, t.szoveg, t.osszeg, t.teljdatum,
                           LAG(t.teljdatum) OVER (
                               PARTITION BY t.szoveg, t.osszeg
                               ORDER BY t.teljdatum, t.tetid, t.bizid
                           ) AS elozo_datum
                    FROM auditxml_tetelek t
                    JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                    WHERE t.szoveg IS NOT NULL AND t.szoveg != ''
                      AND t.osszeg IS NOT NULL AND t.teljdatum IS NOT NULL
                ),
                csoportok AS (
                    SELECT *,
                           SUM(CASE WHEN elozo_datum IS NULL OR teljdatum - elozo_datum > ?
                                    THEN 1 ELSE 0 END) OVER (
                               PARTITION BY szoveg, osszeg
                               ORDER BY teljdatum, tetid, bizid
                               ROWS UNBOUNDED PRECEDING
                           ) AS csoport
                    FROM szomszedok
                )
                SELECT
                    c.szoveg,
                    c.osszeg,
                    COUNT(*) as darab,
                    MIN(c.teljdatum) AS elso_datum,
                    MAX(c.teljdatum) AS utolso_datum,
                    STRING_AGG(c.bizszam, ', ' ORDER BY c.teljdatum, c.tetid, c.bizid) as bizonylatok
                FROM csoportok c
                GROUP BY c.szoveg, c.osszeg, c.csoport
                HAVING COUNT(*) > 1
                ORDER BY darab DESC, ABS(c.osszeg) DESC, elso_datum, c.szoveg, c.osszeg
                LIMIT 20";

                // The only placeholder sits in the CASE condition, where the tolerance is compared
                // with the gap between consecutive dates in a partition.
                SqlParameterBindingHelper.AddIntParameter(command, daysTolerance);

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var szoveg = reader.GetString(0);
                    var osszeg = reader.GetDecimal(1);
                    var darab = reader.GetInt64(2);
                    // Both dates are read without null checks because the first CTE already
                    // excludes null dates, so every grouped row has them.
                    var elsoDatum = reader.GetDateTime(3);
                    var utolsoDatum = reader.GetDateTime(4);
                    var bizonylatok = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    
                    results.Add($"{count}. ⚠️ {darab}x ismétlődés\n" +
                               $"   Összeg: {osszeg:N0} Ft\n" +
                               $"   Szöveg: {szoveg}\n" +
                               $"   Dátumtartomány: {elsoDatum:yyyy-MM-dd} – {utolsoDatum:yyyy-MM-dd}\n" +
                               $"   Bizonylatok: {bizonylatok}");
                }
                
                // Even the empty result states the date rule, so the tolerance that was used is
                // always visible.
                if (count == 0)
                    return $"✅ Nem találtam ismétlődő vagy potenciálisan duplikált tételeket.\n\n{string.Format(dateRule, daysTolerance)}";
                
                return $"🔍 Potenciálisan duplikált tételek ({count} csoport):\n\n" + $"{string.Format(dateRule, daysTolerance)}\n\n" + string.Join("\n\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a duplikált tételek keresése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Lists the 20 most recent items whose DAYOFWEEK value is 0 or 6, the two values this
        /// query treats as weekend, with the day name as the database returns it. Items with a null
        /// date fail the IN test and are not listed.
        /// </summary>
        [KernelFunction]
        [Description("Hétvégi vagy szokatlan időpontú tranzakciók keresése")]
        public async Task<string> FindWeekendOrUnusualTimingTransactionsAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                // The inner JOIN to documents means items without a matching document row are not
                // listed, even if their date qualifies.
                command.CommandText = @"
                SELECT 
                    b.bizszam,
                    t.szoveg,
                    t.osszeg,
                    t.teljdatum,
                    DAYNAME(t.teljdatum) as nap_neve
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                WHERE DAYOFWEEK(t.teljdatum) IN (0, 6)
                ORDER BY t.teljdatum DESC
                LIMIT 20";

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var bizszam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var szoveg = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var osszeg = reader.GetDecimal(2);
                    var datum = reader.IsDBNull(3) ? "" : reader.GetDateTime(3).ToString("yyyy-MM-dd");
                    var nap = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    
                    results.Add($"{count}. {bizszam} | {datum} ({nap}) 📅\n" +
                               $"   Összeg: {osszeg:N0} Ft\n" +
                               $"   Szöveg: {szoveg}");
                }
                
                if (count == 0)
                    return "✅ Nem találtam hétvégi tranzakciókat.";
                
                // The cautionary note is added only when at least one weekend item was found.
                return $"📅 Hétvégi tranzakciók ({count} db):\n\n" + string.Join("\n\n", results) + "\n\n⚠️ Figyelem: Hétvégi tranzakciók szokatlanok lehetnek és további vizsgálatot igényelhetnek.";
            }
            catch (Exception ex)
            {
                return $"Hiba a hétvégi tranzakciók keresése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds per-date totals for accounts beginning with 38. Amounts with a 38 debit account
        /// count as bevétel, those with a 38 credit account count as kiadás, and their difference
        /// is shown as the change. Without dates it shows the latest 30 dates in ascending order.
        /// With one or both dates it shows up to 366 dates from the start of the range.
        /// </summary>
        [KernelFunction]
        [Description("Napi pénzforgalom (pénztár és bank) elemzése adott időszakra")]
        public async Task<string> GetDailyCashFlowAsync(
            [Description("Kezdő dátum (ÉÉÉÉ-HH-NN formátumban). Opcionális.")] string? startDate = null,
            [Description("Vég dátum (ÉÉÉÉ-HH-NN formátumban). Opcionális.")] string? endDate = null)
        {
            // Blank strings are treated as absent, so an empty argument means an open end instead
            // of a parse error.
            startDate = string.IsNullOrWhiteSpace(startDate) ? null : startDate.Trim();
            endDate = string.IsNullOrWhiteSpace(endDate) ? null : endDate.Trim();

            DateOnly parsedStartDate = default;
            DateOnly parsedEndDate = default;

            // Only the exact invariant yyyy-MM-dd form is accepted. For example, 2024-2-5 or
            // 2024.02.05 is rejected with a message before any query runs.
            if (startDate is not null && !DateOnly.TryParseExact(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedStartDate))
                return "A kezdő dátumot érvényes ÉÉÉÉ-HH-NN formátumban adja meg.";
            if (endDate is not null && !DateOnly.TryParseExact(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedEndDate))
                return "A záró dátumot érvényes ÉÉÉÉ-HH-NN formátumban adja meg.";
            // The order check runs only when both ends were given, because a missing end leaves
            // its DateOnly at the default value.
            if (startDate is not null && endDate is not null && parsedStartDate > parsedEndDate)
                return "A kezdő dátum nem lehet későbbi a záró dátumnál.";

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // The account condition is always present, so the WHERE clause built below is
                // never empty. Date conditions are appended to it with AND.
                var conditions = new List<string>
                {
                    // Filter for 38-series accounts (Pénzeszközök / Money resources)
                    "(tszamla LIKE '38%' OR kszamla LIKE '38%')"
                };

                // Parameters are added before CommandText is set. Only their order relative to the
                // placeholders matters, and it holds because each condition is appended together
                // with its value.
                if (startDate is not null)
                {
                    conditions.Add("teljdatum >= ?");
                    SqlParameterBindingHelper.AddDateParameter(command, parsedStartDate);
                }

                if (endDate is not null)
                {
                    conditions.Add("teljdatum <= ?");
                    SqlParameterBindingHelper.AddDateParameter(command, parsedEndDate);
                }

                string whereClause = "WHERE " + string.Join(" AND ", conditions);
                // The default range fetches the newest dates first, so LIMIT 30 keeps the latest
                // 30. An explicit range is read oldest first, so LIMIT 366 keeps the earliest 366
                // dates in the range.
                bool isDefaultRange = startDate is null && endDate is null;
                string orderBy = isDefaultRange ? "ORDER BY teljdatum DESC" : "ORDER BY teljdatum ASC";
                string limitClause = isDefaultRange ? "LIMIT 30" : "LIMIT 366";

                // An item whose debit and credit accounts both start with 38 is added to both
                // columns, so it contributes zero to the change. Only fixed strings are
                // interpolated here, and the dates enter through the placeholders in whereClause.
                command.CommandText = $@"
                SELECT 
                    teljdatum,
                    SUM(CASE WHEN tszamla LIKE '38%' THEN osszeg ELSE 0 END) as bevetel,
                    SUM(CASE WHEN kszamla LIKE '38%' THEN osszeg ELSE 0 END) as kiadas
                FROM auditxml_tetelek
                {whereClause}
                GROUP BY teljdatum
                {orderBy}
                {limitClause}";

                var results = new List<string>();
                results.Add("| Dátum | Bevétel (Ft) | Kiadás (Ft) | Egyenleg vált. (Ft) |");
                results.Add("|-------|--------------|-------------|---------------------|");
                
                var rows = new List<(DateTime datum, decimal bevetel, decimal kiadas)>();

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // A group with a null date is shown as DateTime.MinValue, which prints as
                        // 0001-01-01.
                        var datum = reader.IsDBNull(0) ? DateTime.MinValue : reader.GetDateTime(0);
                        var bevetel = reader.GetDecimal(1);
                        var kiadas = reader.GetDecimal(2);
                        
                        rows.Add((datum, bevetel, kiadas));
                    }

                    // Returning inside the using block still disposes the reader before the
                    // message reaches the caller.
                    if (rows.Count == 0)
                        return "Nincs pénzforgalmi adat a megadott időszakra.";

                    // Undoes the descending fetch so the default table also runs oldest to newest.
                    // Example: dates fetched as 03-31, 03-30 … 03-02 print as 03-02 … 03-31.
                    if (isDefaultRange)
                        rows.Reverse();

                    foreach (var r in rows)
                    {
                        // Example: bevétel 500,000 and kiadás 320,000 give 180,000. A negative
                        // value means more was credited than debited on those accounts that day.
                        var egyenleg = r.bevetel - r.kiadas;
                        results.Add($"| {r.datum:yyyy-MM-dd} | {r.bevetel:N0} | {r.kiadas:N0} | {egyenleg:N0} |");
                    }
                }

                // The heading echoes the trimmed input strings, with placeholder words for an open
                // start or an open end.
                var rangeStr = !isDefaultRange ? $"({startDate ?? "kezdet"} - {endDate ?? "ma"})" : "(utolsó 30 tranzakciós nap)";

                return $"💰 Napi pénzforgalom {rangeStr}:\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a pénzforgalom elemzése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Does not touch the database. It resolves an API service from the running WPF
        /// application's service container at call time, fetches usage data, and formats quota
        /// totals, per-service allocations and monthly activity.
        /// </summary>
        [KernelFunction]
        [Description("Cégjelző kvóta és felhasználási statisztikák lekérdezése a RenbeTo szerverről")]
        public async Task<string> GetCegjelzoUsageStatisticsAsync()
        {
            try
            {
                // Requires Application.Current to be the App type with its Services provider. A
                // failed cast or a missing registration throws, and the catch below reports it as
                // a message.
                var apiService = ((App)System.Windows.Application.Current).Services.GetRequiredService<RenbeToApiService>();
                
                // 1. Kvóta lekérdezése
                var response = await apiService.GetCegjelzoUsageAsync();
                
                // A null response, an unsuccessful response and a missing payload all lead to the
                // same message.
                if (response?.Success != true || response.Data == null)
                    return "❌ Nem sikerült lekérdezni a Cégjelző kvóta adatokat. Ellenőrizze az eszközaktiválást, az internetkapcsolatot és a RenbeTo hozzáférést!";
                
                var data = response.Data;
                
                // Ha nincs előfizetés
                if (data.Quota?.NoSubscription == true)
                    return "❌ Nincs aktív Cégjelző előfizetés. A funkció használatához előfizetés szükséges.";
                
                // Quota may still be null here. The null-conditional reads then yield null, and
                // the interpolations print nothing after their labels.
                var result = new StringBuilder();
                result.AppendLine("📊 Cégjelző kvóta (RenbeTo):");
                result.AppendLine();
                result.AppendLine($"- Összes kvóta: {data.Quota?.Total:N0}");
                result.AppendLine($"- Felhasznált: {data.Quota?.Used:N0}");
                result.AppendLine($"- Remaining: {data.Quota?.Remaining:N0}");
                
                // Szolgáltatásonkénti bontás
                if (data.Quota?.Allocations?.Count > 0)
                {
                    result.AppendLine();
                    result.AppendLine("📦 Aktív előfizetések:");
                    // The enclosing check compares a nullable count with 0, which is false when
                    // Quota or Allocations is null, so this plain member access never meets a null
                    // list.
                    foreach (var allocation in data.Quota.Allocations)
                    {
                        result.AppendLine($"  • {allocation.ServiceName}: {allocation.Used}/{allocation.Total} használt");
                        // The reset line is printed only for allocations with a non-blank value,
                        // and the value is shown as received, without parsing.
                        if (!string.IsNullOrWhiteSpace(allocation.NextResetAt))
                            result.AppendLine($"    Következő reset: {allocation.NextResetAt}");
                    }
                }
                
                // Aktivitás
                if (data.Activity != null)
                {
                    // The activity block appears only when the payload carries activity data. The
                    // cache and fresh request counts are printed without number formatting.
                    result.AppendLine();
                    result.AppendLine($"📈 Havi aktivitás: {data.Activity.TotalRequests:N0} kérés" +
                                      $" ({data.Activity.CacheHitRequests} cache, {data.Activity.ApiRequests} friss)");
                }
                
                return result.ToString();
            }
            catch (Exception ex)
            {
                return $"Hiba a statisztikák lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Stores both dependencies without checks. Every database function relies on them, so they
        /// must be valid before any kernel function is invoked.
        /// </summary>
        public DatabasePlugin(IDatabaseService databaseService, string databasePath)
        {
            _databaseService = databaseService;
            _databasePath = databasePath;
        }

        /// <summary>
        /// Lists items by absolute amount, largest first, so large negative amounts rank alongside
        /// large positive ones, and the printed amount keeps its sign. The inner JOIN leaves out
        /// items without a matching document row.
        /// </summary>
        [KernelFunction]
        [Description("Lekérdezi a legnagyobb összegű tételeket az adatbázisból")]
        public async Task<string> GetLargestTransactionsAsync([Description("Hány tételt kérdezzen le (alapértelmezett: 10)")] int limit = 10)
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                command.CommandText = @"
                SELECT 
                    b.bizszam,
                    t.szoveg, 
                    t.osszeg,
                    t.teljdatum
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                ORDER BY ABS(t.osszeg) DESC 
                LIMIT ?";

                // The requested count goes through NormalizeLimit with default 10 and cap 100
                // before it is bound to the single LIMIT placeholder.
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 10, maxLimit: 100));

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var bizszam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var szoveg = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var osszeg = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                    var datum = reader.IsDBNull(3) ? "" : reader.GetDateTime(3).ToString("yyyy-MM-dd");
                    results.Add($"- {bizszam}: {szoveg} ({osszeg:N0} Ft, {datum})");
                }
                return results.Count > 0 ? string.Join("\n", results) : "Nincs találat.";
            }
            catch (Exception ex)
            {
                return $"Hiba a lekérdezés során: {ex.Message}";
            }
        }

        /// <summary>
        /// Totals debit and credit amounts for accounts whose number starts with the given class
        /// digit and returns the balance, debit minus credit. Example for class 5: debit 1,200,000
        /// and credit 200,000 give a balance of 1,000,000.
        /// </summary>
        [KernelFunction]
        [Description("Összesíti a forgalmat egy adott számlaoszályra")]
        public async Task<string> GetAccountClassTurnoverAsync([Description("Számlaosztály (1-9)")] int accountClass)
        {
            // Classes outside 1–9 are rejected up front, so the pattern is always built from a
            // single digit.
            if (accountClass < 1 || accountClass > 9)
                return "Adjon meg 1 és 9 közötti számlaosztályt.";

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                // The query aggregates without GROUP BY, so it yields one row even when no account
                // matches. The SUMs are then null and are read as 0 below.
                command.CommandText = @"
                SELECT
                    SUM(CASE WHEN tszamla LIKE ? ESCAPE '!' THEN osszeg ELSE 0 END) as tartozik,
                    SUM(CASE WHEN kszamla LIKE ? ESCAPE '!' THEN osszeg ELSE 0 END) as kovetel
                FROM auditxml_tetelek";

                // The same pattern is bound twice because the SQL has two placeholders, one per
                // account column. Both declare '!' as the LIKE escape character, which the built
                // pattern has to agree with.
                var pattern = SqlParameterBindingHelper.BuildStartsWithLikePattern(accountClass.ToString(CultureInfo.InvariantCulture));
                SqlParameterBindingHelper.AddStringParameter(command, pattern);
                SqlParameterBindingHelper.AddStringParameter(command, pattern);

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    var tartozik = reader.IsDBNull(0) ? 0m : reader.GetDecimal(0);
                    var kovetel = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                    var egyenleg = tartozik - kovetel;
                    return $"{accountClass}. számlaosztály:\n" +
                           $"- Tartozik: {tartozik:N0} Ft\n" +
                           $"- Követel: {kovetel:N0} Ft\n" +
                           $"- Egyenleg: {egyenleg:N0} Ft";
                }
                // Reached only if the reader yields no row at all.
                return "Nincs adat.";
            }
            catch (Exception ex)
            {
                return $"Hiba a lekérdezés során: {ex.Message}";
            }
        }

        /// <summary>
        /// Case-insensitive substring search on item text, newest date first, up to the normalized
        /// limit (default 20, cap 100). Blank input returns a prompt instead of matching every
        /// item.
        /// </summary>
        [KernelFunction]
        [Description("Megkeresi a tételeket szöveg alapján")]
        public async Task<string> SearchTransactionsByTextAsync(
            [Description("Keresendő szöveg")] string searchText,
            [Description("Max találatok száma (alapértelmezett: 20)")] int limit = 20)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return "Adja meg a keresett tételszöveget vagy annak részletét.";

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                command.CommandText = @"
                SELECT 
                    b.bizszam,
                    t.szoveg, 
                    t.osszeg,
                    t.teljdatum
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                WHERE t.szoveg ILIKE ? ESCAPE '!'
                ORDER BY t.teljdatum DESC
                LIMIT ?";

                // The text pattern is bound first and the limit second, matching the placeholder
                // order of the ILIKE and LIMIT clauses.
                SqlParameterBindingHelper.AddStringParameter(command, SqlParameterBindingHelper.BuildContainsLikePattern(searchText));
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 20, maxLimit: 100));

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var bizszam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var szoveg = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var osszeg = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                    var datum = reader.IsDBNull(3) ? "" : reader.GetDateTime(3).ToString("yyyy-MM-dd");
                    results.Add($"- {bizszam}: {szoveg} ({osszeg:N0} Ft, {datum})");
                }
                return results.Count > 0 ? $"Találatok ({results.Count} db):\n" + string.Join("\n", results) : "Nincs találat a megadott keresési feltételre.";
            }
            catch (Exception ex)
            {
                return $"Hiba a keresés során: {ex.Message}";
            }
        }

       
    /// <summary>
    /// Case-insensitive substring match on partner name, newest first. The WHERE tests p.nev, so
    /// items whose partner code has no match in the partner table drop out despite the LEFT JOIN.
    /// </summary>
    [KernelFunction]
        [Description("Partner alapján keres tételeket")]
        public async Task<string> GetTransactionsByPartnerAsync(
            [Description("Partner név (részleges egyezés)")] string partnerName,
            [Description("Max találatok száma")] int limit = 15)
        {
            if (string.IsNullOrWhiteSpace(partnerName))
                return "Adja meg a partner nevét vagy annak részletét.";

            // Trimming keeps surrounding spaces out of the substring pattern and lets the messages
            // echo the cleaned name.
            partnerName = partnerName.Trim();

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                command.CommandText = @"
                SELECT 
                    b.bizszam,
                    p.nev as partner_nev,
                    t.szoveg, 
                    t.osszeg,
                    t.teljdatum
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE p.nev ILIKE ? ESCAPE '!'
                ORDER BY t.teljdatum DESC
                LIMIT ?";

                SqlParameterBindingHelper.AddStringParameter(command, SqlParameterBindingHelper.BuildContainsLikePattern(partnerName));
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 15, maxLimit: 100));

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var bizszam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var partner = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var szoveg = reader.IsDBNull(2) ? "" : reader.GetString(2);
                    var osszeg = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
                    var datum = reader.IsDBNull(4) ? "" : reader.GetDateTime(4).ToString("yyyy-MM-dd");
                    results.Add($"- {partner} | {bizszam}: {szoveg} ({osszeg:N0} Ft, {datum})");
                }
                return results.Count > 0 ? $"Találatok '{partnerName}' partnerre ({results.Count} db):\n" + string.Join("\n", results) : "Nincs találat '" + partnerName + "' partnerre.";
            }
            catch (Exception ex)
            {
                return $"Hiba a keresés során: {ex.Message}";
            }
        }

        /// <summary>
        /// Four scalar subqueries in one SELECT produce a single row of table counts plus the sum
        /// of positive amounts only. Negative amounts are left out of the total. Example: amounts
        /// 1,000, −400 and 250 give 1,250.
        /// </summary>
        [KernelFunction]
        [Description("Statisztikák az adatbázisról")]
        public async Task<string> GetDatabaseStatisticsAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                command.CommandText = @"
                SELECT 
                    (SELECT COUNT(*) FROM auditxml_tetelek) as tetelek,
                    (SELECT COUNT(*) FROM auditxml_bizonylatok) as bizonylatok,
                    (SELECT COUNT(*) FROM auditxml_partnerek) as partnerek,
                    (SELECT SUM(osszeg) FROM auditxml_tetelek WHERE osszeg > 0) as osszforgalom";

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // Counts are read as Int64. The sum becomes null when no amount is positive,
                    // and then prints as 0.
                    var tetelek = reader.GetInt64(0);
                    var bizonylatok = reader.GetInt64(1);
                    var partnerek = reader.GetInt64(2);
                    var osszforgalom = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
                    return $"📊 Adatbázis statisztikák:\n" +
                           $"- Tételek: {tetelek:N0} db\n" +
                           $"- Bizonylatok: {bizonylatok:N0} db\n" +
                           $"- Partnerek: {partnerek:N0} db\n" +
                           $"- Összforgalom: {osszforgalom:N0} Ft";
                }
                return "Nincs statisztika elérhető.";
            }
            catch (Exception ex)
            {
                return $"Hiba a statisztikák lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Reads only the first row of the company table. There is no ORDER BY, so with several
        /// rows the database decides which one comes first. Null dates print as empty strings,
        /// leaving a bare dash in the period line.
        /// </summary>
        [KernelFunction]
        [Description("Cégadatok lekérdezése")]
        public async Task<string> GetCompanyInfoAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();
                
                command.CommandText = @"SELECT nev, adoszam, kezdo_datum, vegso_datum FROM auditxml_cegadatok LIMIT 1";

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    var nev = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var adoszam = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var kezdo = reader.IsDBNull(2) ? "" : reader.GetDateTime(2).ToString("yyyy-MM-dd");
                    var vegso = reader.IsDBNull(3) ? "" : reader.GetDateTime(3).ToString("yyyy-MM-dd");
                    return $"🏢 Cégadatok:\n" +
                           $"- Név: {nev}\n" +
                           $"- Adószám: {adoszam}\n" +
                           $"- Időszak: {kezdo} - {vegso}";
                }
                return "Nincs cégadat az adatbázisban.";
            }
            catch (Exception ex)
            {
                return $"Hiba a cégadatok lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Ranks ledger partners by item count or absolute turnover, in either direction. The sort
        /// choices are turned into fixed column names and keywords before they go into the SQL
        /// text. The limit is the only bound parameter.
        /// </summary>
        [KernelFunction]
        [Description("Partnerek rangsorolása a könyvelés (főkönyv) alapján")]
        public async Task<string> GetTopPartnersFromLedgerAsync(
            [Description("Rendezés alapja: 'AMOUNT' (összeg) vagy 'COUNT' (darabszám)")] string sortBy = "AMOUNT",
            [Description("Rendezés iránya: 'DESC' (csökkenő) vagy 'ASC' (növekvő)")] string sortDirection = "DESC",
            [Description("Hány partnert listázzon (alapértelmezett: 10)")] int limit = 10)
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // Any result other than COUNT or ASC, including a null from NormalizeEnum, falls
                // back to amount and descending respectively.
                var normalizedSortBy = SqlParameterBindingHelper.NormalizeEnum(sortBy, "AMOUNT", "COUNT");
                var normalizedSortDirection = SqlParameterBindingHelper.NormalizeEnum(sortDirection, "DESC", "ASC");
                var byCount = normalizedSortBy == "COUNT";
                var ascending = normalizedSortDirection == "ASC";

                var orderClause = byCount ? "tetel_szam" : "ossz_forgalom";
                var direction = ascending ? "ASC" : "DESC";

                // Grouping by both name and tax number means one name with two tax numbers yields
                // two separate rows.
                command.CommandText = $@"
                SELECT 
                    p.nev as partner_nev,
                    p.adoszam,
                    COUNT(*) as tetel_szam,
                    SUM(ABS(t.osszeg)) as ossz_forgalom
                FROM auditxml_tetelek t
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE p.nev IS NOT NULL AND p.nev != ''
                GROUP BY p.nev, p.adoszam
                ORDER BY {orderClause} {direction}
                LIMIT ?";

                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 10, maxLimit: 100));

                var results = new List<string>();
                results.Add("| # | Partner | Adószám | Tételek (db) | Forgalom (Ft) |");
                results.Add("|---|---------|---------|--------------|---------------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var partnerNev = reader.IsDBNull(0) ? "Ismeretlen" : reader.GetString(0);
                    // Names longer than 40 characters are cut to 37 characters plus three dots,
                    // exactly 40 in total. For example, a 55-character name prints its first 37
                    // characters followed by the dots.
                    if (partnerNev.Length > 40) partnerNev = partnerNev[..37] + "...";
                    
                    var adoszam = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var tetelSzam = reader.GetInt64(2);
                    var forgalom = reader.GetDecimal(3);
                    
                    results.Add($"| {count} | {partnerNev} | {adoszam} | {tetelSzam} | {forgalom:N0} |");
                }

                if (count == 0)
                    return "Nem található partner forgalom az adatbázisban.";

                var mode = byCount ? "darabszám" : "forgalom";
                var dirText = ascending ? "növekvő" : "csökkenő";

                return $"🏆 Könyvelési partner rangsor ({mode} alapján, {dirText}):\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a partner rangsor összeállítása során: {ex.Message}";
            }
        }

        /// <summary>
        /// Matches one search term as a case-insensitive substring against either partner name or
        /// document number, and lists matching items newest first with their debit and credit
        /// accounts.
        /// </summary>
        [KernelFunction]
        [Description("Adott partner vagy bizonylatszámhoz tartozó összes főkönyvi tétel lekérdezése")]
        public async Task<string> GetLedgerEntriesAsync(
            [Description("Keresési kifejezés (partner neve vagy bizonylatszám)")] string searchTerm,
            [Description("Max találatok száma (alapértelmezett: 20)")] int limit = 20)
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
                return "Adja meg a keresett partner nevét vagy a bizonylatszámot.";

            searchTerm = searchTerm.Trim();

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                command.CommandText = @"
                SELECT 
                    b.bizszam,
                    t.szoveg,
                    t.osszeg,
                    t.tszamla,
                    t.kszamla,
                    t.teljdatum,
                    p.nev as partner_nev
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                WHERE p.nev ILIKE ? ESCAPE '!'
                   OR b.bizszam ILIKE ? ESCAPE '!'
                ORDER BY t.teljdatum DESC
                LIMIT ?";

                // One pattern is bound to both OR placeholders, followed by the limit, in the
                // order the placeholders appear.
                var pattern = SqlParameterBindingHelper.BuildContainsLikePattern(searchTerm);
                SqlParameterBindingHelper.AddStringParameter(command, pattern);
                SqlParameterBindingHelper.AddStringParameter(command, pattern);
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 20, maxLimit: 100));

                var results = new List<string>();
                results.Add("| Dátum | Bizonylat | Partner | Szöveg | T | K | Összeg (Ft) |");
                results.Add("|-------|-----------|---------|--------|---|---|-------------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var bizszam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var szoveg = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    // Text and partner name are shortened to at most 30 and 25 characters,
                    // counting the three-dot suffix, to keep the table narrow.
                    if (szoveg.Length > 30) szoveg = szoveg[..27] + "...";
                    
                    var osszeg = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                    var tSzamla = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    var kSzamla = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    var datum = reader.IsDBNull(5) ? "" : reader.GetDateTime(5).ToString("yyyy-MM-dd");
                    var partner = reader.IsDBNull(6) ? "" : reader.GetString(6);
                    if (partner.Length > 25) partner = partner[..22] + "...";

                    results.Add($"| {datum} | {bizszam} | {partner} | {szoveg} | {tSzamla} | {kSzamla} | {osszeg:N0} |");
                }

                if (count == 0)
                    return $"Nem találtam könyvelési tételt '{searchTerm}' keresésre.";

                return $"📒 Könyvelési tételek '{searchTerm}' keresésre ({count} db):\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a könyvelési tételek keresése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Summarises each journal that has at least one document. Starting from documents, the
        /// inner join drops documents whose journal code matches no journal, and the LEFT JOIN to
        /// items keeps documents that have no items.
        /// </summary>
        [KernelFunction]
        [Description("Könyvelési naplók összesítése (tranzakciók száma és értéke naplónként)")]
        public async Task<string> GetJournalStatisticsAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // COUNT(DISTINCT b.bizid) is needed because the item join repeats each document
                // once per item. COUNT(t.tetid) skips the null item columns of documents without
                // items. Example: one document with 3 items and one with none count as 2 documents
                // and 3 items.
                command.CommandText = @"
                SELECT 
                    n.kod,
                    n.nev,
                    COUNT(DISTINCT b.bizid) as bizonylatok_szama,
                    COUNT(t.tetid) as tetelek_szama,
                    SUM(ABS(t.osszeg)) as ossz_forgalom
                FROM auditxml_bizonylatok b
                JOIN auditxml_naplok n ON b.naplo = n.kod
                LEFT JOIN auditxml_tetelek t ON t.bizid = b.bizid
                GROUP BY n.kod, n.nev
                ORDER BY n.kod";

                var results = new List<string>();
                results.Add("| Kód | Napló neve | Bizonylatok | Tételek | Forgalom (Ft) |");
                results.Add("|-----|------------|-------------|---------|---------------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var kod = reader.GetInt32(0);
                    var nev = reader.IsDBNull(1) ? "N/A" : reader.GetString(1);
                    var bizonylatSzam = reader.GetInt64(2);
                    var tetelekSzam = reader.GetInt64(3);
                    // A journal whose documents have no items gets a null sum, which is shown as
                    // 0.
                    var forgalom = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4);

                    results.Add($"| {kod} | {nev} | {bizonylatSzam:N0} | {tetelekSzam:N0} | {forgalom:N0} |");
                }

                if (count == 0)
                    return "Nem találhatók napló adatok.";

                return "📚 Könyvelési naplók összesítése:\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a napló statisztikák lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Lists rows from one of five master tables chosen by dataType, with an optional exact
        /// code filter and an optional partial name filter combined with AND. The switch supplies
        /// the table name and whether its code column is numeric. Only those fixed names are placed
        /// into the SQL text.
        /// </summary>
        [KernelFunction]
        [Description("Törzsadatok (partnerek, számlatükör, naplók, időszakok, rögzítők) lekérdezése")]
        public async Task<string> GetMasterDataAsync(
            [Description("Adattípus: PARTNER, ACCOUNT (számlatükör), JOURNAL (napló), PERIOD (időszak), USER (rögzítő)")] string dataType,
            [Description("Kód (pontos egyezés, opcionális)")] string? code = null,
            [Description("Név (részleges egyezés, opcionális)")] string? name = null,
            [Description("Max találatok száma")] int limit = 20)
        {
            // Case and surrounding spaces are ignored, so ' partner ' selects the partner table. A
            // null dataType stays null and falls to the default arm.
            var normalizedType = dataType?.Trim().ToUpperInvariant();
            var (tableName, usesIntCode) = normalizedType switch {
                "PARTNER" => ("auditxml_partnerek", false),
                "ACCOUNT" => ("auditxml_szamlaszamok", false),
                "JOURNAL" => ("auditxml_naplok", true),
                "PERIOD" => ("auditxml_idoszakok", true),
                "USER" => ("auditxml_rogzitok", true),
                _ => ("", false)
            };
            
            // The default arm returns an empty table name, which marks the type as unknown.
            if (tableName.Length == 0)
                return "Érvénytelen adattípus. Választható: PARTNER, ACCOUNT, JOURNAL, PERIOD, USER.";

            // Only the partner table has a tax number column, so the selected fields, the header
            // and the row format switch together.
            bool isPartner = normalizedType == "PARTNER";
            var selectFields = isPartner ? "kod, nev, adoszam" : "kod, nev";
            var tableHeader = isPartner ? "| Kód | Név | Adószám |" : "| Kód | Név |";
            var tableSeparator = isPartner ? "|-----|-----|---------|" : "|-----|-----|";

            code = code?.Trim();
            name = name?.Trim();

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                var conditions = new List<string>();
                // Each condition adds its value as soon as the condition is appended, so code,
                // name and limit are bound in the same order as their placeholders appear in the
                // final SQL.
                if (!string.IsNullOrEmpty(code))
                {
                    conditions.Add("kod = ?");
                    if (usesIntCode)
                    {
                        // Tables with numeric codes need an integer. Text such as 'A1' is rejected
                        // with a message here instead of reaching the SQL.
                        if (!int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intCode))
                            return $"A '{code}' kód nem érvényes szám, de a {normalizedType} tábla számkódokat használ.";
                        SqlParameterBindingHelper.AddIntParameter(command, intCode);
                    }
                    else
                    {
                        SqlParameterBindingHelper.AddStringParameter(command, code);
                    }
                }
                if (!string.IsNullOrEmpty(name))
                {
                    conditions.Add("nev ILIKE ? ESCAPE '!'");
                    SqlParameterBindingHelper.AddStringParameter(command, SqlParameterBindingHelper.BuildContainsLikePattern(name));
                }

                var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
                // The LIMIT placeholder is always last in the text, after any WHERE placeholders,
                // and the limit is bound last to match.
                command.CommandText = $"SELECT {selectFields} FROM {tableName} {whereClause} ORDER BY kod LIMIT ?";
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 20, maxLimit: 100));

                var results = new List<string>();
                results.Add(tableHeader);
                results.Add(tableSeparator);

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    // GetValue(0).ToString() handles both integer and text code columns, so one
                    // row format serves all five tables.
                    var rowKod = reader.IsDBNull(0) ? "" : reader.GetValue(0).ToString();
                    var rowNev = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    if (isPartner)
                    {
                        var adoszam = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        results.Add($"| {rowKod} | {rowNev} | {adoszam} |");
                    }
                    else
                    {
                        results.Add($"| {rowKod} | {rowNev} |");
                    }
                }

                if (count == 0)
                    return $"Nem találtam adatot a megadott szűrési feltételekkel ({normalizedType}).";

                return $"🗂️ Törzsadatok - {normalizedType} ({count} db):\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a törzsadatok lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Groups items whose debit account starts with 5 by the first two characters of the
        /// account. It shows each group's signed total and its share of the overall total, largest
        /// first.
        /// </summary>
        [KernelFunction]
        [Description("Költségszerkezet elemzése (5-ös számlaosztály) csoportonként")]
        public async Task<string> GetExpenseStructureAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                command.CommandText = @"
                SELECT 
                    SUBSTR(tszamla, 1, 2) as focsoport,
                    SUM(osszeg) as osszesen
                FROM auditxml_tetelek
                WHERE tszamla LIKE '5%'
                GROUP BY 1
                ORDER BY 2 DESC";

                var results = new List<string>();
                results.Add("📊 Költségszerkezet (5-ös osztály):");

                // Running total of all group sums, built while reading and used as the denominator
                // for the percentages once every row is in.
                decimal total = 0;
                using var reader = await command.ExecuteReaderAsync();
                var csoportok = new List<(string focsoport, decimal osszesen)>();
                while (await reader.ReadAsync())
                {
                    var focsoport = reader.GetString(0);
                    var osszesen = reader.GetDecimal(1);
                    csoportok.Add((focsoport, osszesen));
                    total += osszesen;
                }

                foreach (var (focsoport, osszesen) in csoportok)
                {
                    // Example: group 51 at 600,000 and group 52 at 400,000 give a total of
                    // 1,000,000 and shares of 60.0% and 40.0%. When the total is zero or negative,
                    // every share shows 0.
                    var szazalek = total > 0 ? (double)(osszesen / total * 100) : 0;
                    results.Add($"- {focsoport}-es csoport: {osszesen:N0} Ft ({szazalek:N1}%)");
                }

                // The header line is always present, so more than one entry means at least one
                // group was read.
                return results.Count > 1 ? string.Join("\n", results) : "Nincs könyvelt költség.";
            }
            catch (Exception ex)
            {
                return $"Hiba a költségszerkezet elemzése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Lists journal codes and names in code order. Rows with a null or empty name are skipped,
        /// so a table with only unnamed journals returns the no-journals message.
        /// </summary>
        [KernelFunction]
        [Description("Lekérdezi az elérhető könyvelési naplók listáját")]
        public async Task<string> GetJournalNamesAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // The outer SELECT reads from a subquery ordered by code and renames the columns
                // to code and name.
                command.CommandText = @"SELECT code, name FROM (SELECT kod as code, nev as name FROM auditxml_naplok ORDER BY kod)";

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var kod = reader.IsDBNull(0) ? "" : reader.GetValue(0).ToString();
                    var nev = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    if (!string.IsNullOrEmpty(nev))
                    {
                        results.Add($"{kod} - {nev}");
                    }
                }

                if (results.Count == 0)
                    return "Nincsenek naplók az adatbázisban.";

                return "Elérhető naplók:\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a naplók lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Groups items with a non-empty puazo value and shows the item count and signed total for
        /// each, ordered by absolute total. Optionally, only items whose document's journal name
        /// contains the given text are included.
        /// </summary>
        [KernelFunction]
        [Description("Lekérdezi a pénzügyi azonosítók (puazo) szerinti összesített összegeket")]
        public async Task<string> GetFinancialIdentifierTotalsAsync(
            [Description("Napló neve (opcionális szűrés)")] string? journalName = null,
            [Description("Max találatok száma")] int limit = 20)
        {
            // A null, empty or blank journal name means no filter.
            var journal = journalName?.Trim() ?? string.Empty;
            var hasJournalFilter = journal.Length > 0;

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // Always group by puazo; optional match on the book name instead of its numeric code.
                var whereClause = hasJournalFilter
                    ? "AND n.nev ILIKE ? ESCAPE '!'"
                    : "";

                // The journal condition starts with AND because the WHERE already holds the puazo
                // test. With the filter active, items whose journal code matches no journal get a
                // null n.nev and fail ILIKE.
                command.CommandText = $@"
                SELECT 
                    t.puazo,
                    COUNT(t.tetid) as tetelek_szama,
                    SUM(t.osszeg) as osszesen
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                LEFT JOIN auditxml_naplok n ON b.naplo = n.kod
                WHERE t.puazo IS NOT NULL AND t.puazo != ''
                {whereClause}
                GROUP BY t.puazo
                ORDER BY ABS(SUM(t.osszeg)) DESC
                LIMIT ?";

                // The journal pattern is bound before the limit so it fills the placeholder that
                // comes first in the SQL.
                if (hasJournalFilter)
                {
                    SqlParameterBindingHelper.AddStringParameter(command, SqlParameterBindingHelper.BuildContainsLikePattern(journal));
                }
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 20, maxLimit: 100));

                var results = new List<string>();
                results.Add("| Puazo (Pénzügyi azonosító) | Tételek száma | Összeg (Ft) |");
                results.Add("|----------------------------|---------------|-------------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    // puazo is read without a null check because the WHERE clause excludes nulls.
                    var puazo = reader.GetString(0);
                    var tetelSzam = reader.GetInt64(1);
                    var szum = reader.GetDecimal(2);

                    results.Add($"| {puazo} | {tetelSzam} | {szum:N0} |");
                }

                if (count == 0)
                    return "Nem található adat a megadott kritériumokkal.";

                var filterText = hasJournalFilter
                    ? $" (Szűrés: '{journal}' napló)"
                    : "";

                return $"💰 Pénzügyi azonosító összesítő{filterText}:\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a pénzügyi azonosítók lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Returns one aggregate row over the invoice table: counts per direction, net, VAT and
        /// gross sums, the issue date range, and the number of distinct supplier and customer tax
        /// numbers. Directions other than INBOUND and OUTBOUND count only in the total. Null tax
        /// numbers are not counted as partners.
        /// </summary>
        [KernelFunction]
        [Description("NAV Online számla statisztikák lekérdezése")]
        public async Task<string> GetNavInvoiceStatisticsAsync()
        {
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                command.CommandText = @"
                SELECT 
                    COUNT(*) as szamlak_szama,
                    SUM(CASE WHEN invoice_direction = 'INBOUND' THEN 1 ELSE 0 END) as bejovo_szamlak,
                    SUM(CASE WHEN invoice_direction = 'OUTBOUND' THEN 1 ELSE 0 END) as kimeno_szamlak,
                    SUM(invoice_net_amount_huf) as ossz_netto,
                    SUM(invoice_vat_amount_huf) as ossz_afa,
                    SUM(invoice_gross_amount_huf) as ossz_brutto,
                    MIN(issue_date) as legkorabbi_datum,
                    MAX(issue_date) as legkesobb_datum,
                    COUNT(DISTINCT supplier_tax_number) as szallitok_szama,
                    COUNT(DISTINCT customer_tax_number) as vasarlok_szama
                FROM nav_invoice";

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    var szamlakSzama = reader.GetInt64(0);
                    var bejovoSzamlak = reader.GetInt64(1);
                    var kimenoSzamlak = reader.GetInt64(2);
                    // Null sums print as 0 and null dates as N/A, so a table with missing amounts
                    // or dates still yields a complete summary.
                    var osszNetto = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
                    var osszAfa = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4);
                    var osszBrutto = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);
                    var legkorabbi = reader.IsDBNull(6) ? "N/A" : reader.GetDateTime(6).ToString("yyyy-MM-dd");
                    var legkesobb = reader.IsDBNull(7) ? "N/A" : reader.GetDateTime(7).ToString("yyyy-MM-dd");
                    var szallitokSzama = reader.GetInt64(8);
                    var vasarlokSzama = reader.GetInt64(9);

                    return $"📊 NAV Online számla statisztikák:\n\n" +
                           $"📄 Számlák:\n" +
                           $"- Összes: {szamlakSzama:N0} db\n" +
                           $"- Bejövő: {bejovoSzamlak:N0} db\n" +
                           $"- Kimenő: {kimenoSzamlak:N0} db\n\n" +
                           $"💰 Összegek (HUF):\n" +
                           $"- Nettó: {osszNetto:N0} Ft\n" +
                           $"- ÁFA: {osszAfa:N0} Ft\n" +
                           $"- Bruttó: {osszBrutto:N0} Ft\n\n" +
                           $"📅 Időszak: {legkorabbi} - {legkesobb}\n\n" +
                           $"👥 Partnerek:\n" +
                           $"- Szállítók: {szallitokSzama:N0} db\n" +
                           $"- Vásárlók: {vasarlokSzama:N0} db";
                }
                return "Nincs NAV számla adat az adatbázisban.";
            }
            catch (Exception ex)
            {
                return $"Hiba a NAV statisztikák lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Filters invoices by gross amount, largest first. With only a minimum the test is &gt;=.
        /// With a maximum as well it is an inclusive BETWEEN. Example: min 100,000 and max 500,000
        /// include invoices of exactly 100,000 and exactly 500,000.
        /// </summary>
        [KernelFunction]
        [Description("NAV számlák keresése összeg alapján")]
        public async Task<string> SearchNavInvoicesByAmountAsync(
            [Description("Minimum összeg (HUF)")] decimal minAmount = 0,
            [Description("Maximum összeg (HUF, opcionális)")] decimal? maxAmount = null,
            [Description("Max találatok száma")] int limit = 15)
        {
            // A maximum below the minimum is rejected. Equal values are allowed and select a
            // single exact amount.
            if (maxAmount.HasValue && maxAmount.Value < minAmount)
                return "A maximum összeg nem lehet kisebb a minimum összegnél.";

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                var amountCondition = maxAmount.HasValue
                    ? "invoice_gross_amount_huf BETWEEN ? AND ?"
                    : "invoice_gross_amount_huf >= ?";

                command.CommandText = $@"
                SELECT 
                    invoice_number,
                    invoice_direction,
                    issue_date,
                    supplier_name,
                    customer_name,
                    invoice_net_amount_huf,
                    invoice_vat_amount_huf,
                    invoice_gross_amount_huf
                FROM nav_invoice
                WHERE {amountCondition}
                ORDER BY invoice_gross_amount_huf DESC
                LIMIT ?";

                // Binding order is the minimum, the optional maximum, then the limit, which
                // matches the placeholders of whichever condition was chosen.
                SqlParameterBindingHelper.AddDecimalParameter(command, minAmount);
                if (maxAmount.HasValue)
                    SqlParameterBindingHelper.AddDecimalParameter(command, maxAmount.Value);
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 15, maxLimit: 100));

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var szamlaSzam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var irany = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var datum = reader.IsDBNull(2) ? "" : reader.GetDateTime(2).ToString("yyyy-MM-dd");
                    var szallito = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    var vevo = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    var netto = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);
                    var afa = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6);
                    var brutto = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7);

                    // The partner is the supplier for INBOUND and the customer for any other
                    // direction value, including an empty one.
                    var partner = irany == "INBOUND" ? szallito : vevo;
                    var iranyText = irany == "INBOUND" ? "⬇️ Bejövő" : "⬆️ Kimenő";

                    results.Add($"{count}. {szamlaSzam} | {datum} ({iranyText})\n" +
                               $"   Partner: {partner}\n" +
                               $"   Nettó: {netto:N0} Ft | ÁFA: {afa:N0} Ft | Bruttó: {brutto:N0} Ft");
                }

                if (count == 0)
                    return $"Nem találtam NAV számlát {minAmount:N0} Ft feletti összeggel.";

                string rangeText = maxAmount.HasValue 
                    ? $"{minAmount:N0} - {maxAmount.Value:N0} Ft"
                    : $"{minAmount:N0} Ft feletti";

                return $"💵 NAV számlák {rangeText} tartományban ({count} db):\n\n" + string.Join("\n\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a NAV számlák keresése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Substring search on supplier or customer name. The displayed partner is chosen by
        /// direction, not by which name matched, so an outbound invoice found through its supplier
        /// name shows the customer.
        /// </summary>
        [KernelFunction]
        [Description("NAV számlák keresése partner (szállító vagy vásárló) alapján")]
        public async Task<string> SearchNavInvoicesByPartnerAsync(
            [Description("Partner név (részleges egyezés)")] string partnerName,
            [Description("Max találatok száma")] int limit = 15)
        {
            if (string.IsNullOrWhiteSpace(partnerName))
                return "Adja meg a partner nevét vagy annak részletét.";

            partnerName = partnerName.Trim();

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                command.CommandText = @"
                SELECT 
                    invoice_number,
                    invoice_direction,
                    issue_date,
                    supplier_name,
                    customer_name,
                    supplier_tax_number,
                    customer_tax_number,
                    invoice_gross_amount_huf
                FROM nav_invoice
                WHERE supplier_name ILIKE ? ESCAPE '!'
                   OR customer_name ILIKE ? ESCAPE '!'
                ORDER BY issue_date DESC
                LIMIT ?";

                // One pattern is bound to both OR placeholders and the limit follows, matching
                // placeholder order.
                var pattern = SqlParameterBindingHelper.BuildContainsLikePattern(partnerName);
                SqlParameterBindingHelper.AddStringParameter(command, pattern);
                SqlParameterBindingHelper.AddStringParameter(command, pattern);
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 15, maxLimit: 100));

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var szamlaSzam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var irany = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var datum = reader.IsDBNull(2) ? "" : reader.GetDateTime(2).ToString("yyyy-MM-dd");
                    var szallito = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    var vevo = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    var szallitoAdo = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    var vevoAdo = reader.IsDBNull(6) ? "" : reader.GetString(6);
                    var brutto = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7);

                    var partner = irany == "INBOUND" ? $"{szallito} ({szallitoAdo})" : $"{vevo} ({vevoAdo})";
                    var iranyText = irany == "INBOUND" ? "⬇️ Bejövő" : "⬆️ Kimenő";

                    results.Add($"{count}. {szamlaSzam} | {datum} ({iranyText})\n" +
                               $"   Partner: {partner}\n" +
                               $"   Bruttó: {brutto:N0} Ft");
                }

                if (count == 0)
                    return $"Nem találtam NAV számlát '{partnerName}' partnerre.";

                return $"🔍 NAV számlák '{partnerName}' partnerre ({count} db):\n\n" + string.Join("\n\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a NAV partner keresés során: {ex.Message}";
            }
        }

        /// <summary>
        /// Lists invoices by gross amount, largest first, optionally limited to one direction.
        /// </summary>
        [KernelFunction]
        [Description("Legnagyobb NAV számlák lekérdezése")]
        public async Task<string> GetLargestNavInvoicesAsync(
            [Description("Hány számlát kérdezzen le (alapértelmezett: 10)")] int limit = 10,
            [Description("Irány szűrés: INBOUND, OUTBOUND, vagy null (mindkettő)")] string? direction = null)
        {
            // A blank direction leaves normalizedDirection null, which means both directions. A
            // non-blank value that NormalizeEnum cannot map is rejected instead of being ignored.
            var normalizedDirection = SqlParameterBindingHelper.NormalizeEnum(direction, "INBOUND", "OUTBOUND");
            if (!string.IsNullOrWhiteSpace(direction) && normalizedDirection is null)
                return "Érvénytelen számlairány. Választható: INBOUND, OUTBOUND.";

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                var directionFilter = normalizedDirection != null 
                    ? "WHERE invoice_direction = ?" 
                    : "";

                command.CommandText = $@"
                SELECT 
                    invoice_number,
                    invoice_direction,
                    issue_date,
                    supplier_name,
                    customer_name,
                    invoice_gross_amount_huf
                FROM nav_invoice
                {directionFilter}
                ORDER BY invoice_gross_amount_huf DESC
                LIMIT ?";

                // The direction is bound only when its placeholder was added to the SQL, so the
                // limit is always the last parameter.
                if (normalizedDirection != null)
                    SqlParameterBindingHelper.AddStringParameter(command, normalizedDirection);
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 10, maxLimit: 100));

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var szamlaSzam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var irany = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var datum = reader.IsDBNull(2) ? "" : reader.GetDateTime(2).ToString("yyyy-MM-dd");
                    var szallito = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    var vevo = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    var brutto = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);

                    var partner = irany == "INBOUND" ? szallito : vevo;
                    var iranyText = irany == "INBOUND" ? "⬇️ Bejövő" : "⬆️ Kimenő";

                    results.Add($"{count}. {szamlaSzam} | {datum} ({iranyText})\n" +
                               $"   Partner: {partner}\n" +
                               $"   Bruttó: {brutto:N0} Ft");
                }

                if (count == 0)
                    return "Nem találtam NAV számlákat.";

                var dirText = normalizedDirection == "INBOUND" ? "bejövő" 
                            : normalizedDirection == "OUTBOUND" ? "kimenő" 
                            : "";

                return $"💰 Legnagyobb {dirText} NAV számlák ({count} db):\n\n" + string.Join("\n\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a legnagyobb NAV számlák lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Monthly invoice counts and gross totals by issue date, optionally for one year and one
        /// direction, in chronological order.
        /// </summary>
        [KernelFunction]
        [Description("NAV számlák összesítése havonként")]
        public async Task<string> GetNavInvoicesMonthlySummaryAsync(
            [Description("Év (pl. 2024)")] int? year = null,
            [Description("Számlairány: INBOUND (bejövő), OUTBOUND (kimenő) vagy üres (mindkettő)")] string? direction = null)
        {
            // Only a supplied year is checked. Null passes and means all years, while values such
            // as 0 or 10000 are rejected.
            if (year is < 1 or > 9999)
                return "Adjon meg 1 és 9999 közötti évet.";

            var normalizedDirection = SqlParameterBindingHelper.NormalizeEnum(direction, "INBOUND", "OUTBOUND");
            if (!string.IsNullOrWhiteSpace(direction) && normalizedDirection is null)
                return "Érvénytelen számlairány. Választható: INBOUND, OUTBOUND.";

            var directionLabel = normalizedDirection switch
            {
                "INBOUND" => "bejövő",
                "OUTBOUND" => "kimenő",
                _ => "bejövő és kimenő"
            };

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                var conditions = new List<string>();
                // The year and direction conditions each add their value immediately, so binding
                // order follows the order of the conditions in the WHERE clause.
                if (year.HasValue)
                {
                    conditions.Add("EXTRACT(YEAR FROM issue_date) = ?");
                    SqlParameterBindingHelper.AddIntParameter(command, year.Value);
                }

                if (normalizedDirection != null)
                {
                    conditions.Add("invoice_direction = ?");
                    SqlParameterBindingHelper.AddStringParameter(command, normalizedDirection);
                }

                var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

                command.CommandText = $@"
                SELECT 
                    CAST(EXTRACT(YEAR FROM issue_date) AS INTEGER) as ev,
                    CAST(EXTRACT(MONTH FROM issue_date) AS INTEGER) as honap,
                    COUNT(*) as szamlak_szama,
                    SUM(CASE WHEN invoice_direction = 'INBOUND' THEN 1 ELSE 0 END) as bejovo,
                    SUM(CASE WHEN invoice_direction = 'OUTBOUND' THEN 1 ELSE 0 END) as kimeno,
                    SUM(invoice_gross_amount_huf) as ossz_brutto
                FROM nav_invoice
                {whereClause}
                GROUP BY 1, 2
                ORDER BY 1, 2";

                var results = new List<string>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var ev = reader.GetInt32(0);
                    var honap = reader.GetInt32(1);
                    var szamlakSzama = reader.GetInt64(2);
                    var bejovo = reader.GetInt64(3);
                    var kimeno = reader.GetInt64(4);
                    // A month whose gross amounts are all null shows a text instead of 0.
                    var osszBrutto = reader.IsDBNull(5) ? "nincs adat" : $"{reader.GetDecimal(5):N0} Ft";
                    // The inbound and outbound breakdown is shown only when both directions are
                    // included. With a direction filter, one of the two counts would always be
                    // zero.
                    var szamlakText = normalizedDirection == null
                        ? $"{szamlakSzama:N0} db (⬇️ {bejovo} | ⬆️ {kimeno})"
                        : $"{szamlakSzama:N0} db";

                    results.Add($"📅 {ev}/{honap:D2}:\n" +
                               $"   Számlák: {szamlakText}\n" +
                               $"   Bruttó összeg: {osszBrutto}");
                }

                if (results.Count == 0)
                    return year.HasValue
                        ? $"Nincs {directionLabel} NAV számlaadat {year.Value} évre."
                        : "Nincs " + directionLabel + " NAV számlaadat.";

                var yearText = year.HasValue ? $"{year.Value}. évi, " : "";
                return $"📊 NAV számlák havi összesítése ({yearText}{directionLabel}):\n\n" + string.Join("\n\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a NAV havi összesítés során: {ex.Message}";
            }
        }

        /// <summary>
        /// Ranks suppliers on INBOUND invoices or customers on OUTBOUND invoices by invoice count
        /// or gross total, with the average gross amount per invoice. Column names and sort
        /// keywords come from fixed strings, and the direction and limit are bound parameters.
        /// </summary>
        [KernelFunction]
        [Description("Partnerek rangsorolása és listázása NAV adatok alapján (növekvő/csökkenő sorrendben) - EREDMÉNY TÁBLÁZAT FORMÁTUMBAN")]
        public async Task<string> GetNavPartnersRankingAsync(
            [Description("Partner típus: SUPPLIER (szállítók) vagy CUSTOMER (vásárlók)")] string partnerType = "SUPPLIER",
            [Description("Rendezés alapja: 'AMOUNT' (összeg) vagy 'COUNT' (darabszám)")] string sortBy = "AMOUNT",
            [Description("Rendezés iránya: 'DESC' (csökkenő - legnagyobb elöl) vagy 'ASC' (növekvő - legkisebb elöl)")] string sortDirection = "DESC",
            [Description("Hány partnert listázzon")] int limit = 10)
        {
            // INBOUND and OUTBOUND are accepted as aliases and mapped to SUPPLIER and CUSTOMER.
            // The default arm passes through any other result, including null, and null means the
            // input was not recognised.
            var normalizedPartnerType = SqlParameterBindingHelper.NormalizeEnum(partnerType, "SUPPLIER", "CUSTOMER", "INBOUND", "OUTBOUND");
            var normalizedType = normalizedPartnerType switch
            {
                "INBOUND" => "SUPPLIER",
                "OUTBOUND" => "CUSTOMER",
                _ => normalizedPartnerType
            };

            if (normalizedType is null)
                return "Érvénytelen partnertípus. Választható: SUPPLIER, CUSTOMER.";

            var isSupplier = normalizedType == "SUPPLIER";
            // Unrecognised sort options fall back to amount and descending, because only COUNT and
            // ASC change the behaviour.
            var normalizedSortBy = SqlParameterBindingHelper.NormalizeEnum(sortBy, "AMOUNT", "COUNT");
            var normalizedSortDirection = SqlParameterBindingHelper.NormalizeEnum(sortDirection, "DESC", "ASC");

            var byCount = normalizedSortBy == "COUNT";
            var ascending = normalizedSortDirection == "ASC";

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                var nameField = isSupplier ? "supplier_name" : "customer_name";
                var taxField = isSupplier ? "supplier_tax_number" : "customer_tax_number";
                var direction = isSupplier ? "INBOUND" : "OUTBOUND";
                var orderField = byCount ? "szamlak_szama" : "ossz_brutto";
                var orderDir = ascending ? "ASC" : "DESC";

                command.CommandText = $@"
                SELECT 
                    {nameField} as partner_nev,
                    {taxField} as adoszam,
                    COUNT(*) as szamlak_szama,
                    SUM(invoice_gross_amount_huf) as ossz_brutto,
                    AVG(invoice_gross_amount_huf) as atlag_brutto
                FROM nav_invoice
                WHERE invoice_direction = ?
                  AND {nameField} IS NOT NULL
                  AND {nameField} != ''
                GROUP BY partner_nev, adoszam
                ORDER BY {orderField} {orderDir}
                LIMIT ?";

                SqlParameterBindingHelper.AddStringParameter(command, direction);
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 10, maxLimit: 100));

                var results = new List<string>();
                results.Add("| # | Partner | Adószám | Számlák száma (db) | Összforgalom (Ft) | Átlag / számla (Ft) |");
                results.Add("|---|---------|---------|-------------------|-------------------|---------------------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var partnerNev = reader.IsDBNull(0) ? "Ismeretlen" : reader.GetString(0);
                    var adoszam = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var szamlakSzama = reader.GetInt64(2);
                    var osszBrutto = reader.GetDecimal(3);

                    // Stays 0 when the average is null or arrives as a type other than double or
                    // decimal.
                    decimal atlagBrutto = 0;
                    if (!reader.IsDBNull(4))
                    {
                        // AVG might come back as double due to ADO.NET type inference
                        object avgVal = reader.GetValue(4);
                        if (avgVal is double dAvg)
                            atlagBrutto = Convert.ToDecimal(dAvg);
                        else if (avgVal is decimal mAvg)
                            atlagBrutto = mAvg;
                    }

                    results.Add($"| {count} | {partnerNev} | {adoszam} | {szamlakSzama:N0} | {osszBrutto:N0} | {atlagBrutto:N0} |");
                }

                if (count == 0)
                    return "Nincs megjeleníthető adat (üres eredmény).";

                var typeText = isSupplier ? "szállítók" : "vásárlók";
                var byCountText = byCount ? "darabszám" : "forgalom";
                var ascText = ascending ? "növekvő" : "csökkenő";

                return $"📊 {typeText} rangsor ({byCountText} alapján, {ascText}):\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a rangsorolás során: {ex.Message}";
            }
        }

        /// <summary>
        /// Totals invoice lines per description and unit for one direction, ranked by net value or
        /// quantity. The unit is part of the grouping, so the same description recorded in pieces
        /// and in hours gives two rows.
        /// </summary>
        [KernelFunction]
        [Description("NAV számla tételsorok elemzése - top termékek és szolgáltatások rangsora")]
        public async Task<string> GetNavProductStatisticsAsync(
            [Description("Irány: OUTBOUND (Értékesítés) vagy INBOUND (Beszerzés)")] string direction = "OUTBOUND",
            [Description("Rendezés: AMOUNT (Érték/Árbevétel) vagy QUANTITY (Mennyiség)")] string sortBy = "AMOUNT",
            [Description("Maximális találatok száma")] int limit = 10)
        {
            // A blank direction defaults to OUTBOUND, while a non-blank unknown value is rejected.
            // An unknown sort option becomes AMOUNT.
            var normalizedDirection = string.IsNullOrWhiteSpace(direction)
                ? "OUTBOUND"
                : SqlParameterBindingHelper.NormalizeEnum(direction, "INBOUND", "OUTBOUND");
            if (normalizedDirection is null)
                return "Érvénytelen számlairány. Választható: INBOUND, OUTBOUND.";

            var normalizedSortBy = SqlParameterBindingHelper.NormalizeEnum(sortBy, "AMOUNT", "QUANTITY") ?? "AMOUNT";
            // The normalized limit is kept because it is both bound to LIMIT and printed in the
            // title. The title shows this number even when fewer rows come back.
            var resultLimit = SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 10, maxLimit: 100);

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                string orderField = normalizedSortBy == "QUANTITY" ? "ossz_mennyiseg" : "ossz_netto";
                
                command.CommandText = $@"
                SELECT 
                    l.line_description,
                    l.unit_of_measure,
                    SUM(l.quantity) as ossz_mennyiseg,
                    SUM(l.line_net_amount_huf) as ossz_netto,
                    COUNT(*) as tetel_db
                FROM nav_invoice_lines l
                JOIN nav_invoice i ON l.nav_invoice_id = i.id
                WHERE i.invoice_direction = ?
                  AND l.line_description IS NOT NULL 
                  AND l.line_description != ''
                GROUP BY l.line_description, l.unit_of_measure
                ORDER BY {orderField} DESC
                LIMIT ?";

                SqlParameterBindingHelper.AddStringParameter(command, normalizedDirection);
                SqlParameterBindingHelper.AddIntParameter(command, resultLimit);

                var results = new List<string>();
                results.Add("| # | Megnevezés | Menny. | Egység | Érték (Ft) | Tétel db |");
                results.Add("|---|------------|--------|--------|------------|----------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var desc = reader.IsDBNull(0) ? "N/A" : reader.GetString(0);
                    // Descriptions longer than 50 characters are cut to 47 characters plus three
                    // dots.
                    if (desc.Length > 50) desc = desc[..47] + "...";
                    
                    var unit = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var qty = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                    var amount = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
                    var cnt = reader.GetInt64(4);

                    results.Add($"| {count} | {desc} | {qty:N1} | {unit} | {amount:N0} | {cnt} |");
                }

                if (count == 0)
                    return "Nem található tételsor adat a megadott feltételekkel.";

                var typeText = normalizedDirection == "OUTBOUND" ? "Eladott" : "Beszerzett";
                return $"📦 Top {resultLimit} {typeText} termék/szolgáltatás ({normalizedSortBy} alapján):\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a termékstatisztika lekérdezése során: {ex.Message}";
            }
        }

        /// <summary>
        /// Compares booked totals with invoice gross amounts by matching each puazo value against
        /// an invoice number. The ledger side sums signed item amounts per puazo. A FULL OUTER JOIN
        /// keeps entries found on only one side and counts the missing side as 0. Rows are ordered
        /// by absolute difference, so the largest mismatches come first.
        /// </summary>
        [KernelFunction]
        [Description("Egyezteti a könyvelést a NAV számlákkal bizonylatszám alapján (eltérések keresése)")]
        public async Task<string> AnalyzeInvoiceReconciliationAsync(
            [Description("Keresendő bizonylatszám, vagy annak részlete (opcionális, ha üres, a legnagyobb eltéréseket keresi)")] string invoiceNumber = "",
            [Description("Max találatok száma")] int limit = 10)
        {
            // Null, empty or blank input means no filter, and the largest differences overall are
            // listed.
            invoiceNumber = invoiceNumber?.Trim() ?? string.Empty;
            bool hasInvoiceFilter = invoiceNumber.Length > 0;
            
            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // The filter tests both the ledger value and the invoice number, because one of
                // them is null on rows matched on only one side.
                string filterClause = hasInvoiceFilter
                    ? "WHERE k.bizszam ILIKE ? ESCAPE '!' OR n.invoice_number ILIKE ? ESCAPE '!'"
                    : "";

                // Example: booked 127,000 against an invoice of 127,003 gives −3, and booked
                // 50,000 with no invoice gives 50,000. partner_nev joins the distinct partner
                // names of all items under one puazo.
                command.CommandText = $@"
                WITH konyvelt_szamlak AS (
                    SELECT 
                        t.puazo as bizszam,
                        MIN(b.datum) as datum,
                        SUM(t.osszeg) as konyvelt_osszeg,
                        STRING_AGG(DISTINCT p.nev, ', ') as partner_nev
                    FROM auditxml_tetelek t
                    JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                    LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                    WHERE t.puazo IS NOT NULL AND t.puazo != ''
                    GROUP BY t.puazo
                ),
                nav_szamlak AS (
                    SELECT 
                        invoice_number,
                        invoice_gross_amount_huf as nav_osszeg,
                        supplier_name,
                        customer_name,
                        issue_date
                    FROM nav_invoice
                )
                SELECT 
                    k.bizszam as konyvelt_szamlaszam,
                    n.invoice_number as nav_szamlaszam,
                    k.konyvelt_osszeg,
                    n.nav_osszeg,
                    (COALESCE(k.konyvelt_osszeg, 0) - COALESCE(n.nav_osszeg, 0)) as elteres,
                    k.partner_nev,
                    COALESCE(n.supplier_name, n.customer_name) as nav_partner
                FROM konyvelt_szamlak k
                FULL OUTER JOIN nav_szamlak n ON k.bizszam = n.invoice_number
                {filterClause}
                ORDER BY ABS(COALESCE(k.konyvelt_osszeg, 0) - COALESCE(n.nav_osszeg, 0)) DESC
                LIMIT ?";

                // The same pattern is bound twice, once for each OR branch, and then the limit.
                if (hasInvoiceFilter)
                {
                    string pattern = SqlParameterBindingHelper.BuildContainsLikePattern(invoiceNumber);
                    SqlParameterBindingHelper.AddStringParameter(command, pattern);
                    SqlParameterBindingHelper.AddStringParameter(command, pattern);
                }
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 10, maxLimit: 100));

                var results = new List<string>();
                results.Add("| Könyvelt Szám | NAV Szám | Könyvelt (Ft) | NAV (Ft) | Eltérés (Ft) | Partner (Könyv.) | Partner (NAV) |");
                results.Add("|---------------|----------|---------------|----------|--------------|------------------|---------------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    // A missing side is shown as --- and its amount as 0.
                    var konyv = reader.IsDBNull(0) ? "---" : reader.GetString(0);
                    var nav = reader.IsDBNull(1) ? "---" : reader.GetString(1);
                    var konyvOsszeg = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                    var navOsszeg = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
                    var eltérés = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4);
                    var konyvPartner = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    var navPartner = reader.IsDBNull(6) ? "" : reader.GetString(6);

                    // Shorten names
                    if (konyvPartner.Length > 20) konyvPartner = konyvPartner[..17] + "...";
                    if (navPartner.Length > 20) navPartner = navPartner[..17] + "...";

                    // Differences below 5 in absolute value count as matching: −3 gets ✅, while 5
                    // or −5 gets ⚠️.
                    string statusz = Math.Abs(eltérés) < 5m ? "✅" : "⚠️";

                    results.Add($"| {konyv} | {nav} | {konyvOsszeg:N0} | {navOsszeg:N0} | {eltérés:N0} {statusz} | {konyvPartner} | {navPartner} |");
                }

                if (count == 0)
                    return "Nem találtam egyező vagy eltérő számlákat a megadott kritériumokkal.";

                string title = hasInvoiceFilter ? $"Számlaegyeztetés eredménye ('{invoiceNumber}')" : "Legnagyobb eltérések a könyvelés és a NAV adatok között";
                return $"⚖️ {title} ({count} db):\n\n" + string.Join("\n", results) + 
                       "\n\nJelmagyarázat: ✅ = Nincs lényeges eltérés, ⚠️ = Eltérés található a könyvelt és NAV adatok között.";
            }
            catch (Exception ex)
            {
                return $"Hiba a számlaegyeztetés során: {ex.Message}";
            }
        }

        /// <summary>
        /// Substring search on invoice number, newest issue date first. Each row shows net, VAT and
        /// gross amounts and the partner chosen by direction.
        /// </summary>
        [KernelFunction]
        [Description("NAV számlák keresése KONKRÉT számlaszám alapján (pontos vagy részleges egyezés) - használd amikor a felhasználó KONKRÉT számlaszámot keres, pl. 'KA-2024/015'")]
        public async Task<string> SearchNavInvoiceByNumberAsync(
            [Description("Számlaszám vagy annak részlete (pl. 'KA-2024/015', 'KA-2024', stb.)")] string invoiceNumber,
            [Description("Max találatok száma")] int limit = 20)
        {
            if (string.IsNullOrWhiteSpace(invoiceNumber))
                return "A NAV-kereséshez adjon meg egy számlaszámot vagy számlaszámrészletet.";

            invoiceNumber = invoiceNumber.Trim();

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // Keresés a számlaszámra
                command.CommandText = @"
                SELECT 
                    invoice_number,
                    invoice_direction,
                    issue_date,
                    supplier_name,
                    customer_name,
                    supplier_tax_number,
                    customer_tax_number,
                    invoice_net_amount_huf,
                    invoice_vat_amount_huf,
                    invoice_gross_amount_huf
                FROM nav_invoice
                WHERE invoice_number ILIKE ? ESCAPE '!'
                ORDER BY issue_date DESC
                LIMIT ?";

                var pattern = SqlParameterBindingHelper.BuildContainsLikePattern(invoiceNumber);
                SqlParameterBindingHelper.AddStringParameter(command, pattern);
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 20, maxLimit: 100));

                var results = new List<string>();
                results.Add("| Számlaszám | Dátum | Irány | Partner | Nettó (Ft) | ÁFA (Ft) | Bruttó (Ft) |");
                results.Add("|------------|-------|-------|---------|------------|----------|-------------|");

                using var reader = await command.ExecuteReaderAsync();
                int count = 0;
                while (await reader.ReadAsync())
                {
                    count++;
                    var szamlaSzam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var irany = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var datum = reader.IsDBNull(2) ? "" : reader.GetDateTime(2).ToString("yyyy-MM-dd");
                    var szallito = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    var vevo = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    var szallitoAdoszam = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    var vevoAdoszam = reader.IsDBNull(6) ? "" : reader.GetString(6);
                    var netto = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7);
                    var afa = reader.IsDBNull(8) ? 0m : reader.GetDecimal(8);
                    var brutto = reader.IsDBNull(9) ? 0m : reader.GetDecimal(9);

                    // A direction that is neither INBOUND nor OUTBOUND shows as unknown here, in
                    // both the partner and direction columns.
                    var partner = irany switch
                    {
                        "INBOUND" => $"{szallito} ({szallitoAdoszam})",
                        "OUTBOUND" => $"{vevo} ({vevoAdoszam})",
                        _ => "Ismeretlen"
                    };
                    var iranyText = irany switch
                    {
                        "INBOUND" => "⬇️ Be",
                        "OUTBOUND" => "⬆️ Ki",
                        _ => "Ismeretlen"
                    };

                    results.Add($"| {szamlaSzam} | {datum} | {iranyText} | {partner} | {netto:N0} | {afa:N0} | {brutto:N0} |");
                }

                if (count == 0)
                    return $"A megnyitott cég NAV-adataiban nincs találat erre a számlaszámra: '{invoiceNumber}'.";

                return $"🔍 Találatok a megnyitott cég NAV-adataiban '{invoiceNumber}' számlaszámra ({count} db):\n\n" + string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a számlaszám keresés során: {ex.Message}";
            }
        }

        /// <summary>
        /// Summarises invoices per counterparty. The CTE takes the supplier for INBOUND and the
        /// customer for OUTBOUND. Rows are then grouped by that partner, tax number and direction,
        /// and filtered by a substring of the partner name. A partner seen in both directions gives
        /// two groups, largest gross total first.
        /// </summary>
        [KernelFunction]
        [Description("A megnyitott cég NAV-számláinak összesítése a számla iránya szerinti partner neve alapján")]
        public async Task<string> GetNavInvoiceSummaryByPartnerAsync(
            [Description("Partner neve (részleges egyezés, pl. 'Minta Kft', 'Minta', stb.)")] string partnerName,
            [Description("Max találatok száma")] int limit = 50)
        {
            if (string.IsNullOrWhiteSpace(partnerName))
                return "A NAV-kereséshez adja meg a partner nevét vagy a név egy részletét.";

            partnerName = partnerName.Trim();

            try
            {
                using var connection = _databaseService.OpenReadOnlyConnection(_databasePath);
                using var command = connection.CreateCommand();

                // Lekérdezi az INBOUND (szállító) és OUTBOUND (vevő) partnereket
                // aggregálva a számlaszámot, összegeket és dátumtartományt is
                command.CommandText = @"
                WITH nav_partnerek AS (
                    SELECT
                        CASE invoice_direction WHEN 'INBOUND' THEN supplier_name WHEN 'OUTBOUND' THEN customer_name END as partner,
                        CASE invoice_direction WHEN 'INBOUND' THEN supplier_tax_number WHEN 'OUTBOUND' THEN customer_tax_number END as adoszam,
                        invoice_direction,
                        invoice_net_amount_huf,
                        invoice_vat_amount_huf,
                        invoice_gross_amount_huf,
                        issue_date,
                        invoice_number
                    FROM nav_invoice
                )
                SELECT
                    partner,
                    adoszam,
                    invoice_direction,
                    COUNT(*) as szamlak_szama,
                    SUM(invoice_net_amount_huf) as ossz_netto,
                    SUM(invoice_vat_amount_huf) as ossz_afa,
                    SUM(invoice_gross_amount_huf) as ossz_brutto,
                    MIN(issue_date) as elso_datum,
                    MAX(issue_date) as utolso_datum,
                    STRING_AGG(invoice_number, ', ' ORDER BY issue_date DESC) as szamlaszamok
                FROM nav_partnerek
                WHERE partner ILIKE ? ESCAPE '!'
                GROUP BY partner, adoszam, invoice_direction
                ORDER BY ossz_brutto DESC
                LIMIT ?";

                // Invoices whose direction is neither value get a null partner from the CASE and
                // fail the ILIKE, so they never appear.
                SqlParameterBindingHelper.AddStringParameter(
                    command,
                    SqlParameterBindingHelper.BuildContainsLikePattern(partnerName));
                SqlParameterBindingHelper.AddIntParameter(
                    command,
                    SqlParameterBindingHelper.NormalizeLimit(limit, defaultLimit: 50, maxLimit: 100));

                var results = new List<string>();
                // These totals cover only the listed groups, which LIMIT may cut short. They are
                // not totals over every matching invoice.
                long totalCount = 0;
                decimal totalBrutto = 0;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var partner = reader.IsDBNull(0) ? "Ismeretlen" : reader.GetString(0);
                    var adoszam = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var irany = reader.IsDBNull(2) ? "" : reader.GetString(2);
                    var szamlakSzama = reader.GetInt64(3);
                    var osszNetto = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4);
                    var osszAfa = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);
                    var osszBrutto = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6);
                    var elso = reader.IsDBNull(7) ? "" : reader.GetDateTime(7).ToString("yyyy-MM-dd");
                    var utolso = reader.IsDBNull(8) ? "" : reader.GetDateTime(8).ToString("yyyy-MM-dd");
                    var szamlaszamok = reader.IsDBNull(9) ? "" : reader.GetString(9);

                    totalCount += szamlakSzama;
                    totalBrutto += osszBrutto;

                    var iranyText = irany == "INBOUND" ? "⬇️ Bejövő" : "⬆️ Kimenő";

                    results.Add($"\n### 📄 {partner} ({adoszam})\n");
                    results.Add($"**Irány:** {iranyText}\n");
                    results.Add($"**Számlák száma:** {szamlakSzama:N0} db\n");
                    results.Add($"**Összegek:**\n");
                    results.Add($"- Nettó: {osszNetto:N0} Ft\n");
                    results.Add($"- ÁFA: {osszAfa:N0} Ft\n");
                    results.Add($"- Bruttó: {osszBrutto:N0} Ft\n");
                    results.Add($"**Időszak:** {elso} - {utolso}\n");
                    
                    // Limit invoice numbers shown in summary to avoid clutter
                    var szamlaList = szamlaszamok.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                    // Example: eight numbers print the first five, which are the newest because
                    // STRING_AGG orders by issue date descending, followed by (+3 további).
                    if (szamlaList.Length > 5)
                        results.Add($"**Számlaszámok (első 5):** {string.Join(", ", szamlaList.Take(5))}... (+{szamlaList.Length - 5} további)\n");
                    else
                        results.Add($"**Számlaszámok:** {szamlaszamok}\n");
                }

                // Each group adds several entries, so an empty list means the query returned no
                // group at all.
                if (results.Count == 0)
                    return $"A megnyitott cég NAV-adataiban nincs találat erre a partnerre: '{partnerName}'.";

                return $"📊 **A megnyitott cég NAV-találatai erre a partnerre: '{partnerName}'**\n\n" +
                       $"- Számlák száma a listázott csoportokban: **{totalCount:N0} db**\n" +
                       $"- A listázott csoportok bruttó összege: **{totalBrutto:N0} Ft**\n\n" +
                       string.Join("\n", results);
            }
            catch (Exception ex)
            {
                return $"Hiba a NAV-partnerösszesítés során: {ex.Message}";
            }
        }
    }
}
