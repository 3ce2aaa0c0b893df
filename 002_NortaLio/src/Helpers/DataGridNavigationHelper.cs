/*
 * Turns a double-click on a data grid cell into opening a related detail window, chosen by the
 * clicked column's bound field name. Both HandleDoubleClick overloads end in
 * HandleColumnNavigation, which switches on that name and calls one of the Open* methods. Those
 * methods read values from the selected DataRowView through GetStringValue. Some first look up a
 * database key over a read-only connection that they open and dispose themselves. Missing data
 * ends in a warning box, while any exception thrown during navigation is caught by the entry
 * points and shown as one error box.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NortaLio.Services;
using NortaLio.Views;

namespace NortaLio.Helpers
{
    /// <summary>
    /// Helper class to handle DataGrid double-click navigation for business data columns.
    /// </summary>
    public static partial class DataGridNavigationHelper
    {
        /// <summary>
        /// Handles double-click on DataGrid cells to navigate to related windows
        /// based on the column name and cell value.
        /// </summary>
        public static void HandleDoubleClick(
            DataGrid dataGrid,
            MouseButtonEventArgs e,
            string connectionString)
        {
            // The row itself is needed later, so a double-click with no selected row is ignored
            // before any hit-testing is done.
            if (dataGrid.SelectedItem == null)
                return;

            // The hit usually lands on an inner element such as the cell's text, so the code walks
            // up the visual tree to the enclosing DataGridCell.
            var hitTest = VisualTreeHelper.HitTest(dataGrid, e.GetPosition(dataGrid));
            if (hitTest == null)
                return;

            // Find the DataGridCell that was clicked
            var cell = FindVisualParent<DataGridCell>(hitTest.VisualHit);
            // Clicks on headers, scrollbars or empty grid space have no DataGridCell ancestor and
            // are ignored.
            if (cell == null)
                return;

            var column = cell.Column;
            if (column == null)
                return;

            // Get the column binding (field name)
            string columnName = "";
            // Only bound columns whose Binding has a path give a name; for example, a column bound
            // to "bizszam" yields "bizszam". Template columns leave the name empty and stop at the
            // next check.
            if (column is DataGridBoundColumn boundColumn && boundColumn.Binding is System.Windows.Data.Binding binding)
                columnName = binding.Path.Path;

            if (string.IsNullOrEmpty(columnName))
                return;

            // Get the selected row
            if (dataGrid.SelectedItem is not DataRowView selectedRow)
                return;

            // Database or window errors from any navigation target end here as an error box
            // instead of reaching the grid's event handler.
            try
            {
                HandleColumnNavigation(columnName, selectedRow, connectionString);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba a részletek megjelenítése közben:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles double-click on DataGrid cells based on the column name.
        /// </summary>
        public static void HandleDoubleClick(
            string columnName,
            DataRowView selectedRow,
            string connectionString)
        {
            // This overload is for callers that already know the column name and row. A blank name
            // is ignored.
            if (string.IsNullOrWhiteSpace(columnName))
                return;

            try
            {
                HandleColumnNavigation(columnName, selectedRow, connectionString);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba a részletek megjelenítése közben:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Routes navigation to the appropriate handler based on column name.
        /// </summary>
        private static void HandleColumnNavigation(
            string columnName,
            DataRowView selectedRow,
            string connectionString)
        {
            // Names are matched exactly and case-sensitively against the binding path. Columns not
            // listed here do nothing.
            switch (columnName)
            {
                case "bizszam":
                    OpenDocumentDetails(selectedRow, connectionString);
                    break;
                case "invoice_number":
                    OpenNavInvoicePreview(selectedRow, connectionString);
                    break;
                case "supplier_tax_number":
                case "customer_tax_number":
                    // The same tax-number field is read in two ways. In a grid that has both
                    // invoice_number and invoice_direction columns, it opens the partner's invoice
                    // list. In any other grid it opens company information for the tax number.
                    if (IsNavInvoicePartnerColumn(selectedRow))
                    {
                        OpenPartnerInvoices(selectedRow, columnName, connectionString);
                        break;
                    }

                    OpenCompanyInfo(selectedRow, columnName);
                    break;
                case "supplier_name":
                case "customer_name":
                    if (IsNavInvoicePartnerColumn(selectedRow))
                    {
                        // The invoices window is keyed by tax number, so a name column is mapped
                        // to its matching tax column; for example, customer_name becomes
                        // customer_tax_number. Outside invoice grids, name columns do nothing.
                        var taxColumn = columnName == "customer_name" ? "customer_tax_number" : "supplier_tax_number";
                        OpenPartnerInvoices(selectedRow, taxColumn, connectionString);
                    }
                    break;
                case "partner_adoszam":
                    // The partner tax-number and partner-name columns both open the same partner
                    // window. Which value is used for the lookup is decided inside
                    // OpenPartnerDetails.
                    OpenPartnerDetails(selectedRow, connectionString);
                    break;
                case "partner_nev":
                    OpenPartnerDetails(selectedRow, connectionString);
                    break;
                case "tszamla":
                case "kszamla":
                    OpenAccountDetails(selectedRow, columnName, connectionString);
                    break;
            }
        }

        /// <summary>
        /// The window needs partner_kod. If the row lacks it, the code looks in auditxml_partnerek
        /// by tax number first and by name only when the tax number is blank, taking the first
        /// matching row.
        /// </summary>
        private static void OpenPartnerDetails(DataRowView row, string connectionString)
        {
            string? partnerKod = GetStringValue(row, "partner_kod");
            string? partnerNev = GetStringValue(row, "partner_nev");

            if (string.IsNullOrWhiteSpace(partnerKod))
            {
                string? adoszam = GetStringValue(row, "partner_adoszam");
                // The connection is opened before the code knows whether there is anything to
                // search for. The using declarations dispose it even on the early return in the
                // else branch.
                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString);
                using var command = connection.CreateCommand();
                if (!string.IsNullOrWhiteSpace(adoszam))
                {
                    command.CommandText = @"
                    SELECT kod, nev
                    FROM auditxml_partnerek
                    WHERE adoszam = ?
                    LIMIT 1";
                    // The value is bound to the positional "?" placeholder, not concatenated into
                    // the SQL text.
                    var p = command.CreateParameter();
                    p.Value = adoszam;
                    command.Parameters.Add(p);
                }
                else if (!string.IsNullOrWhiteSpace(partnerNev))
                {
                    command.CommandText = @"
                    SELECT kod, nev
                    FROM auditxml_partnerek
                    WHERE nev = ?
                    LIMIT 1";
                    var p = command.CreateParameter();
                    p.Value = partnerNev;
                    command.Parameters.Add(p);
                }
                else
                {
                    MessageBox.Show("Nincs partner adat a kiválasztott cellában.",
                        "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    partnerKod = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    // A name already present in the row takes precedence, so the stored name is
                    // only used when the row has none.
                    if (string.IsNullOrWhiteSpace(partnerNev))
                        partnerNev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                }
            }

            // This check covers both a row with no partner_kod and a lookup that found no row or a
            // NULL kod, which becomes an empty string.
            if (string.IsNullOrWhiteSpace(partnerKod))
            {
                MessageBox.Show("Nem található partner a kiválasztott sorhoz.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // partnerKod is known to be non-blank at this point, which the null-forgiving operator
            // asserts.
            var window = new PartnerDetailsWindowView(connectionString, partnerKod!, partnerNev);
            window.Show();
        }

        private static void OpenDocumentDetails(DataRowView row, string connectionString)
        {
            var bizszam = GetStringValue(row, "bizszam");

            if (string.IsNullOrWhiteSpace(bizszam))
            {
                MessageBox.Show("Nincs bizonylatszám a kiválasztott cellában.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Get bizid from the database
            int bizid = 0;
            // bizid starts at 0 and keeps that value when the query returns no row or NULL, so 0
            // serves as the not-found marker checked below.
            using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT bizid FROM auditxml_bizonylatok WHERE bizszam = ? LIMIT 1";
                var parameter = command.CreateParameter();
                parameter.Value = bizszam;
                command.Parameters.Add(parameter);

                var result = command.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    // Convert.ToInt32 accepts whatever numeric type the provider returns for the
                    // column, such as a long or a decimal.
                    bizid = Convert.ToInt32(result);
                }
            }

            if (bizid == 0)
            {
                MessageBox.Show("Nem található bizonylat ezzel a bizonylatszámmal.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var detailsWindow = new DocumentDetailsView(connectionString, bizid);
            detailsWindow.Show();
        }

        private static void OpenNavInvoicePreview(DataRowView row, string connectionString)
        {
            var invoiceNumber = GetStringValue(row, "invoice_number");

            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                MessageBox.Show("Nincs számlaszám a kiválasztott cellában.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the invoice number text is handed over, and the preview window is given the
            // connection string together with it.
            var previewWindow = new NavInvoicePreviewView(connectionString, invoiceNumber);
            previewWindow.Show();
        }

        private static void OpenCompanyInfo(DataRowView row, string columnName)
        {
            // The value comes from the clicked column, either supplier_tax_number or
            // customer_tax_number.
            var value = GetStringValue(row, columnName);

            if (string.IsNullOrWhiteSpace(value))
            {
                MessageBox.Show("Nincs adószám a kiválasztott cellában.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Clean the tax number format
            var cleanTaxNumber = new string(value.Where(char.IsDigit).ToArray());
            // All non-digits are dropped first. For example, "12345678-2-42" becomes
            // "12345678242", and anything with fewer than 8 digits is rejected.
            if (cleanTaxNumber.Length < 8)
            {
                MessageBox.Show($"Érvénytelen adószám formátum: {value}",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The range [..8] keeps the first eight digits; for example, "12345678242" becomes
            // "12345678".
            var infoWindow = new CompanyInfoWindow(cleanTaxNumber[..8]);
            infoWindow.Show();
        }

        private static void OpenPartnerInvoices(DataRowView row, string columnName, string connectionString)
        {
            var taxNumber = GetStringValue(row, columnName);

            if (string.IsNullOrWhiteSpace(taxNumber))
            {
                MessageBox.Show("Nincs adószám a kiválasztott cellában.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // columnName is always a tax-number column here. The customer side gives the role
            // "Vevő" with customer_name, and any other value falls to "Szállító" with
            // supplier_name.
            var partnerNameColumn = columnName == "customer_tax_number" ? "customer_name" : "supplier_name";
            var partnerName = GetStringValue(row, partnerNameColumn);
            var roleName = columnName == "customer_tax_number" ? "Vevő" : "Szállító";

            // The tax column name is passed along too, so the window receives which side of the
            // invoice the partner was on.
            var invoicesWindow = new NavPartnerInvoicesWindowView(
                connectionString,
                taxNumber,
                partnerName,
                roleName,
                columnName);
            invoicesWindow.Show();
        }

        private static void OpenAccountDetails(DataRowView row, string columnName, string connectionString)
        {
            // The number is read from whichever of tszamla or kszamla was clicked.
            var accountNumber = GetStringValue(row, columnName);

            if (string.IsNullOrWhiteSpace(accountNumber))
            {
                MessageBox.Show("Nincs számlaszám a kiválasztott cellában.",
                    "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Use the accszam as accName since we don't have the account name at this point
            var accountWindow = new AccountDetailsWindowView(connectionString, accountNumber, "", accountNumber);
            accountWindow.Show();
        }

        private static string GetStringValue(DataRowView row, string columnName)
        {
            // A missing column yields "" instead of throwing, so callers treat an absent column
            // like an empty cell. A DBNull value also turns into "" through ToString.
            if (!row.Row.Table.Columns.Contains(columnName))
                return "";

            return row.Row[columnName]?.ToString() ?? "";
        }

        private static bool IsNavInvoicePartnerColumn(DataRowView row)
        {
            // Both columns must exist. A grid with invoice_number alone still counts as a
            // non-invoice grid for partner navigation.
            return row.Row.Table.Columns.Contains("invoice_number") &&
                   row.Row.Table.Columns.Contains("invoice_direction");
        }
    }
}
