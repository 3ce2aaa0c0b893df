/*
 * Display row for an entry flagged by reversal detection, holding preformatted dates, the amount,
 * partner and account fields, the DetektalasMod value, and KesesiNapok as a whole day count.
 */
namespace NortaLio.Models;

/// <summary>
/// Stornó / sztornó gyanús tétel adatok a megjelenítéshez
/// </summary>
public class ReversalEntryRow
{
    public string Bizszam { get; set; } = string.Empty;
    public string NaploNev { get; set; } = string.Empty;
    public string TeljdatumFormatted { get; set; } = string.Empty;
    public string RogzitveFormatted { get; set; } = string.Empty;
    public decimal Osszeg { get; set; }
    /// <summary>
    /// Formatted with N0 in the current culture, so fractions are rounded away in the display.
    /// </summary>
    public string OsszegFormatted => Osszeg.ToString("N0");
    public string Szoveg { get; set; } = string.Empty;
    public string Tszamla { get; set; } = string.Empty;
    public string Kszamla { get; set; } = string.Empty;
    public string PartnerNev { get; set; } = string.Empty;
    public string PartnerKod { get; set; } = string.Empty;
    /// <summary>SzovegStornó | NapokStornó | PartnerbeszállítóID | PartnerbeszállítóKód</summary>
    public string DetektalasMod { get; set; } = string.Empty;
    public int KesesiNapok { get; set; }
}
