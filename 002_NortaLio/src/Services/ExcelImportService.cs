/*
 * Reads an Excel worksheet with ClosedXML and loads it into a DuckDB table, keeping a record of
 * each import in the import_files and import_file_columns tables. ReadExcelPreview and
 * DetectColumnType supply the headers and a suggested SQL type for each column, and
 * SanitizeColumnName and SuggestTableName turn Excel text into identifiers. The caller passes the
 * chosen settings back to CreateAndImportAsync as ImportColumnConfig entries. That method drops
 * and recreates the target table, fills it through InsertExcelData, which converts each cell with
 * ConvertValue, and then rewrites the metadata rows keyed by table name. The remaining methods
 * read, edit or remove those metadata rows and expose an imported table's columns to the query
 * builder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClosedXML.Excel;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services
{
    /// <summary>
    /// Excel fájlból adatok betöltése DuckDB-be.
    /// - Oszlop-szintű típus-felismerés (INTEGER / BIGINT / DECIMAL / DATE / BOOLEAN / VARCHAR)
    /// - Dinamikus tábla létrehozás minden oszlophoz külön típussal
    /// - Tranzakciós INSERT, 500 soronkénti előrehaladás-jelzéssel
    /// </summary>
    public class ExcelImportService
    {
        // ══════════════════════════════════════════════════════════════════
        //  1. ELŐNÉZET-OLVASÁS
        // ══════════════════════════════════════════════════════════════════
        /// <summary>
        /// Fejléc sor + első N adat sor (előnézethez). Nem módosítja a DB-t.
        /// </summary>
        public (List<string> Headers, List<List<string>> Columns, int TotalDataRows)
            ReadExcelPreview(string filePath, int sheetIndex = 0, int headerRow = 1, int previewRows = 100)
        {
            // The workbook is opened and disposed within this call, so the preview and the import
            // each read the file from disk separately; sheetIndex is zero-based, and an index past
            // the last sheet makes ElementAt throw.
            using var wb = new XLWorkbook(filePath);
            var ws       = wb.Worksheets.ElementAt(sheetIndex);

            // Both bounds fall back to 0 when the sheet has no used cells, and the next check
            // turns that into an empty result.
            int lastCol  = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            int lastRow  = ws.LastRowUsed() ?.RowNumber()      ?? 0;

            // A header row below the last used row leaves nothing to read, so all three parts of
            // the result come back empty.
            if (lastCol == 0 || lastRow < headerRow)
                return (new(), new(), 0);

            // Fejlécek
            var headers = new List<string>();
            // Headers are taken for every column up to the last used one, so blank header cells
            // appear as empty strings and column positions stay aligned with the data lists.
            for (int c = 1; c <= lastCol; c++)
                headers.Add(ws.Cell(headerRow, c).GetString().Trim());

            // Adatok (előnézethez csak első previewRows sor)
            var columns = headers.Select(_ => new List<string>()).ToList();
            int loaded  = 0;
            // The window is counted in sheet rows, not in loaded rows. With headerRow 1 and
            // previewRows 100, rows 2 to 101 are read, and any blank rows among them shorten the
            // preview instead of pulling in later rows.
            for (int r = headerRow + 1; r <= Math.Min(lastRow, headerRow + previewRows); r++)
            {
                // Teljesen üres sort kihagyjuk
                if (Enumerable.Range(1, lastCol)
                              .All(c => string.IsNullOrWhiteSpace(ws.Cell(r, c).GetString()))) continue;

                for (int c = 1; c <= lastCol; c++)
                    columns[c - 1].Add(ws.Cell(r, c).GetString().Trim());

                loaded++;
            }

            // Teljes adatsorszám (az üres sorok nélkül)
            int totalRows = 0;
            // The count scans every row after the header and skips blank rows in the same way as
            // the preview loop. For lastRow 250 it checks rows 2 to 250, although the preview
            // stopped at row 101.
            for (int r = headerRow + 1; r <= lastRow; r++)
                if (!Enumerable.Range(1, lastCol)
                               .All(c => string.IsNullOrWhiteSpace(ws.Cell(r, c).GetString())))
                    totalRows++;

            return (headers, columns, totalRows);
        }

        // ══════════════════════════════════════════════════════════════════
        //  2. TÍPUS-FELISMERÉS (a nem üres mintaértékek alapján)
        // ══════════════════════════════════════════════════════════════════
        public static string DetectColumnType(IEnumerable<string> samples)
        {
            // Whitespace-only samples are ignored, so a column with a few blank cells is typed by
            // its filled cells, and a column with no filled cells stays VARCHAR.
            var nonEmpty = samples.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (nonEmpty.Count == 0) return "VARCHAR";

            // BOOLEAN
            var boolTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "true","false","igen","nem","yes","no","1","0" };
            // The checks run from narrowest to widest, and the first one that every sample passes
            // wins. Because "1" and "0" are boolean tokens, a column holding only 0s and 1s
            // becomes BOOLEAN, not INTEGER.
            if (nonEmpty.All(v => boolTokens.Contains(v)))
                return "BOOLEAN";

            // INTEGER
            if (nonEmpty.All(v => int.TryParse(v, out _)))
                return "INTEGER";

            // BIGINT – 32 biten túli egész értékek
            if (nonEmpty.All(v => long.TryParse(v, out _)))
                return "BIGINT";

            // DECIMAL — a vesszőt pontra cseréljük; a két tizedesnél finomabb értékek
            // (árfolyamok, koordináták) a tágabb skálát kapják, hogy ne kerekedjenek.
            if (nonEmpty.All(v => decimal.TryParse(
                    v.Replace(',', '.'), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out _)))
                return nonEmpty.All(v => decimal.Parse(v.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture) % 0.01m == 0)
                    ? "DECIMAL(18,2)"
                    : "DECIMAL(38,10)";

            // DATE  (ISO és magyar formátum egyaránt)
            string[] dateFmts = { "yyyy-MM-dd","yyyy.MM.dd","yyyy/MM/dd",
                                   "dd.MM.yyyy","dd/MM/yyyy","MM/dd/yyyy" };
            // Reached only when some sample is not a number. In the decimal branch above, "12,5"
            // becomes "12.5" and 12.5 % 0.01 is 0, so the column gets DECIMAL(18,2), while
            // "3.14159" leaves a remainder and gets DECIMAL(38,10). Dates must match one of the
            // listed exact formats, so values in yyyy-MM-dd or dd.MM.yyyy form pass but a value
            // with a time part does not.
            if (nonEmpty.All(v => DateTime.TryParseExact(v, dateFmts,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
                return "DATE";

            // Anything else, including a mix of numbers and text, is stored as text.
            return "VARCHAR";
        }

        // ══════════════════════════════════════════════════════════════════
        //  3. NÉVSANITÁL – Excel fejléc → biztonságos DB-oszlopnév
        // ══════════════════════════════════════════════════════════════════
        public static string SanitizeColumnName(string raw)
        {
            // Null, empty or blank headers get the fixed name "oszlop", and so does any header
            // from which nothing survives the cleanup below, so several such headers all yield the
            // same name.
            if (string.IsNullOrWhiteSpace(raw)) return "oszlop";
            // Kisbetűsítés + ékezetek eltüntetése
            string s = raw.Trim().ToLowerInvariant();
            // Lower-casing comes first so that upper-case accented letters are folded too; only
            // the Hungarian accented vowels are mapped, and any other non-ASCII letter becomes an
            // underscore in the next step.
            s = s.Replace('á','a').Replace('é','e').Replace('í','i')
                 .Replace('ó','o').Replace('ö','o').Replace('ő','o')
                 .Replace('ú','u').Replace('ü','u').Replace('ű','u');
            // Nem alfanumerikus karakterek → _
            s = Regex.Replace(s, @"[^a-z0-9_]", "_");
            // Ne kezdődjön számmal
            if (s.Length > 0 && char.IsDigit(s[0])) s = "f_" + s;
            // Dupla aláhúzások → egy
            s = Regex.Replace(s, @"_+", "_").Trim('_');
            // Worked example: " 1 Bevétel " is trimmed and lowered to "1 bevétel", folded to "1
            // bevetel", turned into "1_bevetel", and then prefixed to give "f_1_bevetel"; "Év!"
            // ends as "ev". The result is cut to at most 60 characters.
            return string.IsNullOrWhiteSpace(s) ? "oszlop" : s[..Math.Min(s.Length, 60)];
        }

        // ══════════════════════════════════════════════════════════════════
        //  4. JAVASOLT TÁBLANÉV (fájlnévből, biztonságosra alakítva)
        // ══════════════════════════════════════════════════════════════════
        public static string SuggestTableName(string filePath)
        {
            // The file name without its extension goes through the same cleanup, so "Havi
            // Jelentés.xlsx" suggests "import_havi_jelentes".
            var raw = SanitizeColumnName(Path.GetFileNameWithoutExtension(filePath));
            return $"import_{raw}";
        }

        // Azonosító idézése SQL-hez (a belső idézőjelek megduplázásával)
        private static string QuoteIdentifier(string? name)
            => "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";

        // ══════════════════════════════════════════════════════════════════
        //  5. FŐ IMPORT FOLYAMAT
        //     – Dinamikus tábla a felismert oszlop-típusokkal
        //     – Tranzakciós INSERT (500 soronként előrehaladás-jelzés)
        // ══════════════════════════════════════════════════════════════════
        public async Task<(bool Success, string Message, int RowsImported)> CreateAndImportAsync(
            string filePath,
            string connectionString,
            string tableName,
            string? description,
            List<ImportColumnConfig> columns,
            int sheetIndex = 0, int headerRow = 1,
            IProgress<int>? progress = null)
        {
            // Only columns marked Include take part, and their list order sets the column order of
            // the table, of every INSERT and of the metadata rows.
            var includedCols = columns.Where(c => c.Include).ToList();
            if (includedCols.Count == 0)
                return (false, "Nincs bejelölt oszlop.", 0);

            // Any exception from table creation, the inserts or the metadata writes reaches the
            // catch below and is returned as a failure message instead of being thrown.
            try
            {
                // The ClosedXML and DuckDB calls below are synchronous, so the whole import runs
                // on a thread-pool thread while the caller awaits it.
                return await Task.Run(() =>
                {
                    using var conn = DatabaseConnectionHelper.CreateConnection(connectionString);

                    // ── CREATE TABLE (típusos oszlopokkal) ───────────────
                    using (var dropCmd = conn.CreateCommand())
                    {
                        // QuoteIdentifier wraps the name in double quotes and doubles any quote
                        // inside it, so my"tab becomes "my""tab". An existing table with the same
                        // name is dropped, so importing again under a name replaces the earlier
                        // data.
                        dropCmd.CommandText = $"DROP TABLE IF EXISTS {QuoteIdentifier(tableName)}";
                        dropCmd.ExecuteNonQuery();
                    }

                    // SelectedType goes into the DDL exactly as written, so it must be a DuckDB
                    // type such as those DetectColumnType returns. The statement declares no key
                    // constraint, even when a column is flagged IsPrimaryKey.
                    var colDefs = includedCols.Select(c => $"{QuoteIdentifier(c.DbColumnName)} {c.SelectedType}");
                    var createSql = $"CREATE TABLE {QuoteIdentifier(tableName)} ({string.Join(", ", colDefs)})";

                    using (var createCmd = conn.CreateCommand())
                    {
                        createCmd.CommandText = createSql;
                        createCmd.ExecuteNonQuery();
                    }

                    // ── ADATOK IMPORTÁLÁSA ────────────────────────────────
                    int rowsImported = InsertExcelData(conn, filePath, tableName,
                                                       includedCols, sheetIndex, headerRow, progress);

                    // ── Korábbi metaadat-rekordok törlése (import_files + import_file_columns)
                    using (var delCmd = conn.CreateCommand())
                    {
                        // Column metadata is removed first because its rows are found through the
                        // import_files ids for this table name; deleting the import_files rows
                        // first would leave nothing for the subquery to match.
                        delCmd.CommandText = @"
                        DELETE FROM import_file_columns
                        WHERE import_id IN (SELECT id FROM import_files WHERE tabla_nev = ?)";
                        delCmd.Parameters.Add(new DuckDBParameter(tableName));
                        delCmd.ExecuteNonQuery();
                        // The command is reused, so its parameters are cleared before the second
                        // statement binds its own value.
                        delCmd.Parameters.Clear();
                        delCmd.CommandText = "DELETE FROM import_files WHERE tabla_nev = ?";
                        delCmd.Parameters.Add(new DuckDBParameter(tableName));
                        delCmd.ExecuteNonQuery();
                    }

                    // ── Metaadat: import_files ────────────────────────────
                    var pkCol = includedCols.FirstOrDefault(c => c.IsPrimaryKey)?.DbColumnName;

                    long importId;
                    // Only the name of the first column flagged as primary key is stored as
                    // pk_oszlop, or NULL when none is flagged; RETURNING id hands back the new
                    // row's key through ExecuteScalar.
                    using (var metaCmd = conn.CreateCommand())
                    {
                        metaCmd.CommandText = @"
                        INSERT INTO import_files (fajlnev, tabla_nev, leiras, pk_oszlop, sorok_szama)
                        VALUES (?, ?, ?, ?, ?)
                        RETURNING id";
                        // Parameters are positional and must follow the column order of the
                        // INSERT. Only the file name, not the full path, is stored, and a null
                        // description becomes SQL NULL.
                        metaCmd.Parameters.Add(new DuckDBParameter(Path.GetFileName(filePath)));
                        metaCmd.Parameters.Add(new DuckDBParameter(tableName));
                        metaCmd.Parameters.Add(new DuckDBParameter(description ?? (object)DBNull.Value));
                        metaCmd.Parameters.Add(new DuckDBParameter(pkCol ?? (object)DBNull.Value));
                        metaCmd.Parameters.Add(new DuckDBParameter(rowsImported));
                        // Convert.ToInt64 accepts whatever integer type the driver returns for id,
                        // and this value links each column row below to this import.
                        importId = Convert.ToInt64(metaCmd.ExecuteScalar());
                    }

                    // ── Metaadat: import_file_columns ─────────────────────
                    for (int i = 0; i < includedCols.Count; i++)
                    {
                        var col = includedCols[i];
                        using var colCmd = conn.CreateCommand();
                        colCmd.CommandText = @"
                        INSERT INTO import_file_columns
                            (import_id, oszlop_sorszam, excel_oszlop_nev, db_oszlop_nev, adattipus, is_pk)
                        VALUES (?, ?, ?, ?, ?, ?)";
                        colCmd.Parameters.Add(new DuckDBParameter(importId));
                        // The sequence number is the zero-based position among the included
                        // columns, which is the order in which GetImportedColumnsAsync and
                        // GetQueryFieldsForTableAsync read the columns back.
                        colCmd.Parameters.Add(new DuckDBParameter(i));
                        colCmd.Parameters.Add(new DuckDBParameter(col.ExcelColumnName));
                        colCmd.Parameters.Add(new DuckDBParameter(col.DbColumnName));
                        colCmd.Parameters.Add(new DuckDBParameter(col.SelectedType));
                        colCmd.Parameters.Add(new DuckDBParameter(col.IsPrimaryKey));
                        colCmd.ExecuteNonQuery();
                    }

                    // The message uses the count that InsertExcelData returns, which leaves out
                    // blank sheet rows.
                    return (true, $"Importálás kész. {rowsImported} sor betöltve.", rowsImported);
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, and the row count is reported as 0 even
                // if some statements already ran.
                return (false, "Hiba az importálás során:\n" + ex.Message, 0);
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  Segéd: Excel adatok beszúrása egy tranzakcióban (500 soronként jelzés)
        // ══════════════════════════════════════════════════════════════════
        private static int InsertExcelData(
            DuckDBConnection conn,
            string           filePath,
            string           tableName,
            List<ImportColumnConfig> columns,
            int              sheetIndex,
            int              headerRow,
            IProgress<int>?  progress)
        {
            // The workbook is opened again here, separately from ReadExcelPreview, and every data
            // row of the sheet is read, not only the preview window.
            using var wb = new XLWorkbook(filePath);
            var ws       = wb.Worksheets.ElementAt(sheetIndex);

            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
            int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;

            // Fejlécpozíciók: Excel oszlopnév → oszlop index (1-alapú)
            var colIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Cells are matched by header text, not by position: the map goes from the trimmed
            // header to its 1-based column number and ignores case.
            for (int c = 1; c <= lastCol; c++)
            {
                var hdr = ws.Cell(headerRow, c).GetString().Trim();
                // Blank headers are skipped, and a repeated header keeps its first column, so a
                // second column with the same header is never read through this map.
                if (!string.IsNullOrWhiteSpace(hdr) && !colIndex.ContainsKey(hdr))
                    colIndex[hdr] = c;
            }

            // INSERT SQL előkészítése
            string placeholders = string.Join(", ", columns.Select(_ => "?"));
            // The column list and the placeholders come from the same list in the same order,
            // which is also the order in which parameters are added for each row.
            string colList      = string.Join(", ", columns.Select(c => QuoteIdentifier(c.DbColumnName)));
            string sql          = $"INSERT INTO {QuoteIdentifier(tableName)} ({colList}) VALUES ({placeholders})";

            int imported = 0;
            // Progress is reported after every 500 imported rows and once more at the end.
            const int progressInterval = 500;

            // All rows are inserted under one transaction, so a failure on any row leaves none of
            // the rows in the table.
            using var tx = conn.BeginTransaction();
            try
            {
                // The loop runs up to the last used row. When the sheet has no used cells, lastRow
                // is 0, the body never runs and the count is 0.
                for (int r = headerRow + 1; r <= lastRow; r++)
                {
                    // Teljesen üres sort kihagyjuk
                    if (Enumerable.Range(1, lastCol).All(c =>
                        string.IsNullOrWhiteSpace(ws.Cell(r, c).GetString()))) continue;

                    // A new command is built for each row with the transaction attached, and it is
                    // disposed at the end of that iteration.
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText  = sql;
                    cmd.Transaction  = tx;

                    foreach (var col in columns)
                    {
                        // A configured Excel column name missing from the header map yields index
                        // -1, so that field is read as empty and stored as NULL by ConvertValue.
                        int cIdx   = colIndex.TryGetValue(col.ExcelColumnName, out int ci) ? ci : -1;
                        string raw = cIdx > 0 ? ws.Cell(r, cIdx).GetString().Trim() : string.Empty;

                        cmd.Parameters.Add(new DuckDBParameter(ConvertValue(raw, col.SelectedType)));
                    }

                    cmd.ExecuteNonQuery();
                    imported++;

                    // With 1234 rows this reports 500 and 1000 inside the loop and 1234 after it;
                    // with exactly 1000 rows, 1000 is reported twice.
                    if (imported % progressInterval == 0 && progress != null)
                        progress.Report(imported);
                }

                tx.Commit();
            }
            catch
            {
                // The rollback undoes the rows inserted so far, and rethrowing lets
                // CreateAndImportAsync turn the error into its failure result.
                tx.Rollback();
                throw;
            }

            if (progress != null) progress.Report(imported);
            return imported;
        }

        // ══════════════════════════════════════════════════════════════════
        //  Segéd: string érték → natív C# típus az adott SQL-típus alapján
        // ══════════════════════════════════════════════════════════════════
        private static object ConvertValue(string raw, string sqlType)
        {
            // Empty or blank cells become NULL for every type, VARCHAR included.
            if (string.IsNullOrWhiteSpace(raw))
                return DBNull.Value;

            try
            {
                // INTEGER and BIGINT both parse to long using the current culture. Text that is
                // not an integer, or is out of range, throws and falls through to the raw string.
                if (sqlType.StartsWith("INTEGER", StringComparison.OrdinalIgnoreCase) ||
                    sqlType.StartsWith("BIGINT", StringComparison.OrdinalIgnoreCase))
                    return long.Parse(raw);

                // The comma is swapped for a dot before parsing with the invariant culture, so
                // "12,5" gives 12.5m.
                if (sqlType.StartsWith("DECIMAL", StringComparison.OrdinalIgnoreCase))
                    return decimal.Parse(raw.Replace(',', '.'), CultureInfo.InvariantCulture);

                // The exact formats are tried first, and DateTime.TryParse then tries the current
                // culture. A value that neither accepts is stored as NULL, not as text.
                if (sqlType == "DATE" || sqlType == "TIMESTAMP")
                {
                    string[] fmts = { "yyyy-MM-dd","yyyy.MM.dd","dd.MM.yyyy",
                                       "yyyy/MM/dd","dd/MM/yyyy","MM/dd/yyyy" };
                    if (DateTime.TryParseExact(raw, fmts,
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                        return dt;
                    if (DateTime.TryParse(raw, out dt))
                        return dt;
                    return DBNull.Value;
                }

                // Only true, igen, yes and 1 give true, ignoring case; every other non-blank text,
                // including words that are not recognised, gives false.
                if (sqlType == "BOOLEAN")
                {
                    var lower = raw.ToLowerInvariant();
                    return lower is "true" or "igen" or "yes" or "1";
                }
            }
            catch { /* típuskonvertálási hiba → szövegként tároljuk */ }

            // Fallback: nyers szöveg (vagy INTEGER/DECIMAL hiba esetén)
            return raw;
        }

        // ══════════════════════════════════════════════════════════════════
        //  6. IMPORT MENEDZSMENT
        // ══════════════════════════════════════════════════════════════════
        public async Task<List<ImportedFileInfo>> GetImportedFilesAsync(string connectionString)
        {
            var result = new List<ImportedFileInfo>();
            try
            {
                // Reads through a read-only connection. Null text columns become empty strings, a
                // null row count becomes 0 and a null timestamp becomes DateTime.MinValue, while
                // PkOszlop stays null.
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString);
                using var cmd  = conn.CreateCommand();
                cmd.CommandText = @"
                SELECT id, fajlnev, tabla_nev, leiras, pk_oszlop, sorok_szama, letrehozas
                FROM import_files
                ORDER BY letrehozas DESC";
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    result.Add(new ImportedFileInfo
                    {
                        Id          = reader.GetInt32(0),
                        FajlNev     = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        TablaNev    = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        Leiras      = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        PkOszlop    = reader.IsDBNull(4) ? null : reader.GetString(4),
                        SorokSzama  = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        Letrehozas  = reader.IsDBNull(6) ? DateTime.MinValue : reader.GetDateTime(6)
                    });
            }
            catch { /* nincs import_files tábla ha nincs import */ }
            // If the query fails, the rows read before the failure are returned; a failure before
            // the first row yields an empty list.
            return result;
        }

        /// <summary>
        /// Drops the data table first, then deletes the column metadata, then the import_files row,
        /// reusing one command and clearing its parameters between statements. Any exception
        /// returns false, and the steps already completed stay in effect.
        /// </summary>
        public async Task<bool> DeleteImportedFileAsync(int fileId, string tableName, string connectionString)
        {
            try
            {
                using var conn = DatabaseConnectionHelper.CreateConnection(connectionString);
                using var cmd  = conn.CreateCommand();
                cmd.CommandText = $"DROP TABLE IF EXISTS {QuoteIdentifier(tableName)}";
                await cmd.ExecuteNonQueryAsync();
                cmd.Parameters.Clear();
                cmd.CommandText = "DELETE FROM import_file_columns WHERE import_id = ?";
                cmd.Parameters.Add(new DuckDBParameter(fileId));
                await cmd.ExecuteNonQueryAsync();
                cmd.Parameters.Clear();
                cmd.CommandText = "DELETE FROM import_files WHERE id = ?";
                cmd.Parameters.Add(new DuckDBParameter(fileId));
                await cmd.ExecuteNonQueryAsync();
                return true;
            }
            catch { return false; }
        }

        public async Task<List<ImportedColumnInfo>> GetImportedColumnsAsync(
            int importId, string connectionString)
        {
            // Rows come back in oszlop_sorszam order, and a null is_pk counts as false. Errors are
            // swallowed and the rows read so far are returned.
            var result = new List<ImportedColumnInfo>();
            try
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString);
                using var cmd  = conn.CreateCommand();
                cmd.CommandText = @"
                SELECT oszlop_sorszam, excel_oszlop_nev, db_oszlop_nev, adattipus, is_pk
                FROM import_file_columns
                WHERE import_id = ?
                ORDER BY oszlop_sorszam";
                cmd.Parameters.Add(new DuckDBParameter(importId));
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    result.Add(new ImportedColumnInfo
                    {
                        Sorszam       = reader.GetInt32(0),
                        ExcelOszlopNev = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        DbOszlopNev   = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        Adattipus     = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        IsPk          = !reader.IsDBNull(4) && reader.GetBoolean(4)
                    });
            }
            catch { }
            return result;
        }

        public async Task<DataTable> GetTablePreviewAsync(
            string tableName, int limit, string connectionString)
        {
            // The DataTable's columns are named after the result set, in the same order. limit is
            // an int written straight into the SQL, and on any error the table is returned as
            // filled so far, possibly with no columns.
            var dt = new DataTable();
            try
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString);
                using var cmd  = conn.CreateCommand();
                cmd.CommandText = $"SELECT * FROM {QuoteIdentifier(tableName)} LIMIT {limit}";
                using var reader = await cmd.ExecuteReaderAsync();
                for (int i = 0; i < reader.FieldCount; i++)
                    dt.Columns.Add(reader.GetName(i));
                while (await reader.ReadAsync())
                {
                    var row = dt.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                    dt.Rows.Add(row);
                }
            }
            catch { }
            return dt;
        }

        /// <summary>
        /// Returns true whenever the UPDATE runs without an exception, including when no row has
        /// the given id.
        /// </summary>
        public async Task<bool> UpdateDescriptionAsync(int fileId, string newDescription, string connectionString)
        {
            try
            {
                using var conn = DatabaseConnectionHelper.CreateConnection(connectionString);
                using var cmd  = conn.CreateCommand();
                cmd.CommandText = "UPDATE import_files SET leiras = ? WHERE id = ?";
                cmd.Parameters.Add(new DuckDBParameter(newDescription));
                cmd.Parameters.Add(new DuckDBParameter(fileId));
                await cmd.ExecuteNonQueryAsync();
                return true;
            }
            catch { return false; }
        }

        // ══════════════════════════════════════════════════════════════════
        //  7. QUERY-BUILDER ILLESZTÉS – importált tábla mezőlistája
        // ══════════════════════════════════════════════════════════════════
        /// <summary>
        /// Visszaadja az importált tábla oszlopait QueryField formátumban,
        /// hogy a lekérdezés-építőben kereshető/választható legyen.
        /// A DisplayName prefix "📋 " jelzi az import-forrást.
        /// </summary>
        public async Task<List<QueryField>> GetQueryFieldsForTableAsync(
            int importId, string tableName, string connectionString)
        {
            // The field list comes from the stored column metadata, not from the live table
            // schema, so it reflects the types chosen at import time. Each field's display name is
            // the Excel header behind the marker prefix, and the table name passed in is used as
            // given.
            var result = new List<QueryField>();
            try
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString);
                using var cmd  = conn.CreateCommand();
                cmd.CommandText = @"
                SELECT db_oszlop_nev, adattipus, excel_oszlop_nev
                FROM import_file_columns
                WHERE import_id = ?
                ORDER BY oszlop_sorszam";
                cmd.Parameters.Add(new DuckDBParameter(importId));
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string dbCol    = reader.GetString(0);
                    string sqlType  = reader.GetString(1);
                    string excelNev = reader.GetString(2);

                    result.Add(new QueryField
                    {
                        TableName     = tableName,
                        ColumnName    = dbCol,
                        DisplayName   = $"📋 {excelNev}",   // emoji-prefix = import-azonosítás
                        ExcelFieldName= excelNev,
                        DataType      = MapSqlTypeToFieldDataType(sqlType)
                    });
                }
            }
            catch { }
            return result;
        }

        private static FieldDataType MapSqlTypeToFieldDataType(string sqlType)
        {
            // Upper-casing lets lower-case type names match. The prefix checks catch parameterised
            // types such as DECIMAL(18,2), while DATE and TIMESTAMP must match exactly.
            var s = sqlType.ToUpperInvariant();
            if (s.StartsWith("INTEGER"))   return FieldDataType.Integer;
            if (s.StartsWith("BIGINT"))    return FieldDataType.Integer;
            if (s.StartsWith("DECIMAL"))   return FieldDataType.Decimal;
            return s switch
            {
                "DATE"      => FieldDataType.Date,
                "TIMESTAMP" => FieldDataType.Timestamp,
                _           => FieldDataType.String   // VARCHAR, BOOLEAN, stb.
            };
        }
    }
}
