/*
 * Saves query result snapshots into a DuckDB database and reads them back. SaveQueryResult writes
 * or overwrites a header row in saved_query_results, keyed by name plus data source. It then
 * stores row data in a per-source table. For AuditXML, NAVHeader and NAVFull it re-selects full
 * rows from a view, using the distinct ids found in the given DataTable. For any other source it
 * stores each row as JSON, plus a column-schema JSON row at row_index -1. The load and column-name
 * methods first read data_source from the header to pick the matching table, and the JSON path
 * rebuilds typed columns from that schema row. The other public methods list, inspect, edit or
 * delete header rows, and each public method opens its own connection from the database path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

/// <summary>
/// Service a kérdezések mentésére és újrahívására
/// </summary>
public class SavedQueryResultService
{
    /// <summary>
    /// Mentett lekérdezés mentése
    /// </summary>
    public long SaveQueryResult(string databasePath, string name, string description, 
        DataSourceType dataSource, string querySql, string? queryConditionsJson, DataTable resultData,
        string? valueColumnName = null, string? groupByColumnName = null, string? tags = null)
    {
        // A read-write connection is needed because this method deletes, updates and inserts. The
        // transaction is committed only after the header and data steps have all returned without
        // throwing.
        using var connection = DatabaseConnectionHelper.CreateConnection(databasePath);
        using var transaction = connection.BeginTransaction();

        try
        {
            // Ellenőrizzük, hogy létezik-e már ilyen nevű lekérdezés
            var existingQueryId = GetQueryResultIdByName(connection, name, dataSource);

            // Overwrite path: the old data rows are removed first, so the inserts below don't add
            // a second copy under the same query_result_id.
            if (existingQueryId.HasValue)
            {
                // Frissítés - töröljük a régi adatokat
                DeleteQueryResultData(connection, existingQueryId.Value, dataSource, transaction);
            }

            // On overwrite the existing id is kept, so anything that stored this id still points
            // to the refreshed record. On first save the id comes from the database.
            long queryResultId;

            // This is the same test as above, split in two so the data delete runs before the
            // header update.
            if (existingQueryId.HasValue)
            {
                // Meglévő rekord frissítése
                queryResultId = UpdateQueryResultHeader(connection, existingQueryId.Value, name, description, 
                    dataSource, querySql, queryConditionsJson, resultData, valueColumnName, groupByColumnName, tags, transaction);
            }
            else
            {
                // Új rekord létrehozása
                queryResultId = InsertQueryResultHeader(connection, name, description, 
                    dataSource, querySql, queryConditionsJson, resultData, valueColumnName, groupByColumnName, tags);
            }

            // Eredmény adatok mentése a típus alapján
            if (dataSource == DataSourceType.AuditXML)
            {
                // Throws InvalidOperationException when resultData has no bizid column. The catch
                // below then rolls back and rethrows.
                InsertAuditXmlData(connection, queryResultId, resultData);
            }
            else if (dataSource == DataSourceType.NAVHeader)
            {
                // NAVHeader needs an id column in resultData. Its values select rows from
                // v_nav_invoice_head.
                InsertNavHeaderData(connection, queryResultId, resultData);
            }
            else if (dataSource == DataSourceType.NAVFull)
            {
                // NAVFull needs a line_id or an id column. Its values are matched against line_id
                // in v_nav_invoice_teljes.
                InsertNavFullData(connection, queryResultId, resultData);
            }
            else  // ImportedTable és bármely más típus - genericus JSON mentés
            {
                // Every data source not handled above stores the DataTable itself as JSON rows,
                // instead of re-reading a view.
                InsertGenericData(connection, queryResultId, resultData);
            }

            // Commit happens only after the header write and the data copy both succeeded.
            transaction.Commit();
            return queryResultId;
        }
        catch
        {
            // Any exception from the lookup, the delete, the header write or the data copy ends up
            // here.
            transaction.Rollback();
            // A bare throw rethrows the original exception with its stack trace, so the caller
            // sees the real cause after the rollback.
            throw;
        }
    }

    /// <summary>
    /// Returns the id of the first header whose name and data_source match, or null when there is
    /// none. data_source is compared as the enum name text that ToString produces, such as
    /// "NAVFull".
    /// </summary>
    private long? GetQueryResultIdByName(DuckDBConnection connection, string name, DataSourceType dataSource)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT id FROM saved_query_results 
            WHERE name = ? AND data_source = ?
            LIMIT 1";
        cmd.Parameters.Add(new DuckDBParameter { Value = name });
        cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.ToString() });

        var result = cmd.ExecuteScalar();
        // ExecuteScalar yields null when no row matches. The unboxing cast requires the id to come
        // back as a boxed long.
        return result != null ? (long)result : null;
    }

    /// <summary>
    /// Removes every stored data row for the id from the table chosen by data source. The header
    /// row in saved_query_results is left in place for the update that follows.
    /// </summary>
    private void DeleteQueryResultData(DuckDBConnection connection, long queryResultId, DataSourceType dataSource, DuckDBTransaction transaction)
    {
        // The table name comes from fixed string literals, because a table name cannot be a ?
        // parameter and must be interpolated into the SQL.
        var tableName = dataSource switch
        {
            DataSourceType.AuditXML => "saved_query_auditxml_data",
            DataSourceType.NAVHeader => "saved_query_nav_header_data",
            DataSourceType.NAVFull => "saved_query_nav_full_data",
            DataSourceType.ImportedTable => "saved_query_generic_data",
            _ => "saved_query_auditxml_data"
        };

        // The command is bound to the caller's transaction, so a later failure in SaveQueryResult
        // rolls this delete back.
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"DELETE FROM {tableName} WHERE query_result_id = ?";
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Rewrites the header of an existing record and returns the same id it was given. name,
    /// data_source, is_favorite and linked_mus_sample_id are not in the SET list and keep their
    /// stored values.
    /// </summary>
    private long UpdateQueryResultHeader(DuckDBConnection connection, long queryResultId,
        string name, string description, DataSourceType dataSource, string querySql, 
        string? queryConditionsJson, DataTable resultData, string? valueColumnName, 
        string? groupByColumnName, string? tags, DuckDBTransaction transaction)
    {
        using var cmd = connection.CreateCommand();

        // Összesítés számítása
        decimal? totalValue = null;
        // total_value is only computed when a value column is named and exists in resultData.
        // Otherwise NULL is stored.
        if (!string.IsNullOrEmpty(valueColumnName) && resultData.Columns.Contains(valueColumnName))
        {
            // DBNull cells are skipped and the rest are summed as decimals. Example: 10, DBNull,
            // 2.5 gives 12.5. A text cell that Convert.ToDecimal cannot parse throws and aborts
            // the whole save.
            totalValue = resultData.AsEnumerable()
                .Where(row => row[valueColumnName] != DBNull.Value)
                .Sum(row => Convert.ToDecimal(row[valueColumnName]));
        }

        cmd.Transaction = transaction;
        // The ? placeholders are positional, so the Parameters.Add calls below must stay in the
        // same order as the SET list, with the id last.
        cmd.CommandText = @"
            UPDATE saved_query_results 
            SET 
                description = ?,
                created_at = ?,
                query_sql = ?,
                query_conditions = ?,
                row_count = ?,
                column_count = ?,
                value_column_name = ?,
                group_by_column_name = ?,
                total_value = ?,
                tags = ?
            WHERE id = ?";

        // A null description is stored as an empty string, while the other optional values become
        // SQL NULL through DBNull.Value.
        cmd.Parameters.Add(new DuckDBParameter { Value = description ?? "" });
        // created_at is reset to local time on every overwrite. ListSavedQueryResults sorts by it,
        // so an overwritten record moves to the top.
        cmd.Parameters.Add(new DuckDBParameter { Value = DateTime.Now });
        cmd.Parameters.Add(new DuckDBParameter { Value = querySql });
        cmd.Parameters.Add(new DuckDBParameter { Value = queryConditionsJson ?? (object)DBNull.Value });
        // row_count is the DataTable's row count, not the number of rows later copied from a view.
        // For view-based sources the two can differ, because rows are re-selected by id.
        cmd.Parameters.Add(new DuckDBParameter { Value = resultData.Rows.Count });
        cmd.Parameters.Add(new DuckDBParameter { Value = resultData.Columns.Count });
        cmd.Parameters.Add(new DuckDBParameter { Value = valueColumnName ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = groupByColumnName ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = totalValue ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = tags ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        
        cmd.ExecuteNonQuery();
        // The id is returned unchanged so both branches in SaveQueryResult yield an id the same
        // way.
        return queryResultId;
    }

    /// <summary>
    /// Inserts a new header row and returns its generated id. total_value is computed exactly as in
    /// UpdateQueryResultHeader. Columns not listed, such as is_favorite and linked_mus_sample_id,
    /// get their table defaults.
    /// </summary>
    private long InsertQueryResultHeader(DuckDBConnection connection, string name, 
        string description, DataSourceType dataSource, string querySql, string? queryConditionsJson,
        DataTable resultData, string? valueColumnName, string? groupByColumnName, string? tags)
    {
        using var cmd = connection.CreateCommand();
        
        // Összesítés számítása
        decimal? totalValue = null;
        if (!string.IsNullOrEmpty(valueColumnName) && resultData.Columns.Contains(valueColumnName))
        {
            totalValue = resultData.AsEnumerable()
                .Where(row => row[valueColumnName] != DBNull.Value)
                .Sum(row => Convert.ToDecimal(row[valueColumnName]));
        }

        // RETURNING id makes the INSERT produce the new key as a single value, which ExecuteScalar
        // reads below.
        cmd.CommandText = @"
            INSERT INTO saved_query_results 
            (name, description, created_at, data_source, query_sql, query_conditions, 
             row_count, column_count, value_column_name, group_by_column_name, total_value, tags)
            VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
            RETURNING id";

        // Parameter order must follow the column list: name first, then description, created_at,
        // data_source and so on.
        cmd.Parameters.Add(new DuckDBParameter { Value = name });
        cmd.Parameters.Add(new DuckDBParameter { Value = description ?? "" });
        cmd.Parameters.Add(new DuckDBParameter { Value = DateTime.Now });
        cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.ToString() });
        cmd.Parameters.Add(new DuckDBParameter { Value = querySql });
        cmd.Parameters.Add(new DuckDBParameter { Value = queryConditionsJson ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = resultData.Rows.Count });
        cmd.Parameters.Add(new DuckDBParameter { Value = resultData.Columns.Count });
        cmd.Parameters.Add(new DuckDBParameter { Value = valueColumnName ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = groupByColumnName ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = totalValue ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = tags ?? (object)DBNull.Value });

        // The null-forgiving operator relies on RETURNING always yielding one row for a successful
        // single-row INSERT.
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Copies no DataTable cells. It collects the distinct non-null bizid values and re-reads every
    /// row of v_auditxml_teljes with those ids. Every view row of a listed bizid is stored,
    /// including rows the original query did not return, and the other DataTable columns are
    /// ignored. Example: bizid values 7, 7, 12 become IN (7,12).
    /// </summary>
    private void InsertAuditXmlData(DuckDBConnection connection, long queryResultId, DataTable data)
    {
        // Ellenőrizzük, hogy létezik-e a 'bizid' oszlop az adatforrásban
        var bizIdColumn = "bizid";
        // The error message lists all available column names, to show what the incoming table held
        // instead.
        if (!data.Columns.Contains(bizIdColumn))
        {
            // Thrown inside SaveQueryResult's try, so the header written just before is rolled
            // back.
            throw new InvalidOperationException($"A DataTable nem tartalmazza a(z) '{bizIdColumn}' oszlopot! " +
                $"Elérhető oszlopok: {string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName))}");
        }

        // Kinyerjük az egyedi bizid értékeket
        var bizIds = data.AsEnumerable()
            .Where(row => row[bizIdColumn] != DBNull.Value)
            .Select(row => Convert.ToInt64(row[bizIdColumn]))
            .Distinct()
            .ToList();

        // With no usable bizid nothing is inserted. The header still records the DataTable's row
        // and column counts.
        if (bizIds.Count == 0)
            return; // Nincs mit menteni

        // Végigmegyünk az eredeti lekérdezési adatokon és másoljuk a v_auditxml_teljes-ből
        using var cmd = connection.CreateCommand();
        
        // Dinamikusan összeállítjuk a WHERE IN záradékot a konkrét bizid-ekkel
        cmd.CommandText = @"
            INSERT INTO saved_query_auditxml_data 
            (query_result_id, row_index,
             bizid, bizszam, biz_datum, megrsz,
             naplo_kod, naplo_nev, idoszak_kod, idoszak_nev, tetid, origazon,
             szoveg, egyeb1, egyeb2, egyeb3, tartozik, kovetel, tszamla, kszamla, osszeg, devosszeg, devnem,
             afaalap, afakulcs, sztdatum, puazo, teljdatum, fizhatarido, rogzitve,
             afaev, afahonap, tszamla_nev, tszamla_tkod, tszamla_itkod, tszamla_inev,
             kszamla_nev, kszamla_tkod, kszamla_itkod, kszamla_inev,
             partner_kod, partner_nev, partner_adoszam, partner_euadoszam,
             kapcsolt_partner, partner_email, rogzito_kod, rogzito_nev)
            SELECT 
                ? AS query_result_id,
                ROW_NUMBER() OVER (ORDER BY biz_datum DESC, bizszam DESC) - 1 AS row_index,
                v.bizid, v.bizszam, v.biz_datum, v.megrsz,
                v.naplo_kod, v.naplo_nev, v.idoszak_kod, v.idoszak_nev, v.tetid, v.origazon,
                v.szoveg, v.egyeb1, v.egyeb2, v.egyeb3, v.tartozik, v.kovetel, v.tszamla, v.kszamla, v.osszeg, v.devosszeg, v.devnem,
                v.afaalap, v.afakulcs, v.sztdatum, v.puazo, v.teljdatum, v.fizhatarido, v.rogzitve,
                v.afaev, v.afahonap, v.tszamla_nev, v.tszamla_tkod, v.tszamla_itkod, v.tszamla_inev,
                v.kszamla_nev, v.kszamla_tkod, v.kszamla_itkod, v.kszamla_inev,
                v.partner_kod, v.partner_nev, v.partner_adoszam, v.partner_euadoszam,
                v.kapcsolt_partner, v.partner_email, v.rogzito_kod, v.rogzito_nev
            FROM v_auditxml_teljes v
            WHERE v.bizid IN (" + string.Join(",", bizIds) + ")";
        
        // This is the only bound parameter. The bizid list is inlined as comma-joined long values.
        // row_index is ROW_NUMBER over biz_datum DESC, bizszam DESC minus one, so it starts at 0,
        // and LoadQueryResult orders by it.
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same re-select approach as the AuditXML copy, against v_nav_invoice_teljes. line_id is used
    /// when the DataTable has it, else id. Either way the values are matched against v.line_id in
    /// the view.
    /// </summary>
    private void InsertNavFullData(DuckDBConnection connection, long queryResultId, DataTable data)
    {
        // Előbb meghatározzuk az ID oszlop nevét (lehet line_id, vagy id ha _line nélküli)
        var idColumnName = data.Columns.Contains("line_id") ? "line_id" : "id";
        // This check can only fail when neither line_id nor id exists, since line_id is chosen
        // only when present.
        if (!data.Columns.Contains(idColumnName))
        {
            // The message names id, the fallback column, because that is the name in use whenever
            // this branch is reached.
            throw new InvalidOperationException($"A DataTable nem tartalmazza a(z) '{idColumnName}' oszlopot! " +
                $"Elérhető oszlopok: {string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName))}");
        }

        // Kinyerjük az egyedi line_id vagy id értékeket
        var lineIds = data.AsEnumerable()
            .Where(row => row[idColumnName] != DBNull.Value)
            .Select(row => Convert.ToInt64(row[idColumnName]))
            .Distinct()
            .ToList();

        // An empty id list would produce an invalid IN (), so the method returns before building
        // the SQL.
        if (lineIds.Count == 0)
            return; // Nincs mit menteni

        // Végigmegyünk az eredeti lekérdezési adatokon és másoljuk a v_nav_invoice_teljes-ből
        using var cmd = connection.CreateCommand();
        
        // nav_invoice_id is renamed to invoice_id. row_index orders newest issue_date first, then
        // invoice_number descending, then line_number ascending within an invoice, starting at 0.
        cmd.CommandText = @"
            INSERT INTO saved_query_nav_full_data 
            (query_result_id, row_index, 
             invoice_id, invoice_number, invoice_direction,
             issue_date, delivery_date, payment_date, payment_method, 
             original_invoice_number, modification_index,
             supplier_name, supplier_tax_number, supplier_city, supplier_postal_code, supplier_country_code,
             customer_name, customer_tax_number, customer_city, customer_postal_code, customer_country_code,
             customer_vat_status, invoice_operation, invoice_category, invoice_appearance, source,
             invoice_net_amount_huf, invoice_vat_amount_huf, invoice_gross_amount_huf,
             currency_code, exchange_rate, invoice_net_amount, invoice_vat_amount, invoice_gross_amount,
             line_id, line_number, line_description, quantity, unit_of_measure, unit_price_huf,
             line_net_amount_huf, line_vat_amount_huf, line_gross_amount_huf,
             vat_rate, vat_percentage, vat_exemption,
             transaction_id, batch_index)
            SELECT 
                ? AS query_result_id,
                ROW_NUMBER() OVER (ORDER BY issue_date DESC, invoice_number DESC, line_number ASC) - 1 AS row_index,
                v.nav_invoice_id AS invoice_id, v.invoice_number, v.invoice_direction,
                v.issue_date, v.delivery_date, v.payment_date, v.payment_method,
                v.original_invoice_number, v.modification_index,
                v.supplier_name, v.supplier_tax_number, v.supplier_city, v.supplier_postal_code, v.supplier_country_code,
                v.customer_name, v.customer_tax_number, v.customer_city, v.customer_postal_code, v.customer_country_code,
                v.customer_vat_status, v.invoice_operation, v.invoice_category, v.invoice_appearance, v.source,
                v.invoice_net_amount_huf, v.invoice_vat_amount_huf, v.invoice_gross_amount_huf,
                v.currency_code, v.exchange_rate, v.invoice_net_amount, v.invoice_vat_amount, v.invoice_gross_amount,
                v.line_id, v.line_number, v.line_description, v.quantity, v.unit_of_measure, v.unit_price_huf,
                v.line_net_amount_huf, v.line_vat_amount_huf, v.line_gross_amount_huf,
                v.vat_rate, v.vat_percentage, v.vat_exemption,
                v.transaction_id, v.batch_index
            FROM v_nav_invoice_teljes v
            WHERE v.line_id IN (" + string.Join(",", lineIds) + ")";
        
        // queryResultId fills the single ? in the SELECT list. The line ids were already inlined
        // above.
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Re-selects invoice header rows from v_nav_invoice_head, using the distinct non-null values
    /// of the DataTable's id column. v.id is stored as invoice_id, and row_index follows issue_date
    /// DESC, invoice_number DESC, starting at 0.
    /// </summary>
    private void InsertNavHeaderData(DuckDBConnection connection, long queryResultId, DataTable data)
    {
        // Az 'id' oszlopot használjuk a szűréshez ami a v_nav_invoice_head-ban van
        
        var idColumnName = "id";
        // Unlike the NAVFull copy there is no line_id fallback here; only a column named id is
        // accepted.
        if (!data.Columns.Contains(idColumnName))
        {
            throw new InvalidOperationException($"A DataTable nem tartalmazza a(z) '{idColumnName}' oszlopot! " +
                $"Elérhető oszlopok: {string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName))}");
        }

        // Convert.ToInt64 throws on a value that is not a number, which aborts and rolls back the
        // whole save.
        var invoiceIds = data.AsEnumerable()
            .Where(row => row[idColumnName] != DBNull.Value)
            .Select(row => Convert.ToInt64(row[idColumnName]))
            .Distinct()
            .ToList();

        // Returning early avoids building an IN () with no values.
        if (invoiceIds.Count == 0)
            return; // Nincs mit menteni

        // Végigmegyünk az eredeti lekérdezési adatokon és másoljuk a v_nav_invoice_head-ból
        using var cmd = connection.CreateCommand();
        
        // The column list matches the NAVFull copy minus the line-level columns.
        cmd.CommandText = @"
            INSERT INTO saved_query_nav_header_data 
            (query_result_id, row_index, 
             invoice_id, invoice_number, invoice_direction,
             issue_date, delivery_date, payment_date, payment_method, 
             original_invoice_number, modification_index,
             supplier_name, supplier_tax_number, supplier_city, supplier_postal_code, supplier_country_code,
             customer_name, customer_tax_number, customer_city, customer_postal_code, customer_country_code,
             customer_vat_status, invoice_operation, invoice_category, invoice_appearance, source,
             invoice_net_amount_huf, invoice_vat_amount_huf, invoice_gross_amount_huf,
             currency_code, exchange_rate, invoice_net_amount, invoice_vat_amount, invoice_gross_amount,
             transaction_id, batch_index)
            SELECT 
                ? AS query_result_id,
                ROW_NUMBER() OVER (ORDER BY issue_date DESC, invoice_number DESC) - 1 AS row_index,
                v.id AS invoice_id, v.invoice_number, v.invoice_direction,
                v.issue_date, v.delivery_date, v.payment_date, v.payment_method,
                v.original_invoice_number, v.modification_index,
                v.supplier_name, v.supplier_tax_number, v.supplier_city, v.supplier_postal_code, v.supplier_country_code,
                v.customer_name, v.customer_tax_number, v.customer_city, v.customer_postal_code, v.customer_country_code,
                v.customer_vat_status, v.invoice_operation, v.invoice_category, v.invoice_appearance, v.source,
                v.invoice_net_amount_huf, v.invoice_vat_amount_huf, v.invoice_gross_amount_huf,
                v.currency_code, v.exchange_rate, v.invoice_net_amount, v.invoice_vat_amount, v.invoice_gross_amount,
                v.transaction_id, v.batch_index
            FROM v_nav_invoice_head v
            WHERE v.id IN (" + string.Join(",", invoiceIds) + ")";
        
        // Only query_result_id is bound; the invoice ids are part of the SQL text.
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the DataTable itself. First comes a schema row at row_index -1, holding a JSON array
    /// of name and CLR type short name. Then each DataRow is stored as a JSON object at row_index
    /// 0, 1, 2 and so on. Example: columns A (Int32) and B (String) give
    /// [{"name":"A","type":"Int32"},{"name":"B","type":"String"}]. A row (5, DBNull) gives
    /// {"A":5,"B":null}.
    /// </summary>
    private void InsertGenericData(DuckDBConnection connection, long queryResultId, DataTable data)
    {
        // Oszlopnevek és típusok mentése JSON-ben (row_index = -1)
        var columnsInfoJson = JsonSerializer.Serialize(
            data.Columns.Cast<DataColumn>().Select(c => new { name = c.ColumnName, type = c.DataType.Name }).ToList());
        
        using (var headerCmd = connection.CreateCommand())
        {
            // The schema row is written even when the DataTable has no rows, so LoadGenericData
            // can still rebuild the empty columns.
            headerCmd.CommandText = @"INSERT INTO saved_query_generic_data (query_result_id, row_index, row_data) VALUES (?, -1, ?)";
            headerCmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
            headerCmd.Parameters.Add(new DuckDBParameter { Value = columnsInfoJson });
            headerCmd.ExecuteNonQuery();
        }

        // Minden sor külön JSON-be kerül (row_index >= 0)
        var rowIndex = 0;
        // Each row is sent as its own INSERT command, so the number of commands grows with the row
        // count.
        foreach (DataRow row in data.Rows)
        {
            var rowData = new Dictionary<string, object?>();
            foreach (DataColumn col in data.Columns)
            {
                var value = row[col];
                // DBNull is turned into null so the serializer writes JSON null for empty cells.
                rowData[col.ColumnName] = value == DBNull.Value ? null : value;
            }

            // Dictionary keys become JSON property names, so a row is read back by column name
            // rather than by position.
            var rowJson = JsonSerializer.Serialize(rowData);

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"INSERT INTO saved_query_generic_data (query_result_id, row_index, row_data) VALUES (?, ?, ?)";

            cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
            // rowIndex starts at 0 and keeps the DataTable order. LoadGenericData reads rows back
            // sorted by this value.
            cmd.Parameters.Add(new DuckDBParameter { Value = rowIndex });
            cmd.Parameters.Add(new DuckDBParameter { Value = rowJson });
            cmd.ExecuteNonQuery();

            // Incremented after the insert, so the first data row gets 0 and never collides with
            // the -1 schema row.
            rowIndex++;
        }
    }

    /// <summary>
    /// Rebuilds a DataTable from JSON rows using the caller's connection. The schema row decides
    /// the columns and their types. Each later row fills the cells, and any value that cannot be
    /// read as the column's type is stored as its raw JSON text.
    /// </summary>
    private DataTable LoadGenericData(DuckDBConnection connection, long queryResultId)
    {
        var columns = new List<(string name, Type type)>();
        
        // Előbb a fejadat sort keressük meg (row_index = -1)
        using (var headerCmd = connection.CreateCommand())
        {
            // LIMIT 1 takes a single schema row even if more than one row has row_index -1.
            headerCmd.CommandText = @"SELECT row_data FROM saved_query_generic_data WHERE query_result_id = ? AND row_index = -1 LIMIT 1";
            headerCmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
            
            // The as cast yields null when there is no schema row, and the columns list then stays
            // empty.
            var headerJson = headerCmd.ExecuteScalar() as string;
            if (!string.IsNullOrEmpty(headerJson))
            {
                var columnInfos = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(headerJson);
                if (columnInfos != null)
                {
                    foreach (var info in columnInfos)
                    {
                        // An entry without a type key is treated as String.
                        var typeStr = info.TryGetValue("type", out var t) ? t : "String";
                        
                        // Type → CLR Type konvertálás
                        var clrType = typeStr switch
                        {
                            "Double" or "Single" => typeof(double),
                            "Decimal" => typeof(decimal),
                            "Int32" => typeof(int),
                            "Int64" => typeof(long),
                            "Boolean" => typeof(bool),
                            "DateTime" => typeof(DateTime),
                            _ => typeof(string)
                        };
                        
                        // The indexer throws KeyNotFoundException when a schema entry has no name
                        // key.
                        columns.Add((info["name"], clrType));
                    }
                }
            }
        }
        
        // DataTable létrehozása BEFORE looping - oszlopok előre deklarálva
        var result = new DataTable();
        foreach (var (colName, colType) in columns)
        {
            result.Columns.Add(colName, colType);
        }
        
        // Without a schema row the result is an empty table with no columns, and the data rows are
        // not read at all.
        if (columns.Count == 0)
            return result;

        // Minden sor a row_index >= 0 sorokban van
        using var cmd = connection.CreateCommand();
        
        // Only data rows are read, in the order they were saved.
        cmd.CommandText = @"SELECT row_data FROM saved_query_generic_data WHERE query_result_id = ? AND row_index >= 0 ORDER BY row_index";
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });

        using var reader = cmd.ExecuteReader();
        
        while (reader.Read())
        {
            // Cells stay as JsonElement so each one can be read with the getter matching its
            // column type.
            var rowData = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(reader.GetString(0));

            if (rowData != null)
            {
                var dataRow = result.NewRow();
                foreach (var (colName, colType) in columns)
                {
                    // A key missing from the row or holding JSON null becomes DBNull.
                    if (rowData.TryGetValue(colName, out var val) && val.ValueKind != JsonValueKind.Null)
                    {
                        try
                        {
                            // The getter throws when the JSON kind does not fit. Example: an Int16
                            // column was mapped to string, its value 5 is a JSON number, GetString
                            // throws, and the fallback stores "5".
                            if (colType == typeof(double))
                                dataRow[colName] = val.GetDouble();
                            else if (colType == typeof(decimal))
                                dataRow[colName] = val.GetDecimal();
                            else if (colType == typeof(int))
                                dataRow[colName] = val.GetInt32();
                            else if (colType == typeof(long))
                                dataRow[colName] = val.GetInt64();
                            else if (colType == typeof(bool))
                                dataRow[colName] = val.GetBoolean();
                            else if (colType == typeof(DateTime))
                                dataRow[colName] = val.GetDateTime();
                            else
                                dataRow[colName] = val.GetString() ?? (object)DBNull.Value;
                        }
                        catch
                        {
                            // Fallback: string konvertálás
                            dataRow[colName] = val.ToString();
                        }
                    }
                    else
                    {
                        dataRow[colName] = DBNull.Value;
                    }
                }
                // Rows are appended in the row_index order returned by the query.
                result.Rows.Add(dataRow);
            }
        }

        return result;
    }

    /// <summary>
    /// Genericus adatok oszlopneveinek lekérése a tárolt query_result_id alapján
    /// </summary>
    public List<string> GetGenericColumnNames(string databasePath, long queryResultId)
    {
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var cmd = connection.CreateCommand();
        
        cmd.CommandText = @"SELECT row_data FROM saved_query_generic_data WHERE query_result_id = ? AND row_index = -1 LIMIT 1";
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        
        var headerJson = cmd.ExecuteScalar() as string;
        if (string.IsNullOrEmpty(headerJson))
            return new List<string>();
        
        var columnInfos = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(headerJson);
        // Missing or empty names map to an empty string and are then filtered out, so the result
        // never contains empty entries.
        return columnInfos?.Select(c => c.TryGetValue("name", out var n) ? n : "").Where(n => !string.IsNullOrEmpty(n)).ToList() ?? new List<string>();
    }

    /// <summary>
    /// Figyelembe veszi az ImportedTable típust is
    /// </summary>
    public List<string> GetSavedQueryResultColumnNames(string databasePath, long queryResultId)
    {
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);

        // Első query: Kerjük le a data_source típusát
        DataSourceType dataSource;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT data_source FROM saved_query_results WHERE id = ?";
            cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });

            var dataSourceObj = cmd.ExecuteScalar();
            if (dataSourceObj == null)
                throw new InvalidOperationException($"Nem található mentett lekérdezés ID-val: {queryResultId}");

            dataSource = Enum.Parse<DataSourceType>((string)dataSourceObj);
        }

        // Ellenőrizzük: Ha ImportedTable, akkor genericus JSON mezőkből kell visszafejteni
        if (dataSource == DataSourceType.ImportedTable)
        {
            // This call opens a second read-only connection while the first one is still open.
            return GetGenericColumnNames(databasePath, queryResultId);
        }

        // Unlike LoadQueryResult, a data source outside these three throws here instead of
        // defaulting to the AuditXML table.
        var tableName = dataSource switch
        {
            DataSourceType.AuditXML => "saved_query_auditxml_data",
            DataSourceType.NAVHeader => "saved_query_nav_header_data",
            DataSourceType.NAVFull => "saved_query_nav_full_data",
            _ => throw new ArgumentOutOfRangeException(nameof(dataSource))
        };

        // Második query: Oszlopnevek lekérése a megfelelő táblából
        using var columnsCmd = connection.CreateCommand();
        // LIMIT 0 returns no rows, but the reader still exposes the table's column names, which is
        // all this method needs.
        columnsCmd.CommandText = $@"
            SELECT * FROM {tableName}
            WHERE query_result_id = ?
            LIMIT 0";  // Csak a metaadatok, nem az adatok
        columnsCmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });

        using var columnsReader = columnsCmd.ExecuteReader();
        
        // Filterezzük ki a belső oszlopokat
        var excludedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "id", "query_result_id", "row_index"
        };

        var columns = new List<string>();
        for (int i = 0; i < columnsReader.FieldCount; i++)
        {
            var colName = columnsReader.GetName(i);
            if (!excludedColumns.Contains(colName))
            {
                columns.Add(colName);
            }
        }

        return columns;
    }

    /// <summary>
    /// Mentett lekérdezés eredményeinek betöltése
    /// </summary>
    public DataTable LoadQueryResult(string databasePath, long queryResultId)
    {
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);

        // Első query: Kerjük le a data_source típusát
        DataSourceType dataSource;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT data_source FROM saved_query_results WHERE id = ?";
            cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });

            var dataSourceObj = cmd.ExecuteScalar();
            if (dataSourceObj == null)
                throw new InvalidOperationException($"Nem található mentett lekérdezés ID-val: {queryResultId}");

            dataSource = Enum.Parse<DataSourceType>((string)dataSourceObj);
        }

        // Ellenőrizzük: Ha ImportedTable, akkor genericus JSON adatokat kell olvasni
        if (dataSource == DataSourceType.ImportedTable)
        {
            // The JSON path reuses this connection and returns before the key-column removal
            // below, since its rows never contain those columns.
            return LoadGenericData(connection, queryResultId);
        }

        // The table name comes from these literals only, because it is interpolated into the SQL
        // below.
        var tableName = dataSource switch
        {
            DataSourceType.AuditXML => "saved_query_auditxml_data",
            DataSourceType.NAVHeader => "saved_query_nav_header_data",
            DataSourceType.NAVFull => "saved_query_nav_full_data",
            _ => "saved_query_auditxml_data"
        };

        // Második query: Adatok lekérése
        var result = new DataTable();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = $@"
                SELECT * FROM {tableName} 
                WHERE query_result_id = ? 
                ORDER BY row_index";
            cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });

            using var reader = cmd.ExecuteReader();

            // Oszlopok létrehozása
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Column types come from the reader, so they follow the storage table's schema
                // rather than the DataTable originally saved.
                result.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
            }

            // Adatok betöltése
            while (reader.Read())
            {
                var row = result.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // SQL NULLs are stored as DBNull.Value so the DataRow holds a proper empty
                    // cell.
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                }
                result.Rows.Add(row);
            }
        }

        // ID és query_result_id oszlopok eltávolítása, hogy ne jelenjenek meg a riportban
        if (result.Columns.Contains("id"))
            result.Columns.Remove("id");
        // Along with id above, query_result_id and row_index are dropped after loading. The rows
        // are already ordered by row_index and those keys are not part of the saved data.
        if (result.Columns.Contains("query_result_id"))
            result.Columns.Remove("query_result_id");
        if (result.Columns.Contains("row_index"))
            result.Columns.Remove("row_index");

        return result;
    }

    /// <summary>
    /// Mentett lekérdezések listázása
    /// </summary>
    public List<SavedQueryResultInfo> ListSavedQueryResults(string databasePath, 
        DataSourceType? filterDataSource = null, bool? favoritesOnly = null, string? searchText = null)
    {
        // Builds an optional WHERE clause; every supplied filter is joined with AND. A null
        // filter, a false favoritesOnly or a blank search adds nothing. Results come newest
        // created_at first.
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);

        var results = new List<SavedQueryResultInfo>();
        var conditions = new List<string>();
        string? searchPattern = null;

        if (filterDataSource != null)
        {
            // The enum name is written into the SQL as a quoted literal, not a parameter, so only
            // the search pattern below is bound.
            conditions.Add($"data_source = '{filterDataSource.Value}'");
        }

        // Only true filters. A false value does not restrict the list to non-favourites.
        if (favoritesOnly == true)
        {
            conditions.Add("is_favorite = true");
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Both the pattern and the columns are lowercased, which makes the search a
            // case-insensitive substring match. Example: "Bank" becomes "%bank%".
            searchPattern = $"%{searchText.ToLower()}%";
            // COALESCE turns NULL tags into an empty string, so a missing tag value does not make
            // that OR branch NULL.
            conditions.Add("(LOWER(name) LIKE ? OR LOWER(description) LIKE ? OR LOWER(COALESCE(tags, '')) LIKE ?)");
        }

        var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

        using var cmd = connection.CreateCommand();
        cmd.CommandText = $@"
            SELECT id, name, description, created_at, data_source, 
                   row_count, column_count, total_value, value_column_name,
                   group_by_column_name, is_favorite, tags, linked_mus_sample_id
            FROM saved_query_results
            {whereClause}
            ORDER BY created_at DESC";

        // The same pattern is added three times, once for each ? in the search condition. These
        // are the only placeholders in the query.
        if (searchPattern != null)
        {
            cmd.Parameters.Add(new DuckDBParameter { Value = searchPattern });
            cmd.Parameters.Add(new DuckDBParameter { Value = searchPattern });
            cmd.Parameters.Add(new DuckDBParameter { Value = searchPattern });
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // The reader ordinals follow the SELECT list order. NULL description and tags become
            // empty strings. NULL total, value column, group column and linked sample id become
            // null.
            results.Add(new SavedQueryResultInfo
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Description = reader.IsDBNull(2) ? "" : reader.GetString(2),
                CreatedAt = reader.GetDateTime(3),
                DataSource = Enum.Parse<DataSourceType>(reader.GetString(4)),
                RowCount = reader.GetInt32(5),
                ColumnCount = reader.GetInt32(6),
                TotalValue = reader.IsDBNull(7) ? null : reader.GetDecimal(7),
                ValueColumnName = reader.IsDBNull(8) ? null : reader.GetString(8),
                GroupByColumnName = reader.IsDBNull(9) ? null : reader.GetString(9),
                IsFavorite = reader.GetBoolean(10),
                Tags = reader.IsDBNull(11) ? "" : reader.GetString(11),
                LinkedMusSampleId = reader.IsDBNull(12) ? null : reader.GetInt64(12)
            });
        }

        return results;
    }

    /// <summary>
    /// Mentett lekérdezés törlése
    /// </summary>
    public void DeleteQueryResult(string databasePath, long queryResultId)
    {
        // Deletes the data rows and then the header inside one transaction. An unknown id throws
        // InvalidOperationException before anything is deleted.
        using var connection = DatabaseConnectionHelper.CreateConnection(databasePath);
        using var transaction = connection.BeginTransaction();

        try
        {
            // Adattípus lekérdezése
            DataSourceType dataSource;
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT data_source FROM saved_query_results WHERE id = ?";
                cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });

                var dataSourceObj = cmd.ExecuteScalar();
                if (dataSourceObj == null)
                    throw new InvalidOperationException($"Nem található mentett lekérdezés ID-val: {queryResultId}");

                dataSource = Enum.Parse<DataSourceType>((string)dataSourceObj);
            }

            // ImportedTable maps to the JSON table here, so its schema row and data rows are
            // removed together.
            var tableName = dataSource switch
            {
                DataSourceType.AuditXML => "saved_query_auditxml_data",
                DataSourceType.NAVHeader => "saved_query_nav_header_data",
                DataSourceType.NAVFull => "saved_query_nav_full_data",
                DataSourceType.ImportedTable => "saved_query_generic_data",
                _ => "saved_query_auditxml_data"
            };

            // Adatok törlése a megfelelő táblából
            using (var deleteDataCmd = connection.CreateCommand())
            {
                // Data rows are deleted before the header, in the same transaction.
                deleteDataCmd.Transaction = transaction;
                deleteDataCmd.CommandText = $"DELETE FROM {tableName} WHERE query_result_id = ?";
                deleteDataCmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
                deleteDataCmd.ExecuteNonQuery();
            }

            // Fejadat törlése
            using (var deleteHeaderCmd = connection.CreateCommand())
            {
                deleteHeaderCmd.Transaction = transaction;
                deleteHeaderCmd.CommandText = "DELETE FROM saved_query_results WHERE id = ?";
                deleteHeaderCmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
                deleteHeaderCmd.ExecuteNonQuery();
            }

            // Both deletes become permanent together only at this commit.
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Mentett lekérdezés kedvenc állapotának frissítése
    /// </summary>
    public void UpdateFavoriteStatus(string databasePath, long queryResultId, bool isFavorite)
    {
        // No existence check is made, so an unknown id updates zero rows and returns silently.
        using var connection = DatabaseConnectionHelper.CreateConnection(databasePath);
        using var cmd = connection.CreateCommand();
        
        cmd.CommandText = "UPDATE saved_query_results SET is_favorite = ? WHERE id = ?";
        cmd.Parameters.Add(new DuckDBParameter { Value = isFavorite });
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Mentett lekérdezés megjelenítési beállításainak frissítése (leírás, oszlopok, címkézés)
    /// </summary>
    public void UpdateQueryMetadata(string databasePath, long queryResultId, 
        string description, string? valueColumnName, string? groupByColumnName, string? tags)
    {
        // Changes only description, value column, group column and tags. total_value is not
        // recomputed, so it keeps the sum computed at save time even when value_column_name
        // changes.
        using var connection = DatabaseConnectionHelper.CreateConnection(databasePath);
        using var cmd = connection.CreateCommand();
        
        cmd.CommandText = @"
            UPDATE saved_query_results 
            SET 
                description = ?,
                value_column_name = ?,
                group_by_column_name = ?,
                tags = ?
            WHERE id = ?";
        
        // As on save, a null description is stored as an empty string and the other optional
        // values as SQL NULL.
        cmd.Parameters.Add(new DuckDBParameter { Value = description ?? "" });
        cmd.Parameters.Add(new DuckDBParameter { Value = valueColumnName ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = groupByColumnName ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = tags ?? (object)DBNull.Value });
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });
        
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Mentett lekérdezés részletes infó lekérése
    /// </summary>
    public SavedQueryResultInfo? GetQueryResultInfo(string databasePath, long queryResultId)
    {
        // Returns the full header, including query_sql and query_conditions, which the list query
        // leaves out.
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);
        using var cmd = connection.CreateCommand();

        cmd.CommandText = @"
            SELECT id, name, description, created_at, data_source, query_sql, query_conditions,
                   row_count, column_count, total_value, value_column_name, group_by_column_name,
                   is_favorite, tags, linked_mus_sample_id
            FROM saved_query_results
            WHERE id = ?";
        cmd.Parameters.Add(new DuckDBParameter { Value = queryResultId });

        using var reader = cmd.ExecuteReader();
        // At most one row is expected, since the lookup is by id.
        if (reader.Read())
        {
            return new SavedQueryResultInfo
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Description = reader.IsDBNull(2) ? "" : reader.GetString(2),
                CreatedAt = reader.GetDateTime(3),
                DataSource = Enum.Parse<DataSourceType>(reader.GetString(4)),
                QuerySql = reader.GetString(5),
                QueryConditions = reader.IsDBNull(6) ? null : reader.GetString(6),
                RowCount = reader.GetInt32(7),
                ColumnCount = reader.GetInt32(8),
                TotalValue = reader.IsDBNull(9) ? null : reader.GetDecimal(9),
                ValueColumnName = reader.IsDBNull(10) ? null : reader.GetString(10),
                GroupByColumnName = reader.IsDBNull(11) ? null : reader.GetString(11),
                IsFavorite = reader.GetBoolean(12),
                Tags = reader.IsDBNull(13) ? "" : reader.GetString(13),
                LinkedMusSampleId = reader.IsDBNull(14) ? null : reader.GetInt64(14)
            };
        }

        // A missing id yields null here, whereas LoadQueryResult throws for the same case.
        return null;
    }
}
