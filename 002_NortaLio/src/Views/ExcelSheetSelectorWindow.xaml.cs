/*
 * Dialog that asks for a worksheet name. It offers the caller's existing sheets and starts with a
 * timestamped default. Both OK and overwrite validate the name first, and only a valid name is
 * stored in SelectedSheetName. OverwriteExcelFile is set only after the user confirms replacing
 * the whole file. Callers read these properties once DialogResult is true.
 */
using System.Windows;

namespace NortaLio.Views;

public partial class ExcelSheetSelectorWindow : Window
{
    public string SelectedSheetName { get; private set; } = string.Empty;
    public bool OverwriteExcelFile { get; private set; } = false;

    public ExcelSheetSelectorWindow(IEnumerable<string> existingSheets)
    {
        InitializeComponent();
        cmbSheetNames.ItemsSource = existingSheets;
        // The default is Export_ followed by the local date and time to the minute: 20 characters,
        // within the 31-character limit.
        cmbSheetNames.Text = $"Export_{DateTime.Now:yyyyMMdd_HHmm}";
    }

    private bool ValidateAndSetSheetName()
    {
        if (string.IsNullOrWhiteSpace(cmbSheetNames.Text))
        {
            MessageBox.Show("Kérjük, adjon meg egy munkalap nevet!", "Hiányzó név",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Any of these characters makes the name invalid; the same string is shown in the error
        // message.
        var invalidChars = @":\/?*[]";
        foreach (var c in invalidChars)
        {
            if (cmbSheetNames.Text.Contains(c))
            {
                MessageBox.Show(
                    $"A munkalap neve nem tartalmazhatja a következő karaktereket:\n{invalidChars}",
                    "Érvénytelen név", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // Length is checked before trimming, so surrounding spaces count: 30 characters plus two
        // trailing spaces makes 32 and is rejected.
        if (cmbSheetNames.Text.Length > 31)
        {
            MessageBox.Show("A munkalap neve legfeljebb 31 karakter lehet!", "Túl hosszú név",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Leading and trailing spaces are removed only here, after every check has passed.
        SelectedSheetName = cmbSheetNames.Text.Trim();
        return true;
    }

    private void BtnOverwrite_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateAndSetSheetName()) return;

        var result = MessageBox.Show(
            "Biztosan felülírja a teljes Excel fájlt? A meglévő adatok elvesznek.",
            "Teljes fájl felülírása",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        // Answering No keeps the dialog open with OverwriteExcelFile still false, though
        // SelectedSheetName has already been set.
        if (result == MessageBoxResult.Yes)
        {
            OverwriteExcelFile = true;
            DialogResult = true;
            Close();
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (ValidateAndSetSheetName())
        {
            DialogResult = true;
            Close();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
