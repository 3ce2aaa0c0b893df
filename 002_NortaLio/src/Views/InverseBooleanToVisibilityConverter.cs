using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NortaLio.Views;

/// <summary>
/// false → Visible, minden más (true, nem bool érték) → Collapsed.
/// </summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed false gives Visible; null, true and non-bool values all give Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is false ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// One-way only; a two-way binding on this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
