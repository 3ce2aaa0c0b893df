/*
 * Sets up the application: the constructor builds the service container, and startup runs the
 * Velopack hook, shows the splash and starts a background update check. The update check writes
 * its findings into AppSettings.Instance, where other code can read them. When started by the
 * user, it also asks whether to download, install and restart.
 */
using System.Windows;
using EvraTia.Shared.Library.Services;
using Microsoft.Extensions.DependencyInjection;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.Services.Interfaces;
using NortaLio.ViewModels;

namespace NortaLio;

/// <summary>
/// The application and its service container.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Hides the base property with a typed cast, so callers can reach Services without casting.
    /// </summary>
    public static new App Current => (App)Application.Current;

    public IServiceProvider Services { get; }

    /// <summary>Where the updates are published; NORTALIO_UPDATE_URL points elsewhere.</summary>
    private static readonly string UpdateUrl =
        Environment.GetEnvironmentVariable("NORTALIO_UPDATE_URL") ?? "https://updates.vendor.example/nortalio/";

    public App()
    {
        // Built in the constructor, before OnStartup, so the container already exists when the
        // first window is created.
        Services = ConfigureServices();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs Velopack's startup handling before the base startup code or any window.
        Velopack.VelopackApp.Build().Run();
        base.OnStartup(e);
        // The splash is the first window, so WPF takes it for the main window; the real one
        // takes its place when it loads, as dialogs use Application.Current.MainWindow as owner.
        EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => MainWindow = (Window)sender));
        new SplashScreen().Show();
        // Not awaited. In a background run, failures are swallowed and no dialog is shown.
        _ = CheckForVelopackUpdatesAsync(userInitiated: false);
    }

    /// <summary>
    /// Asks the update source of the chosen channel for a newer version and records it in
    /// AppSettings; when the user asked, it reports the outcome and offers to install it.
    /// </summary>
    public async Task CheckForVelopackUpdatesAsync(bool userInitiated)
    {
        try
        {
            // The channel is read at each check, so a changed channel applies to the next check.
            var manager = new Velopack.UpdateManager(UpdateUrl,
                new Velopack.UpdateOptions { ExplicitChannel = AppSettings.Instance.UpdateChannel });
            // False when the program runs outside a Velopack installation; then there is nothing
            // to update.
            if (!manager.IsInstalled)
            {
                if (userInitiated)
                    Dialog.Info("A program nem a telepítővel lett telepítve, így frissítés nem alkalmazható.", "Frissítés");
                return;
            }

            var update = await manager.CheckForUpdatesAsync();
            // Also written in background runs; with no update, the version and notes are reset to
            // empty strings.
            AppSettings.Instance.IsUpdateAvailable = update != null;
            AppSettings.Instance.AvailableUpdateVersion = update?.TargetFullRelease.Version.ToString() ?? string.Empty;
            AppSettings.Instance.AvailableUpdateNotesMarkdown = update?.TargetFullRelease.NotesMarkdown ?? string.Empty;
            // A background check ends here; only a user request goes on to dialogs and installing.
            if (!userInitiated)
                return;
            if (update == null)
            {
                Dialog.Info("A program naprakész, nincs elérhető frissítés.", "Frissítés");
                return;
            }
            if (!Dialog.Confirm($"Elérhető az új verzió: {update.TargetFullRelease.Version}. Letölti és telepíti most? A program újraindul.", "Frissítés"))
                return;
            await manager.DownloadUpdatesAsync(update);
            // Applies the downloaded update and restarts, so code after this line should not be
            // relied on.
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            // Errors from a background check are dropped silently.
            if (userInitiated)
                Dialog.Error($"A frissítés ellenőrzése nem sikerült:\n\n{ex.Message}", "Frissítés");
        }
    }

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        // Singletons are shared by every view model that asks for them, while transient
        // registrations give a new instance on each resolve.
        services.AddSingleton<IDatabaseService, DuckDbDatabaseService>();
        // A single client instance means a device token loaded once is seen by every consumer.
        services.AddSingleton(new RenbeToApiService(Environment.GetEnvironmentVariable("NORTALIO_RENBETO_URL") ?? "https://renbeto.vendor.example/"));
        services.AddTransient<DatabaseInfoService>();
        services.AddTransient<CompanyManagementViewModel>();
        services.AddTransient<SupportCenterViewModel>();
        services.AddTransient<AltmanZAnalysisViewModel>();
        services.AddTransient<GeneralLedgerStatementViewModel>();
        services.AddSingleton<ChangelogService>();
        services.AddTransient<NortaLio.ViewModels.ChangelogViewModel>();
        services.AddTransient<BalanceMovementViewModel>();
        services.AddTransient<BenfordAnalysisViewModel>();
        services.AddTransient<CounterAccountTurnoverViewModel>();
        services.AddTransient<CustomerSupplierTurnoverViewModel>();
        services.AddTransient<DatabaseInfoViewModel>();
        services.AddTransient<DuplicateEntriesViewModel>();
        services.AddTransient<FxAnalysisViewModel>();
        services.AddTransient<MusSamplingViewModel>();
        services.AddTransient<NavAuditComparisonViewModel>();
        services.AddTransient<OppositeSignEntriesViewModel>();
        services.AddTransient<RoundNumberAnalysisViewModel>();
        services.AddTransient<ThresholdAnalysisViewModel>();
        services.AddTransient<WeekendEntriesViewModel>();
        // The outlier services are shared singletons, while PeriodOutlierAnalysisModel below is
        // transient.
        services.AddSingleton<AuditXmlPeriodOutlierAnalysisService>();
        services.AddSingleton<NavPeriodOutlierAnalysisService>();
        services.AddTransient<PeriodOutlierAnalysisModel>();
        services.AddTransient<CutoffRiskViewModel>();
        services.AddTransient<PartnerConcentrationViewModel>();
        services.AddTransient<ReversalAnalysisViewModel>();
        services.AddTransient<NavVatSummaryService>();
        services.AddTransient<NavVatSummaryViewModel>();
        return services.BuildServiceProvider();
    }
}
