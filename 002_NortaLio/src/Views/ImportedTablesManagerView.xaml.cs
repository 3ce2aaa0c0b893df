/*
 * Lists imported tables and shows the selected one's details through a view-model built from the
 * connection string, which loads once the control is loaded; list selections are forwarded to it.
 * The export button opens its own context menu below itself. Excel export asks for a path, fetches
 * the whole selected table rather than the preview, renames columns using the view-model's column
 * pairs, and writes a single sheet. The query builder opens as a non-modal window owned by the
 * host window, using the same connection string.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.ViewModels;
using Microsoft.Win32;

namespace NortaLio.Views;

/// <summary>
/// Importált táblák kezelése: DuckDB-ben létrejött <c>tabla_*</c>
/// táblák listázása + böngészése. Baloldalt fájl-lista, jobbra fejléc +
/// metaadatok + 100 soros preview.
/// </summary>
public partial class ImportedTablesManagerView : UserControl, IContextHelpProvider
{
    public string DocumentationPath => "fajl/imported_tables_manager/";

    public ImportedTablesManagerView(string connectionString)
    {
        InitializeComponent();
        DataContext = new ImportedTablesManagerViewModel(connectionString);
        // Loading waits for Loaded rather than running in the constructor; in WPF, Loaded fires
        // again if the control is re-added to the tree, which reloads the list.
        Loaded += async (_, _) => await Vm.LoadAsync();
    }

    /// <summary>
    /// Throws an InvalidCastException if DataContext is replaced with another type.
    /// </summary>
    private ImportedTablesManagerViewModel Vm => (ImportedTablesManagerViewModel)DataContext;

    private async void LstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (null) is ignored, so the previously shown table stays in the
        // view-model.
        if (lstFiles.SelectedItem is ImportedFileInfo file)
            await Vm.SelectFileAsync(file);
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu != null)
        {
            // Without a PlacementTarget, Bottom placement would not be relative to the button.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => DocumentationHelper.Open(DocumentationPath);

    private async void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedFile == null)
        {
            MessageBox.Show(
                "Nincs kiválasztott tábla!",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"{Vm.SelectedFile.TablaNev}_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };

        if (dlg.ShowDialog() != true) return;

        var excelService = new ExcelImportService();

        // Full export (nem csak 100 soros preview) — DuckDB-ből
        var dt = await excelService.GetTablePreviewAsync(
            Vm.SelectedFile.TablaNev,
            limit: int.MaxValue,
            Vm.ConnectionString);

        if (dt.Rows.Count == 0)
        {
            MessageBox.Show(
                "A tábla üres, nincs exportálható adat.",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // ToDictionary throws if two columns share the same DbOszlopNev.
        var headerMappings = Vm.Columns.ToDictionary(c => c.DbOszlopNev, c => c.ExcelOszlopNev);

        ExcelExportService.ExportDataTable(
            Window.GetWindow(this),
            dt,
            dlg.FileName,
            Vm.SelectedFile.DisplayName,
            $"Forrás: {Vm.SelectedFile.FajlNev} | Tábla: {Vm.SelectedFile.TablaNev} | {dt.Rows.Count:N0} sor",
            columnMapping: headerMappings,
            sheetName: "Adatok");
    }

    private void BtnOpenQueryBuilder_Click(object sender, RoutedEventArgs e)
    {
        // The window is owned, so it stays above the host window and closes with it.
        var builder = new QueryBuilderWindowView(Vm.ConnectionString)
        {
            Owner = Window.GetWindow(this)
        };
        builder.Show();
    }
}
