/*
 * Runs the application's main window: it holds the dashboard tiles, menus, keyboard shortcuts and
 * status-bar data, and sends every request to open a feature to the right window. The constructor
 * builds the tile catalogue and applies the saved tile layout. It then creates the commands, binds
 * the window to itself and hooks AppSettings changes. The device access check is deferred until
 * Loaded. That check validates the stored device token through RenbeToApiService, falls back to an
 * offline grace period when the network fails, and asks for activation otherwise. A successful
 * check starts polling usage data every 30 seconds. OpenWindow keeps a name-keyed registry of
 * secondary windows so a feature window is re-activated rather than duplicated, and closing the
 * main window asks for confirmation while such windows are visible, then shuts down the whole
 * application.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using NortaLio.Models;
using NortaLio.Services.Interfaces;
using NortaLio.Views;

using EvraTia.Shared.Library.Services;

using NortaLio.Services;

using Microsoft.Extensions.DependencyInjection;

namespace NortaLio;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Created, and replaced if already present, by StartUsageRefreshTimer after a successful
    /// access check. Stopped in MainWindow_Closing. Stays null when access is never granted, hence
    /// the null-conditional calls.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _usageRefreshTimer;
    /// <summary>
    /// Becomes true once a close has been confirmed and Application.Shutdown is about to run. Any
    /// later Closing call then returns at once, without asking the confirmation question again.
    /// </summary>
    private bool _isShuttingDown;
    /// <summary>
    /// Registry of open secondary windows, keyed by feature name, or by name plus tax number for
    /// company-data windows. Entries are removed by each window's Closed handler. Entries whose
    /// window is no longer loaded are pruned lazily by OpenWindow and HasOpenSecondaryWindows. The
    /// Excel import dialog is never registered here.
    /// </summary>
    private Dictionary<string, Window> _openWindows = new Dictionary<string, Window>();
    /// <summary>
    /// Starts as an empty statistics object so status-bar bindings have something to show before a
    /// company is opened or the first load finishes.
    /// </summary>
    private DatabaseStatistics _databaseStatistics = new DatabaseStatistics();

    /// <summary>
    /// The full tile catalogue in the user's chosen order. Its positions, not the tiles' Order
    /// values, are what SaveDashboardSettings persists and what LoadDashboardSettings and the
    /// customization dialog rearrange with Move.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DashboardTileDefinition> DashboardTiles { get; } = new System.Collections.ObjectModel.ObservableCollection<DashboardTileDefinition>();
    /// <summary>
    /// Filtered view of DashboardTiles holding only tiles flagged visible, in catalogue order. It
    /// is only ever rebuilt wholesale by RefreshVisibleDashboardTiles after visibility or order
    /// changes.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DashboardTileDefinition> VisibleDashboardTiles { get; } = new System.Collections.ObjectModel.ObservableCollection<DashboardTileDefinition>();

    /// <summary>Parancs egy ablak név szerinti megnyitásához</summary>
    public System.Windows.Input.ICommand OpenWindowCommand { get; }
    /// <summary>Parancs a legutóbb megnyitott cég megnyitásához</summary>
    public System.Windows.Input.ICommand OpenLastCompanyCommand { get; }
    /// <summary>Parancs a legutóbb megnyitott cég mappájának megnyitásához</summary>
    public System.Windows.Input.ICommand OpenLastCompanyFolderCommand { get; }

    /// <summary>Alkalmazás beállítások (singleton)</summary>
    public AppSettings AppSettings => AppSettings.Instance;

    /// <summary>Aktuális alkalmazás verzió a felhasználói felületen megjelenítve</summary>
    public string ApplicationVersionText { get; } = "Business Data Wizard v" + GetApplicationVersion();
    /// <summary>
    /// Replaced as a whole object rather than field by field, so one PropertyChanged refreshes
    /// every bound counter. Assignments come from the UI thread via Dispatcher.Invoke in
    /// LoadDatabaseStatistics, and from OnAppSettingsPropertyChanged.
    /// </summary>
    public DatabaseStatistics DatabaseStatistics
    {
        get => _databaseStatistics;
        set
        {
            _databaseStatistics = value;
            // Raised on every assignment, even when the same instance is assigned again.
            OnPropertyChanged(nameof(DatabaseStatistics));
        }
    }

    /// <summary>
    /// Null until LoadCegjelzoUsageAsync gets a successful response. A failed or skipped refresh
    /// leaves the previous value in place, so the status bar can show data from an earlier poll.
    /// </summary>
    private CegjelzoUsageData? _cegjelzoUsage;
    /// <summary>Cégjelző API kredit-felhasználás az aktuális hónapra (statusbár megjelenítése)</summary>
    public CegjelzoUsageData? CegjelzoUsage
    {
        get => _cegjelzoUsage;
        set { _cegjelzoUsage = value; OnPropertyChanged(nameof(CegjelzoUsage)); }
    }

    /// <summary>
    /// Follows the same rules as the Cegjelzo usage field: null until the first successful
    /// response, and never cleared by a failed refresh.
    /// </summary>
    private OpenAiUsageData? _openAiUsage;
    /// <summary>OpenAI-alapú AI Assistant token-felhasználása az aktuális hónapra (statusbár megjelenítése)</summary>
    public OpenAiUsageData? OpenAiUsage
    {
        get => _openAiUsage;
        set { _openAiUsage = value; OnPropertyChanged(nameof(OpenAiUsage)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The setters in this class always pass nameof explicitly, so the CallerMemberName default
    /// only matters for callers that omit the argument.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Prefers the informational version and falls back to the assembly version, so the title
    /// reflects a version with a suffix such as "1.4.2-beta" when one is set.
    /// </summary>
    private static string GetApplicationVersion()
    {
        System.Reflection.Assembly assembly = typeof(App).Assembly;
        // Everything after the first '+' is build metadata and is dropped: "1.4.2+a1b2c3" becomes
        // "1.4.2". With no '+', the whole string is kept.
        string? informationalVersion = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            ?.Split('+')[0];
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return informationalVersion;
        }

        return assembly.GetName().Version?.ToString(3) ?? "ismeretlen";
    }

    /// <summary>
    /// The version and release notes come from AppSettings, filled in by whatever update check last
    /// found a newer release. The update itself only starts if the user confirms the notes dialog.
    /// </summary>
    private async void UpdateNotificationButton_Click(object sender, RoutedEventArgs e)
    {
        AppSettings settings = AppSettings.Instance;
        var notesWindow = new Views.UpdateReleaseNotesWindow(settings.AvailableUpdateVersion, settings.AvailableUpdateNotesMarkdown)
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool, so only an explicit true starts the update.
        // Cancelling or closing the dialog returns false or null and does nothing.
        if (notesWindow.ShowDialog() == true)
        {
            await App.Current.CheckForVelopackUpdatesAsync(userInitiated: true);
        }
    }

    /// <summary>
    /// Konstruktor inicializálással
    /// </summary>
    public MainWindow()
    {
        // Must run first so that XAML-named elements and event handlers such as the Closing hook
        // exist before any other setup touches the window.
        InitializeComponent();

        // Initialize Dashboard Tiles Collections
        InitializeDashboardTiles();
        // Needs the catalogue that InitializeDashboardTiles just built, because it only adjusts
        // the visibility and position of tiles already in DashboardTiles.
        LoadDashboardSettings();

        // Inicializálás - parancsok létrehozása
        OpenWindowCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(OpenWindow);
        // The command properties are get-only and raise no change notification. They are therefore
        // created before DataContext is set, so bindings resolve to real commands on first
        // evaluation.
        OpenLastCompanyCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(OpenLastCompany);
        // Opens the parent folder of LastOpenedCompanyPath in the file explorer.
        OpenLastCompanyFolderCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(OpenLastCompanyFolder);

        // The window is its own view model. Bindings read DashboardTiles, the usage properties,
        // AppSettings and the commands directly from this instance.
        DataContext = this;

        // Feliratkozás AppSettings változásaira, hogy az adatbázis statisztikákat frissítsük
        AppSettings.Instance.PropertyChanged += OnAppSettingsPropertyChanged;

        // Gyorsbillentyűk beállítása
        RegisterKeyBindings();

        // Betöltés után inicializáljuk az adatbázist
        this.Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Ablak betöltése után hívódik meg - inicializálja az adatbázist
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Ha van nyitott cég, frissítjük a statisztikákat
        if (AppSettings.Instance.HasOpenCompany)
        {
            // A company may already be open at startup, for example one restored by AppSettings.
            // The statistics and the exchange-rate sync are then started here, because the
            // HasOpenCompany change handler would not fire for it.
            LoadDatabaseStatistics();
            // The returned task is not awaited, so Loaded returns at once while the sync runs.
            StartMnbBackgroundSyncAsync();
        }

        // Queued on the dispatcher so the access check runs after the Loaded handler returns. Any
        // modal activation dialog then appears over an already displayed main window.
        this.Dispatcher.BeginInvoke(async () => await InitializeAccessAsync());
    }

    /// <summary>
    /// Decides whether the program may be used. With a stored device token, the device is validated
    /// online. If the token is rejected, it is cleared and new activation is requested. On a
    /// network-type failure, offline mode is tried and the window closes if that is refused. With
    /// no token at all, the activation dialog is shown straight away.
    /// </summary>
    private async Task InitializeAccessAsync()
    {
        var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
        // Settings are read from the settings file here and passed down, so validation updates and
        // saves this same object.
        var settings = SettingsFileService.LoadSettings();

        if (!string.IsNullOrEmpty(settings.RenbeToDeviceToken))
        {
            // The token is handed to the API service before validation so the validate call is
            // made on behalf of this stored device.
            apiService.LoadDeviceToken(settings.RenbeToDeviceToken);

            try
            {
                bool validated = await TryValidateStoredDeviceAsync(apiService, settings);
                // A successful validation has already saved settings, set the access flags and
                // started usage polling, so nothing more is needed here.
                if (validated) return;

                // A definite negative answer from the server (no data, inactive device or failed
                // entitlement) wipes the stored activation. After saving, the next start goes
                // straight to the activation dialog instead of retrying the old token.
                ClearStoredDeviceActivation(settings);
                SettingsFileService.SaveSettings(settings);
                // The prefilled Hungarian message tells the user that the stored activation is no
                // longer valid. If the user cancels the dialog, ShowDeviceActivationWindow closes
                // the main window.
                ShowDeviceActivationWindow("A tárolt eszközaktiválás már nem érvényes. Kérjük, adjon meg új aktiváló kódot.");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException)
            {
                // Only these exception types count as "server unreachable". Any other exception
                // from validation is not caught here and leaves this method.
                if (TryActivateOfflineMode())
                    return;

                // Closing the main window runs MainWindow_Closing, which calls
                // Application.Shutdown and ends the program.
                Close();
            }
        }
        else
        {
            // No token means this device was never activated, or its activation was cleared, so
            // activation is required before use.
            ShowDeviceActivationWindow();
        }
    }

    /// <summary>
    /// Validates this machine's hardware ID through the API. It returns false unless the response
    /// has data, the device is active and the entitlement is OK. On success it copies the licence
    /// details into settings, saves them, and switches the app into online, fully licensed mode.
    /// </summary>
    private async Task<bool> TryValidateStoredDeviceAsync(EvraTia.Shared.Library.Services.RenbeToApiService apiService, UserSettings settings)
    {
        // The hardware ID is computed fresh on each call rather than stored, so the server sees
        // this machine's current identity.
        string hwid = EvraTia.Shared.Library.Services.HardwareIdService.GenerateHardwareId();

        var result = await apiService.ValidateDeviceAsync(hwid);
        var data = result?.Data;

        if (data == null || !data.Active || !data.EntitlementOk)
            return false;

        // Fallback chain: the server's licence key, else the key assigned earlier, else the plain
        // LicenseKey setting. A null from the server therefore never erases a known key.
        settings.RenbeToAssignedLicenseKey = data.LicenseKey ?? settings.RenbeToAssignedLicenseKey ?? settings.LicenseKey;
        settings.RenbeToLicenseType = data.LicenseType;
        settings.RenbeToValidUntil = data.ValidUntil;
        // When the server gives no device name, the local machine name is stored instead.
        settings.RenbeToDeviceName = data.DeviceName ?? Environment.MachineName;
        // This timestamp is the anchor for the offline grace period in TryActivateOfflineMode. It
        // is written only after a fully successful validation.
        settings.LastSuccessfulServerCheckUtc = DateTime.UtcNow;
        SettingsFileService.SaveSettings(settings);

        // Clears any offline state left from an earlier start, so the status bar no longer shows a
        // countdown.
        AppSettings.Instance.HasValidAccess = true;
        AppSettings.Instance.IsOfflineMode = false;
        AppSettings.Instance.OfflineDaysRemaining = 0;
        // Loads usage once now, because the timer started next fires its first tick only after 30
        // seconds.
        LoadUsageStatisticsAsync();
        StartUsageRefreshTimer();
        return true;
    }

    /// <summary>
    /// Grants temporary access when the server cannot be reached, for up to five days counted from
    /// the last successful validation. It reloads settings from the file, so the check sees exactly
    /// what was last saved.
    /// </summary>
    private bool TryActivateOfflineMode()
    {
        var settings = SettingsFileService.LoadSettings();

        // Offline use needs both a previous successful check and a stored token. A device whose
        // activation was cleared has a null token and is refused here, even if an old check time
        // remains.
        if (!settings.LastSuccessfulServerCheckUtc.HasValue || string.IsNullOrEmpty(settings.RenbeToDeviceToken))
            return false;

        const int graceDays = 5;
        double daysSinceLastCheck = (DateTime.UtcNow - settings.LastSuccessfulServerCheckUtc.Value).TotalDays;
        // Whole elapsed days are subtracted from five. For example, 2.7 days since the last check
        // floors to 2, leaving 3 days. 4.9 days leaves 1 day. Exactly 5.0 or more leaves 0 or
        // less, which counts as expired.
        int daysRemaining = graceDays - (int)Math.Floor(daysSinceLastCheck);

        // On expiry the user is told why, and false sends InitializeAccessAsync on to close the
        // window.
        if (daysRemaining <= 0)
        {
            MessageBox.Show(
                $"Az offline türelmi időszak ({graceDays} nap) lejárt.\n\n" +
                "A program addig nem használható, amíg nem sikerül csatlakozni a RenbeTo szerverhez és ellenőrizni az eszköz jogosultságát.",
                "Kapcsolódás szükséges",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // Access is granted, but the offline flag makes both usage loaders skip their server
        // calls. No refresh timer is started in this path.
        AppSettings.Instance.HasValidAccess = true;
        AppSettings.Instance.IsOfflineMode = true;
        AppSettings.Instance.OfflineDaysRemaining = daysRemaining;
        return true;
    }

    /// <summary>
    /// Shows the modal activation dialog with this window as owner. Any result other than true,
    /// meaning cancelled or closed, closes the main window and so ends the application. On success,
    /// offline state is cleared and usage loading begins.
    /// </summary>
    private void ShowDeviceActivationWindow(string? prefilledError = null)
    {
        var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
        var win = new NortaLio.Views.DeviceActivationWindow(apiService, prefilledError)
        {
            Owner = this
        };
        // Blocks here until the user finishes the activation dialog. The dialog receives the
        // shared API service, so a token it obtains is already loaded when polling starts.
        bool? result = win.ShowDialog();

        if (result != true)
        {
            Close();
            return;
        }

        // The dialog succeeded, so the app is online. Any leftover offline countdown is reset
        // before usage data is fetched.
        AppSettings.Instance.IsOfflineMode = false;
        AppSettings.Instance.OfflineDaysRemaining = 0;
        LoadUsageStatisticsAsync();
        StartUsageRefreshTimer();
    }

    /// <summary>
    /// Resets every device activation field on the given settings object to null. It only changes
    /// memory; the caller must call SettingsFileService.SaveSettings to persist the result.
    /// LastSuccessfulServerCheckUtc and LicenseKey are left as they are.
    /// </summary>
    private static void ClearStoredDeviceActivation(UserSettings settings)
    {
        settings.RenbeToDeviceToken = null;
        settings.RenbeToTenantId = null;
        settings.RenbeToSeatId = null;
        settings.RenbeToAssignedLicenseKey = null;
        settings.RenbeToLicenseType = null;
        settings.RenbeToValidUntil = null;
        settings.RenbeToDeviceName = null;
    }

    /// <summary>
    /// Manual update check from the menu. userInitiated: true marks it as requested by the user.
    /// </summary>
    private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await App.Current.CheckForVelopackUpdatesAsync(userInitiated: true);
    }

    /// <summary>
    /// AppSettings változásainak kezelése
    /// </summary>
    private void OnAppSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the HasOpenCompany flag matters here. Changes to other AppSettings properties,
        // including OpenCompanyFilePath alone, are ignored.
        if (e.PropertyName == nameof(AppSettings.HasOpenCompany))
        {
            // The flag is read again from AppSettings rather than from the event arguments, which
            // carry only the property name.
            if (AppSettings.Instance.HasOpenCompany)
            {
                // Cég megnyitása esetén frissítjük a statisztikákat
                LoadDatabaseStatistics();

                // Indítjuk a háttérszinkronizációt, ha vannak hiányzó napok
                StartMnbBackgroundSyncAsync();
            }
            else
            {
                // Nincs nyitott cég - alaphelyzetbe állítjuk
                DatabaseStatistics = new DatabaseStatistics();
            }
        }
    }

    /// <summary>
    /// Starts the exchange-rate background sync for the open company's database. It needs both a
    /// file path and a business year; without either it returns immediately. Date bounds from
    /// settings win, and defaults are derived from the business year only when they are unset.
    /// </summary>
    private async Task StartMnbBackgroundSyncAsync()
    {
        string? dbPath = AppSettings.Instance.OpenCompanyFilePath;
        string? cegEv = AppSettings.Instance.OpenCompanyInfo?.CegEv;

        if (string.IsNullOrEmpty(dbPath) || string.IsNullOrEmpty(cegEv))
            return;

        // Each bound is chosen on its own, so a configured start date can be combined with a
        // default end date and the other way round.
        DateTime fromDate = AppSettings.Instance.MnbSyncFromDate ?? GetDefaultMnbFromDate(cegEv);
        DateTime toDate = AppSettings.Instance.MnbSyncToDate ?? GetDefaultMnbToDate(cegEv);

        // A new service instance is made for every sync start, so no state is carried between
        // company openings here.
        var mnbService = new MnbExchangeRateService();
        await mnbService.StartBackgroundSyncAsync(dbPath, fromDate, toDate);
    }

    /// <summary>
    /// Default start is 1 December of the year before the business year. For example, "2023" gives
    /// 2022-12-01. If the year does not parse as an integer, such as "2023/24", the current
    /// calendar year is used instead.
    /// </summary>
    private static DateTime GetDefaultMnbFromDate(string cegEv)
    {
        if (int.TryParse(cegEv, out int year))
            return new DateTime(year - 1, 12, 1);
        return new DateTime(DateTime.Today.Year - 1, 12, 1);
    }

    /// <summary>
    /// Default end is 31 January of the year after the business year. For example, "2023" gives
    /// 2024-01-31. Together with the start date, this covers one month on each side of the business
    /// year.
    /// </summary>
    private static DateTime GetDefaultMnbToDate(string cegEv)
    {
        if (int.TryParse(cegEv, out int year))
            return new DateTime(year + 1, 1, 31);
        return new DateTime(DateTime.Today.Year + 1, 1, 31);
    }

    /// <summary>
    /// Az adatbázis statisztikák betöltése
    /// </summary>
    private void LoadDatabaseStatistics()
    {
        // No open company file means there is nothing to count, so the current statistics are left
        // untouched.
        if (string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            return;

        // The counting queries run on a thread pool thread so the window stays responsive. The
        // task is not awaited; the result arrives later via the dispatcher.
        Task.Run(() =>
        {
            try
            {
                var stats = new DatabaseStatistics();
                // Opened read-only so the counts can be taken without write access to the company
                // database. The path is read from AppSettings when the task actually runs, not
                // when it was queued.
                using (var conn = new DuckDB.NET.Data.DuckDBConnection($"Data Source={AppSettings.Instance.OpenCompanyFilePath};access_mode=READ_ONLY;"))
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM auditxml_tetelek";
                        var result = cmd.ExecuteScalar();
                        // A NULL or DBNull result leaves the default value. A count larger than
                        // Int32.MaxValue would make Convert.ToInt32 throw, and the catch below
                        // would then replace the statistics with a fresh empty object.
                        if (result != null && result != DBNull.Value)
                            stats.TotalTransactions = Convert.ToInt32(result);
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM auditxml_bizonylatok";
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                            stats.TotalDocuments = Convert.ToInt32(result);
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM auditxml_partnerek";
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                            stats.TotalPartners = Convert.ToInt32(result);
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM auditxml_szamlaszamok";
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                            stats.TotalAccounts = Convert.ToInt32(result);
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        // Takes the latest completion time among loads whose status equals
                        // 'Sikeres'. When no such row exists, MAX returns NULL, the DBNull check
                        // skips it, and LastUpdate keeps its default.
                        cmd.CommandText = "SELECT MAX(betoltes_befejezese) FROM auditxml_betoltesek WHERE statusz = 'Sikeres'";
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                            stats.LastUpdate = Convert.ToDateTime(result);
                    }
                }

                // The property raises PropertyChanged for bound UI elements, so the assignment is
                // marshalled back to the UI thread instead of being set from the worker.
                Dispatcher.Invoke(() => DatabaseStatistics = stats);
            }
            catch
            {
                // Any failure, such as a missing table, a locked file or a bad value, resets the
                // status bar to empty statistics instead of showing partial counts.
                Dispatcher.Invoke(() => DatabaseStatistics = new DatabaseStatistics());
            }
        });
    }

    /// <summary>
    /// Runs both usage requests at the same time. Both loaders catch all exceptions themselves, so
    /// WhenAll only completes and never faults.
    /// </summary>
    private async Task LoadUsageStatisticsAsync()
    {
        await Task.WhenAll(
            LoadCegjelzoUsageAsync(),
            LoadOpenAiUsageAsync()
        );
    }

    private async Task LoadCegjelzoUsageAsync()
    {
        // In offline mode no request is made, and the last value, possibly null, stays displayed.
        if (AppSettings.Instance.IsOfflineMode) return;
        try
        {
            var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
            var response = await apiService.GetCegjelzoUsageAsync();
            // Only a response with Success == true replaces the value. A null response or a
            // failure keeps the previous figures.
            if (response?.Success == true)
                CegjelzoUsage = response.Data;
        }
        catch
        {
        }
    }

    private async Task LoadOpenAiUsageAsync()
    {
        // Same offline skip as the Cegjelzo loader, so neither usage source contacts the server
        // while offline.
        if (AppSettings.Instance.IsOfflineMode) return;
        try
        {
            var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
            var response = await apiService.GetOpenAiUsageAsync();
            if (response?.Success == true)
                OpenAiUsage = response.Data;
        }
        catch
        {
        }
    }

    /// <summary>
    /// (Re)starts periodic usage polling every 30 seconds. Stopping the previous timer first
    /// prevents two timers from polling in parallel when access is granted more than once. The
    /// DispatcherTimer raises Tick on the UI thread, so the usage setters run there.
    /// </summary>
    private void StartUsageRefreshTimer()
    {
        _usageRefreshTimer?.Stop();
        _usageRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // The handler is an async lambda, so each tick starts a refresh without waiting for the
        // previous one. Two slow refreshes can therefore overlap.
        _usageRefreshTimer.Tick += async (_, _) => await LoadUsageStatisticsAsync();
        _usageRefreshTimer.Start();
    }

    /// <summary>
    /// Dashboard csempék inicializálása
    /// </summary>
    private void InitializeDashboardTiles()
    {
        // Both collections are emptied first, so calling this again rebuilds the catalogue from
        // scratch and drops any earlier reordering or visibility changes.
        DashboardTiles.Clear();
        VisibleDashboardTiles.Clear();

        // Each tile's Key serves three purposes: it is the window name passed to OpenWindow, the
        // key saved in DashboardTileSettings, and the lookup key used when the customization
        // dialog is applied. TitleText is only what the tile shows and may differ from Key. The
        // first six tiles leave IsVisibleInDashboard at its default, and every later one sets it
        // to false.
        var initialTiles = new[]
        {
            // === ALAPFUNKCIÓK ===
            new DashboardTileDefinition {
                // Changing a Key breaks the match with OpenWindow and CreateContentForMenuItem,
                // and also orphans that tile's saved visibility and position.
                Key = "Cégek kezelése", Icon = "🏢", TitleText = "Cégek kezelése",
                DescriptionText = "Válasszon a rendszerben rögzített cégek közül, vagy hozzon létre újat az adatok kezeléséhez",
                LottieSource = "Assets/Lottie/department.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Teal500Brush,
                RequiresOpenCompany = false, Order = 1
            },
            new DashboardTileDefinition {
                Key = "AuditXML beolvasása", Icon = "📂", TitleText = "AuditXML beolvasása",
                DescriptionText = "AuditXML állomány importálása az adatbázisba feldolgozás és elemzés céljából",
                LottieSource = "Assets/Lottie/upload.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Teal700Brush,
                RequiresOpenCompany = true, Order = 2
            },
            new DashboardTileDefinition {
                Key = "AI Asszisztens", Icon = "🤖", TitleText = "AI Asszisztens",
                DescriptionText = "Kérdéseket tehet fel a könyvelési adatokkal kapcsolatban, és az AI segít megtalálni a válaszokat a rendelkezésre álló adatok alapján",
                LottieSource = "Assets/Lottie/female-customer-service-talking.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Fuchsia400Brush,
                RequiresOpenCompany = true, Order = 3
            },
            new DashboardTileDefinition {
                Key = "Általános lekérdező", Icon = "🔍", TitleText = "Általános lekérdező",
                DescriptionText = "Rugalmas szűrési lehetőségek a tranzakciók, tételek és partnerek közötti kereséshez",
                LottieSource = "Assets/Lottie/magnifier.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Purple600Brush,
                RequiresOpenCompany = true, Order = 4
            },
            new DashboardTileDefinition {
                Key = "Főkönyvi kivonat", Icon = "📒", TitleText = "Főkönyvi kivonat",
                DescriptionText = "Áttekintést ad a főkönyvi számlák egyenlegeiről és azok időszaki változásáról",
                LottieSource = "Assets/Lottie/accounting.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Green600Brush,
                RequiresOpenCompany = true, Order = 5
            },
            new DashboardTileDefinition {
                Key = "Számlaforgalom összesítő", Icon = "📊", TitleText = "Számlaforgalom összesítő",
                DescriptionText = "Áttekintést ad a számlák időszaki tartozik és követel forgalmáról, számlaosztályonként összesítve",
                LottieSource = "Assets/Lottie/invoice-euro.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Orange600Brush,
                RequiresOpenCompany = true, Order = 6
            },

            // === SPECIÁLIS FUNKCIÓK ===
            new DashboardTileDefinition {
                Key = "Excel importálás", Icon = "📥", TitleText = "Excel importálás",
                DescriptionText = "Excel munkafüzetek és táblák betöltése a nyitott cég adatbázisába további lekérdezésekhez és elemzésekhez",
                LottieSource = "Assets/Lottie/upload.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Emerald700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 7
            },
            new DashboardTileDefinition {
                Key = "NAV Online számla letöltés", Icon = "⬇️", TitleText = "NAV Online számla letöltés",
                DescriptionText = "Számlák letöltése közvetlenül a NAV Online Számla rendszeréből",
                LottieSource = "Assets/Lottie/cloud_download.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Indigo500Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 8
            },
            new DashboardTileDefinition {
                Key = "NAV Részletes számlaadatok letöltése", Icon = "📋", TitleText = "NAV Részletes számlaadatok",
                DescriptionText = "Részletes számlasorok és tételek letöltése a NAV rendszeréből",
                LottieSource = "Assets/Lottie/purchase-order.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Sky700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 9
            },
            new DashboardTileDefinition {
                Key = "AuditXML konvertálása Excel-be", Icon = "📊", TitleText = "AuditXML → Excel konverzió",
                DescriptionText = "AuditXML állomány exportálása Excel formátumba elemzés és archiválás céljából",
                LottieSource = "Assets/Lottie/arrow-curved-right.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Green700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 10
            },
            new DashboardTileDefinition {
                Key = "Excel munkalap másoló", Icon = "📋", TitleText = "Excel munkalap másoló",
                DescriptionText = "Kiválasztott munkalapok másolása egy forrás Excel fájlból több cél Excel fájlba egyszerre",
                LottieSource = "Assets/Lottie/share-network.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Rose600Brush,
                RequiresOpenCompany = false, IsVisibleInDashboard = false, Order = 11
            },
            new DashboardTileDefinition {
                Key = "Importált táblák kezelése", Icon = "🗄️", TitleText = "Importált táblák",
                DescriptionText = "Az adatbázisba Excel importálással betöltött táblák megtekintése, leírás szerkesztése, törlése és exportálása",
                LottieSource = "Assets/Lottie/order-history.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Green700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 12
            },
            new DashboardTileDefinition {
                Key = "Összesítő szintek", Icon = "🗂️", TitleText = "Összesítő szintek",
                DescriptionText = "Főkönyvi számlák összesítő szintjeinek karbantartása és szerkesztése",
                LottieSource = "Assets/Lottie/sitemap.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Violet600Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 13
            },
            new DashboardTileDefinition {
                Key = "Számla paraméterek", Icon = "⚙️", TitleText = "Számla paraméterek",
                DescriptionText = "Számlaszámok kategóriáinak és vizsgálati paramétereinek szerkesztése",
                LottieSource = "Assets/Lottie/folder-settings.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Gray800Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 14
            },
            new DashboardTileDefinition {
                Key = "Beállítások", Icon = "⚙️", TitleText = "Beállítások",
                DescriptionText = "Az alkalmazás konfigurációs beállításainak módosítása",
                LottieSource = "Assets/Lottie/gears-settings-double.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Gray700Brush,
                RequiresOpenCompany = false, IsVisibleInDashboard = false, Order = 15
            },
            new DashboardTileDefinition {
                Key = "Mentett eredmények", Icon = "💾", TitleText = "Mentett eredmények",
                DescriptionText = "A korábban elmentett lekérdezési eredmények megtekintése és kezelése",
                LottieSource = "Assets/Lottie/order-history.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Indigo600Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 16
            },
            new DashboardTileDefinition {
                Key = "Ellenszámla forgalom", Icon = "🔄", TitleText = "Ellenszámla forgalom",
                DescriptionText = "Egy kiválasztott főkönyvi számla jellemző ellenszámláinak és forgalmának áttekintése",
                LottieSource = "Assets/Lottie/hub-network.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Cyan700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 17
            },
            new DashboardTileDefinition {
                Key = "Cég adatok", Icon = "🏢", TitleText = "Cég adatok (Cégjelző)",
                DescriptionText = "A nyitott cég részletes adatainak megtekintése a Cégjelző rendszerből",
                LottieSource = "Assets/Lottie/signature.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Teal800Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 18
            },

            // === TRANZAKCIÓSZINTŰ TESZTEK (ISA 240 / ISA 530) ===
            new DashboardTileDefinition {
                Key = "Benford-analízis", Icon = "📐", TitleText = "Benford-analízis",
                DescriptionText = "Benford-törvény alapú számjegyeloszlás elemzése a könyvelési adatokon",
                LottieSource = "Assets/Lottie/education-mathematics-abacus.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Red600Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 19
            },
            new DashboardTileDefinition {
                Key = "Kerek számok vizsgálata", Icon = "🔵", TitleText = "Kerek számok vizsgálata",
                DescriptionText = "Szokatlanul nagy arányban előforduló kerek összegű tételek felderítése",
                LottieSource = "Assets/Lottie/calculator.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Sky600Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 20
            },
            new DashboardTileDefinition {
                Key = "Duplikált tételek", Icon = "🔁", TitleText = "Duplikált tételek",
                DescriptionText = "Azonos összegű és dátumú, potenciálisan kétszeres könyvelések feltárása",
                LottieSource = "Assets/Lottie/recycling.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Amber600Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 21
            },
            new DashboardTileDefinition {
                Key = "Hétvégi tételek", Icon = "🌙", TitleText = "Hétvégi / munkaidőn kívüli tételek",
                DescriptionText = "Hétvégén vagy munkaidőn kívül rögzített tételek azonosítása",
                LottieSource = "Assets/Lottie/timer-stopwatch.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Violet700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 22
            },
            new DashboardTileDefinition {
                Key = "Küszöbérték közelségi elemzés", Icon = "⚖️", TitleText = "Küszöbérték közelségi elemzés",
                DescriptionText = "Jóváhagyási összeghatárok alatti, szándékosan töredezett tételek felderítése",
                LottieSource = "Assets/Lottie/shield-security.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Emerald700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 23
            },
            new DashboardTileDefinition {
                Key = "NAV Könyvelés összehasonlítás", Icon = "🔍", TitleText = "NAV ↔ Könyvelés összehasonlítás",
                DescriptionText = "A NAV adatszolgáltatásból letöltött adatok összevetése a könyvelési adatokkal",
                LottieSource = "Assets/Lottie/hub-network.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Cyan700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 24
            },
            new DashboardTileDefinition {
                Key = "Partner-koncentráció", Icon = "📊", TitleText = "Partner-koncentráció (Pareto)",
                DescriptionText = "Hány partner adja a forgalom 80%-át? Pareto-elvű koncentráció-elemzés AuditXML és NAV adatokon",
                LottieSource = "Assets/Lottie/team-work.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Rose700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 25
            },
            new DashboardTileDefinition {
                Key = "Ellentétes előjelű könyvelések", Icon = "↔️", TitleText = "Ellentétes előjelű könyvelések",
                DescriptionText = "Az 5-ös és 8-as számlaosztály követel, illetve a 9-es számlaosztály tartozik oldalra könyvelt tételeinek ellenőrzése",
                LottieSource = "Assets/Lottie/financial-project.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Orange700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 26
            },
            new DashboardTileDefinition {
                Key = "Szokatlan időszaki kiugrások", Icon = "📈", TitleText = "Szokatlan időszaki kiugrások",
                DescriptionText = "AuditXML és NAV adatok havi forgalmi, illetve darabszám kiugrásainak összehasonlító elemzése egy közös nézetben",
                LottieSource = "Assets/Lottie/financial-project.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Fuchsia400Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 27
            },
            new DashboardTileDefinition {
                Key = "Számla-egyenleg mozgás", Icon = "📈", TitleText = "Számla-egyenleg mozgás elemzés",
                DescriptionText = "Főkönyvi számlák egyenlegének időszaki mozgása és trendje",
                LottieSource = "Assets/Lottie/financial-project.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Blue600Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 28
            },
            new DashboardTileDefinition {
                Key = "Sztornó tételek", Icon = "↩️", TitleText = "Sztornó / korrekciós tételek",
                DescriptionText = "Visszavont, helyesbített és tükrözött T/K páros könyvelések azonosítása (ISA 240)",
                LottieSource = "Assets/Lottie/recycling.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Red700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 29
            },
            new DashboardTileDefinition {
                Key = "Cutoff kockázat", Icon = "📅", TitleText = "Cutoff kockázat elemzés",
                DescriptionText = "Fordulónap körüli időbeli elhatárolási kockázatok azonosítása – tételek és könyvelési dátumok eltéréseinek vizsgálata",
                LottieSource = "Assets/Lottie/timer-stopwatch.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Teal700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 30
            },
            new DashboardTileDefinition {
                Key = "MUS mintavételezés", Icon = "🎲", TitleText = "MUS mintavételezés",
                DescriptionText = "Monetary Unit Sampling – pénzegység-alapú szisztematikus mintavételezés mentett lekérdezésekből (ISA 530)",
                LottieSource = "Assets/Lottie/shield-security.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Indigo700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 31
            },
            new DashboardTileDefinition {
                Key = "Devizás elemzés", Icon = "💱", TitleText = "Devizás tételek elemzése",
                DescriptionText = "AuditXML devizás tételek árfolyam-eltérésének vizsgálata az MNB hivatalos árfolyamokhoz képest",
                LottieSource = "Assets/Lottie/financial-project.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Blue700Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 32
            },
            new DashboardTileDefinition {
                Key = "Devizaárfolyam grafikon", Icon = "📈", TitleText = "Devizaárfolyam grafikon",
                DescriptionText = "MNB devizaárfolyamok gyertya (OHLC) grafikonon – heti vagy havi bontásban, választható devizanem és időszak",
                LottieSource = "Assets/Lottie/financial-project.json",
                HeaderBackground = EvraTia.Shared.Library.UI.Colors.Teal600Brush,
                RequiresOpenCompany = true, IsVisibleInDashboard = false, Order = 33
            }
        };

        // Sorting by Order sets the default catalogue order, which applies whenever no saved
        // layout exists.
        foreach (var tile in initialTiles.OrderBy(t => t.Order))
        {
            DashboardTiles.Add(tile);
        }

        // Fills VisibleDashboardTiles from the defaults; LoadDashboardSettings may rebuild it
        // again afterwards.
        RefreshVisibleDashboardTiles();
    }

    /// <summary>
    /// Rebuilds the visible list from scratch, keeping catalogue order. It must be called after any
    /// change to a tile's visibility or position, because the two collections are not linked.
    /// </summary>
    private void RefreshVisibleDashboardTiles()
    {
        VisibleDashboardTiles.Clear();
        foreach (var tile in DashboardTiles.Where(t => t.IsVisibleInDashboard))
        {
            VisibleDashboardTiles.Add(tile);
        }
    }

    private void LoadDashboardSettings()
    {
        // With no saved layout, the built-in defaults stay as they are.
        var settings = SettingsFileService.LoadSettings();
        if (settings.DashboardTileSettings.Count == 0)
        {
            RefreshVisibleDashboardTiles();
            return;
        }

        // Saved entries are indexed by Key for the visibility pass. Duplicate keys in the saved
        // list make ToDictionary throw ArgumentException, which is not caught here.
        var dict = settings.DashboardTileSettings.ToDictionary(s => s.Key);

        // Apply visibility
        foreach (var tile in DashboardTiles)
        {
            // Tiles missing from the saved list keep their default visibility. Saved keys that
            // match no tile are ignored.
            if (dict.TryGetValue(tile.Key, out var s))
            {
                tile.IsVisibleInDashboard = s.IsVisible;
            }
        }

        // Apply order
        var orderedKeys = settings.DashboardTileSettings.OrderBy(s => s.Order).Select(s => s.Key).ToList();
        // Moves tiles one by one into the saved order. For example, with catalogue [A,B,C] and
        // saved order [C,A]: at i=0, C moves from 2 to 0, giving [C,A,B]; at i=1, A is already at
        // 1. Tiles not in the saved list end up after the listed ones. A saved key with no tile
        // still uses up its index i.
        for (int i = 0; i < orderedKeys.Count; i++)
        {
            var tile = DashboardTiles.FirstOrDefault(t => t.Key == orderedKeys[i]);
            if (tile != null)
            {
                int currentIdx = DashboardTiles.IndexOf(tile);
                // Clamping keeps Move in range when the saved list is longer than the catalogue.
                int targetIdx = Math.Min(i, DashboardTiles.Count - 1);
                if (currentIdx != targetIdx)
                {
                    DashboardTiles.Move(currentIdx, targetIdx);
                }
            }
        }

        // Visibility and order have both changed, so the visible list is rebuilt once at the end.
        RefreshVisibleDashboardTiles();
    }

    private void SaveDashboardSettings()
    {
        // Reloads the settings file and replaces only the tile list, so other settings saved in
        // the meantime are preserved.
        var settings = SettingsFileService.LoadSettings();
        // Order is stored as the 0-based catalogue position, not the tile's Order value.
        // LoadDashboardSettings only sorts by it, so just the relative order matters.
        settings.DashboardTileSettings = DashboardTiles.Select((t, idx) => new DashboardTileSetting
        {
            Key = t.Key,
            IsVisible = t.IsVisibleInDashboard,
            Order = idx
        }).ToList();

        SettingsFileService.SaveSettings(settings);
    }

    /// <summary>
    /// The dialog receives the live tile collection. Its results are copied back only when it
    /// returns true. Cancelling leaves the dashboard and the saved settings unchanged.
    /// </summary>
    private void CustomizeDashboard_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Views.DashboardCustomizationDialog(DashboardTiles)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            // Apply changes from dialog
            var dialogItems = dialog.Items.ToList();
            // Applies visibility and position together, with the same sequential Move approach
            // used by LoadDashboardSettings. After step i, the first i+1 matched tiles are in the
            // dialog's order.
            for (int i = 0; i < dialogItems.Count; i++)
            {
                var item = dialogItems[i];
                // Dialog items whose key matches no tile are skipped, but their index still counts
                // toward the target positions.
                var actualTile = DashboardTiles.FirstOrDefault(t => t.Key == item.Key);
                if (actualTile != null)
                {
                    actualTile.IsVisibleInDashboard = item.IsVisible;
                    int currentIdx = DashboardTiles.IndexOf(actualTile);
                    if (currentIdx != i)
                    {
                        DashboardTiles.Move(currentIdx, i);
                    }
                }
            }

            RefreshVisibleDashboardTiles();
            // Persisted right away, so the new layout survives a restart even if the app later
            // closes abnormally.
            SaveDashboardSettings();
        }
    }

    /// <summary>
    /// Gyorsbillentyűk regisztrálása (globális billentyűkezelés)
    /// </summary>
    private void RegisterKeyBindings()
    {
        // Ctrl+O - Cégek kezelése
        var keyBindingO = new KeyBinding(
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenWindow("Cégek kezelése")),
            System.Windows.Input.Key.O,
            System.Windows.Input.ModifierKeys.Control);
        // Bindings added to the window's InputBindings fire only while keyboard focus is inside
        // this window. Secondary windows do not receive these shortcuts. Each binding routes
        // through OpenWindow with the same names the tiles use.
        this.InputBindings.Add(keyBindingO);

        // Ctrl+I - AuditXML beolvasása
        var keyBindingI = new KeyBinding(
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenWindow("AuditXML beolvasása")),
            System.Windows.Input.Key.I,
            System.Windows.Input.ModifierKeys.Control);
        this.InputBindings.Add(keyBindingI);

        // Ctrl+F - Általános lekérdező
        var keyBindingF = new KeyBinding(
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenWindow("Általános lekérdező")),
            System.Windows.Input.Key.F,
            System.Windows.Input.ModifierKeys.Control);
        this.InputBindings.Add(keyBindingF);

        // Ctrl+M - Mentett eredmények
        var keyBindingM = new KeyBinding(
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenWindow("Mentett eredmények")),
            System.Windows.Input.Key.M,
            System.Windows.Input.ModifierKeys.Control);
        this.InputBindings.Add(keyBindingM);

        // F1 - Dokumentáció
        var keyBindingF1 = new KeyBinding(
            new CommunityToolkit.Mvvm.Input.RelayCommand(OpenDocumentation),
            System.Windows.Input.Key.F1,
            System.Windows.Input.ModifierKeys.None);
        // F1 has no modifier, so it fires on a bare key press anywhere in the main window.
        this.InputBindings.Add(keyBindingF1);
    }

    private void OpenDocumentationMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenDocumentation();
    }

    /// <summary>
    /// Shared by the F1 shortcut and the menu item, so both open help the same way through
    /// DocumentationHelper.
    /// </summary>
    private void OpenDocumentation()
    {
        Helpers.DocumentationHelper.Open();
    }

    /// <summary>
    /// Menu items carry the window name in their Tag. The "Kilépés" tag closes the main window,
    /// which goes through the Closing confirmation. Items without a string Tag do nothing here.
    /// </summary>
    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Ha MenuItem, akkor kezeljük a Tag-et
        if (sender is MenuItem menuItem && menuItem.Tag is string windowName)
        {
            if (windowName == "Kilépés")
            {
                this.Close();
            }
            else
            {
                OpenWindow(windowName);
            }
        }
    }

    /// <summary>
    /// Reports whether any registered secondary window is still visible. Entries for unloaded
    /// windows are pruned first. The ToList copy lets keys be removed without modifying the
    /// dictionary while it is being enumerated.
    /// </summary>
    private bool HasOpenSecondaryWindows()
    {
        // Remove stale registry entries first.
        foreach (string key in _openWindows
            .Where(entry => !entry.Value.IsLoaded)
            .Select(entry => entry.Key)
            .ToList())
        {
            _openWindows.Remove(key);
        }

        // Only visibility counts, so a registered window that is loaded but hidden does not
        // trigger the exit confirmation.
        return _openWindows.Values.Any(window => window.IsVisible);
    }

    /// <summary>
    /// Megnyit egy ablakot a név alapján (Tag-en keresztül is használható)
    /// </summary>
    public void OpenWindow(string windowName)
    {
        // Null or empty names are ignored, so a command bound without a parameter does nothing.
        if (string.IsNullOrEmpty(windowName))
            return;

        // Special handling for Excel Importer (Dialog/Singleton window)
        if (windowName == "Excel importálás")
        {
            // The Excel import always needs an open company. Because this branch is checked first,
            // the Excel import never reaches the registry or CreateContentForMenuItem.
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A read-write connection string to the open company file, unlike the read-only one
            // used for statistics.
            var connectionString = $"Data Source={AppSettings.Instance.OpenCompanyFilePath};";
            var excelImportView = new ExcelImportView(connectionString) { Owner = this };
            // Modal and unregistered, so each request creates a fresh import window, and the main
            // window is blocked until it closes.
            excelImportView.ShowDialog();
            return;
        }

        // Általános lekérdező ablak speciális kezelése DuckDB connection stringtel
        if (windowName == "Általános lekérdező")
        {
            // Reuse rule shared by the registered windows: a loaded window is restored if
            // minimized and brought to front, and a window that is no longer loaded has its stale
            // entry removed before a new one is made. The reuse check comes before the company
            // check, so an existing query window is re-activated even after the company has been
            // closed.
            if (_openWindows.TryGetValue(windowName, out var existingQueryWindow))
            {
                if (existingQueryWindow.IsLoaded)
                {
                    if (existingQueryWindow.WindowState == WindowState.Minimized)
                        existingQueryWindow.WindowState = WindowState.Normal;
                    existingQueryWindow.Activate();
                    return;
                }

                _openWindows.Remove(windowName);
            }

            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var connectionString = $"Data Source={AppSettings.Instance.OpenCompanyFilePath};";
            // The query window gets its own connection string built from the current file path, so
            // it keeps pointing at the company that was open when it was created.
            var queryWindow = new QueryBuilderWindowView(connectionString);
            // Unregisters on close, so the next request builds a new window instead of finding a
            // closed one.
            queryWindow.Closed += (s, e) =>
            {
                if (_openWindows.ContainsKey(windowName))
                    _openWindows.Remove(windowName);
            };
            // Registered before Show, so a request made while the window is appearing finds it and
            // re-activates it.
            _openWindows[windowName] = queryWindow;
            queryWindow.Show();
            // Activate brings the new query window in front of the main window straight away.
            queryWindow.Activate();
        }
        // Mentett eredmények ablak speciális kezelése
        else if (windowName == "Mentett eredmények")
        {
            if (_openWindows.TryGetValue(windowName, out var existingSavedWindow))
            {
                if (existingSavedWindow.IsLoaded)
                {
                    if (existingSavedWindow.WindowState == WindowState.Minimized)
                        existingSavedWindow.WindowState = WindowState.Normal;
                    existingSavedWindow.Activate();
                    return;
                }

                _openWindows.Remove(windowName);
            }

            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // This view takes the database file path rather than a connection string.
            var manager = new SavedQueryResultsManagerView(AppSettings.Instance.OpenCompanyFilePath);
            manager.Closed += (s, e) =>
            {
                if (_openWindows.ContainsKey(windowName))
                    _openWindows.Remove(windowName);
            };
            _openWindows[windowName] = manager;
            manager.Show();
        }
        // Cég adatok ablak speciális kezelése - minden céghez külön ablak
        else if (windowName == "Cég adatok")
        {
            // Company data additionally needs OpenCompanyInfo, because the window is keyed by and
            // opened for the company's tax number.
            if (!AppSettings.Instance.HasOpenCompany
                || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath)
                || AppSettings.Instance.OpenCompanyInfo == null)
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string adoszam = AppSettings.Instance.OpenCompanyInfo.Adoszam;
            if (string.IsNullOrWhiteSpace(adoszam))
            {
                MessageBox.Show(
                    "A nyitott céghez nincs adószám beállítva!\n\nKérjük adja meg a cég adószámát a cég adatainak szerkesztésénél.",
                    "Hiányzó adószám",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // One window per tax number. For example, a company with tax number 12345678 registers
            // under "Cég adatok_12345678", so windows for different companies can be open side by
            // side while a repeated request for the same company re-activates its window.
            string uniqueKey = $"{windowName}_{adoszam}";
            if (_openWindows.TryGetValue(uniqueKey, out var existingCompanyWindow))
            {
                if (existingCompanyWindow.IsLoaded)
                {
                    if (existingCompanyWindow.WindowState == WindowState.Minimized)
                        existingCompanyWindow.WindowState = WindowState.Normal;
                    existingCompanyWindow.Activate();
                    return;
                }

                _openWindows.Remove(uniqueKey);
            }

            // The window receives only the tax number, not the database path.
            var companyWindow = new Views.CompanyInfoWindow(adoszam);
            companyWindow.Closed += (s, e) =>
            {
                if (_openWindows.ContainsKey(uniqueKey))
                    _openWindows.Remove(uniqueKey);
            };
            _openWindows[uniqueKey] = companyWindow;
            companyWindow.Show();
        }
        else
        {
            // Ha az ablak már nyitva van és betöltve, aktiváljuk
            if (_openWindows.TryGetValue(windowName, out var existingWindow))
            {
                // Same reuse rule as above for generic feature windows hosted in
                // ViewContainerWindow.
                if (existingWindow.IsLoaded)
                {
                    if (existingWindow.WindowState == WindowState.Minimized)
                        existingWindow.WindowState = WindowState.Normal;
                    existingWindow.Activate();
                    return;
                }

                _openWindows.Remove(windowName);
            }

            // Csak az adott menüpont tartalmát jelenítjük meg
            UIElement? content = CreateContentForMenuItem(windowName);

            // Null means a precondition failed and CreateContentForMenuItem has already shown a
            // message, so no window is created or registered. Unknown names never give null; they
            // get placeholder content.
            if (content == null)
                return;

            var viewWindow = new ViewContainerWindow();
            // The window name doubles as the container's title and identifies the hosted view.
            viewWindow.SetContent(content, windowName);

            viewWindow.Closed += (s, e) =>
            {
                if (_openWindows.ContainsKey(windowName))
                    _openWindows.Remove(windowName);
            };

            // Registered before showing. For the two modal windows, the entry therefore exists
            // while ShowDialog blocks and is removed by the Closed handler when the dialog ends.
            _openWindows[windowName] = viewWindow;

            // Dialog stílusú ablakok: ablakok azonnal megjelennek (Cégek kezelése és AuditXML beolvasása)
            if (windowName == "Cégek kezelése" || windowName == "AuditXML beolvasása")
            {
                // Only these two windows get this window as Owner and open modally, so the main
                // window is blocked while companies are managed or an AuditXML import runs.
                viewWindow.Owner = this;
                viewWindow.ShowDialog();
            }
            else
            {
                // Every other feature opens modeless and unowned, so several feature windows can
                // be used alongside the main window.
                viewWindow.Show();
            }
        }
    }

    /// <summary>
    /// Létrehozza a megjelenítendő tartalmat a kiválasztott menüponthoz
    /// </summary>
    private UIElement? CreateContentForMenuItem(string menuItem)
    {
        // Maps a feature name to a new view instance, with one exact string comparison per
        // feature. Most features require an open company with a file path and return null after a
        // warning otherwise. The changelog, company management, about, support, settings and Excel
        // sheet copier views are returned without that check. Any unmatched name falls through to
        // placeholder content.
        if (menuItem == "Változásnapló")
        {
            return new ChangelogView();
        }

        if (menuItem == "Cégek kezelése")
        {
            // Company management needs no open company, because it is where a company gets opened.
            // That in turn sets HasOpenCompany and triggers statistics loading.
            return new CompanyManagementView();
        }

        if (menuItem == "AuditXML beolvasása")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Returning null after the warning tells OpenWindow to stop without creating a
                // container window.
                return null;
            }

            return new AuditXmlImportView();
        }

        if (menuItem == "NAV Online számla letöltés")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new NavInvoiceDownloadView();
        }

        if (menuItem == "NAV Részletes számlaadatok letöltése")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            // Unlike most views, this one receives the company file path in its constructor rather
            // than reading it from AppSettings itself.
            return new NavInvoiceDetailedDownloadView(AppSettings.Instance.OpenCompanyFilePath);
        }

        if (menuItem == "AuditXML konvertálása Excel-be")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new AuditXmlExportView();
        }

        if (menuItem == "Összesítő szintek")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new SummaryLevelsEditorView();
        }

        if (menuItem == "Főkönyvi kivonat")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new GeneralLedgerStatementView();
        }

        if (menuItem == "Benford-analízis")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new BenfordAnalysisView();
        }

        if (menuItem == "Kerek számok vizsgálata")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new RoundNumberAnalysisView();
        }

        if (menuItem == "Duplikált tételek")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new DuplicateEntriesView();
        }

        if (menuItem == "Hétvégi tételek")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new WeekendEntriesView();
        }

        if (menuItem == "Küszöbérték közelségi elemzés")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new ThresholdAnalysisView();
        }

        if (menuItem == "NAV Könyvelés összehasonlítás")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new NavAuditComparisonView();
        }

        if (menuItem == "Számla-egyenleg mozgás")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new BalanceMovementView();
        }

        if (menuItem == "MUS mintavételezés")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new MusSamplingView();
        }

        if (menuItem == "Partner-koncentráció")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new PartnerConcentrationView();
        }

        if (menuItem == "Szokatlan időszaki kiugrások")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new PeriodOutlierAnalysis();
        }

        if (menuItem == "Sztornó tételek")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new ReversalAnalysisView();
        }

        if (menuItem == "Ellentétes előjelű könyvelések")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new OppositeSignEntriesView();
        }

        if (menuItem == "Cutoff kockázat")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new CutoffRiskView();
        }

        if (menuItem == "Altman Z mutató")
        {
            // The Altman Z view also needs OpenCompanyInfo, whose tax number is checked next, so
            // the company-info null check is part of the first condition.
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath) || AppSettings.Instance.OpenCompanyInfo == null)
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            // The second gate gives a specific message when the company is open but has no tax
            // number.
            if (string.IsNullOrWhiteSpace(AppSettings.Instance.OpenCompanyInfo.Adoszam))
            {
                MessageBox.Show(
                    "A nyitott céghez nincs adószám megadva, ezért az Altman Z elemzés nem indítható el.",
                    "Hiányzó adószám",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new AltmanZAnalysisView();
        }

        if (menuItem == "AI Asszisztens")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new AiAssistantView();
        }

        if (menuItem == "Számlaforgalom összesítő")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new AccountTurnoverSummaryView();
        }

        if (menuItem == "ÁFA összesítő")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new NavVatSummaryView();
        }

        if (menuItem == "Számla paraméterek")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new AccountParametersEditorView();
        }

        if (menuItem == "Névjegy")
        {
            return new AboutView();
        }

        if (menuItem == "Hiba / ötlet bejelentő")
        {
            return new SupportCenterView();
        }

        if (menuItem == "DB Infó")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new DatabaseInfoView();
        }

        if (menuItem == "Ellenszámla forgalom")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new CounterAccountTurnoverView();
        }

        if (menuItem == "Vevő / szállító forgalom")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new CustomerSupplierTurnoverView();
        }

        if (menuItem == "Beállítások")
        {
            return new SettingsView();
        }

        if (menuItem == "Excel munkalap másoló")
        {
            return new ExcelSheetCopierView();
        }

        if (menuItem == "Importált táblák kezelése")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menűpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            // Built the same way as for the Excel import, as a plain Data Source string for the
            // open company file.
            var connectionString = $"Data Source={AppSettings.Instance.OpenCompanyFilePath};";
            return new ImportedTablesManagerView(connectionString);
        }

        if (menuItem == "Devizás elemzés")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new FxAnalysisView();
        }

        if (menuItem == "Devizaárfolyam grafikon")
        {
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new ExchangeRateChartView();
        }

        // Unknown names still produce a window, with a title and a Hungarian note that the feature
        // is not yet available. OpenWindow therefore never receives null for them.
        return CreatePlaceholderContent(menuItem, $"Ez a {menuItem} ablak tartalma. A funkciók később lesznek implementálva.");
    }

    /// <summary>
    /// Létrehoz egy placeholder tartalmat
    /// </summary>
    private UIElement CreatePlaceholderContent(string title, string message)
    {
        // Builds a simple card: a white rounded Border holding a StackPanel with a bold 24-point
        // title and a wrapped 14-point grey message. The colours are fixed RGB values rather than
        // theme resources.
        var border = new System.Windows.Controls.Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(24)
        };

        var panel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Top };

        var titleBlock = new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 62, 80)),
            Margin = new Thickness(0, 0, 0, 16)
        };

        var messageBlock = new System.Windows.Controls.TextBlock
        {
            Text = message,
            FontSize = 14,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(127, 140, 141)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };

        panel.Children.Add(titleBlock);
        panel.Children.Add(messageBlock);
        border.Child = panel;

        return border;
    }

    /// <summary>
    /// Ablak bezárása - megerősítés ha vannak nyitott ablakok
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Ha a leállítás már folyamatban van, ne kérdezzünk vissza.
        if (_isShuttingDown)
        {
            // Re-entry during shutdown: the timer is stopped again and the close goes ahead
            // without a prompt.
            _usageRefreshTimer?.Stop();
            return;
        }

        // The question is asked only while a registered secondary window is visible. With none
        // open, closing proceeds straight to shutdown.
        if (HasOpenSecondaryWindows())
        {
            var result = MessageBox.Show(
                "Vannak megnyitott ablakok. Biztosan ki szeretne lépni a programból?",
                "Kilépés megerősítése",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.No)
            {
                // Cancelling the Closing event keeps the main window and every secondary window
                // open.
                e.Cancel = true;
                return;
            }
        }

        // Set before Shutdown, so any Closing raised while the application shuts down takes the
        // early return above.
        _isShuttingDown = true;
        _usageRefreshTimer?.Stop();
        // Ends the whole application, closing any secondary windows, not just this one.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Megnyitja a legutóbb megnyitott céget
    /// </summary>
    private void OpenLastCompany()
    {
        // Reopens the company database stored in LastOpenedCompanyPath. It reads the first db_info
        // row into a DbInfo, records the access, and publishes the company through AppSettings.
        // Any exception from opening or reading is shown as an error message.
        string? lastPath = AppSettings.Instance.LastOpenedCompanyPath;
        // A missing setting and a missing file get the same error message.
        if (string.IsNullOrEmpty(lastPath) || !File.Exists(lastPath))
        {
            MessageBox.Show(
                "A legutóbb megnyitott adatbázis fájl nem található.",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        try
        {
            // Resolved from the app's service provider by interface type. If resolution yields
            // nothing, the method returns silently with no message.
            var dbService = (Application.Current as App)?.Services.GetService(typeof(IDatabaseService)) as IDatabaseService;
            if (dbService == null) return;

            using (var conn = dbService.OpenConnection(lastPath))
            {
                var info = new DbInfo();
                using (var cmd = conn.CreateCommand())
                {
                    // Only the first row is read. An empty table leaves DbInfo with its defaults,
                    // and the company is still opened. A missing column makes the indexer throw,
                    // which the catch reports.
                    cmd.CommandText = "SELECT * FROM db_info LIMIT 1";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            info.Cegnev = reader["cegnev"]?.ToString() ?? string.Empty;
                            info.Adoszam = reader["adoszam"]?.ToString() ?? string.Empty;
                            info.CegEv = reader["ceg_ev"]?.ToString() ?? string.Empty;
                            info.Verzio = reader["verzio"]?.ToString() ?? string.Empty;

                            string utolsoMegnyitasColumn = "utolso_megnyitas";
                            // The last-opened column may be NULL, in which case UtolsoMegnyitas
                            // keeps its default.
                            if (reader[utolsoMegnyitasColumn] != DBNull.Value)
                                info.UtolsoMegnyitas = reader.GetDateTime(reader.GetOrdinal(utolsoMegnyitasColumn));
                        }
                    }
                }

                // Tárolás a regiszterben és a beállításokban
                RegistryDbService.UpdateLastAccess(lastPath);
                // The info and the path are set before HasOpenCompany. The change handler for that
                // flag reads the file path and CegEv at once, to load statistics and start the
                // exchange-rate sync for this company.
                AppSettings.Instance.OpenCompanyInfo = info;
                AppSettings.Instance.OpenCompanyFilePath = lastPath;
                AppSettings.Instance.HasOpenCompany = true;

                // Cegnev is an empty string when the db_info row was missing, so the message then
                // shows empty quotes.
                MessageBox.Show($"A(z) '{info.Cegnev}' cég sikeresen megnyitva!", "Siker", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Errors from opening, querying or updating the registry all end here as a Hungarian
            // error message containing the exception text.
            MessageBox.Show($"Hiba történt a cég megnyitása során:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Megnyitja a legutóbb megnyitott céget tartalmazó mappát
    /// </summary>
    private void OpenLastCompanyFolder()
    {
        // Nothing happens without a stored path; unlike OpenLastCompany, no message is shown.
        string? lastPath = AppSettings.Instance.LastOpenedCompanyPath;
        if (string.IsNullOrEmpty(lastPath)) return;

        // Only the folder must exist. The database file itself is not checked, so the folder opens
        // even if the file has been deleted.
        string? folder = Path.GetDirectoryName(lastPath);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            // Starts explorer.exe with the folder path as its argument, which opens a new file
            // explorer window on that folder.
            System.Diagnostics.Process.Start("explorer.exe", folder);
        }
        else
        {
            MessageBox.Show(
                "A mappa nem található.",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

}
