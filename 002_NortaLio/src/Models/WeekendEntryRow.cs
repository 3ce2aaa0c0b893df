/*
 * Holds one preformatted display row for an entry, with date strings, partner fields, an amount
 * and an Indok text, and IsNavSource marks where the row came from.
 */
namespace NortaLio.Models;

public class WeekendEntryRow
{
    public bool IsNavSource { get; set; }
    public string Bizszam { get; set; } = string.Empty;
    public string TeljdatumFormatted { get; set; } = string.Empty;
    public string RogzitveFormatted { get; set; } = string.Empty;
    public string PartnerNev { get; set; } = string.Empty;
    public string PartnerKod { get; set; } = string.Empty;
    public string PartnerAdoszam { get; set; } = string.Empty;
    public decimal Osszeg { get; set; }
    /// <summary>
    /// N0 rounds to whole units and uses the current culture's group separator, so 1234567.6 shows
    /// as 1,234,568 under en-US.
    /// </summary>
    public string OsszegFormatted => Osszeg.ToString("N0");
    public string Indok { get; set; } = string.Empty;
}
