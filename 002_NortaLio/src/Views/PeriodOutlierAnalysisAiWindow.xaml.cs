using System.Windows;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using EvraTia.Shared.Library.Services;

namespace NortaLio.Views;

/// <summary>
/// Időszaki kiugró ügyfelek AI banner + chat – külön ablak.
/// </summary>
public partial class PeriodOutlierAnalysisAiWindow : Window
{
    public PeriodOutlierAnalysisAiWindow(PeriodOutlierAnalysisModel vm)
    {
        InitializeComponent();
        // The shared view model is used as DataContext, so closing this window leaves its state in
        // place.
        DataContext = vm;
        // Throws if the service is not registered in the application's service container.
        UsageBanner.ApiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
    }

    /// <summary>Bezárás gomb – csak ablak bezárás (DataContext nem érintett).</summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
