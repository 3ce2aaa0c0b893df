/*
 * Loads a database-information snapshot from a service and copies its sections into bindable
 * collections for a WPF view. It can also export that data to an Excel workbook or to a JSON file.
 * RefreshAsync is the only place the cached _snapshot is filled. InitializeAsync loads only when
 * nothing is cached yet, and both exports throw until a snapshot exists. The Excel export reads
 * the observable collections and shapes them into one DataTable per sheet, while the JSON export
 * serializes the cached snapshot object directly. The computed properties LastRefreshText and the
 * two Has* flags are notified by hand after each refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace NortaLio.ViewModels;

public partial class DatabaseInfoViewModel : ObservableObject
{
    private readonly DatabaseInfoService _databaseInfoService;
    /// <summary>
    /// Result of the last load, or null before any load. InitializeAsync and EnsureSnapshot both
    /// treat null as "not loaded yet". If the service call throws, the assignment never happens and
    /// the previous value stays.
    /// </summary>
    private DatabaseInfoSnapshot? _snapshot;

    public DatabaseInfoViewModel(DatabaseInfoService databaseInfoService)
    {
        _databaseInfoService = databaseInfoService;
    }

    /// <summary>
    /// Has no backing field and depends on LastRefreshTime, so RefreshAsync raises its change
    /// notification explicitly after setting the time.
    /// </summary>
    public string LastRefreshText =>
        LastRefreshTime == null
            ? "Az adatok még nem lettek betöltve."
            : $"Utolsó frissítés: {LastRefreshTime.Value:yyyy.MM.dd. HH:mm:ss}";

    /// <summary>
    /// Both flags read the current Count. They do not react to collection changes by themselves, so
    /// RefreshAsync raises them after ApplySnapshot has refilled the collections.
    /// </summary>
    public bool HasSubscriptionAllocations => SubscriptionAllocations.Count > 0;
    public bool HasImportHistory => ImportHistory.Count > 0;

    public ObservableCollection<DatabaseInfoMetricItem> Metrics { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> FileInfoItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> EnvironmentItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> DiagnosticsItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> OpenCompanyItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> DbInfoItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> AuditCompanyItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> XmlMetadataItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> ValidationItems { get; } = new();
    public ObservableCollection<DatabaseInfoKeyValueItem> LocalSubscriptionItems { get; } = new();
    public ObservableCollection<DatabaseInfoTableStatisticItem> TableStatistics { get; } = new();
    public ObservableCollection<DatabaseInfoImportHistoryItem> ImportHistory { get; } = new();
    public ObservableCollection<DatabaseInfoSubscriptionAllocationItem> SubscriptionAllocations { get; } = new();

    /// <summary>
    /// The CommunityToolkit generator turns each underscored field into a public property (IsBusy,
    /// StatusText, LastRefreshTime) that raises PropertyChanged when set.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private DateTime? _lastRefreshTime;

    /// <summary>
    /// Skips loading when a snapshot is cached, so repeated initialization does not reload. After a
    /// failed first load _snapshot is still null, so the next call tries again.
    /// </summary>
    [RelayCommand]
    public async Task InitializeAsync()
    {
        if (_snapshot == null)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Every exception is caught, written to StatusText and shown in an error dialog. The finally
    /// block clears IsBusy on both the success and the failure path.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        StatusText = "DB információk betöltése...";

        try
        {
            _snapshot = await _databaseInfoService.LoadSnapshotAsync();
            ApplySnapshot(_snapshot);
            // The displayed time comes from the snapshot's GeneratedAt, not from when loading
            // finished on this side.
            LastRefreshTime = _snapshot.GeneratedAt;
            OnPropertyChanged(nameof(LastRefreshText));
            OnPropertyChanged(nameof(HasSubscriptionAllocations));
            OnPropertyChanged(nameof(HasImportHistory));
            StatusText = "DB információk sikeresen betöltve.";
        }
        catch (Exception ex)
        {
            StatusText = $"Hiba a DB információk betöltésekor: {ex.Message}";
            Dialog.Error(StatusText, "Hiba");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The sheets are built from the observable collections, which ApplySnapshot filled from the
    /// same snapshot that EnsureSnapshot checks.
    /// </summary>
    public void ExportToExcel(Window ownerWindow, string filePath)
    {
        EnsureSnapshot();
        var sheets = BuildExcelSheets();
        ExcelExportService.ExportWorkbook(ownerWindow, filePath, sheets);
    }

    public void ExportToJson(string filePath)
    {
        EnsureSnapshot();
        // Serializes the whole cached snapshot with indentation. File.WriteAllText replaces any
        // existing file at filePath.
        var json = JsonSerializer.Serialize(_snapshot, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(filePath, json);
    }

    private void EnsureSnapshot()
    {
        if (_snapshot == null)
        {
            // Both exports reach this exception when nothing has been loaded yet. The caller must
            // handle it, because neither export method catches it.
            throw new InvalidOperationException("Nincs exportálható adat. Előbb töltse be a DB információkat.");
        }
    }

    /// <summary>
    /// Clears and refills the existing collection instances rather than assigning new ones. This
    /// keeps bindings that point at those instances valid.
    /// </summary>
    private void ApplySnapshot(DatabaseInfoSnapshot snapshot)
    {
        Replace(Metrics, snapshot.Metrics);
        Replace(FileInfoItems, snapshot.FileInfoItems);
        Replace(EnvironmentItems, snapshot.EnvironmentItems);
        Replace(DiagnosticsItems, snapshot.DiagnosticsItems);
        Replace(OpenCompanyItems, snapshot.OpenCompanyItems);
        Replace(DbInfoItems, snapshot.DbInfoItems);
        Replace(AuditCompanyItems, snapshot.AuditCompanyItems);
        Replace(XmlMetadataItems, snapshot.XmlMetadataItems);
        Replace(ValidationItems, snapshot.ValidationItems);
        Replace(LocalSubscriptionItems, snapshot.LocalSubscriptionItems);
        Replace(TableStatistics, snapshot.TableStatistics);
        Replace(ImportHistory, snapshot.ImportHistory);
        Replace(SubscriptionAllocations, snapshot.SubscriptionAllocations);
    }

    private IReadOnlyList<ExcelExportSheetDefinition> BuildExcelSheets()
    {
        // Builds ten sheets in a fixed order. File info, environment and diagnostics share one
        // sheet with a group column, and LocalSubscriptionItems is folded into the subscriptions
        // sheet instead of getting its own.
        return
        [
            CreateSheet("Összefoglaló", "DB infó – összefoglaló", BuildMetricsTable()),
            CreateSheet("Fájl és környezet", "DB infó – fájl és környezet", BuildMergedKeyValueTable(FileInfoItems, EnvironmentItems, DiagnosticsItems)),
            CreateSheet("Nyitott cég", "DB infó – nyitott cég", BuildKeyValueTable(OpenCompanyItems)),
            CreateSheet("db_info", "DB infó – db_info", BuildKeyValueTable(DbInfoItems)),
            CreateSheet("AuditXML cégadatok", "DB infó – AuditXML cégadatok", BuildKeyValueTable(AuditCompanyItems)),
            CreateSheet("XML metaadatok", "DB infó – XML metaadatok", BuildKeyValueTable(XmlMetadataItems)),
            CreateSheet("Ellenőrzés", "DB infó – ellenőrzési statisztikák", BuildKeyValueTable(ValidationItems)),
            CreateSheet("Táblák", "DB infó – táblák és rekordszámok", BuildTableStatisticsTable()),
            CreateSheet("Előfizetések", "DB infó – előfizetések és licencek", BuildSubscriptionsTable()),
            CreateSheet("Import előzmények", "DB infó – import előzmények", BuildImportHistoryTable())
        ];
    }

    private ExcelExportSheetDefinition CreateSheet(string sheetName, string title, DataTable table)
    {
        // Every sheet gets the snapshot's database path as its subtitle. The null-conditional
        // yields null when no snapshot is cached.
        return new ExcelExportSheetDefinition
        {
            SheetName = sheetName,
            Title = title,
            Subtitle = _snapshot?.DatabasePath,
            DataTable = table
        };
    }

    private DataTable BuildMetricsTable()
    {
        var table = new DataTable();
        table.Columns.Add("Mutató");
        table.Columns.Add("Érték");
        table.Columns.Add("Magyarázat");

        foreach (var item in Metrics)
        {
            table.Rows.Add(item.Title, item.Value, item.Hint);
        }

        return table;
    }

    private DataTable BuildKeyValueTable(IEnumerable<DatabaseInfoKeyValueItem> items)
    {
        var table = new DataTable();
        table.Columns.Add("Mező");
        table.Columns.Add("Érték");

        foreach (var item in items)
        {
            table.Rows.Add(item.Label, item.Value);
        }

        return table;
    }

    /// <summary>
    /// Concatenates the three sections in order. The first column names the source group, so rows
    /// stay distinguishable after merging.
    /// </summary>
    private DataTable BuildMergedKeyValueTable(
        IEnumerable<DatabaseInfoKeyValueItem> fileInfoItems,
        IEnumerable<DatabaseInfoKeyValueItem> environmentItems,
        IEnumerable<DatabaseInfoKeyValueItem> diagnosticsItems)
    {
        var table = new DataTable();
        table.Columns.Add("Csoport");
        table.Columns.Add("Mező");
        table.Columns.Add("Érték");

        AddSectionRows(table, "Adatbázis fájl", fileInfoItems);
        AddSectionRows(table, "Környezet", environmentItems);
        AddSectionRows(table, "Diagnosztika", diagnosticsItems);

        return table;
    }

    private static void AddSectionRows(DataTable table, string section, IEnumerable<DatabaseInfoKeyValueItem> items)
    {
        foreach (var item in items)
        {
            table.Rows.Add(section, item.Label, item.Value);
        }
    }

    private DataTable BuildTableStatisticsTable()
    {
        var table = new DataTable();
        table.Columns.Add("Tábla");
        table.Columns.Add("Objektum típus");
        // These two columns are typed so the export receives numbers. Columns added without a type
        // default to string.
        table.Columns.Add("Oszlopok száma", typeof(int));
        table.Columns.Add("Rekordok száma", typeof(long));

        foreach (var item in TableStatistics)
        {
            table.Rows.Add(item.TableName, item.ObjectType, item.ColumnCount, item.RowCount);
        }

        return table;
    }

    private DataTable BuildSubscriptionsTable()
    {
        var table = new DataTable();
        table.Columns.Add("Forrás");
        table.Columns.Add("Szolgáltatás");
        table.Columns.Add("Ciklus");
        table.Columns.Add("Rendelésszám");
        table.Columns.Add("Összesen", typeof(long));
        table.Columns.Add("Felhasznált", typeof(long));
        table.Columns.Add("Maradék", typeof(long));
        table.Columns.Add("Következő reset");
        table.Columns.Add("Lejárat");

        foreach (var item in SubscriptionAllocations)
        {
            // Null counts are written as 0 so the long-typed columns always receive a value. As a
            // result, a missing total looks the same as zero in the export.
            table.Rows.Add(
                item.Source,
                item.ServiceName,
                item.BillingCycle,
                item.OrderNumber,
                item.Total ?? 0L,
                item.Used ?? 0L,
                item.Remaining ?? 0L,
                item.ResetAt,
                item.ExpiresAt);
        }

        // Local settings fit into the same nine-column layout. The label goes under service, the
        // value under expiry, the numeric columns get 0 and the remaining text columns stay empty.
        foreach (var item in LocalSubscriptionItems)
        {
            table.Rows.Add("Helyi beállítás", item.Label, string.Empty, string.Empty, 0, 0, 0, string.Empty, item.Value);
        }

        return table;
    }

    private DataTable BuildImportHistoryTable()
    {
        var table = new DataTable();
        table.Columns.Add("Státusz");
        table.Columns.Add("Indítás", typeof(DateTime));
        table.Columns.Add("Befejezés", typeof(DateTime));
        table.Columns.Add("Forrás fájl");
        table.Columns.Add("Hibaüzenet");

        foreach (var item in ImportHistory)
        {
            // Null start or finish times become DBNull, which leaves the DateTime-typed cell
            // empty.
            table.Rows.Add(item.Status, item.StartedAt ?? (object)DBNull.Value, item.FinishedAt ?? (object)DBNull.Value, item.SourceFile, item.ErrorMessage);
        }

        return table;
    }

    /// <summary>
    /// Clear raises a single reset notification, then each Add raises its own notification. A
    /// source with 50 items therefore produces 51 change events for bound views.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
