/*
 * Writes tabular data to .xlsx files and reports the outcome to the user through message boxes.
 * The branded paths render a DataTable, a forward-only DbDataReader or a list of sheet definitions
 * into ClosedXML worksheets. Each sheet gets an optional header block, a styled column header row,
 * typed data cells and an optional row-count footer, then name-based number and date formats,
 * optional protection with unlocked columns, clamped column widths and a caller hook. The plain
 * path writes data rows only: through Excel automation when its ProgID is registered, otherwise
 * through LibreOffice automation, otherwise through the OpenXml SDK. A successful export ends in
 * ShowExportCompletedDialog, and exceptions raised inside an export are shown in an error box
 * instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace NortaLio.Helpers;

/// <summary>
/// Egységes Excel export (.xlsx) DataTable-ből és DbDataReader-ből.
/// Céges branding: fejléc sor, beállítható oszlopnevek, dátum/szám formázás.
/// </summary>
public class ExcelExportService
{
    /// <summary>
    /// DataTable exportálása Excel-be céges branding-gel.
    /// </summary>
    /// <param name="dataTable">Exportálandó adatok</param>
    /// <param name="filePath">Fájl mentési útvonala</param>
    /// <param name="title">Riport címe (fejléc)</param>
    /// <param name="subtitle">Opcionális alcím (pl. dátum tartomány)</param>
    /// <param name="extraInfoLines">Opcionális extra info sorok (vevő neve, céges adatok, partner +TK)</param>
    /// <param name="columnMapping">Oszlopnevek leképezése (EN → HU)</param>
    /// <param name="sheetName">Munkalap neve (alapértelmezett: "Adatok")</param>
    /// <param name="unlockedColumns">Zárolásból kivett oszlopnevek (amelyek módosíthatók maradnak)</param>
    /// <param name="includeHeaderBlock">Ha meg van adva, ez felülírja az AppSettings.ExcelExportIncludeHeader értéket.</param>
    /// <param name="includeColumnHeaders">Ha false, a fejléc sor nélkül exportálja az adatsorokat.</param>
    public static void ExportDataTable(
        Window? ownerWindow,
        DataTable dataTable,
        string filePath,
        string title,
        string? subtitle = null,
        List<string>? extraInfoLines = null,
        Dictionary<string, string>? columnMapping = null,
        string sheetName = "Adatok",
        IReadOnlyList<string>? unlockedColumns = null,
        Action<ClosedXML.Excel.IXLWorksheet, int, int, int>? postProcessWorksheet = null,
        bool? includeHeaderBlock = null,
        bool includeColumnHeaders = true)
    {
        // The whole export, preparation included, runs inside this try, so any exception from
        // rendering or saving is shown in an error box and never reaches the caller.
        try
        {
            // PrepareWorkbookForExport receives the target path, sheet name and owner window and
            // returns the workbook and the sheet to fill; the export goes on only when both are
            // non-null.
            var (workbook, worksheet) = ExcelExportHelper.PrepareWorkbookForExport(filePath, sheetName, ownerWindow);
            // A null in either part ends the export quietly, before the wait cursor is set, so
            // there is nothing to reset and no dialog appears.
            if (workbook == null || worksheet == null)
                return;

            // The using block disposes the workbook whether rendering succeeds or throws; the
            // catch below runs after that disposal.
            using (workbook)
            {
                // The wait cursor is cleared on the success path after saving and again in the
                // catch, so a failure in rendering or SaveAs does not leave the busy cursor on
                // screen.
                Mouse.OverrideCursor = Cursors.Wait;

                // The timing covers rendering and saving only; preparation and the final dialog
                // fall outside it.
                var sw = Stopwatch.StartNew();

                // A null includeHeaderBlock falls back to the application-wide setting, so a
                // caller passes true or false only to override it for this one export.
                RenderWorksheet(worksheet, dataTable, title, subtitle, extraInfoLines, columnMapping, unlockedColumns, postProcessWorksheet, includeHeaderBlock ?? Models.AppSettings.Instance.ExcelExportIncludeHeader, includeColumnHeaders);

                // Nothing is saved to the target before this call, so a failure during rendering
                // leaves the path as the preparation step left it.
                workbook.SaveAs(filePath);

                sw.Stop();
                Mouse.OverrideCursor = null;

                // The reported count is the DataTable's full row count, which matches the sheet
                // because RenderWorksheet writes every row.
                ShowExportCompletedDialog(filePath, $"Exportált sorok: {dataTable.Rows.Count:N0}", sw.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            // Only ex.Message is shown; the exception itself stops here.
            MessageBox.Show(
                $"Hiba történt az Excel export során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// DataReader exportálása Excel-be céges branding-gel.
    /// </summary>
    /// <param name="dataReader">Exportálandó adatok (már nyitott DataReader)</param>
    /// <param name="filePath">Fájl mentési útvonala</param>
    /// <param name="title">Riport címe (fejléc)</param>
    /// <param name="subtitle">Opcionális alcím (pl. dátum tartomány)</param>
    /// <param name="extraInfoLines">Opcionális extra info sorok (vevő neve, céges adatok, partner +TK)</param>
    /// <param name="columnMapping">Oszlopnevek leképezése (EN → HU)</param>
    /// <param name="selectedColumnNames">Kiválasztott oszlopok nevei és sorrendje</param>
    /// <param name="sheetName">Munkalap neve (alapértelmezett: "Adatok")</param>
    /// <param name="unlockedColumns">Zárolásból kivett oszlopnevek (amelyek módosíthatók maradnak)</param>
    /// <param name="includeHeaderBlock">Ha meg van adva, ez felülírja az AppSettings.ExcelExportIncludeHeader értéket.</param>
    public static void ExportDataReader(
        Window? ownerWindow,
        DbDataReader dataReader,
        string filePath,
        string title,
        string? subtitle = null,
        List<string>? extraInfoLines = null,
        Dictionary<string, string>? columnMapping = null,
        IReadOnlyList<string>? selectedColumnNames = null,
        string sheetName = "Adatok",
        IReadOnlyList<string>? unlockedColumns = null,
        Action<ClosedXML.Excel.IXLWorksheet, int, int, int>? postProcessWorksheet = null,
        bool? includeHeaderBlock = null)
    {
        // The reader must already be open, and rows it has already moved past are not exported,
        // because rendering only calls Read forward from the current position.
        try
        {
            // Same preparation as ExportDataTable; the reader is not touched until rendering, so
            // an early return leaves it unread.
            var (workbook, worksheet) = ExcelExportHelper.PrepareWorkbookForExport(filePath, sheetName, ownerWindow);
            if (workbook == null || worksheet == null)
                return;

            using (workbook)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                var sw = Stopwatch.StartNew();

                // RenderWorksheet consumes the reader and counts rows while reading, because a
                // DbDataReader has no row total to read beforehand; that count is what the dialog
                // shows.
                var exportedRowCount = RenderWorksheet(worksheet, dataReader, title, subtitle, extraInfoLines, columnMapping, selectedColumnNames, unlockedColumns, postProcessWorksheet, includeHeaderBlock ?? Models.AppSettings.Instance.ExcelExportIncludeHeader);

                workbook.SaveAs(filePath);

                sw.Stop();
                Mouse.OverrideCursor = null;

                ShowExportCompletedDialog(filePath, $"Exportált sorok: {exportedRowCount:N0}", sw.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            // A selected column name that the reader does not have makes GetOrdinal throw during
            // rendering; the error ends up here, and SaveAs is never reached.
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba történt az Excel export során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Több DataTable explicit sorban exportálva külön munkalapokként.
    /// </summary>
    /// <param name="ownerWindow">Dialógusok szülő ablaka (Excel ellenőrzés/hiba).</param>
    public static void ExportWorkbook(Window? ownerWindow, string filePath, params IReadOnlyList<ExcelExportSheetDefinition> sheets)
    {
        // This check sits outside the try, so a null or empty sheet list throws ArgumentException
        // to the caller instead of showing the error box.
        if (sheets == null || sheets.Count == 0)
            throw new ArgumentException("Legalább egy export munkalapot meg kell adni.", nameof(sheets));

        try
        {
            // Unlike the single-sheet helper, this one returns just a workbook, and every
            // worksheet in it is added below from the definitions.
            var workbook = ExcelExportHelper.PrepareWorkbookForOverwriteExport(filePath, ownerWindow);
            if (workbook == null)
                return;

            using (workbook)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var sw = Stopwatch.StartNew();

                // Sheets are added and rendered in list order, so the tab order in the file
                // follows the order of the definitions.
                foreach (var sheetDef in sheets)
                {
                    // The definition's SheetName goes to Worksheets.Add unchanged; any exception
                    // it raises aborts the whole workbook before SaveAs.
                    var worksheet = workbook.Worksheets.Add(sheetDef.SheetName);
                    // Column headers are always drawn here because includeColumnHeaders keeps its
                    // default, while each definition may still override the header block setting.
                    RenderWorksheet(
                        worksheet,
                        sheetDef.DataTable,
                        sheetDef.Title,
                        sheetDef.Subtitle,
                        sheetDef.ExtraInfoLines,
                        sheetDef.ColumnMapping,
                        sheetDef.UnlockedColumns,
                        sheetDef.PostProcessWorksheet,
                        sheetDef.IncludeHeaderBlock ?? Models.AppSettings.Instance.ExcelExportIncludeHeader);
                }

                workbook.SaveAs(filePath);

                sw.Stop();
                Mouse.OverrideCursor = null;

                // Rows are summed over all definitions after saving; for example, sheets of 120
                // and 35 rows report 155 in the dialog.
                var totalRows = sheets.Sum(s => s.DataTable.Rows.Count);
                ShowExportCompletedDialog(filePath, $"Munkalapok: {sheets.Count:N0}  |  Exportált sorok összesen: {totalRows:N0}", sw.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba történt az Excel export során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Munkalap megrajzolása DataTable-ből branding-gel.
    /// </summary>
    private static void RenderWorksheet(
        ClosedXML.Excel.IXLWorksheet worksheet,
        DataTable dataTable,
        string title,
        string? subtitle,
        List<string>? extraInfoLines,
        Dictionary<string, string>? columnMapping,
        IReadOnlyList<string>? unlockedColumns,
        Action<ClosedXML.Excel.IXLWorksheet, int, int, int>? postProcessWorksheet,
        bool shouldIncludeHeaderBlock,
        bool includeColumnHeaders = true)
    {
        int currentRow = 1;

        if (shouldIncludeHeaderBlock)
        {
            // === FEJLÉC (CÉGES BRANDING) ===
            worksheet.Cell(currentRow, 1).Value = title;
            var titleCell = worksheet.Cell(currentRow, 1);
            titleCell.Style.Font.FontSize = 18;
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
            titleCell.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
            currentRow++;

            // Alcím (opcionális)
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                // A null, empty or whitespace-only subtitle adds no row, so every later row moves
                // up by one.
                worksheet.Cell(currentRow, 1).Value = subtitle;
                var subtitleCell = worksheet.Cell(currentRow, 1);
                subtitleCell.Style.Font.FontSize = 11;
                subtitleCell.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#6B7280");
                currentRow++;
            }

            // One blank row always separates the title and subtitle from the company and info
            // rows.
            currentRow++; // Üres sor

            // === CÉGES ADATOK ===
            if (Models.AppSettings.Instance.OpenCompanyInfo != null)
            {
                // The company name and tax number rows appear only when the settings hold an open
                // company; the label goes in bold in column 1 and the value in column 2.
                worksheet.Cell(currentRow, 1).Value = "Cég:";
                worksheet.Cell(currentRow, 2).Value = Models.AppSettings.Instance.OpenCompanyInfo.Cegnev;
                worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                currentRow++;

                worksheet.Cell(currentRow, 1).Value = "Adószám:";
                worksheet.Cell(currentRow, 2).Value = Models.AppSettings.Instance.OpenCompanyInfo.Adoszam;
                worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                currentRow++;
            }

            // Extra info sorok (vevő neve és TK, céges adatok, partner +TK)
            if (extraInfoLines != null && extraInfoLines.Count > 0)
            {
                // Each extra line takes one grey 10pt row in column 1, and one blank row follows
                // the group; a null or empty list adds neither the lines nor that blank row.
                foreach (var infoLine in extraInfoLines)
                {
                    worksheet.Cell(currentRow, 1).Value = infoLine;
                    worksheet.Cell(currentRow, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#6B7280");
                    worksheet.Cell(currentRow, 1).Style.Font.FontSize = 10;
                    currentRow++;
                }
                currentRow++; // Üres sor az extra info után
            }

            // Export dátum
            worksheet.Cell(currentRow, 1).Value = "Exportálva:";
            // The export time is stored as formatted text, not as a date value, so a date number
            // format that later lands on column 2 does not change how it looks.
            worksheet.Cell(currentRow, 2).Value = DateTime.Now.ToString("yyyy. MM. dd. HH:mm");
            worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
            currentRow++;

            // After this last blank row currentRow points at the column header row.
            currentRow++; // Üres sor
        }

        // === OSZLOPNEVEK & --- ADATOK ===
        int headerRow = currentRow;
        // headerRow is fixed here even when column headers are skipped; in that case data starts
        // on this row, so headerRow and firstDataRow are equal.
        int columnCount = dataTable.Columns.Count;

        var columnDisplayNames = new string[columnCount];

        // Oszlopnevek feloldása
        for (int col = 0; col < columnCount; col++)
        {
            // Display names are resolved for all columns first, because the header row, the
            // name-based formats and the unlocked-column match all use them.
            string originalColumnName = dataTable.Columns[col].ColumnName;
            string columnNameToUse = originalColumnName;

            // The mapping is consulted only when the Hungarian column name setting is on;
            // otherwise, or when the name is not a key, the DataTable's own ColumnName is shown.
            // Example: with the setting on and Amount mapped to Összeg, the header reads Összeg.
            if (Models.AppSettings.Instance.ExcelExportUseHungarianColumnNames && columnMapping != null
                && columnMapping.ContainsKey(originalColumnName))
            {
                columnNameToUse = columnMapping[originalColumnName];
            }

            columnDisplayNames[col] = columnNameToUse;
        }

        // With includeColumnHeaders false no header row is written and currentRow does not
        // advance, so the first data row lands on headerRow.
        if (includeColumnHeaders)
        {
            // Oszlopnevek megrajzolása
            for (int col = 0; col < columnCount; col++)
            {
                worksheet.Cell(headerRow, col + 1).Value = columnDisplayNames[col];
            }

            // Stílusozás
            var headerRange = worksheet.Range(headerRow, 1, headerRow, Math.Max(columnCount, 1));
            // The range above spans at least column 1, so a table with no columns still yields a
            // valid one-cell range to style.
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontSize = 11;
            headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
            headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
            headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
            headerRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thick;
            headerRange.Style.Border.BottomBorderColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");

            // Sor magasság
            worksheet.Row(headerRow).Height = 25;
            // currentRow moves past the header only here, which is why firstDataRow below is
            // headerRow + 1 when headers are written.
            currentRow++;
        }

        // === ADATOK ===
        foreach (DataRow row in dataTable.Rows)
        {
            // Cells are addressed as col + 1 because DataTable columns are zero-based and
            // worksheet columns start at 1.
            for (int col = 0; col < columnCount; col++)
            {
                var value = row[col];

                // DBNull leaves the cell empty rather than writing text, so blank source values
                // stay blank in the sheet.
                if (value == DBNull.Value)
                    continue;

                // DateTime, decimal, int, long, double and bool keep their types so Excel stores
                // them as dates, numbers or booleans; every other type, float included in this
                // overload, is written as its ToString text.
                if (value is DateTime dtValue)
                    worksheet.Cell(currentRow, col + 1).Value = dtValue;
                else if (value is decimal decValue)
                    worksheet.Cell(currentRow, col + 1).Value = decValue;
                else if (value is int intValue)
                    worksheet.Cell(currentRow, col + 1).Value = intValue;
                else if (value is long longValue)
                    worksheet.Cell(currentRow, col + 1).Value = longValue;
                else if (value is double doubleValue)
                    worksheet.Cell(currentRow, col + 1).Value = doubleValue;
                else if (value is bool boolValue)
                    worksheet.Cell(currentRow, col + 1).Value = boolValue;
                else
                    worksheet.Cell(currentRow, col + 1).Value = value.ToString();
            }
            // One worksheet row per DataRow, in the table's row order.
            currentRow++;
        }

        // lastDataRow is the row before the next free one. With no data rows it falls below
        // firstDataRow, for example headerRow 11 with headers gives firstDataRow 12 and
        // lastDataRow 11, which the protection step tests and the hook receives.
        int lastDataRow = currentRow - 1;
        // Without column headers no row was reserved, so data begins on headerRow itself.
        int firstDataRow = includeColumnHeaders ? headerRow + 1 : headerRow;

        // === ALSÓ INFÓ BLOKK ===
        if (shouldIncludeHeaderBlock)
        {
            // One blank row separates the data from the row-count footer.
            currentRow++;

            worksheet.Cell(currentRow, 1).Value = "Sorok száma:";
            // The footer count is the DataTable's row count; without the header block there is no
            // footer at all.
            worksheet.Cell(currentRow, 2).Value = dataTable.Rows.Count;
            var infoRange = worksheet.Range(currentRow, 1, currentRow, 2);
            infoRange.Style.Font.Bold = true;
            infoRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#F3F4F6");

            // Skips one blank row before the small grey version line.
            currentRow += 2;

            // Verzió info
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            worksheet.Cell(currentRow, 1).Value = $"Business Data Wizard v{currentVersion} • {title}";
            worksheet.Cell(currentRow, 1).Style.Font.FontSize = 8;
            worksheet.Cell(currentRow, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#9CA3AF");
        }

        // === FORMÁZÁS ===
        // Szám oszlopok formázása
        for (int col = 1; col <= columnCount; col++)
        {
            // The format choice uses the lowercased display name, so it depends on the Hungarian
            // name setting; when source names are shown, only names containing these Hungarian
            // words match.
            string columnName = columnDisplayNames[col - 1].ToLower();

            // These are substring checks, and the number list is tested first. Example: Nettó
            // összeg lowercases to nettó összeg, contains összeg and gets #,##0.00 aligned right,
            // while Kiállítás dátuma gets the date format; a name that hits both lists takes the
            // number format.
            if (columnName.Contains("összeg") || columnName.Contains("eltérés") ||
                columnName.Contains("alap") || columnName.Contains("árfolyam") ||
                columnName.Contains("mennyiség") || columnName.Contains("egységár"))
            {
                // The format is set on the whole column, so it also covers header block and footer
                // cells in that column; text cells there look the same because number formats act
                // only on numeric values.
                worksheet.Column(col).Style.NumberFormat.Format = "#,##0.00";
                worksheet.Column(col).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
            }
            else if (columnName.Contains("dátum") || columnName.Contains("idő") ||
                     columnName.Contains("rögzítve"))
            {
                // yyyy-mm-dd shows the date part only; the time of day stays in the stored
                // DateTime but is hidden.
                worksheet.Column(col).Style.NumberFormat.Format = "yyyy-mm-dd";
                worksheet.Column(col).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            }
        }

        // === CELLAZÁR (FORMÁZÁSI VÉDELEM) ===
        if (unlockedColumns != null && unlockedColumns.Count > 0 && lastDataRow >= firstDataRow)
        {
            // A kivételként megadott oszlopok adattartományát feloldjuk
            for (int col = 1; col <= columnCount; col++)
            {
                // Unlocking compares unlockedColumns with display names, not source names, so with
                // Hungarian names on a caller must pass the mapped names. The whole block is
                // skipped unless the list has at least one name and there is at least one data
                // row.
                string columnName = columnDisplayNames[col - 1];

                // Enumerable.Contains with the default string comparer needs an exact,
                // case-sensitive match.
                if (unlockedColumns.Contains(columnName))
                {
                    // Only rows firstDataRow to lastDataRow are unlocked, so the header block,
                    // column header and footer in that column stay locked. Cells are locked by
                    // default, so every other cell turns read-only once the sheet is protected
                    // below, where only pivot tables and selecting unlocked cells stay allowed.
                    var cellRange = worksheet.Range(firstDataRow, col, lastDataRow, col);
                    cellRange.Style.Protection.Locked = false;
                }
            }

            // Munkalap védelme: csak a zárolt területek védettek, a kivételek módosíthatók
            worksheet.Protect(ClosedXML.Excel.XLProtectionAlgorithm.Algorithm.SimpleHash)
                .AllowedElements = ClosedXML.Excel.XLSheetProtectionElements.PivotTables |
                                 ClosedXML.Excel.XLSheetProtectionElements.SelectUnlockedCells;
        }

        // === OSZLOPSZÉLESSÉG ÖSSZEHANGOLÁS ===
        for (int col = 1; col <= Math.Max(columnCount, 1); col++)
        {
            // AdjustToContents measures the cells as they are now, so it runs after all values,
            // formats and the footer are in place; column 1 is always visited because the header
            // block text lives there.
            worksheet.Column(col).AdjustToContents();

            // Widths are clamped to the 12 to 50 range: a fitted width of 8 becomes 12, 73 becomes
            // 50 and 30 stays 30.
            if (worksheet.Column(col).Width > 50)
                worksheet.Column(col).Width = 50;
            else if (worksheet.Column(col).Width < 12)
                worksheet.Column(col).Width = 12;
        }

        // Fejlécsort befagyasztása
        if (shouldIncludeHeaderBlock && includeColumnHeaders)
            worksheet.SheetView.FreezeRows(headerRow);

        // The hook runs last, after formatting, protection, width fitting and the freeze of rows 1
        // through headerRow, which happens only when both the header block and column headers were
        // written. When headers are off, the headerRow it receives already holds data, and an
        // empty table gives lastDataRow below firstDataRow.
        postProcessWorksheet?.Invoke(worksheet, headerRow, firstDataRow, lastDataRow);
    }

    /// <summary>
    /// Munkalap megrajzolása DataReader-ből branding-gel.
    /// </summary>
    private static int RenderWorksheet(
        ClosedXML.Excel.IXLWorksheet worksheet,
        DbDataReader dataReader,
        string title,
        string? subtitle,
        List<string>? extraInfoLines,
        Dictionary<string, string>? columnMapping,
        IReadOnlyList<string>? selectedColumnNames,
        IReadOnlyList<string>? unlockedColumns,
        Action<ClosedXML.Excel.IXLWorksheet, int, int, int>? postProcessWorksheet,
        bool shouldIncludeHeaderBlock)
    {
        // Builds the same header block layout as the DataTable overload, so the same row
        // arithmetic applies here.
        int currentRow = 1;

        if (shouldIncludeHeaderBlock)
        {
            // === FEJLÉC (CÉGES BRANDING) ===
            worksheet.Cell(currentRow, 1).Value = title;
            var titleCell = worksheet.Cell(currentRow, 1);
            titleCell.Style.Font.FontSize = 18;
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
            titleCell.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
            currentRow++;

            // Alcím (opcionális)
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                worksheet.Cell(currentRow, 1).Value = subtitle;
                var subtitleCell = worksheet.Cell(currentRow, 1);
                subtitleCell.Style.Font.FontSize = 11;
                subtitleCell.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#6B7280");
                currentRow++;
            }

            currentRow++; // Üres sor

            // === CÉGES ADATOK ===
            if (Models.AppSettings.Instance.OpenCompanyInfo != null)
            {
                worksheet.Cell(currentRow, 1).Value = "Cég:";
                worksheet.Cell(currentRow, 2).Value = Models.AppSettings.Instance.OpenCompanyInfo.Cegnev;
                worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                currentRow++;

                worksheet.Cell(currentRow, 1).Value = "Adószám:";
                worksheet.Cell(currentRow, 2).Value = Models.AppSettings.Instance.OpenCompanyInfo.Adoszam;
                worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                currentRow++;
            }

            // Extra info sorok (vevő neve és TK, céges adatok, partner +TK)
            if (extraInfoLines != null && extraInfoLines.Count > 0)
            {
                foreach (var infoLine in extraInfoLines)
                {
                    worksheet.Cell(currentRow, 1).Value = infoLine;
                    worksheet.Cell(currentRow, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#6B7280");
                    worksheet.Cell(currentRow, 1).Style.Font.FontSize = 10;
                    currentRow++;
                }
                currentRow++; // Üres sor az extra info után
            }

            // Export dátum
            worksheet.Cell(currentRow, 1).Value = "Exportálva:";
            worksheet.Cell(currentRow, 2).Value = DateTime.Now.ToString("yyyy. MM. dd. HH:mm");
            worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
            currentRow++;

            currentRow++; // Üres sor
        }

        // === OSZLOPNÉVEK & ADATOK ===
        int headerRow = currentRow;
        // Each entry pairs the source name, the shown name and the reader ordinal, so cells are
        // read by ordinal while the sheet shows the display name.
        var columnDefinitions = new List<(string SourceName, string DisplayName, int Ordinal)>();

        // A non-empty selection sets both which columns are exported and their order, and a name
        // listed twice yields two columns; a null or empty selection exports every reader column
        // in reader order.
        if (selectedColumnNames != null && selectedColumnNames.Count > 0)
        {
            foreach (string selectedColumnName in selectedColumnNames)
            {
                // GetOrdinal throws when the name is not in the result set, which aborts the
                // export through the caller's catch.
                int ordinal = dataReader.GetOrdinal(selectedColumnName);
                string displayName = selectedColumnName;

                // TryGetValue uses the dictionary's own key comparer, and the mapping applies only
                // while the Hungarian column name setting is on.
                if (Models.AppSettings.Instance.ExcelExportUseHungarianColumnNames && columnMapping != null && columnMapping.TryGetValue(selectedColumnName, out string? hungarianName))
                    displayName = hungarianName;

                columnDefinitions.Add((selectedColumnName, displayName, ordinal));
            }
        }
        else
        {
            // All FieldCount columns are taken, with ordinals 0 to FieldCount - 1 mapped to sheet
            // columns 1 to FieldCount.
            for (int col = 0; col < dataReader.FieldCount; col++)
            {
                string sourceName = dataReader.GetName(col);
                string displayName = sourceName;

                if (Models.AppSettings.Instance.ExcelExportUseHungarianColumnNames && columnMapping != null && columnMapping.TryGetValue(sourceName, out string? hungarianName))
                    displayName = hungarianName;

                columnDefinitions.Add((sourceName, displayName, col));
            }
        }

        int columnCount = columnDefinitions.Count;

        // Oszlopnevek megrajzolása
        for (int col = 0; col < columnCount; col++)
        {
            // Unlike the DataTable overload, this one always writes the column header row and has
            // no option to leave it out.
            worksheet.Cell(headerRow, col + 1).Value = columnDefinitions[col].DisplayName;
        }

        // Stílusozás
        var headerRange = worksheet.Range(headerRow, 1, headerRow, Math.Max(columnCount, 1));
        // Same header styling as the DataTable overload; Math.Max keeps the range valid when there
        // are no column definitions.
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontSize = 11;
        headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
        headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
        headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thick;
        headerRange.Style.Border.BottomBorderColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");

        // Sor magasság
        worksheet.Row(headerRow).Height = 25;
        // Because the header row is always written, firstDataRow is always headerRow + 1 in this
        // overload.
        currentRow++;

        // === ADATOK ===
        int rowCount = 0;
        // Read moves forward only; once this loop ends the reader is exhausted and cannot supply
        // the rows again.
        while (dataReader.Read())
        {
            for (int col = 0; col < columnCount; col++)
            {
                // IsDBNull is checked before GetValue, so database nulls become skipped, empty
                // cells and never text.
                object? value = dataReader.IsDBNull(columnDefinitions[col].Ordinal) ? null : dataReader.GetValue(columnDefinitions[col].Ordinal);

                // Same typed assignment as the DataTable overload, with an extra float branch that
                // stores float values as numbers instead of text.
                if (value != null)
                {
                    // Típus detektálás és megfelelő cellarendezés
                    if (value is DateTime dtValue)
                        worksheet.Cell(currentRow, col + 1).Value = dtValue;
                    else if (value is decimal decValue)
                        worksheet.Cell(currentRow, col + 1).Value = decValue;
                    else if (value is int intValue)
                        worksheet.Cell(currentRow, col + 1).Value = intValue;
                    else if (value is long longValue)
                        worksheet.Cell(currentRow, col + 1).Value = longValue;
                    else if (value is double doubleValue)
                        worksheet.Cell(currentRow, col + 1).Value = doubleValue;
                    else if (value is float floatValue)
                        worksheet.Cell(currentRow, col + 1).Value = floatValue;
                    else if (value is bool boolValue)
                        worksheet.Cell(currentRow, col + 1).Value = boolValue;
                    else
                        worksheet.Cell(currentRow, col + 1).Value = value.ToString();
                }
            }
            currentRow++;
            // rowCount feeds both the footer and the return value.
            rowCount++;
        }

        // With no rows read, lastDataRow equals headerRow, one less than firstDataRow.
        int lastDataRow = currentRow - 1;
        int firstDataRow = headerRow + 1;

        // === ALSÓ INFÓ BLOKK ===
        if (shouldIncludeHeaderBlock)
        {
            currentRow++;

            worksheet.Cell(currentRow, 1).Value = "Sorok száma:";
            worksheet.Cell(currentRow, 2).Value = rowCount;
            var infoRange = worksheet.Range(currentRow, 1, currentRow, 2);
            infoRange.Style.Font.Bold = true;
            infoRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#F3F4F6");

            currentRow += 2;

            // Verzió info
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            worksheet.Cell(currentRow, 1).Value = $"Business Data Wizard v{currentVersion} • {title}";
            worksheet.Cell(currentRow, 1).Style.Font.FontSize = 8;
            worksheet.Cell(currentRow, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#9CA3AF");
        }

        // === FORMÁZÁS ===
        // Szám oszlopok formázása a neve alapján
        for (int col = 1; col <= Math.Max(columnCount, 1); col++)
        {
            // The display name is read back from the header cell, which holds DisplayName; with no
            // columns the loop still visits column 1, whose empty header cell matches nothing.
            string columnName = worksheet.Cell(headerRow, col).GetString().ToLower();

            if (columnName.Contains("összeg") || columnName.Contains("eltérés") ||
                columnName.Contains("alap") || columnName.Contains("árfolyam") ||
                columnName.Contains("mennyiség") || columnName.Contains("egységár"))
            {
                worksheet.Column(col).Style.NumberFormat.Format = "#,##0.00";
                worksheet.Column(col).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
            }
            else if (columnName.Contains("dátum") || columnName.Contains("idő") ||
                     columnName.Contains("rögzítve"))
            {
                worksheet.Column(col).Style.NumberFormat.Format = "yyyy-mm-dd";
                worksheet.Column(col).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            }
        }

        // === CELLAZÁR (FORMÁZÁSI VÉDELEM) ===
        if (unlockedColumns != null && unlockedColumns.Count > 0 && lastDataRow >= firstDataRow)
        {
            // A kivételként megadott oszlopok adattartományát feloldjuk
            for (int col = 1; col <= columnCount; col++)
            {
                // Unlocking again compares against the header cell text, that is, the display
                // name, with an exact match.
                string columnName = worksheet.Cell(headerRow, col).GetString();

                if (unlockedColumns.Contains(columnName))
                {
                    var cellRange = worksheet.Range(firstDataRow, col, lastDataRow, col);
                    cellRange.Style.Protection.Locked = false;
                }
            }

            // Munkalap védelme: csak a zárolt területek védettek, a kivételek módosíthatók
            worksheet.Protect(ClosedXML.Excel.XLProtectionAlgorithm.Algorithm.SimpleHash)
                .AllowedElements = ClosedXML.Excel.XLSheetProtectionElements.PivotTables |
                                 ClosedXML.Excel.XLSheetProtectionElements.SelectUnlockedCells;
        }

        // === OSZLOPSZÉLESSÉG ÖSSZEHANGOLÁS ===
        for (int col = 1; col <= Math.Max(columnCount, 1); col++)
        {
            worksheet.Column(col).AdjustToContents();

            if (worksheet.Column(col).Width > 50)
                worksheet.Column(col).Width = 50;
            else if (worksheet.Column(col).Width < 12)
                worksheet.Column(col).Width = 12;
        }

        // Fejlécsort befagyasztása
        if (shouldIncludeHeaderBlock)
            worksheet.SheetView.FreezeRows(headerRow);

        postProcessWorksheet?.Invoke(worksheet, headerRow, firstDataRow, lastDataRow);

        // Returned to ExportDataReader for the completion dialog.
        return rowCount;
    }

    /// <summary>
    /// DataTable exportálása Excel-be formázás és fejléc nélkül.
    /// Sorrend: Excel COM, LibreOffice COM, végül OpenXml SDK.
    /// </summary>
    /// <param name="dataTable">Exportálandó adatok</param>
    /// <param name="filePath">Fájl mentési útvonala</param>
    /// <param name="sheetName">Munkalap neve</param>
    /// <param name="ownerWindow">Dialógusok szülő ablaka (Excel ellenőrzés/hiba).</param>
    public static void ExportDataTablePlain(Window? ownerWindow, DataTable dataTable, string filePath, string sheetName = "Munka1")
    {
        // 1. ÉRTÉKELÉS: Van-e Excel?
        if (IsExcelInstalled())
        {
            // Igen: Excel.Application COM interface
            ExportViaExcelCom(dataTable, filePath, sheetName, ownerWindow);
        }
        else if (IsLibreOfficeInstalled())
        {
            // Nem de van LibreOffice: LibreOffice UNO COM interface
            ExportViaLibreOfficeCom(dataTable, filePath, sheetName, ownerWindow);
        }
        else
        {
            // Egyik sem: OpenXml SDK-n át
            ExportViaOpenXml(dataTable, filePath, sheetName, ownerWindow);
        }
    }

    /// <summary>Ellenőrzi, hogy Excel telepítve van-e.</summary>
    private static bool IsExcelInstalled()
    {
        // ExportDataTablePlain calls this check first, then the LibreOffice check, and writes the
        // file itself with the OpenXml SDK when neither ProgID is found.
        try
        {
            // A registered ProgID is the only test: Type.GetTypeFromProgID returns null when it is
            // not registered, and any exception also counts as not installed.
            var excelType = Type.GetTypeFromProgID("Excel.Application");
            return excelType != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Ellenőrzi, hogy LibreOffice telepítve van-e.</summary>
    private static bool IsLibreOfficeInstalled()
    {
        try
        {
            // Same registration check, for the LibreOffice automation ProgID.
            var loType = Type.GetTypeFromProgID("com.sun.star.ServiceManager");
            return loType != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Excel export COM interface-n át.</summary>
    private static void ExportViaExcelCom(DataTable dataTable, string filePath, string sheetName, Window? ownerWindow)
    {
        // Both references live outside the try so the finally block can close and release whatever
        // was created before a failure.
        dynamic? excel = null;
        dynamic? workbook = null;
        
        try
        {
            // 1. Fájl felülírás ellenőrzése
            if (File.Exists(filePath))
            {
                // The overwrite question comes before the wait cursor; any answer other than Yes
                // returns without touching the file.
                var result = MessageBox.Show(
                    $"A fájl már létezik:\n{filePath}\n\nFelülírja?",
                    "Fájl már létezik",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;

                // The existing file is deleted before Excel starts, so SaveAs writes to a free
                // path.
                File.Delete(filePath);
            }

            Mouse.OverrideCursor = Cursors.Wait;
            var sw = Stopwatch.StartNew();

            // 2. Excel.Application objektum létrehozása
            excel = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application")!);
            
            // UI-t ki (background mode)
            excel.Visible = false;
            // Visible false runs the instance without a window, and DisplayAlerts false keeps
            // Excel from raising its own prompts during the export.
            excel.DisplayAlerts = false;

            // 3. Új workbook
            var workbooks = excel.Workbooks;
            // The new workbook's sheet count comes from Excel's own settings, which is why surplus
            // sheets are removed below.
            workbook = workbooks.Add();

            // 4. Első munkalap
            var worksheet = workbook.Worksheets[1];
            // Excel collections are 1-based, so Worksheets[1] is the first sheet.
            worksheet.Name = sheetName;

            // Felesleges munkalapok törlése
            while (workbook.Worksheets.Count > 1)
            {
                // Deletes from the last sheet downward until exactly one remains; with three
                // sheets it deletes sheet 3, then sheet 2.
                workbook.Worksheets[workbook.Worksheets.Count].Delete();
            }

            // 5. Adatsorok (fejléc és formázás nélkül)
            int columnCount = dataTable.Columns.Count;
            // There is no header row and rowIndex starts at 1, so the first DataRow lands in row
            // 1.
            int rowIndex = 1;

            foreach (DataRow row in dataTable.Rows)
            {
                for (int col = 0; col < columnCount; col++)
                {
                    var value = row[col];
                    
                    // NULL/DBNull ellenőrzés
                    if (value == DBNull.Value || value == null)
                        continue;

                    // Cells is 1-based in both dimensions, hence col + 1.
                    var cell = worksheet.Cells[rowIndex, col + 1];

                    // decimal and float are converted to double before assignment, and every other
                    // type, strings and DateTime included, goes to the cell as it is.
                    if (value is decimal decValue)
                    {
                        cell.Value = (double)decValue;
                    }
                    else if (value is float floatValue)
                    {
                        cell.Value = (double)floatValue;
                    }
                    else
                    {
                        cell.Value = value;
                    }
                }
                rowIndex++;
            }

            // 6. Mentés mint Excel Open XML format (.xlsx)
            workbook.SaveAs(filePath, 51); // 51 = xlOpenXMLWorkbook (.xlsx)

            // The hidden instance is shut down before the dialog, so the file can be opened freely.
            workbook.Close(false);
            // After the explicit close and quit on success, both references are set to null, so
            // the finally block neither closes nor releases them a second time.
            Marshal.ReleaseComObject(workbook);
            workbook = null;
            excel.Quit();
            Marshal.ReleaseComObject(excel);
            excel = null;

            sw.Stop();
            Mouse.OverrideCursor = null;

            ShowExportCompletedDialog(filePath, $"Exportált sorok: {dataTable.Rows.Count:N0}", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba történt az Excel COM export során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // KÖTELEZŐ CLEANUP
            try
            {
                // On failure the workbook is closed without saving, and each close and quit has
                // its own empty catch so an error from a broken instance cannot stop the release
                // calls.
                workbook?.Close(false); // Don't save
            }
            catch { }

            try
            {
                excel?.Quit();
            }
            catch { }

            // Release runs only for references that are still set, so objects already released on
            // the success path are skipped.
            if (workbook != null)
                Marshal.ReleaseComObject(workbook);
            if (excel != null)
                Marshal.ReleaseComObject(excel);
        }
    }

    /// <summary>LibreOffice UNO COM export.</summary>
    private static void ExportViaLibreOfficeCom(DataTable dataTable, string filePath, string sheetName, Window? ownerWindow)
    {
        // The manager, desktop and document are kept outside the try so the finally block can
        // close the document and release each object.
        dynamic? loManager = null;
        dynamic? loDesktop = null;
        dynamic? loDocument = null;
        
        try
        {
            // Fájl felülírás ellenőrzése
            if (File.Exists(filePath))
            {
                // Same overwrite prompt and delete-before-export as the Excel path.
                var result = MessageBox.Show(
                    $"A fájl már létezik:\n{filePath}\n\nFelülírja?",
                    "Fájl már létezik",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;

                File.Delete(filePath);
            }

            Mouse.OverrideCursor = Cursors.Wait;
            var sw = Stopwatch.StartNew();

            // 1. LibreOffice ServiceManager
            loManager = Activator.CreateInstance(Type.GetTypeFromProgID("com.sun.star.ServiceManager")!);

            // 2. Desktop service (main interface)
            loDesktop = loManager.createInstance("com.sun.star.frame.Desktop");

            // 3. Create new Calc spreadsheet
            // Hidden = true: user nem lát semmilyen UI-t
            dynamic[] loProperties = loManager.Bridge_GetStruct("com.sun.star.beans.PropertyValue[1]");
            // Bridge_GetStruct builds a one-element PropertyValue array through the automation
            // bridge; Hidden set to true loads the new document without showing a window.
            var loPropHidden = loProperties[0];
            loPropHidden.Name = "Hidden";
            loPropHidden.Value = true;

            // private:factory/scalc asks the desktop for a new, empty Calc document, and _blank
            // opens it in a new frame.
            loDocument = loDesktop.loadComponentFromURL(
                "private:factory/scalc",  // Empty calc spreadsheet
                "_blank",
                0,
                loProperties);

            // 4. Select sheet
            dynamic loSheets = loDocument.Sheets;
            // LibreOffice sheet indexes are 0-based, unlike Excel's.
            dynamic loSheet = loSheets.getByIndex(0);
            loSheet.Name = sheetName;

            // 5. Remove all other sheets
            while (loSheets.Count > 1)
            {
                // Removes sheets from the end until one remains.
                loSheets.removeByIndex(loSheets.Count - 1);
            }

            // 6. Write data rows (no header, no formatting)
            int columnCount = dataTable.Columns.Count;
            // rowIndex starts at 0 because getCellByPosition takes zero-based positions, so the
            // first DataRow still lands in cell A1, as in the Excel path.
            int rowIndex = 0;
            foreach (DataRow row in dataTable.Rows)
            {
                for (int col = 0; col < columnCount; col++)
                {
                    var value = row[col];
                    
                    if (value == DBNull.Value || value == null)
                        continue;

                    // The argument order is column first, then row.
                    var cell = loSheet.getCellByPosition(col, rowIndex);

                    // Every numeric type is passed to setValue as a number, and everything that is
                    // not numeric or bool is set as a string.
                    if (value is decimal decValue)
                    {
                        cell.setValue((double)decValue);
                    }
                    else if (value is double doubleValue)
                    {
                        cell.setValue(doubleValue);
                    }
                    else if (value is float floatValue)
                    {
                        cell.setValue((double)floatValue);
                    }
                    else if (value is int intValue)
                    {
                        cell.setValue(intValue);
                    }
                    else if (value is long longValue)
                    {
                        cell.setValue((double)longValue);
                    }
                    else if (value is bool boolValue)
                    {
                        // Booleans are stored as the numbers 1 and 0, not as TRUE or FALSE.
                        cell.setValue(boolValue ? 1.0 : 0.0);
                    }
                    else
                    {
                        // ToString may return null, hence the empty-string fallback before
                        // setString.
                        cell.setString(value.ToString() ?? string.Empty);
                    }
                }
                rowIndex++;
            }

            // 7. Save as Excel XLSX format
            // Convert filepath to LibreOffice URI format
            string fileUrl = new Uri(filePath).AbsoluteUri;

            // storeToURL needs a file URL rather than a Windows path; the Uri above turns the
            // local path into one, with spaces and other special characters escaped.
            dynamic[] saveProperties = loManager.Bridge_GetStruct("com.sun.star.beans.PropertyValue[1]");
            var prop = saveProperties[0];
            prop.Name = "FilterName";
            // This filter name picks the Excel 2007 XML export filter, so the stored file is
            // .xlsx.
            prop.Value = "Calc MS Excel 2007 XML";

            // storeToURL writes a copy to the URL and leaves the hidden document open; it is
            // closed in the finally block.
            loDocument.storeToURL(fileUrl, saveProperties);

            sw.Stop();
            Mouse.OverrideCursor = null;

            // Unlike the Excel path, the hidden document is still open while this dialog shows and
            // is closed only after it returns, in the finally block.
            ShowExportCompletedDialog(filePath, $"Exportált sorok: {dataTable.Rows.Count:N0}", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba történt a LibreOffice COM export során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // KÖTELEZŐ CLEANUP
            try
            {
                // close(true) closes the hidden document, and an error here is ignored so the
                // releases still run.
                loDocument?.close(true);
            }
            catch { }

            // Released in reverse order of creation: document, then desktop, then manager.
            if (loDocument != null)
                Marshal.ReleaseComObject(loDocument);
            if (loDesktop != null)
                Marshal.ReleaseComObject(loDesktop);
            if (loManager != null)
                Marshal.ReleaseComObject(loManager);
        }
    }

    /// <summary>OpenXml SDK export (fallback, formázás nélkül).</summary>
    private static void ExportViaOpenXml(DataTable dataTable, string filePath, string sheetName, Window? ownerWindow)
    {
        try
        {
            // Unlike the two automation paths, the existing file is not deleted; after a Yes the
            // code goes straight on to SpreadsheetDocument.Create at the same path.
            if (File.Exists(filePath))
            {
                var result = MessageBox.Show(
                    $"A fájl már létezik:\n{filePath}\n\nFelülírja?",
                    "Fájl már létezik",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            var sw = Stopwatch.StartNew();

            // Disposing the package at the end of this using block writes it out, so the file is
            // complete only once the block ends.
            using (var spreadsheetDocument = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(
                filePath,
                DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = spreadsheetDocument.AddWorkbookPart();
                workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();

                var worksheetPart = workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
                var sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
                // The sheet's cells live in this SheetData, which is filled row by row below.
                worksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);

                // The Sheet entry links the workbook to the worksheet part: its Id is the
                // relationship id of worksheetPart, and SheetId 1 numbers the only sheet.
                var sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild(
                    new DocumentFormat.OpenXml.Spreadsheet.Sheets());

                var sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet()
                {
                    Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = sheetName
                };
                sheets.AppendChild(sheet);

                // Nem csinálunk semmilyen formázást, csak egyszerű cell értékeket
                int columnCount = dataTable.Columns.Count;

                // No RowIndex or CellReference is set; rows and cells are appended in order, one
                // Row per DataRow and one Cell per column.
                foreach (DataRow row in dataTable.Rows)
                {
                    var newRow = new DocumentFormat.OpenXml.Spreadsheet.Row();

                    for (int col = 0; col < columnCount; col++)
                    {
                        var value = row[col];
                        DocumentFormat.OpenXml.Spreadsheet.Cell cell;

                        // Null and DBNull still add an empty string cell instead of skipping, so
                        // every Row holds exactly one Cell per column and the later cells keep
                        // their order.
                        if (value == DBNull.Value || value == null)
                        {
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(string.Empty)
                            };
                        }
                        else if (value is decimal decValue)
                        {
                            // Numbers are written in the invariant culture so the decimal
                            // separator is always a dot, as the XML format expects; under a
                            // Hungarian culture 1234.5m would otherwise print as 1234,5.
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(decValue.ToString(CultureInfo.InvariantCulture))
                            };
                        }
                        else if (value is double doubleValue)
                        {
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(doubleValue.ToString(CultureInfo.InvariantCulture))
                            };
                        }
                        else if (value is float floatValue)
                        {
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(((double)floatValue).ToString(CultureInfo.InvariantCulture))
                            };
                        }
                        else if (value is int intValue)
                        {
                            // int and bool use the CellValue constructors that take the value
                            // directly, with no culture involved.
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(intValue)
                            };
                        }
                        else if (value is long longValue)
                        {
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(longValue.ToString(CultureInfo.InvariantCulture))
                            };
                        }
                        else if (value is bool boolValue)
                        {
                            // Stored as a Boolean cell, so it shows as TRUE or FALSE, unlike the 1
                            // and 0 numbers of the LibreOffice path.
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Boolean,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(boolValue)
                            };
                        }
                        else
                        {
                            // Every other type, DateTime included, becomes a String cell holding
                            // its ToString text, so dates are not date values in this path.
                            cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                            {
                                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String,
                                CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(value.ToString() ?? string.Empty)
                            };
                        }

                        newRow.AppendChild(cell);
                    }

                    sheetData.AppendChild(newRow);
                }

                // Saves the workbook part; the package itself is completed when the using block
                // disposes it.
                workbookPart.Workbook.Save();
            }

            sw.Stop();
            Mouse.OverrideCursor = null;

            ShowExportCompletedDialog(filePath, $"Exportált sorok: {dataTable.Rows.Count:N0}", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba történt az Excel export során:\n\n{ex.Message}",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Megnyitás kérdése export után.
    /// </summary>
    private static void ShowExportCompletedDialog(string filePath, string summaryText, long elapsedMilliseconds)
    {
        // The summary line comes from the caller, either a row count or the sheet count with the
        // total row count, and the elapsed time is shown in milliseconds.
        var result = MessageBox.Show(
            $"Az Excel fájl sikeresen létrehozva!\n\n" +
            $"Fájl: {filePath}\n{summaryText}\n" +
            $"Időtartam: {elapsedMilliseconds} ms\n\n" +
            $"Szeretné megnyitni a fájlt?",
            "Export kész",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        // Only Yes opens the file; No just closes the dialog.
        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // UseShellExecute true hands the path to the shell, which opens it with the
                // application associated with .xlsx, since a document path cannot be started as a
                // program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to open is shown only as a warning, because the file itself has
                // already been written.
                MessageBox.Show(
                    $"Nem sikerült megnyitni a fájlt:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
