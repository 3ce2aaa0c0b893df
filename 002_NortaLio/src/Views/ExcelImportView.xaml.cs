/*
 * Runs the Excel import window. The constructor builds the view model from the given connection
 * string and starts loading the existing tables once the window has loaded. It also watches
 * ImportSuccess so it can ask whether to close. F1 and the help button open the same documentation
 * path. Changing the sheet reruns the column preview. Primary-key radio clicks are tracked in
 * _pkColumn, so a second click on the same column clears the key instead of setting it again.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.ViewModels;

namespace NortaLio.Views;

public partial class ExcelImportView : Window, IContextHelpProvider
{
    public string DocumentationPath => "fajl/excel_import/";
    private ExcelImportViewModel Vm => (ExcelImportViewModel)DataContext;
    /// <summary>
    /// Column last chosen as key through the radio buttons; it is compared by reference to tell a
    /// repeated click from a new choice.
    /// </summary>
    private Models.ImportColumnConfig? _pkColumn;

    public ExcelImportView(string connectionString)
    {
        InitializeComponent();

        var vm = new ExcelImportViewModel { ConnectionString = connectionString };
        DataContext = vm;

        vm.PropertyChanged += (_, e) =>
        {
            // Reacts only when ImportSuccess changes to true; a change back to false is ignored.
            if (e.PropertyName == nameof(ExcelImportViewModel.ImportSuccess) && vm.ImportSuccess)
                OnImportSuccess();
        };
        Loaded += async (_, _) => await vm.LoadExistingTablesAsync();

        PreviewKeyDown += ExcelImportView_PreviewKeyDown;
    }

    private void ExcelImportView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            DocumentationHelper.Open(DocumentationPath);
            e.Handled = true;
        }
    }

    private void OnImportSuccess()
    {
        var result = MessageBox.Show(
            $"{Vm.StatusMessage}\n\nBezárja az ablakot?",
            "Importálás kész",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result == MessageBoxResult.Yes)
        {
            // A caller that opened this window with ShowDialog receives true.
            DialogResult = true;
            Close();
        }
    }

    private void SheetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the preview refresh while no sheet names are loaded.
        if (Vm.SheetNames.Count > 0)
            Vm.RefreshColumnPreviewCommand.Execute(null);
    }

    /// <summary>
    /// Clicking the current key again clears it; checking another column replaces it through
    /// SetPrimaryKey.
    /// </summary>
    private void PkRadioButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.DataContext is Models.ImportColumnConfig col)
        {
            // Example: clicking column A makes it the key. Clicking A again leaves IsChecked true,
            // but A is the same object as _pkColumn, so the else branch clears the key and
            // unchecks the button.
            if (rb.IsChecked == true && !ReferenceEquals(col, _pkColumn))
            {
                Vm.SetPrimaryKey(col);
                _pkColumn = col;
            }
            else
            {
                Vm.ClearPrimaryKey();
                _pkColumn = null;
                // SetCurrentValue unchecks the button without replacing any binding on IsChecked.
                rb.SetCurrentValue(RadioButton.IsCheckedProperty, false);
            }
        }
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => DocumentationHelper.Open(DocumentationPath);

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
