/*
 * Shows how many rows the open company's database holds in three NAV tables and deletes the ones
 * the user selects. The constructor fills the counts right away. Any change to a checkbox or to
 * the confirmation box rechecks whether the delete button may be enabled. A delete needs a Yes in
 * a warning dialog and then runs on a writable DuckDB connection. Afterwards the form is reset and
 * the counts are loaded again, which leaves the button disabled until the confirmation word is
 * typed once more.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.Views;

/// <summary>
/// NAV adatok törlése - Beállítások menüből indítható (db újraépítés nélkül)
/// </summary>
public partial class SettingsNavDataClearView : UserControl
{
    public SettingsNavDataClearView()
    {
        InitializeComponent();
        // The counts are loaded during construction, so a missing company or a failed query
        // disables the form before the view is first shown.
        LoadTableCounts();
    }

    private void LoadTableCounts()
    {
        try
        {
            // With no open company there is nothing to count. The form is locked and no connection
            // is opened.
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                txtTechnicalUserCount.Text = "Nincs megnyitott cég";
                txtInvoiceCount.Text = "Nincs megnyitott cég";
                txtInvoiceLinesCount.Text = "Nincs megnyitott cég";
                SetFormEnabled(false);
                return;
            }

            var dbPath = AppSettings.Instance.OpenCompanyFilePath;

            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);

            // nav_technical_user
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM nav_technical_user";
                var count = Convert.ToInt32(command.ExecuteScalar());
                // The technical-user count has no N0 thousands format, while the two invoice
                // counts below do. Zero shows "Nincs adat" instead of a number.
                txtTechnicalUserCount.Text = count > 0
                    ? $"{count} technikai felhasználó rekord"
                    : "Nincs adat";
            }

            // nav_invoice (fejlécek)
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM nav_invoice";
                var count = Convert.ToInt32(command.ExecuteScalar());
                txtInvoiceCount.Text = count > 0
                    ? $"{count:N0} számlafej rekord"
                    : "Nincs adat";
            }

            // nav_invoice_lines
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM nav_invoice_lines";
                var count = Convert.ToInt32(command.ExecuteScalar());
                txtInvoiceLinesCount.Text = count > 0
                    ? $"{count:N0} számlatétel rekord"
                    : "Nincs adat";
            }

            SetFormEnabled(true);
        }
        catch (Exception ex)
        {
            // Only the first label gets the exception text. The other two show a generic error,
            // and the form is disabled so nothing can be deleted from a database that failed to
            // answer.
            txtTechnicalUserCount.Text = $"Hiba: {ex.Message}";
            txtInvoiceCount.Text = "Hiba az adatok betöltésekor";
            txtInvoiceLinesCount.Text = "Hiba az adatok betöltésekor";
            SetFormEnabled(false);
        }
    }

    private void SetFormEnabled(bool enabled)
    {
        chkDeleteTechnicalUser.IsEnabled = enabled;
        chkDeleteInvoice.IsEnabled = enabled;
        chkDeleteInvoiceLines.IsEnabled = enabled;
        txtConfirmation.IsEnabled = enabled;
        // The delete button is not enabled directly here. Enabling the form only re-runs the
        // checkbox-and-confirmation test, so the button stays off until the user acts.
        UpdateDeleteButtonState();
    }

    private void CheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateDeleteButtonState();
    }

    private void TxtConfirmation_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateDeleteButtonState();
    }

    private void UpdateDeleteButtonState()
    {
        // Legalább egy tábla kell hogy legyen kiválasztva és a confirmation szöveg helyes
        bool anyChecked = chkDeleteTechnicalUser.IsChecked == true ||
                         chkDeleteInvoice.IsChecked == true ||
                         chkDeleteInvoiceLines.IsChecked == true;
        // The text is trimmed and compared ignoring case, so " törlés " also unlocks the button.
        // Any other word keeps it disabled.
        bool confirmationValid = txtConfirmation.Text.Trim().Equals("TÖRLÉS", StringComparison.OrdinalIgnoreCase);

        // IsChecked is a nullable bool, so the "== true" tests above count an indeterminate
        // checkbox as unchecked.
        btnDelete.IsEnabled = anyChecked && confirmationValid;
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = MessageBox.Show(
                "FIGYELEM!\n\nEz a művelet VÉGLEGESEN törli a kiválasztott NAV adatokat!\n\nA művelet NEM VONHATÓ VISSZA!\n\nBiztosan folytatja?",
                "Végleges megerősítés",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
                return;

            // The company is checked again because it could have been closed after the counts were
            // loaded.
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show("Nincs megnyitott cég!", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var dbPath = AppSettings.Instance.OpenCompanyFilePath;
            int totalDeleted = 0;
            var deletedTables = new List<string>();

            txtStatus.Text = "Törlés folyamatban...";
            // The button is disabled while the deletes run. It is enabled again only by the catch
            // block, or by the LoadTableCounts call at the end.
            btnDelete.IsEnabled = false;

            // A new connection is opened here, not the helper used for reading, because this path
            // writes.
            using (var connection = new DuckDBConnection($"Data Source={dbPath};"))
            {
                connection.Open();

                // nav_technical_user törlése
                if (chkDeleteTechnicalUser.IsChecked == true)
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = "DELETE FROM nav_technical_user";
                    var deleted = command.ExecuteNonQuery();
                    totalDeleted += deleted;
                    deletedTables.Add($"nav_technical_user ({deleted} rekord)");
                }

                // nav_invoice törlése
                if (chkDeleteInvoice.IsChecked == true)
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = "DELETE FROM nav_invoice";
                    var deleted = command.ExecuteNonQuery();
                    totalDeleted += deleted;
                    deletedTables.Add($"nav_invoice ({deleted:N0} rekord)");
                }

                // nav_invoice_lines törlése
                if (chkDeleteInvoiceLines.IsChecked == true)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "DELETE FROM nav_invoice_lines";
                        var deleted = command.ExecuteNonQuery();
                        totalDeleted += deleted;
                        // Each DELETE runs as its own command with no shared transaction. If a
                        // later one throws, the earlier deletions stay, and the catch block
                        // reports the error.
                        deletedTables.Add($"nav_invoice_lines ({deleted:N0} rekord)");
                    }

                    // Ha csak nav_invoice_lines-t töröltük (de nav_invoice nem), állítsuk vissza a státuszokat
                    if (chkDeleteInvoice.IsChecked != true)
                    {
                        using var resetCommand = connection.CreateCommand();
                        resetCommand.CommandText = @"
                        UPDATE nav_invoice
                        SET detailed_download_status = 'pending',
                            detailed_download_attempted_at = NULL,
                            detailed_download_completed_at = NULL,
                            detailed_download_error = NULL,
                            line_count = NULL
                        WHERE detailed_download_status IS NOT NULL
                           OR line_count IS NOT NULL";
                        var resetCount = resetCommand.ExecuteNonQuery();
                        // The reset rows are listed in the message only when some changed, and
                        // they are never added to totalDeleted. Example: deleting only the lines,
                        // 5,000 of them, with 1,200 headers reset, reports a total of 5,000.
                        if (resetCount > 0)
                        {
                            deletedTables.Add($"nav_invoice részletes letöltési státusz visszaállítva ({resetCount:N0} rekord)");
                        }
                    }
                }
            }

            txtStatus.Text = "Törlés sikeres!";

            MessageBox.Show(
                $"A kiválasztott NAV adatok sikeresen törölve!\n\n" +
                $"Törölt táblák:\n{string.Join("\n", deletedTables)}\n\n" +
                $"Összes törölt rekord: {totalDeleted:N0}",
                "Törlés sikeres",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Form reset
            chkDeleteTechnicalUser.IsChecked = false;
            chkDeleteInvoice.IsChecked = false;
            chkDeleteInvoiceLines.IsChecked = false;
            // Clearing the confirmation text ensures the next delete needs the word typed again.
            txtConfirmation.Text = "";
            txtStatus.Text = "";

            // Rekordszámok frissítése
            LoadTableCounts();
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Hiba történt!";
            // Re-enabling the button lets the user retry without reloading the view. The
            // checkboxes and confirmation text are kept as they were.
            btnDelete.IsEnabled = true;
            MessageBox.Show($"Hiba történt a törlés során:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
