/*
 * Option, request and result types for a period outlier analysis: options pair a data source with
 * a key and labels, the request carries filters and thresholds, and each result row compares a
 * period's amount and count with historical averages and adds formatted text for display.
 */
using System.Collections.Generic;
using System.Globalization;

namespace NortaLio.Models;

public class PeriodOutlierDataSourceOption
{
    public DataSourceType DataSourceType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}

public class PeriodOutlierAnalysisOption
{
    public DataSourceType DataSourceType { get; set; }
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class PeriodOutlierAnalysisRequest
{
    public string DatabasePath { get; set; } = string.Empty;
    public string AnalysisKey { get; set; } = string.Empty;
    public System.DateTime? FromDate { get; set; }
    public System.DateTime? ToDate { get; set; }
    public string InvoiceDirection { get; set; } = "Mindkettő";
    /// <summary>
    /// Defaults are a 100 percent threshold, 6 history periods, a 100000 minimum amount and the top
    /// 100 rows; AuditJournalCodes stays null unless set.
    /// </summary>
    public int ThresholdPct { get; set; } = 100;
    public int MinHistoryPeriods { get; set; } = 6;
    public decimal MinimumAmount { get; set; } = 100000m;
    public int TopN { get; set; } = 100;
    public List<int>? AuditJournalCodes { get; set; }
}

public class PeriodOutlierAnalysisRow
{
    public string SourceLabel { get; set; } = string.Empty;
    public string AnalysisLabel { get; set; } = string.Empty;
    public string PeriodLabel { get; set; } = string.Empty;
    public string DimensionKey { get; set; } = string.Empty;
    public string DimensionLabel { get; set; } = string.Empty;
    public decimal CurrentAmount { get; set; }
    public double HistoricalAverageAmount { get; set; }
    public int CurrentCount { get; set; }
    public double HistoricalAverageCount { get; set; }
    public double AmountDeviationPct { get; set; }
    public double CountDeviationPct { get; set; }
    public double ZScore { get; set; }
    public int HistoricalPeriods { get; set; }
    public string RiskLevel { get; set; } = string.Empty;

    /// <summary>
    /// All formatted values follow the current culture; under an English culture 1234.56 shows as
    /// 1,235 in N0, an average count of 4.26 as 4.3, and a deviation of 12.34 as 12.3%.
    /// </summary>
    public string CurrentAmountFormatted => CurrentAmount.ToString("N0", CultureInfo.CurrentCulture);
    public string HistoricalAverageAmountFormatted => HistoricalAverageAmount.ToString("N0", CultureInfo.CurrentCulture);
    public string HistoricalAverageCountFormatted => HistoricalAverageCount.ToString("N1", CultureInfo.CurrentCulture);
    public string AmountDeviationPctFormatted => $"{AmountDeviationPct:N1}%";
    public string CountDeviationPctFormatted => $"{CountDeviationPct:N1}%";
    /// <summary>
    /// The Z-score keeps two decimals, so 1.234 shows as 1.23.
    /// </summary>
    public string ZScoreFormatted => ZScore.ToString("N2", CultureInfo.CurrentCulture);
}
