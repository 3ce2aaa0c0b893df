/*
 * Hosts any view in a window, taking on its adaptive-sizing settings and sizing the window from
 * the view's declared dimensions. SetContent installs the view and title, marks the two NAV
 * invoice download views as excluded from adaptive sizing, and copies the view's AdaptiveSizing
 * attached values onto the window. It then derives the window size from the view's explicit size
 * or its minimums. F1 opens the documentation path supplied by the view when it implements
 * IContextHelpProvider, and otherwise opens documentation with no path.
 */
using System.Windows;
using System.Windows.Input;
using NortaLio.Helpers;

namespace NortaLio.Views
{
    public partial class ViewContainerWindow : Window
    {
        public bool ExcludeFromAdaptiveSizing { get; private set; }
        public ViewContainerWindow()
        {
            InitializeComponent();
            // PreviewKeyDown tunnels from the window down, so F1 is seen even when a focused child
            // control would handle it.
            PreviewKeyDown += ViewContainerWindow_PreviewKeyDown;
        }

        public void SetContent(object content, string title)
        {
            MainContent.Content = content;
            Title = title;
            // True only for the two invoice download view types; any other content resets it to
            // false.
            ExcludeFromAdaptiveSizing = content is NavInvoiceDownloadView or NavInvoiceDetailedDownloadView;

            if (content is DependencyObject dp)
            {
                // Copying mode and both scale factors lets AdaptiveSizing treat the window the way
                // the view declares.
                AdaptiveSizing.SetMode(this, AdaptiveSizing.GetMode(dp));
                AdaptiveSizing.SetWidthScaleFactor(this, AdaptiveSizing.GetWidthScaleFactor(dp));
                AdaptiveSizing.SetHeightScaleFactor(this, AdaptiveSizing.GetHeightScaleFactor(dp));
            }

            // Attempt to size window based on content's declared size or minimums
            if (content is FrameworkElement fe)
            {
                // NaN means Auto in WPF; NaN and non-positive values both count as undeclared.
                bool hasWidth = !double.IsNaN(fe.Width) && fe.Width > 0;
                bool hasHeight = !double.IsNaN(fe.Height) && fe.Height > 0;
                bool hasMinW = !double.IsNaN(fe.MinWidth) && fe.MinWidth > 0;
                bool hasMinH = !double.IsNaN(fe.MinHeight) && fe.MinHeight > 0;

                // An explicit size wins over a minimum; with neither, the result is 0 and the
                // window keeps its current size for both axes.
                double desiredW = hasWidth ? fe.Width : (hasMinW ? fe.MinWidth : 0);
                double desiredH = hasHeight ? fe.Height : (hasMinH ? fe.MinHeight : 0);

                if (desiredW > 0 && desiredH > 0)
                {
                    // Add a small padding for window chrome
                    Width = desiredW + 16;
                    // Example: an 800x600 view gives an 816x639 window, with 16 added on each axis
                    // for chrome plus 23 for the title bar.
                    Height = desiredH + 16 + 23;

                    // If both width and height are explicit, lock size
                    if (hasWidth && hasHeight)
                    {
                        // With both sizes explicit, the window is fixed by equal min and max
                        // bounds and cannot be resized.
                        ResizeMode = ResizeMode.NoResize;
                        MinWidth = Width;
                        MinHeight = Height;
                        MaxWidth = Width;
                        MaxHeight = Height;
                        return;
                    }
                    else
                    {
                        // Otherwise set minimums so it is at least the intended size
                        MinWidth = Width;
                        // Here the window may grow but not shrink below the view's intended size.
                        MinHeight = Height;
                    }
                }
            }
        }

        private void ViewContainerWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                if (MainContent.Content is IContextHelpProvider provider)
                {
                    DocumentationHelper.Open(provider.DocumentationPath);
                }
                else
                {
                    DocumentationHelper.Open(null);
                }
                // Marking the key handled stops F1 from reaching the focused control.
                e.Handled = true;
            }
        }
    }
}
