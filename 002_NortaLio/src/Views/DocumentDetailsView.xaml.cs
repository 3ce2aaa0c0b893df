/*
 * Shows the header and line items of one record, chosen by _bizID, in a WPF window, reading from a
 * database through read-only connections that each query opens and closes itself. The constructor
 * shifts the window by a shared static offset and then calls LoadDocumentHeader before
 * LoadDocumentItems. That order matters because the item loader appends the row count and query
 * time to the summary text the header loader has just written. The items are wrapped in their
 * default collection view, which DocumentItemFilter filters on the search text. Both export
 * handlers enumerate that view, so they write only the rows currently visible, in grid order. A
 * double click on one of the first two grid columns looks up that account's name and opens a
 * separate account window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using DuckDB.NET.Data;
using NortaLio.Models;
using System.Linq;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NortaLio.Views
{
    public partial class DocumentDetailsView : Window
    {
        /// <summary>
        /// Passed to every CreateReadOnlyConnection call, so the header query, the items query and
        /// each account lookup each open their own connection.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Key for both SELECTs and part of both export file names; a value of 0 makes
        /// LoadDocumentItems stop with a warning before querying.
        /// </summary>
        private int _bizID;
        /// <summary>
        /// Null until LoadDocumentItems succeeds, so the export handlers treat null as "nothing to
        /// export" and the search handlers use ?. to skip Refresh.
        /// </summary>
        private ICollectionView? _documentItemsView;

        #region Ablakok elhelyezése

        // Static counter for cascading window positions
        private static int _windowOffset = 0;
        /// <summary>
        /// _windowOffset is static, so every window of this class shares it and each new one adds
        /// 30. Windows 1 to 10 get offsets 30 to 300; the 11th reaches 330, which exceeds 300, so
        /// it resets to 0 and that window opens unshifted.
        /// </summary>
        private const int OFFSET_INCREMENT = 30;

        #endregion

        /// <summary>
        /// Callers supply an open-ready connection string and the record key; both loads run
        /// synchronously here, so the constructor blocks until both queries finish.
        /// </summary>
        public DocumentDetailsView(string connectionString, int bizID)
        {
            // Must run before the loads, because they write into the named XAML controls (title,
            // summary, grid, count) that it creates.
            InitializeComponent();
            _connectionString = connectionString;
            _bizID = bizID;

            #region Ablakok elhelyezése

            // Positioning: minden újabb ablak egy kicsivel lejjebb és jobbra jelenik meg
            _windowOffset += OFFSET_INCREMENT;

            // Reset offset ha túl sok ablak van nyitva 
            if (_windowOffset > 300)
            {
                // Reset happens after the increment, so the window that triggers it uses 0 rather
                // than 330.
                _windowOffset = 0;
            }

            // Apply offset when window is loaded
            Loaded += (s, e) =>
            {
                // The lambda reads the static field when Loaded fires, not when it was attached,
                // so it uses the latest value if another window was constructed in between. The
                // offset is added to whatever position the window already has at that moment.
                Left += _windowOffset;
                Top += _windowOffset;
            };

            #endregion

            // Header first: LoadDocumentItems reads txtDocumentSummary.Text and appends to it, so
            // swapping these calls would lose the count and timing when the header overwrites the
            // summary.
            LoadDocumentHeader();
            LoadDocumentItems();
        }

        /// <summary>
        /// Never throws: a found row fills title and summary, no row or any exception falls back to
        /// a title built from _bizID. The summary then holds either a placeholder or the error
        /// message.
        /// </summary>
        private void LoadDocumentHeader()
        {
            try
            {
                using (var conn = Services.DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                using (var cmd = conn.CreateCommand())
                {
                    // LIMIT 1 keeps only the first matching row if several share the key; column
                    // order here fixes the ordinals 0 to 3 read below.
                    cmd.CommandText = $@"
                            SELECT 
                                bizszam,
                                datum,
                                idoszak,
                                megrsz
                            FROM auditxml_bizonylatok
                            WHERE bizid = {_bizID}
                            LIMIT 1";

                    using (var reader = cmd.ExecuteReader())
                    {
                        // A single Read is enough because of LIMIT 1; false means no row for this
                        // key and leads to the fallback texts.
                        if (reader.Read())
                        {
                            // NULL columns become placeholder text or nullable values, so no Get
                            // call is ever made on a NULL field.
                            string bizszam = reader.IsDBNull(0) ? "Nincs adat" : reader.GetString(0);
                            DateTime? datum = reader.IsDBNull(1) ? null : reader.GetDateTime(1);
                            int? idoszak = reader.IsDBNull(2) ? null : reader.GetInt32(2);
                            string megrsz = reader.IsDBNull(3) ? "" : reader.GetString(3);

                            txtDocumentTitle.Text = $"📄 Bizonylat: {bizszam}";
                            // Each missing part prints "N/A". Example: a NULL period and an empty
                            // megrsz give "Dátum: <yyyy-MM-dd> • Időszak: N/A • Megr. szám: N/A";
                            // an empty string is treated like NULL for megrsz.
                            txtDocumentSummary.Text = $"Dátum: {(datum.HasValue ? datum.Value.ToString("yyyy-MM-dd") : "N/A")} • Időszak: {(idoszak.HasValue ? idoszak.Value.ToString() : "N/A")} • Megr. szám: {(!string.IsNullOrEmpty(megrsz) ? megrsz : "N/A")}";
                        }
                        else
                        {
                            txtDocumentTitle.Text = $"Bizonylat ID: {_bizID}";
                            txtDocumentSummary.Text = "Nincs bizonylatadatok";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // LoadDocumentItems still runs afterwards and appends its count to this error
                // text.
                txtDocumentTitle.Text = $"Bizonylat ID: {_bizID}";
                txtDocumentSummary.Text = $"Hiba a bizonylatadatok betöltése közben: {ex.Message}";
            }
        }

        /// <summary>
        /// Reads every row for _bizID into a list, binds it through a filtered collection view and
        /// updates the count labels. Errors are reported in a message box and leave the grid
        /// unbound and _documentItemsView null.
        /// </summary>
        private void LoadDocumentItems()
        {
            try
            {
                // Returns before any query, leaving _documentItemsView null, so later export
                // clicks report that there is no data.
                if (_bizID == 0)
                {
                    System.Windows.MessageBox.Show(
                        "HIBA: A BizID mező üres!",
                        "Debug",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Measures the query plus reading all rows, but not the grid binding, since it is
                // stopped before ItemsSource is set.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var items = new List<DocumentItem>();
                // Always ends equal to items.Count, because it is incremented once per Add.
                int totalCount = 0;

                using (var conn = Services.DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                using (var cmd = conn.CreateCommand())
                {
                    // DESC NULLS LAST puts the latest teljdatum first and rows without one at the
                    // end. The grid and both exports keep this order unless the view is re-sorted.
                    cmd.CommandText = $@"
                            SELECT 
                                kszamla,
                                tszamla,
                                szoveg, 
                                osszeg, 
                                devosszeg, 
                                devnem, 
                                afaalap, 
                                afakulcs, 
                                puazo, 
                                teljdatum, 
                                fizhatarido
                            FROM auditxml_tetelek
                            WHERE bizid = {_bizID}
                            ORDER BY teljdatum DESC NULLS LAST";

                    // The ordinals 0 to 10 below follow the SELECT list, so adding or reordering
                    // columns there requires matching index changes here.
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // NULL handling differs per type: text columns become "", osszeg
                            // becomes 0, the foreign-currency amount and VAT base stay null, and
                            // both dates stay null.
                            var item = new DocumentItem
                            {
                                KSzamla = reader.IsDBNull(0) ? "" : reader.GetString(0),
                                TSzamla = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                Szoveg = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                Osszeg = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3),
                                DevOsszeg = reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                                DevNem = reader.IsDBNull(5) ? "" : reader.GetString(5),
                                AfaAlap = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                                AfaKulcs = reader.IsDBNull(7) ? "" : reader.GetString(7).ToString(),
                                PuAzo = reader.IsDBNull(8) ? "" : reader.GetString(8).ToString(),
                                TeljDatum = reader.IsDBNull(9) ? (DateTime?)null : reader.GetDateTime(9),
                                FizHatarido = reader.IsDBNull(10) ? (DateTime?)null : reader.GetDateTime(10)
                            };

                            items.Add(item);
                            totalCount++;
                        }
                    }
                }

                // Stopped here so the reported time excludes UI work.
                sw.Stop();

                // DataGrid ItemsSource beállítása
                _documentItemsView = CollectionViewSource.GetDefaultView(items);
                // The predicate runs for each item whenever the view is refreshed, and at the
                // moment it is assigned, which applies any text already in the search box.
                _documentItemsView.Filter = DocumentItemFilter;

                // Binding the view rather than the list is what makes the filter and any sorting
                // affect the grid.
                dataGridDocumentItems.ItemsSource = _documentItemsView;
                // Shows the number of rows loaded; filtering does not update it. N0 uses the
                // current culture's group separator.
                txtTotalCount.Text = $"{totalCount:N0} db";

                var currentSummary = txtDocumentSummary.Text;
                // Example result: "<header summary> • Tételek: 1 234 db • Lekérdezési idő: 15 ms",
                // with separators depending on culture.
                txtDocumentSummary.Text = $"{currentSummary} • Tételek: {totalCount:N0} db • Lekérdezési idő: {sw.ElapsedMilliseconds} ms";
            }
            catch (Exception ex)
            {
                // Shows the message and stack trace; the grid keeps whatever source it had, and
                // the header text is left as the header loader set it.
                System.Windows.MessageBox.Show(
                    $"Hiba a bizonylat tételek betöltése közben:\n\n{ex.Message}\n\nStackTrace:\n{ex.StackTrace}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Keeps an item when the trimmed, lower-cased search text is empty, or when it occurs as a
        /// substring in KSzamla, TSzamla, Szoveg or DevNem, also lower-cased. Example: typing " EUR
        /// " becomes "eur" and matches a DevNem of "EUR". Amounts, VAT fields, PuAzo and dates are
        /// never searched.
        /// </summary>
        private bool DocumentItemFilter(object item)
        {
            // Anything that is not a DocumentItem is hidden; the bound list only contains
            // DocumentItem, so this only guards the cast.
            var documentItem = item as DocumentItem;
            if (documentItem == null)
                return false;

            // WPF gyors szűrés: szöveges kereső mező
            string searchText = txtSearchText.Text?.Trim().ToLower() ?? "";

            // Ha üres, akkor nem szűrünk szöveg alapján
            if (string.IsNullOrEmpty(searchText))
                return true;

            // Kereső ellenőrzése a mezőkben (Tartozik, Követel, Szöveg, Devizanem)
            bool matchesSearch = (documentItem.KSzamla != null && documentItem.KSzamla.ToLower().Contains(searchText)) ||
                               (documentItem.TSzamla != null && documentItem.TSzamla.ToLower().Contains(searchText)) ||
                               (documentItem.Szoveg != null && documentItem.Szoveg.ToLower().Contains(searchText)) ||
                               (documentItem.DevNem != null && documentItem.DevNem.ToLower().Contains(searchText));

            if (!matchesSearch)
                return false;

            return true;
        }

        /// <summary>
        /// Re-runs DocumentItemFilter over every loaded item on each keystroke; before the load has
        /// bound a view this does nothing.
        /// </summary>
        private void TxtSearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // WPF gyors szűrés: filter refresh
            _documentItemsView?.Refresh();
        }

        /// <summary>
        /// Emptying the box makes the filter pass every item, and the Refresh applies that to the
        /// grid straight away.
        /// </summary>
        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            txtSearchText.Text = "";
            _documentItemsView?.Refresh();
        }

        /// <summary>
        /// Writes the currently visible rows to an .xlsx chosen by the user: title block, optional
        /// company block, export time, an 11-column header and one row per item. It then offers to
        /// open the file. Any error resets the cursor and shows a message.
        /// </summary>
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Null only when LoadDocumentItems never bound a view (zero key or a failed load).
                if (_documentItemsView == null)
                {
                    System.Windows.MessageBox.Show(
                        "Nincs exportálható adat.",
                        "Excel export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Szűrt adatok összegyűjtése
                var items = new List<DocumentItem>();
                // Enumerating an ICollectionView yields only items that pass the filter, in view
                // order, so the file matches the grid. The cast holds because the view wraps a
                // List<DocumentItem>.
                foreach (var item in _documentItemsView)
                {
                    items.Add((DocumentItem)item);
                }

                // A search that hides every row ends here, before the save dialog opens.
                if (items.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "A szűrés eredménye üres, nincs exportálható tétel.",
                        "Excel export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Fájl mentés dialog
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel fájl (*.xlsx)|*.xlsx",
                    FileName = $"Bizonylat_{_bizID}_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                    Title = "Excel export mentése"
                };

                // ShowDialog returns bool?, and both cancel and close give false. Returning here
                // happens before the wait cursor is set, so there is nothing to reset.
                if (saveDialog.ShowDialog() != true)
                    return;

                // Excel generálás
                Mouse.OverrideCursor = Cursors.Wait;

                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
                // using var disposes the workbook when the method exits, including through the
                // catch path.
                using var workbook = new XLWorkbook();

                // Tételek worksheet
                var ws = workbook.Worksheets.Add("Bizonylat tételek");

                // Fejléc és címkék
                int currentRow = 1;

                // Bizonylat cím
                ws.Cell(currentRow, 1).Value = txtDocumentTitle.Text;
                // Merged across columns 1 to 11 so the title spans the same width as the data
                // table below.
                ws.Range(currentRow, 1, currentRow, 11).Merge();
                var titleCell = ws.Cell(currentRow, 1);
                titleCell.Style.Font.FontSize = 18;
                titleCell.Style.Font.Bold = true;
                titleCell.Style.Font.FontColor = XLColor.FromHtml("#7C3AED"); // Vivid Purple
                currentRow += 1;

                // Bizonylat info
                ws.Cell(currentRow, 1).Value = "Bizonylat tételek";
                ws.Range(currentRow, 1, currentRow, 11).Merge();
                var infoCell = ws.Cell(currentRow, 1);
                infoCell.Style.Font.FontSize = 11;
                infoCell.Style.Font.FontColor = XLColor.FromHtml("#6B7280"); // Gray-600
                // Row layout without company info: row 1 title, row 2 subtitle, row 4 export time,
                // row 6 header, data from row 7. With company info, the name and tax number take
                // rows 4 and 5 and push the rest down by two: the header is on row 8 and data
                // starts on row 9.
                currentRow += 2;

                // Cég adatok
                if (AppSettings.Instance.OpenCompanyInfo != null)
                {
                    // This block is written only when a company is open in AppSettings; the label
                    // is in column 1 and the value is merged over columns 2 to 11.
                    ws.Cell(currentRow, 1).Value = "Cég:";
                    ws.Cell(currentRow, 2).Value = AppSettings.Instance.OpenCompanyInfo.Cegnev;
                    ws.Range(currentRow, 2, currentRow, 11).Merge();
                    ws.Cell(currentRow, 1).Style.Font.Bold = true;
                    currentRow++;

                    ws.Cell(currentRow, 1).Value = "Adószám:";
                    ws.Cell(currentRow, 2).Value = AppSettings.Instance.OpenCompanyInfo.Adoszam;
                    ws.Range(currentRow, 2, currentRow, 11).Merge();
                    ws.Cell(currentRow, 1).Style.Font.Bold = true;
                    currentRow++;
                }

                // Export dátum
                ws.Cell(currentRow, 1).Value = "Exportálva:";
                // Stored as formatted text, not a date value, so the column 2 format set later
                // does not change it.
                ws.Cell(currentRow, 2).Value = DateTime.Now.ToString("yyyy. MM. dd. HH:mm");
                ws.Range(currentRow, 2, currentRow, 11).Merge();
                ws.Cell(currentRow, 1).Style.Font.Bold = true;
                currentRow += 2;

                // Fejléc (11 oszlop)
                int headerRow = currentRow;
                ws.Cell(headerRow, 1).Value = "Tartozik számla";
                ws.Cell(headerRow, 2).Value = "Követel számla";
                ws.Cell(headerRow, 3).Value = "Szöveg";
                ws.Cell(headerRow, 4).Value = "Összeg (HUF)";
                ws.Cell(headerRow, 5).Value = "Deviza összeg";
                ws.Cell(headerRow, 6).Value = "Devizanem";
                ws.Cell(headerRow, 7).Value = "ÁFA alap";
                ws.Cell(headerRow, 8).Value = "ÁFA kulcs";
                ws.Cell(headerRow, 9).Value = "PU azonosító";
                ws.Cell(headerRow, 10).Value = "Teljesítés dátuma";
                ws.Cell(headerRow, 11).Value = "Fizetési határidő";

                // Styles only the 11 header cells; the later column formats do not alter these
                // text cells.
                var headerRange = ws.Range(headerRow, 1, headerRow, 11);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Font.FontSize = 11;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#7C3AED"); // Vivid Purple
                headerRange.Style.Font.FontColor = XLColor.White;
                headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thick;
                ws.Row(headerRow).Height = 25;
                // Data rows start directly under the header.
                currentRow++;

                // Adatsorok - minden szűrt elem kiírása
                foreach (var item in items)
                {
                    // Column order here must match the header labels in 1 to 11 and the width and
                    // format settings below.
                    ws.Cell(currentRow, 1).Value = item.KSzamla;
                    ws.Cell(currentRow, 2).Value = item.TSzamla;
                    ws.Cell(currentRow, 3).Value = item.Szoveg;
                    ws.Cell(currentRow, 4).Value = item.Osszeg;
                    ws.Cell(currentRow, 5).Value = item.DevOsszeg;
                    ws.Cell(currentRow, 6).Value = item.DevNem;
                    ws.Cell(currentRow, 7).Value = item.AfaAlap;
                    ws.Cell(currentRow, 8).Value = item.AfaKulcs;
                    ws.Cell(currentRow, 9).Value = item.PuAzo;
                    ws.Cell(currentRow, 10).Value = item.TeljDatum;
                    ws.Cell(currentRow, 11).Value = item.FizHatarido;

                    // Alsó szegély
                    var rowRange = ws.Range(currentRow, 1, currentRow, 11);
                    // A thin light border per data row replaces table gridlines; the header row
                    // keeps its thick bottom border.
                    rowRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    rowRange.Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB"); // Gray-200
                    currentRow++;
                }

                // Oszlopszélességek
                ws.Column(1).Width = 15;  // Tartozik számla
                ws.Column(2).Width = 15;  // Követel számla
                ws.Column(3).Width = 40;  // Szöveg
                ws.Column(4).Width = 15;  // Összeg
                ws.Column(5).Width = 15;  // Deviza összeg
                ws.Column(6).Width = 10;  // Devizanem
                ws.Column(7).Width = 15;  // ÁFA alap
                ws.Column(8).Width = 10;  // ÁFA kulcs
                ws.Column(9).Width = 15;  // PU azonosító
                ws.Column(10).Width = 18; // Teljesítés dátuma
                ws.Column(11).Width = 18; // Fizetési határidő

                // Számformátum
                ws.Column(4).Style.NumberFormat.Format = "#,##0.00";
                // Formats are set on whole columns after the data is written. Number and date
                // formats only change how numeric and date cells display, so the text rows above
                // them are unaffected.
                ws.Column(5).Style.NumberFormat.Format = "#,##0.00";
                ws.Column(7).Style.NumberFormat.Format = "#,##0.00";
                ws.Column(10).Style.NumberFormat.Format = "yyyy-MM-dd";
                ws.Column(11).Style.NumberFormat.Format = "yyyy-MM-dd";

                // Mentés
                workbook.SaveAs(saveDialog.FileName);

                // Siker üzenet
                Mouse.OverrideCursor = null;
                // The cursor is reset before this prompt so the user does not see a wait cursor
                // while deciding.
                var result = System.Windows.MessageBox.Show(
                    $"Az Excel fájl sikeresen létrehozva:\n{saveDialog.FileName}\n\nSzeretné megnyitni a fájlt?",
                    "Siker",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute = true opens the file with its associated application;
                        // with the .NET Core default of false, Process.Start would try to run the
                        // .xlsx as an executable.
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(saveDialog.FileName)
                            {
                                UseShellExecute = true
                            });
                    }
                    catch
                    {
                        // Ha nem sikerül megnyitni, nem baj
                    }
                }
            }
            catch (Exception ex)
            {
                // Ensures the wait cursor does not stay on after a failure anywhere in the export.
                Mouse.OverrideCursor = null;
                System.Windows.MessageBox.Show(
                    $"Hiba az Excel export közben:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Collects the visible rows, lets the user pick columns in PdfColumnSelectorDialog, asks
        /// for a path and calls ExportDocumentItemsToPdf. The preset TechnicalName values must
        /// match the keys in GetDocumentItemProperty; an unmatched name produces empty cells.
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_documentItemsView == null)
                {
                    System.Windows.MessageBox.Show(
                        "Nincs exportálható adat.",
                        "PDF export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Szűrt adatok összegyűjtése
                var items = new List<DocumentItem>();
                // Same enumeration as the Excel export: only filtered rows, in view order.
                foreach (var item in _documentItemsView)
                {
                    items.Add((DocumentItem)item);
                }

                if (items.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "A szűrés eredménye üres, nincs exportálható tétel.",
                        "PDF export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Oszlopok definíciója
                var allColumns = new ObservableCollection<PdfColumnItem>
                {
                    new PdfColumnItem { TechnicalName = "KSzamla", DisplayName = "Tartozik számla", IsSelected = true, Order = 0 },
                    new PdfColumnItem { TechnicalName = "TSzamla", DisplayName = "Követel számla", IsSelected = true, Order = 1 },
                    new PdfColumnItem { TechnicalName = "Szoveg", DisplayName = "Szöveg", IsSelected = true, Order = 2 },
                    new PdfColumnItem { TechnicalName = "Osszeg", DisplayName = "Összeg (HUF)", IsSelected = true, Order = 3 },
                    new PdfColumnItem { TechnicalName = "DevOsszeg", DisplayName = "Deviza összeg", IsSelected = false, Order = 4 },
                    new PdfColumnItem { TechnicalName = "DevNem", DisplayName = "Devizanem", IsSelected = false, Order = 5 },
                    new PdfColumnItem { TechnicalName = "AfaAlap", DisplayName = "ÁFA alap", IsSelected = false, Order = 6 },
                    new PdfColumnItem { TechnicalName = "AfaKulcs", DisplayName = "ÁFA kulcs", IsSelected = false, Order = 7 },
                    new PdfColumnItem { TechnicalName = "PuAzo", DisplayName = "PU azonosító", IsSelected = false, Order = 8 },
                    new PdfColumnItem { TechnicalName = "TeljDatum", DisplayName = "Teljesítés dátuma", IsSelected = true, Order = 9 },
                    new PdfColumnItem { TechnicalName = "FizHatarido", DisplayName = "Fizetési határidő", IsSelected = false, Order = 10 }
                };

                // Dialog megjelenítése
                var dialog = new PdfColumnSelectorDialog(allColumns);
                // Setting Owner ties the modal dialog to this window instead of the application
                // main window.
                dialog.Owner = this;

                if (dialog.ShowDialog() != true)
                    return;

                // Snapshot of the chosen columns; the PDF uses this list's order for widths,
                // header and cells.
                var selectedColumns = dialog.SelectedColumns.ToList();

                // Checked before the save dialog, so the user is never asked for a path for a
                // table with no columns.
                if (selectedColumns.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "Legalább egy oszlopot ki kell választani!",
                        "Nincs kiválasztott oszlop",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Fájl mentés dialog
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF fájl (*.pdf)|*.pdf",
                    FileName = $"Bizonylat_{_bizID}_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                    Title = "PDF export mentése"
                };

                // Cancel returns before the wait cursor is set.
                if (saveDialog.ShowDialog() != true)
                    return;

                // PDF generálás
                Mouse.OverrideCursor = Cursors.Wait;

                // Runs synchronously on the UI thread, so the window does not respond until the
                // file is written.
                ExportDocumentItemsToPdf(items, selectedColumns, saveDialog.FileName);

                // Reset on the success path only; failures reset it in the catch.
                Mouse.OverrideCursor = null;

                // Siker üzenet
                var result = System.Windows.MessageBox.Show(
                    $"A PDF fájl sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\nExportált sorok: {items.Count:N0}\n\nSzeretné megnyitni a fájlt?",
                    "Export kész",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // Ha nem sikerül megnyitni, nem baj
                    }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                System.Windows.MessageBox.Show(
                    $"Hiba a PDF export közben:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds one landscape A4 document: a header with title, summary, optional company and
        /// export time, then a table of the selected columns with one row per item and a closing
        /// count row, and a footer with version and page numbers. GeneratePdf writes it to
        /// filePath, and exceptions propagate to BtnExportPdf_Click.
        /// </summary>
        private void ExportDocumentItemsToPdf(List<DocumentItem> items, List<PdfColumnItem> selectedColumns, string filePath)
        {
            // QuestPDF requires a license type to be set before it generates a document; setting
            // it here on every call keeps this method usable on its own.
            QuestPDF.Settings.License = LicenseType.Community;

            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

            // The lambdas only describe the layout; QuestPDF runs them while GeneratePdf renders,
            // reading the window's text boxes at that point.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // A4 landscape with a margin of 30 points on every side and 8 pt Arial as the
                    // base text style.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                    // Modern header: purple accent line + title
                    page.Header().Column(column =>
                    {
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Column(titleColumn =>
                            {
                                // Reuses the window's title and summary, so the PDF header also
                                // shows the loaded row count and query time appended at load time,
                                // not the filtered count.
                                titleColumn.Item().Text(txtDocumentTitle.Text)
                                    .FontSize(16)
                                    .Bold()
                                    .FontColor("#7C3AED");

                                titleColumn.Item().PaddingTop(2).Text(txtDocumentSummary.Text)
                                    .FontSize(9)
                                    .FontColor(Colors.Grey.Darken2);
                            });

                            // AutoItem sizes the right-hand block to its content, and the title
                            // column takes the remaining width.
                            row.AutoItem().PaddingLeft(20).AlignRight().Column(infoColumn =>
                            {
                                if (AppSettings.Instance.OpenCompanyInfo != null)
                                {
                                    infoColumn.Item().AlignRight().Text(AppSettings.Instance.OpenCompanyInfo.Cegnev)
                                        .FontSize(10)
                                        .Bold()
                                        .FontColor(Colors.Grey.Darken3);

                                    infoColumn.Item().AlignRight().Text("Adószám: " + AppSettings.Instance.OpenCompanyInfo.Adoszam)
                                        .FontSize(8)
                                        .FontColor(Colors.Grey.Darken1);
                                }

                                infoColumn.Item().AlignRight().PaddingTop(2)
                                    .Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                    .FontSize(7)
                                    .FontColor(Colors.Grey.Medium);
                            });
                        });

                        // The purple rule sits below both header blocks and repeats on every page
                        // with the header.
                        column.Item().PaddingTop(8).PaddingBottom(4).LineHorizontal(1).LineColor("#7C3AED");
                    });

                    // Content: Modern table
                    page.Content().PaddingTop(8).Column(column =>
                    {
                        column.Item().Table(table =>
                        {
                            // Oszlopok definiálása
                            table.ColumnsDefinition(columns =>
                            {
                                // Relative widths: Szoveg 4, names containing Osszeg or Alap 1.5,
                                // names containing Datum 1.3, all others 1.5. FizHatarido does not
                                // contain "Datum", so it gets 1.5. With the default five columns
                                // the weights sum to 9.8 and Szoveg gets about 41% of the width;
                                // with all eleven they sum to 18.8 and it gets about 21%.
                                foreach (var col in selectedColumns)
                                {
                                    if (col.TechnicalName == "Szoveg")
                                        columns.RelativeColumn(4f); // Szöveg nagyobb helyet kap
                                    else if (col.TechnicalName.Contains("Osszeg") || col.TechnicalName.Contains("Alap"))
                                        columns.RelativeColumn(1.5f);
                                    else if (col.TechnicalName.Contains("Datum"))
                                        columns.RelativeColumn(1.3f);
                                    else
                                        columns.RelativeColumn(1.5f);
                                }
                            });

                            // Fejléc
                            table.Header(header =>
                            {
                                // A table header in QuestPDF is repeated at the top of each page
                                // the table spans.
                                foreach (var col in selectedColumns)
                                {
                                    header.Cell()
                                        .Element(container => container
                                            .BorderBottom(2)
                                            .BorderColor("#7C3AED")
                                            .PaddingVertical(5)
                                            .PaddingHorizontal(3))
                                        .Text(col.DisplayName)
                                        .SemiBold()
                                        .FontSize(7);
                                }
                            });

                            // Adatsorok
                            foreach (var item in items)
                            {
                                // Cells without explicit positions fill row by row, so each item
                                // must add exactly selectedColumns.Count cells or later rows would
                                // shift.
                                foreach (var col in selectedColumns)
                                {
                                    // Lookup by name, then formatting to text; an unknown name
                                    // yields null and therefore an empty cell.
                                    var value = GetDocumentItemProperty(item, col.TechnicalName);
                                    var formattedValue = FormatDocumentValue(value, col.TechnicalName);

                                    // Osszeg, DevOsszeg and AfaAlap are right-aligned so their N2
                                    // values line up; every other column keeps the default
                                    // alignment.
                                    if (col.TechnicalName.Contains("Osszeg") || col.TechnicalName.Contains("Alap"))
                                    {
                                        table.Cell()
                                            .BorderBottom(0.5f)
                                            .BorderColor(Colors.Grey.Lighten3)
                                            .PaddingVertical(3)
                                            .PaddingHorizontal(3)
                                            .AlignRight()
                                            .Text(formattedValue)
                                            .FontSize(7);
                                    }
                                    else
                                    {
                                        table.Cell()
                                            .BorderBottom(0.5f)
                                            .BorderColor(Colors.Grey.Lighten3)
                                            .PaddingVertical(3)
                                            .PaddingHorizontal(3)
                                            .Text(formattedValue)
                                            .FontSize(7);
                                    }
                                }
                            }

                            // Összesítő sor
                            table.Cell()
                                .ColumnSpan((uint)selectedColumns.Count)
                                .Background("#7C3AED")
                                .PaddingVertical(8)
                                .PaddingHorizontal(8)
                                .Text($"Sorok száma: {items.Count:N0}")
                                .FontSize(9)
                                .Bold()
                                .FontColor(Colors.White);
                        });
                    });

                    // Footer
                    page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(8).Row(row =>
                    {
                        // Three equal-width footer parts: version on the left, page counter in the
                        // centre, export date on the right.
                        row.RelativeItem()
                            .AlignLeft()
                            .Text("Business Data Wizard v" + version)
                            .FontSize(7)
                            .FontColor(Colors.Grey.Medium);
                        row.RelativeItem()
                            .AlignCenter()
                            .Text(text =>
                            {
                                // CurrentPageNumber and TotalPages are filled in by QuestPDF
                                // during layout, for example "Oldal 2 / 5".
                                text.Span("Oldal ");
                                text.CurrentPageNumber();
                                text.Span(" / ");
                                text.TotalPages();
                            });
                        row.RelativeItem()
                            .AlignRight()
                            .Text($"{DateTime.Now:yyyy. MM. dd.}")
                            .FontSize(7)
                            .FontColor(Colors.Grey.Medium);
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Maps the column TechnicalName strings to DocumentItem values and returns null for an
        /// unknown name. A decimal or DateTime without a value boxes to null, so empty nullable
        /// fields print as "".
        /// </summary>
        private object? GetDocumentItemProperty(DocumentItem item, string propertyName)
        {
            return propertyName switch
            {
                "KSzamla" => item.KSzamla,
                "TSzamla" => item.TSzamla,
                "Szoveg" => item.Szoveg,
                "Osszeg" => item.Osszeg,
                "DevOsszeg" => item.DevOsszeg,
                "DevNem" => item.DevNem,
                "AfaAlap" => item.AfaAlap,
                "AfaKulcs" => item.AfaKulcs,
                "PuAzo" => item.PuAzo,
                "TeljDatum" => item.TeljDatum,
                "FizHatarido" => item.FizHatarido,
                _ => null
            };
        }

        /// <summary>
        /// null becomes "", DateTime becomes yyyy-MM-dd, and decimal uses N2 with the current
        /// culture, so 1234.5m prints as "1,234.50" under en-US. Osszeg is never null, so a NULL
        /// amount read as 0 prints "0.00"; any other type falls back to ToString.
        /// </summary>
        private string FormatDocumentValue(object? value, string propertyName)
        {
            if (value == null)
                return "";

            if (value is DateTime dt)
                return dt.ToString("yyyy-MM-dd");

            if (value is decimal dec)
                return dec.ToString("N2");

            return value.ToString() ?? "";
        }

        /// <summary>
        /// Opens an account window for the account code in the double-clicked cell, and only for
        /// display positions 0 and 1. Clicks elsewhere, on rows without a selection or outside
        /// cells, do nothing.
        /// </summary>
        private void DataGridDocumentItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Kiválasztott elem lekérése
                if (dataGridDocumentItems.SelectedItem is not DocumentItem selectedItem)
                    return;

                // Hit test: Melyik cellán volt a dupla kattintás?
                if (sender is not DataGrid dg)
                    return;

                // Hit-tests the mouse position inside the grid to find the visual element under
                // the cursor; null means nothing was hit.
                var hitTestResult = System.Windows.Media.VisualTreeHelper.HitTest(dg, e.GetPosition(dg));
                if (hitTestResult == null)
                    return;

                // DataGridCell megtalálása a click pozícióban
                var dataGridCell = NortaLio.Helpers.DataGridNavigationHelper.FindVisualParent<DataGridCell>(hitTestResult.VisualHit);
                // No enclosing DataGridCell, for example a click on a header or empty space, means
                // there is no column to act on.
                if (dataGridCell == null)
                    return;

                // Oszlop index: 0 = Tartozik, 1 = Követel
                int columnIndex = dataGridCell.Column.DisplayIndex;

                string? selectedAccountCode = null;
                // DisplayIndex is the column's current on-screen position, so this follows the
                // columns as displayed, not their definition order. Position 0 maps to KSzamla and
                // 1 to TSzamla.
                if (columnIndex == 0)
                {
                    selectedAccountCode = selectedItem.KSzamla;
                }
                else if (columnIndex == 1)
                {
                    selectedAccountCode = selectedItem.TSzamla;
                }
                else
                {
                    return;
                }

                // Empty codes come from NULL text columns mapped to "" during loading.
                if (string.IsNullOrEmpty(selectedAccountCode))
                {
                    System.Windows.MessageBox.Show(
                        "Nincs számlaszám a kiválasztott cellában.",
                        "Figyelmeztetés",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Számlaszám sztring lekérése az adatbázisból (tkod alapján)
                var accountName = "";
                using (var conn = Services.DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                using (var cmd = conn.CreateCommand())
                {
                    // The account code is passed as a positional DuckDB parameter. ExecuteScalar
                    // returns null when no row matches, which gives the "Nincs megnevezés" label;
                    // a NULL nev returns DBNull, whose ToString is "".
                    cmd.CommandText = "SELECT nev FROM auditxml_szamlaszamok WHERE tkod = ? LIMIT 1";
                    cmd.Parameters.Add(new DuckDBParameter(selectedAccountCode));
                    var result = cmd.ExecuteScalar();
                    if (result != null)
                    {
                        accountName = result.ToString() ?? "Ismeretlen";
                    }
                    else
                    {
                        accountName = "Nincs megnevezés";
                    }
                }

                // Új ablak megnyitása
                var accountDetailsWindow = new AccountDetailsWindowView(
                    _connectionString,
                    selectedAccountCode,  // accountId - számlaszám kód
                    accountName,           // accountName - név felirat
                    selectedAccountCode    // accountNumber - ugyanazt küldjük itt is
                );

                // Show is non-modal, so several account windows can stay open alongside this one.
                accountDetailsWindow.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Hiba a számla megjelenítése közben:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
