/*
 * Hosts a turnover grid whose view model is resolved from the application's service container and
 * initialised once the control has loaded. The rest of the code reads that view model's Rows: the
 * two export handlers share TryGetRows for a snapshot, BuildDataTable for the table and
 * ColumnMapping for the headers, then write either an Excel file through ExcelExportService or a
 * semicolon-separated CSV directly. Double-clicking a grid row opens a partner details window for
 * that row's partner in the open company file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace NortaLio.Views;

public partial class CustomerSupplierTurnoverView : UserControl, IContextHelpProvider
{
    public string DocumentationPath => "lekerdezesek/customer_supplier_turnover/";

    /// <summary>
    /// Throws InvalidCastException if DataContext is ever set to an object of another type.
    /// </summary>
    private CustomerSupplierTurnoverViewModel Vm
        => (CustomerSupplierTurnoverViewModel)DataContext;

    public CustomerSupplierTurnoverView()
    {
        InitializeComponent();
        DataContext = App.Current.Services.GetRequiredService<CustomerSupplierTurnoverViewModel>();
        // WPF can raise Loaded more than once, for example when the control is re-added to the
        // visual tree, so the initialise command may run again.
        Loaded += async (_, _) =>
        {
            if (DataContext is CustomerSupplierTurnoverViewModel vm)
                await vm.InitializeCommand.ExecuteAsync(null);
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
        => Window.GetWindow(this)?.Close();

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => DocumentationHelper.Open(DocumentationPath);

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // This button only opens its context menu below itself; the menu items run the Excel and
        // CSV exports.
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out var vm, out var rows))
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Vevő / szállító forgalom exportálása Excel-be",
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Vevo_szallito_forgalom_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };

        if (dialog.ShowDialog() != true)
            return;

        var owner = Window.GetWindow(this);
        var dataTable = BuildDataTable(rows);

        ExcelExportService.ExportDataTable(
            ownerWindow: owner,
            dataTable: dataTable,
            filePath: dialog.FileName,
            title: "Vevő / szállító forgalom részletező",
            subtitle: vm.ExportSubtitle,
            columnMapping: ColumnMapping,
            sheetName: "Vevő-szállító");
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetRows(out _, out var rows))
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Vevő / szállító forgalom exportálása CSV-be",
            Filter = "CSV fájl (*.csv)|*.csv",
            FileName = $"Vevo_szallito_forgalom_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var dataTable = BuildDataTable(rows);
            var sb = new StringBuilder();

            // The header line uses the display names from ColumnMapping and falls back to the raw
            // column name for any unmapped column.
            sb.AppendLine(string.Join(";", dataTable.Columns.Cast<DataColumn>().Select(c =>
                ColumnMapping.TryGetValue(c.ColumnName, out var name) ? name : c.ColumnName)));

            foreach (DataRow row in dataTable.Rows)
            {
                // Each value is written with ToString, so decimals follow the current culture;
                // under a comma-decimal culture 1234.5 is written as "1234,5".
                sb.AppendLine(string.Join(";", dataTable.Columns.Cast<DataColumn>().Select(c =>
                    row[c]?.ToString() ?? string.Empty)));
            }

            // The true argument writes a UTF-8 byte order mark, which lets Excel detect the
            // encoding of accented header text.
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));

            if (MessageBox.Show($"CSV exportálás sikeresen megtörtént!\n\nMegnyitja a fájlt?", "Siker", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute opens the file with whatever application is associated with
                // .csv.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Hiba a CSV exportálása során:\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool TryGetRows(out CustomerSupplierTurnoverViewModel vm, out List<CustomerSupplierTurnoverRow> rows)
    {
        vm = Vm;
        // ToList takes a snapshot, so the export works on a fixed list even if Rows changes
        // afterwards.
        rows = Vm.Rows.ToList();

        // When the grid is empty, the warning is shown and callers return before any save dialog
        // opens.
        if (rows.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private void DataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dg)
            return;

        // ContainerFromElement walks up from the clicked element to its row; clicks on headers or
        // empty space give null and do nothing.
        var row = ItemsControl.ContainerFromElement(dg, e.OriginalSource as DependencyObject) as DataGridRow;
        if (row?.Item is not CustomerSupplierTurnoverRow item)
            return;

        var partnerKod = item.PartnerKod;
        if (string.IsNullOrWhiteSpace(partnerKod))
            return;

        // A partner can only be shown while a company file is open.
        var companyPath = AppSettings.Instance.OpenCompanyFilePath;
        if (string.IsNullOrWhiteSpace(companyPath))
            return;

        // The window is modeless, and with an owner set it stays above this window and closes when
        // that window closes.
        var window = new PartnerDetailsWindowView(companyPath, partnerKod, item.PartnerNev)
        {
            Owner = Window.GetWindow(this)
        };
        window.Show();
    }

    private static DataTable BuildDataTable(IEnumerable<CustomerSupplierTurnoverRow> rows)
    {
        var dataTable = new DataTable();
        // Columns are filled by position in Rows.Add, so their order must match the argument order
        // below.
        dataTable.Columns.Add("Szamlaszam", typeof(string));
        dataTable.Columns.Add("Megnevezes", typeof(string));
        dataTable.Columns.Add("PartnerKod", typeof(string));
        dataTable.Columns.Add("PartnerNev", typeof(string));
        dataTable.Columns.Add("TartozikForgalom", typeof(decimal));
        dataTable.Columns.Add("KovetelForgalom", typeof(decimal));
        dataTable.Columns.Add("TartozikEgyenleg", typeof(decimal));
        dataTable.Columns.Add("KovetelEgyenleg", typeof(decimal));

        foreach (var row in rows)
        {
            dataTable.Rows.Add(
                row.Szamlaszam,
                row.Megnevezes,
                row.PartnerKod,
                row.PartnerNev,
                row.TartozikForgalom,
                row.KovetelForgalom,
                row.TartozikEgyenleg,
                row.KovetelEgyenleg);
        }

        return dataTable;
    }

    /// <summary>
    /// Keys must match the column names in BuildDataTable; both the Excel export and the CSV header
    /// use this map.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnMapping = new()
    {
        { "Szamlaszam", "Számlaszám" },
        { "Megnevezes", "Megnevezés" },
        { "PartnerKod", "Partnerkód" },
        { "PartnerNev", "Partner" },
        { "TartozikForgalom", "Tartozik forgalom" },
        { "KovetelForgalom", "Követel forgalom" },
        { "TartozikEgyenleg", "Tartozik egyenleg" },
        { "KovetelEgyenleg", "Követel egyenleg" }
    };
}
