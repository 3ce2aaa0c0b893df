/*
 * Displays a NAV VAT summary whose rows are grouped by period and VAT rate, using a view model
 * taken from the application's service provider. On load it puts the chart legend at the bottom,
 * subscribes to its host window's Activated event and runs the view model's initialization. It
 * reloads later on activation while the view model reports missing detailed NAV data. Export
 * handlers first take a snapshot of the rows through TryGetRows and then write Excel or CSV. A
 * double-click on a row opens a query builder filtered by invoice direction, by the row's
 * delivery-date period and by its VAT rate or exemption.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace NortaLio.Views
{
    public partial class NavVatSummaryView : UserControl, IContextHelpProvider
    {
        /// <summary>
        /// The two titles serve as both the window caption and the lookup key in
        /// OpenOrActivateWindow, compared ordinally, so editing one changes which already-open
        /// window is found and reused.
        /// </summary>
        private const string NavInvoiceDownloadWindowTitle = "NAV Online számla letöltés";
        private const string NavDetailedDownloadWindowTitle = "NAV Részletes számlaadatok letöltése";
        /// <summary>
        /// The window whose Activated event currently carries HostWindow_Activated, kept so the
        /// handler can be removed on unload or when the host changes.
        /// </summary>
        private Window? _hostWindow;

        /// <summary>
        /// The relative help path that BtnHelp_Click passes to DocumentationHelper.Open.
        /// </summary>
        public string DocumentationPath => "lekerdezesek/nav_vat_summary/";

        // Exportálható oszlopok (azonos sorrend mint a DataGrid)
        private static readonly Dictionary<string, string> ColumnMapping = new()
        {
            { "Év", "Év" },
            { "Időszak", "Időszak" },
            { "ÁFA kulcs", "ÁFA kulcs" },
            { "Számlák száma", "Számlák száma" },
            { "Nettó összeg", "Nettó összeg" },
            { "ÁFA összeg", "ÁFA összeg" },
            { "Bruttó összeg", "Bruttó összeg" },
        };

        /// <summary>
        /// GetRequiredService throws if the view model type is not registered, so the view cannot
        /// be built without that registration.
        /// </summary>
        public NavVatSummaryView()
        {
            InitializeComponent();

            // DataContext beállítása
            DataContext = App.Current.Services.GetRequiredService<NavVatSummaryViewModel>();

            // WPF can raise Loaded more than once if the control is re-added to a visual tree, and
            // each time InitializeCommand runs again and the host subscription is rechecked.
            Loaded += NavVatSummaryView_Loaded;
            Unloaded += NavVatSummaryView_Unloaded;
        }

        private async void NavVatSummaryView_Loaded(object sender, RoutedEventArgs e)
        {
            // Jelmagyarázat megjelenítése a diagram alatt
            VatSummaryChart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom;
            // This runs before initialization, so a window activation during the first load
            // already reaches the handler, which the IsLoading check then ignores.
            AttachHostWindowActivatedHandler();

            // Inicializálás ha van DataContext
            if (DataContext is NavVatSummaryViewModel vm)
            {
                await vm.InitializeCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Detaching matters because the window's event keeps a reference to this view, and a
        /// leftover handler would keep reloading a view that is no longer shown.
        /// </summary>
        private void NavVatSummaryView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.Activated -= HostWindow_Activated;
                _hostWindow = null;
            }
        }

        /// <summary>
        /// The method is idempotent: if the host is unchanged it does nothing, so repeated Loaded
        /// events never subscribe twice. If the host differs, the subscription moves from the old
        /// window to the new one.
        /// </summary>
        private void AttachHostWindowActivatedHandler()
        {
            // GetWindow returns null when the control is not inside a window, and in that case no
            // handler is attached.
            var hostWindow = Window.GetWindow(this);
            if (ReferenceEquals(_hostWindow, hostWindow))
            {
                return;
            }

            if (_hostWindow != null)
            {
                _hostWindow.Activated -= HostWindow_Activated;
            }

            _hostWindow = hostWindow;
            if (_hostWindow != null)
            {
                _hostWindow.Activated += HostWindow_Activated;
            }
        }

        /// <summary>
        /// Reloads the data whenever the host window regains focus, for example after the user
        /// returns from one of the download windows, but only while the missing-data warning is
        /// showing.
        /// </summary>
        private async void HostWindow_Activated(object? sender, EventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            if (DataContext is not NavVatSummaryViewModel vm)
            {
                return;
            }

            // Skipping while a load is running prevents overlapping loads when activations come
            // quickly one after another.
            if (vm.IsLoading || !vm.ShowMissingDetailedNavDataWarning)
            {
                return;
            }

            await vm.LoadDataCommand.ExecuteAsync(null);
        }

        /// <summary>
        /// GetWindow can be null when the view is not hosted, which makes the close a no-op.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            window?.Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }

        // ========== Export ==========

        /// <summary>
        /// Exportálás menü megjelenítése a gombra kattintáskor
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // On a left click the button's context menu is opened directly and anchored below the
            // button, because a context menu normally opens only on a right click.
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Excel formátumban exportálás - teljes formázással
        /// </summary>
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // TryGetRows has already shown a message when it returns false.
            if (!TryGetRows(out var vm, out var rows))
                return;

            // The timestamp in the suggested name makes repeated exports produce distinct default
            // file names.
            var dialog = new SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"NAV_AFA_osszesito_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "Excel export mentése",
                OverwritePrompt = false
            };

            if (dialog.ShowDialog() != true)
                return;

            var ownerWindow = Window.GetWindow(this);
            // The DataTable column names equal the ColumnMapping keys, which is what the export
            // service receives as its mapping.
            var dataTable = BuildDataTable(rows);

            // The null-forgiving vm! is sound here because TryGetRows returns true only when vm is
            // non-null.
            ExcelExportService.ExportDataTable(
                ownerWindow: ownerWindow,
                dataTable: dataTable,
                filePath: dialog.FileName,
                title: "NAV ÁFA összesítő",
                subtitle: "Időszakos ÁFA kulcs szerinti összesítés NAV tételes számlaadatokból",
                extraInfoLines: BuildExtraInfo(vm!),
                columnMapping: ColumnMapping);
        }

        /// <summary>
        /// CSV formátumban exportálás (gyors, minimális formázás)
        /// </summary>
        private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetRows(out var vm, out var rows))
                return;

            // This name uses a compact timestamp without dashes, unlike the Excel export.
            var dialog = new SaveFileDialog
            {
                Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
                FileName = $"NAV_AFA_osszesito_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Title = "CSV export mentése"
            };

            if (dialog.ShowDialog() != true)
                return;

            // The wait cursor is cleared on both the success and the error path before any message
            // box appears, so the dialog is never shown with a busy cursor.
            Mouse.OverrideCursor = Cursors.Wait;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // FileMode.Create truncates an existing file. FileShare.None makes opening fail if
                // another program holds the file, and that error lands in the catch below.
                using var stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
                // Encoding.UTF8 makes the StreamWriter emit a byte-order mark, which keeps the
                // Hungarian accented header readable in tools that detect it.
                using var writer = new StreamWriter(stream, Encoding.UTF8);

                // Fejlécsor
                writer.WriteLine(string.Join(";", ColumnMapping.Values));

                // Fields are separated by semicolons, and the text fields have their semicolons
                // replaced with commas so each row keeps seven columns. Amounts use "F2" in the
                // current culture, so 1234.5 becomes "1234,50" under a comma-decimal culture, and
                // that comma does not clash with the delimiter.
                foreach (var row in rows)
                {
                    writer.WriteLine(string.Join(";",
                        row.Year.ToString(),
                        row.PeriodDisplay.Replace(";", ","),
                        row.VatDisplay.Replace(";", ","),
                        row.InvoiceCount.ToString(),
                        row.NetAmount.ToString("F2"),
                        row.VatAmount.ToString("F2"),
                        row.GrossAmount.ToString("F2")
                    ));
                }

                // The measured time covers only the file writing, since the stopwatch starts after
                // the save dialog closes.
                stopwatch.Stop();
                Mouse.OverrideCursor = null;

                MessageBox.Show(
                    $"Export sikeres!\n\n{rows.Count:N0} sor exportálva {stopwatch.ElapsedMilliseconds:N0} ms alatt.\n\nFájl: {dialog.FileName}",
                    "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ========== NAV Online szinkron indítás ==========

        private void BtnOpenNavInvoiceDownload_Click(object sender, RoutedEventArgs e)
        {
            // The general download view takes no path but still requires an open company.
            if (!TryGetOpenCompanyFilePath(out _))
                return;

            // Only one window per title exists at a time, and a second click brings the existing
            // one to the front.
            OpenOrActivateWindow(
                NavInvoiceDownloadWindowTitle,
                () => new NavInvoiceDownloadView());
        }

        private void BtnOpenNavDetailedDownload_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetOpenCompanyFilePath(out var openCompanyFilePath))
                return;

            OpenOrActivateWindow(
                NavDetailedDownloadWindowTitle,
                () => new NavInvoiceDetailedDownloadView(openCompanyFilePath));
        }

        /// <summary>
        /// Returns true only when a company is flagged open and its path is not blank. Otherwise it
        /// warns the user, and the out value is an empty string whenever the setting is null.
        /// </summary>
        private static bool TryGetOpenCompanyFilePath(out string openCompanyFilePath)
        {
            openCompanyFilePath = AppSettings.Instance.OpenCompanyFilePath ?? string.Empty;

            if (AppSettings.Instance.HasOpenCompany && !string.IsNullOrWhiteSpace(openCompanyFilePath))
            {
                return true;
            }

            MessageBox.Show(
                "Nincs megnyitott cég! Kérem először nyisson meg egy céget a 'Cégek kezelése' menüpontban.",
                "Figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        /// <summary>
        /// Searches ViewContainerWindow instances by exact title and restores and activates a match
        /// if one exists. The factory runs only when no match exists, so the content view is never
        /// built needlessly. A new window is owned by the main window when one is found.
        /// </summary>
        private static void OpenOrActivateWindow(string windowTitle, Func<FrameworkElement> contentFactory)
        {
            var existingWindow = Application.Current.Windows
                .OfType<ViewContainerWindow>()
                .FirstOrDefault(window => string.Equals(window.Title, windowTitle, StringComparison.Ordinal));

            if (existingWindow != null)
            {
                if (existingWindow.WindowState == WindowState.Minimized)
                {
                    existingWindow.WindowState = WindowState.Normal;
                }

                existingWindow.Activate();
                return;
            }

            var window = new ViewContainerWindow();
            // The lookup above compares Window.Title, so this window is found again only if
            // SetContent applies windowTitle as its title.
            window.SetContent(contentFactory(), windowTitle);

            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow != null)
            {
                window.Owner = mainWindow;
            }

            window.Show();
            window.Activate();
        }

        /// <summary>
        /// Drill-down from a summary row, which needs a selected NavVatSummaryRow. Unlike the
        /// download buttons, it returns silently with no message when no company path is set.
        /// </summary>
        private void VatSummaryDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid || dataGrid.SelectedItem is not NavVatSummaryRow row)
                return;

            if (DataContext is not NavVatSummaryViewModel vm)
                return;

            var openCompanyFilePath = AppSettings.Instance.OpenCompanyFilePath;
            if (string.IsNullOrWhiteSpace(openCompanyFilePath))
                return;

            // Errors raised while building the parameters or constructing the window are shown to
            // the user instead of escaping the event handler.
            try
            {
                var parameters = BuildQueryBuilderParameters(vm, row);
                var window = new QueryBuilderWindowView(openCompanyFilePath, parameters)
                {
                    Owner = Window.GetWindow(this)
                };

                window.Show();
                window.Activate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Hiba a QueryBuilder megnyitása során:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Every condition is joined with And: direction, then the period date range, then the VAT
        /// filter. A direction of "Kimenő" maps to OUTBOUND and any other value to INBOUND. AutoRun
        /// makes the query run as soon as it opens.
        /// </summary>
        private static QueryBuilderParameters BuildQueryBuilderParameters(NavVatSummaryViewModel vm, NavVatSummaryRow row)
        {
            var parameters = new QueryBuilderParameters
            {
                DataSource = DataSourceType.NAVFull,
                AutoRun = true
            };

            parameters.Conditions.Add(new QueryBuilderConditionParameter
            {
                FieldColumnName = "invoice_direction",
                OperatorType = OperatorType.Equals,
                Value = vm.SelectedInvoiceDirection == "Kimenő" ? "OUTBOUND" : "INBOUND",
                LogicalOperator = LogicalOperatorType.And
            });

            foreach (var condition in BuildPeriodConditions(vm.SelectedPeriodGrouping, row))
            {
                parameters.Conditions.Add(condition);
            }

            foreach (var condition in BuildVatConditions(vm.BreakDownZeroVat, row))
            {
                parameters.Conditions.Add(condition);
            }

            return parameters;
        }

        /// <summary>
        /// Produces an inclusive range on delivery_date, with both bounds written as invariant
        /// yyyy-MM-dd strings.
        /// </summary>
        private static IEnumerable<QueryBuilderConditionParameter> BuildPeriodConditions(string periodGrouping, NavVatSummaryRow row)
        {
            var (startDate, endDate) = GetPeriodDateRange(periodGrouping, row);

            return
            [
                new QueryBuilderConditionParameter
                {
                    FieldColumnName = "delivery_date",
                    OperatorType = OperatorType.GreaterOrEqual,
                    Value = startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    LogicalOperator = LogicalOperatorType.And
                },
                new QueryBuilderConditionParameter
                {
                    FieldColumnName = "delivery_date",
                    OperatorType = OperatorType.LessOrEqual,
                    Value = endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    LogicalOperator = LogicalOperatorType.And
                }
            ];
        }

        /// <summary>
        /// "Negyedév" treats PeriodNumber as a quarter and "Év" covers the whole row year. Any
        /// other grouping treats PeriodNumber as a month.
        /// </summary>
        private static (DateTime StartDate, DateTime EndDate) GetPeriodDateRange(string periodGrouping, NavVatSummaryRow row)
        {
            return periodGrouping switch
            {
                "Negyedév" => GetQuarterDateRange(row.Year, row.PeriodNumber),
                "Év" => (new DateTime(row.Year, 1, 1), new DateTime(row.Year, 12, 31)),
                _ => GetMonthDateRange(row.Year, row.PeriodNumber),
            };
        }

        /// <summary>
        /// The end date is the first day of the next month minus one day, so month 2 of a leap year
        /// gives days 1 to 29. A month outside 1 to 12 makes the DateTime constructor throw.
        /// </summary>
        private static (DateTime StartDate, DateTime EndDate) GetMonthDateRange(int year, int month)
        {
            var start = new DateTime(year, month, 1);
            return (start, start.AddMonths(1).AddDays(-1));
        }

        private static (DateTime StartDate, DateTime EndDate) GetQuarterDateRange(int year, int quarter)
        {
            // Quarter 3 gives startMonth (3-1)*3+1 = 7, and the end date is the first day of month
            // 10 minus one day, which is the last day of September. A quarter outside 1 to 4
            // produces an invalid month and throws.
            var startMonth = (quarter - 1) * 3 + 1;
            var start = new DateTime(year, startMonth, 1);
            return (start, start.AddMonths(3).AddDays(-1));
        }

        private static IEnumerable<QueryBuilderConditionParameter> BuildVatConditions(bool breakDownZeroVat, NavVatSummaryRow row)
        {
            // A single rate filter is used when zero-VAT breakdown is off or when VatDisplay
            // parses as an invariant number such as "27". Otherwise VatDisplay is treated as an
            // exemption label.
            if (!breakDownZeroVat || decimal.TryParse(row.VatDisplay, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            {
                return
                [
                    new QueryBuilderConditionParameter
                    {
                        FieldColumnName = "vat_percentage",
                        OperatorType = OperatorType.Equals,
                        Value = (row.VatRate / 100m).ToString(CultureInfo.InvariantCulture),
                        LogicalOperator = LogicalOperatorType.And
                    }
                ];
            }

            // Breakdown rows pair a zero rate with vat_exemption equal to the row's displayed
            // label.
            return
            [
                new QueryBuilderConditionParameter
                {
                    FieldColumnName = "vat_percentage",
                    OperatorType = OperatorType.Equals,
                    Value = "0",
                    LogicalOperator = LogicalOperatorType.And
                },
                new QueryBuilderConditionParameter
                {
                    FieldColumnName = "vat_exemption",
                    OperatorType = OperatorType.Equals,
                    Value = row.VatDisplay,
                    LogicalOperator = LogicalOperatorType.And
                }
            ];
        }

        /// <summary>
        /// The rows are copied into a list, so each export works on a snapshot. rows is empty when
        /// vm or its Rows is null, and both that case and zero rows show a message and return
        /// false.
        /// </summary>
        private bool TryGetRows(out NavVatSummaryViewModel? vm, out List<NavVatSummaryRow> rows)
        {
            vm = DataContext as NavVatSummaryViewModel;
            rows = vm?.Rows?.ToList() ?? [];

            if (vm == null || rows.Count == 0)
            {
                MessageBox.Show(
                    "Nincs exportálható adat. Először futtasson le egy lekérdezést!",
                    "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// These lines describe the current filters and totals for the Excel header. A missing
        /// delivery date bound is shown as "...".
        /// </summary>
        private static List<string> BuildExtraInfo(NavVatSummaryViewModel vm)
        {
            return
            [
                $"Számla irány: {vm.SelectedInvoiceDirection}",
                $"Időszak: {vm.SelectedPeriodGrouping}",
                $"Teljesítés dátuma: {(vm.DeliveryDateFrom.HasValue ? vm.DeliveryDateFrom.Value.ToString("yyyy-MM-dd") : "...")} – {(vm.DeliveryDateTo.HasValue ? vm.DeliveryDateTo.Value.ToString("yyyy-MM-dd") : "...")}",
                $"0% ÁFA bontás: {(vm.BreakDownZeroVat ? "Igen" : "Nem")}",
                $"Számlák száma: {vm.TotalInvoicesText}",
                $"Nettó összeg: {vm.TotalNetText}",
                $"ÁFA összeg: {vm.TotalVatText}",
                $"Bruttó összeg: {vm.TotalGrossText}"
            ];
        }

        /// <summary>
        /// Year and count are typed int and the amounts decimal, rather than text, and the column
        /// names match the ColumnMapping keys.
        /// </summary>
        private static DataTable BuildDataTable(IEnumerable<NavVatSummaryRow> rows)
        {
            var dt = new DataTable();
            dt.Columns.Add("Év", typeof(int));
            dt.Columns.Add("Időszak", typeof(string));
            dt.Columns.Add("ÁFA kulcs", typeof(string));
            dt.Columns.Add("Számlák száma", typeof(int));
            dt.Columns.Add("Nettó összeg", typeof(decimal));
            dt.Columns.Add("ÁFA összeg", typeof(decimal));
            dt.Columns.Add("Bruttó összeg", typeof(decimal));

            foreach (var row in rows)
            {
                // The values must follow the column order declared above, because
                // DataRowCollection.Add assigns them by position.
                dt.Rows.Add(
                    row.Year,
                    row.PeriodDisplay,
                    row.VatDisplay,
                    row.InvoiceCount,
                    row.NetAmount,
                    row.VatAmount,
                    row.GrossAmount);
            }

            return dt;
        }
    }
}
