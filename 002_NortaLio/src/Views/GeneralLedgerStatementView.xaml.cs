/*
 * Code-behind for a general ledger statement grid that gets its view model from the app's service
 * container and loads data when the control loads. It also switches between a single balance
 * column and twelve monthly columns as the view model's ShowMonthlyBreakdown flag changes.
 * Double-clicks open either a monthly bar chart or an account detail window, depending on the
 * column and the row. Three Excel exports build DataTable objects here from the view model's
 * Statements, while the PDF export runs a view model command. Mouse wheel input is redirected to
 * the first ScrollViewer found inside the control.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;

namespace NortaLio.Views
{
    public partial class GeneralLedgerStatementView : UserControl, IContextHelpProvider
    {
        /// <summary>
        /// Holds the twelve month columns in calendar order, so visibility toggling and the
        /// double-click check can treat them as one group. It is filled in the constructor before
        /// AttachViewModelEvents runs, because UpdateMonthlyColumns iterates it.
        /// </summary>
        private readonly List<DataGridColumn> _monthlyColumns;

        public string DocumentationPath => "lekerdezesek/general_ledger_statement/";

        public GeneralLedgerStatementView()
        {
            InitializeComponent();
            // The column fields exist only after InitializeComponent, so the list must be built
            // after that call.
            _monthlyColumns = new List<DataGridColumn>
            {
                Month01Column,
                Month02Column,
                Month03Column,
                Month04Column,
                Month05Column,
                Month06Column,
                Month07Column,
                Month08Column,
                Month09Column,
                Month10Column,
                Month11Column,
                Month12Column
            };

            // The view model must be assigned before AttachViewModelEvents, which returns without
            // subscribing if DataContext is not a GeneralLedgerStatementViewModel.
            DataContext = App.Current.Services.GetRequiredService<GeneralLedgerStatementViewModel>();
            AttachViewModelEvents();

            // WPF raises Loaded each time the control enters a visual tree, so reattaching the
            // control runs LoadDataCommand again.
            Loaded += async (s, e) =>
            {
                if (DataContext is GeneralLedgerStatementViewModel vm)
                {
                    await vm.LoadDataCommand.ExecuteAsync(null);
                }
            };

            PreviewMouseWheel += OnPreviewMouseWheel;
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A wheel event already consumed by an inner element is left alone, so nested
            // scrollable controls keep their own scrolling.
            if (e.Handled)
                return;

            if (sender is UIElement element)
            {
                var scrollViewer = FindScrollViewer(element);
                if (scrollViewer != null)
                {
                    // Delta is positive when the wheel turns away from the user, so subtracting it
                    // moves the offset up. A Delta of 120 lowers VerticalOffset by 120.
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the element itself if it is a ScrollViewer, otherwise
        /// the first match among its descendants in child order. It returns null when the subtree
        /// has none.
        /// </summary>
        private ScrollViewer FindScrollViewer(DependencyObject element)
        {
            if (element is ScrollViewer sv)
                return sv;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                var result = FindScrollViewer(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        private void StatementDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the selected row is a GeneralLedgerStatement. The double-clicked row
            // is taken from SelectedItem, not from the clicked cell.
            if (sender is not DataGrid grid || grid.SelectedItem is not GeneralLedgerStatement item)
                return;

            var originalSource = e.OriginalSource as DependencyObject;
            // The click target is usually an inner visual such as a TextBlock, so the search walks
            // up to the containing cell to learn which column was hit.
            var cell = DataGridNavigationHelper.FindVisualParent<DataGridCell>(originalSource);

            var column = cell?.Column;
            if (column == null)
                return;

            // Month columns take precedence: in breakdown mode a double-click on any month opens
            // the chart and stops, so the account window is never reached from those cells.
            if (DataContext is GeneralLedgerStatementViewModel vm && vm.ShowMonthlyBreakdown && _monthlyColumns.Contains(column))
            {
                OpenMonthlyBalanceChart(item);
                return;
            }

            // Otherwise only the column currently shown first opens the detail window.
            // DisplayIndex follows the on-screen order, so reordering columns changes which column
            // responds.
            if (column.DisplayIndex != 0)
                return;

            // Rows whose Tipus is not "S" do nothing on double-click.
            if (item.Tipus == "S")
            {
                if (string.IsNullOrEmpty(Models.AppSettings.Instance.OpenCompanyFilePath))
                {
                    MessageBox.Show("Nincs megnyitott cég!", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    // The open company file path is used directly as the data source of the
                    // connection string passed to the detail window.
                    var connectionString = $"Data Source={Models.AppSettings.Instance.OpenCompanyFilePath};";

                    // Tkod is passed in both the second and the fourth argument position.
                    var accountWindow = new AccountDetailsWindowView(
                        connectionString,
                        item.Tkod,
                        item.Nev,
                        item.Tkod);

                    // The detail window opens without an owner, unlike the chart window below.
                    accountWindow.Show();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Hiba az ablak megnyitásakor: {ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OpenMonthlyBalanceChart(GeneralLedgerStatement statement)
        {
            // Builds one point per month, in calendar order, with the same short labels used for
            // the export columns.
            var points = new[]
            {
                new BarChartPoint("Jan", statement.Month01),
                new BarChartPoint("Feb", statement.Month02),
                new BarChartPoint("Már", statement.Month03),
                new BarChartPoint("Ápr", statement.Month04),
                new BarChartPoint("Máj", statement.Month05),
                new BarChartPoint("Jún", statement.Month06),
                new BarChartPoint("Júl", statement.Month07),
                new BarChartPoint("Aug", statement.Month08),
                new BarChartPoint("Szep", statement.Month09),
                new BarChartPoint("Okt", statement.Month10),
                new BarChartPoint("Nov", statement.Month11),
                new BarChartPoint("Dec", statement.Month12)
            };

            // On ties, MinBy and MaxBy return the first such month. If March holds -500 and that
            // is the lowest value, minPoint is labelled "Már" and the footer shows it with value
            // -500.
            var minPoint = points.MinBy(point => point.Value);
            var maxPoint = points.MaxBy(point => point.Value);

            var title = $"📊 {statement.Tkod} – havi egyenleg";
            var subtitle = statement.Nev;
            var series = new[]
            {
                new BarChartSeries("Egyenleg", "#7C3AED", points)
            };
            // N0 formats numbers with thousand separators and no decimals in the current culture.
            var footerText = $"Éves egyenleg: {statement.Egyenleg:N0}  •  Minimum: {minPoint?.Category} ({minPoint?.Value:N0})  •  Maximum: {maxPoint?.Category} ({maxPoint?.Value:N0})";

            // Setting Owner keeps the chart tied to the window hosting this control. GetWindow
            // returns null when the control has no window, and the chart then opens unowned.
            var window = new BarChartWindow(title, subtitle, series, footerText)
            {
                Owner = Window.GetWindow(this)
            };
            window.Show();
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu under the button on left click. The button's
            // ContextMenu holds the export choices.
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Shows a warning and stops when there are no rows or the view model is missing. The
            // same guard opens each of the three Excel exports.
            if (DataContext is not GeneralLedgerStatementViewModel vm || vm.Statements.Count == 0)
            {
                MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The timestamp in the default file name gives each export a distinct suggested name.
            // OverwritePrompt is off, so choosing an existing file brings no confirmation from the
            // dialog.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Főkönyvi_kivonat_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "Excel export mentése",
                OverwritePrompt = false
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var window = Window.GetWindow(this);
            // The export follows the breakdown mode the grid currently shows: the months replace
            // the single balance column, just as on screen.
            var dataTable = BuildDataTable(vm.Statements, vm.ShowMonthlyBreakdown);

            ExcelExportService.ExportDataTable(
                window,
                dataTable,
                dialog.FileName,
                title: "Főkönyvi kivonat",
                subtitle: "Főkönyvi számlákon összegzett forgalom és egyenleg",
                extraInfoLines: BuildExtraInfo(vm));
        }

        private void BtnExportExcelThreeColumns_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not GeneralLedgerStatementViewModel vm || vm.Statements.Count == 0)
            {
                MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Főkönyvi_kivonat_3_oszlopos_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "3 oszlopos Excel export mentése",
                OverwritePrompt = false
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var window = Window.GetWindow(this);
            // The three-column export goes through the plain exporter, with no title, subtitle or
            // info lines, unlike the full export above.
            ExcelExportService.ExportDataTablePlain(
                window,
                BuildThreeColumnExportDataTable(vm.Statements),
                dialog.FileName);
        }

        private void BtnExportExcelFourColumns_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not GeneralLedgerStatementViewModel vm || vm.Statements.Count == 0)
            {
                MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Főkönyvi_kivonat_4_oszlopos_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "4 oszlopos Excel export mentése",
                OverwritePrompt = false
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var window = Window.GetWindow(this);
            ExcelExportService.ExportDataTablePlain(
                window,
                BuildFourColumnExportDataTable(vm.Statements),
                dialog.FileName);
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is GeneralLedgerStatementViewModel vm)
            {
                vm.ExportToPdfCommand.Execute(null);
            }
        }

        /// <summary>
        /// Adds two info lines for the full export header: the row count with thousand separators,
        /// and whether monthly breakdown was on.
        /// </summary>
        private static List<string> BuildExtraInfo(GeneralLedgerStatementViewModel vm)
        {
            return new()
            {
                $"Tételek száma: {vm.Statements.Count:N0}",
                $"Havi bontás: {(vm.ShowMonthlyBreakdown ? "Igen" : "Nem")}"
            };
        }

        /// <summary>
        /// Column order and the value order in each Rows.Add call must match exactly, because
        /// Rows.Add fills columns by position. Breakdown mode yields 20 columns (4 + 12 + 4),
        /// otherwise 9 (4 + 1 + 4). Adding or moving a column means changing both Rows.Add branches
        /// to match.
        /// </summary>
        private static DataTable BuildDataTable(IEnumerable<GeneralLedgerStatement> statements, bool showMonthlyBreakdown)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("Számlaszám", typeof(string));
            dataTable.Columns.Add("Számla neve", typeof(string));
            dataTable.Columns.Add("Tartozik", typeof(decimal));
            dataTable.Columns.Add("Követel", typeof(decimal));

            if (showMonthlyBreakdown)
            {
                dataTable.Columns.Add("Jan", typeof(decimal));
                dataTable.Columns.Add("Feb", typeof(decimal));
                dataTable.Columns.Add("Már", typeof(decimal));
                dataTable.Columns.Add("Ápr", typeof(decimal));
                dataTable.Columns.Add("Máj", typeof(decimal));
                dataTable.Columns.Add("Jún", typeof(decimal));
                dataTable.Columns.Add("Júl", typeof(decimal));
                dataTable.Columns.Add("Aug", typeof(decimal));
                dataTable.Columns.Add("Szep", typeof(decimal));
                dataTable.Columns.Add("Okt", typeof(decimal));
                dataTable.Columns.Add("Nov", typeof(decimal));
                dataTable.Columns.Add("Dec", typeof(decimal));
            }
            else
            {
                dataTable.Columns.Add("Egyenleg", typeof(decimal));
            }

            dataTable.Columns.Add("Tételek", typeof(int));
            dataTable.Columns.Add("Legnagyobb", typeof(decimal));
            dataTable.Columns.Add("Legkisebb poz.", typeof(decimal));
            dataTable.Columns.Add("Legkisebb", typeof(decimal));

            // All statements are exported here, whatever their Tipus, unlike the three- and
            // four-column tables.
            foreach (var item in statements)
            {
                if (showMonthlyBreakdown)
                {
                    dataTable.Rows.Add(
                        item.Tkod, item.Nev, item.Tartozik, item.Kovetel,
                        item.Month01, item.Month02, item.Month03, item.Month04,
                        item.Month05, item.Month06, item.Month07, item.Month08,
                        item.Month09, item.Month10, item.Month11, item.Month12,
                        item.Tetelek, item.MaxAmount, item.MinPositiveAmount, item.MinAmount);
                }
                else
                {
                    dataTable.Rows.Add(
                        item.Tkod, item.Nev, item.Tartozik, item.Kovetel, item.Egyenleg,
                        item.Tetelek, item.MaxAmount, item.MinPositiveAmount, item.MinAmount);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Keeps only Tipus "S" rows and splits the signed balance into two non-negative columns. A
        /// balance of 1200 gives TEGYENLEG 1200 and KEGYENLEG 0, -300 gives 0 and 300, and 0 gives
        /// 0 in both.
        /// </summary>
        private static DataTable BuildFourColumnExportDataTable(IEnumerable<GeneralLedgerStatement> statements)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("KOD", typeof(string));
            dataTable.Columns.Add("NEV", typeof(string));
            dataTable.Columns.Add("TEGYENLEG", typeof(decimal));
            dataTable.Columns.Add("KEGYENLEG", typeof(decimal));

            foreach (var item in statements.Where(s => s.Tipus == "S"))
            {
                var tEgyenleg = item.Egyenleg > 0 ? item.Egyenleg : 0;
                var kEgyenleg = item.Egyenleg < 0 ? Math.Abs(item.Egyenleg) : 0;
                dataTable.Rows.Add(item.Tkod, item.Nev, tEgyenleg, kEgyenleg);
            }

            return dataTable;
        }

        /// <summary>
        /// Same row filter as the four-column table, but the signed balance stays in one column.
        /// </summary>
        private static DataTable BuildThreeColumnExportDataTable(IEnumerable<GeneralLedgerStatement> statements)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("KOD", typeof(string));
            dataTable.Columns.Add("NEV", typeof(string));
            dataTable.Columns.Add("EGYENLEG", typeof(decimal));

            foreach (var item in statements.Where(s => s.Tipus == "S"))
            {
                dataTable.Rows.Add(item.Tkod, item.Nev, item.Egyenleg);
            }

            return dataTable;
        }

        /// <summary>
        /// Subscribes to view model changes and applies the current flag at once, so the columns
        /// match even if the flag was set before subscribing.
        /// </summary>
        private void AttachViewModelEvents()
        {
            if (DataContext is not GeneralLedgerStatementViewModel vm)
                return;

            // The handler is never removed in this class, so the view model keeps a reference to
            // this view for as long as it lives.
            vm.PropertyChanged += ViewModel_PropertyChanged;
            UpdateMonthlyColumns(vm.ShowMonthlyBreakdown);
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not GeneralLedgerStatementViewModel vm)
                return;

            // Only changes to ShowMonthlyBreakdown affect this view. Other property changes are
            // ignored.
            if (e.PropertyName == nameof(GeneralLedgerStatementViewModel.ShowMonthlyBreakdown))
            {
                UpdateMonthlyColumns(vm.ShowMonthlyBreakdown);
            }
        }

        /// <summary>
        /// The balance column and the twelve month columns are always set to opposite visibility,
        /// so exactly one of the two layouts is shown. Collapsed removes a column from the layout
        /// rather than leaving blank space.
        /// </summary>
        private void UpdateMonthlyColumns(bool showMonthlyBreakdown)
        {
            EgyenlegColumn.Visibility = showMonthlyBreakdown ? Visibility.Collapsed : Visibility.Visible;
            foreach (var column in _monthlyColumns)
            {
                column.Visibility = showMonthlyBreakdown ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the hosting window, and does nothing if the control is not inside one.
            Window.GetWindow(this)?.Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens help for the DocumentationPath that this view exposes through
            // IContextHelpProvider.
            DocumentationHelper.Open(DocumentationPath);
        }
    }
}
