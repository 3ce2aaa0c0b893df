/*
 * Streams a set of audit query results and lookup tables from a read-only database connection into
 * a new .xlsx workbook, one worksheet per selected export. Export creates the package and a fixed
 * stylesheet, then calls a sheet writer for each enabled flag in a fixed order. Each writer adds
 * its sheet through CreateSheetStream and writes rows through a WorksheetStream, so no worksheet
 * is held in memory. All writers share the workbook part, the Sheets list, a by-ref sheet id
 * counter and one connection. The main view sheets are split into numbered parts when they exceed
 * a per-sheet row cap.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using NortaLio.Models;
using NortaLio.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace NortaLio.Helpers
{
    /// <summary>
    /// Stateless static helper: everything a sheet writer needs is passed in, and the only value
    /// threaded between calls is the by-ref sheet id counter.
    /// </summary>
    internal static class AuditXmlExcelExportService
    {
        /// <summary>
        /// Each style constant is a zero-based position in the CellFormats list built by
        /// CreateStylesheet, so adding, removing or reordering a format there shifts every index
        /// below it.
        /// </summary>
        private const uint DefaultStyleIndex = 0;
        private const uint HeaderStyleIndex = 1;
        private const uint TitleStyleIndex = 2;
        private const uint BoldStyleIndex = 3;
        private const uint DateStyleIndex = 4;
        private const uint DateTimeStyleIndex = 5;
        private const uint DecimalStyleIndex = 6;
        private const uint IntegerStyleIndex = 7;
        private const uint InfoStyleIndex = 8;
        /// <summary>
        /// Total row limit for one worksheet, counting header rows; GetMaximumDataRowsPerSheet
        /// subtracts the header rows from it.
        /// </summary>
        private const int ExcelMaxRowsPerSheet = AppSettings.ExcelWorksheetMaxRowCount;

        /// <summary>
        /// Builds the whole workbook in one pass: sheets appear in the order of the if-blocks
        /// below, not in the order of the flags in the config. Progress text goes to statusCallback
        /// before each sheet and before the final save. Any exception from the database or the
        /// writer leaves the using declarations to close the package and connection.
        /// </summary>
        public static void Export(
            string filePath,
            string connectionString,
            AuditXmlExportConfig config,
            bool includeHeaderBlock,
            string companyName,
            int maxRowsPerSheet,
            Action<string>? statusCallback = null)
        {
            // SpreadsheetDocument.Create writes a new package at the path, so an existing file is
            // removed first.
            if (File.Exists(filePath))
                File.Delete(filePath);

            // The package is flushed and closed when this using variable goes out of scope at the
            // end of the method, after Workbook.Save.
            using var document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            // The stylesheet is created and saved before any worksheet so that every StyleIndex
            // written by the sheet streams points at a format that exists.
            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = CreateStylesheet();
            stylesPart.Stylesheet.Save();

            // Every sheet writer appends its Sheet entry to this one Sheets element; nextSheetId
            // starts at 1 and is advanced by CreateSheetStream for each sheet added.
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            uint nextSheetId = 1;

            // One connection serves all sheets in sequence; each command and reader is disposed
            // before the next query runs.
            using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString))
            {
                // The first column of the query is a constant empty string, so column A stays
                // blank under the "." header. Column positions in the SELECT must stay in the same
                // order as GetStandardHeaders, because values are placed by ordinal.
                if (config.ExportTeljesView)
                {
                    ExportMainViewSheets(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        companyName,
                        maxRowsPerSheet,
                        "Tételek (teljes)",
                        "AuditXML - Teljes tételek (minden mező)",
                        statusCallback,
                        "v_auditxml_teljes munkalap exportálása...",
                        GetStandardHeaders(),
                        @"
                SELECT 
                    '',
                    bizid, tetid,
                    naplo_kod, naplo_nev,
                    bizszam, biz_datum, 
                    idoszak_kod, idoszak_nev, 
                    megrsz, origazon, szoveg, 
                    tartozik, tszamla, tszamla_nev, 
                    kovetel, kszamla, kszamla_nev, 
                    osszeg, devosszeg,
                    tartozik2, tszamla2, tszamla2_nev,
                    kovetel2, kszamla2, kszamla2_nev,
                    devnem, devarfolyam, afaalap, afakulcs, sztdatum, 
                    partner_kod, partner_nev, partner_adoszam, partner_euadoszam,
                    kapcsolt_partner, partner_email, puazo,
                    teljdatum, fizhatarido,
                    szt, szttetid,
                    rogzito_kod, rogzito_nev, rogzitve,
                    afaev, afahonap,
                    munkaszam, ktsghely, egyeb1, egyeb2, egyeb3
                FROM v_auditxml_teljes
                ORDER BY biz_datum DESC, bizszam, tetid");
                }

                // The KTsa sheet merges two selects from the same view: the first takes the
                // tartozik columns, the second takes the kovetel columns in the same positions and
                // negates osszeg, devosszeg and afaalap. The ORDER BY at the end applies to the
                // combined result. Its column order matches GetKtsaHeaders, not the standard
                // headers.
                if (config.ExportTeljesViewKtsa)
                {
                    ExportMainViewSheets(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        companyName,
                        maxRowsPerSheet,
                        "Tételek (KTsa)",
                        "AuditXML - Teljes tételek (KTsa nézet)",
                        statusCallback,
                        "KTsa teljes nézet munkalap exportálása...",
                        GetKtsaHeaders(),
                        @"
                SELECT 
                    '',
                    bizid, tetid,
                    naplo_kod, naplo_nev,
                    bizszam, biz_datum, 
                    idoszak_kod, idoszak_nev, 
                    megrsz, origazon, szoveg, 
                    tartozik, tszamla, tszamla_nev, 
                    osszeg, devosszeg,
                    tartozik2, tszamla2, tszamla2_nev,
                    kovetel2, kszamla2, kszamla2_nev,
                    devnem, devarfolyam, afaalap, afakulcs, sztdatum, 
                    partner_kod, partner_nev, partner_adoszam, partner_euadoszam,
                    kapcsolt_partner, partner_email, puazo,
                    teljdatum, fizhatarido,
                    szt, szttetid,
                    rogzito_kod, rogzito_nev, rogzitve,
                    afaev, afahonap,
                    munkaszam, ktsghely, egyeb1, egyeb2, egyeb3
                FROM v_auditxml_teljes

                UNION

                SELECT 
                    '',
                    bizid, tetid,
                    naplo_kod, naplo_nev,
                    bizszam, biz_datum, 
                    idoszak_kod, idoszak_nev, 
                    megrsz, origazon, szoveg, 
                    kovetel, kszamla, kszamla_nev, 
                    -osszeg, -devosszeg,
                    tartozik2, tszamla2, tszamla2_nev,
                    kovetel2, kszamla2, kszamla2_nev,
                    devnem, devarfolyam, -afaalap, afakulcs, sztdatum, 
                    partner_kod, partner_nev, partner_adoszam, partner_euadoszam,
                    kapcsolt_partner, partner_email, puazo,
                    teljdatum, fizhatarido,
                    szt, szttetid,
                    rogzito_kod, rogzito_nev, rogzitve,
                    afaev, afahonap,
                    munkaszam, ktsghely, egyeb1, egyeb2, egyeb3
                FROM v_auditxml_teljes
                ORDER BY biz_datum DESC, bizszam, tetid");
                }

                // Any one of these four flags produces the same sheet, and that sheet always
                // contains all four sections.
                if (config.ExportCegadatok || config.ExportXmladatok || config.ExportEllenorzes || config.ExportParamSzamlaszamok)
                {
                    statusCallback?.Invoke("Adatminőség munkalap exportálása...");
                    ExportDataQualitySheet(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        "Adatminőség");
                }

                // Each lookup table sheet passes the database column list and the display headers
                // as two parallel arrays of the same length.
                if (config.ExportNaplok)
                {
                    statusCallback?.Invoke("Naplók munkalap exportálása...");
                    ExportMasterTableSheet(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        "auditxml_naplok",
                        "Naplók",
                        new[] { "kod", "nev" },
                        new[] { "Kód", "Név" });
                }

                if (config.ExportIdoszakok)
                {
                    statusCallback?.Invoke("Időszakok munkalap exportálása...");
                    ExportMasterTableSheet(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        "auditxml_idoszakok",
                        "Időszakok",
                        new[] { "kod", "nev" },
                        new[] { "Kód", "Név" });
                }

                if (config.ExportSzamlaszamok)
                {
                    statusCallback?.Invoke("Számlaszámok munkalap exportálása...");
                    ExportMasterTableSheet(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        "auditxml_szamlaszamok",
                        "Számlaszámok",
                        new[] { "kod", "nev", "tkod", "itkod", "inev" },
                        new[] { "Kód", "Név", "T-kód", "IT-kód", "Integráló név" });
                }

                if (config.ExportPartnerek)
                {
                    statusCallback?.Invoke("Partnerek munkalap exportálása...");
                    ExportMasterTableSheet(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        "auditxml_partnerek",
                        "Partnerek",
                        new[] { "kod", "nev", "adoszam", "euadoszam", "kapcsolt_partner", "email" },
                        new[] { "Kód", "Név", "Adószám", "EU adószám", "Kapcsolt partner", "Email" });
                }

                if (config.ExportRogzitok)
                {
                    statusCallback?.Invoke("Rögzítők munkalap exportálása...");
                    ExportMasterTableSheet(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        connection,
                        includeHeaderBlock,
                        "auditxml_rogzitok",
                        "Rögzítők",
                        new[] { "kod", "nev" },
                        new[] { "Kód", "Név" });
                }

                // The worksheets have already been closed by their own streams at this point; this
                // saves the workbook part that lists them.
                statusCallback?.Invoke("Fájl mentése...");
                workbookPart.Workbook.Save();
            }
        }

        /// <summary>
        /// Runs the query once and copies every row into one or more worksheets. A new part is
        /// started when the first row arrives and then whenever the current part holds
        /// effectiveMaxRows data rows, so with a cap of 3 and 7 rows the parts hold 3, 3 and 1 rows
        /// and are named base, "base 2" and "base 3". With exactly 6 rows no third part is opened,
        /// because a part is only created when a row is waiting for it.
        /// </summary>
        private static void ExportMainViewSheets(
            WorkbookPart workbookPart,
            Sheets sheets,
            ref uint nextSheetId,
            DbConnection connection,
            bool includeHeaderBlock,
            string companyName,
            int maxRowsPerSheet,
            string baseSheetName,
            string title,
            Action<string>? statusCallback,
            string baseStatusText,
            string[] headers,
            string query)
        {
            using var command = connection.CreateCommand();
            command.CommandText = query;

            using var reader = command.ExecuteReader();
            // The upper bound is at least 1 by construction, so Math.Clamp never sees min > max. A
            // caller value of 0 or below becomes 1, and a value above the sheet's capacity is
            // reduced to it.
            int effectiveMaxRows = Math.Clamp(
                maxRowsPerSheet,
                1,
                GetMaximumDataRowsPerSheet(includeHeaderBlock, companyName));
            // stream is null until the first row, which is how the loop and the empty-result
            // branch tell whether any sheet was opened.
            WorksheetStream? stream = null;
            int currentDataRows = 0;
            int currentPart = 0;

            try
            {
                while (reader.Read())
                {
                    // A new sheet is opened lazily on the first row and then each time the cap is
                    // reached. An empty result set gets a header-only sheet after the loop.
                    if (stream == null || currentDataRows >= effectiveMaxRows)
                    {
                        // The previous part must be disposed before the next is created, because
                        // Dispose writes the closing SheetData and Worksheet elements.
                        stream?.Dispose();
                        currentPart++;
                        currentDataRows = 0;

                        // Part numbering starts at 1 and the first part keeps the plain name and
                        // title; later parts get the number appended to both.
                        string partSheetName = BuildSheetName(baseSheetName, currentPart);
                        string partTitle = currentPart == 1
                            ? title
                            : $"{title} ({currentPart}. rész)";

                        if (statusCallback != null)
                            statusCallback(currentPart == 1
                                ? baseStatusText
                                : $"{baseStatusText} ({currentPart}. munkalap)");

                        // With the header block and a company name, the frozen rows are 4 header
                        // block rows plus the column header row, 5 in all; without the block only
                        // the column header row is frozen.
                        stream = CreateSheetStream(
                            workbookPart,
                            sheets,
                            ref nextSheetId,
                            partSheetName,
                            headers,
                            columnCount: headers.Length,
                            frozenRowCount: includeHeaderBlock ? GetHeaderBlockRowCount(companyName) + 1 : 1);

                        WriteStandardSheetHeader(
                            stream,
                            partTitle,
                            companyName,
                            headers,
                            includeHeaderBlock);
                    }

                    // Cells are created only for non-null values, so the list can be shorter than
                    // FieldCount and have gaps in column numbers.
                    var cells = new List<SheetCell>(reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Null and empty string values produce no cell at all, leaving the
                        // spreadsheet cell blank.
                        if (reader.IsDBNull(i))
                            continue;

                        object value = reader.GetValue(i);
                        if (value is string text && text.Length == 0)
                            continue;

                        // Reader ordinals are zero-based and spreadsheet columns are one-based, so
                        // ordinal 0 goes to column A.
                        cells.Add(CreateDataCell(i + 1, value));
                    }

                    stream.WriteRow(cells);
                    currentDataRows++;
                }

                // An empty result set still yields one sheet with the title block and column
                // headers, so the workbook keeps the same set of sheets regardless of data.
                if (stream == null)
                {
                    stream = CreateSheetStream(
                        workbookPart,
                        sheets,
                        ref nextSheetId,
                        BuildSheetName(baseSheetName, 1),
                        headers,
                        headers.Length,
                        includeHeaderBlock ? GetHeaderBlockRowCount(companyName) + 1 : 1);

                    WriteStandardSheetHeader(stream, title, companyName, headers, includeHeaderBlock);
                }
            }
            finally
            {
                // Disposing here also closes the last part opened in the loop, and closes a partly
                // written part if the reader or writer throws.
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Writes one sheet of label/value pairs from three single-row tables, followed by a
        /// two-column list of parameter account numbers. The header array only sizes the two
        /// columns; no row is written from it.
        /// </summary>
        private static void ExportDataQualitySheet(
            WorkbookPart workbookPart,
            Sheets sheets,
            ref uint nextSheetId,
            DbConnection connection,
            bool includeHeaderBlock,
            string sheetName)
        {
            string[] headers = { "Mező", "Érték" };
            // No rows are frozen on this sheet because it has no single column header row at the
            // top.
            using var stream = CreateSheetStream(
                workbookPart,
                sheets,
                ref nextSheetId,
                sheetName,
                headers,
                headers.Length,
                frozenRowCount: 0);

            // With the header block the sheet starts with a title and a blank row; without it the
            // first section title is row 1.
            if (includeHeaderBlock)
            {
                stream.WriteRow(new[]
                {
                    new SheetCell(1, "AuditXML - Adatminőség és metaadatok", TitleStyleIndex)
                });
                stream.WriteEmptyRow();
            }

            // Each section reads only the first row of its table and looks fields up by column
            // name, so the table may have other columns in any order.
            WriteNamedValueSection(
                stream,
                connection,
                "Cégadatok",
                "SELECT * FROM auditxml_cegadatok LIMIT 1",
                new[]
                {
                    ("nev", "Név"),
                    ("adoszam", "Adószám"),
                    ("kezdo_datum", "Kezdő dátum"),
                    ("vegso_datum", "Végső dátum"),
                    ("penznem", "Pénznem"),
                    ("orszag", "Ország"),
                    ("telepules", "Település"),
                    ("irszam", "Irányítószám")
                });

            WriteNamedValueSection(
                stream,
                connection,
                "XML metaadatok",
                "SELECT * FROM auditxml_xmladatok LIMIT 1",
                new[]
                {
                    ("verzio", "Verzió"),
                    ("letrehozo_program_nev", "Létrehozó program"),
                    ("letrehozo_program_verzio", "Program verzió"),
                    ("letrehozva", "Létrehozva")
                });

            WriteNamedValueSection(
                stream,
                connection,
                "Ellenőrzési statisztika",
                "SELECT * FROM auditxml_ellenorzes LIMIT 1",
                new[]
                {
                    ("naplok", "Naplók"),
                    ("idoszakok", "Időszakok"),
                    ("szamlaszamok", "Számlaszámok"),
                    ("partnerek", "Partnerek"),
                    ("rogzitok", "Rögzítők"),
                    ("fkbizonylatok", "FK bizonylatok"),
                    ("fktetelek", "FK tételek")
                });

            // The parameter list is written as its own section with a title row and a styled
            // header row, unlike the label/value sections above it.
            stream.WriteRow(new[]
            {
                new SheetCell(1, "Paraméter számlaszámok", TitleStyleIndex)
            });

            stream.WriteRow(new[]
            {
                new SheetCell(1, "Típus", HeaderStyleIndex),
                new SheetCell(2, "Számlaszám", HeaderStyleIndex)
            });

            // The earlier section readers have been disposed by the time this command runs.
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT tipus, szamlaszam FROM auditxml_parameterek_szamlaszamok ORDER BY tipus, szamlaszam";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Null values are skipped, so a row with both columns null is written as an empty
                // row and still takes a row number.
                var row = new List<SheetCell>(2);
                if (!reader.IsDBNull(0))
                    row.Add(new SheetCell(1, reader.GetValue(0), DefaultStyleIndex));
                if (!reader.IsDBNull(1))
                    row.Add(new SheetCell(2, reader.GetValue(1), DefaultStyleIndex));

                stream.WriteRow(row);
            }
        }

        /// <summary>
        /// Dumps the listed columns of one lookup table into a sheet, sorted by the first column.
        /// The columns array and headers array are matched by position, and columns must not be
        /// empty because columns[0] is used for ordering.
        /// </summary>
        private static void ExportMasterTableSheet(
            WorkbookPart workbookPart,
            Sheets sheets,
            ref uint nextSheetId,
            DbConnection connection,
            bool includeHeaderBlock,
            string tableName,
            string sheetName,
            string[] columns,
            string[] headers)
        {
            // Frozen rows are 3 with the header block (title, blank row, header row) and 1
            // without; this block has no company or export time rows, so GetHeaderBlockRowCount
            // does not apply here.
            using var stream = CreateSheetStream(
                workbookPart,
                sheets,
                ref nextSheetId,
                sheetName,
                headers,
                headers.Length,
                frozenRowCount: includeHeaderBlock ? 3 : 1);

            if (includeHeaderBlock)
            {
                stream.WriteRow(new[]
                {
                    new SheetCell(1, sheetName, TitleStyleIndex)
                });
                stream.WriteEmptyRow();
            }

            stream.WriteRow(CreateHeaderCells(headers));

            using var command = connection.CreateCommand();
            // Table and column names come from the literal arrays passed by Export, joined
            // straight into the SQL text.
            command.CommandText = $"SELECT {string.Join(", ", columns)} FROM {tableName} ORDER BY {columns[0]}";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Unlike the main view, empty strings are not filtered here; WriteCell still
                // writes no cell for them.
                var row = new List<SheetCell>(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                        continue;

                    row.Add(CreateDataCell(i + 1, reader.GetValue(i)));
                }

                stream.WriteRow(row);
            }
        }

        /// <summary>
        /// Writes a section title, then one row per requested field with the label in column A and
        /// the value in column B, then a blank row. When the query returns no row, only the title
        /// and the blank row are written. A null value leaves column B empty but the label row is
        /// still written.
        /// </summary>
        private static void WriteNamedValueSection(
            WorksheetStream stream,
            DbConnection connection,
            string sectionTitle,
            string query,
            IReadOnlyList<(string ColumnName, string Label)> fields)
        {
            stream.WriteRow(new[]
            {
                new SheetCell(1, sectionTitle, TitleStyleIndex)
            });

            using var command = connection.CreateCommand();
            command.CommandText = query;

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                foreach (var field in fields)
                {
                    // The ordinal is resolved by name for each field, so the field list can follow
                    // any order independent of the table's column order.
                    int ordinal = reader.GetOrdinal(field.ColumnName);
                    var row = new List<SheetCell>
                    {
                        new SheetCell(1, field.Label + ":", BoldStyleIndex)
                    };

                    if (!reader.IsDBNull(ordinal))
                        row.Add(CreateDataCell(2, reader.GetValue(ordinal)));

                    stream.WriteRow(row);
                }
            }

            // The trailing blank row separates this section from the next one written to the same
            // stream.
            stream.WriteEmptyRow();
        }

        /// <summary>
        /// Writes the optional title block and then the column header row. The rows written here
        /// must stay in step with GetHeaderBlockRowCount: title, optional company row, export time
        /// row and blank row, then one header row. Adding or removing a row here without changing
        /// that method would misplace the frozen pane and the per-sheet row cap.
        /// </summary>
        private static void WriteStandardSheetHeader(
            WorksheetStream stream,
            string title,
            string companyName,
            string[] headers,
            bool includeHeaderBlock)
        {
            if (includeHeaderBlock)
            {
                stream.WriteRow(new[]
                {
                    new SheetCell(1, title, TitleStyleIndex)
                });

                // A blank or whitespace company name drops the company row, which is why the
                // header block is 3 rows instead of 4 in that case.
                if (!string.IsNullOrWhiteSpace(companyName))
                {
                    stream.WriteRow(new[]
                    {
                        new SheetCell(1, "Cég:", BoldStyleIndex),
                        new SheetCell(2, companyName, DefaultStyleIndex)
                    });
                }

                // The export time is local time written as text with a fixed pattern, so it is not
                // a date value in the sheet.
                stream.WriteRow(new[]
                {
                    new SheetCell(1, "Exportálva:", BoldStyleIndex),
                    new SheetCell(2, DateTime.Now.ToString("yyyy. MM. dd. HH:mm", CultureInfo.InvariantCulture), InfoStyleIndex)
                });

                stream.WriteEmptyRow();
            }

            // The header row uses a fixed height of 25 points so the wrapped, centered header text
            // in the header style has room.
            stream.WriteRow(CreateHeaderCells(headers), height: 25);
        }

        /// <summary>
        /// Header cells are numbered from column 1 in array order, matching the one-based data cell
        /// columns.
        /// </summary>
        private static IReadOnlyList<SheetCell> CreateHeaderCells(string[] headers)
        {
            var cells = new List<SheetCell>(headers.Length);
            for (int i = 0; i < headers.Length; i++)
                cells.Add(new SheetCell(i + 1, headers[i], HeaderStyleIndex));

            return cells;
        }

        /// <summary>
        /// Adds an empty worksheet part, registers it in the workbook's sheet list under the given
        /// name with the next sheet id, and returns a stream that writes its content. The sheet
        /// list order is the order of calls, and the counter is incremented here so two sheets
        /// never share an id.
        /// </summary>
        private static WorksheetStream CreateSheetStream(
            WorkbookPart workbookPart,
            Sheets sheets,
            ref uint nextSheetId,
            string sheetName,
            string[] headers,
            int columnCount,
            int frozenRowCount)
        {
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            string relationshipId = workbookPart.GetIdOfPart(worksheetPart);

            sheets.Append(new Sheet
            {
                Id = relationshipId,
                SheetId = nextSheetId++,
                Name = sheetName
            });

            // Column widths are derived from the header texts even when no header row is written
            // from them.
            return new WorksheetStream(worksheetPart, columnCount, frozenRowCount, GetColumnWidths(headers));
        }

        /// <summary>
        /// Picks a style for a database value and, for float only, changes its type; all other
        /// handled types pass through and WriteCell decides how to serialize them. Types not
        /// listed, for example Guid, become text through ToString.
        /// </summary>
        private static SheetCell CreateDataCell(int columnIndex, object value)
        {
            switch (value)
            {
                // A midnight DateTime is shown with the date-only format; any other time of day
                // uses the date-time format. For example 2:30 PM on a given day keeps its time,
                // while 0:00 shows just the date.
                case DateTime dateTime:
                    return dateTime.TimeOfDay == TimeSpan.Zero
                        ? new SheetCell(columnIndex, dateTime, DateStyleIndex)
                        : new SheetCell(columnIndex, dateTime, DateTimeStyleIndex);
                case decimal:
                case double:
                    return new SheetCell(columnIndex, value, DecimalStyleIndex);
                case float:
                    // Float is converted to double before being stored, so WriteCell serializes a
                    // double.
                    return new SheetCell(columnIndex, Convert.ToDouble(value, CultureInfo.InvariantCulture), DecimalStyleIndex);
                case int:
                case long:
                case short:
                case byte:
                    return new SheetCell(columnIndex, value, IntegerStyleIndex);
                case bool:
                    return new SheetCell(columnIndex, value, DefaultStyleIndex);
                default:
                    // ToString can return null for some types, so an empty string stands in and
                    // WriteCell then writes no cell.
                    return new SheetCell(columnIndex, value.ToString() ?? string.Empty, DefaultStyleIndex);
            }
        }

        /// <summary>
        /// Counts the rows WriteStandardSheetHeader writes above the column header row when the
        /// header block is on.
        /// </summary>
        private static int GetHeaderBlockRowCount(string companyName)
        {
            // title + optional company + exported + empty row
            return string.IsNullOrWhiteSpace(companyName) ? 3 : 4;
        }

        /// <summary>
        /// Data rows allowed on one sheet: the sheet row limit minus the header rows. With the
        /// header block and a company name, 4 + 1 = 5 rows are reserved, so a limit of 100 leaves
        /// 95 data rows. The result is never below 1.
        /// </summary>
        private static int GetMaximumDataRowsPerSheet(bool includeHeaderBlock, string companyName)
        {
            int headerRows = includeHeaderBlock ? GetHeaderBlockRowCount(companyName) + 1 : 1;
            return Math.Max(1, ExcelMaxRowsPerSheet - headerRows);
        }

        /// <summary>
        /// Excel limits sheet names to 31 characters, so longer names are cut to the first 31; the
        /// part suffix is part of the name before cutting and can be cut off.
        /// </summary>
        private static string BuildSheetName(string baseSheetName, int partIndex)
        {
            string sheetName = partIndex == 1 ? baseSheetName : $"{baseSheetName} {partIndex}";
            return sheetName.Length <= 31 ? sheetName : sheetName.Substring(0, 31);
        }

        /// <summary>
        /// Assigns one width per header by the first matching rule, so rule order matters: a header
        /// containing both a date word and a name word gets the date width. Matching is
        /// case-insensitive substring search.
        /// </summary>
        private static double[] GetColumnWidths(string[] headers)
        {
            return headers.Select(header =>
            {
                if (string.IsNullOrWhiteSpace(header))
                    return 6d;

                if (header.Contains("Dátum", StringComparison.OrdinalIgnoreCase))
                    return 14d;

                if (header.Contains("Összeg", StringComparison.OrdinalIgnoreCase))
                    return 14d;

                if (header.Contains("ÁFA", StringComparison.OrdinalIgnoreCase))
                    return 12d;

                if (header.Contains("név", StringComparison.OrdinalIgnoreCase))
                    return 20d;

                if (header.Contains("szöveg", StringComparison.OrdinalIgnoreCase))
                    return 24d;

                if (header.Contains("e-mail", StringComparison.OrdinalIgnoreCase))
                    return 24d;

                // Fallback width is the header length plus 4, kept between 10 and 18; "BizID"
                // gives 9 and is raised to 10, "Biz.szám" gives 12, and "." is not whitespace so
                // it gives 5 and is raised to 10.
                return Math.Clamp(header.Length + 4d, 10d, 18d);
            }).ToArray();
        }

        /// <summary>
        /// Position in this array is the spreadsheet column, and it must line up with the column
        /// order of the standard main view query.
        /// </summary>
        private static string[] GetStandardHeaders()
        {
            return new[]
            {
                ".", "BizID", "TetID", "N.kód", "Naplónév",
                "Biz.szám", "G.Dátum", "Időszak", "Id.név", "Megr.szám", "Orig.azon", "Szöveg",
                "Tartozik kód", "Tartozik szla.", "Tartozik név", "Követel kód", "Követel szla.", "Követel név",
                "Összeg", "Dev.összeg", "Tartozik2 kód", "Tartozik2 szla.", "Tartozik2 név",
                "Követel2 kód", "Követel2 szla.", "Követel2 név",
                "Dev.nem", "Árfolyam", "ÁFA alap", "ÁFA kulcs", "Szt.Dátum",
                "Partnerkód", "Partnernév", "Partner adószám", "Partner EU adósz.", "Kapcs. part.?",
                "Partner kapcs.e-mail", "Pü.azon", "Telj.dátum", "Fiz.határidő", "Szt?", "Szt.ID",
                "Rögzítőkód", "Rögzítő név", "Rögz. dátuma", "ÁFA év", "ÁFA hó", "Munkaszám", "Ktgs.hely",
                "Egyéb1", "Egyéb2", "Egyéb3"
            };
        }

        /// <summary>
        /// Same layout as the standard headers except that the two debit and credit groups are
        /// replaced by one account group, matching the KTsa query's column order.
        /// </summary>
        private static string[] GetKtsaHeaders()
        {
            return new[]
            {
                ".", "BizID", "TetID", "N.kód", "Naplónév",
                "Biz.szám", "G.Dátum", "Időszak", "Id.név", "Megr.szám", "Orig.azon", "Szöveg",
                "FKSzámKód", "FKSzám", "FKSzám név",
                "Összeg", "Dev.összeg", "Tartozik2 kód", "Tartozik2 szla.", "Tartozik2 név",
                "Követel2 kód", "Követel2 szla.", "Követel2 név",
                "Dev.nem", "Árfolyam", "ÁFA alap", "ÁFA kulcs", "Szt.Dátum",
                "Partnerkód", "Partnernév", "Partner adószám", "Partner EU adósz.", "Kapcs. part.?",
                "Partner kapcs.e-mail", "Pü.azon", "Telj.dátum", "Fiz.határidő", "Szt?", "Szt.ID",
                "Rögzítőkód", "Rögzítő név", "Rögz. dátuma", "ÁFA év", "ÁFA hó", "Munkaszám", "Ktgs.hely",
                "Egyéb1", "Egyéb2", "Egyéb3"
            };
        }

        /// <summary>
        /// Builds the fixed stylesheet whose CellFormats order defines the style index constants at
        /// the top of the class. Font, fill and border ids inside each format refer to positions in
        /// the lists built here.
        /// </summary>
        private static Stylesheet CreateStylesheet()
        {
            var fonts = new Fonts(
                new Font(),
                new Font(new Bold()),
                new Font(new Bold(), new FontSize { Val = 14 }, new Color { Rgb = "FF7C3AED" }),
                new Font(new FontSize { Val = 10 }, new Color { Rgb = "FF6B7280" })
            );

            // The first two fills are the entries Excel expects at positions 0 and 1; the solid
            // header fill therefore sits at index 2.
            var fills = new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FF7C3AED" }, new BackgroundColor { Indexed = 64 }) { PatternType = PatternValues.Solid })
            );

            var borders = new Borders(
                new Border(),
                new Border(
                    new LeftBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFE5E7EB" } },
                    new RightBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFE5E7EB" } },
                    new TopBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFE5E7EB" } },
                    new BottomBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFE5E7EB" } },
                    new DiagonalBorder())
            );

            // Format order: default, header, title, bold, date (built-in format 14), date-time
            // (built-in 22), two-decimal number with separators (built-in 4), integer with
            // separators (built-in 3), and the small info font.
            var cellFormats = new CellFormats(
                new CellFormat(),
                new CellFormat
                {
                    FontId = 1,
                    FillId = 2,
                    BorderId = 1,
                    ApplyFont = true,
                    ApplyFill = true,
                    ApplyBorder = true,
                    Alignment = new Alignment
                    {
                        Horizontal = HorizontalAlignmentValues.Center,
                        Vertical = VerticalAlignmentValues.Center,
                        WrapText = true
                    },
                    ApplyAlignment = true
                },
                new CellFormat { FontId = 2, ApplyFont = true },
                new CellFormat { FontId = 1, ApplyFont = true },
                new CellFormat { NumberFormatId = 14, ApplyNumberFormat = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center }, ApplyAlignment = true },
                new CellFormat { NumberFormatId = 22, ApplyNumberFormat = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center }, ApplyAlignment = true },
                new CellFormat { NumberFormatId = 4, ApplyNumberFormat = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Right }, ApplyAlignment = true },
                new CellFormat { NumberFormatId = 3, ApplyNumberFormat = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Right }, ApplyAlignment = true },
                new CellFormat { FontId = 3, ApplyFont = true }
            );

            // The workbook needs at least the Normal cell style, which points at the single entry
            // in CellStyleFormats.
            var cellStyles = new CellStyles(new CellStyle
            {
                Name = "Normal",
                FormatId = 0,
                BuiltinId = 0
            });

            // Stylesheet children are passed in the order the spreadsheet schema requires; the
            // number formats list is omitted because only built-in formats are used.
            return new Stylesheet(fonts, fills, borders, new CellStyleFormats(new CellFormat()), cellFormats, cellStyles);
        }

        /// <summary>
        /// One cell to write: one-based column, raw value and style index. A null value produces no
        /// cell element.
        /// </summary>
        private readonly record struct SheetCell(int ColumnIndex, object? Value, uint StyleIndex);

        /// <summary>
        /// Writes one worksheet part as a stream of XML elements through OpenXmlWriter, so rows are
        /// emitted as they come instead of building a DOM. The constructor opens Worksheet and
        /// SheetData, WriteRow appends rows, and Dispose closes both elements; the part is only
        /// complete after Dispose.
        /// </summary>
        private sealed class WorksheetStream : IDisposable
        {
            private readonly OpenXmlWriter _writer;
            private bool _isDisposed;
            /// <summary>
            /// Row numbers are assigned here in write order starting at 1, including empty rows, so
            /// callers never pass a row index.
            /// </summary>
            private uint _currentRowIndex;

            public WorksheetStream(
                WorksheetPart worksheetPart,
                int columnCount,
                int frozenRowCount,
                IReadOnlyList<double> widths)
            {
                // Opening the writer on the part replaces any content it had; elements are written
                // in the schema order sheetViews, cols, sheetData.
                _writer = OpenXmlWriter.Create(worksheetPart);
                _writer.WriteStartElement(new Worksheet());

                // A frozen pane keeps the first frozenRowCount rows visible; with 5 frozen rows
                // scrolling starts at A6.
                if (frozenRowCount > 0)
                {
                    _writer.WriteElement(new SheetViews(new SheetView(new Pane
                    {
                        VerticalSplit = frozenRowCount,
                        TopLeftCell = $"A{frozenRowCount + 1}",
                        ActivePane = PaneValues.BottomLeft,
                        State = PaneStateValues.Frozen
                    })
                    { WorkbookViewId = 0 }));
                }
                else
                {
                    _writer.WriteElement(new SheetViews(new SheetView { WorkbookViewId = 0 }));
                }

                // Each width gets its own Column entry covering a single column, with Min and Max
                // both set to its one-based position.
                if (widths.Count > 0)
                {
                    var columns = new Columns();
                    for (uint i = 0; i < widths.Count; i++)
                    {
                        columns.Append(new Column
                        {
                            Min = i + 1,
                            Max = i + 1,
                            Width = widths[(int)i],
                            CustomWidth = true
                        });
                    }

                    _writer.WriteElement(columns);
                }

                // SheetData is left open so that rows can be appended; Dispose writes its end tag.
                _writer.WriteStartElement(new SheetData());
            }

            public void WriteEmptyRow()
            {
                WriteRow(Array.Empty<SheetCell>());
            }

            /// <summary>
            /// Every call advances the row number, even when no cells are written, so blank spacer
            /// rows keep their place.
            /// </summary>
            public void WriteRow(IEnumerable<SheetCell> cells, double? height = null)
            {
                ThrowIfDisposed();

                _currentRowIndex++;
                var row = new Row { RowIndex = _currentRowIndex };
                if (height.HasValue)
                {
                    row.Height = height.Value;
                    row.CustomHeight = true;
                }

                _writer.WriteStartElement(row);

                // Cells are sorted by column because a row's cells must appear in ascending column
                // order; callers may add them in any order.
                foreach (var cell in cells.OrderBy(c => c.ColumnIndex))
                    WriteCell(cell);

                _writer.WriteEndElement();
            }

            /// <summary>
            /// Chooses the cell encoding from the runtime type of the value: dates as OLE
            /// Automation serial numbers, booleans as 1 or 0, numbers as invariant-culture text,
            /// and everything else as inline strings. Null values and empty strings produce no
            /// element, leaving the cell blank.
            /// </summary>
            private void WriteCell(SheetCell cell)
            {
                if (cell.Value == null)
                    return;

                string cellReference = $"{GetExcelColumnName(cell.ColumnIndex)}{_currentRowIndex}";

                switch (cell.Value)
                {
                    case DateTime dateTime:
                        // The serial number is written with the invariant culture so the decimal
                        // point is a dot; the date formats in the style index turn it back into a
                        // date on display.
                        _writer.WriteElement(new Cell(new CellValue(dateTime.ToOADate().ToString(CultureInfo.InvariantCulture)))
                        {
                            CellReference = cellReference,
                            StyleIndex = cell.StyleIndex
                        });
                        break;

                    case bool boolValue:
                        _writer.WriteElement(new Cell(new CellValue(boolValue ? "1" : "0"))
                        {
                            CellReference = cellReference,
                            StyleIndex = cell.StyleIndex,
                            DataType = CellValues.Boolean
                        });
                        break;

                    case sbyte:
                    case byte:
                    case short:
                    case ushort:
                    case int:
                    case uint:
                    case long:
                    case ulong:
                    case float:
                    case double:
                    case decimal:
                        // Invariant culture keeps the decimal separator as a dot regardless of the
                        // machine's locale.
                        string numericText = Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                        if (string.IsNullOrEmpty(numericText))
                            break;

                        _writer.WriteElement(new Cell(new CellValue(numericText))
                        {
                            CellReference = cellReference,
                            StyleIndex = cell.StyleIndex
                        });
                        break;

                    default:
                        // Inline strings keep the text inside the cell instead of in a shared
                        // string table, which fits a forward-only writer.
                        string text = cell.Value.ToString() ?? string.Empty;
                        if (text.Length == 0)
                            break;

                        _writer.WriteStartElement(new Cell
                        {
                            CellReference = cellReference,
                            StyleIndex = cell.StyleIndex,
                            DataType = CellValues.InlineString
                        });
                        _writer.WriteElement(new InlineString(new Text(text)
                        {
                            Space = SpaceProcessingModeValues.Preserve
                        }));
                        _writer.WriteEndElement();
                        break;
                }
            }

            /// <summary>
            /// Converts a one-based column number to letters in bijective base 26. For 28: (28 - 1)
            /// % 26 = 1 gives "B", then (28 - 1) / 26 = 1 gives "A", so the result is "AB". A
            /// number of 0 or below returns an empty string.
            /// </summary>
            private static string GetExcelColumnName(int columnNumber)
            {
                int dividend = columnNumber;
                string columnName = string.Empty;

                while (dividend > 0)
                {
                    int modulo = (dividend - 1) % 26;
                    columnName = Convert.ToChar('A' + modulo) + columnName;
                    dividend = (dividend - modulo) / 26;
                }

                return columnName;
            }

            private void ThrowIfDisposed()
            {
                if (_isDisposed)
                    throw new ObjectDisposedException(nameof(WorksheetStream));
            }

            /// <summary>
            /// Closing is idempotent: the second call returns early, so the explicit dispose in the
            /// part loop and the dispose in the finally block do not write the end tags twice.
            /// </summary>
            public void Dispose()
            {
                if (_isDisposed)
                    return;

                // The end tags close SheetData and then Worksheet, in reverse order of the
                // constructor's start tags.
                _writer.WriteEndElement(); // SheetData
                _writer.WriteEndElement(); // Worksheet
                _writer.Dispose();
                _isDisposed = true;
            }
        }
    }
}
