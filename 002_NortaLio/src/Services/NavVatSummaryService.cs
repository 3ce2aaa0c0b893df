/*
 * Builds a VAT summary of invoice data from a DuckDB database that is opened read-only. It first
 * checks that both the invoice header and invoice line tables hold rows. It then builds one WHERE
 * clause with positional parameters from the request and runs three queries over the
 * header-to-line join with it: rows per year, period and VAT rate, chart points per period label,
 * and overall totals. The period grouping and the zero-rate breakdown only choose SQL fragments
 * that are spliced into the query text, while filter values travel as parameters, so every command
 * gets the same parameter list in the same order.
 */
using System.Data;
using System.Data.Common;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

public class NavVatSummaryService
{
    /// <summary>
    /// Turns a line's VAT fraction into a whole percent, for example 0.27 becomes 27, and a null
    /// counts as 0; it is used both as a grouping key and inside the display label, so lines whose
    /// rates round to the same percent merge into one row.
    /// </summary>
    private const string VatRateExpression = "ROUND(COALESCE(l.vat_percentage, 0) * 100, 0)";

    public NavVatSummaryResult GetSummary(NavVatSummaryRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.DatabasePath))
        {
            throw new InvalidOperationException("Az adatbázis elérési útja nem adható meg üresen.");
        }

        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(request.DatabasePath);
        // When either table is empty or the probe fails, the result carries only the two flags and
        // no rows, so the caller can tell which data is missing.
        var navDataAvailability = GetNavDataAvailability(connection);

        if (!navDataAvailability.HasDetailedNavData)
        {
            return new NavVatSummaryResult
            {
                HasNavInvoiceHeaderData = navDataAvailability.HasNavInvoiceHeaderData,
                HasNavInvoiceLineData = navDataAvailability.HasNavInvoiceLineData
            };
        }

        // The clause and parameters are built once and shared by all three queries; because this
        // runs after the availability check, an empty database returns normally even when no
        // direction was chosen.
        var (whereClause, parameters) = BuildWhereClause(request);
        var result = new NavVatSummaryResult
        {
            HasNavInvoiceHeaderData = true,
            HasNavInvoiceLineData = true,
            Rows = LoadRows(connection, whereClause, parameters, request.BreakDownZeroVat, request.PeriodGrouping),
            ChartPoints = LoadChartPoints(connection, whereClause, parameters, request.PeriodGrouping)
        };

        // Totals come from a separate query rather than from summing Rows, since distinct invoice
        // counts can't be added: an invoice with 27% and 5% lines appears in two rows but is
        // counted once here.
        LoadTotals(connection, whereClause, parameters, result);
        return result;
    }

    private static NavDataAvailability GetNavDataAvailability(DuckDBConnection connection)
    {
        // Any failure, such as a missing table, is reported as no data instead of being thrown.
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT
                    (SELECT COUNT(*) FROM nav_invoice) AS invoice_count,
                    (SELECT COUNT(*) FROM nav_invoice_lines) AS line_count";

            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return new NavDataAvailability(false, false);
            }

            var invoiceCount = reader.IsDBNull(0) ? 0L : Convert.ToInt64(reader.GetValue(0));
            var lineCount = reader.IsDBNull(1) ? 0L : Convert.ToInt64(reader.GetValue(1));
            return new NavDataAvailability(invoiceCount > 0, lineCount > 0);
        }
        catch
        {
            return new NavDataAvailability(false, false);
        }
    }

    private static List<NavVatSummaryRow> LoadRows(
        DuckDBConnection connection,
        string whereClause,
        IReadOnlyList<object> parameters,
        bool breakDownZeroVat,
        string periodGrouping)
    {
        // All four fragments depend only on the request flags, never on user text, so splicing
        // them into the query does not change the parameter order.
        var vatDisplayExpression = BuildVatDisplayExpression(breakDownZeroVat);
        var yearExpression = BuildYearExpression();
        var periodNumberExpression = BuildPeriodNumberExpression(periodGrouping);
        var periodDisplayExpression = BuildPeriodDisplayExpression(periodGrouping);

        using var command = connection.CreateCommand();
        // Each distinct year, period, rate and rate label becomes one row, and the invoice count
        // is distinct within that group only. Ordering by the numeric rate before its label keeps
        // 5 ahead of 27, which a text sort would reverse.
        command.CommandText = $@"SELECT
    {yearExpression} AS ev,
    {periodNumberExpression} AS period_number,
    {periodDisplayExpression} AS period_display,
    {VatRateExpression} AS afa_kulcs,
    {vatDisplayExpression} AS afa_kulcs_megjelenites,
    COUNT(DISTINCT i.id) AS szamlak_szama,
    SUM(COALESCE(l.line_net_amount_huf, 0)) AS netto_osszeg,
    SUM(COALESCE(l.line_vat_amount_huf, 0)) AS afa_osszeg,
    SUM(COALESCE(l.line_gross_amount_huf, 0)) AS brutto_osszeg
FROM nav_invoice i
INNER JOIN nav_invoice_lines l ON l.nav_invoice_id = i.id
{whereClause}
GROUP BY 1, 2, 3, 4, 5
ORDER BY 1, 2, 4, 5";

        // Placeholders are positional, so values must be added in the exact order BuildWhereClause
        // appended its conditions.
        AddParameters(command, parameters);

        var rows = new List<NavVatSummaryRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new NavVatSummaryRow
            {
                Year = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                PeriodNumber = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                PeriodDisplay = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                VatRate = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3)),
                VatDisplay = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                InvoiceCount = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5)),
                NetAmount = reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetValue(6)),
                VatAmount = reader.IsDBNull(7) ? 0m : Convert.ToDecimal(reader.GetValue(7)),
                GrossAmount = reader.IsDBNull(8) ? 0m : Convert.ToDecimal(reader.GetValue(8))
            });
        }

        return rows;
    }

    private static List<NavVatSummaryChartPoint> LoadChartPoints(
        DuckDBConnection connection,
        string whereClause,
        IReadOnlyList<object> parameters,
        string periodGrouping)
    {
        // Chart labels include the year, so the same month in different years stays apart, and the
        // label formats sort as text in time order, which is what ORDER BY 1 relies on.
        var periodLabelExpression = BuildChartPeriodLabelExpression(periodGrouping);

        using var command = connection.CreateCommand();
        command.CommandText = $@"SELECT
    {periodLabelExpression} AS period_label,
    SUM(COALESCE(l.line_net_amount_huf, 0)) AS netto_osszeg,
    SUM(COALESCE(l.line_vat_amount_huf, 0)) AS afa_osszeg
FROM nav_invoice i
INNER JOIN nav_invoice_lines l ON l.nav_invoice_id = i.id
{whereClause}
GROUP BY 1
ORDER BY 1";

        AddParameters(command, parameters);

        var points = new List<NavVatSummaryChartPoint>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            points.Add(new NavVatSummaryChartPoint
            {
                PeriodLabel = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                NetAmount = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1)),
                VatAmount = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2))
            });
        }

        return points;
    }

    private static void LoadTotals(
        DuckDBConnection connection,
        string whereClause,
        IReadOnlyList<object> parameters,
        NavVatSummaryResult result)
    {
        using var command = connection.CreateCommand();
        // Without GROUP BY the query returns one row even when nothing matches; the sums are then
        // NULL and the IsDBNull checks below turn them into zeros.
        command.CommandText = @"SELECT
    COUNT(DISTINCT i.id) AS szamlak_szama,
    SUM(COALESCE(l.line_net_amount_huf, 0)) AS netto_osszeg,
    SUM(COALESCE(l.line_vat_amount_huf, 0)) AS afa_osszeg,
    SUM(COALESCE(l.line_gross_amount_huf, 0)) AS brutto_osszeg
FROM nav_invoice i
INNER JOIN nav_invoice_lines l ON l.nav_invoice_id = i.id
" + whereClause;

        AddParameters(command, parameters);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return;
        }

        result.DistinctInvoiceCount = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
        result.TotalNetAmount = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1));
        result.TotalVatAmount = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2));
        result.TotalGrossAmount = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3));
    }

    private static (string WhereClause, List<object> Parameters) BuildWhereClause(NavVatSummaryRequest request)
    {
        // Lines without a delivery date are always left out, since every year and period
        // expression is derived from that column.
        var conditions = new List<string>
        {
            "i.delivery_date IS NOT NULL"
        };
        var parameters = new List<object>();

        // The direction must equal one of the two display strings exactly, and it is translated to
        // the stored code; any other value, null included, throws.
        if (request.InvoiceDirection == "Bejövő")
        {
            conditions.Add("i.invoice_direction = ?");
            parameters.Add("INBOUND");
        }
        else if (request.InvoiceDirection == "Kimenő")
        {
            conditions.Add("i.invoice_direction = ?");
            parameters.Add("OUTBOUND");
        }
        else
        {
            throw new InvalidOperationException("Az ÁFA összesítőhöz kötelező számla irányt választani.");
        }

        // Both bounds are inclusive and compare whole days: the time part of the request value is
        // dropped and the column is cast to DATE.
        if (request.DeliveryDateFrom.HasValue)
        {
            conditions.Add("CAST(i.delivery_date AS DATE) >= ?");
            parameters.Add(request.DeliveryDateFrom.Value.Date);
        }

        if (request.DeliveryDateTo.HasValue)
        {
            conditions.Add("CAST(i.delivery_date AS DATE) <= ?");
            parameters.Add(request.DeliveryDateTo.Value.Date);
        }

        return ("WHERE " + string.Join(" AND ", conditions), parameters);
    }

    private static void AddParameters(DuckDBCommand command, IReadOnlyList<object> parameters)
    {
        foreach (var parameter in parameters)
        {
            command.Parameters.Add(new DuckDBParameter { Value = parameter });
        }
    }

    private static string BuildYearExpression()
    {
        return "CAST(EXTRACT(YEAR FROM CAST(i.delivery_date AS DATE)) AS INTEGER)";
    }

    /// <summary>
    /// Any grouping value other than the two named ones falls back to months; for yearly grouping
    /// the constant 1 makes each year a single period.
    /// </summary>
    private static string BuildPeriodNumberExpression(string periodGrouping)
    {
        return periodGrouping switch
        {
            "Negyedév" => "CAST(EXTRACT(QUARTER FROM CAST(i.delivery_date AS DATE)) AS INTEGER)",
            "Év" => "1",
            _ => "CAST(EXTRACT(MONTH FROM CAST(i.delivery_date AS DATE)) AS INTEGER)"
        };
    }

    /// <summary>
    /// Months are zero-padded to two digits, so 3 shows as 03, and quarters show as Q3.
    /// </summary>
    private static string BuildPeriodDisplayExpression(string periodGrouping)
    {
        return periodGrouping switch
        {
            "Negyedév" => "'Q' || CAST(EXTRACT(QUARTER FROM CAST(i.delivery_date AS DATE)) AS VARCHAR)",
            "Év" => "'Év összesen'",
            _ => "LPAD(CAST(EXTRACT(MONTH FROM CAST(i.delivery_date AS DATE)) AS VARCHAR), 2, '0')"
        };
    }

    private static string BuildChartPeriodLabelExpression(string periodGrouping)
    {
        return periodGrouping switch
        {
            "Negyedév" => "CAST(EXTRACT(YEAR FROM CAST(i.delivery_date AS DATE)) AS VARCHAR) || '-Q' || CAST(EXTRACT(QUARTER FROM CAST(i.delivery_date AS DATE)) AS VARCHAR)",
            "Év" => "CAST(EXTRACT(YEAR FROM CAST(i.delivery_date AS DATE)) AS VARCHAR)",
            _ => "STRFTIME(DATE_TRUNC('month', CAST(i.delivery_date AS DATE)), '%Y-%m')"
        };
    }

    /// <summary>
    /// Without the breakdown every zero-rate line shows as 0. With it, a zero-rate line is labeled
    /// by its exemption text, or else its out-of-scope text, or else 0, and blank or
    /// whitespace-only text counts as absent; other rates show as whole-number text such as 27.
    /// </summary>
    private static string BuildVatDisplayExpression(bool breakDownZeroVat)
    {
        if (!breakDownZeroVat)
        {
            return $"CAST(CAST({VatRateExpression} AS INTEGER) AS VARCHAR)";
        }

        return $@"CASE
    WHEN COALESCE(l.vat_percentage, 0) = 0 THEN COALESCE(
        NULLIF(TRIM(COALESCE(l.vat_exemption, '')), ''),
        NULLIF(TRIM(COALESCE(l.vat_out_of_scope, '')), ''),
        '0')
    ELSE CAST(CAST({VatRateExpression} AS INTEGER) AS VARCHAR)
END";
    }

    /// <summary>
    /// Keeps the two emptiness flags apart; a detailed summary needs both tables to hold rows.
    /// </summary>
    private readonly record struct NavDataAvailability(bool HasNavInvoiceHeaderData, bool HasNavInvoiceLineData)
    {
        public bool HasDetailedNavData => HasNavInvoiceHeaderData && HasNavInvoiceLineData;
    }
}
