/*
 * Displays a cutoff-risk view model supplied by the caller and gives its usage banner the API
 * service from the service container.
 */
using System.Windows;
using EvraTia.Shared.Library.Services;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.Views;

public partial class CutoffRiskAiWindow : Window
{
    public CutoffRiskAiWindow(CutoffRiskViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        UsageBanner.ApiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
