/*
 * Code-behind for a modal activation dialog that builds its own view model around the supplied API
 * service and can open already showing an error. The activate button and pressing Enter in an
 * input both run the same activation call. The dialog closes with a true result only when the view
 * model reports success. A converter supplies the activate button's caption from a boolean busy
 * flag.
 */
using NortaLio.ViewModels;
using EvraTia.Shared.Library.Services;
using System.Windows;
using System.Diagnostics;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media.Animation;
using System.Text.Json;

namespace NortaLio.Views
{
    public partial class DeviceActivationWindow : Window
    {
        public DeviceActivationViewModel ViewModel { get; }

        public DeviceActivationWindow(RenbeToApiService apiService, string? prefilledError = null)
        {
            InitializeComponent();
            // The view model is created here, not taken from a container, so each window gets its
            // own instance.
            ViewModel = new DeviceActivationViewModel(apiService);
            DataContext = ViewModel;

            // Ha hibaüzenettel hívják meg, azt megjelenítjük
            if (!string.IsNullOrEmpty(prefilledError))
            {
                // A null or empty message leaves both error properties untouched.
                ViewModel.HasError = true;
                ViewModel.ErrorMessage = prefilledError;
            }
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ActivateAsync();
            if (ViewModel.ActivationSucceeded)
            {
                // Setting DialogResult closes the window and makes ShowDialog return true, which
                // requires the window to have been opened with ShowDialog. On failure the window
                // stays open for another attempt.
                this.DialogResult = true;
            }
        }

        private void GetLicenseLink_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute makes the operating system open the address with its default
            // handler.
            Process.Start(new ProcessStartInfo("https://license-store.example/store") { UseShellExecute = true });
        }

        private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
        {
            // The replaced tooltip stays on the button for the rest of the window's life.
            Clipboard.SetText(ViewModel.HardwareId);
            // Vizuális visszajelzés a gombon
            ToolTipService.SetToolTip((Button)sender, "Másolva! ✓");
        }

        private async void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Other keys fall through with no effect.
            if (e.Key == Key.Enter)
            {
                await ViewModel.ActivateAsync();
                if (ViewModel.ActivationSucceeded)
                {
                    this.DialogResult = true;
                }
            }
        }
    }

    // Converter dinamikus gomb szöveghez
    [ValueConversion(typeof(bool), typeof(string))]
    public class ActivatingTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true yields the busy caption. False, null or any non-bool value yields
            // the ConverterParameter if it is a string, and otherwise the default caption.
            if (value is bool isActivating && isActivating)
            {
                return "Aktiválás...";
            }
            return parameter as string ?? "Aktiválás";
        }

        /// <summary>
        /// The binding is one-way in effect: DoNothing leaves the source value unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
