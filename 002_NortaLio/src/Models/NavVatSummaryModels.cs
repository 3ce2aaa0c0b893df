/*
 * Models a VAT summary: the request picks direction, period grouping, delivery-date range and
 * database path, and the result carries totals, per-period-and-rate rows and chart points.
 */
using System;
using System.Collections.Generic;

namespace NortaLio.Models;

public class NavVatSummaryRequest
{
    /// <summary>
    /// Direction and grouping are stored as Hungarian text; a new request starts with "Bejövő" and
    /// "Hónap", and both delivery dates are nullable.
    /// </summary>
    public string InvoiceDirection { get; set; } = "Bejövő"; // "Bejövő", "Kimenő", "Mindkettő"
    public string PeriodGrouping { get; set; } = "Hónap"; // "Nap", "Hónap", "Negyedév", "Év"
    public DateTime? DeliveryDateFrom { get; set; }
    public DateTime? DeliveryDateTo { get; set; }
    public bool BreakDownZeroVat { get; set; }
    public string DatabasePath { get; set; } = string.Empty;
}

public class NavVatSummaryRow
{
    public int Year { get; set; }
    public int PeriodNumber { get; set; }
    public string PeriodDisplay { get; set; } = string.Empty;
    public decimal VatRate { get; set; }
    public string VatDisplay { get; set; } = string.Empty;
    public int InvoiceCount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal GrossAmount { get; set; }
}

public class NavVatSummaryChartPoint
{
    public string PeriodLabel { get; set; } = string.Empty;
    public decimal NetAmount { get; set; }
    public decimal VatAmount { get; set; }
}

public class NavVatSummaryResult
{
    public bool HasNavInvoiceHeaderData { get; set; }
    public bool HasNavInvoiceLineData { get; set; }
    /// <summary>
    /// True only when both the header and line data flags are set; if either is false, this is
    /// false.
    /// </summary>
    public bool HasDetailedNavData => HasNavInvoiceHeaderData && HasNavInvoiceLineData;
    public int DistinctInvoiceCount { get; set; }
    public decimal TotalNetAmount { get; set; }
    public decimal TotalVatAmount { get; set; }
    public decimal TotalGrossAmount { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so a result with no data can be enumerated
    /// directly.
    /// </summary>
    public List<NavVatSummaryRow> Rows { get; set; } = new List<NavVatSummaryRow>();
    public List<NavVatSummaryChartPoint> ChartPoints { get; set; } = new List<NavVatSummaryChartPoint>();
}
