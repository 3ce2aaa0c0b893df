/*
 * Edits the NAV technical-user credentials stored in the open company's DuckDB file, a table this
 * view keeps to a single row. On construction the first row is read into the text fields, and the
 * environment combo box is selected by its item Tag. Save checks that each of the five text fields
 * is filled, then either replaces the existing rows or inserts the first one. With no open company
 * the form is disabled at load, and the check is repeated at save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Navigation;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.Views;

public partial class SettingsNavTechnicalUserView : UserControl
{
    public SettingsNavTechnicalUserView()
    {
        InitializeComponent();
        LoadTechnicalUser();
    }

    private void LoadTechnicalUser()
    {
        try
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! A NAV technikai felhasználó beállításához nyisson meg egy céget.",
                    "Nincs nyitott cég",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // A missing company disables every input and the Save button for as long as this
                // view instance lives. Nothing reloads it here.
                SetFormEnabled(false);
                return;
            }

            var dbPath = AppSettings.Instance.OpenCompanyFilePath;

            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);

            // Only the first row is read. If the table is empty, the fields keep their XAML
            // defaults.
            var sql = "SELECT login, password, signing_key, exchange_key, tax_number, environment FROM nav_technical_user LIMIT 1";

            using var command = connection.CreateCommand();
            command.CommandText = sql;

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                txtLogin.Text = reader.IsDBNull(0) ? "" : reader.GetString(0);
                txtPassword.Password = reader.IsDBNull(1) ? "" : reader.GetString(1);
                txtSigningKey.Text = reader.IsDBNull(2) ? "" : reader.GetString(2);
                txtExchangeKey.Text = reader.IsDBNull(3) ? "" : reader.GetString(3);
                txtTaxNumber.Text = reader.IsDBNull(4) ? "" : reader.GetString(4);

                // A NULL environment falls back to "TEST". The combo box is matched by the string
                // form of each item's Tag, so a stored value with no matching Tag leaves the
                // selection unchanged.
                string environment = reader.IsDBNull(5) ? "TEST" : reader.GetString(5);
                foreach (ComboBoxItem item in cmbEnvironment.Items)
                {
                    if (item.Tag?.ToString() == environment)
                    {
                        cmbEnvironment.SelectedItem = item;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A load error only shows a dialog. The form stays enabled, so Save can still write a
            // new row.
            MessageBox.Show(
                $"Hiba a technikai felhasználó betöltése során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SetFormEnabled(bool enabled)
    {
        txtLogin.IsEnabled = enabled;
        txtPassword.IsEnabled = enabled;
        txtSigningKey.IsEnabled = enabled;
        txtExchangeKey.IsEnabled = enabled;
        txtTaxNumber.IsEnabled = enabled;
        cmbEnvironment.IsEnabled = enabled;
        btnSave.IsEnabled = enabled;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The checks run in field order and stop at the first empty or whitespace-only field,
            // which gets the focus. The saved values are not trimmed, so "  abc " is stored as
            // typed.
            if (string.IsNullOrWhiteSpace(txtLogin.Text))
            {
                MessageBox.Show("A technikai felhasználó login mező kitöltése kötelező!", "Hiányzó adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtLogin.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                MessageBox.Show("A jelszó mező kitöltése kötelező!", "Hiányzó adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPassword.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtSigningKey.Text))
            {
                MessageBox.Show("Az aláíró kulcs mező kitöltése kötelező!", "Hiányzó adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSigningKey.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtExchangeKey.Text))
            {
                MessageBox.Show("A cserekulcs mező kitöltése kötelező!", "Hiányzó adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtExchangeKey.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtTaxNumber.Text))
            {
                MessageBox.Show("Az adószám mező kitöltése kötelező!", "Hiányzó adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtTaxNumber.Focus();
                return;
            }

            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show("Nincs megnyitott cég!", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var dbPath = AppSettings.Instance.OpenCompanyFilePath;
            // If nothing is selected, or the item has no Tag, "TEST" is stored.
            var environment = (cmbEnvironment.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "TEST";

            using (var connection = new DuckDBConnection($"Data Source={dbPath};"))
            {
                connection.Open();

                using var checkCommand = connection.CreateCommand();
                checkCommand.CommandText = "SELECT COUNT(*) FROM nav_technical_user";
                int count = Convert.ToInt32(checkCommand.ExecuteScalar());

                using var command = connection.CreateCommand();
                // When rows exist, one command text holds both the DELETE and the INSERT, which
                // keeps the table at one row. Only this branch sets updated_at, while the first
                // insert below sets created_at alone.
                if (count > 0)
                {
                    command.CommandText = @"
                    DELETE FROM nav_technical_user;
                    INSERT INTO nav_technical_user 
                    (login, password, signing_key, exchange_key, tax_number, environment, created_at, updated_at) 
                    VALUES (?, ?, ?, ?, ?, ?, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";

                    command.Parameters.Add(new DuckDBParameter(txtLogin.Text));
                    command.Parameters.Add(new DuckDBParameter(txtPassword.Password));
                    command.Parameters.Add(new DuckDBParameter(txtSigningKey.Text));
                    command.Parameters.Add(new DuckDBParameter(txtExchangeKey.Text));
                    command.Parameters.Add(new DuckDBParameter(txtTaxNumber.Text));
                    // The parameters are positional "?" placeholders, so they must be added in the
                    // same order as the column list: login, password, signing key, exchange key,
                    // tax number, environment.
                    command.Parameters.Add(new DuckDBParameter(environment));
                }
                else
                {
                    command.CommandText = @"
                    INSERT INTO nav_technical_user 
                    (login, password, signing_key, exchange_key, tax_number, environment, created_at) 
                    VALUES (?, ?, ?, ?, ?, ?, CURRENT_TIMESTAMP)";

                    command.Parameters.Add(new DuckDBParameter(txtLogin.Text));
                    command.Parameters.Add(new DuckDBParameter(txtPassword.Password));
                    command.Parameters.Add(new DuckDBParameter(txtSigningKey.Text));
                    command.Parameters.Add(new DuckDBParameter(txtExchangeKey.Text));
                    command.Parameters.Add(new DuckDBParameter(txtTaxNumber.Text));
                    command.Parameters.Add(new DuckDBParameter(environment));
                }

                command.ExecuteNonQuery();
            }

            MessageBox.Show(
                "A NAV technikai felhasználó adatai sikeresen mentve!",
                "Siker",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Hiba a mentés során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the clicked hyperlink's address with the operating system's default handler.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Megnyitjuk a linket az alapértelmezett böngészőben
            var psi = new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            };
            Process.Start(psi);
            // The event is marked handled only when the start succeeds. A failure shows a warning
            // instead.
            e.Handled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Nem sikerült megnyitni a linket:\n\n{ex.Message}",
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
