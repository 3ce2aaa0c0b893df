/*
 * Builds the exports and the AI-analysis view of the company window. Three Excel routines each add
 * one formatted sheet to a caller-supplied ClosedXML workbook from the matching list in
 * `_companyData`. The analysis is read from `_aiAnalysis`: `DisplayAnalysis` turns its Markdown
 * into a styled FlowDocument and enables Word export only when there is text. The Word export
 * re-reads the same Markdown line by line and writes a .docx through the OpenXML SDK. Small
 * handlers close the window, open help, show the export menu and forward mouse-wheel scrolling
 * from data grids to their enclosing ScrollViewer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using NortaLio.Models;
using NortaLio.Helpers;
using Microsoft.Win32;
using ClosedXML.Excel;
using EvraTia.Shared.Library.Services;
using Markdig;
using Markdig.Wpf;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace NortaLio.Views
{
    public partial class CompanyInfoWindow : Window, IContextHelpProvider
    {
        #region Export - Köpviselők

        /// <summary>
        /// Writes the representatives table into a new sheet. With the header, the title is on row
        /// 1, row 2 is blank, column headings are on row 3 and data starts on row 4; without it,
        /// headings are on row 1 and data starts on row 2.
        /// </summary>
        private void AddKepviselokSheet(XLWorkbook wb, bool includeHeader)
        {
            // Excel sheet names must be unique within a workbook, so this sheet can be added only
            // once per workbook.
            var ws = wb.Worksheets.Add("Képviselők");
            int row = 1;

            if (includeHeader)
            {
                // Címsor
                ws.Cell(row, 1).Value = "Képviseletre jogosultak";
                // The merge spans the five data columns, so the title is as wide as the table
                // below it.
                ws.Range(row, 1, row, 5).Merge();
                ws.Cell(row, 1).Style.Font.FontSize = 14;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#1E40AF");
                ws.Row(row).Height = 24;
                // Skips one row, leaving a blank line between the title and the column headings.
                row += 2;
            }

            // Fejléc
            string[] headers = { "Név", "Beosztás", "Típus", "Kezdés dátuma", "Cím" };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
            }

            var headerRange = ws.Range(row, 1, row, 5);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            ws.Row(row).Height = 22;

            // Remembers the heading row so the outer border can cover the headings and all data
            // rows together.
            int startRow = row;
            row++;

            // Adatok
            for (int r = 0; r < _companyData.Representatives.Count; r++)
            {
                var rep = _companyData.Representatives[r];
                // `??` replaces only null with "-"; an empty string is written as an empty cell.
                ws.Cell(row, 1).Value = rep.Name ?? "-";
                ws.Cell(row, 2).Value = rep.Title ?? "-";
                ws.Cell(row, 3).Value = rep.Type ?? "-";
                ws.Cell(row, 4).Value = rep.StartDate ?? "-";
                ws.Cell(row, 5).Value = rep.Address ?? "-";

                // Páros sorok háttérszíne
                if (r % 2 == 1)
                {
                    // `r` is zero-based, so `r % 2 == 1` shades the 2nd, 4th, … data rows.
                    ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
                }

                ws.Range(row, 1, row, 5).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                ws.Range(row, 1, row, 5).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");
                row++;
            }

            // Keret a teljes táblázatra
            ws.Range(startRow, 1, row - 1, 5).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            ws.Range(startRow, 1, row - 1, 5).Style.Border.OutsideBorderColor = XLColor.FromHtml("#D1D5DB");

            // Widths are fixed and are not fitted to the content.
            ws.Column(1).Width = 28;
            ws.Column(2).Width = 35;
            ws.Column(3).Width = 12;
            ws.Column(4).Width = 16;
            ws.Column(5).Width = 35;
        }
        #endregion

        #region Export - Tagok
        /// <summary>
        /// Same layout as the representatives sheet, but with four columns filled from
        /// `MembersDetails`. With the header, data again starts on row 4; otherwise on row 2.
        /// </summary>
        private void AddTagokSheet(XLWorkbook wb, bool includeHeader)
        {
            var ws = wb.Worksheets.Add("Tagok");
            int row = 1;

            if (includeHeader)
            {
                ws.Cell(row, 1).Value = "Tagok / Tulajdonosok";
                // The title merge is four columns wide, matching the heading count here.
                ws.Range(row, 1, row, 4).Merge();
                ws.Cell(row, 1).Style.Font.FontSize = 14;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#1E40AF");
                ws.Row(row).Height = 24;
                row += 2;
            }

            string[] headers = { "Név", "Anyja neve", "Születési dátum", "Cím" };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
            }

            var headerRange = ws.Range(row, 1, row, 4);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            ws.Row(row).Height = 22;

            int startRow = row;
            row++;

            // A member row is written for every entry, including ones whose fields are all null;
            // each such field shows "-".
            for (int r = 0; r < _companyData.MembersDetails.Count; r++)
            {
                var member = _companyData.MembersDetails[r];
                ws.Cell(row, 1).Value = member.MembersName ?? "-";
                ws.Cell(row, 2).Value = member.MembersMother ?? "-";
                ws.Cell(row, 3).Value = member.MembersBirthDate ?? "-";
                ws.Cell(row, 4).Value = member.MembersAddress ?? "-";

                if (r % 2 == 1)
                {
                    ws.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
                }

                ws.Range(row, 1, row, 4).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                ws.Range(row, 1, row, 4).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");
                row++;
            }

            // The border spans from the heading row to the last written row. An empty list leaves
            // just the heading row framed.
            ws.Range(startRow, 1, row - 1, 4).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            ws.Range(startRow, 1, row - 1, 4).Style.Border.OutsideBorderColor = XLColor.FromHtml("#D1D5DB");

            ws.Column(1).Width = 28;
            ws.Column(2).Width = 25;
            ws.Column(3).Width = 18;
            ws.Column(4).Width = 35;
        }
        #endregion

        #region Export - Bankszámlák
        /// <summary>
        /// Same layout again, with four columns filled from `BankAccounts`.
        /// </summary>
        private void AddBankszamlakSheet(XLWorkbook wb, bool includeHeader)
        {
            var ws = wb.Worksheets.Add("Bankszámlák");
            int row = 1;

            if (includeHeader)
            {
                ws.Cell(row, 1).Value = "Bankszámlák";
                ws.Range(row, 1, row, 4).Merge();
                ws.Cell(row, 1).Style.Font.FontSize = 14;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#1E40AF");
                ws.Row(row).Height = 24;
                row += 2;
            }

            string[] headers = { "Számlaszám", "Bank neve", "Nyitás dátuma", "Bank cím" };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
            }

            var headerRange = ws.Range(row, 1, row, 4);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            ws.Row(row).Height = 22;

            int startRow = row;
            row++;

            for (int r = 0; r < _companyData.BankAccounts.Count; r++)
            {
                var bank = _companyData.BankAccounts[r];
                ws.Cell(row, 1).Value = bank.BankAccountNumber ?? "-";
                // A monospaced font is set only on the account-number cell, so account numbers in
                // different rows line up digit by digit.
                ws.Cell(row, 1).Style.Font.FontName = "Consolas";
                ws.Cell(row, 2).Value = bank.BankName ?? "-";
                ws.Cell(row, 3).Value = bank.BankAccountOpenDate ?? "-";
                ws.Cell(row, 4).Value = bank.BankAddress ?? "-";

                // Zebra shading matches the other sheets: the second, fourth, … accounts are grey.
                if (r % 2 == 1)
                {
                    ws.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
                }

                ws.Range(row, 1, row, 4).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                ws.Range(row, 1, row, 4).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");
                row++;
            }

            ws.Range(startRow, 1, row - 1, 4).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            ws.Range(startRow, 1, row - 1, 4).Style.Border.OutsideBorderColor = XLColor.FromHtml("#D1D5DB");

            // The first two columns are both 30 wide, since account numbers and bank names are
            // both long.
            ws.Column(1).Width = 30;
            ws.Column(2).Width = 30;
            ws.Column(3).Width = 16;
            ws.Column(4).Width = 35;
        }
        #endregion
        #region Events
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Help opens whatever `DocumentationPath` points to for this window.
            DocumentationHelper.Open(DocumentationPath);
        }        
        #endregion

        #region Analysis Methods

        /// <summary>
        /// Switches the analysis tab between two states: content, shown when `_aiAnalysis` has
        /// non-blank text, or the loading panel otherwise. The Word export menu item is enabled
        /// only in the content state, which matches the guard in the export click handler.
        /// </summary>
        private void DisplayAnalysis()
        {
            if (_aiAnalysis != null && !string.IsNullOrWhiteSpace(_aiAnalysis.Analysis))
            {
                // Státusz sáv kitöltése
                var genDate = string.Empty;
                // When `GeneratedAt` is missing or unparsable, the date is left blank but the
                // status line is still shown. A value such as "2024-03-01T10:00:00Z" is converted
                // to local time before formatting.
                if (!string.IsNullOrWhiteSpace(_aiAnalysis.GeneratedAt)
                    && DateTimeOffset.TryParse(_aiAnalysis.GeneratedAt, out var dto))
                {
                    genDate = dto.ToLocalTime().ToString("yyyy. MM. dd. HH:mm");
                }
                txtAnalysisStatus.Text = $"Model: {_aiAnalysis.Model}  •  Generálva: {genDate}";
                txtAnalysisStatus.Visibility = Visibility.Visible;

                // Markdown → FlowDocument → RichTextBox
                try
                {
                    // A failed Markdown conversion must not leave the tab empty, hence the catch
                    // below.
                    AnalysisRichTextBox.Document = BuildAnalysisFlowDocument(_aiAnalysis.Analysis);
                }
                catch
                {
                    // The fallback shows the raw Markdown as one plain run, markup characters
                    // included.
                    var fallback = new FlowDocument(new Paragraph(new Run(_aiAnalysis.Analysis)));
                    AnalysisRichTextBox.Document = fallback;
                }

                AnalysisLoadingPanel.Visibility = Visibility.Collapsed;
                AnalysisScrollViewer.Visibility = Visibility.Visible;
                // Enabled only here, so the Word menu item cannot be used before an analysis is
                // displayed.
                menuItemExportWord.IsEnabled = true;
            }
            else
            {
                txtAnalysisStatus.Visibility = Visibility.Collapsed;
                AnalysisScrollViewer.Visibility = Visibility.Collapsed;
                AnalysisLoadingPanel.Visibility = Visibility.Visible;
                // Hiding the scroll viewer together with the status line keeps an older analysis
                // from staying visible while no analysis is present.
                menuItemExportWord.IsEnabled = false;
            }
        }

        /// <summary>
        /// Markdown szöveget FlowDocument-té alakít dim4 stílusú táblázatokkal.
        /// </summary>
        private static FlowDocument BuildAnalysisFlowDocument(string markdown)
        {
            // Uses the shared `_markdownPipeline`, so pipeline extensions decide whether Markdown
            // tables become FlowDocument tables at all.
            var doc = Markdig.Wpf.Markdown.ToFlowDocument(markdown, _markdownPipeline);
            doc.FontFamily = new FontFamily("Segoe UI");
            doc.FontSize = 13;
            // Table styling runs after conversion because it edits the Table blocks that the
            // conversion produced.
            StyleAnalysisTables(doc);
            return doc;
        }

        /// <summary>
        /// FlowDocument táblázatait dim4 stílusra formázza:
        /// - Keret + cellaelválasztók
        /// - Fejléc: purple bg, fehér félkövér szöveg
        /// - Páros sorok: enyhén szürke háttér, zebra csík
        /// </summary>
        private static void StyleAnalysisTables(FlowDocument doc)
        {
            // The brushes are created once per call and shared by every cell in every table of the
            // document.
            var borderBrush = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB));
            var purpleHeaderBrush = new SolidColorBrush(Color.FromRgb(0x6D, 0x28, 0xD9));
            var whiteText = System.Windows.Media.Brushes.White;
            var zebraStripeBrush = new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6));

            // Only top-level blocks are inspected, so a table nested inside a list or a quote is
            // not restyled.
            foreach (var block in doc.Blocks)
            {
                if (block is not System.Windows.Documents.Table table)
                    continue;

                // Tábla keret
                table.BorderBrush = borderBrush;
                // The table supplies the outer left and top lines, while each cell draws only its
                // right and bottom edges. Together they form a full grid without doubled lines.
                table.BorderThickness = new Thickness(1);
                // Zero spacing lets adjacent cell borders touch and form single lines.
                table.CellSpacing = 0;
                table.Margin = new Thickness(0, 8, 0, 12);

                // Counted across all row groups of a table, so only the very first row overall is
                // treated as the header.
                int rowIndex = 0;
                foreach (System.Windows.Documents.TableRowGroup group in table.RowGroups)
                {
                    foreach (System.Windows.Documents.TableRow tableRow in group.Rows)
                    {
                        foreach (System.Windows.Documents.TableCell cell in tableRow.Cells)
                        {
                            cell.BorderBrush = borderBrush;
                            cell.BorderThickness = new Thickness(0, 0, 1, 1);
                            cell.Padding = new Thickness(10, 6, 10, 6);

                            // Index 0 is the header row. After it, indexes 2, 4, … are shaded: the
                            // second, fourth, … body rows are grey, and the first body row (index
                            // 1) is not.
                            if (rowIndex == 0)
                            {
                                // Fejléc sor: purple háttér + fehér félkövér szöveg
                                cell.Background = purpleHeaderBrush;
                                foreach (Block cellBlock in cell.Blocks)
                                {
                                    // Only Paragraph blocks in the header cell get white,
                                    // semi-bold text; any other block type keeps its default
                                    // colour.
                                    if (cellBlock is Paragraph headerPara)
                                    {
                                        headerPara.Foreground = whiteText;
                                        headerPara.FontWeight = FontWeights.SemiBold;
                                    }
                                }
                            }
                            else if (rowIndex % 2 == 0)
                            {
                                // Zebra: páros sorok
                                cell.Background = zebraStripeBrush;
                            }
                        }
                        // The counter advances per row, not per cell, so every cell in a row gets
                        // the same background.
                        rowIndex++;
                    }
                }
            }
        }
        #endregion

        #region Analysis Events
        /// <summary>
        /// A DataGrid scrolls internally and would otherwise stop wheel scrolling of the
        /// surrounding page. The event is therefore redirected to the nearest ScrollViewer above
        /// the grid.
        /// </summary>
        private void FinancialsDataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is System.Windows.Controls.DataGrid grid)
            {
                // Keresés a szülő ScrollViewer-ig
                var scrollViewer = DataGridNavigationHelper.FindVisualParent<ScrollViewer>(grid);
                // Without such a parent, the event is left unhandled and the grid scrolls itself
                // as usual.
                if (scrollViewer != null)
                {
                    // Görgetés
                    if (e.Delta > 0)
                    {
                        // Each wheel notch moves three lines; only the sign of `Delta` matters,
                        // not its size.
                        scrollViewer.LineUp();
                        scrollViewer.LineUp();
                        scrollViewer.LineUp();
                    }
                    else
                    {
                        scrollViewer.LineDown();
                        scrollViewer.LineDown();
                        scrollViewer.LineDown();
                    }
                    // Marking the event handled stops the grid from also scrolling on the same
                    // wheel turn.
                    e.Handled = true; // ✅ Jelzés: az esemény kezelve lett
                }
            }
        }

        /// <summary>
        /// A left click normally does not open a ContextMenu, so the button opens its own menu,
        /// anchored directly below itself.
        /// </summary>
        private void BtnExportAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        // ==================== WORD EXPORT ====================

        private void BtnExportAnalysisWord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked again here because the handler can be invoked regardless of the menu
                // item's state.
                if (_aiAnalysis == null || string.IsNullOrWhiteSpace(_aiAnalysis.Analysis))
                {
                    MessageBox.Show("Nincs exportálható elemzés!",
                                  "Word export", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The default file name combines the tax number and a timestamp down to seconds,
                // for example Elemzes_12345678_2024-03-01_101500.docx.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Word dokumentum (*.docx)|*.docx",
                    FileName = $"Elemzes_{_taxNumber}_{DateTime.Now:yyyy-MM-dd_HHmmss}.docx",
                    Title = "Elemzés Word exportálása"
                };

                // `ShowDialog` returns a nullable bool; comparing with `true` treats both cancel
                // and null as abort.
                if (saveDialog.ShowDialog() != true) return;

                // The wait cursor stays until the file is written. If the export throws, the outer
                // catch resets it.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                ExportAnalysisToWord(saveDialog.FileName);
                Mouse.OverrideCursor = null;

                var result = MessageBox.Show(
                    $"A Word dokumentum sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\n\nSzeretné megnyitni?",
                    "Export kész", MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Shell execute hands the path to the program that Windows associates with
                        // .docx.
                        var psi = new ProcessStartInfo(saveDialog.FileName)
                        { UseShellExecute = true };
                        Process.Start(psi);
                    }
                    catch (Exception openEx)
                    {
                        // A failure to open the file is reported separately, since the document
                        // itself was created successfully.
                        MessageBox.Show($"Nem sikerült megnyitni a fájlt:\n\n{openEx.Message}",
                                      "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba a Word export közben:\n\n{ex.Message}",
                              "Word export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the analysis Markdown as a .docx, recognising only some line-level Markdown: `#`
        /// to `####` headings, `-`/`*` bullets and `|` tables. Every other non-blank line is passed
        /// on as a paragraph, and blank lines become empty paragraphs.
        /// </summary>
        private void ExportAnalysisToWord(string filePath)
        {
            // Uses the first long-name entry; "N/A" covers a null company, a null list and an
            // empty list.
            string companyName = _companyData?.LongName?.FirstOrDefault()?.Name ?? "N/A";
            // Keeps three version parts, for example 2.4.1 from 2.4.1.0.
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            string analysisText = _aiAnalysis?.Analysis ?? string.Empty;

            // The `using` declaration disposes the package when the method ends, after the final
            // save.
            using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new W.Document();
            var body = mainPart.Document.AppendChild(new W.Body());

            // Saját stíluslap definiálása minden Paragraph-hoz
            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            // The styles part is created before any content is added, so the DimH1–DimH4 style
            // names used below refer to definitions in this document.
            stylesPart.Styles = BuildWordStyles();
            stylesPart.Styles.Save();

            // Fejléc
            body.AppendChild(WordHeading($"AI Kockázatelemzés – {companyName}", "DimH1"));
            body.AppendChild(WordMeta($"Adószám: {_taxNumber}  •  Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}  •  Business Data Wizard v{version}"));
            body.AppendChild(new W.Paragraph()); // üres sor

            // Markdown sorok feldolgozása
            var lines = analysisText.Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                string line = lines[i].TrimEnd('\r');

                // Headings are detected only at the start of the line, without trimming. "# " does
                // not match "## x", because the second character there is '#'.
                if (line.StartsWith("# "))
                    body.AppendChild(WordHeading(line.Substring(2), "DimH1"));
                else if (line.StartsWith("## "))
                    body.AppendChild(WordHeading(line.Substring(3), "DimH2"));
                else if (line.StartsWith("### "))
                    body.AppendChild(WordHeading(line.Substring(4), "DimH3"));
                else if (line.StartsWith("#### "))
                    body.AppendChild(WordHeading(line.Substring(5), "DimH4"));
                else if (line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("* "))
                    body.AppendChild(WordBullet(line.TrimStart().Substring(2)));
                else if (line.TrimStart().StartsWith("|"))
                {
                    // Markdown táblázat: gyűjtés
                    var tableLines = new List<string>();
                    // Consumes every consecutive line starting with "|", after leading spaces, as
                    // one table. This leaves `i` on the first non-table line.
                    while (i < lines.Length && lines[i].TrimEnd('\r').TrimStart().StartsWith("|"))
                    {
                        tableLines.Add(lines[i].TrimEnd('\r'));
                        i++;
                    }
                    var ooxmlTable = WordTable(tableLines);
                    // When `WordTable` returns null, the collected lines produce no output at all.
                    if (ooxmlTable != null)
                    {
                        body.AppendChild(ooxmlTable);
                        body.AppendChild(new W.Paragraph()); // spacing
                    }
                    // `continue` skips the shared `i++` below; otherwise the line after the table
                    // would be skipped.
                    continue; // i már előre van lépve
                }
                else if (!string.IsNullOrWhiteSpace(line))
                    body.AppendChild(WordParagraph(line));
                else
                    body.AppendChild(new W.Paragraph());

                // Every branch except the table one moves forward exactly one line here.
                i++;
            }

            // Szekció beállítások (margók)
            body.AppendChild(new W.SectionProperties(
                new W.PageMargin { Top = 1080, Bottom = 1080, Left = 1134U, Right = 1134U }));

            mainPart.Document.Save();
        }

        #endregion
    }
}
