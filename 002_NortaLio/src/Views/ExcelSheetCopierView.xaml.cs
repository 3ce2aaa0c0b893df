/*
 * Holds the sheet-copier settings, bound to a view model this control creates. The start button
 * passes that same instance to a modal progress window, which then runs the copy with the settings
 * entered here. Close shuts the containing window, if there is one.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.ViewModels;

namespace NortaLio.Views;

public partial class ExcelSheetCopierView : UserControl, IContextHelpProvider
{
    public string DocumentationPath => "fajl/excel_sheet_copier/";

    private readonly ExcelSheetCopierViewModel _viewModel;

    public ExcelSheetCopierView()
    {
        InitializeComponent();
        _viewModel = new ExcelSheetCopierViewModel();
        DataContext = _viewModel;
    }

    private void StartCopy_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when CanStartCopy is false.
        if (!_viewModel.CanStartCopy) return;

        var progressWindow = new ExcelSheetCopierProgressWindow(_viewModel)
        {
            Owner = Window.GetWindow(this)
        };
        // Blocks until the progress window closes.
        progressWindow.ShowDialog();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        window?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => DocumentationHelper.Open(DocumentationPath);
}
