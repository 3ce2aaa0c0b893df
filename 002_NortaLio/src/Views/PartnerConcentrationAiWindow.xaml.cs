/*
 * Window for AI partner-concentration output that binds to the view model it is given and hands
 * its usage banner the API service resolved from the container.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using EvraTia.Shared.Library.Services;
using NortaLio.ViewModels;

namespace NortaLio.Views;

public partial class PartnerConcentrationAiWindow : Window
{
    public PartnerConcentrationAiWindow(PartnerConcentrationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        UsageBanner.ApiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
