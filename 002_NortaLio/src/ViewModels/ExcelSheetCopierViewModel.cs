/*
 * Lets the user copy chosen worksheets from one source Excel workbook into many target workbooks,
 * using ClosedXML. Setting SourceFilePath reloads the sheet list with every sheet pre-selected.
 * Collection and item change handlers keep HasNoSheets, HasNoTargets and CanStartCopy current.
 * Source path, selected sheet names and target paths can be saved to and loaded from an indented
 * JSON file. RunCopyAsync works through a snapshot of the targets one at a time, doing each copy
 * on a thread-pool task and appending every step to ProgressLog.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using EvraTia.Shared.Library;
using Microsoft.Win32;

namespace NortaLio.ViewModels;

public partial class ExcelSheetCopierViewModel : ObservableObject
{
    [ObservableProperty]
    private string _sourceFilePath = string.Empty;

    [ObservableProperty]
    private ObservableCollection<SheetSelectionItem> _availableSheets = new();

    [ObservableProperty]
    private ObservableCollection<string> _targetFiles = new();

    [ObservableProperty]
    private string? _selectedTargetFile;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string _progressLog = string.Empty;

    [ObservableProperty]
    private int _progressValue;

    [ObservableProperty]
    private int _progressMax = 1;

    [ObservableProperty]
    private string _currentOperation = string.Empty;

    [ObservableProperty]
    private bool _isDone;

    [ObservableProperty]
    private bool _hasNoSheets = true;

    [ObservableProperty]
    private bool _hasNoTargets = true;

    /// <summary>
    /// Computed with no backing field, so it refreshes only when NotifyCanStartCopy raises its
    /// change. Each of its inputs (source path, collections, sheet selection, IsRunning) therefore
    /// calls that method. Each read also checks the disk through File.Exists.
    /// </summary>
    public bool CanStartCopy =>
        !string.IsNullOrEmpty(SourceFilePath) &&
        File.Exists(SourceFilePath) &&
        AvailableSheets.Any(s => s.IsSelected) &&
        TargetFiles.Count > 0 &&
        !IsRunning;

    public ExcelSheetCopierViewModel()
    {
        // These handlers are attached to the collection instances created by the field
        // initializers.
        AvailableSheets.CollectionChanged += OnAvailableSheetsCollectionChanged;
        TargetFiles.CollectionChanged     += OnTargetFilesCollectionChanged;
    }

    private void OnAvailableSheetsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Hooks each added sheet item so that ticking or unticking its IsSelected box re-evaluates
        // CanStartCopy.
        if (e.NewItems != null)
            foreach (SheetSelectionItem item in e.NewItems)
                item.PropertyChanged += OnSheetItemPropertyChanged;

        if (e.OldItems != null)
            foreach (SheetSelectionItem item in e.OldItems)
                item.PropertyChanged -= OnSheetItemPropertyChanged;

        HasNoSheets = AvailableSheets.Count == 0;
        NotifyCanStartCopy();
    }

    private void OnTargetFilesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        HasNoTargets = TargetFiles.Count == 0;
        NotifyCanStartCopy();
    }

    private void OnSheetItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on a sheet item cannot affect CanStartCopy, so they are ignored.
        if (e.PropertyName == nameof(SheetSelectionItem.IsSelected))
            NotifyCanStartCopy();
    }

    private void NotifyCanStartCopy() => OnPropertyChanged(nameof(CanStartCopy));

    partial void OnIsRunningChanged(bool value) => NotifyCanStartCopy();

    // ──────────────────── Forrásfájl ──────────────────────────────────

    [RelayCommand]
    private void BrowseSourceFile()
    {
        var dlg = new OpenFileDialog
        {
            Title       = "Forrás Excel fájl kiválasztása",
            Filter      = "Excel fájlok (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Minden fájl (*.*)|*.*",
            CheckFileExists = true
        };

        if (dlg.ShowDialog() == true)
            SourceFilePath = dlg.FileName;
    }

    /// <summary>
    /// Runs only when the path actually changes, whether from the dialog or from LoadConfig. The
    /// sheet list is rebuilt before CanStartCopy is re-evaluated.
    /// </summary>
    partial void OnSourceFilePathChanged(string value)
    {
        LoadSheetsFromSource();
        NotifyCanStartCopy();
    }

    private void LoadSheetsFromSource()
    {
        // Clearing first means a missing or empty path leaves the sheet list empty rather than
        // showing sheets from the previous source.
        AvailableSheets.Clear();
        if (string.IsNullOrEmpty(SourceFilePath) || !File.Exists(SourceFilePath))
            return;

        try
        {
            // The workbook is opened only to read sheet names and is disposed straight away. Every
            // sheet starts selected.
            using var wb = new XLWorkbook(SourceFilePath);
            foreach (var ws in wb.Worksheets)
                AvailableSheets.Add(new SheetSelectionItem { SheetName = ws.Name, IsSelected = true });
        }
        catch (Exception ex)
        {
            // Any failure to open the file, such as a locked or non-Excel file, is shown to the
            // user and leaves the list as far as it was filled.
            Dialog.Error("Hiba a forrás fájl beolvasásakor:\n" + ex.Message, "Hiba");
        }
    }

    // ──────────────────── Munkalapok kijelölése ───────────────────────

    [RelayCommand]
    private void SelectAllSheets()
    {
        foreach (var sheet in AvailableSheets)
            sheet.IsSelected = true;
    }

    [RelayCommand]
    private void DeselectAllSheets()
    {
        foreach (var sheet in AvailableSheets)
            sheet.IsSelected = false;
    }

    // ──────────────────── Cél fájlok ──────────────────────────────────

    [RelayCommand]
    private void AddTargetFile()
    {
        // CheckFileExists is false, so a not-yet-existing path can be entered. CopySheetsToFile
        // then creates a new workbook there.
        var dlg = new OpenFileDialog
        {
            Title      = "Cél Excel fájl(ok) kiválasztása (Ctrl/Shift a többes kijelöléshez)",
            Filter     = "Excel fájlok (*.xlsx)|*.xlsx|Minden fájl (*.*)|*.*",
            CheckFileExists = false,
            Multiselect = true
        };

        if (dlg.ShowDialog() != true)
            return;

        int added = 0;
        foreach (var path in dlg.FileNames)
        {
            // Duplicates are skipped by exact string comparison, so the same file spelled
            // differently can still be added twice.
            if (!TargetFiles.Contains(path))
            {
                TargetFiles.Add(path);
                added++;
            }
        }
    }

    [RelayCommand]
    private void AddTargetFolder()
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description        = "Válasszon mappát – az összes .xlsx fájl hozzáadásra kerül",
            ShowNewFolderButton = false
        };

        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        // Fájlok keresése megadott mappában
        var xlsxFiles = Directory.GetFiles(dlg.SelectedPath, "*.xlsx", SearchOption.TopDirectoryOnly);

        if (xlsxFiles.Length == 0)
        {
            Dialog.Info($"A kiválasztott mappában ({dlg.SelectedPath}) nem található .xlsx fájl.", "Nincs Excel fájl");
            return;
        }

        int added = 0;
        // Files are added in path order. Ones already listed are skipped, for example when the
        // same folder is added a second time.
        foreach (var path in xlsxFiles.OrderBy(f => f))
        {
            if (!TargetFiles.Contains(path))
            {
                TargetFiles.Add(path);
                added++;
            }
        }

        if (added == 0)
            Dialog.Info("A mappa összes fájlja már szerepel a listában.", "Nincs új fájl");
    }

    [RelayCommand]
    private void RemoveTargetFile()
    {
        if (SelectedTargetFile != null && TargetFiles.Contains(SelectedTargetFile))
        {
            // Clearing the selection afterwards keeps a removed path from staying selected.
            TargetFiles.Remove(SelectedTargetFile);
            SelectedTargetFile = null;
        }
    }

    // ──────────────────── Konfiguráció ────────────────────────────────

    [RelayCommand]
    private void LoadConfig()
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Konfiguráció betöltése",
            Filter = "BDW Excel konfiguráció (*.bdwExcels)|*.bdwExcels|Minden fájl (*.*)|*.*",
            CheckFileExists = true
        };

        if (dlg.ShowDialog() != true)
            return;

        try
        {
            string json   = File.ReadAllText(dlg.FileName);
            var config    = JsonSerializer.Deserialize<ExcelSheetCopierConfig>(json);
            if (config == null) return;

            // Cél fájlok visszatöltése
            TargetFiles.Clear();
            // The saved target list replaces the current one rather than merging with it.
            foreach (var path in config.TargetFilePaths)
                TargetFiles.Add(path);

            // Forrásfájl + sheet kijelölése
            if (!string.IsNullOrEmpty(config.SourceFilePath))
            {
                // Assigning the path reloads the sheet list with all sheets selected, and the next
                // loop then narrows the selection to the saved names. If the saved path equals the
                // current one, no reload happens and only the selection is reapplied. Saved names
                // that no longer exist in the source are silently dropped.
                SourceFilePath = config.SourceFilePath;
                foreach (var sheet in AvailableSheets)
                    sheet.IsSelected = config.SelectedSheets.Contains(sheet.SheetName);
            }
        }
        catch (Exception ex)
        {
            Dialog.Error("Hiba a konfiguráció betöltésekor:\n" + ex.Message, "Hiba");
        }
    }

    [RelayCommand]
    private void SaveConfig()
    {
        var dlg = new SaveFileDialog
        {
            Title      = "Konfiguráció mentése",
            Filter     = "BDW Excel konfiguráció (*.bdwExcels)|*.bdwExcels",
            DefaultExt = "bdwExcels",
            FileName   = "excel_konfig"
        };

        if (dlg.ShowDialog() != true)
            return;

        try
        {
            var config = new ExcelSheetCopierConfig
            {
                SourceFilePath  = SourceFilePath,
                SelectedSheets  = AvailableSheets.Where(s => s.IsSelected).Select(s => s.SheetName).ToList(),
                TargetFilePaths = TargetFiles.ToList()
            };

            var opts = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(config, opts);
            File.WriteAllText(dlg.FileName, json);

            Dialog.Info("A konfiguráció mentése sikeres!", "Sikeres");
        }
        catch (Exception ex)
        {
            Dialog.Error("Hiba a konfiguráció mentésekor:\n" + ex.Message, "Hiba");
        }
    }

    // ──────────────────── Másolás ─────────────────────────────────────

    public async Task RunCopyAsync()
    {
        // IsRunning raises a CanStartCopy change through OnIsRunningChanged, which keeps a second
        // run from being started while this one is active.
        IsRunning     = true;
        IsDone        = false;
        ProgressLog   = string.Empty;
        ProgressValue = 0;

        var selectedSheets  = AvailableSheets.Where(s => s.IsSelected).Select(s => s.SheetName).ToList();
        // Snapshots are taken so that edits to the sheet or target lists during the run do not
        // change what is processed.
        var targetFilesCopy = TargetFiles.ToList();

        // One progress step per target. For example, 4 targets give ProgressMax 4, and
        // ProgressValue rises 1..4 as each finishes.
        ProgressMax = targetFilesCopy.Count;

        AppendLog($"🚀 Másolás indítása...\n");
        AppendLog($"📄 Forrás fájl: {Path.GetFileName(SourceFilePath)}\n");
        AppendLog($"📋 Kiválasztott munkalapok ({selectedSheets.Count} db): {string.Join(", ", selectedSheets)}\n");
        AppendLog($"🎯 Cél fájlok száma: {targetFilesCopy.Count} db\n");
        AppendLog($"{'─', 0}{new string('─', 53)}\n\n");
        
        int successCount = 0;
        int errorCount   = 0;

        for (int i = 0; i < targetFilesCopy.Count; i++)
        {
            var targetPath = targetFilesCopy[i];
            CurrentOperation = $"Feldolgozás: {Path.GetFileName(targetPath)}";
            AppendLog($"[{i + 1}/{targetFilesCopy.Count}] 📁 {Path.GetFileName(targetPath)}\n");

            try
            {
                // Targets are processed strictly one after another. The workbook work runs off the
                // UI thread, and the awaited continuation updates the log and counters.
                var (success, message) = await Task.Run(() => CopySheetsToFile(
                    SourceFilePath, targetPath, selectedSheets));

                AppendLog(message);

                if (success)
                    successCount++;
                else
                    errorCount++;
            }
            catch (Exception ex)
            {
                // CopySheetsToFile catches its own exceptions, so this branch handles only
                // failures outside it, still counting the target as an error and moving on.
                AppendLog($"  ❌ Váratlan hiba: {ex.Message}\n\n");
                errorCount++;
            }

            ProgressValue = i + 1;
        }

        AppendLog($"{new string('─', 57)}\n");
        AppendLog($"✔ Befejezve – Sikeres: {successCount} db, Hibás: {errorCount} db\n");

        // For example, 3 targets with one failure log "Sikeres: 2 db, Hibás: 1 db" and end with
        // the warning text.
        CurrentOperation = errorCount == 0
            ? "✅ Másolás sikeresen befejezve"
            : "⚠️ Másolás befejezve (hibákkal)";

        IsRunning = false;
        IsDone    = true;
    }

    /// <summary>
    /// Copies the named sheets from the source workbook into one target and saves it. It returns
    /// whether the save happened, plus the indented log lines for that target. The source is
    /// reopened for each target, and every exception becomes a false result with its message.
    /// </summary>
    private static (bool success, string message) CopySheetsToFile(
        string sourcePath,
        string targetPath,
        List<string> selectedSheets)
    {
        var sb = new StringBuilder();

        try
        {
            using var sourceWb = new XLWorkbook(sourcePath);

            XLWorkbook targetWb;
            // A missing target is created as a new workbook instead of failing, which is why
            // AddTargetFile accepts non-existent paths.
            if (!File.Exists(targetPath))
            {
                targetWb = new XLWorkbook();
                // A default "Sheet1" is removed from a new workbook unless a sheet of that name is
                // itself being copied.
                if (targetWb.TryGetWorksheet("Sheet1", out var defaultWs)
                    && !selectedSheets.Contains("Sheet1"))
                {
                    defaultWs.Delete();
                }
                sb.AppendLine($"  ↳ Új fájl létrehozva");
            }
            else
            {
                targetWb = new XLWorkbook(targetPath);
                sb.AppendLine($"  ↳ Meglévő fájl megnyitva");
            }

            int copiedCount = 0;

            using (targetWb)
            {
                foreach (var sheetName in selectedSheets)
                {
                    // Names selected but absent from this source are logged and skipped, and the
                    // remaining sheets are still copied.
                    if (!sourceWb.TryGetWorksheet(sheetName, out var sourceWs))
                    {
                        sb.AppendLine($"  ⚠️ '{sheetName}' munkalap nem található a forrásban – kihagyva");
                        continue;
                    }

                    if (targetWb.TryGetWorksheet(sheetName, out var existingWs))
                    {
                        // The existing sheet is deleted first so the name is free for CopyTo,
                        // which gives a full replacement rather than a merge.
                        existingWs.Delete();
                        sb.AppendLine($"  🔄 '{sheetName}' – felülírva");
                    }
                    else
                    {
                        sb.AppendLine($"  ✅ '{sheetName}' – bemásolva");
                    }

                    sourceWs.CopyTo(targetWb, sheetName);
                    copiedCount++;
                }

                // With nothing copied, for example when every selected name is missing from the
                // source, the target is left untouched on disk and counted as an error.
                if (copiedCount == 0)
                {
                    sb.AppendLine("  ⚠️ Egyetlen munkalap sem lett másolva – fájl nem mentve");
                    return (false, sb.ToString());
                }

                string? dir = Path.GetDirectoryName(targetPath);
                // Creates the folder for a new target path so SaveAs does not fail on a missing
                // directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                targetWb.SaveAs(targetPath);
                sb.AppendLine($"  💾 Mentve: {targetPath}");
                sb.AppendLine();

                return (true, sb.ToString());
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ❌ Hiba: {ex.Message}");
            sb.AppendLine();
            return (false, sb.ToString());
        }
    }

    private void AppendLog(string text)
    {
        // Each call rebuilds the whole string and raises a ProgressLog change, so the bound view
        // updates after every entry.
        ProgressLog += text;
    }
}
