using System.Windows;
using EvraTia.Shared.Library.Services;
using Microsoft.Extensions.DependencyInjection;
using NortaLio.Services;
using NortaLio.Services.Interfaces;
using NortaLio.ViewModels;

namespace NortaLio;

/// <summary>
/// The application and its service container.
/// </summary>
public partial class App : Application
{
    public static new App Current => (App)Application.Current;

    public IServiceProvider Services { get; }

    public App()
    {
        Services = ConfigureServices();
    }

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IDatabaseService, DuckDbDatabaseService>();
        services.AddSingleton(new RenbeToApiService(Environment.GetEnvironmentVariable("NORTALIO_RENBETO_URL") ?? "https://renbeto.vendor.example/"));
        services.AddTransient<DatabaseInfoService>();
        services.AddTransient<SupportCenterViewModel>();
        services.AddTransient<AltmanZAnalysisViewModel>();
        services.AddSingleton<ChangelogService>();
        services.AddTransient<NortaLio.ViewModels.ChangelogViewModel>();
        services.AddTransient<NavAuditComparisonViewModel>();
        services.AddTransient<NavVatSummaryService>();
        services.AddTransient<NavVatSummaryViewModel>();
        return services.BuildServiceProvider();
    }
}
