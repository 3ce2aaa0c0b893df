/*
 * Shows every posting line that touches one account in a filterable grid, with running statistics,
 * drill-down into related records and export to Excel or PDF. The constructor resolves the
 * account's display name, then LoadTransactions runs one UNION query that returns each line from
 * the viewed account's side, with the other account as the counter account and a sign that marks
 * debit or credit. The rows sit behind a shared ICollectionView. The search box and date pickers
 * change its filter, UpdateStatistics recounts totals from it, and both exports read from it, so
 * what is exported matches the current filter and sort order. Double-clicking certain grid columns
 * opens another account, partner or document window, and each new window of this type cascades by
 * a static offset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using Microsoft.Win32;
using DuckDB.NET.Data;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using NortaLio.Helpers;
using NortaLio.Services;

namespace NortaLio.Views
{
    public partial class AccountDetailsWindowView : Window
    {
        private string _connectionString;
        private string _tkod;
        private string _accountName;
        /// <summary>
        /// Default view over the loaded list. The grid, the statistics and both exports read
        /// through it, so they all see the same filtered and sorted rows. It stays null until
        /// LoadTransactions succeeds.
        /// </summary>
        private ICollectionView? _transactionsView;
        /// <summary>
        /// Every row from the last successful load, whatever filter is active.
        /// </summary>
        private List<AccountTransaction>? _allTransactions;

        // Static counter for cascading window offset
        private static int _windowOffset = 0;
        /// <summary>
        /// Pixels added to the shared offset for each new window. With the reset at 300, the
        /// offsets run 30, 60, … 300 and then start again at 0.
        /// </summary>
        private const int OFFSET_INCREMENT = 30;

        /// <summary>
        /// The controls must exist before anything else runs, so InitializeComponent comes first;
        /// the filter and LoadTransactions both read named controls. The account name is looked up
        /// from the database rather than taken from the arguments.
        /// </summary>
        public AccountDetailsWindowView(string connectionString, string tkod, string accountName, string tkodDuplicate)
        {
            InitializeComponent();

            _connectionString = connectionString;
            _tkod = tkod;
            // GetAccountName reads _connectionString, so it has to run after the field is set
            // above. Called earlier, the lookup would fail, the catch would swallow the error, and
            // the title would show the raw code.
            _accountName = GetAccountName(tkod);

            // Setup title
            txtAccountTitle.Text = $"Számla: {_tkod} - {_accountName}";

            // Apply cascading window offset
            _windowOffset += OFFSET_INCREMENT;
            // The counter is static, so every instance advances it. With a step of 30, the tenth
            // window gets 300, the eleventh reaches 330, and that resets the offset to 0.
            if (_windowOffset > 300) _windowOffset = 0; // Reset after 10 windows

            // The shift is applied on Loaded, after WPF has placed the window, so the offset is
            // added to that initial position. The value is read when the event fires, not when the
            // constructor runs.
            this.Loaded += (s, e) =>
            {
                this.Left += _windowOffset;
                this.Top += _windowOffset;
            };

            // Load transactions
            LoadTransactions();
        }

        /// <summary>
        /// Returns the account's name from the account table. A blank code gives a fixed
        /// placeholder text. A missing row, a null name or any exception gives the code itself, so
        /// the title always has some text.
        /// </summary>
        private string GetAccountName(string tkod)
        {
            if (string.IsNullOrWhiteSpace(tkod))
                return "Ismeretlen számla";

            try
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);
                using var cmd = conn.CreateCommand();

                cmd.CommandText = @"
                            SELECT nev 
                            FROM auditxml_szamlaszamok 
                            WHERE tkod = ? 
                            LIMIT 1";
                // The code is bound as a positional parameter to the single ? in the query, not
                // pasted into the SQL text.
                var p = cmd.CreateParameter(); p.Value = tkod; cmd.Parameters.Add(p);

                var result = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches and DBNull when the name column
                // is empty. Both cases fall through to the code fallback below.
                if (result != null && result != DBNull.Value)
                    return result.ToString() ?? tkod;
            }
            catch
            {
                // Ignore errors, return tkod
            }

            return tkod;
        }

        /// <summary>
        /// Fills the grid from the database once, in the constructor. An empty code shows a warning
        /// and leaves the view null, and then both exports report that there is nothing to export.
        /// Any query or read error is shown in a message box, and the grid stays empty.
        /// </summary>
        private void LoadTransactions()
        {
            try
            {
                // Check if _tkod is empty
                if (string.IsNullOrEmpty(_tkod))
                {
                    MessageBox.Show("HIBA: A tkod mező üres!", "Debug",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Times the query and row reading together. The elapsed milliseconds are shown in
                // the summary line.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                var transactions = new List<AccountTransaction>();

                // OPTIMIZED: UNION for direct filtering without searching
                using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);
                using var cmd = connection.CreateCommand();

                // The first branch takes lines where the account is in kszamla: it shows tszamla
                // as the counter account and negates the amounts. The second branch takes lines
                // where the account is in tszamla: it shows kszamla and keeps the sign. Seen from
                // this account, positive Osszeg means debit and negative means credit. The inner
                // joins drop lines without a matching document or account row, and the left join
                // keeps lines that have no partner. ORDER BY 12 sorts the whole union by
                // teljdatum, newest first, with undated lines last.
                cmd.CommandText = @"
                            SELECT 
                                t.bizid,
                                t.tszamla as szamla,
                                s.nev,
                                b.bizszam,
                                t.szoveg, 
                                -t.osszeg, 
                                -t.devosszeg, 
                                t.devnem, 
                                t.afaalap, 
                                t.afakulcs, 
                                t.puazo, 
                                t.teljdatum, 
                                t.fizhatarido,
                                p.nev as partner_nev,
                                p.adoszam as partner_adoszam,
                                t.partner as partner_kod
                            FROM auditxml_tetelek t
                            JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                            JOIN auditxml_szamlaszamok s ON t.tszamla = s.tkod
                            LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                            WHERE t.kszamla = ?

                            UNION ALL

                            SELECT 
                                t.bizid,
                                t.kszamla as szamla,
                                s.nev,
                                b.bizszam,
                                t.szoveg, 
                                t.osszeg, 
                                t.devosszeg, 
                                t.devnem, 
                                t.afaalap, 
                                t.afakulcs, 
                                t.puazo, 
                                t.teljdatum, 
                                t.fizhatarido,
                                p.nev as partner_nev,
                                p.adoszam as partner_adoszam,
                                t.partner as partner_kod
                            FROM auditxml_tetelek t
                            JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                            JOIN auditxml_szamlaszamok s ON t.kszamla = s.tkod
                            LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
                            WHERE t.tszamla = ?
                            
                            ORDER BY 12 DESC NULLS LAST";

                // Parameters: first _tkod for debit side filter, second for credit side filter
                var p1 = cmd.CreateParameter(); p1.Value = _tkod; cmd.Parameters.Add(p1);
                // The parameters are positional. The first binds to the ? in the kszamla branch
                // and the second to the one in the tszamla branch, and both get the same code.
                var p2 = cmd.CreateParameter(); p2.Value = _tkod; cmd.Parameters.Add(p2);

                decimal totalDebit = 0;
                decimal totalCredit = 0;
                int count = 0;

                // The ordinals below follow the SELECT list order, 0 through 15. Adding or moving
                // a column in the query shifts every later index.
                using var reader = cmd.ExecuteReader();
                int fieldCount = reader.FieldCount;

                while (reader.Read())
                {
                    // Each NULL becomes an empty string, 0 or a null nullable. A missing bizid
                    // becomes 0, and the double-click handler treats 0 as "no document".
                    var tx = new AccountTransaction
                    {
                        BizID = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        Szamla = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        SzamlaNev = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        BizSzam = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        Szoveg = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        Osszeg = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                        DevOsszeg = reader.IsDBNull(6) ? (decimal?)null : reader.GetDecimal(6),
                        DevNem = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        AfaAlap = reader.IsDBNull(8) ? (decimal?)null : reader.GetDecimal(8),
                        AfaKulcs = reader.IsDBNull(9) ? "" : reader.GetString(9),
                        PuAzo = reader.IsDBNull(10) ? "" : reader.GetString(10),
                        TeljDatum = reader.IsDBNull(11) ? (DateTime?)null : reader.GetDateTime(11),
                        FizHatarido = reader.IsDBNull(12) ? (DateTime?)null : reader.GetDateTime(12),
                        PartnerNev = reader.IsDBNull(13) ? "" : reader.GetString(13),
                        PartnerAdoszam = reader.IsDBNull(14) ? "" : reader.GetString(14),
                        PartnerKod = reader.IsDBNull(15) ? "" : reader.GetString(15)
                    };

                    transactions.Add(tx);
                    count++;

                    if (tx.Osszeg > 0)
                        totalDebit += tx.Osszeg;
                    else
                        totalCredit += Math.Abs(tx.Osszeg);
                }

                stopwatch.Stop();

                _allTransactions = transactions;
                // Setting Filter on the default view makes the grid show only rows that
                // TransactionFilter accepts. The predicate reads the controls' current values, so
                // the view must be refreshed whenever they change.
                _transactionsView = CollectionViewSource.GetDefaultView(transactions);
                _transactionsView.Filter = TransactionFilter;
                dataGridTransactions.ItemsSource = _transactionsView;

                // The statistics are taken from the view, not from the raw list, so a later filter
                // change recounts them through the same method.
                UpdateStatistics();

                // Update summary
                txtAccountSummary.Text = $"Tételek betöltve: {count:N0} db • Lekérdezési idő: {stopwatch.ElapsedMilliseconds} ms";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba a tételek betöltése közben:\n\n{ex.Message}",
                                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A context menu does not open on a left click by default. Setting PlacementTarget and
        /// Placement positions the menu under the button that was clicked.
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

        // ==================== EXCEL EXPORT ====================
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The view is null if loading failed or the account code was empty.
                if (_transactionsView == null)
                {
                    MessageBox.Show("Nincs exportálható adat.", "Excel export",
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A már szűrt / rendezett nézetből gyűjtjük az adatokat
                var transactions = new List<AccountTransaction>();
                // Enumerating the view returns only the rows that pass the filter, in the grid's
                // current sort order. The export therefore matches what the user sees.
                foreach (AccountTransaction tx in _transactionsView)
                    transactions.Add(tx);

                if (transactions.Count == 0)
                {
                    MessageBox.Show("A szűrés eredménye üres, nincs exportálható tétel.",
                                    "Excel export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The timestamp in the default file name makes repeated exports of the same
                // account produce different names.
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel fájl (*.xlsx)|*.xlsx",
                    FileName = $"Szamla_{_tkod}_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                    Title = "Excel export mentése",
                    OverwritePrompt = false
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                // Oszlopfejlécek
                var columnNames = new Dictionary<string, string>
                {
                    { "Szamla", "Ellenszámla" },
                    { "SzamlaNev", "Számla neve" },
                    { "PartnerNev", "Partner neve" },
                    { "PartnerAdoszam", "Partner adószám" },
                    { "BizSzam", "Bizonylatszám" },
                    { "Szoveg", "Szöveg" },
                    { "Osszeg", "Összeg" },
                    { "DevOsszeg", "Deviza összeg" },
                    { "DevNem", "Devizanem" },
                    { "AfaAlap", "ÁFA alap" },
                    { "AfaKulcs", "ÁFA kulcs" },
                    { "PuAzo", "PU azonosító" },
                    { "TeljDatum", "Teljesítés dátuma" },
                    { "FizHatarido", "Fizetési határidő" }
                };

                // DataTable
                var dataTable = new DataTable();
                // The order of these columns is the order of the cells in each Rows.Add call
                // below. The two must change together, or values land under the wrong header.
                dataTable.Columns.Add("Szamla", typeof(string));
                dataTable.Columns.Add("SzamlaNev", typeof(string));
                dataTable.Columns.Add("PartnerNev", typeof(string));
                dataTable.Columns.Add("PartnerAdoszam", typeof(string));
                dataTable.Columns.Add("BizSzam", typeof(string));
                dataTable.Columns.Add("Szoveg", typeof(string));
                dataTable.Columns.Add("Osszeg", typeof(decimal));
                dataTable.Columns.Add("DevOsszeg", typeof(decimal));
                dataTable.Columns.Add("DevNem", typeof(string));
                dataTable.Columns.Add("AfaAlap", typeof(decimal));
                dataTable.Columns.Add("AfaKulcs", typeof(string));
                dataTable.Columns.Add("PuAzo", typeof(string));
                dataTable.Columns.Add("TeljDatum", typeof(DateTime));
                dataTable.Columns.Add("FizHatarido", typeof(DateTime));

                foreach (var tx in transactions)
                {
                    // Missing optional amounts and dates go in as DBNull.Value, the DataTable
                    // marker for an empty cell. The typed decimal and DateTime columns then accept
                    // the row.
                    dataTable.Rows.Add(
                        tx.Szamla,
                        tx.SzamlaNev,
                        tx.PartnerNev,
                        tx.PartnerAdoszam,
                        tx.BizSzam,
                        tx.Szoveg,
                        tx.Osszeg,
                        tx.DevOsszeg ?? (object)DBNull.Value,
                        tx.DevNem,
                        tx.AfaAlap ?? (object)DBNull.Value,
                        tx.AfaKulcs,
                        tx.PuAzo,
                        tx.TeljDatum ?? (object)DBNull.Value,
                        tx.FizHatarido ?? (object)DBNull.Value
                    );
                }

                // Gets the table, the target path, a title and subtitle built from the account,
                // and the technical-to-header name map. The map supplies the column captions.
                ExcelExportService.ExportDataTable(
                    this,
                    dataTable,
                    saveFileDialog.FileName,
                    $"Számla: {_tkod} - {_accountName}",
                    "Számla tételek",
                    null,
                    columnNames,
                    _tkod,
                    null,
                    null,
                    null,
                    true
                );
            }
            catch (Exception ex)
            {
                // Clears any cursor override that may still be active when an exception escapes,
                // then reports the error.
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba az Excel export közben:\n\n{ex.Message}",
                                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==================== PDF EXPORT ====================
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_transactionsView == null)
                {
                    MessageBox.Show("Nincs exportálható adat.", "PDF export",
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A már szűrt / rendezett nézetből gyűjtjük az adatokat
                var transactions = new List<AccountTransaction>();
                foreach (AccountTransaction tx in _transactionsView)
                    transactions.Add(tx);

                if (transactions.Count == 0)
                {
                    MessageBox.Show("A szűrés eredménye üres, nincs exportálható tétel.",
                                    "PDF export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Oszlop-kiválasztó ablak
                var availableColumns = new ObservableCollection<PdfColumnItem>
                {
                    new PdfColumnItem { TechnicalName = "Szamla",         DisplayName = "Ellenszámla",          IsSelected = true,  Order = 0 },
                    new PdfColumnItem { TechnicalName = "SzamlaNev",      DisplayName = "Számla neve",           IsSelected = true,  Order = 1 },
                    new PdfColumnItem { TechnicalName = "PartnerNev",     DisplayName = "Partner neve",          IsSelected = true,  Order = 2 },
                    new PdfColumnItem { TechnicalName = "PartnerAdoszam", DisplayName = "Partner adószám",       IsSelected = false, Order = 3 },
                    new PdfColumnItem { TechnicalName = "BizSzam",        DisplayName = "Bizonylatszám",           IsSelected = true,  Order = 4 },
                    new PdfColumnItem { TechnicalName = "Szoveg",         DisplayName = "Szöveg",                IsSelected = true,  Order = 5 },
                    new PdfColumnItem { TechnicalName = "Osszeg",         DisplayName = "Összeg",                IsSelected = true,  Order = 6 },
                    new PdfColumnItem { TechnicalName = "DevOsszeg",      DisplayName = "Deviza összeg",         IsSelected = false, Order = 7 },
                    new PdfColumnItem { TechnicalName = "DevNem",         DisplayName = "Devizanem",             IsSelected = false, Order = 8 },
                    new PdfColumnItem { TechnicalName = "AfaAlap",        DisplayName = "ÁFA alap",              IsSelected = false, Order = 9 },
                    new PdfColumnItem { TechnicalName = "AfaKulcs",       DisplayName = "ÁFA kulcs",             IsSelected = false, Order = 10 },
                    new PdfColumnItem { TechnicalName = "TeljDatum",      DisplayName = "Teljesítés dátuma",     IsSelected = true,  Order = 11 },
                    new PdfColumnItem { TechnicalName = "FizHatarido",    DisplayName = "Fizetési határidő",     IsSelected = false, Order = 12 },
                    new PdfColumnItem { TechnicalName = "PuAzo",          DisplayName = "PU azonosító",          IsSelected = false, Order = 13 }
                };
                // The dialog starts from the default selection flags and Order values above. The
                // user picks which columns appear; the PDF columns come from its result.
                var columnDialog = new PdfColumnSelectorDialog(availableColumns)
                {
                    Owner = this
                };
                if (columnDialog.ShowDialog() != true)
                    return;

                // The order of this list sets the order of the PDF columns, widths, headers and
                // cells alike.
                var selectedColumns = columnDialog.SelectedColumns.ToList();
                if (selectedColumns.Count == 0)
                {
                    MessageBox.Show("Legalább egy oszlopot ki kell választani!",
                                    "Nincs kiválasztott oszlop",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Save dialog
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "PDF fájl (*.pdf)|*.pdf",
                    FileName = $"Szamla_{_tkod}_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                    Title = "PDF export mentése"
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                // The wait cursor covers the synchronous PDF generation. If generation throws, the
                // outer catch resets the cursor.
                Mouse.OverrideCursor = Cursors.Wait;
                ExportTransactionsToPdf(transactions, selectedColumns, saveFileDialog.FileName);
                Mouse.OverrideCursor = null;

                var result = MessageBox.Show(
                    $"A PDF fájl sikeresen létrehozva!\n\n" +
                    $"Fájl: {saveFileDialog.FileName}\n" +
                    $"Exportált sorok: {transactions.Count:N0}\n\n" +
                    $"Szeretné megnyitni a fájlt?",
                    "Export kész",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute makes the operating system open the file with whatever
                        // program handles .pdf files.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = saveFileDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Nem sikerült megnyitni a fájlt:\n\n{ex.Message}",
                                        "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba a PDF export közben:\n\n{ex.Message}",
                                "PDF export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a landscape A4 QuestPDF document: a title header, a table with one column per
        /// selected item and a closing row count, and a footer with page numbers. The column
        /// definitions, header cells and data cells all loop over the same selectedColumns list,
        /// and QuestPDF fills table cells left to right. Each transaction must therefore add
        /// exactly selectedColumns.Count cells to keep the rows aligned.
        /// </summary>
        private void ExportTransactionsToPdf(
            List<AccountTransaction> transactions,
            List<PdfColumnItem> selectedColumns,
            string filePath)
        {
            // QuestPDF requires a license type before a document is generated. Setting it here
            // covers every export from this window.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

            // ToString(3) keeps major.minor.build, for example 2.4.1. If the assembly has no
            // version, "1.0.0" is used.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

            QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                    // The header repeats on every page: the account title on the left and company
                    // and export-time information on the right, followed by a horizontal rule in
                    // the accent color.
                    page.Header().Column(column =>
                    {
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Column(titleColumn =>
                            {
                                titleColumn.Item().Text($"Számla: {_tkod} - {_accountName}")
                                           .FontSize(16).Bold().FontColor("#7C3AED");

                                titleColumn.Item().PaddingTop(2).Text("Számla tételek")
                                           .FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                            });

                            row.AutoItem().PaddingLeft(20).AlignRight().Column(infoColumn =>
                            {
                                // The company block is skipped when no company is open in the
                                // application settings. The export time is still printed.
                                if (NortaLio.Models.AppSettings.Instance.OpenCompanyInfo != null)
                                {
                                    infoColumn.Item().AlignRight().Text(NortaLio.Models.AppSettings.Instance.OpenCompanyInfo.Cegnev)
                                               .FontSize(10).Bold().FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);

                                    infoColumn.Item().AlignRight().Text("Adószám: " + NortaLio.Models.AppSettings.Instance.OpenCompanyInfo.Adoszam)
                                               .FontSize(8).FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                                }

                                infoColumn.Item().PaddingTop(2).AlignRight()
                                           .Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                           .FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                            });
                        });

                        column.Item().PaddingTop(8).PaddingBottom(4)
                              .LineHorizontal(1).LineColor("#7C3AED");
                    });

                    page.Content().PaddingTop(8).Column(column =>
                    {
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Widths are relative. Szoveg gets 4, the two name columns 2.5,
                                // TeljDatum 1.3 and the rest 1.5; FizHatarido has no "Datum" in
                                // its name, so it gets 1.5. With the seven default columns the
                                // widths add up to 14.8, so Szoveg takes about 27% of the table
                                // width.
                                foreach (var col in selectedColumns)
                                {
                                    if (col.TechnicalName == "Szoveg")
                                        columns.RelativeColumn(4);
                                    else if (col.TechnicalName.Contains("Osszeg") || col.TechnicalName.Contains("Alap"))
                                        columns.RelativeColumn(1.5f);
                                    else if (col.TechnicalName.Contains("Datum"))
                                        columns.RelativeColumn(1.3f);
                                    else if (col.TechnicalName == "SzamlaNev" || col.TechnicalName == "PartnerNev")
                                        columns.RelativeColumn(2.5f);
                                    else
                                        columns.RelativeColumn(1.5f);
                                }
                            });

                            table.Header(header =>
                            {
                                // Table.Header cells are repeated at the top of each page when the
                                // table continues onto the next one.
                                foreach (var col in selectedColumns)
                                {
                                    header.Cell().Element(CellStyle).Text(col.DisplayName)
                                          .FontSize(7).SemiBold();
                                }
                            });

                            foreach (var tx in transactions)
                            {
                                foreach (var col in selectedColumns)
                                {
                                    // Values are looked up by technical name and formatted the
                                    // same way for every column. Null values print as empty cells.
                                    object value = GetPropertyValue(tx, col.TechnicalName);
                                    string text = FormatValue(value, col.TechnicalName);

                                    // The same name test as the width rules marks the amount
                                    // columns (Osszeg, DevOsszeg, AfaAlap), and these are
                                    // right-aligned so the figures line up.
                                    if (col.TechnicalName.Contains("Osszeg") || col.TechnicalName.Contains("Alap"))
                                    {
                                        table.Cell().Element(c => c
                                            .BorderBottom(0.5f)
                                            .BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                            .PaddingVertical(3)
                                            .PaddingHorizontal(3)
                                            .AlignRight())
                                            .Text(text)
                                            .FontSize(7);
                                    }
                                    else
                                    {
                                        table.Cell().Element(c => c
                                            .BorderBottom(0.5f)
                                            .BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                            .PaddingVertical(3)
                                            .PaddingHorizontal(3))
                                            .Text(text)
                                            .FontSize(7);
                                    }
                                }
                            }

                            // A single cell spans every selected column, so it fills one full row
                            // below the data.
                            table.Cell()
                                .ColumnSpan((uint)selectedColumns.Count)
                                .Background("#7C3AED")
                                .PaddingVertical(8)
                                .PaddingHorizontal(8)
                                .Text($"Sorok száma: {transactions.Count:N0}")
                                .FontSize(9).Bold().FontColor(QuestPDF.Helpers.Colors.White);
                        });
                    });

                    page.Footer()
                        .BorderTop(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2)
                        .PaddingTop(8)
                        .Row(row =>
                        {
                            row.RelativeItem().AlignLeft()
                               .Text($"Business Data Wizard v{version}")
                               .FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);

                            // CurrentPageNumber and TotalPages are filled in by QuestPDF during
                            // layout, so the total is correct even though the page count is not
                            // known here.
                            row.RelativeItem().AlignCenter().Text(text =>
                            {
                                text.Span("Oldal ");
                                text.CurrentPageNumber();
                                text.Span(" / ");
                                text.TotalPages();
                            });

                            row.RelativeItem().AlignRight()
                               .Text($"{DateTime.Now:yyyy. MM. dd.}")
                               .FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                        });
                });
            }).GeneratePdf(filePath);

            // Style for header cells only: a thicker bottom border in the accent color and more
            // padding than the data cells.
            static QuestPDF.Infrastructure.IContainer CellStyle(QuestPDF.Infrastructure.IContainer container)
            {
                return container
                    .BorderBottom(2)
                    .BorderColor("#7C3AED")
                    .PaddingVertical(5)
                    .PaddingHorizontal(3);
            }
        }

        /// <summary>
        /// Maps a column's technical name to the matching property. An unknown name gives null,
        /// which FormatValue prints as an empty string, so a misspelled name in the column list
        /// yields a blank column rather than an error.
        /// </summary>
        private object GetPropertyValue(AccountTransaction tx, string propertyName)
        {
            return propertyName switch
            {
                "Szamla" => tx.Szamla,
                "SzamlaNev" => tx.SzamlaNev,
                "BizSzam" => tx.BizSzam,
                "Szoveg" => tx.Szoveg,
                "Osszeg" => tx.Osszeg,
                "DevOsszeg" => tx.DevOsszeg,
                "DevNem" => tx.DevNem,
                "AfaAlap" => tx.AfaAlap,
                "AfaKulcs" => tx.AfaKulcs,
                "PuAzo" => tx.PuAzo,
                "TeljDatum" => tx.TeljDatum,
                "FizHatarido" => tx.FizHatarido,
                "PartnerNev" => tx.PartnerNev,
                "PartnerAdoszam" => tx.PartnerAdoszam,
                _ => null
            };
        }

        /// <summary>
        /// A nullable decimal or DateTime boxes either to null or to its underlying value. The type
        /// tests below therefore also catch the nullable amount and date properties.
        /// </summary>
        private string FormatValue(object value, string propertyName)
        {
            if (value == null) return "";

            if (value is DateTime dt)
                return dt.ToString("yyyy-MM-dd");

            // "N2" uses the current culture's group and decimal separators with two decimals.
            if (value is decimal dec)
                return dec.ToString("N2");

            return value.ToString() ?? "";
        }

        /// <summary>
        /// Runs for each row on every Refresh. A row is kept only if it passes all three
        /// conditions: the text search, the from date and the to date. A condition whose control is
        /// empty or null imposes no limit.
        /// </summary>
        private bool TransactionFilter(object item)
        {
            if (item is not AccountTransaction transaction)
                return false;

            // The search is trimmed and compared in lower case as a substring. It matches if any
            // of the five text fields contains it.
            var searchText = txtSearchText?.Text?.Trim().ToLower() ?? "";
            if (!string.IsNullOrEmpty(searchText))
            {
                bool matchesSearch =
                    (transaction.Szoveg?.ToLower().Contains(searchText) ?? false) ||
                    (transaction.BizSzam?.ToLower().Contains(searchText) ?? false) ||
                    (transaction.Szamla?.ToLower().Contains(searchText) ?? false) ||
                    (transaction.SzamlaNev?.ToLower().Contains(searchText) ?? false) ||
                    (transaction.PartnerNev?.ToLower().Contains(searchText) ?? false);

                if (!matchesSearch)
                    return false;
            }

            // Once either date bound is set, rows without a TeljDatum are excluded. Both bounds
            // are inclusive.
            if (dpDateFrom?.SelectedDate.HasValue == true)
            {
                if (!transaction.TeljDatum.HasValue || transaction.TeljDatum.Value < dpDateFrom.SelectedDate.Value)
                    return false;
            }

            if (dpDateTo?.SelectedDate.HasValue == true)
            {
                if (!transaction.TeljDatum.HasValue || transaction.TeljDatum.Value > dpDateTo.SelectedDate.Value)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Recounts from the filtered view, so the figures follow the filter. Positive Osszeg adds
        /// to debit, and zero or negative adds its absolute value to credit. For amounts 1000, -400
        /// and 0: count 3, debit 1000, credit 400, balance 600. Only Osszeg is summed, and the
        /// labels always say HUF.
        /// </summary>
        private void UpdateStatistics()
        {
            if (_transactionsView == null)
                return;

            decimal totalDebit = 0;
            decimal totalCredit = 0;
            int count = 0;

            foreach (AccountTransaction tx in _transactionsView)
            {
                count++;

                if (tx.Osszeg > 0)
                    totalDebit += tx.Osszeg;
                else
                    totalCredit += Math.Abs(tx.Osszeg);
            }

            txtTotalCount.Text = $"{count:N0} db";
            txtTotalDebit.Text = $"{totalDebit:N2} HUF";
            txtTotalCredit.Text = $"{totalCredit:N2} HUF";
            txtBalance.Text = $"{(totalDebit - totalCredit):N2} HUF";
        }

        private void TxtSearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh must come before UpdateStatistics. The statistics enumerate the view, which
            // would otherwise still hold the rows from the previous filter.
            _transactionsView?.Refresh();
            UpdateStatistics();
        }

        private void DateFilter_Changed(object? sender, SelectionChangedEventArgs? e)
        {
            _transactionsView?.Refresh();
            UpdateStatistics();
        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // All three inputs are cleared before one final Refresh, so the view is rebuilt with
            // every filter empty.
            txtSearchText.Text = "";
            dpDateFrom.SelectedDate = null;
            dpDateTo.SelectedDate = null;

            _transactionsView?.Refresh();
            UpdateStatistics();
        }

        /// <summary>
        /// Opens a related window based on which cell of the selected row was double-clicked. The
        /// first click of the double click has already set SelectedItem to that row. The new
        /// windows are modeless, so several can stay open alongside this one.
        /// </summary>
        private void DataGridTransactions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (dataGridTransactions.SelectedItem is AccountTransaction transaction)
                {
                    // Determine which column was clicked
                    if (sender is not DataGrid grid)
                        return;
                    // HitTest returns the innermost visual under the mouse. FindVisualParent
                    // climbs from there to the containing cell, and clicks on headers, scrollbars
                    // or empty space yield no cell.
                    var hit = VisualTreeHelper.HitTest(grid, e.GetPosition(grid));
                    if (hit == null)
                        return;
                    var cell = DataGridNavigationHelper.FindVisualParent<DataGridCell>(hit.VisualHit);
                    if (cell == null)
                        return; // Double-clicked on header or empty area

                    // DisplayIndex is the column's current on-screen position. If the user drags
                    // columns into another order, these numbers point at different columns.
                    int columnIndex = cell.Column.DisplayIndex;

                    // Column 0 = Ellenszámla (szamla)
                    if (columnIndex == 0)
                    {
                        if (string.IsNullOrEmpty(transaction.Szamla))
                        {
                            MessageBox.Show("Nincs ellenszámla a kiválasztott tételben.",
                                            "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // Opens this same window type for the counter account. The new window
                        // looks its own name up from the code, and the static offset cascades it
                        // from the others.
                        var accountWindow = new AccountDetailsWindowView(_connectionString, transaction.Szamla, "", transaction.Szamla);
                        accountWindow.Show(); // Show instead of ShowDialog - parent window stays open
                    }
                    // Column 2 = Partner neve (partner_nev)
                    // Column 3 = Partner adószám (partner_adoszam)
                    else if (columnIndex == 2 || columnIndex == 3)
                    {
                        if (string.IsNullOrEmpty(transaction.PartnerKod))
                        {
                            MessageBox.Show("Nincs partner hozzárendelve a kiválasztott tételhez.",
                                            "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // The partner window is keyed by PartnerKod, so a row with a partner name
                        // but no code cannot be opened.
                        var partnerWindow = new PartnerDetailsWindowView(_connectionString, transaction.PartnerKod, transaction.PartnerNev);
                        partnerWindow.Show(); // Show instead of ShowDialog - parent window stays open
                    }
                    // Column 4 = Bizonylatszám (bizszam)
                    else if (columnIndex == 4)
                    {
                        // BizID is 0 when the query returned no bizid, because LoadTransactions
                        // maps NULL to 0.
                        if (transaction.BizID == 0)
                        {
                            MessageBox.Show("Nincs bizonylat azonosító a kiválasztott tételben.",
                                            "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        var documentWindow = new DocumentDetailsView(_connectionString, transaction.BizID);
                        documentWindow.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba a részletek megjelenítése közben:\n\n{ex.Message}",
                                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
