/*
 * Plain data row with a display name, four nullable decimal amounts that may each be left null,
 * and an IsBold flag; it has no behavior.
 */
namespace NortaLio.Views;

public class AccountTurnoverRow
{
    /// <summary>Forgalmi sor megjelenítési neve.</summary>
    public string Megnevezes { get; set; } = "";
    public decimal? ForgalomTartozik { get; set; }
    public decimal? ForgalomKovetel { get; set; }
    public decimal? EgyenlegTartozik { get; set; }
    public decimal? EgyenlegKovetel { get; set; }
    public bool IsBold { get; set; }
}
