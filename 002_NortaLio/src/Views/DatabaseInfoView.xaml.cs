/*
 * Code-behind for a user control that takes its view model from the application's service
 * container and runs the view model's initialize command once the control has loaded. Button
 * clicks open help, close the hosting window, or start an export. Each export asks for a file name
 * in a save dialog, with a default name built from the current date and time, and then passes the
 * chosen path to the view model. Wheel scrolling over the data grid is redirected to the outer
 * scroll viewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.Views
{
    /// <summary>
    /// Interaction logic for DatabaseInfoView.xaml
    /// </summary>
    public partial class DatabaseInfoView : UserControl, IContextHelpProvider
    {
        public string DocumentationPath => "sugo/db_info/";

        public DatabaseInfoView()
        {
            InitializeComponent();
            // DataContext is set before the Loaded handler can run, so the handler's type check
            // finds the view model. GetRequiredService throws if the view model type is not
            // registered.
            DataContext = App.Current.Services.GetRequiredService<DatabaseInfoViewModel>();

            // Loaded can fire again whenever the control is re-added to the visual tree, and each
            // time it reruns the initialize command.
            this.Loaded += async (_, _) =>
            {
                if (DataContext is DatabaseInfoViewModel vm)
                {
                    await vm.InitializeCommand.ExecuteAsync(null);
                }
            };
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // The export menu is opened from code on a normal click and anchored below the button.
            // A button without a ContextMenu does nothing.
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void DataGrid_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // An event already handled by a nested element is left alone. Setting Handled
            // afterwards stops the grid's own scroll viewer from also consuming the wheel. For
            // example, Delta 120 (wheel up) lowers the offset by 120 units, so the content moves
            // up.
            if (e.Handled) return;

            // Forward the scroll to the main ScrollViewer
            MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not DatabaseInfoViewModel viewModel)
            {
                return;
            }

            // Unlike the JSON export, OverwritePrompt is off here, so choosing an existing file
            // gives no confirmation prompt in this dialog.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"DB_Info_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "DB infó export mentése",
                OverwritePrompt = false
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // Window.GetWindow returns null when the control is not hosted in a window, and that
            // null is passed on as is.
            viewModel.ExportToExcel(Window.GetWindow(this), saveDialog.FileName);
        }

        private void BtnExportJson_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not DatabaseInfoViewModel viewModel)
            {
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON fájl (*.json)|*.json",
                FileName = $"DB_Info_{DateTime.Now:yyyy-MM-dd_HHmmss}.json",
                Title = "DB infó JSON export mentése",
                OverwritePrompt = true
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // The success message appears once ExportToJson returns normally. An exception thrown
            // from it would skip the message.
            viewModel.ExportToJson(saveDialog.FileName);
            System.Windows.MessageBox.Show("A DB infó JSON export sikeresen elkészült.", "Siker", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
