/*
 * Builds a summary of turnover per account class 0–9 for the open company's database, limited to
 * an inclusive period range picked in two combo boxes, and offers the result as an on-screen grid,
 * an Excel file and a PDF. The constructor loads the optional summary-level names, then fills the
 * period combos, and only then sets _isLoaded and calls LoadData. Because of that order, selection
 * changes raised while the combos are being filled do not start extra loads. LoadData writes the
 * rows to dataGridTurnover. Both exports read those grid items back rather than querying the
 * database again, so they always match what is displayed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NortaLio.Views
{
    /// <summary>
    /// A számlaforgalom összesítő lista nézet.
    /// </summary>
    public partial class AccountTurnoverSummaryView : UserControl, Helpers.IContextHelpProvider
    {
        /// <summary>
        /// Relative help path, opened by BtnHelp_Click through DocumentationHelper and also exposed
        /// through IContextHelpProvider.
        /// </summary>
        public string DocumentationPath => "lekerdezesek/account_turnover_summary/";

        /// <summary>
        /// Stays false until the constructor has filled the combos, so the selection-changed
        /// handlers skip LoadData during start-up.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Maps a szamlaszam value to its name. LoadData looks keys up only as the strings "0" to
        /// "9", so only entries whose szamlaszam is a single digit can ever replace a class name.
        /// </summary>
        private Dictionary<string, string> _summaryLevelNames = new();

        public AccountTurnoverSummaryView()
        {
            InitializeComponent();

            // QuestPDF licenc beállítása
            QuestPDF.Settings.License = LicenseType.Community;

            // Összesítőszint nevek betöltése előre
            LoadSummaryLevels();

            // Periods must be in place before _isLoaded is set and LoadData runs, because LoadData
            // builds its filter from the selected combo items.
            LoadPeriods();
            _isLoaded = true;
            LoadData();
        }

        /// <summary>
        /// Fills _summaryLevelNames from auditxml_osszesito_szintek. With no open company the map
        /// stays empty. Any error is swallowed, and LoadData then falls back to the generic class
        /// names.
        /// </summary>
        private void LoadSummaryLevels()
        {
            var appSettings = AppSettings.Instance;
            if (!appSettings.HasOpenCompany) return;

            try
            {
                // Clearing first means a repeated call replaces the map instead of merging old
                // entries.
                _summaryLevelNames.Clear();
                using var connection = Services.DatabaseConnectionHelper.CreateReadOnlyConnection(appSettings.OpenCompanyFilePath);

                using var command = connection.CreateCommand();
                command.CommandText = "SELECT szamlaszam, nev FROM auditxml_osszesito_szintek ORDER BY szamlaszam";

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // A null szamlaszam becomes "" and is skipped below. A null name is stored as
                    // "". A duplicate szamlaszam keeps the name read last.
                    string szamlaszam = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    string nev = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    if (!string.IsNullOrEmpty(szamlaszam))
                    {
                        _summaryLevelNames[szamlaszam] = nev;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors, the standard account class names are used instead
            }
        }

        /// <summary>
        /// Collects each distinct period used by documents, labels it with its name from
        /// auditxml_idoszakok where one exists, and gives both combos the same list. A failure is
        /// reported in a message box and leaves the combos unfilled.
        /// </summary>
        private void LoadPeriods()
        {
            var appSettings = AppSettings.Instance;
            if (!appSettings.HasOpenCompany) return;

            try
            {
                var periods = new List<PeriodItem>();
                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(appSettings.OpenCompanyFilePath);

                using var command = connection.CreateCommand();
                // Both sides of the join are cast to text so that periods match even if idoszak
                // and kod are stored with different types. Coalesce falls back to the period
                // number itself, so period 3 without a name is shown as "3 - 3".
                command.CommandText = @"
                            SELECT DISTINCT b.idoszak, Coalesce(i.nev, CAST(b.idoszak AS VARCHAR)) as nev
                            FROM auditxml_bizonylatok b 
                            LEFT JOIN auditxml_idoszakok i ON CAST(b.idoszak AS VARCHAR) = CAST(i.kod AS VARCHAR) 
                            ORDER BY b.idoszak";

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    string name = reader.IsDBNull(1) ? id.ToString() : reader.GetString(1);
                    periods.Add(new PeriodItem { Id = id, Name = $"{id} - {name}" });
                }

                // With no periods the combos stay empty, and LoadData then runs without a period
                // filter.
                if (periods.Count > 0)
                {
                    cbPeriodFrom.ItemsSource = periods;
                    cbPeriodTo.ItemsSource = periods;

                    // The default selection spans the whole range, from the first period to the
                    // last.
                    cbPeriodFrom.SelectedIndex = 0;
                    cbPeriodTo.SelectedIndex = periods.Count - 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hiba az időszakok betöltése közben:\n" + ex.Message, "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Any change of either period reloads the summary, but only after the constructor has
        /// finished its set-up.
        /// </summary>
        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoaded)
            {
                LoadData();
            }
        }

        /// <summary>
        /// Switching between generic and custom class names needs a full reload, because display
        /// names are fixed when the rows are built.
        /// </summary>
        private void NamingSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoaded)
            {
                LoadData();
            }
        }

        /// <summary>
        /// Resets to the full range. No direct LoadData call is made here; any reload depends on
        /// the combos' selection-changed handling.
        /// </summary>
        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            if (cbPeriodFrom.Items.Count > 0)
            {
                cbPeriodFrom.SelectedIndex = 0;
                cbPeriodTo.SelectedIndex = cbPeriodTo.Items.Count - 1;
            }
        }

        /// <summary>
        /// Queries per-class turnover for the selected period range. It then builds ten class rows,
        /// a bold total row, an empty separator row and two group rows (classes 1–4 and 5–9), and
        /// binds them to the grid. Errors are shown in a message box and leave the previous grid
        /// content in place.
        /// </summary>
        private void LoadData()
        {
            var appSettings = AppSettings.Instance;
            if (appSettings.HasOpenCompany && appSettings.OpenCompanyInfo != null)
            {
                txtCompanyInfo.Text = $"{appSettings.OpenCompanyInfo.Cegnev}\nAdószám: {appSettings.OpenCompanyInfo.Adoszam}\n{appSettings.OpenCompanyInfo.CegEv}. év";
            }

            try
            {
                var results = new List<AccountTurnoverRow>();

                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(appSettings.OpenCompanyFilePath);

                using var command = connection.CreateCommand();

                // "1=1" keeps the WHERE clause valid when no period range is selected, so every
                // document is included.
                string filterCondition = "1=1";
                var fromItem = cbPeriodFrom.SelectedItem as PeriodItem;
                if (fromItem != null)
                {
                    var toItem = cbPeriodTo.SelectedItem as PeriodItem;
                    if (toItem != null && fromItem != null && toItem != null)
                    {
                        // Min/Max let the user pick the range in either order. From 7 to 3 becomes
                        // BETWEEN 3 AND 7, and both ends are included. Only integers from
                        // PeriodItem.Id are placed in the SQL text.
                        int minId = Math.Min(fromItem.Id, toItem.Id);
                        int maxId = Math.Max(fromItem.Id, toItem.Id);

                        filterCondition = $"b.idoszak BETWEEN {minId} AND {maxId}";
                    }
                }

                // Each item is counted twice: its amount goes to T under the first character of
                // tszamla and to K under the first character of kszamla. UNION ALL plus the outer
                // GROUP BY merges the two sides per class. For example, an item with tszamla
                // "384", kszamla "911" and osszeg 100 adds 100 to T of class 3 and 100 to K of
                // class 9.
                command.CommandText = $@"
                            SELECT
                              osztaly,
                              SUM(T) as T,
                              SUM(K) as K
                            FROM (
                              SELECT SUBSTR(t.tszamla, 1, 1) as osztaly, SUM(t.osszeg) as T, 0 as K
                              FROM auditxml_tetelek t
                              JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                              WHERE {filterCondition}
                              GROUP BY 1
                              UNION ALL
                              SELECT SUBSTR(t.kszamla, 1, 1) as osztaly, 0 as T, SUM(t.osszeg) as K
                              FROM auditxml_tetelek t
                              JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                              WHERE {filterCondition}
                              GROUP BY 1
                            ) sub
                            GROUP BY 1
                            ORDER BY 1";

                // Keyed by the class character. A null class becomes "?". Any key outside "0"–"9"
                // is read but never displayed, because the loop below only looks up the ten
                // digits.
                var dict = new Dictionary<string, (decimal T, decimal K)>();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string osztaly = reader.IsDBNull(0) ? "?" : reader.GetString(0);
                    decimal t = reader.IsDBNull(1) ? 0 : reader.GetDecimal(1);
                    decimal k = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2);
                    dict[osztaly] = (t, k);
                }

                // Determine if we should use custom names or standard names
                bool useCustomNames = cbNamingSource.SelectedIndex == 1;

                // Running sums for the grand total and for the two class groups, built up in the
                // loop.
                decimal totalT = 0;
                decimal totalK = 0;
                decimal group14T = 0, group14K = 0;
                decimal group59T = 0, group59K = 0;

                // Always produces ten class rows. A class with no items gets a row of zero amounts
                // rather than being left out.
                for (int i = 0; i <= 9; i++)
                {
                    string osztaly = i.ToString();
                    decimal t = 0;
                    decimal k = 0;
                    if (dict.ContainsKey(osztaly))
                    {
                        t = dict[osztaly].T;
                        k = dict[osztaly].K;
                    }

                    // Only one side of the balance is non-zero. For example, T 500 and K 800 give
                    // a balance of −300, which becomes Tartozik 0 and Követel 300. A zero balance
                    // leaves both sides at 0.
                    decimal egyenleg = t - k;
                    decimal egyenlegTartozik = egyenleg > 0 ? egyenleg : 0;
                    decimal egyenlegKovetel = egyenleg < 0 ? -egyenleg : 0;

                    string displayName;
                    // Custom names apply only when the second naming option (index 1) is selected
                    // and a name exists for that digit. Otherwise the generic "N. számlaosztály"
                    // label is used.
                    if (useCustomNames && _summaryLevelNames.ContainsKey(osztaly))
                    {
                        displayName = $"{i}. {_summaryLevelNames[osztaly]}";
                    }
                    else
                    {
                        displayName = $"{i}. számlaosztály";
                    }

                    results.Add(new AccountTurnoverRow
                    {
                        Megnevezes = displayName,
                        ForgalomTartozik = t,
                        ForgalomKovetel = k,
                        EgyenlegTartozik = egyenlegTartozik,
                        EgyenlegKovetel = egyenlegKovetel,
                        IsBold = false
                    });

                    totalT += t;
                    totalK += k;

                    // Class 0 counts toward the grand total but belongs to neither group, so total
                    // = class 0 + group 1–4 + group 5–9.
                    if (i >= 1 && i <= 4)
                    {
                        group14T += t;
                        group14K += k;
                    }
                    else if (i >= 5 && i <= 9)
                    {
                        group59T += t;
                        group59K += k;
                    }
                }

                // The total balance is taken from the summed turnovers, not from the per-class
                // balances. For example, class 1 with T 100 and class 2 with K 40 show balances T
                // 100 and K 40, while the total row shows a balance of T 60.
                decimal totalEgyenleg = totalT - totalK;
                results.Add(new AccountTurnoverRow
                {
                    Megnevezes = "",
                    ForgalomTartozik = totalT,
                    ForgalomKovetel = totalK,
                    EgyenlegTartozik = totalEgyenleg > 0 ? totalEgyenleg : 0,
                    EgyenlegKovetel = totalEgyenleg < 0 ? -totalEgyenleg : 0,
                    IsBold = true
                });

                // A separator row with all properties left at their defaults. Its amounts have no
                // values, so the PDF prints them as empty text and the Excel table gets DBNull
                // cells.
                results.Add(new AccountTurnoverRow());

                // Group balances are split into Tartozik and Követel the same way as the class
                // rows.
                decimal groupEgyenleg14 = group14T - group14K;
                results.Add(new AccountTurnoverRow
                {
                    Megnevezes = "1-4. számlaosztály",
                    ForgalomTartozik = group14T,
                    ForgalomKovetel = group14K,
                    EgyenlegTartozik = groupEgyenleg14 > 0 ? groupEgyenleg14 : 0,
                    EgyenlegKovetel = groupEgyenleg14 < 0 ? -groupEgyenleg14 : 0,
                    IsBold = false
                });

                decimal groupEgyenleg59 = group59T - group59K;
                results.Add(new AccountTurnoverRow
                {
                    Megnevezes = "5-9. számlaosztály",
                    ForgalomTartozik = group59T,
                    ForgalomKovetel = group59K,
                    EgyenlegTartozik = groupEgyenleg59 > 0 ? groupEgyenleg59 : 0,
                    EgyenlegKovetel = groupEgyenleg59 < 0 ? -groupEgyenleg59 : 0,
                    IsBold = false
                });

                // The grid items become the only data source for both exports.
                dataGridTurnover.ItemsSource = results;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hiba az adatok betöltése közben:\n" + ex.Message, "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The export button only opens its context menu, positioned below the button. The menu
        /// items lead to the Excel and PDF handlers.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Exports the grid through ExcelExportService after the user picks a target file. An empty
        /// grid stops with a warning before any dialog is shown.
        /// </summary>
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (dataGridTurnover.Items.Count == 0)
            {
                MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default file name carries a timestamp down to the second, so repeated exports
            // suggest distinct names.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Számlaforgalom_összesítő_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "Excel export mentése",
                OverwritePrompt = false
            };

            if (saveDialog.ShowDialog() != true) return;

            // The hosting window is passed as owner to the export service. It can be null if the
            // view is not in a window.
            var window = Window.GetWindow(this);
            var dataTable = BuildDataTable();
            ExcelExportService.ExportDataTable(
                ownerWindow: window,
                dataTable: dataTable,
                filePath: saveDialog.FileName,
                title: "Számlaforgalom összesítő",
                subtitle: "Számlaosztályok forgalma és egyenlege",
                extraInfoLines: BuildExtraInfo());
        }

        /// <summary>
        /// Adds a period line only when both ends of the range are selected, and adds a
        /// business-year line when company info is present. An empty list is returned when neither
        /// applies.
        /// </summary>
        private List<string> BuildExtraInfo()
        {
            var extraInfo = new List<string>();
            if (cbPeriodFrom.SelectedItem is PeriodItem fromItem)
            {
                if (cbPeriodTo.SelectedItem is PeriodItem toItem)
                    extraInfo.Add($"Időszak: {fromItem.Name} – {toItem.Name}");
            }
            if (AppSettings.Instance.OpenCompanyInfo is { } info)
                extraInfo.Add($"Üzleti év: {info.CegEv}. év");
            return extraInfo;
        }

        /// <summary>
        /// Mirrors the grid's five columns in the same order. Amounts with no value are stored as
        /// DBNull, so the separator row becomes blank cells instead of zeros.
        /// </summary>
        private DataTable BuildDataTable()
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("Megnevezés", typeof(string));
            dataTable.Columns.Add("Forgalom Tartozik", typeof(decimal));
            dataTable.Columns.Add("Forgalom Követel", typeof(decimal));
            dataTable.Columns.Add("Egyenleg Tartozik", typeof(decimal));
            dataTable.Columns.Add("Egyenleg Követel", typeof(decimal));

            foreach (var item in dataGridTurnover.Items.Cast<AccountTurnoverRow>())
            {
                dataTable.Rows.Add(
                    item.Megnevezes,
                    (object)item.ForgalomTartozik ?? DBNull.Value,
                    (object)item.ForgalomKovetel ?? DBNull.Value,
                    (object)item.EgyenlegTartozik ?? DBNull.Value,
                    (object)item.EgyenlegKovetel ?? DBNull.Value
                );
            }

            return dataTable;
        }

        /// <summary>
        /// Renders the grid rows into an A4 landscape PDF with QuestPDF, then offers to open the
        /// file. Any failure during layout or writing is caught and shown in a single error
        /// message.
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataGridTurnover.Items.Count == 0)
                {
                    MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF fájl (*.pdf)|*.pdf",
                    FileName = $"Számlaforgalom_összesítő_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                    Title = "PDF export mentése"
                };

                if (saveDialog.ShowDialog() != true) return;

                // Uses the first three parts of the assembly version for the footer, or "1.0.0" if
                // no version is available.
                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
                var appSettings = AppSettings.Instance;

                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4.Landscape());
                        page.Margin(40, Unit.Point);
                        page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                        page.Header().Column(column =>
                        {
                            column.Item().Row(row =>
                            {
                                row.RelativeItem()
                                   .Column(titleColumn =>
                                   {
                                       titleColumn.Item().Text("Számlaforgalom összesítő")
                                           .FontSize(20).Bold().FontColor("#7C3AED");
                                       titleColumn.Item().PaddingTop(3).Text("Számlaosztályok forgalma és egyenlege")
                                           .FontSize(10).FontColor(Colors.Grey.Darken2);
                                   });

                                // The right-hand header block lists company data, the selected
                                // period range and the export time. Each part is added only when
                                // its data is present.
                                row.AutoItem().PaddingLeft(20).AlignRight().Column(infoColumn =>
                                {
                                    if (appSettings.OpenCompanyInfo != null)
                                    {
                                        infoColumn.Item().AlignRight().Text(appSettings.OpenCompanyInfo.Cegnev)
                                            .FontSize(11).Bold().FontColor(Colors.Grey.Darken3);
                                        infoColumn.Item().AlignRight().Text("Adószám: " + appSettings.OpenCompanyInfo.Adoszam)
                                            .FontSize(9).FontColor(Colors.Grey.Darken1);
                                        infoColumn.Item().AlignRight().Text(appSettings.OpenCompanyInfo.CegEv + ". év")
                                            .FontSize(9).FontColor(Colors.Grey.Darken1);
                                    }

                                    var fromItem = cbPeriodFrom.SelectedItem as PeriodItem;
                                    if (fromItem != null)
                                    {
                                        var toItem = cbPeriodTo.SelectedItem as PeriodItem;
                                        if (toItem != null)
                                        {
                                            infoColumn.Item().PaddingTop(2).AlignRight()
                                                .Text($"Időszak: {fromItem.Name} - {toItem.Name}")
                                                .FontSize(8).FontColor(Colors.Grey.Medium);
                                        }
                                    }

                                    infoColumn.Item().PaddingTop(2).AlignRight()
                                        .Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                        .FontSize(8).FontColor(Colors.Grey.Medium);
                                });
                            });

                            // A thin rule in the title colour separates the header from the table
                            // on every page.
                            column.Item().PaddingTop(10).PaddingBottom(5).LineHorizontal(1).LineColor("#7C3AED");
                        });

                        page.Content().PaddingTop(10).Column(column =>
                        {
                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // The relative widths add up to 12.5, so the name column takes
                                    // 4.5/12.5, or 36%, of the table width and each amount column
                                    // takes 16%.
                                    columns.RelativeColumn(4.5f);
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                });

                                // Because this is the table header, QuestPDF repeats it on every
                                // page the table spans.
                                table.Header(header =>
                                {
                                    header.Cell().Element(CellStyle).Text("Megnevezés").FontSize(9).SemiBold();
                                    header.Cell().Element(CellStyle).AlignRight().Text("Forgalom Tartozik").FontSize(9).SemiBold();
                                    header.Cell().Element(CellStyle).AlignRight().Text("Forgalom Követel").FontSize(9).SemiBold();
                                    header.Cell().Element(CellStyle).AlignRight().Text("Egyenleg Tartozik").FontSize(9).SemiBold();
                                    header.Cell().Element(CellStyle).AlignRight().Text("Egyenleg Követel").FontSize(9).SemiBold();

                                    // A static local function shared by all five header cells, so
                                    // they get the same border and padding.
                                    static IContainer CellStyle(IContainer container)
                                    {
                                        return container
                                            .BorderBottom(2)
                                            .BorderColor("#7C3AED")
                                            .PaddingVertical(8)
                                            .PaddingHorizontal(6);
                                    }
                                });

                                // Iterates the grid items in display order, so PDF rows match the
                                // screen, including the separator row.
                                foreach (var item in dataGridTurnover.Items.Cast<AccountTurnoverRow>())
                                {
                                    // Rows flagged IsBold (only the total row here) get a light
                                    // grey background and semi-bold text in every cell.
                                    var background = item.IsBold ? "#F9FAFB" : "#FFFFFF";

                                    var nameCell = table.Cell().Background(background).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                        .PaddingVertical(5).PaddingHorizontal(6)
                                        .Text(item.Megnevezes ?? "").FontSize(9);
                                    // SemiBold is applied to the text descriptor returned by the
                                    // cell chain, after the text has been created.
                                    if (item.IsBold) nameCell.SemiBold();

                                    var forgalomTartozikCell = table.Cell().Background(background).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                        .PaddingVertical(5).PaddingHorizontal(6)
                                        .AlignRight()
                                        .Text(item.ForgalomTartozik?.ToString("N2") ?? "").FontSize(9);
                                    if (item.IsBold) forgalomTartozikCell.SemiBold();

                                    var forgalomKovetelCell = table.Cell().Background(background).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                        .PaddingVertical(5).PaddingHorizontal(6)
                                        .AlignRight()
                                        .Text(item.ForgalomKovetel?.ToString("N2") ?? "").FontSize(9);
                                    if (item.IsBold) forgalomKovetelCell.SemiBold();

                                    var egyenlegTartozikCell = table.Cell().Background(background).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                        .PaddingVertical(5).PaddingHorizontal(6)
                                        .AlignRight()
                                        .Text(item.EgyenlegTartozik?.ToString("N2") ?? "").FontSize(9);
                                    if (item.IsBold) egyenlegTartozikCell.SemiBold();

                                    var egyenlegKovetelCell = table.Cell().Background(background).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                        .PaddingVertical(5).PaddingHorizontal(6)
                                        .AlignRight()
                                        .Text(item.EgyenlegKovetel?.ToString("N2") ?? "").FontSize(9);
                                    if (item.IsBold) egyenlegKovetelCell.SemiBold();
                                }
                            });
                        });

                        // The footer shows the version, a "page / total pages" counter filled in
                        // by QuestPDF, and the export date.
                        page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(10).Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Text("Business Data Wizard v" + version)
                                .FontSize(8).FontColor(Colors.Grey.Medium);

                            row.RelativeItem().AlignCenter().Text(text =>
                            {
                                text.Span("Oldal ");
                                text.CurrentPageNumber();
                                text.Span(" / ");
                                text.TotalPages();
                            });

                            row.RelativeItem().AlignRight().Text($"{DateTime.Now:yyyy. MM. dd.}")
                                .FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });
                }).GeneratePdf(saveDialog.FileName);

                // The PDF is written before this prompt, so declining only skips opening the file.
                var result = MessageBox.Show(
                    "A PDF fájl sikeresen létrehozva:\n" + saveDialog.FileName + "\n\nSzeretné megnyitni a fájlt?",
                    "Siker", MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute opens the PDF in whatever application the system has
                        // associated with it. A failure here gets its own warning and does not
                        // count as an export error.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = saveDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception openEx)
                    {
                        MessageBox.Show("Nem sikerült megnyitni a fájlt:\n\n" + openEx.Message,
                            "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hiba történt a PDF export során:\n\n" + ex.Message,
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the surrounding window only if it is not a MainWindow. When the view sits inside
        /// the main window, the button does nothing.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null && window.GetType().Name != "MainWindow")
            {
                window.Close();
            }
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            NortaLio.Helpers.DocumentationHelper.Open(DocumentationPath);
        }

        /// <summary>
        /// Combo item for one period. Id drives the SQL range filter, and Name is the label shown
        /// in the combos, the exports and the PDF header.
        /// </summary>
        public class PeriodItem
        {
            public int Id { get; set; }

            public string Name { get; set; } = "";

            /// <summary>
            /// Returning Name makes the combo boxes display the label without needing a display
            /// template.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
