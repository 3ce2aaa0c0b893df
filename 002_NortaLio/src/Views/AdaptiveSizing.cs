/*
 * Declares three WPF attached properties that any DependencyObject can carry: a sizing mode from
 * AdaptiveSizingMode, defaulting to Both, and width and height scale factors, each defaulting to
 * 1.0. The static Set/Get pairs only store values on the element and read them back. No change or
 * validation callbacks are registered, so setting a value has no effect by itself in this code.
 */
using System.Windows;

namespace NortaLio.Views;

public enum AdaptiveSizingMode
{
    None,
    Width,
    Height,
    Both
}

public static class AdaptiveSizing
{
    /// <summary>
    /// An element that never sets Mode reads Both from the metadata default, not None.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached(
            "Mode",
            typeof(AdaptiveSizingMode),
            typeof(AdaptiveSizing),
            new FrameworkPropertyMetadata(AdaptiveSizingMode.Both));

    /// <summary>
    /// No validation callback is registered, so zero or negative factors are stored as given.
    /// </summary>
    public static readonly DependencyProperty WidthScaleFactorProperty =
        DependencyProperty.RegisterAttached(
            "WidthScaleFactor",
            typeof(double),
            typeof(AdaptiveSizing),
            new FrameworkPropertyMetadata(1.0));

    public static readonly DependencyProperty HeightScaleFactorProperty =
        DependencyProperty.RegisterAttached(
            "HeightScaleFactor",
            typeof(double),
            typeof(AdaptiveSizing),
            new FrameworkPropertyMetadata(1.0));

    public static void SetMode(DependencyObject element, AdaptiveSizingMode value)
    {
        element.SetValue(ModeProperty, value);
    }

    public static AdaptiveSizingMode GetMode(DependencyObject element)
    {
        // The unboxing cast matches the registered property type, because SetValue rejects values
        // that are not AdaptiveSizingMode.
        return (AdaptiveSizingMode)element.GetValue(ModeProperty);
    }

    public static void SetWidthScaleFactor(DependencyObject element, double value)
    {
        element.SetValue(WidthScaleFactorProperty, value);
    }

    public static double GetWidthScaleFactor(DependencyObject element)
    {
        return (double)element.GetValue(WidthScaleFactorProperty);
    }

    public static void SetHeightScaleFactor(DependencyObject element, double value)
    {
        element.SetValue(HeightScaleFactorProperty, value);
    }

    public static double GetHeightScaleFactor(DependencyObject element)
    {
        return (double)element.GetValue(HeightScaleFactorProperty);
    }
}
