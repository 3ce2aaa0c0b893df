/*
 * Lists the imported tables obtained from the import service, loads the column list and a 50-row
 * preview for a chosen table, and deletes that table or saves its description. LoadAsync fills
 * Files, and SelectFileAsync then sets SelectedFile and fetches that file's details. The delete
 * and save commands are enabled only while a file is selected and IsLoading is false. IsLoading is
 * shared by all four operations and reset in each one's finally block. Every service call receives
 * the ConnectionString given to the constructor.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.ViewModels;

/// <summary>
/// Adatbázisban tárolt importált táblák kezeléséhez
/// </summary>
public partial class ImportedTablesManagerViewModel : ObservableObject
{
    private readonly ExcelImportService _service = new();

    [ObservableProperty]
    private ObservableCollection<ImportedFileInfo> _files = [];

    /// <summary>
    /// Changing the selection re-evaluates both commands' CanExecute and raises the change
    /// notification for HasSelectedFile.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveDescriptionCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelectedFile))]
    private ImportedFileInfo? _selectedFile;

    public bool HasSelectedFile => SelectedFile != null;

    [ObservableProperty]
    private string _editDescription = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ImportedColumnInfo> _columns = [];

    [ObservableProperty]
    private DataTable? _previewData;

    /// <summary>
    /// Because CanModify reads this flag, the delete and save commands are disabled while any load,
    /// delete or save is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveDescriptionCommand))]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public string ConnectionString { get; }

    public ImportedTablesManagerViewModel(string connectionString)
    {
        ConnectionString = connectionString;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        StatusMessage = "Táblák betöltése...";

        try
        {
            var list = await _service.GetImportedFilesAsync(ConnectionString);
            // The existing collection is cleared and refilled rather than replaced, so bindings to
            // this instance see the new items.
            Files.Clear();
            foreach (var item in list)
                Files.Add(item);

            StatusMessage = Files.Count == 0
                ? "Nincs importált tábla az adatbázisban"
                : $"{Files.Count} importált tábla";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Hiba: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// This is not a command; callers pass in the chosen file. Old details are cleared before the
    /// first await so the previous table's columns and preview are not left on display.
    /// </summary>
    public async Task SelectFileAsync(ImportedFileInfo file)
    {
        SelectedFile = file;
        EditDescription = file.Leiras;
        Columns.Clear();
        PreviewData = null;
        IsLoading = true;
        StatusMessage = "Adatok betöltése...";

        try
        {
            var cols = await _service.GetImportedColumnsAsync(file.Id, ConnectionString);
            // If the selection changed during the await, these results belong to an earlier file
            // and are dropped. The return still passes through finally, which resets IsLoading.
            if (SelectedFile != file)
                return;
            foreach (var col in cols)
                Columns.Add(col);

            // The value 50 limits the preview to the table's first rows, so a large table is not
            // loaded in full.
            var preview = await _service.GetTablePreviewAsync(file.TablaNev, 50, ConnectionString);
            if (SelectedFile != file)
                return;
            PreviewData = preview;

            // The N0 format inserts group separators according to the current culture, so 12345
            // rows shows as "12,345" under en-US.
            StatusMessage = $"{file.TablaNev}: {Columns.Count} oszlop, {file.SorokSzama:N0} sor";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Hiba: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task DeleteAsync()
    {
        if (SelectedFile == null)
            return;

        var confirmed = Dialog.Confirm(
            $"Biztosan törli a(z) '{SelectedFile.DisplayName}' táblát?\n\n" +
            $"Tábla neve az adatbázisban: {SelectedFile.TablaNev}\n" +
            $"Sorok száma: {SelectedFile.SorokSzama:N0}\n\n" +
            $"A törlés nem vonható vissza!",
            "Tábla törlése");

        if (!confirmed)
            return;

        IsLoading = true;
        StatusMessage = "Törlés folyamatban...";

        try
        {
            // The selection is copied to a local so the later checks compare against the file that
            // was actually deleted.
            var file = SelectedFile;
            var success = await _service.DeleteImportedFileAsync(file.Id, file.TablaNev, ConnectionString);
            
            if (success)
            {
                Files.Remove(file);
                // Detail fields are cleared only if the deleted file is still selected. There is
                // no catch block, so a service exception propagates after finally resets
                // IsLoading.
                if (SelectedFile == file)
                {
                    SelectedFile = null;
                    Columns.Clear();
                    PreviewData = null;
                    EditDescription = string.Empty;
                }
                StatusMessage = "Tábla sikeresen törölve.";
            }
            else
            {
                StatusMessage = "Hiba a törlés során.";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task SaveDescriptionAsync()
    {
        if (SelectedFile == null)
            return;

        IsLoading = true;

        try
        {
            var file = SelectedFile;
            // The text is captured before the await, so Leiras receives exactly what was sent even
            // if EditDescription changes during the save.
            var description = EditDescription;
            var success = await _service.UpdateDescriptionAsync(file.Id, description, ConnectionString);
            
            if (success)
            {
                file.Leiras = description;
                StatusMessage = "Leírás sikeresen mentve.";
            }
            else
            {
                StatusMessage = "Hiba a leírás mentése során.";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanModify() => SelectedFile != null && !IsLoading;
}
