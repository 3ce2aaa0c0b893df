namespace NortaLio.Models;

/// <summary>Napi középárfolyam a Magyar Nemzeti Banktól, egy rekord = egy pénznem egy napi árfolyama HUF alapegységhez.</summary>
public class MnbExchangeRate
{
    public long Id { get; set; }
    /// <summary>Pénznem-kód (pl. "EUR", "USD").</summary>
    public string CurrencyCode { get; set; } = string.Empty;
    /// <summary>
    /// Part of the per-currency daily key, with CurrencyCode.
    /// </summary>
    public DateTime RateDate { get; set; }
    /// <summary>Az MNB "Egység" mezője: jellemzően 1 vagy 100.</summary>
    public int Unit { get; set; } = 1;
    /// <summary>HUF árfolyam 1 <see cref="CurrencyCode"/> egység árában.</summary>
    public double RateHuf { get; set; }
    /// <summary>Az árfolyam forrása, alapértelmezetten "mnb".</summary>
    public string Source { get; set; } = "mnb";
    /// <summary>
    /// Not given a default here, so an unset value stays DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
