using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using NortaLio.Services;
using NortaLio.Services.Interfaces;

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
        services.AddSingleton<ChangelogService>();
        services.AddTransient<NortaLio.ViewModels.ChangelogViewModel>();
        return services.BuildServiceProvider();
    }
}
