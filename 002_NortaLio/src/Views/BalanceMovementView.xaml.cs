/*
 * Shows per-account balance movement rows from a view model resolved from the service container
 * and loaded on Loaded. Double-clicking a cell in the account number column opens an account
 * details window for that row in the open company database. The export button drops down a context
 * menu whose items write the same rows either to an Excel workbook through ClosedXML or to a
 * semicolon-separated CSV. Both exports go through TryGetRows first, which takes a snapshot of the
 * rows and stops with a warning when there are none.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ClosedXML.Excel;

namespace NortaLio.Views;

public partial class BalanceMovementView : UserControl, NortaLio.Helpers.IContextHelpProvider
{
    public string DocumentationPath => "elemzesek/balance_movement/";
    public BalanceMovementView()
    {
        InitializeComponent();
        var vm = App.Current.Services.GetRequiredService<BalanceMovementViewModel>();
        DataContext = vm;
        // The handler re-reads DataContext at load time, so a DataContext replaced after
        // construction is the one that gets loaded.
        Loaded += async (s, e) =>
        {
            if (DataContext is BalanceMovementViewModel vm2)
                await vm2.LoadDataCommand.ExecuteAsync(null);
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        window?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(this.DocumentationPath);
    }

    // Dupla kattintás a számlaszāmra -> számla karton megnyitása
    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not BalanceMovementViewModel vm) return;

        var dataGrid = sender as DataGrid;
        // The row comes from the grid's selection, not from the hit point; the hit test below only
        // decides which column was clicked.
        if (dataGrid?.SelectedItem is not BalanceMovementRow selected) return;

        // Ellenőrzés: csak Szamlaszám cellán dobjon
        var hitResult = VisualTreeHelper.HitTest(dataGrid, e.GetPosition(dataGrid));
        if (hitResult == null) return;

        // The hit element is usually a visual inside the cell, so the parent chain is walked up to
        // the DataGridCell to reach its column.
        var cell = DataGridNavigationHelper.FindVisualParent<DataGridCell>(hitResult.VisualHit);
        if (cell?.Column is not DataGridBoundColumn boundColumn) return;
        // Only columns bound with a plain Binding yield a path; any other column gives an empty
        // string and fails the name check.
        var bindingPath = (boundColumn.Binding as System.Windows.Data.Binding)?.Path?.Path ?? "";
        if (bindingPath != "Szamlaszam") return;

        // Without an open company file or an account number there is nothing to open, so the click
        // is ignored silently.
        var dbPath = AppSettings.Instance.OpenCompanyFilePath ?? "";
        if (string.IsNullOrEmpty(dbPath) || string.IsNullOrEmpty(selected.Szamlaszam)) return;

        try
        {
            // Show is modeless, so several details windows can stay open beside the grid; an
            // exception from the constructor is reported instead of escaping the handler.
            var detailsWindow = new AccountDetailsWindowView(dbPath, selected.Szamlaszam, selected.SzamlaNev, selected.Szamlaszam);
            detailsWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Hiba a számla megnyitása közben:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Export gomb - Context menü megnyitása
    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // The menu is opened by code on a normal click; setting PlacementTarget anchors it so
        // Bottom placement is relative to the button.
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    // Excel export
    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;

        var dialog = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Egyenleg_mozgas_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // ToString(3) gives major.minor.build; an assembly without a version puts 1.0.0 in the
            // footer.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Egyenleg mozgás");

            // Fejléc - cég + dátum + rendszer
            int r = 1;
            sheet.Cell(r, 1).Value = "Számla-egyenleg mozgás elemzés";
            sheet.Range(r, 1, r, 9).Merge();
            sheet.Cell(r, 1).Style.Font.FontSize = 16;
            sheet.Cell(r, 1).Style.Font.Bold = true;
            sheet.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml("#7C3AED");
            r++;

            if (AppSettings.Instance.OpenCompanyInfo != null)
            {
                sheet.Cell(r, 1).Value = "Cég:";
                sheet.Cell(r, 2).Value = AppSettings.Instance.OpenCompanyInfo.Cegnev;
                sheet.Range(r, 2, r, 9).Merge();
                sheet.Cell(r, 1).Style.Font.Bold = true;
                r++;
            }

            sheet.Cell(r, 1).Value = "Exportálva:";
            sheet.Cell(r, 2).Value = DateTime.Now.ToString("yyyy. MM. dd. HH:mm");
            sheet.Range(r, 2, r, 9).Merge();
            sheet.Cell(r, 1).Style.Font.Bold = true;
            r++;

            r++; // üres sor

            // The header count sets the width of the header styling and of anomaly highlighting,
            // so a column added here must also be filled in the row loop.
            string[] headers = { "Számlaszám", "Számla neve", "Időszak", "Nyitó (Ft)", "Tartozik (Ft)", "Követel (Ft)", "Záró (Ft)", "Változás %", "Anomália" };
            for (int c = 0; c < headers.Length; c++)
                sheet.Cell(r, c + 1).Value = headers[c];

            var headerRange = sheet.Range(r, 1, r, headers.Length);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#7C3AED");
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            sheet.Row(r).Height = 25;
            r++;

            foreach (var row in rows)
            {
                sheet.Cell(r, 1).Value = row.Szamlaszam;
                sheet.Cell(r, 2).Value = row.SzamlaNev;
                sheet.Cell(r, 3).Value = row.IdoszakFormatted;
                // The four amounts go in as numbers so the column format below can group their
                // digits; period and change percent go in as preformatted strings.
                sheet.Cell(r, 4).Value = row.Nyito;
                sheet.Cell(r, 5).Value = row.Tartozik;
                sheet.Cell(r, 6).Value = row.Kovetel;
                sheet.Cell(r, 7).Value = row.Zaro;
                sheet.Cell(r, 8).Value = row.ValtozasPctFormatted;
                sheet.Cell(r, 9).Value = row.AnomaliaTipus;

                if (row.IsAnomaly)
                    sheet.Range(r, 1, r, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF7ED");

                r++;
            }

            // Footer
            sheet.Cell(r, 1).Value = $"Business Data Wizard v{version}";
            sheet.Cell(r, 1).Style.Font.FontSize = 8;
            sheet.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml("#9CA3AF");

            // Columns 4 to 7 hold the amounts; #,##0 shows them rounded to whole numbers with
            // thousands grouping.
            foreach (var col in new[] { 4, 5, 6, 7 })
            {
                sheet.Column(col).Style.NumberFormat.Format = "#,##0";
                sheet.Column(col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }

            sheet.Column(1).Width = 12;
            sheet.Column(2).Width = 40;
            sheet.Column(3).Width = 10;
            sheet.Column(4).Width = 16;
            sheet.Column(5).Width = 16;
            sheet.Column(6).Width = 16;
            sheet.Column(7).Width = 16;
            sheet.Column(8).Width = 12;
            sheet.Column(9).Width = 30;

            // Any failure while building or saving, such as an unwritable target path, lands in
            // the catch and is shown in a message box, not rethrown.
            workbook.SaveAs(dialog.FileName);
            MessageBox.Show($"Az export sikeresen elkészült:\n{dialog.FileName}", "Export kész",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Hiba az Excel export során:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // CSV export
    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows)) return;

        var dialog = new SaveFileDialog
        {
            Filter = "CSV fájl (*.csv)|*.csv",
            FileName = $"Egyenleg_mozgas_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
            Title = "CSV export mentése"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var sb = new StringBuilder();
            // Semicolon separates fields, so semicolons in the account name and anomaly text are
            // replaced by commas; the other fields are written unchanged and unquoted.
            sb.AppendLine("Számlaszám;Számla neve;Időszak;Nyitó (Ft);Tartozik (Ft);Követel (Ft);Záró (Ft);Változás %;Anomália");

            foreach (var row in rows)
            {
                sb.AppendLine(String.Join(";",
                    row.Szamlaszam,
                    row.SzamlaNev.Replace(";", ","),
                    row.IdoszakFormatted,
                    row.Nyito.ToString("F0"),
                    row.Tartozik.ToString("F0"),
                    row.Kovetel.ToString("F0"),
                    row.Zaro.ToString("F0"),
                    row.ValtozasPctFormatted,
                    row.AnomaliaTipus.Replace(";", ",")));
            }

            // Encoding.UTF8 makes WriteAllText emit a byte-order mark, which helps readers detect
            // UTF-8 for the accented headers.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            MessageBox.Show($"A CSV export sikeresen elkészült:\n{dialog.FileName}", "Export kész",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Hiba a CSV export során:\n\n{ex.Message}", "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Both exports call this first. It copies the view model's rows into a list so the export
    /// works on a fixed snapshot. With no view model or no rows it warns and returns false, and the
    /// caller stops before showing any file dialog.
    /// </summary>
    private bool TryGetRows(out BalanceMovementViewModel vm, out System.Collections.Generic.List<BalanceMovementRow> rows)
    {
        vm = DataContext as BalanceMovementViewModel;
        rows = vm?.Rows.ToList() ?? new System.Collections.Generic.List<BalanceMovementRow>();
        if (rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }
}
