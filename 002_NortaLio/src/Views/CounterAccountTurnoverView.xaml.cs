/*
 * Code-behind for a counter-account turnover query screen. The user types an account code into an
 * autocomplete combo, loads data through the view model, sees a grid with three columns per month
 * plus totals, opens a chart for a row by double-clicking it, and can export the result to Excel
 * or CSV. The view model comes from the service container and serves as DataContext. Its
 * DataLoaded event rebuilds the grid columns, and the autocomplete is wired only after
 * InitializeAsync has filled AllAccounts. Column keys from FCol, TCol and KCol are shared by the
 * grid, the chart and the export, so all three stay aligned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Text;
using System.Windows.Threading;

namespace NortaLio.Views;

public partial class CounterAccountTurnoverView : UserControl, IContextHelpProvider
{
    public string DocumentationPath => "lekerdezesek/counter_account_turnover/";

    /// <summary>
    /// Casts on every access, so it throws InvalidCastException if DataContext is ever set to
    /// another type.
    /// </summary>
    private CounterAccountTurnoverViewModel Vm => (CounterAccountTurnoverViewModel)DataContext;

    /// <summary>
    /// Filtered view over AllAccounts that feeds the combo's items; it stays null when no accounts
    /// were loaded.
    /// </summary>
    private ICollectionView? _accountsView;
    /// <summary>
    /// Raised while SelectionChanged writes the chosen code into the combo text, so the TextChanged
    /// this triggers does not re-filter or reopen the dropdown.
    /// </summary>
    private bool _suppressFilter;
    /// <summary>
    /// Editable text part of the combo template, used to move the caret after the dropdown opens.
    /// </summary>
    private TextBox? _innerTextBox;

    public CounterAccountTurnoverView()
    {
        InitializeComponent();
        var vm = App.Current.Services.GetRequiredService<CounterAccountTurnoverViewModel>();
        DataContext = vm;

        // Dispatcher.Invoke runs the rebuild on the UI thread whichever thread raises DataLoaded,
        // and blocks the raising thread until the columns are built.
        vm.DataLoaded += () => Dispatcher.Invoke(RegenerateDataGridColumns);

        Loaded += async (_, _) =>
        {
            await vm.InitializeAsync();
            // Runs after InitializeAsync because SetupAccountAutoComplete returns early when
            // AllAccounts is still empty.
            SetupAccountAutoComplete();
        };
    }

    private void SetupAccountAutoComplete()
    {
        // With no accounts, none of the combo handlers are attached, so typed text is not passed
        // to the view model here.
        if (Vm.AllAccounts.Count == 0) return;
        // The default view is shared by every binding to AllAccounts that uses the default view,
        // so the filter below applies to those bindings as well.
        _accountsView = CollectionViewSource.GetDefaultView(Vm.AllAccounts);
        _accountsView.Filter = AccountFilter;
        cboFokonyviSzam.ItemsSource = _accountsView;
        // ApplyTemplate makes sure the template exists so FindName can locate the inner text box.
        cboFokonyviSzam.ApplyTemplate();
        _innerTextBox = cboFokonyviSzam.Template.FindName("PART_EditableTextBox", cboFokonyviSzam) as TextBox;
        // ComboBox has no TextChanged event of its own, so the routed event bubbling up from the
        // inner text box is handled instead.
        cboFokonyviSzam.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(CboFokonyviSzam_TextChanged));
        cboFokonyviSzam.SelectionChanged += CboFokonyviSzam_SelectionChanged;
    }

    /// <summary>
    /// Case-insensitive prefix match of Kod against the trimmed combo text. For example, " 46"
    /// becomes "46", which matches "466" and "4611" but not "146". Empty text matches nothing, so
    /// the list stays empty until something is typed.
    /// </summary>
    private bool AccountFilter(object obj)
    {
        if (obj is not AccountSuggestion account) return false;
        var filter = cboFokonyviSzam.Text.Trim();
        if (string.IsNullOrEmpty(filter)) return false;
        return account.Kod.StartsWith(filter, StringComparison.OrdinalIgnoreCase);
    }

    private void CboFokonyviSzam_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressFilter) return;
        var text = cboFokonyviSzam.Text;
        // The untrimmed text goes to the view model; only the filter trims.
        Vm.SetFokonyviSzam(text);
        _accountsView?.Refresh();
        // The dropdown opens only for non-empty text with at least one match. A null view counts
        // as having no matches.
        if (!string.IsNullOrEmpty(text) && !(_accountsView?.IsEmpty ?? true))
        {
            cboFokonyviSzam.IsDropDownOpen = true;
            // Leaves the caret at the end with no selection, so the next keystroke continues the
            // code instead of replacing it.
            _innerTextBox?.Select(_innerTextBox.Text.Length, 0);
        }
        else
        {
            cboFokonyviSzam.IsDropDownOpen = false;
        }
    }

    private void CboFokonyviSzam_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressFilter) return;
        // Also returns when the selection becomes null, for example after a filter refresh removes
        // the selected item.
        if (cboFokonyviSzam.SelectedItem is not AccountSuggestion account) return;
        _suppressFilter = true;
        cboFokonyviSzam.Text = account.Kod;
        // Needed here because the TextChanged pass triggered by the line above was suppressed and
        // did not update the view model.
        Vm.SetFokonyviSzam(account.Kod);
        cboFokonyviSzam.IsDropDownOpen = false;
        _suppressFilter = false;
    }

    private void CboFokonyviSzam_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter loads data only while the dropdown is closed, leaving Enter in an open list to
            // the combo. The command task is not awaited, so the handler returns at once.
            if (!cboFokonyviSzam.IsDropDownOpen)
                Vm.LoadDataCommand.ExecuteAsync(null);
        }
        else if (e.Key == Key.Escape)
        {
            cboFokonyviSzam.IsDropDownOpen = false;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
        => Window.GetWindow(this)?.Close();

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => DocumentationHelper.Open(DocumentationPath);

    private void NaploCheckBox_Click(object sender, RoutedEventArgs e)
    {
        Vm.UpdateSelectedNaplokText();
        // Reopens the journal dropdown so that several entries can be ticked in a row.
        naplokComboBox.IsDropDownOpen = true;
    }

    private void BtnSelectAllNaplok_Click(object sender, RoutedEventArgs e)
        => Vm.SelectAllNaplok();

    private void BtnDeselectAllNaplok_Click(object sender, RoutedEventArgs e)
        => Vm.DeselectAllNaplok();

    // ── DataGrid column generation ────────────────────────────────────────────

    private void RegenerateDataGridColumns()
    {
        // Columns and ItemsSource are both cleared first, so a null or empty result leaves a blank
        // grid.
        dataGrid.Columns.Clear();
        dataGrid.ItemsSource = null;

        if (Vm.ResultTable == null || Vm.ResultTable.Rows.Count == 0)
            return;

        // Builds on the header style found by type key and adds Stretch so the two-line header
        // templates fill the column width. A missing resource gives a null base style, which is
        // allowed.
        var headerStyle = dataGrid.TryFindResource(typeof(DataGridColumnHeader)) as Style;
        dataGrid.ColumnHeaderStyle = new Style(typeof(DataGridColumnHeader), headerStyle)
        {
            Setters = { new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) }
        };

        dataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Ellenszámla",
            Binding = new Binding("[szamla]"),
            Width = new DataGridLength(120),
            ElementStyle = MakeCellStyle(TextAlignment.Left, "Consolas", 12),
        });

        dataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Megnevezés",
            Binding = new Binding("[nev]"),
            Width = new DataGridLength(200),
            MinWidth = 160,
        });

        // Months at even positions get the blue tint and odd positions get no cell style. With
        // three months, the first and third are tinted. The totals use the violet tint.
        var alternateMonthBg = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        var totalBg = new SolidColorBrush(Color.FromRgb(245, 243, 255));

        int i = 0;
        foreach (var (year, month) in Vm.ResultMonths)
        {
            // Year, then the month padded to two digits; month 3 gives "03".
            var monthLabel = $"{year}.{month:D2}";
            var cellBg = (i % 2 == 0) ? alternateMonthBg : null;

            // The F, T and K keys name the view model's DataTable columns; the chart and the
            // export read the same keys.
            dataGrid.Columns.Add(MakeMonthCol(CounterAccountTurnoverViewModel.FCol(year, month), monthLabel, "Forgalom", cellBg));
            dataGrid.Columns.Add(MakeMonthCol(CounterAccountTurnoverViewModel.TCol(year, month), monthLabel, "Tartozik", cellBg));
            dataGrid.Columns.Add(MakeMonthCol(CounterAccountTurnoverViewModel.KCol(year, month), monthLabel, "Követel", cellBg));
            i++;
        }

        // These fixed keys must match the total columns the view model puts into ResultTable.
        dataGrid.Columns.Add(MakeMonthCol("ossz_F", "Összesen", "Forgalom", totalBg, bold: true, width: 110));
        dataGrid.Columns.Add(MakeMonthCol("ossz_T", "Összesen", "Tartozik", totalBg, bold: true, width: 110));
        dataGrid.Columns.Add(MakeMonthCol("ossz_K", "Összesen", "Követel", totalBg, bold: true, width: 110));

        // Bound last, after every column exists.
        dataGrid.ItemsSource = Vm.ResultTable.DefaultView;
    }

    /// <summary>
    /// Builds a numeric column bound to the DataRowView indexer for colKey and formatted N0 (group
    /// separators, no decimals). The header is a two-line template: the month or total label on top
    /// in white, and the turnover kind below in grey. Width defaults to 92; the totals pass 110.
    /// </summary>
    private static DataGridTextColumn MakeMonthCol(string colKey, string topLabel, string bottomLabel, Brush? cellGroupBrush = null, bool bold = false, double width = 92)
    {
        // A FrameworkElementFactory tree is how a DataTemplate's visual tree is built in code.
        var fTopText = new FrameworkElementFactory(typeof(TextBlock));
        fTopText.SetValue(TextBlock.TextProperty, topLabel);
        fTopText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        fTopText.SetValue(TextBlock.FontSizeProperty, 9.5);
        fTopText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        fTopText.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        fTopText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

        var fBottomText = new FrameworkElementFactory(typeof(TextBlock));
        fBottomText.SetValue(TextBlock.TextProperty, bottomLabel);
        fBottomText.SetValue(TextBlock.FontSizeProperty, 9.0);
        fBottomText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        fBottomText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(204, 204, 204)));
        fBottomText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

        var fStack = new FrameworkElementFactory(typeof(StackPanel));
        fStack.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
        fStack.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        fStack.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        fStack.AppendChild(fTopText);
        fStack.AppendChild(fBottomText);

        var cellStyle = MakeCellStyle(TextAlignment.Right, "Consolas", 12, bold ? FontWeights.SemiBold : FontWeights.Normal);

        var col = new DataGridTextColumn
        {
            HeaderTemplate = new DataTemplate { VisualTree = fStack },
            Binding = new Binding($"[{colKey}]") { StringFormat = "N0" },
            Width = new DataGridLength(width),
            ElementStyle = cellStyle,
        };

        // The group tint is applied through CellStyle; a selected cell drops it to Transparent so
        // the tint does not stay on selected cells.
        if (cellGroupBrush != null)
        {
            var cellPaintStyle = new Style(typeof(DataGridCell));
            cellPaintStyle.Setters.Add(new Setter(Control.BackgroundProperty, cellGroupBrush));
            var trigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            cellPaintStyle.Triggers.Add(trigger);
            col.CellStyle = cellPaintStyle;
        }

        return col;
    }

    private static Style MakeCellStyle(
        TextAlignment textAlign = TextAlignment.Left,
        string fontFamily = "Segoe UI",
        double fontSize = 12,
        FontWeight? fontWeight = null)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, textAlign));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily(fontFamily)));
        // A size of 12 adds no setter, so those cells keep the inherited font size rather than a
        // fixed one.
        if (fontSize != 12) style.Setters.Add(new Setter(TextBlock.FontSizeProperty, fontSize));
        // Weight is set only when given; MakeMonthCol always passes one.
        if (fontWeight != null) style.Setters.Add(new Setter(TextBlock.FontWeightProperty, fontWeight.Value));
        return style;
    }

    // ── Row double-click → chart ──────────────────────────────────────────────

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var hit = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element to its row; clicks on headers or empty space yield
        // null and return.
        var row = ItemsControl.ContainerFromElement(dataGrid, hit) as DataGridRow;
        if (row?.Item is not System.Data.DataRowView rowView) return;

        var isSpecial = rowView["is_total"];
        // Only a true bool blocks the chart; DBNull or false count as ordinary rows.
        if (isSpecial is bool b && b) return; // Grand total row — no chart

        var szamla = rowView["szamla"]?.ToString() ?? string.Empty;
        var nev = rowView["nev"]?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(szamla)) return;

        // Build chart data from the wide-format row
        var monthData = Vm.ResultMonths.Select(m => new MonthChartData(
            m.Year, m.Month,
            GetDecimal(rowView, CounterAccountTurnoverViewModel.FCol(m.Year, m.Month)),
            GetDecimal(rowView, CounterAccountTurnoverViewModel.TCol(m.Year, m.Month)),
            GetDecimal(rowView, CounterAccountTurnoverViewModel.KCol(m.Year, m.Month))
        )).ToList();

        // Taken from the first and last entries in list order; with no months the label is empty.
        var periodLabel = Vm.ResultMonths.Count > 0
            ? $"Időszak: {Vm.ResultMonths.First().Year}.{Vm.ResultMonths.First().Month:D2} – {Vm.ResultMonths.Last().Year}.{Vm.ResultMonths.Last().Month:D2}"
            : string.Empty;

        var chartWindow = new CounterAccountChartWindow(szamla, nev, monthData, periodLabel);
        // Non-modal, so each double-click opens a separate chart window.
        chartWindow.Show();
    }

    /// <summary>
    /// A decimal is returned as is, DBNull becomes 0, and any other value goes through
    /// Convert.ToDecimal, so a double 1234.5 gives 1234.5m. A missing column name throws from the
    /// row indexer.
    /// </summary>
    private static decimal GetDecimal(DataRowView row, string colName)
    {
        var val = row.Row[colName];
        return val is decimal d ? d : (val is DBNull ? 0m : Convert.ToDecimal(val));
    }

    // ── Export ────────────────────────────────────────────────────────────────

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Left-click opens the button's attached context menu directly below the button.
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        var dt = Vm.ResultTable;
        if (dt == null || dt.Rows.Count == 0)
        {
            System.Windows.MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Ellenszámla forgalom exportálása Excel-be",
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"Ellenszamla_forgalom_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        // ShowDialog returns false or null on cancel; only true continues.
        if (dlg.ShowDialog() != true) return;

        var (cleanDt, mapping) = BuildExportTable();
        // The null-forgiving operator assumes the view is hosted in a Window.
        var window = Window.GetWindow(this)!;

        ExcelExportService.ExportDataTable(
            window, cleanDt,
            dlg.FileName,
            "Ellenszámla forgalom elemzés",
            Vm.ExportSubtitle,
            null,
            mapping,
            "Ellenszámla forgalom");
    }

    /// <summary>
    /// Writes a semicolon-separated file with mapped headers. Values come from ToString in the
    /// current culture. Any failure from building the table onward is shown in a message box rather
    /// than thrown.
    /// </summary>
    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dt = Vm.ResultTable;
        if (dt == null || dt.Rows.Count == 0)
        {
            System.Windows.MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Ellenszámla forgalom exportálása CSV-be",
            Filter = "CSV fájl (*.csv)|*.csv",
            FileName = $"Ellenszamla_forgalom_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var (cleanDt, mapping) = BuildExportTable();
            var sb = new StringBuilder();

            var headers = cleanDt.Columns.Cast<DataColumn>().Select(c =>
                mapping.TryGetValue(c.ColumnName, out var h) ? h : c.ColumnName);
            sb.AppendLine(string.Join(";", headers));

            foreach (DataRow row in cleanDt.Rows)
            {
                // A DBNull cell's ToString is empty, so missing values become empty fields.
                var cells = cleanDt.Columns.Cast<DataColumn>().Select(c => row[c]?.ToString() ?? string.Empty);
                sb.AppendLine(string.Join(";", cells));
            }

            // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs read
            // the accented headers as UTF-8.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            if (System.Windows.MessageBox.Show("CSV exportálás sikeresen megtörtént!\n\nMegnyitja a fájlt?", "Siker",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Hiba a CSV exportálása során:\n" + ex.Message, "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Maps raw column names to the same header texts the grid shows, and returns a copy of
    /// ResultTable without the is_total flag, so the grid's table is left untouched. Columns
    /// missing from the mapping keep their raw names in the CSV header.
    /// </summary>
    private (System.Data.DataTable dt, Dictionary<string, string> mapping) BuildExportTable()
    {
        // Both export handlers reject a null or empty table before calling this.
        var dt = Vm.ResultTable!;
        var mapping = new Dictionary<string, string>
        {
            ["szamla"] = "Ellenszámla",
            ["nev"] = "Megnevezés"
        };

        foreach (var (year, month) in Vm.ResultMonths)
        {
            mapping[CounterAccountTurnoverViewModel.FCol(year, month)] = $"{year}.{month:D2} Forgalom";
            mapping[CounterAccountTurnoverViewModel.TCol(year, month)] = $"{year}.{month:D2} Tartozik";
            mapping[CounterAccountTurnoverViewModel.KCol(year, month)] = $"{year}.{month:D2} Követel";
        }

        mapping["ossz_F"] = "Összesen Forgalom";
        mapping["ossz_T"] = "Összesen Tartozik";
        mapping["ossz_K"] = "Összesen Követel";

        var clean = dt.Copy();
        if (clean.Columns.Contains("is_total")) clean.Columns.Remove("is_total");

        return (clean, mapping);
    }
}
