/*
 * Hosts the Altman Z analysis screen. The constructor takes the view model and the usage banner's
 * API service from the app's service container. The first Loaded event runs the view model's data
 * load, and the buttons close the host window or open the help page.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using EvraTia.Shared.Library.Services;

namespace NortaLio.Views;

public partial class AltmanZAnalysisView : UserControl, NortaLio.Helpers.IContextHelpProvider
{
    public string DocumentationPath => "elemzesek/altman_z_analysis/";
    public AltmanZAnalysisView()
    {
        InitializeComponent();

        var viewModel = App.Current.Services.GetRequiredService<AltmanZAnalysisViewModel>();
        DataContext = viewModel;

        UsageBanner.ApiService = App.Current.Services.GetRequiredService<RenbeToApiService>();

        // Loading waits for Loaded instead of running in the constructor. WPF can raise Loaded
        // again when the control rejoins the visual tree, which reruns the load.
        this.Loaded += async (s, e) =>
        {
            if (DataContext is AltmanZAnalysisViewModel vm)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        };
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        window?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(this.DocumentationPath);
    }
}
