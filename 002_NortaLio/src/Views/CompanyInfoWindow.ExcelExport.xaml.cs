/*
 * Builds Excel workbooks with ClosedXML from data the window already holds in its fields
 * (_financialsData, _companyData, _taxNumber). The financial export writes one sheet: an optional
 * title block, a header row of distinct years with the newest first, then one row per field in a
 * fixed order, with separator rows, number formatting, a frozen header and a footer. The company
 * export asks for a path and passes it to ExportCompanyDataToExcel, which adds one sheet per
 * available data set and saves. Both handlers follow the same flow: check the data, show a save
 * dialog, set the wait cursor, build and save, reset the cursor, then offer to open the file. Any
 * exception resets the cursor and shows an error box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.Helpers;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.Views;

/// <summary>
/// Céginformációs ablak
/// </summary>
public partial class CompanyInfoWindow : Window, IContextHelpProvider
{
    /// <summary>
    /// Pénzügyi Adatok Excel Export
    /// Pénzügyi adatokat exportál Excel fájlba új design-nal.
    /// </summary>
    private void BtnExportFinancialsToExcel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null or empty financial list stops the export before any dialog appears, so no
            // empty file is ever written.
            if (_financialsData == null || !_financialsData.Any())
            {
                MessageBox.Show(
                    "Nincs exportálható pénzügyi adat!",
                    "Excel export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            
            // The suggested name carries the tax number and a timestamp down to seconds, so
            // repeated exports on the same day get distinct default names.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Penzugyi_adatok_{_taxNumber}_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "Excel export mentése"
            };
            
            // ShowDialog returns a nullable bool; cancel or close gives false or null, and either
            // ends the export here before the cursor is changed.
            if (saveFileDialog.ShowDialog() != true)
                return;
            
            // No finally block follows, so the cursor is reset by hand on the success path and in
            // the catch block.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            
            // Verzió
            var version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "1.0.0";
            
            // ClosedXML workbook létrehozása
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            var ws = workbook.Worksheets.Add("Pénzügyi adatok");
            
            // 1-based row cursor shared by every block below; each block advances it so the next
            // one starts below it without overlap.
            int currentRow = 1;
            
            // ===== FEJLÉC =====
            // Cím
            bool includeHeader = NortaLio.Models.AppSettings.Instance.ExcelExportIncludeHeader;
            
            // Takes the first long-name entry; any null step along the chain falls back to "N/A".
            var companyName = _companyData?.LongName?.FirstOrDefault()?.Name ?? "N/A";
            
            // When the header is on, the layout is title row 1, subtitle row 2, blank row 3, tax
            // number row 4, export time row 5, blank row 6, and the year header at row 7. When it
            // is off, the year header is row 1.
            if (includeHeader)
            {
                ws.Cell(currentRow, 1).Value = "Részletes pénzügyi adatok - " + companyName;
                // The merge always spans columns A to J, whatever the number of year columns.
                ws.Range(currentRow, 1, currentRow, 10).Merge();
                var titleCell = ws.Cell(currentRow, 1);
                titleCell.Style.Font.FontSize = 18;
                titleCell.Style.Font.Bold = true;
                titleCell.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
                titleCell.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
                currentRow++;
                
                ws.Cell(currentRow, 1).Value = "Évenkénti összehasonlítás";
                ws.Range(currentRow, 1, currentRow, 10).Merge();
                var subtitleCell = ws.Cell(currentRow, 1);
                subtitleCell.Style.Font.FontSize = 11;
                subtitleCell.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#6B7280");
                // Advancing by two leaves one blank row under the subtitle.
                currentRow += 2;
                
                // Metaadatok (felső sor)
                ws.Cell(currentRow, 1).Value = "Adószám:";
                ws.Cell(currentRow, 2).Value = _taxNumber;
                ws.Cell(currentRow, 1).Style.Font.Bold = true;
                currentRow++;
                
                ws.Cell(currentRow, 1).Value = "Exportálva:";
                ws.Cell(currentRow, 2).Value = DateTime.Now.ToString("yyyy. MM. dd. HH:mm");
                ws.Cell(currentRow, 1).Style.Font.Bold = true;
                currentRow += 2; // Üres sor
            }
            
            // ===== ÉV HEADER-EK =====
            var yearsList = (_financialsData ?? new List<FinancialDataTable>())
                .SelectMany(f => f.Data ?? new List<FinancialDataPoint>())
                .Select(d => d.Year)
                .Where(y => !string.IsNullOrWhiteSpace(y))
                .Distinct()
                .OrderByDescending(y => y)
                .ToList();
            
            // The years list above drops blank years, removes duplicates and sorts the year
            // strings in descending order, so four-digit years run newest first. headerRow is kept
            // because the freeze and the outer border both start from it.
            int headerRow = currentRow;
            int headerCol = 1;
            
            // Oszlop címek
            ws.Cell(headerRow, headerCol).Value = "Megnevezés";
            headerCol++;
            
            foreach (var year in yearsList)
            {
                ws.Cell(headerRow, headerCol).Value = year;
                headerCol++;
            }
            
            // HEADER FORMÁZÁS
            var headerRange = ws.Range(headerRow, 1, headerRow, yearsList.Count + 1);
            // The header range covers column A plus one column per year; with no years it is
            // column A alone.
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontSize = 11;
            headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED"); // Lila
            headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
            headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
            
            // Border
            headerRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thick;
            headerRange.Style.Border.BottomBorderColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
            
            ws.Row(headerRow).Height = 25;
            currentRow++;
            
            // ===== ADATSORSOK =====
            var orderedFields = new Dictionary<string, string>
            {
                { "Befektetett eszközök", "Befektetett eszközök" },
                { "Tárgyi eszközök", "Tárgyi eszközök" },
                { "Forgóeszközök", "Forgóeszközök" },
                { "Készletek", "Készletek" },
                { "Követelések", "Követelések" },
                { "Értékpapírok", "Értékpapírok" },
                { "Pénzeszközök", "Pénzeszközök" },
                { "Aktív időbeli elhatárolások", "Aktív időbeli elhatárolások" },
                { "Eszközök összesen", "Eszközök összesen" },
                { "Saját tőke", "Saját tőke" },
                { "Eredménytartalék", "Eredménytartalék" },
                { "Céltartalék", "Céltartalék" },
                { "Kötelezettségek", "Kötelezettségek" },
                { "Hátrasorolt kötelezettségek", "Hátrasorolt kötelezettségek" },
                { "Hosszú lejáratú kötelezettségek", "Hosszú lejáratú kötelezettségek" },
                { "Rövid lejáratú kötelezettségek", "Rövid lejáratú kötelezettségek" },
                { "Passzív időbeli elhatárolások", "Passzív időbeli elhatárolások" },
                { "Források összesen", "Források összesen" },
                { "-SEPARATOR-1", "" },
                { "Árbevétel", "Árbevétel" },
                { "Exportértékesítés nettó árbevétele", "Exportértékesítés nettó árbevétele" },
                { "Egyéb bevételek", "Egyéb bevételek" },
                { "Anyag jellegű ráfordítások", "Anyag jellegű ráfordítások" },
                { "Személyi jellegű ráfordítások", "Személyi jellegű ráfordítások" },
                { "Értékcsökkenés", "Értékcsökkenés" },
                { "Üzemi/üzleti eredmény", "Üzemi/üzleti eredmény" },
                { "Pénzügyi műveletek eredménye", "Pénzügyi műveletek eredménye" },
                { "Adózás előtti eredmény", "Adózás előtti eredmény" },
                { "Adófizetési kötelezettség", "Adófizetési kötelezettség" },
                { "Adózott eredmény", "Adózott eredmény" },
                { "-SEPARATOR-2", "" },
                { "EBITDA", "EBITDA" },
                { "Fizetendő kamatok és kamatjellegű ráfordítások", "Fizetendő kamatok és kamatjellegű ráfordítások" },
                { "Osztalék", "Osztalék" }
            };
            
            // Keys are the names looked up in the data and values are the labels shown. The two
            // are identical except for the separators, whose keys are numbered only to stay unique
            // in the dictionary.
            foreach (var field in orderedFields)
            {
                var apiFieldName = field.Key;
                var displayName = field.Value;
                
                // Separator sor
                if (apiFieldName.StartsWith("-SEPARATOR-"))
                {
                    // A separator row has no data. It is only filled grey with a thin bottom
                    // border across the table width, and it always takes a row even when the
                    // fields around it are missing.
                    ws.Cell(currentRow, 1).Value = "";
                    var sepRange = ws.Range(currentRow, 1, currentRow, yearsList.Count + 1);
                    sepRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#F3F4F6");
                    sepRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    sepRange.Style.Border.BottomBorderColor = ClosedXML.Excel.XLColor.FromHtml("#D1D5DB");
                    currentRow++;
                    continue;
                }
                
                // API hack: "Források összesen" valójában az "Eszközök összesen" értéke
                if (apiFieldName == "Források összesen")
                {
                    // Only the lookup key changes, so this row shows the label "Források összesen"
                    // while holding the values of the "Eszközök összesen" entry.
                    apiFieldName = "Eszközök összesen";
                }
                
                // Adat keresése
                var fieldData = (_financialsData ?? new List<FinancialDataTable>()).FirstOrDefault(f => 
                    f.Name?.Equals(apiFieldName, StringComparison.OrdinalIgnoreCase) == true);
                
                // The match ignores case and takes the first table with that name. A field missing
                // from the data writes nothing and does not advance currentRow, so no blank gap is
                // left.
                if (fieldData == null) continue;
                
                int dataCol = 1;
                ws.Cell(currentRow, dataCol).Value = displayName; // Megnevezés oszlop
                dataCol++;
                
                foreach (var year in yearsList)
                {
                    // Years are compared as exact strings, and the first point with that year
                    // wins.
                    var dataPoint = fieldData.Data?.FirstOrDefault(d => d.Year == year);
                    // A missing point or a null Value gives "-". Otherwise the stored value is
                    // scaled by its Multiplier; for example, 1500 with multiplier 1000 is written
                    // as 1500000.
                    if (dataPoint != null && dataPoint.Value.HasValue)
                    {
                        // Multiplier alkalmazása
                        var actualValue = dataPoint.Value.Value * dataPoint.Multiplier;
                        ws.Cell(currentRow, dataCol).Value = actualValue;
                    }
                    else
                    {
                        // The dash is text, so the column number format below does not affect it.
                        ws.Cell(currentRow, dataCol).Value = "-";
                    }
                    dataCol++;
                }
                
                // ADATSOR STÍLUS
                var dataRange = ws.Range(currentRow, 1, currentRow, yearsList.Count + 1);
                dataRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                dataRange.Style.Border.BottomBorderColor = ClosedXML.Excel.XLColor.FromHtml("#E5E7EB");
                
                currentRow++;
            }
            
            // Oszlopszélességek
            ws.Column(1).Width = 40; // Megnevezés
            // Year columns run from 2 to Count+1; for three years that is columns 2, 3 and 4.
            // "#,##0" groups thousands and shows no decimals, and it is set on the whole column
            // rather than only on the table cells.
            for (int i = 2; i <= yearsList.Count + 1; i++)
            {
                ws.Column(i).Style.NumberFormat.Format = "#,##0";
                ws.Column(i).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
                ws.Column(i).Width = 18;
            }
            
            // Table border (egész tábla köré vastag border)
            var tableRange = ws.Range(headerRow, 1, currentRow - 1, yearsList.Count + 1);
            // The outer border runs from the year header to currentRow-1, the last row written; if
            // no field rows were written, it frames the header row alone.
            tableRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Medium;
            tableRange.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#D1D5DB");
            
            // Panes: Fagyasztás header alá
            ws.SheetView.FreezeRows(headerRow);
            
            // Lábléc
            currentRow++;
            // currentRow was advanced once more after the table, so the footer sits one blank row
            // below it and carries the assembly version (major.minor.build, or 1.0.0 if unknown).
            ws.Cell(currentRow, 1).Value = $"Business Data Wizard v{version} • Forrás: Cégjelző API";
            ws.Cell(currentRow, 1).Style.Font.FontSize = 8;
            ws.Cell(currentRow, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#9CA3AF");
            
            // Mentés
            workbook.SaveAs(saveFileDialog.FileName);
            
            // The cursor is reset before the question box appears, so the user is not asked while
            // the wait cursor shows.
            System.Windows.Input.Mouse.OverrideCursor = null;
            
            if (MessageBox.Show(
                $"Az Excel fájl sikeresen létrehozva!\n\nFájl: {saveFileDialog.FileName}\n\nSzeretné megnyitni a fájlt?",
                "Export kész",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute opens the file with the application registered for .xlsx. A
                // failure here only warns, because the file has already been saved.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = saveFileDialog.FileName,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Nem sikerült megnyitni a fájlt:\n\n{ex.Message}",
                        "Hiba",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures from building or saving the workbook, and also from the dialog or
            // the confirmation box, and resets the cursor that may still be set to wait.
            System.Windows.Input.Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba az Excel export közben:\n\n{ex.Message}",
                "Excel export",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Excel exportálás
    /// </summary>
    private void BtnExportCompanyDataToExcel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only missing company data blocks this export; financial data may be absent, and its
            // sheets are then simply skipped.
            if (_companyData == null)
            {
                MessageBox.Show(
                    "Nincs exportálható céginformáció!",
                    "Excel export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            
            // The suggested name carries only the date, so two exports on the same day propose the
            // same file name.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"Cegadatok_{_taxNumber}_{DateTime.Now:yyyy-MM-dd}.xlsx",
                Title = "Cégadatok Excel exportálása"
            };
            
            if (saveFileDialog.ShowDialog() != true)
                return;
            
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            
            // Building and saving happen in this helper; any exception from it propagates to this
            // handler's catch block.
            ExportCompanyDataToExcel(saveFileDialog.FileName);
            
            System.Windows.Input.Mouse.OverrideCursor = null;
            
            var result = MessageBox.Show(
                $"Az Excel fájl sikeresen létrehozva!\n\nFájl: {saveFileDialog.FileName}\n\nSzeretné megnyitni?",
                "Export kész",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = saveFileDialog.FileName,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Nem sikerült megnyitni a fájlt:\n\n{ex.Message}",
                        "Hiba",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            MessageBox.Show(
                $"Hiba az Excel export közben:\n\n{ex.Message}",
                "Excel export",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fő Excel export logika - minden adat munkalapokra osztva
    /// </summary>
    private void ExportCompanyDataToExcel(string filePath)
    {
        // The company name and version are worked out once and passed to the sheet builders that
        // use them.
        var companyName = _companyData?.LongName?.FirstOrDefault()?.Name ?? "N/A";
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        
        // The workbook is disposed when the method returns, so SaveAs at the end must run inside
        // this scope.
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        
        bool includeHeader = NortaLio.Models.AppSettings.Instance.ExcelExportIncludeHeader;
        
        // ===== 1. CÉGADATOK MUNKALAP =====
        AddCegadatokSheet(workbook, companyName, version, includeHeader);
        
        // ===== 2. PÉNZÜGYI ÖSSZEFOGLALÓ (ha van) =====
        if (_companyData?.ExtendedFinancials?.Any() == true)
        {
            // The company data sheet is always added first. This summary sheet follows only when
            // extended financial entries exist.
            AddPenzyugyiOsszefoglaloSheet(workbook, includeHeader);
        }
        
        // ===== 3. RÉSZLETES PÉNZÜGYI ADATOK =====
        if (_financialsData != null && _financialsData.Any())
        {
            // This sheet depends on _financialsData rather than on _companyData, so it can be
            // present even when the summary sheet is not.
            AddReszletesPenzyugyiSheet(workbook, version, includeHeader);
        }
        
        // ===== 4. KÉPVISELŐK (ha van) =====
        if (_companyData?.Representatives?.Any() == true)
        {
            // A representatives sheet is added only when at least one representative exists.
            AddKepviselokSheet(workbook, includeHeader);
        }
        
        // ===== 5. TAGOK (ha van) =====
        if (_companyData?.MembersDetails?.Any() == true)
        {
            // A members sheet is added only when member details are present.
            AddTagokSheet(workbook, includeHeader);
        }
        
        // ===== 6. BANKSZÁMLÁK (ha van) =====
        if (_companyData?.BankAccounts?.Any() == true)
        {
            // The bank accounts sheet comes last and is added only when accounts exist; the sheets
            // appear in the order these calls are made.
            AddBankszamlakSheet(workbook, includeHeader);
        }
        
        // Mentés
        workbook.SaveAs(filePath);
    }
}
