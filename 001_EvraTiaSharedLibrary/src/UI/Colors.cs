/*
 * Builds each palette colour once as a frozen SolidColorBrush behind a static getter-only
 * property. The brushes are created during type initialization, and every read returns the same
 * instance. Being frozen, they cannot be modified and can be used from any thread.
 */
using System.Windows.Media;

namespace EvraTia.Shared.Library.UI;

/// <summary>
/// The shared colour palette as frozen brushes, e.g. for dashboard tile headers.
/// </summary>
public static class Colors
{
    public static Brush Amber600Brush { get; } = Create("#D97706");
    public static Brush Blue600Brush { get; } = Create("#2563EB");
    public static Brush Blue700Brush { get; } = Create("#1D4ED8");
    public static Brush Cyan700Brush { get; } = Create("#0E7490");
    public static Brush Emerald700Brush { get; } = Create("#047857");
    public static Brush Fuchsia400Brush { get; } = Create("#E879F9");
    public static Brush Gray700Brush { get; } = Create("#374151");
    public static Brush Gray800Brush { get; } = Create("#1F2937");
    public static Brush Green600Brush { get; } = Create("#16A34A");
    public static Brush Green700Brush { get; } = Create("#15803D");
    public static Brush Indigo500Brush { get; } = Create("#6366F1");
    public static Brush Indigo600Brush { get; } = Create("#4F46E5");
    public static Brush Indigo700Brush { get; } = Create("#4338CA");
    public static Brush Orange600Brush { get; } = Create("#EA580C");
    public static Brush Orange700Brush { get; } = Create("#C2410C");
    public static Brush Purple600Brush { get; } = Create("#9333EA");
    public static Brush Red600Brush { get; } = Create("#DC2626");
    public static Brush Red700Brush { get; } = Create("#B91C1C");
    public static Brush Rose600Brush { get; } = Create("#E11D48");
    public static Brush Rose700Brush { get; } = Create("#BE123C");
    public static Brush Sky600Brush { get; } = Create("#0284C7");
    public static Brush Sky700Brush { get; } = Create("#0369A1");
    public static Brush Teal500Brush { get; } = Create("#14B8A6");
    public static Brush Teal600Brush { get; } = Create("#0D9488");
    public static Brush Teal700Brush { get; } = Create("#0F766E");
    public static Brush Teal800Brush { get; } = Create("#115E59");
    public static Brush Violet600Brush { get; } = Create("#7C3AED");
    public static Brush Violet700Brush { get; } = Create("#6D28D9");

    /// <summary>
    /// Every property initializer goes through this method, so all the brushes are frozen alike.
    /// </summary>
    private static Brush Create(string hex)
    {
        // A malformed hex string would throw here during type initialization, surfacing as a
        // TypeInitializationException on first use of the class.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // After freezing, any attempt to change Color throws InvalidOperationException, so a
        // shared brush cannot be recoloured for one caller only.
        brush.Freeze();
        return brush;
    }
}
