/*
 * Shows the changelog. The constructor takes a ChangelogViewModel from the application's service
 * container as the DataContext and runs its load command whenever the control is loaded. The close
 * button shuts the window that hosts the control.
 */
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace NortaLio.Views
{
    /// <summary>
    /// Changelog nézet
    /// </summary>
    public partial class ChangelogView : UserControl
    {
        public ChangelogView()
        {
            InitializeComponent();
            
            // ViewModel beállítása
            DataContext = App.Current.Services.GetRequiredService<ChangelogViewModel>();
            
            // Adatok betöltése amikor a nézet megjelenik
            Loaded += async (s, e) =>
            {
                // Loaded can fire again when the control is put back into a visual tree, so the
                // changelog is loaded again each time.
                if (DataContext is ChangelogViewModel vm)
                {
                    await vm.LoadCommand.ExecuteAsync(null);
                }
            };
        }

        /// <summary>
        /// Bezárás gomb kezelése
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control has no hosting window, and the
            // null-conditional call then does nothing.
            var window = Window.GetWindow(this);
            window?.Close();
        }
    }
}
