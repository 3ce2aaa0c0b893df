/*
 * Imports an Excel workbook into a database table. Choosing a file fills the sheet list and builds
 * one editable column configuration per header from a preview of up to 100 rows. The import then
 * passes those configurations to the service together with a progress callback. FilePath,
 * TableName and IsLoading decide CanImport, and a change to any of them makes ImportCommand
 * re-query it. LoadExistingTablesAsync needs ConnectionString set first; it feeds the overwrite
 * warning and the confirmation prompt, and table-name matching ignores case.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.ViewModels;

public partial class ExcelImportViewModel : ObservableObject
{
    private readonly ExcelImportService _service = new();

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ImportCommand))] private string _filePath = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand)),
     NotifyPropertyChangedFor(nameof(IsTableNameExisting)),
     NotifyPropertyChangedFor(nameof(ExistingTableWarningText))] private string _tableName = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private ObservableCollection<string> _existingTableNames = new();
    /// <summary>
    /// Replaced as a whole by LoadExistingTablesAsync and read by IsTableNameExisting and
    /// ExistingTableWarningText.
    /// </summary>
    private List<ImportedFileInfo> _existingFiles = new();
    [ObservableProperty] private int _totalRows;
    [ObservableProperty] private ObservableCollection<ImportColumnConfig> _columns = new();
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand))] private bool _isLoading;
    [ObservableProperty] private int _importedRows;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _importSuccess;
    [ObservableProperty] private ObservableCollection<string> _sheetNames = new();
    [ObservableProperty] private int _selectedSheetIndex;
    [ObservableProperty] private int _headerRowNumber = 1;

    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// An empty or whitespace name never counts as existing; "Sales" matches a stored "SALES".
    /// </summary>
    public bool IsTableNameExisting =>
        !string.IsNullOrWhiteSpace(TableName) &&
        _existingFiles.Any(f => string.Equals(f.TablaNev, TableName, StringComparison.OrdinalIgnoreCase));

    public string ExistingTableWarningText
    {
        get
        {
            var existing = _existingFiles.FirstOrDefault(f =>
                string.Equals(f.TablaNev, TableName, StringComparison.OrdinalIgnoreCase));
            // An empty string means no match; N0 prints the row count with group separators.
            return existing != null
                ? $"⚠️ A(z) '{existing.TablaNev}' tábla már létezik ({existing.SorokSzama:N0} sor) – az importálás felülírja!"
                : string.Empty;
        }
    }

    /// <summary>
    /// Betölti a létező importált táblák listáját az adott adatbázisból.
    /// </summary>
    public async Task LoadExistingTablesAsync()
    {
        // With no connection string, the previously loaded list is kept.
        if (string.IsNullOrWhiteSpace(ConnectionString)) return;
        _existingFiles = await _service.GetImportedFilesAsync(ConnectionString);
        ExistingTableNames.Clear();
        foreach (var f in _existingFiles)
            ExistingTableNames.Add(f.TablaNev);
    }

    /// <summary>
    /// Serves as ImportCommand's CanExecute.
    /// </summary>
    public bool CanImport => !IsLoading && !string.IsNullOrWhiteSpace(FilePath) && !string.IsNullOrWhiteSpace(TableName);

    [RelayCommand]
    private async Task BrowseFileAsync()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Excel fájl megnyitása",
            Filter = "Excel fájlok (*.xlsx;*.xlsm)|*.xlsx;*.xlsm"
        };
        // ShowDialog returns bool?, so both cancel and null leave the current state unchanged.
        if (dlg.ShowDialog() != true) return;

        FilePath = dlg.FileName;
        // Javasolt táblanév a fájlnévből
        TableName = ExcelImportService.SuggestTableName(FilePath);
        await LoadPreviewAsync();
    }

    [RelayCommand]
    private async Task LoadPreviewAsync()
    {
        if (string.IsNullOrWhiteSpace(FilePath)) return;
        IsLoading = true;
        StatusMessage = "Fájl megnyitása...";

        try
        {
            var sheets = await Task.Run(() =>
            {
                // The workbook is opened off the UI thread and disposed before the names are
                // returned, so the file is not held open.
                using var wb = new ClosedXML.Excel.XLWorkbook(FilePath);
                return wb.Worksheets.Select(ws => ws.Name).ToList();
            });

            SheetNames.Clear();
            foreach (var s in sheets) SheetNames.Add(s);

            // Keeps the index valid for a workbook with fewer sheets; for example, index 3 in a
            // two-sheet file resets to 0.
            if (SelectedSheetIndex >= SheetNames.Count)
                SelectedSheetIndex = 0;

            await LoadColumnsAsync();
        }
        catch (Exception ex)
        {
            // Errors appear in the status text instead of being rethrown, and finally clears
            // IsLoading so the command can run again.
            StatusMessage = "Hiba a fájl beolvasásakor: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Manuális frissítés: első 100 sor előnézet betöltése az aktuális lap + fejlécsor beállításával.
    /// </summary>
    [RelayCommand]
    private async Task RefreshColumnPreviewAsync()
    {
        if (string.IsNullOrWhiteSpace(FilePath)) return;
        IsLoading = true;
        StatusMessage = "Oszlopok beolvasása...";
        try
        {
            await LoadColumnsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Hiba az előnézet betöltésekor: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadColumnsAsync()
    {
        // Copied into locals so the background task does not read bound properties that may change
        // while it runs.
        var filePath = FilePath;
        var sheetIndex = SelectedSheetIndex;
        var headerRow = HeaderRowNumber;

        var (colCount, totalRows, cols) = await Task.Run(() =>
        {
            var (headers, sampleColumns, total) = _service.ReadExcelPreview(filePath, sheetIndex, headerRow, 100);

            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cfgs = new List<ImportColumnConfig>();

            for (int i = 0; i < headers.Count; i++)
            {
                // A blank header gets a positional name, so the third column becomes "oszlop_3".
                var rawName = string.IsNullOrWhiteSpace(headers[i]) ? $"oszlop_{i + 1}" : headers[i];
                var sanitized = ExcelImportService.SanitizeColumnName(rawName);
                var dbName = sanitized;
                var suffix = 2;
                // Add returns false for a case-insensitive repeat, so suffixes count up from 2
                // until the name is unused; three headers that sanitize to A become A, A_2 and
                // A_3.
                while (!seenNames.Add(dbName))
                    dbName = $"{sanitized}_{suffix++}";

                // A header with no sample column is typed from an empty sequence and gets empty
                // sample text.
                var sampleCol = sampleColumns.Count > i ? sampleColumns[i] : Enumerable.Empty<string>();
                var detected = ExcelImportService.DetectColumnType(sampleCol);
                var samples = sampleColumns.Count > i
                    ? string.Join(", ", sampleColumns[i].Take(3))
                    : string.Empty;

                cfgs.Add(new ImportColumnConfig
                {
                    Include = true,
                    IsPrimaryKey = false,
                    ExcelColumnName = rawName,
                    DbColumnName = dbName,
                    SelectedType = detected,
                    SampleValues = samples
                });
            }

            return (headers.Count, total, cfgs);
        });

        // After the await, results are applied on the calling context; Columns is cleared and
        // refilled rather than replaced.
        TotalRows = totalRows;
        Columns.Clear();
        foreach (var c in cols) Columns.Add(c);
        StatusMessage = $"{colCount} oszlop, {totalRows} sor detektálva.";
    }

    [RelayCommand]
    private void SelectAll() { foreach (var c in Columns) c.Include = true; }

    [RelayCommand]
    private void DeselectAll() { foreach (var c in Columns) c.Include = false; }

    /// <summary>
    /// Keeps at most one primary key; reference equality ensures only the passed instance is
    /// marked.
    /// </summary>
    public void SetPrimaryKey(ImportColumnConfig selected)
    {
        foreach (var c in Columns)
            c.IsPrimaryKey = ReferenceEquals(c, selected);
    }

    public void ClearPrimaryKey()
    {
        foreach (var c in Columns)
            c.IsPrimaryKey = false;
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        // This is checked here rather than in CanImport, so the command stays enabled and the user
        // gets a message.
        if (string.IsNullOrWhiteSpace(ConnectionString))
        {
            Dialog.Warning("Nincs megnyitott adatbázis.", "Hiba");
            return;
        }
        if (IsTableNameExisting)
        {
            if (!Dialog.Confirm(
                    $"A(z) '{TableName}' tábla már létezik az adatbázisban.\n\nBiztosan felülírja a meglévő adatokat?",
                    "Figyelmeztetés"))
                return;
        }

        IsLoading = true;
        ImportSuccess = false;
        StatusMessage = "Importálás folyamatban...";
        ImportedRows = 0;

        // Progress<int> posts reports to the context it was created on, so the handler can update
        // bound properties.
        var progress = new Progress<int>(rows =>
        {
            ImportedRows = rows;
            StatusMessage = $"Importálva: {rows} sor...";
        });

        // There is no catch, so a service exception propagates, while finally still clears
        // IsLoading.
        try
        {
            // Columns is copied into a list for the service, and the returned values overwrite the
            // last progress report.
            var (success, message, rows) =
                await _service.CreateAndImportAsync(
                    FilePath, ConnectionString, TableName, Description,
                    Columns.ToList(), SelectedSheetIndex, HeaderRowNumber, progress);

            ImportSuccess = success;
            StatusMessage = message;
            ImportedRows = rows;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
