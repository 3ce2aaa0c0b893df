/*
 * Finds unusual months in NAV invoice data held in a DuckDB file. Analyze opens a read-only
 * connection, and BuildSql picks a per-month grouped query by analysis key (partner or currency)
 * and appends the date and direction filters. WrapGroupedSql wraps that query in CTEs that compare
 * each month with the same key's earlier months, score the deviation and assign a risk level.
 * ReadRows then maps the result columns by position into row objects. All statistics run inside
 * DuckDB, so the column order produced by WrapGroupedSql and read by ReadRows must stay aligned.
 */
using NortaLio.Models;
using System.Data;
using System.Data.Common;
using System.Globalization;
using DuckDB.NET.Data;

namespace NortaLio.Services;

/// <summary>
/// NAV adatok időszak szerinti outlier elemzése.
/// </summary>
public class NavPeriodOutlierAnalysisService
{
    /// <summary>
    /// The connection, command and reader are disposed when the method returns. ReadRows builds a
    /// complete list first, so nothing reads the reader after disposal. analysisDisplayName never
    /// reaches the SQL; it is only copied into each row's AnalysisLabel.
    /// </summary>
    public List<PeriodOutlierAnalysisRow> Analyze(PeriodOutlierAnalysisRequest request, string analysisDisplayName)
    {
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(request.DatabasePath);
        using var command = connection.CreateCommand();
        command.CommandText = BuildSql(request);
        using var reader = command.ExecuteReader();
        return ReadRows(reader, analysisDisplayName);
    }

    private static string BuildSql(PeriodOutlierAnalysisRequest request)
    {
        var dateFilter = BuildDateFilterClause(request.FromDate, request.ToDate);
        var dirFilter = BuildDirectionFilterClause(request.InvoiceDirection);

        // An AnalysisKey other than the two handled values throws InvalidOperationException, after
        // the connection is already open; the using declaration in Analyze still disposes it.
        var groupedSql = request.AnalysisKey switch
        {
            "nav_partner"   => BuildPartnerGroupedSql(dateFilter, dirFilter),
            "nav_currency"  => BuildCurrencyGroupedSql(dateFilter, dirFilter),
            _               => throw new InvalidOperationException("Ismeretlen NAV elemzés: " + request.AnalysisKey)
        };

        // "NAV" is written into the SQL as a literal and comes back as the SourceLabel of every
        // row.
        return WrapGroupedSql(groupedSql, request, "NAV");
    }

    // ---------------------------------------------------------------------------
    // Grouped SQL – partner (bejövő = szállító, kimenő = vevő)
    // ---------------------------------------------------------------------------
    private static string BuildPartnerGroupedSql(string dateFilter, string directionFilter)
    {
        // The partner key starts with S: for INBOUND rows and C: for other directions, so the same
        // party as supplier and as customer gives two series. The tax number is preferred over the
        // name, which groups name spellings together; MAX picks one label when a key covers
        // several name variants. Amounts are summed as absolute values, so negative invoices add
        // to the volume. Rows with a zero amount or with neither a name nor a tax number are
        // excluded.
        return $"""
            SELECT
                DATE_TRUNC('month', CAST(issue_date AS DATE)) AS period_start,
                CASE
                    WHEN invoice_direction = 'INBOUND' THEN 'S:' ||
                        CASE
                            WHEN TRIM(COALESCE(supplier_tax_number, '')) <> '' THEN TRIM(supplier_tax_number)
                            ELSE TRIM(COALESCE(supplier_name, ''))
                        END
                    ELSE 'C:' ||
                        CASE
                            WHEN TRIM(COALESCE(customer_tax_number, '')) <> '' THEN TRIM(customer_tax_number)
                            ELSE TRIM(COALESCE(customer_name, ''))
                        END
                END AS dimension_key,
                MAX(CASE
                    WHEN invoice_direction = 'INBOUND' THEN
                        CASE
                            WHEN TRIM(COALESCE(supplier_name, '')) <> '' AND TRIM(COALESCE(supplier_tax_number, '')) <> ''
                                THEN 'Bejövő – ' || TRIM(supplier_name) || ' (' || TRIM(supplier_tax_number) || ')'
                            WHEN TRIM(COALESCE(supplier_name, '')) <> ''
                                THEN 'Bejövő – ' || TRIM(supplier_name)
                            ELSE 'Bejövő – ' || TRIM(COALESCE(supplier_tax_number, ''))
                        END
                    ELSE
                        CASE
                            WHEN TRIM(COALESCE(customer_name, '')) <> '' AND TRIM(COALESCE(customer_tax_number, '')) <> ''
                                THEN 'Kimenő – ' || TRIM(customer_name) || ' (' || TRIM(customer_tax_number) || ')'
                            WHEN TRIM(COALESCE(customer_name, '')) <> ''
                                THEN 'Kimenő – ' || TRIM(customer_name)
                            ELSE 'Kimenő – ' || TRIM(COALESCE(customer_tax_number, ''))
                        END
                END) AS dimension_label,
                SUM(ABS(COALESCE(invoice_gross_amount_huf, 0))) AS total_amount,
                COUNT(*) AS entry_count
            FROM nav_invoice
            WHERE issue_date IS NOT NULL
              AND ABS(COALESCE(invoice_gross_amount_huf, 0)) > 0
              AND (
                    (invoice_direction = 'INBOUND' AND (TRIM(COALESCE(supplier_name, '')) <> '' OR TRIM(COALESCE(supplier_tax_number, '')) <> ''))
                 OR (invoice_direction <> 'INBOUND' AND (TRIM(COALESCE(customer_name, '')) <> '' OR TRIM(COALESCE(customer_tax_number, '')) <> ''))
              )
            {dateFilter}{directionFilter}
            GROUP BY 1, 2
            """;
    }

    // ---------------------------------------------------------------------------
    // Grouped SQL – pénznem
    // ---------------------------------------------------------------------------
    private static string BuildCurrencyGroupedSql(string dateFilter, string directionFilter)
    {
        // Currency codes are trimmed and upper-cased, so ' eur' and 'EUR' fall into one group, and
        // rows with a blank code are dropped. Totals still come from the HUF gross column, so
        // every currency is measured in HUF.
        return $"""
            SELECT
                DATE_TRUNC('month', CAST(issue_date AS DATE)) AS period_start,
                UPPER(TRIM(COALESCE(currency_code, 'HUF'))) AS dimension_key,
                UPPER(TRIM(COALESCE(currency_code, 'HUF'))) AS dimension_label,
                SUM(ABS(COALESCE(invoice_gross_amount_huf, 0))) AS total_amount,
                COUNT(*) AS entry_count
            FROM nav_invoice
            WHERE issue_date IS NOT NULL
              AND TRIM(COALESCE(currency_code, '')) <> ''
              AND ABS(COALESCE(invoice_gross_amount_huf, 0)) > 0
            {dateFilter}{directionFilter}
            GROUP BY 1, 2, 3
            """;
    }

    // ---------------------------------------------------------------------------
    // Wrapping SQL – az aktuális CTE háttér + outlier stat számítás DuckDB-n belül
    // ---------------------------------------------------------------------------
    internal static string WrapGroupedSql(string groupedSql, PeriodOutlierAnalysisRequest request, string sourceLabel)
    {
        // Invariant culture keeps the decimal point as '.', because a culture that uses a decimal
        // comma would produce numbers the SQL cannot parse.
        var threshold = request.ThresholdPct.ToString(CultureInfo.InvariantCulture);
        // MinimumAmount is compared with a dimension's summed monthly total, not with single
        // invoices.
        var minAmount = request.MinimumAmount.ToString(CultureInfo.InvariantCulture);
        // The tiers scale from the base threshold: for ThresholdPct 50, the mid tier starts at 75
        // and the high tier at 100.
        var midThreshold = (request.ThresholdPct * 1.5).ToString(CultureInfo.InvariantCulture);
        // The z-score limits are fixed (2 to appear, 2.5 for Közepes, 3 for Magas) and do not
        // follow ThresholdPct. Example: prior months of 100,000 and 200,000 give an average of
        // 150,000 and a sample deviation of about 70,711. A current month of 300,000 then gives
        // 100% and z 2.12, which is Magas at threshold 50. Ordering uses GREATEST(100, count pct,
        // 2.12*50=106), so z is scaled by 50 to be ranked on the percent scale.
        var highThreshold = (request.ThresholdPct * 2).ToString(CultureInfo.InvariantCulture);

        // The windows end at 1 PRECEDING, so each month is compared only with earlier months of
        // the same key. A month with no invoices has no row, so history_periods counts active
        // months, not calendar months. The first month has no average. With fewer than two prior
        // months the sample deviation is NULL and becomes 0. Each zero or missing base gives a
        // deviation of 0 instead of a division error.
        return $"""
            WITH grouped AS (
                {groupedSql}
            ),
            stats AS (
                SELECT
                    period_start,
                    STRFTIME(period_start, '%Y-%m') AS period_label,
                    dimension_key,
                    dimension_label,
                    total_amount,
                    entry_count,
                    COUNT(*) OVER (
                        PARTITION BY dimension_key
                        ORDER BY period_start
                        ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING) AS history_periods,
                    AVG(total_amount) OVER (
                        PARTITION BY dimension_key
                        ORDER BY period_start
                        ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING) AS history_avg_amount,
                    COALESCE(STDDEV_SAMP(total_amount) OVER (
                        PARTITION BY dimension_key
                        ORDER BY period_start
                        ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING), 0) AS history_std_amount,
                    AVG(entry_count) OVER (
                        PARTITION BY dimension_key
                        ORDER BY period_start
                        ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING) AS history_avg_count
                FROM grouped
            ),
            filtered AS (
                SELECT
                    '{sourceLabel}' AS source_label,
                    period_label,
                    dimension_key,
                    dimension_label,
                    total_amount,
                    history_avg_amount,
                    entry_count,
                    history_avg_count,
                    COALESCE(ROUND(CASE
                        WHEN history_avg_amount > 0 THEN (total_amount - history_avg_amount) / history_avg_amount * 100.0
                        ELSE 0 END, 2), 0) AS amount_deviation_pct,
                    COALESCE(ROUND(CASE
                        WHEN history_avg_count > 0 THEN (entry_count - history_avg_count) / history_avg_count * 100.0
                        ELSE 0 END, 2), 0) AS count_deviation_pct,
                    COALESCE(ROUND(CASE
                        WHEN history_std_amount > 0 THEN (total_amount - history_avg_amount) / history_std_amount
                        ELSE 0 END, 2), 0) AS z_score,
                    history_periods
                FROM stats
                WHERE history_periods >= {request.MinHistoryPeriods}
                  AND total_amount >= {minAmount}
            )
            SELECT
                source_label,
                period_label,
                dimension_key,
                dimension_label,
                total_amount,
                history_avg_amount,
                entry_count,
                history_avg_count,
                amount_deviation_pct,
                count_deviation_pct,
                z_score,
                history_periods,
                CASE
                    WHEN amount_deviation_pct >= {highThreshold}
                      OR count_deviation_pct >= {highThreshold}
                      OR z_score >= 3
                        THEN 'Magas'
                    WHEN amount_deviation_pct >= {midThreshold}
                      OR count_deviation_pct >= {midThreshold}
                      OR z_score >= 2.5
                        THEN 'Közepes'
                    ELSE 'Alacsony'
                END AS risk_level
            FROM filtered
            WHERE amount_deviation_pct >= {threshold}
               OR count_deviation_pct >= {threshold}
               OR z_score >= 2
            ORDER BY GREATEST(amount_deviation_pct, count_deviation_pct, z_score * 50) DESC, total_amount DESC
            LIMIT {request.TopN}
            """;
    }

    // ---------------------------------------------------------------------------
    // Szűrő segédmetódusok
    // ---------------------------------------------------------------------------
    private static string BuildDateFilterClause(DateTime? fromDate, DateTime? toDate)
    {
        // Both bounds are inclusive and compare dates only. A missing bound leaves that side open.
        var filters = new List<string>();
        if (fromDate.HasValue)
            filters.Add($"CAST(issue_date AS DATE) >= '{fromDate.Value:yyyy-MM-dd}'");
        if (toDate.HasValue)
            filters.Add($"CAST(issue_date AS DATE) <= '{toDate.Value:yyyy-MM-dd}'");

        // The leading " AND " lets the clause follow the grouped query's WHERE conditions
        // directly; with no bounds nothing is appended.
        return filters.Count == 0 ? string.Empty : " AND " + string.Join(" AND ", filters);
    }

    private static string BuildDirectionFilterClause(string direction)
    {
        // Matches the Hungarian display values, not the stored codes. Any other value, including
        // null, adds no filter, so every direction is included.
        return direction switch
        {
            "Bejövő"  => " AND invoice_direction = 'INBOUND'",
            "Kimenő"  => " AND invoice_direction = 'OUTBOUND'",
            _         => string.Empty
        };
    }

    /// <summary>
    /// Ordinals 0–12 follow the final SELECT of WrapGroupedSql, so reordering those columns
    /// requires changing this mapping too. A NULL column becomes an empty string or zero. Convert
    /// accepts whichever numeric type the provider returns for averages, counts and rounded values.
    /// The amount is read with GetDecimal.
    /// </summary>
    internal static List<PeriodOutlierAnalysisRow> ReadRows(IDataReader reader, string analysisDisplayName)
    {
        var rows = new List<PeriodOutlierAnalysisRow>();
        // The row count is already capped by LIMIT TopN in the SQL, so the loop reads the whole
        // result.
        while (reader.Read())
        {
            rows.Add(new PeriodOutlierAnalysisRow
            {
                SourceLabel            = reader.IsDBNull(0)  ? string.Empty : reader.GetString(0),
                AnalysisLabel          = analysisDisplayName,
                PeriodLabel            = reader.IsDBNull(1)  ? string.Empty : reader.GetString(1),
                DimensionKey           = reader.IsDBNull(2)  ? string.Empty : reader.GetString(2),
                DimensionLabel         = reader.IsDBNull(3)  ? string.Empty : reader.GetString(3),
                CurrentAmount          = reader.IsDBNull(4)  ? 0m            : reader.GetDecimal(4),
                HistoricalAverageAmount = reader.IsDBNull(5) ? 0d            : Convert.ToDouble(reader.GetValue(5)),
                CurrentCount           = reader.IsDBNull(6)  ? 0             : Convert.ToInt32(reader.GetValue(6)),
                HistoricalAverageCount = reader.IsDBNull(7)  ? 0d            : Convert.ToDouble(reader.GetValue(7)),
                AmountDeviationPct     = reader.IsDBNull(8)  ? 0d            : Convert.ToDouble(reader.GetValue(8)),
                CountDeviationPct      = reader.IsDBNull(9)  ? 0d            : Convert.ToDouble(reader.GetValue(9)),
                ZScore                 = reader.IsDBNull(10) ? 0d            : Convert.ToDouble(reader.GetValue(10)),
                HistoricalPeriods      = reader.IsDBNull(11) ? 0             : Convert.ToInt32(reader.GetValue(11)),
                RiskLevel              = reader.IsDBNull(12) ? string.Empty  : reader.GetString(12),
            });
        }
        return rows;
    }
}
