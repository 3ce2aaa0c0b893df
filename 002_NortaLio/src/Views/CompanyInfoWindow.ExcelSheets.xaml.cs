/*
 * Builds the worksheets of a company data Excel export with ClosedXML: a two-column
 * company-details sheet, a six-column financial summary table and a grid of line items by year.
 * Each method adds one fixed-name sheet to the workbook it is given, so each should be called at
 * most once per workbook. Each method also keeps its own 1-based row cursor and advances it as it
 * writes. When includeHeader is true, a title block comes first and the content starts lower. The
 * data comes from the window's fields _companyData, _taxNumber and _financialsData, which must be
 * filled before these methods run.
 */
using ClosedXML.Excel;
using NortaLio.Helpers;
using NortaLio.Models;
using Microsoft.Win32;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.Json;
using Velopack;
using MsgBox = System.Windows.MessageBox;


namespace NortaLio.Views;

public partial class CompanyInfoWindow : Window, IContextHelpProvider
{
    private void AddCegadatokSheet(XLWorkbook wb, string longName, string version, bool includeHeader)
    {
        var ws = wb.Worksheets.Add("Cégadatok");
        // Row cursor shared with the local functions AddHeader and AddRow below, which capture it
        // and move it down one row after each write.
        int currentRow = 1;

        if (includeHeader)
        {
            ws.Cell(currentRow, 1).Value = "Cégadatok – " + longName;
            // The title is merged across columns A and B so it spans both the label and value
            // columns.
            ws.Range(currentRow, 1, currentRow, 2).Merge();
            ws.Cell(currentRow, 1).Style.Font.FontSize = 16;
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#1E40AF");
            ws.Row(currentRow).Height = 28;
            currentRow++;

            // The export timestamp uses the machine's local time at the moment of export.
            ws.Cell(currentRow, 1).Value = $"Adószám: {_taxNumber}  •  Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}  •  Business Data Wizard v{version}";
            ws.Range(currentRow, 1, currentRow, 2).Merge();
            ws.Cell(currentRow, 1).Style.Font.FontSize = 9;
            ws.Cell(currentRow, 1).Style.Font.Italic = true;
            ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#6B7280");
            currentRow++;

            // This second increment leaves an empty spacer row, so the first section starts at row
            // 4 with a header and at row 1 without one.
            currentRow++;
        }

        // Writes a bold, shaded section title merged over A:B and moves the cursor to the next
        // row.
        void AddHeader(string title)
        {
            ws.Cell(currentRow, 1).Value = title;
            var row = ws.Range(currentRow, 1, currentRow, 2);
            row.Merge();
            row.Style.Font.Bold = true;
            row.Style.Font.FontSize = 12;
            row.Style.Font.FontColor = XLColor.FromHtml("#374151");
            row.Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F4F6");
            row.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Row(currentRow).Height = 22;
            currentRow++;
        }

        // Writes a label in column A and a value in column B, each with a dotted bottom border. A
        // null value is shown as "-", but an empty string stays empty.
        void AddRow(string label, string value)
        {
            ws.Cell(currentRow, 1).Value = label;
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#6B7280");
            ws.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(currentRow, 1).Style.Border.BottomBorder = XLBorderStyleValues.Dotted;
            ws.Cell(currentRow, 1).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");

            ws.Cell(currentRow, 2).Value = value ?? "-";
            ws.Cell(currentRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(currentRow, 2).Style.Border.BottomBorder = XLBorderStyleValues.Dotted;
            ws.Cell(currentRow, 2).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");

            currentRow++;
        }

        AddHeader("📋  Alap cégadatok");
        AddRow("Cégnév (hivatalos)", longName);
        // Each null-conditional chain yields null when the collection is missing or empty, and
        // AddRow then shows "-".
        AddRow("Rövidített név", _companyData?.ShortName?.FirstOrDefault()?.Name);
        AddRow("Cégjegyzékszám", _companyData?.CompanyRegistrationNumber?.FirstOrDefault()?.Number);
        AddRow("Székhely", _companyData?.Address?.FirstOrDefault()?.Address);

        // The tax fields come from the last entry of the list, while the other lists in this
        // section use their first entry.
        var tax = _companyData?.TaxNumber?.LastOrDefault();
        AddRow("Adószám", tax?.Number);
        AddRow("EU adószám", tax?.SocialTaxNumber);
        AddRow("Adószám státusz", tax?.TaxNumberStatus);

        AddRow("Statisztikai számjel", _companyData?.StatisticalCode?.FirstOrDefault()?.Code);

        // Picks the general-details entry with the greatest InsertedAt and skips entries where it
        // is blank. The values are compared as strings, so the pick is the newest entry only when
        // the text sorts chronologically.
        var details = _companyData?.GeneralDetails?
            .Where(gd => !string.IsNullOrWhiteSpace(gd.InsertedAt))
            .OrderByDescending(gd => gd.InsertedAt)
            .FirstOrDefault();

        // If no entry has an InsertedAt, details is null and the company type falls back to
        // _companyData.Type.
        AddRow("Cégforma", details?.CompanyType ?? _companyData?.Type);
        var mainAct = _companyData?.MainActivities?.FirstOrDefault(a => a.IsMainActivity);
        // Only an activity flagged IsMainActivity is shown, formatted as "number – name".
        // Otherwise the row shows "-".
        AddRow("Elsődleges tevékenység (TEÁOR)", mainAct != null ? $"{mainAct.NaceNumber} – {mainAct.NaceName}" : null);

        AddRow("Bejegyzés dátuma", _companyData?.FoundedAt);
        AddRow("Utolsó frissítés", _companyData?.UpdatedAt);
        AddRow("Jogi státusz", _companyData?.Status);
        // This row appears only for a non-blank group tax number, so the number of rows in the
        // sheet can vary.
        if (!string.IsNullOrWhiteSpace(_companyData?.GroupTaxNumber))
        {
            AddRow("Csoportos adószám", _companyData.GroupTaxNumber);
        }

        // Each new section is preceded by one empty row.
        currentRow++;
        AddHeader("📞  Kapcsolat");
        var email = _companyData?.EmailsAndWebpages?.FirstOrDefault();
        AddRow("Email cím", email?.Email ?? email?.DeliveryEmail);
        AddRow("Weboldal", email?.Webpage);

        currentRow++;
        AddHeader("🛡️  NAV státusz");
        AddRow("NAV státusz", _companyData?.NavStatus);
        // If _companyData is null, the whole chain is null and the cell shows "-".
        AddRow("Státusz kód", _companyData?.NavStatusCode.ToString());
        // Comparing with true makes a missing value and false both read "Nem".
        AddRow("Megbízható adózó", _companyData?.NavTrustworthyTaxPayers == true ? "Igen" : "Nem");
        AddRow("Adótartozás", _companyData?.NavTaxDebt == true ? "Igen" : "Nem");
        AddRow("Jelentős adótartozás", _companyData?.NavSignificantDebt == true ? "Igen" : "Nem");
        AddRow("Végrehajtás alatt áll", _companyData?.NavExecutions == true ? "Igen" : "Nem");
        AddRow("Hiányzó bevallások", _companyData?.NavMissingReports == true ? "Igen" : "Nem");

        // This section is written only when there is at least one capital entry. That check is
        // what lets Last() below run without throwing on an empty list.
        if (_companyData?.RegisteredCapital?.Any() == true)
        {
            currentRow++;
            AddHeader("💰  Alaptőke");
            var lastCap = _companyData.RegisteredCapital.Last();
            foreach (var cap in lastCap.Capital ?? new List<CapitalItem>())
            {
                // The amount is text. If it parses as a decimal under the current culture, it is
                // shown with digit grouping and its currency, or HUF if none. For example,
                // "3000000" becomes "3,000,000 HUF" under an English culture. Text that does not
                // parse is shown as it is.
                string amtStr = decimal.TryParse(cap.Amount, out var amt) ? $"{amt:N0} {cap.Currency ?? "HUF"}" : cap.Amount ?? "-";
                AddRow(cap.Title ?? "-", amtStr);
            }

            if (!string.IsNullOrWhiteSpace(lastCap.Change))
            {
                AddRow("Utolsó változás dátuma", lastCap.Change);
            }
        }

        // Fixed widths keep long labels and addresses readable, because merged title cells do not
        // resize columns.
        ws.Column(1).Width = 35;
        ws.Column(2).Width = 55;
    }

    /// <summary>
    /// Writes a table of the company's extended financial periods, one row per entry, newest period
    /// first.
    /// </summary>
    private void AddPenzyugyiOsszefoglaloSheet(XLWorkbook wb, bool includeHeader)
    {
        var ws = wb.Worksheets.Add("Pénzügyi összefoglaló");
        int currentRow = 1;

        if (includeHeader)
        {
            ws.Cell(currentRow, 1).Value = "Pénzügyi összefoglaló";
            ws.Range(currentRow, 1, currentRow, 6).Merge();
            ws.Cell(currentRow, 1).Style.Font.FontSize = 14;
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#1E40AF");
            ws.Row(currentRow).Height = 24;
            // Skips the title and an empty row, so the column header lands on row 3.
            currentRow += 2;
        }

        string[] headers = new[] { "Időszak", "Nettó árbevétel (HUF)", "Adózott eredmény (HUF)", "Átlag létszám", "Pénznem", "Jelentés típusa" };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(currentRow, i + 1).Value = headers[i];
        }

        var headerRange = ws.Range(currentRow, 1, currentRow, 6);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        ws.Row(currentRow).Height = 22;

        // Remembered so the outer border can later wrap the header and all data rows.
        int headerRowNum = currentRow;
        currentRow++;

        // Expects _companyData and its ExtendedFinancials to be set. Entries are ordered by
        // StartDate, newest first.
        var sortedExt = _companyData.ExtendedFinancials
            .OrderByDescending(f => f.StartDate)
            .ToList();

        for (int i = 0; i < sortedExt.Count; i++)
        {
            var ef = sortedExt[i];
            // Raw figures are scaled by the entry's multiplier. For example, 1500 with a
            // multiplier of 1000 is written as 1500000 and displayed as 1,500,000.
            decimal netRev = (decimal)(ef.NetRevenue * ef.Multiplier);
            decimal netInc = (decimal)(ef.NetIncome * ef.Multiplier);

            // The period is written as text, start and end joined by a dash.
            ws.Cell(currentRow, 1).Value = ef.StartDate + " – " + ef.EndDate;

            ws.Cell(currentRow, 2).Value = netRev;
            ws.Cell(currentRow, 2).Style.NumberFormat.Format = "#,##0";
            ws.Cell(currentRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(currentRow, 3).Value = netInc;
            ws.Cell(currentRow, 3).Style.NumberFormat.Format = "#,##0";
            ws.Cell(currentRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(currentRow, 4).Value = ef.HeadCountValue;
            ws.Cell(currentRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Cell(currentRow, 5).Value = ef.Currency ?? "HUF";
            ws.Cell(currentRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Cell(currentRow, 6).Value = ef.ReportType ?? "-";

            // Alternate rows get a light fill: the second, fourth and later rows by list index.
            if (i % 2 == 1)
            {
                ws.Range(currentRow, 1, currentRow, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
            }
            ws.Range(currentRow, 1, currentRow, 6).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            ws.Range(currentRow, 1, currentRow, 6).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");

            currentRow++;
        }

        // The border runs from the header to the last written row. With no entries, currentRow - 1
        // is the header row, so only the header is framed.
        ws.Range(headerRowNum, 1, currentRow - 1, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(headerRowNum, 1, currentRow - 1, 6).Style.Border.OutsideBorderColor = XLColor.FromHtml("#D1D5DB");

        ws.Column(1).Width = 26;
        ws.Column(2).Width = 22;
        ws.Column(3).Width = 22;
        ws.Column(4).Width = 16;
        ws.Column(5).Width = 12;
        ws.Column(6).Width = 22;
    }

    /// <summary>
    /// Writes a grid with one row per known line item and one column per year found in
    /// _financialsData, with a frozen header and a footer note.
    /// </summary>
    private void AddReszletesPenzyugyiSheet(XLWorkbook wb, string version, bool includeHeader)
    {
        var ws = wb.Worksheets.Add("Részletes pénzügyi adatok");

        // Collects every non-blank year that appears in any item's data points, without duplicates
        // and in descending string order, for example "2023", "2022", "2021". Each year becomes
        // one column after the label column.
        var years = (_financialsData ?? new())
            .SelectMany(f => f.Data ?? new())
            .Select(d => d.Year)
            .Where(y => !string.IsNullOrWhiteSpace(y))
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();

        // The label column is included in the count, so with no years the sheet has only column A.
        int totalCols = years.Count + 1;
        int currentRow = 1;

        if (includeHeader)
        {
            ws.Cell(currentRow, 1).Value = "Részletes pénzügyi adatok";
            ws.Range(currentRow, 1, currentRow, totalCols).Merge();
            ws.Cell(currentRow, 1).Style.Font.FontSize = 14;
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#1E40AF");
            ws.Row(currentRow).Height = 24;
            currentRow += 2;
        }

        ws.Cell(currentRow, 1).Value = "Megnevezés";
        for (int i = 0; i < years.Count; i++)
        {
            ws.Cell(currentRow, i + 2).Value = years[i];
        }

        var headerRange = ws.Range(currentRow, 1, currentRow, totalCols);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontSize = 11;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        ws.Row(currentRow).Height = 22;

        int headerRowNum = currentRow;
        currentRow++;

        // Each key is the item name searched for in _financialsData and each value is the label
        // written in the sheet. Rows are written in the order the dictionary enumerates. Keys
        // starting with "-SEPARATOR-" mark shaded empty rows between the balance sheet, income
        // statement and other figures.
        var lineItems = new Dictionary<string, string>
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

        int dataRow = 0;
        foreach (var kvp in lineItems)
        {
            string targetItemName = kvp.Key;
            string displayLabel = kvp.Value;

            // A separator shades one empty row across all columns and does not count toward
            // dataRow.
            if (targetItemName.StartsWith("-SEPARATOR-"))
            {
                ws.Range(currentRow, 1, currentRow, totalCols).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F4F6");
                currentRow++;
                continue;
            }

            // The "Források összesen" row takes its figures from the "Eszközök összesen" item, so
            // both total rows show the same numbers.
            string lookupName = targetItemName == "Források összesen" ? "Eszközök összesen" : targetItemName;

            // Names are matched case-insensitively, and the first match wins. An item with no
            // match gets no row at all, so the grid has no gap for it.
            var financialItem = (_financialsData ?? new()).FirstOrDefault(f => f.Name?.Equals(lookupName, StringComparison.OrdinalIgnoreCase) == true);
            if (financialItem == null) continue;

            ws.Cell(currentRow, 1).Value = displayLabel;

            for (int y = 0; y < years.Count; y++)
            {
                // Uses the first data point for that year. A missing point or a null value is
                // shown as a right-aligned "-".
                var point = financialItem.Data?.FirstOrDefault(d => d.Year == years[y]);
                if (point != null && point.Value.HasValue)
                {
                    // The stored value is scaled by its multiplier, so 1234 with a multiplier of
                    // 1000 is written as 1234000.
                    decimal adjusted = point.Value.Value * point.Multiplier;
                    ws.Cell(currentRow, y + 2).Value = adjusted;
                    ws.Cell(currentRow, y + 2).Style.NumberFormat.Format = "#,##0";
                    ws.Cell(currentRow, y + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
                else
                {
                    ws.Cell(currentRow, y + 2).Value = "-";
                    ws.Cell(currentRow, y + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
            }

            // dataRow counts only the rows actually written, so the stripes stay alternating
            // across separators and skipped items.
            if (dataRow % 2 == 1)
            {
                ws.Range(currentRow, 1, currentRow, totalCols).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
            }
            ws.Range(currentRow, 1, currentRow, totalCols).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            ws.Range(currentRow, 1, currentRow, totalCols).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");

            dataRow++;
            currentRow++;
        }

        // With no matched items, this border frames the header and any separator rows only.
        ws.Range(headerRowNum, 1, currentRow - 1, totalCols).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(headerRowNum, 1, currentRow - 1, totalCols).Style.Border.OutsideBorderColor = XLColor.FromHtml("#D1D5DB");

        // Freezes every row up to and including the header, so the title and column captions stay
        // visible while scrolling.
        ws.SheetView.FreezeRows(headerRowNum);

        // Leaves one empty row between the table and the footer note.
        currentRow++;
        ws.Cell(currentRow, 1).Value = "Business Data Wizard v" + version + " • Forrás: Cégjelző API • Értékek: HUF";
        ws.Cell(currentRow, 1).Style.Font.FontSize = 8;
        ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#9CA3AF");

        ws.Column(1).Width = 42;
        // Year columns start at column 2 and share one width. With no years this loop does
        // nothing.
        for (int i = 2; i <= totalCols; i++)
        {
            ws.Column(i).Width = 18;
        }
    }
}
