/*
 * Display row for one flagged ledger entry, with dates kept as preformatted text, the amount as a
 * decimal, and HibaTipus plus two flags recording which checks matched.
 */
namespace NortaLio.Models;

/// <summary>
/// Ellentétes előjelű – gyanús tétel adatok a megjelenítéshez
/// </summary>
public class OppositeSignEntryRow
{
    public string Bizszam { get; set; } = string.Empty;
    public string NaploNev { get; set; } = string.Empty;
    public string TeljdatumFormatted { get; set; } = string.Empty;
    public string RogzitveFormatted { get; set; } = string.Empty;
    public decimal Osszeg { get; set; }
    /// <summary>
    /// N0 uses the current culture and no decimals, so 1234567.6 shows as 1,234,568 under an
    /// English culture.
    /// </summary>
    public string OsszegFormatted => Osszeg.ToString("N0");
    public string Tszamla { get; set; } = string.Empty;
    public string TszamlaNev { get; set; } = string.Empty;
    public string Kszamla { get; set; } = string.Empty;
    public string KszamlaNev { get; set; } = string.Empty;
    public string PartnerNev { get; set; } = string.Empty;
    public string PartnerKod { get; set; } = string.Empty;
    public string Szoveg { get; set; } = string.Empty;
    /// <summary>ELLENTÉTES ELŐJELŰ | 58×KR | 9×TE</summary>
    public string HibaTipus { get; set; } = string.Empty;
    public bool HasCredit58Error { get; set; }
    public bool HasDebit9Error   { get; set; }
}
