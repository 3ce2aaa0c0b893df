namespace NortaLio.Models;

/// <summary>Havi összesítő grafikonhoz szükséges adat: havonkénti forgalom, tartozik és követel.</summary>
public record MonthChartData(
    int Year,
    int Month,
    decimal Forgalom,
    decimal Tartozik,
    decimal Kovetel)
{
    /// <summary>
    /// Month is zero-padded, for example 2024 and 3 give "2024.03", so labels sort as text in
    /// calendar order.
    /// </summary>
    public string MonthLabel => $"{Year}.{Month:D2}";
}
