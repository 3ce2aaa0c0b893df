namespace NortaLio.Models;

/// <summary>
/// Egy MUS megbízhatósági szint (konfidencia) és a hozzá tartozó statisztikai faktor.
/// A faktor a Poisson-eloszlásból származik: -ln(1 - confidencelevel).
/// </summary>
public class MusConfidenceLevel
{
    /// <summary>Megbízhatóság százalékban kifejezve (pl. 95.0)</summary>
    public double Percentage { get; set; }

    /// <summary>A konfidencia-faktor, pl. 95% esetén ≈ 3,00</summary>
    public double Factor { get; set; }

    /// <summary>
    /// Inkrementális faktorok (i=1..10) a megbízhatósági szinthez;
    /// ismeretlen szint esetén a 95%-os értékek.
    /// </summary>
    public double[] IncrementalFactors => Percentage switch
    {
        99.0 => [2.032, 1.769, 1.638, 1.558, 1.505, 1.463, 1.429, 1.402, 1.38, 1.36],
        95.0 => [1.75, 1.546, 1.459, 1.399, 1.359, 1.329, 1.306, 1.286, 1.271, 1.257],
        90.0 => [1.586, 1.433, 1.359, 1.313, 1.28, 1.254, 1.234, 1.218, 1.203, 1.191],
        85.0 => [1.484, 1.346, 1.293, 1.26, 1.234, 1.215, 1.2, 1.186, 1.175, 1.166],
        80.0 => [1.385, 1.285, 1.241, 1.213, 1.195, 1.179, 1.166, 1.157, 1.148, 1.142],
        _ => [1.75, 1.546, 1.459, 1.399, 1.359, 1.329, 1.306, 1.286, 1.271, 1.257]
    };

    /// <summary>Megjelenítési felirat a ComboBox-ban</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Factor equals -ln(1 - p) rounded. For example 95% gives -ln(0.05) ≈ 3.00. The labels repeat
    /// the factor as text, so edit both together.
    /// </summary>
    public static readonly IReadOnlyList<MusConfidenceLevel> Levels =
    [
        new() { DisplayName = "80%  –  faktor: 1,61",  Percentage = 80.0, Factor = 1.61 },
        new() { DisplayName = "85%  –  faktor: 1,90",  Percentage = 85.0, Factor = 1.90 },
        new() { DisplayName = "90%  –  faktor: 2,31",  Percentage = 90.0, Factor = 2.31 },
        new() { DisplayName = "95%  –  faktor: 3,00",  Percentage = 95.0, Factor = 3.00 },
        new() { DisplayName = "99%  –  faktor: 4,61",  Percentage = 99.0, Factor = 4.61 },
    ];
}
