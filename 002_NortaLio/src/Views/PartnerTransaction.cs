/*
 * Holds one partner transaction line as a plain mutable data object. Text properties default to
 * empty strings, while the currency amount and both dates are nullable and may be absent.
 */
using System;

namespace NortaLio.Views;

/// <summary>
/// Partner transzakció (tétel) adatok
/// </summary>
public class PartnerTransaction
{
    public int    BizID      { get; set; }
    public string BizSzam    { get; set; } = "";
    public string Szoveg     { get; set; } = "";
    public decimal Osszeg    { get; set; }
    public string TSzamla    { get; set; } = "";
    public string KSzamla    { get; set; } = "";
    public string DevNem     { get; set; } = "";
    public decimal? DevOsszeg { get; set; }
    public DateTime? TeljDatum  { get; set; }
    public DateTime? FizHatarido { get; set; }
}
