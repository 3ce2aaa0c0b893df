using System.Windows;
using NortaLio.ViewModels;
using EvraTia.Shared.Library.Services;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.Views
{
    /// <summary>
    /// Sztornó / korrekció elemzés AI részletező ablak – önálló, nem blokkoló.
    /// </summary>
    public partial class ReversalAnalysisAiWindow : Window
    {
        /// <summary>
        /// Shares the caller's view model instance, so the AI state shown here is the same one the
        /// main view and Word export read.
        /// </summary>
        public ReversalAnalysisAiWindow(ReversalAnalysisViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            // Token banner bekötése
            UsageBanner.ApiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
