using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Extensions.DependencyInjection;

using NortaLio.ViewModels;

using EvraTia.Shared.Library.Services;
using NortaLio.Models;

namespace NortaLio.Views
{
    /// <summary>
    /// Settings Activation Tab - Licenc aktiválás kezelése
    /// </summary>
    public partial class SettingsActivationView : UserControl
    {
        public SettingsActivationView()
        {
            InitializeComponent();

            // ViewModel létrehozása
            var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
            // The view model takes the API service from the application's DI container;
            // GetRequiredService throws if the service is not registered.
            ViewModel = new DeviceActivationViewModel(apiService);

            // The control itself is the DataContext, so the XAML binds through ViewModel.* and
            // AppSettings.*.
            DataContext = this;

            // Betöltéskor frissítjük az állapotot
            Loaded += async (_, _) =>
            {
                await ViewModel.RefreshStatusAsync();
            };
        }

        public DeviceActivationViewModel ViewModel { get; }
        public NortaLio.Models.AppSettings AppSettings => NortaLio.Models.AppSettings.Instance;

        /// <summary>
        /// Frissítés gomb - újratöltjük az állapotot
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RefreshStatusAsync();
        }

        /// <summary>
        /// Licenc módosítása gomb - shared aktiválási ablak megnyitása
        /// </summary>
        private void ChangeLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
            
            var window = new DeviceActivationWindow(apiService, null) { Owner = Window.GetWindow(this) };
            var result = window.ShowDialog();
            if (result == true)
            {
                // The task is not awaited, so an exception thrown by the refresh here goes
                // unobserved.
                ViewModel.RefreshStatusAsync();
            }
        }

        /// <summary>
        /// Hardware ID másolása vágólapra
        /// </summary>
        private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
        {
            // The copy button shows a check mark after copying and keeps it until the control is
            // recreated.
            Clipboard.SetText(ViewModel.HardwareId);

            // Visszajelzés - gomb ikon változtatása
            if (sender is Button btn)
            {
                btn.Content = "✓";
            }
        }

        /// <summary>
        /// "Kérd meg a licencedet" link kattintás
        /// </summary>
        private void GetLicenseLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://portal.example") { UseShellExecute = true });
        }
    }
}
