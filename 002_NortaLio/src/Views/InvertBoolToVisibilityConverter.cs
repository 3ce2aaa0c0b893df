/*
 * Maps a bool to Visibility in reverse for WPF bindings: true collapses the element, while false
 * or any non-bool value shows it.
 */
namespace NortaLio.Views
{
    /// <summary>
    /// Converter bool-ból Visibility-be, invertálva (true -> Collapsed, false -> Visible)
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
    public class InvertBoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            // Null or non-bool input, such as an unset binding source, falls back to Visible.
            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // DoNothing leaves the source property unchanged, so two-way bindings write nothing
            // back.
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
