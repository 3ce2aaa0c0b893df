using System.Collections.Generic;

namespace NortaLio.Models
{
    /// <summary>
    /// Egyetlen oszlopdiagram-adatpont: kategória (X) + érték (Y).
    /// </summary>
    public record BarChartPoint(string Category, decimal Value);

    /// <summary>
    /// Egy oszlopsor (sorozat): név, szín és adatpontok listája.
    /// Egy chart-on több sorozat is szerepelhet (csoportosított oszlopok).
    /// </summary>
    public record BarChartSeries(
        string Name,
        string ColorHex,
        IReadOnlyList<BarChartPoint> Points);
}
