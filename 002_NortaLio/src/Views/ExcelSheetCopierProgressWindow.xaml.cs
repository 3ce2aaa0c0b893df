/*
 * Shows progress for a copy driven by the given view model. The copy starts as soon as the window
 * has loaded, and the output text box keeps scrolling to its newest line.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.ViewModels;

namespace NortaLio.Views;

public partial class ExcelSheetCopierProgressWindow : Window
{
    private readonly ExcelSheetCopierViewModel _viewModel;

    public ExcelSheetCopierProgressWindow(ExcelSheetCopierViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.RunCopyAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ProgressTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Queued on the dispatcher so the scroll runs after the current text change has been
        // handled.
        Dispatcher.BeginInvoke(() => ProgressTextBox.ScrollToEnd());
    }
}
