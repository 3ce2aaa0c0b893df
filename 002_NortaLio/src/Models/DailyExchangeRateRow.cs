using System;

namespace NortaLio.Models;

/// <summary>
/// Egy darab napi MNB-árfolyam sora.
/// </summary>
public class DailyExchangeRateRow
{
    /// <summary>Árfolyam érvényességi napja.</summary>
    public DateTime Date { get; init; }

    /// <summary>MNB hivatalos EUR/HUF középárfolyam.</summary>
    public double Rate { get; init; }

    /// <summary>Előző naphoz képesti változás százalékban; az első sornál null.</summary>
    public double? ChangePercent { get; init; }

    /// <summary>Dátum megjelenítési formátumban.</summary>
    public string DateText => Date.ToString("yyyy.MM.dd");

    /// <summary>Árfolyam megjelenítési formátumban.</summary>
    public string RateText => Rate.ToString("N4");

    /// <summary>Változás megjelenítési formátumban vagy kötőjel.</summary>
    public string ChangeText => ChangePercent is null ? "–" : $"{ChangePercent.Value:+0.00;-0.00}%";

    /// <summary>Igaz, ha az árfolyam az előző napihoz képest erősödött.</summary>
    public bool IsPositiveChange => ChangePercent is > 0;

    /// <summary>Igaz, ha az árfolyam az előző napihoz képest gyengült.</summary>
    public bool IsNegativeChange => ChangePercent is < 0;
}
