/*
 * Walks up the visual tree from an element to its nearest ancestor of type T.
 */
using System.Windows;
using System.Windows.Media;

namespace NortaLio.Helpers
{
    public static partial class DataGridNavigationHelper
    {
        public static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            // The start element itself counts if it is already T. A non-Visual element stops the
            // walk and gives null, because VisualTreeHelper.GetParent accepts only visual objects.
            while (child != null && child is not T)
                child = child is Visual ? VisualTreeHelper.GetParent(child) : null;
            return child as T;
        }
    }
}
