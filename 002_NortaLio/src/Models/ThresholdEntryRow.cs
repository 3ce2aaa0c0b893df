/*
 * Holds one display row that compares an entry's amount with a threshold, deriving the gap and
 * percentage and exposing them as formatted strings.
 */
namespace NortaLio.Models;

public class ThresholdEntryRow
{
    public bool IsNavSource { get; set; }
    public string Bizszam { get; set; } = string.Empty;
    public string TeljdatumFormatted { get; set; } = string.Empty;
    public string PartnerNev { get; set; } = string.Empty;
    public string PartnerKod { get; set; } = string.Empty;
    public string PartnerAdoszam { get; set; } = string.Empty;
    public decimal Osszeg { get; set; }
    public decimal Threshold { get; set; }

    public decimal Difference => Threshold - Osszeg;
    /// <summary>
    /// This is the share of the threshold not reached by the amount. A threshold of zero or below
    /// gives 0 and avoids division by zero. A threshold of 1000 with an amount of 800 gives a gap
    /// of 200, which is 20.0%.
    /// </summary>
    public double DiffPct => Threshold > 0 ? (double)(Difference / Threshold) * 100 : 0;

    public string OsszegFormatted => Osszeg.ToString("N0");
    public string DifferenceFormatted => Difference.ToString("N0");
    public string DiffPctFormatted => $"{DiffPct:N1}%";
}
