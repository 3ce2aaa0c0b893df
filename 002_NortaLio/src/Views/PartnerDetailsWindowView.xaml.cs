/*
 * Shows one partner's details and booked items in a window. The constructor first reads the
 * partner's name and tax numbers. It then loads every item line for that partner code into a list,
 * wraps the list in a filterable collection view and binds that view to the grid. The search box
 * and the two date pickers drive TransactionFilter through view refreshes. Both export buttons
 * walk that same view, so the Excel and PDF files contain only the rows that pass the filter, in
 * the view's order. Double-clicking one of the first three grid columns opens a document or
 * account detail window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using NortaLio.Services;
using NortaLio.Models;
using Microsoft.Win32;
using QuestPDF.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using ClosedXML.Excel;
using Colors = QuestPDF.Helpers.Colors;

namespace NortaLio.Views
{
    /// <summary>
    /// Partner (szállító) részletek ablak - Tételek és statisztikák
    /// </summary>
    public partial class PartnerDetailsWindowView : Window
    {
        /// <summary>
        /// Passed to every read-only connection opened here, and handed on to the document and
        /// account windows opened by double-click.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// The single query parameter in both loads, and part of the export file names; when it is
        /// empty, LoadTransactions returns before building the view.
        /// </summary>
        private string _partnerCode;
        /// <summary>
        /// Name supplied by the caller; shown in the title when the database has no matching row or
        /// a NULL name, or when the partner query throws.
        /// </summary>
        private string _partnerName;
        /// <summary>
        /// Stays null until LoadTransactions succeeds; the export buttons check for that and the
        /// filter handlers use null-conditional calls, so a skipped or failed load leaves an empty
        /// but usable window.
        /// </summary>
        private System.ComponentModel.ICollectionView _transactionsView;

        // Ablak ofszet számláló (lépcsőzetes nyitáshoz)
        private static int _windowOffset = 0;
        /// <summary>
        /// Step added to the static offset counter for every window built; the counter is shared by
        /// all instances, so successive windows open 30, 60, … px further right and down.
        /// </summary>
        private const int OFFSET_INCREMENT = 30;

        /// <summary>
        /// Both loads run synchronously inside the constructor, so the queries finish before the
        /// caller can show the window.
        /// </summary>
        public PartnerDetailsWindowView(string connectionString, string partnerCode, string partnerName)
        {
            InitializeComponent();
            
            _connectionString = connectionString;
            _partnerCode = partnerCode;
            _partnerName = partnerName;

            // Ofszet alkalmazása (lépcsőzetes nyitáshoz)
            _windowOffset += OFFSET_INCREMENT;
            // Trace: the counter grows by 30 per construction to 30, 60, …, 300; the eleventh
            // window pushes it to 330, which is over 300, so it drops to 0 and that window opens
            // with no shift.
            if (_windowOffset > 300) _windowOffset = 0; // Reset 300 px után

            // Loaded event-ben állítjuk az ofszetet (WindowStartupLocation.CenterOwner felülírása)
            this.Loaded += (s, e) =>
            {
                // The handler reads the static counter when Loaded fires, not when the window was
                // constructed, so it applies whatever value the counter holds at that moment;
                // shifting in Loaded runs after the startup location has already placed the
                // window.
                this.Left += _windowOffset;
                this.Top += _windowOffset;
            };

            // Order matters: LoadPartnerInfo fills txtPartnerSummary first, and LoadTransactions
            // appends its timing text to whatever is there, including an error message from a
            // failed partner query.
            LoadPartnerInfo();
            LoadTransactions();
        }

        private void LoadPartnerInfo()
        {
            try
            {
                // The using declarations dispose the connection, command and reader when the try
                // block exits, also when an exception jumps to the catch.
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);
                using var cmd = conn.CreateCommand();

                // The positional ? placeholder is filled by the single unnamed parameter added
                // below; LIMIT 1 keeps only the first row if the code occurs more than once.
                cmd.CommandText = @"
                            SELECT nev, adoszam, euadoszam 
                            FROM auditxml_partnerek 
                            WHERE kod = ? 
                            LIMIT 1";

                var param = cmd.CreateParameter();
                param.Value = _partnerCode;
                cmd.Parameters.Add(param);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // A NULL name falls back to the caller's name; NULL tax numbers become empty
                    // strings so the checks below skip them.
                    string nev = reader.IsDBNull(0) ? _partnerName : reader.GetString(0);
                    string adoszam = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    string euadoszam = reader.IsDBNull(2) ? "" : reader.GetString(2);

                    txtPartnerTitle.Text = $"Partner: {_partnerCode} - {nev}";
                    
                    // Ősszefoglaló sor: Adószámok
                    string summaryText = "";
                    // Each tax number is added only when present. With only the domestic one, the
                    // text ends in a trailing space; with neither, the summary is empty and
                    // LoadTransactions later shows just the timing.
                    if (!string.IsNullOrEmpty(adoszam))
                        summaryText += $"Adószám: {adoszam} ";
                    if (!string.IsNullOrEmpty(euadoszam))
                        summaryText += $"EU Adószám: {euadoszam}";
                    
                    txtPartnerSummary.Text = summaryText;
                }
                else
                {
                    // No matching partner row: the title uses the caller's name and the summary is
                    // cleared so the timing text stands alone.
                    txtPartnerTitle.Text = $"Partner: {_partnerCode} - {_partnerName}";
                    txtPartnerSummary.Text = "";
                }
            }
            catch (Exception ex)
            {
                // Any failure (connection, query, cast) keeps the window open; the title drops the
                // code and the error text goes into the summary line, where the timing text is
                // later appended.
                txtPartnerTitle.Text = $"Partner: {_partnerName}";
                txtPartnerSummary.Text = $"Hiba az adatok lekérdezésekor: {ex.Message}";
            }
        }

        private void LoadTransactions()
        {
            try
            {
                // Without a code there is nothing to query; returning leaves _transactionsView
                // null, which the export and filter handlers check for.
                if (string.IsNullOrEmpty(_partnerCode))
                    return;

                // Times opening the connection, running the query and reading every row, but not
                // building the view.
                var stopwatch = Stopwatch.StartNew();
                var transactions = new System.Collections.Generic.List<PartnerTransaction>();
                int count = 0;

                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);
                using var cmd = conn.CreateCommand();

                // The inner join keeps only item lines whose bizid has a row in the document
                // table, which supplies the document number; the newest fulfilment dates come
                // first and lines without a date go last.
                cmd.CommandText = @"
                            SELECT 
                                t.bizid,
                                b.bizszam,
                                t.szoveg, 
                                t.tszamla,
                                t.kszamla,
                                t.osszeg, 
                                t.devosszeg, 
                                t.devnem, 
                                t.teljdatum, 
                                t.fizhatarido
                            FROM auditxml_tetelek t
                            JOIN auditxml_bizonylatok b ON t.bizid = b.bizid
                            WHERE t.partner = ?
                            ORDER BY t.teljdatum DESC NULLS LAST";

                var param = cmd.CreateParameter();
                param.Value = _partnerCode;
                cmd.Parameters.Add(param);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Each NULL column gets a neutral value: 0 for the document ID (the
                    // double-click handler treats 0 as no document), empty strings for text, 0 for
                    // the HUF amount, and null for the foreign amount and both dates.
                    var tx = new PartnerTransaction
                    {
                        BizID = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        BizSzam = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        Szoveg = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        TSzamla = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        KSzamla = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        Osszeg = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                        DevOsszeg = reader.IsDBNull(6) ? (decimal?)null : reader.GetDecimal(6),
                        DevNem = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        TeljDatum = reader.IsDBNull(8) ? (DateTime?)null : reader.GetDateTime(8),
                        FizHatarido = reader.IsDBNull(9) ? (DateTime?)null : reader.GetDateTime(9)
                    };

                    transactions.Add(tx);
                    // count always equals transactions.Count and is used only in the summary text.
                    count++;
                }

                stopwatch.Stop();

                // DataGrid-hez CollectionView (szűréshez és rendezéshez)
                _transactionsView = CollectionViewSource.GetDefaultView(transactions);
                // The filter is attached once here; later changes to the search box or date
                // pickers take effect only when a handler calls Refresh. Binding the grid to the
                // view rather than the list is what lets the exports enumerate exactly the rows
                // the grid shows.
                _transactionsView.Filter = TransactionFilter;
                dataGridTransactions.ItemsSource = _transactionsView;

                // Ősszefoglaló sor frissítése - IDŐJELZÉSSEL
                var timingText = $"Tételek betöltve: {count:N0} db • Lekérdezési idő: {stopwatch.ElapsedMilliseconds} ms";
                
                // Ha van adószáms info, akkor hozzáfűzzük, különben csak a timing
                if (!string.IsNullOrEmpty(txtPartnerSummary.Text))
                    txtPartnerSummary.Text += " • " + timingText;
                else
                    txtPartnerSummary.Text = timingText;
            }
            catch (Exception ex)
            {
                // A load failure is reported in a message box; the grid stays unbound and the
                // summary keeps only the partner text.
                MessageBox.Show($"Hiba a tételek betöltése közben:\n\n{ex.Message}", 
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The view is null when the partner code was empty or the load threw.
                if (_transactionsView == null)
                {
                    MessageBox.Show("Nincs exportálható adat.", "Excel export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var filteredTransactions = new System.Collections.Generic.List<PartnerTransaction>();
                // Enumerating the view yields only the rows that pass TransactionFilter, in the
                // view's current order, so the file matches the grid; copying them into a list
                // fixes the row set before the dialogs open.
                foreach (PartnerTransaction tx in _transactionsView)
                {
                    filteredTransactions.Add(tx);
                }

                // A filter can leave no rows; the user is told, and no file dialog appears.
                if (filteredTransactions.Count == 0)
                {
                    MessageBox.Show("A szűrés eredménye üres, nincs exportálható tétel.", "Excel export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The suggested name combines the partner code with a timestamp down to the
                // second, in the form Partner_<code>_<yyyy-MM-dd>_<HHmmss>.xlsx; cancelling
                // returns before any workbook is built.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel fájl (*.xlsx)|*.xlsx",
                    FileName = $"Partner_{_partnerCode}_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                    Title = "Excel export mentése"
                };

                if (saveDialog.ShowDialog() != true)
                    return;

                // The wait cursor stays on until the save finishes; both the success path and the
                // catch set it back to null.
                Mouse.OverrideCursor = Cursors.Wait;

                // The using declaration disposes the workbook on every exit from the try block.
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var ws = workbook.Worksheets.Add("Partner tételek");

                // Fejléc
                int row = 1;
                // The title row copies the window title and is merged across the nine data columns
                // so it spans the table width.
                ws.Cell(row, 1).Value = txtPartnerTitle.Text;
                ws.Range(row, 1, row, 9).Merge();
                var title = ws.Cell(row, 1);
                title.Style.Font.FontSize = 18;
                title.Style.Font.Bold = true;
                title.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
                row++;

                ws.Cell(row, 1).Value = "Partner tételek";
                ws.Range(row, 1, row, 9).Merge();
                var subtitle = ws.Cell(row, 1);
                subtitle.Style.Font.FontSize = 11;
                subtitle.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#6B7280");
                row++;

                row++; // Üres sor

                // Cég info
                if (AppSettings.Instance.OpenCompanyInfo != null)
                {
                    // Company rows are written only when a company is open; otherwise the export
                    // time and the table move up two rows.
                    ws.Cell(row, 1).Value = "Cég:";
                    ws.Cell(row, 2).Value = AppSettings.Instance.OpenCompanyInfo.Cegnev;
                    ws.Range(row, 2, row, 9).Merge();
                    ws.Cell(row, 1).Style.Font.Bold = true;
                    row++;

                    ws.Cell(row, 1).Value = "Adószám:";
                    ws.Cell(row, 2).Value = AppSettings.Instance.OpenCompanyInfo.Adoszam;
                    ws.Range(row, 2, row, 9).Merge();
                    ws.Cell(row, 1).Style.Font.Bold = true;
                    row++;
                }

                ws.Cell(row, 1).Value = "Exportálva:";
                ws.Cell(row, 2).Value = DateTime.Now.ToString("yyyy. MM. dd. HH:mm");
                ws.Range(row, 2, row, 9).Merge();
                ws.Cell(row, 1).Style.Font.Bold = true;
                row++;

                row++; // Üres sor

                // Táblázat fejléc
                int headerRow = row;
                // The header row position depends on the company block. With it: title 1, subtitle
                // 2, blank 3, company 4–5, export time 6, blank 7, so headers land on row 8 and
                // data starts at row 9. Without it, headers land on row 6.
                ws.Cell(headerRow, 1).Value = "Bizonylatszám";
                ws.Cell(headerRow, 2).Value = "Tartozik számla";
                ws.Cell(headerRow, 3).Value = "Követel számla";
                ws.Cell(headerRow, 4).Value = "Szöveg";
                ws.Cell(headerRow, 5).Value = "Összeg (HUF)";
                ws.Cell(headerRow, 6).Value = "Deviza összeg";
                ws.Cell(headerRow, 7).Value = "Devizanem";
                ws.Cell(headerRow, 8).Value = "Teljesítés dátuma";
                ws.Cell(headerRow, 9).Value = "Fizetési határidő";

                // The nine header cells share one style: bold white text on the accent colour,
                // centred, with a thick bottom border.
                var headerRange = ws.Range(headerRow, 1, headerRow, 9);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Font.FontSize = 11;
                headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
                headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
                headerRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thick;

                ws.Row(headerRow).Height = 25;

                row++;

                // Tételek
                foreach (var tx in filteredTransactions)
                {
                    // Amounts and dates are assigned as typed values rather than text, so they
                    // stay numeric and date cells that the column formats set below can format.
                    ws.Cell(row, 1).Value = tx.BizSzam;
                    ws.Cell(row, 2).Value = tx.TSzamla;
                    ws.Cell(row, 3).Value = tx.KSzamla;
                    ws.Cell(row, 4).Value = tx.Szoveg;
                    ws.Cell(row, 5).Value = tx.Osszeg;
                    ws.Cell(row, 6).Value = tx.DevOsszeg;
                    ws.Cell(row, 7).Value = tx.DevNem;
                    ws.Cell(row, 8).Value = tx.TeljDatum;
                    ws.Cell(row, 9).Value = tx.FizHatarido;

                    // A thin light border under each data row separates the lines.
                    var rowRange = ws.Range(row, 1, row, 9);
                    rowRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    rowRange.Style.Border.BottomBorderColor = ClosedXML.Excel.XLColor.FromHtml("#E5E7EB");

                    row++;
                }

                // Oszlopszélességek
                ws.Column(1).Width = 20;
                // Widths are in Excel character units; the description column gets 40 because it
                // holds the longest text.
                ws.Column(2).Width = 15;
                ws.Column(3).Width = 15;
                ws.Column(4).Width = 40;
                ws.Column(5).Width = 15;
                ws.Column(6).Width = 15;
                ws.Column(7).Width = 10;
                ws.Column(8).Width = 18;
                ws.Column(9).Width = 18;

                // Number formátumok
                ws.Column(5).Style.NumberFormat.Format = "#,##0.00";
                // Formats are set on whole columns after the data is written; they also reach the
                // title and header cells in those columns but only change how numbers and dates
                // display.
                ws.Column(6).Style.NumberFormat.Format = "#,##0.00";
                ws.Column(8).Style.NumberFormat.Format = "yyyy-MM-dd";
                ws.Column(9).Style.NumberFormat.Format = "yyyy-MM-dd";

                // An exception here, for example when the target file is locked, lands in the
                // catch, which resets the cursor and reports the message.
                workbook.SaveAs(saveDialog.FileName);

                Mouse.OverrideCursor = null;

                // After the file is saved, the user may open it directly.
                var result = MessageBox.Show(
                    $"Az Excel fájl sikeresen létrehozva:\n{saveDialog.FileName}\n\nSzeretné megnyitni a fájlt?",
                    "Siker",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute lets the shell open the file with its associated
                        // application; launch failures are swallowed so a successful export is not
                        // reported as an error.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba az Excel export közben:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same view snapshot as the Excel export, then asks for the columns and a file
        /// name; the PDF is built only after both dialogs are confirmed.
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_transactionsView == null)
                {
                    MessageBox.Show("Nincs exportálható adat.", "PDF export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Only rows passing the filter, in the grid's order, go into the PDF.
                var filteredTransactions = new System.Collections.Generic.List<PartnerTransaction>();
                foreach (PartnerTransaction tx in _transactionsView)
                {
                    filteredTransactions.Add(tx);
                }

                if (filteredTransactions.Count == 0)
                {
                    MessageBox.Show("A szűrés eredménye üres, nincs exportálható tétel.", "PDF export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Oszlop-választó dialógus
                var availableColumns = new ObservableCollection<PdfColumnItem>
                {
                    new() { TechnicalName = "BizSzam", DisplayName = "Bizonylatszám", IsSelected = true, Order = 0 },
                    new() { TechnicalName = "TSzamla", DisplayName = "Tartozik számla", IsSelected = true, Order = 1 },
                    new() { TechnicalName = "KSzamla", DisplayName = "Követel számla", IsSelected = true, Order = 2 },
                    new() { TechnicalName = "Szoveg", DisplayName = "Szöveg", IsSelected = true, Order = 3 },
                    new() { TechnicalName = "Osszeg", DisplayName = "Összeg (HUF)", IsSelected = true, Order = 4 },
                    new() { TechnicalName = "DevOsszeg", DisplayName = "Deviza összeg", IsSelected = false, Order = 5 },
                    new() { TechnicalName = "DevNem", DisplayName = "Devizanem", IsSelected = false, Order = 6 },
                    new() { TechnicalName = "TeljDatum", DisplayName = "Teljesítés dátuma", IsSelected = true, Order = 7 },
                    new() { TechnicalName = "FizHatarido", DisplayName = "Fizetési határidő", IsSelected = false, Order = 8 }
                };

                // The preset list holds nine columns, six of them preselected. Each TechnicalName
                // must match a case in GetPartnerTransactionProperty and also drives column width
                // and alignment in the PDF builder. Setting Owner ties the dialog to this window.
                var columnSelector = new PdfColumnSelectorDialog(availableColumns) { Owner = this };
                if (columnSelector.ShowDialog() != true)
                    return;

                // ToList fixes the chosen columns; their order here becomes the left-to-right
                // column order in the PDF.
                var selectedColumns = columnSelector.SelectedColumns.ToList();
                if (selectedColumns.Count == 0)
                {
                    MessageBox.Show("Legalább egy oszlopot ki kell választani!", "Nincs kiválasztott oszlop", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Fájlmentés dialógus
                var saveDialog = new SaveFileDialog
                {
                    Filter = "PDF fájl (*.pdf)|*.pdf",
                    FileName = $"Partner_{_partnerCode}_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                    Title = "PDF export mentése"
                };

                if (saveDialog.ShowDialog() != true)
                    return;

                // PDF generálás
                Mouse.OverrideCursor = Cursors.Wait;

                // Generation runs synchronously on the UI thread behind the wait cursor; any
                // exception skips the success prompt and is handled by the catch.
                ExportPartnerTransactionsToPdf(filteredTransactions, selectedColumns, saveDialog.FileName);

                Mouse.OverrideCursor = null;

                // The row count reported here equals the number of data rows written to the PDF
                // table.
                var result = MessageBox.Show(
                    $"A PDF fájl sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\nExportált sorok: {filteredTransactions.Count:N0}\n\nSzeretné megnyitni a fájlt?",
                    "Export kész",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba a PDF export közben:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a single landscape page template that QuestPDF flows over as many pages as the
        /// rows need: a header with the window titles and company info, a table of the selected
        /// columns, and a footer with version, page numbers and date.
        /// </summary>
        private void ExportPartnerTransactionsToPdf(System.Collections.Generic.List<PartnerTransaction> transactions, List<PdfColumnItem> selectedColumns, string filePath)
        {
            // QuestPDF requires a license type to be set before generating; this sets Community on
            // every call.
            QuestPDF.Settings.License = LicenseType.Community;

            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape()); // Fekvő formátum, mert sok oszlop lehet
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                    // Header
                    page.Header().Column(column =>
                    {
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Column(titleColumn =>
                            {
                                // Title and summary are read from the window's text blocks, so the
                                // PDF repeats the tax numbers and load timing shown on screen.
                                titleColumn.Item().Text(txtPartnerTitle.Text)
                                    .FontSize(16).Bold().FontColor("#7C3AED");
                                titleColumn.Item().PaddingTop(2).Text(txtPartnerSummary.Text)
                                    .FontSize(9).FontColor(Colors.Grey.Darken2);
                            });

                            // AutoItem sizes the right-hand block to its content, and the title
                            // column takes the remaining width.
                            row.AutoItem().PaddingLeft(20).AlignRight().Column(infoColumn =>
                            {
                                if (AppSettings.Instance.OpenCompanyInfo != null)
                                {
                                    infoColumn.Item().AlignRight().Text(AppSettings.Instance.OpenCompanyInfo.Cegnev)
                                        .FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                                    infoColumn.Item().AlignRight().Text($"Adószám: {AppSettings.Instance.OpenCompanyInfo.Adoszam}")
                                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                                }
                                // The export time is printed even when no company is open.
                                infoColumn.Item().PaddingTop(2).AlignRight().Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                    .FontSize(7).FontColor(Colors.Grey.Medium);
                            });
                        });

                        // The accent line separates the page header from the table on every page.
                        column.Item().PaddingTop(8).PaddingBottom(4).LineHorizontal(1).LineColor("#7C3AED");
                    });

                    // Content
                    page.Content().PaddingTop(8).Column(column =>
                    {
                        // Táblázat
                        column.Item().Table(table =>
                        {
                            // Oszlopok definíciója
                            table.ColumnsDefinition(columns =>
                            {
                                // Weights are relative. With the six default columns (document
                                // number 1.5, two accounts 1.5 each, text 4, HUF amount 1.5,
                                // fulfilment date 1.3), the total is 11.3, so the text column gets
                                // about 35% of the width. Both amount keys contain "Osszeg";
                                // FizHatarido matches neither key and gets the default 1.5.
                                foreach (var col in selectedColumns)
                                {
                                    if (col.TechnicalName == "Szoveg")
                                        columns.RelativeColumn(4); // Szöveg oszlop nagyobb
                                    else if (col.TechnicalName.Contains("Osszeg"))
                                        columns.RelativeColumn(1.5f);
                                    else if (col.TechnicalName.Contains("Datum"))
                                        columns.RelativeColumn(1.3f);
                                    else
                                        columns.RelativeColumn(1.5f);
                                }
                            });

                            // Header
                            table.Header(header =>
                            {
                                // Table header cells are repeated at the top of each page when the
                                // table breaks across pages.
                                foreach (var col in selectedColumns)
                                {
                                    // CellStyle gives header cells a thick accent underline and
                                    // padding; data cells use a thinner grey border.
                                    header.Cell().Element(CellStyle).Text(col.DisplayName).FontSize(7).SemiBold();
                                }
                            });

                            // Adatsorok
                            foreach (var tx in transactions)
                            {
                                // QuestPDF fills cells left to right and starts a new row once
                                // every column is filled, so emitting exactly one cell per
                                // selected column for each item keeps the rows aligned.
                                foreach (var col in selectedColumns)
                                {
                                    // The column key selects the item value, and the formatter
                                    // turns it into the text shown in the cell.
                                    var value = GetPartnerTransactionProperty(tx, col.TechnicalName);
                                    var displayValue = FormatPartnerValue(value, col.TechnicalName);

                                    // Számok jobbra igazítása
                                    if (col.TechnicalName.Contains("Osszeg"))
                                    {
                                        // Both amount columns are right-aligned so decimal places
                                        // line up.
                                        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                            .PaddingVertical(3).PaddingHorizontal(3)
                                            .AlignRight().Text(displayValue).FontSize(7);
                                    }
                                    else
                                    {
                                        // All other columns keep the default left alignment.
                                        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                            .PaddingVertical(3).PaddingHorizontal(3)
                                            .Text(displayValue).FontSize(7);
                                    }
                                }
                            }

                            // Összesítő sor
                            table.Cell().ColumnSpan((uint)selectedColumns.Count).Background("#7C3AED")
                                .PaddingVertical(8).PaddingHorizontal(8)
                                .Text($"Sorok száma: {transactions.Count:N0}")
                                .FontSize(9).Bold().FontColor(Colors.White);
                        });
                    });

                    // Footer
                    page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(8).Row(row =>
                    {
                        // The left footer cell shows the application name with the version string
                        // computed above.
                        row.RelativeItem().AlignLeft().Text($"Business Data Wizard v{version}")
                            .FontSize(7).FontColor(Colors.Grey.Medium);
                        // CurrentPageNumber and TotalPages are filled in during layout, giving for
                        // example "Oldal 2 / 5".
                        row.RelativeItem().AlignCenter().Text(text =>
                        {
                            text.Span("Oldal ");
                            text.CurrentPageNumber();
                            text.Span(" / ");
                            text.TotalPages();
                        });
                        // The footer date is taken when the document is composed, so every page
                        // shows the same day.
                        row.RelativeItem().AlignRight().Text($"{DateTime.Now:yyyy. MM. dd.}")
                            .FontSize(7).FontColor(Colors.Grey.Medium);
                    });
                });
            }).GeneratePdf(filePath);
        }

        // Helper metódusok
        private object GetPartnerTransactionProperty(PartnerTransaction tx, string propertyName)
        {
            // Maps a column key to the item's value as an object. Nullable fields box to null when
            // empty and to a plain decimal or DateTime otherwise, which lets FormatPartnerValue
            // match on those types. Unknown keys give null and therefore an empty cell.
            return propertyName switch
            {
                "BizSzam" => tx.BizSzam,
                "TSzamla" => tx.TSzamla,
                "KSzamla" => tx.KSzamla,
                "Szoveg" => tx.Szoveg,
                "Osszeg" => tx.Osszeg,
                "DevOsszeg" => tx.DevOsszeg,
                "DevNem" => tx.DevNem,
                "TeljDatum" => tx.TeljDatum,
                "FizHatarido" => tx.FizHatarido,
                _ => null
            };
        }

        private string FormatPartnerValue(object value, string propertyName)
        {
            // Empty foreign amounts, missing dates and unknown keys all print as an empty cell.
            if (value == null) return "";

            // Dates print as year-month-day, dropping any time part.
            if (value is DateTime dt)
                return dt.ToString("yyyy-MM-dd");

            // N2 gives two decimals with the current culture's separators, e.g. 1234.5 becomes
            // 1,234.50 under an English culture; strings fall through to ToString.
            if (value is decimal dec)
                return dec.ToString("N2");

            return value.ToString() ?? "";
        }

        // Táblázat fejléc cella stílus
        private static IContainer CellStyle(IContainer container)
        {
            // Shared by every table header cell: a 2-point accent underline with vertical and
            // horizontal padding.
            return container.BorderBottom(2).BorderColor("#7C3AED").PaddingVertical(5).PaddingHorizontal(3);
        }

        // ============================================
        // SZŰRÉS ÉS KERESÉS
        // ============================================

        private bool TransactionFilter(object item)
        {
            // Anything other than a PartnerTransaction is hidden.
            if (item is not PartnerTransaction tx)
                return false;

            // Szöveges keresés (szöveg, bizonylatszám, számla)
            string searchText = txtSearchText?.Text?.Trim().ToLower() ?? "";
            // The search text is trimmed and lower-cased once, and each field is lower-cased
            // before a substring match, so the search ignores case; a row passes when any of the
            // four fields contains the text. The null-conditional read treats a missing text box
            // as an empty search.
            if (!string.IsNullOrEmpty(searchText))
            {
                // A null field counts as no match rather than throwing.
                bool matchSzoveg = tx.Szoveg?.ToLower().Contains(searchText) ?? false;
                bool matchBizSzam = tx.BizSzam?.ToLower().Contains(searchText) ?? false;
                bool matchTSzamla = tx.TSzamla?.ToLower().Contains(searchText) ?? false;
                bool matchKSzamla = tx.KSzamla?.ToLower().Contains(searchText) ?? false;

                if (!matchSzoveg && !matchBizSzam && !matchTSzamla && !matchKSzamla)
                    return false;
            }

            // Dátum SZÜRÉS (INKLUZÍV)
            if (dpDateFrom?.SelectedDate.HasValue == true)
            {
                // The full fulfilment DateTime is compared with the picker's date at midnight, so
                // a row dated on the From day itself passes and one from the day before fails.
                // Rows with no fulfilment date are dropped as soon as either bound is set.
                if (!tx.TeljDatum.HasValue || tx.TeljDatum.Value < dpDateFrom.SelectedDate.Value)
                    return false;
            }

            if (dpDateTo?.SelectedDate.HasValue == true)
            {
                // A row on the To day at midnight passes; a time later on that day is greater than
                // the bound and is excluded.
                if (!tx.TeljDatum.HasValue || tx.TeljDatum.Value > dpDateTo.SelectedDate.Value)
                    return false;
            }

            // Reached only when the row passes the search and both date bounds, or when no filter
            // is set.
            return true;
        }

        private void TxtSearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh reruns TransactionFilter over every loaded item; the null-conditional skips
            // it before a successful load.
            _transactionsView?.Refresh();
        }

        private void DateFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The same refresh applies to changes in either date picker.
            _transactionsView?.Refresh();
        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Resets the search text and both date bounds, then refreshes so every loaded row
            // shows again.
            txtSearchText.Text = "";
            dpDateFrom.SelectedDate = null;
            dpDateTo.SelectedDate = null;
            _transactionsView?.Refresh();
        }

        private void DataGridTransactions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The selected item stands for the clicked row; nothing happens when no
                // transaction is selected.
                if (dataGridTransactions.SelectedItem is not PartnerTransaction selectedTransaction)
                    return;

                // Determine which cell was clicked
                var dependencyObject = sender as DataGrid;
                if (dependencyObject == null) return;
                
                // Hit-tests at the pointer position and walks up the visual tree to the enclosing
                // cell; clicks on headers or empty space find no cell and do nothing.
                var hitTestResult = VisualTreeHelper.HitTest(dependencyObject, e.GetPosition(dependencyObject));
                if (hitTestResult == null) return;
                
                var clickedCell = NortaLio.Helpers.DataGridNavigationHelper.FindVisualParent<DataGridCell>(hitTestResult.VisualHit);
                if (clickedCell == null) return;

                // DisplayIndex is the column's current on-screen position, so if the user reorders
                // columns, the actions follow the position, not the column's content.
                int columnIndex = clickedCell.Column.DisplayIndex;

                // Bizonylatszám column (index 0)
                if (columnIndex == 0)
                {
                    // 0 is the value given to a NULL bizid at load time, so no document window
                    // opens.
                    if (selectedTransaction.BizID != 0)
                    {
                        // Show is non-modal, so several detail windows can stay open beside this
                        // one.
                        var docWindow = new DocumentDetailsView(_connectionString, selectedTransaction.BizID);
                        docWindow.Show();
                    }
                }
                // Tartozik számla (SZÁMLA RÉSZLETEK) - index 1
                // Követel számla (SZÁMLA RÉSZLETEK) - index 2
                else if (columnIndex == 1 || columnIndex == 2)
                {
                    // Index 1 picks the debit account and index 2 the credit account; an empty
                    // account number opens nothing.
                    string accountNumber = columnIndex == 1 ? selectedTransaction.TSzamla : selectedTransaction.KSzamla;
                    
                    if (!string.IsNullOrEmpty(accountNumber))
                    {
                        // The account number is passed twice, with a loading placeholder text as
                        // the third argument.
                        var accountWindow = new AccountDetailsWindowView(_connectionString, accountNumber, "Betöltés...", accountNumber);
                        accountWindow.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the hit test or from constructing the detail windows are reported
                // without closing this window.
                MessageBox.Show($"Hiba a részletek megjelenítése közben:\n\n{ex.Message}", 
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
