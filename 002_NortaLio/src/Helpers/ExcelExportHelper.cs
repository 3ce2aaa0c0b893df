using ClosedXML.Excel;
using NortaLio.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;

namespace NortaLio.Helpers
{
    public static class ExcelExportHelper
    {
        /// <summary>
        /// Prepares an XLWorkbook and Worksheet for export by handling file existence,
        /// sheet selection, and worksheet creation/overwrite prompts.
        /// </summary>
        /// <param name="filePath">The target Excel file path.</param>
        /// <param name="defaultSheetName">The default worksheet name to use if starting a new workbook or default new sheet.</param>
        /// <param name="ownerWindow">The WPF window to set as the owner of the sheet selector dialog.</param>
        /// <returns>A tuple containing the prepared XLWorkbook and IXLWorksheet. Both are null if export is cancelled or faulted.</returns>
        public static (XLWorkbook? workbook, IXLWorksheet? worksheet) PrepareWorkbookForExport(
            string filePath, 
            string defaultSheetName, 
            Window ownerWindow)
        {
            // Both are assigned on every path before use, so no initial value is needed.
            XLWorkbook? workbook;
            IXLWorksheet? worksheet;
            string targetSheetName = defaultSheetName;

            try
            {
                bool exists = File.Exists(filePath);
                if (exists)
                {
                    try
                    {
                        // Loading fails with IOException when another program such as Excel holds
                        // the file locked; this is reported as a lock and not as a general error.
                        workbook = new XLWorkbook(filePath);
                    }
                    catch (IOException)
                    {
                        MessageBox.Show("A fájl már meg van nyitva egy másik programban. Kérjük, zárja be és próbálja újra!",
                            "Fájl hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return (null, null);
                    }

                    var sheetSelector = new ExcelSheetSelectorWindow(workbook.Worksheets.Select(w => w.Name).ToList())
                    {
                        Owner = ownerWindow
                    };

                    // Cancelling the selector disposes the loaded workbook so the file handle is
                    // released.
                    if (sheetSelector.ShowDialog() != true)
                    {
                        workbook.Dispose();
                        return (null, null);
                    }

                    targetSheetName = sheetSelector.SelectedSheetName;

                    // Overwriting the whole file discards every existing sheet; the chosen sheet
                    // name still becomes the only sheet of the new workbook.
                    if (sheetSelector.OverwriteExcelFile)
                    {
                        workbook.Dispose();
                        workbook = new XLWorkbook();
                    }
                    else
                    {
                        // Keeping the file but reusing a sheet name requires confirmation, since
                        // Add below would fail on a duplicate name.
                        if (workbook.Worksheets.TryGetWorksheet(targetSheetName, out var existingWorksheet))
                        {
                            if (MessageBox.Show($"A '{targetSheetName}' munkalap már létezik és felül lesz írva. Folytatja?",
                                    "Munkalap felülírása", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            {
                                workbook.Dispose();
                                return (null, null);
                            }
                            // The old sheet is deleted, not cleared, so its formatting and
                            // formulas do not carry over into the new export.
                            existingWorksheet.Delete();
                        }
                    }
                }
                else
                {
                    workbook = new XLWorkbook();
                }

                // The caller receives the open workbook and must dispose of it; nothing is written
                // to disk here.
                worksheet = workbook.Worksheets.Add(targetSheetName);
                return (workbook, worksheet);
            }
            catch (Exception ex)
            {
                // Any other failure, including a sheet name that Excel rejects, ends the export
                // with both values null.
                MessageBox.Show($"Hiba az Excel munkafüzet előkészítése során:\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                return (null, null);
            }
        }

        /// <summary>
        /// Prepares an XLWorkbook for a multi-sheet export.
        /// Any existing file is deleted so the requested sheets are the only worksheets written.
        /// </summary>
        public static XLWorkbook? PrepareWorkbookForOverwriteExport(
            string filePath,
            Window ownerWindow)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    if (MessageBox.Show($"A kiválasztott Excel fájl már létezik. A több munkalapos export a teljes fájlt fogja felülírni. Folytatja?",
                            "Excel fájl felülírása", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return null;
                    }

                    try
                    {
                        // Opening with FileShare.None checks that no other program holds the file,
                        // before it is deleted, so a locked file is reported instead of failing
                        // mid-export.
                        using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    }
                    catch (IOException)
                    {
                        MessageBox.Show("A fájl már meg van nyitva egy másik programban. Kérjük, zárja be és próbálja újra!",
                            "Fájl hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }

                    // The file is removed before anything new is written; if the later save fails,
                    // the old content is already lost.
                    File.Delete(filePath);
                }

                // No sheet is added here; the caller adds one worksheet for each sheet definition.
                return new XLWorkbook();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba az Excel munkafüzet előkészítése során:\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }
    }

    public sealed class ExcelExportSheetDefinition
    {
        public required DataTable DataTable { get; init; }
        public required string Title { get; init; }
        public string? Subtitle { get; init; }
        public List<string>? ExtraInfoLines { get; init; }
        public Dictionary<string, string>? ColumnMapping { get; init; }
        public required string SheetName { get; init; }
        public IReadOnlyList<string>? UnlockedColumns { get; init; }
        /// <summary>
        /// The callback receives the worksheet and three row or column positions chosen by the
        /// exporter, so layout-dependent formulas can be added after the data is written.
        /// </summary>
        public Action<IXLWorksheet, int, int, int>? PostProcessWorksheet { get; init; }

        /// <summary>
        /// When <see langword="null"/> (default), a title/subtitle/extra-info header block is written above the data.
        /// Set to <see langword="false"/> for detail windows where the parent view already shows the same context —
        /// the sheet then starts at the default (row 1) and contains only the title row + header row + data rows,
        /// matching the layout of the other exports that rely on post-processing formulas.
        /// </summary>
        public bool? IncludeHeaderBlock { get; init; }
    }
}
