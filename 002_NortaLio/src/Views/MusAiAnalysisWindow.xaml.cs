using System.Windows;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.Views;

/// <summary>
/// MUS AI-elemzés ablaka. A TokenUsageBanner az ApiService-t a
/// DI-konténerből kapja.
/// </summary>
public partial class MusAiAnalysisWindow : Window
{
    public MusAiAnalysisWindow(MusSamplingViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Resolved from the app-wide container at construction, so the service must be registered
        // before this window opens or GetRequiredService throws.
        UsageBanner.ApiService = App.Current.Services
            .GetRequiredService<EvraTia.Shared.Library.Services.RenbeToApiService>();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
