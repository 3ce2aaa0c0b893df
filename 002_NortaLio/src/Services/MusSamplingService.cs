/*
 * Turns a saved query result into a monetary-unit sampling population, picks sample items by
 * walking fixed intervals over the running total of item values, sizes samples, and stores samples
 * and their items in DuckDB. The usual path is LoadPopulation, then RunSampling over that list in
 * the same order, then SaveSample. Saved samples are read back with ListSamples and
 * LoadSampleItems, changed with UpdateSample, UpdateSampleItems or UpdateAiAnalysis, and removed
 * with DeleteSample. The service keeps no instance state; each call opens its own connection from
 * the database path. Writes that span several statements run in one transaction and roll back on
 * any exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services
{
    public class MusSamplingService
    {
        // =====================================================================
        // Auditing-relevant field allow-lists. These govern what the
        // Mintavétel panel offers as analysable value columns and as group-by
        // columns.
        //
        // Design rationale (instead of exposing the whole result set):
        //   - AuditXML has dozens of "ref" / text columns. Picking the wrong
        //     one for a money value or a group-by breaks RunSampling (which
        //     casts the value column to decimal and GROUP BYs the groupBy
        //     column), so:
        //     (a) the MUS value-column candidates are restricted to the money
        //         columns: osszeg, devosszeg, afaalap. The user still picks
        //         which money column the sampling analyses at runtime;
        //     (b) the group-by candidates are restricted to the business
        //         identifiers (bizszam, origazon, tszamla, kszamla) and the
        //         journal code (naplo_kod).
        // =====================================================================
        public static readonly IReadOnlyList<string> AuditXmlValueColumns = new List<string>
        {
            "osszeg", "devosszeg", "afaalap"
        };

        public static readonly IReadOnlyList<string> AuditXmlGroupByColumns = new List<string>
        {
            "bizszam", "origazon", "tszamla", "kszamla", "naplo_kod"
        };

        /// <summary>
        /// The NAV counterparts of the AuditXML lists: three HUF amount columns as value
        /// candidates. LoadPopulation does not check against these lists; it only checks identifier
        /// syntax through ValidateColumnName.
        /// </summary>
        public static readonly IReadOnlyList<string> NavValueColumns = new List<string>
        {
            "invoice_gross_amount_huf",
            "invoice_net_amount_huf",
            "invoice_vat_amount_huf"
        };

        /// <summary>
        /// For NAV data the single group-by candidate is the invoice number, so a grouped NAV
        /// population has one sampling unit per invoice.
        /// </summary>
        public static readonly IReadOnlyList<string> NavGroupByColumns = new List<string>
        {
            "invoice_number"
        };

        /// <summary>
        /// Returns the sampling units in a stable order: one per row, or one per distinct group-by
        /// value holding the summed value. Rows with a null value are always dropped, and
        /// negativeHandling decides how negatives enter. RunSampling's picks depend on this order,
        /// so the list should be passed to it unchanged.
        /// </summary>
        public List<PopulationItem> LoadPopulation(
            string dbPath,
            long savedQueryResultId,
            DataSourceType dataSource,
            string valueColumn,
            string groupByColumn,
            NegativeValueHandling negativeHandling,
            string? reportingGroupColumn = null)
        {
            // Column names are pasted into the SQL text rather than bound as parameters, so each
            // must pass the identifier check first. The value column is required and an empty one
            // throws, while blank group-by or reporting columns just mean "not used".
            ValidateColumnName(valueColumn);
            if (!string.IsNullOrWhiteSpace(groupByColumn))
            {
                ValidateColumnName(groupByColumn);
            }
            if (!string.IsNullOrWhiteSpace(reportingGroupColumn))
            {
                ValidateColumnName(reportingGroupColumn);
            }

            // Imported tables skip the SQL path completely, so the table-name switch below never
            // sees this data source.
            if (dataSource == DataSourceType.ImportedTable)
            {
                // Measurement points store their data as CSV/XLSX rather than
                // in the typed saved_query_*_data tables, so load it into a
                // DataTable (via SavedQueryResultService) and run the same
                // grouping/filtering logic in memory.
                var dt = new SavedQueryResultService().LoadQueryResult(dbPath, savedQueryResultId);
                return BuildPopulationFromDataTable(dt, valueColumn, groupByColumn,
                    negativeHandling, reportingGroupColumn);
            }

            // Any data source without a typed table here throws before a connection is opened.
            var tableName = dataSource switch
            {
                DataSourceType.AuditXML => "saved_query_auditxml_data",
                DataSourceType.NAVHeader => "saved_query_nav_header_data",
                DataSourceType.NAVFull => "saved_query_nav_full_data",
                _ => throw new ArgumentOutOfRangeException(nameof(dataSource))
            };

            // ExcludeNegative keeps only strictly positive values, so zero rows are dropped as
            // well as negative ones.
            var negativeFilter = negativeHandling == NegativeValueHandling.ExcludeNegative
                ? $"AND {valueColumn} > 0"
                : string.Empty;

            // With UseAbsolute the ABS is applied per row, before any SUM, so a group holding -30
            // and +50 totals 80 rather than 20. Any other handling passes the raw value, and
            // negatives can then cancel within a group.
            var valueExpression = negativeHandling == NegativeValueHandling.UseAbsolute
                ? $"ABS({valueColumn})"
                : valueColumn;

            string sql;
            // The grouped query keeps a group only if its sum is positive, so raw values 50 and
            // -70 give -20 and that group is dropped. MIN(row_index) both represents the group and
            // orders the groups by their first appearance in the result.
            if (!string.IsNullOrWhiteSpace(groupByColumn))
            {
                // Group by the chosen column: sum values per group.
                // MIN(row_index) gives a representative row_index for each group (first row in result set).
                // reporting_key = group key (the group IS its reporting bucket).
                sql = $@"
                SELECT MIN(row_index) AS row_index,
                       CAST({groupByColumn} AS VARCHAR) AS group_key,
                       SUM({valueExpression}) AS item_value,
                       CAST({groupByColumn} AS VARCHAR) AS reporting_key
                FROM {tableName}
                WHERE query_result_id = ?
                  AND {valueColumn} IS NOT NULL
                  {negativeFilter}
                GROUP BY {groupByColumn}
                HAVING SUM({valueExpression}) > 0
                ORDER BY MIN(row_index)";
            }
            else
            {
                // No group-by: each row is a sampling unit. reporting_key comes from
                // the optional reporting group column.
                var reportingKeyExpr = !string.IsNullOrWhiteSpace(reportingGroupColumn)
                    ? $"CAST({reportingGroupColumn} AS VARCHAR)"
                    : "NULL";
                // The per-row query has no positivity filter beyond negativeFilter, so under raw
                // handling zero and negative rows do enter the population and lower the running
                // total in RunSampling.
                sql = $@"
                SELECT row_index,
                       NULL AS group_key,
                       {valueExpression} AS item_value,
                       {reportingKeyExpr} AS reporting_key
                FROM {tableName}
                WHERE query_result_id = ?
                  AND {valueColumn} IS NOT NULL
                  {negativeFilter}
                ORDER BY row_index";
            }

            var items = new List<PopulationItem>();

            // Reads only, so a read-only connection is enough. Both query variants contain exactly
            // one placeholder, which is bound to the saved query result id.
            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.Add(new DuckDBParameter { Value = savedQueryResultId });

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Ordinals 0 to 3 follow the SELECT list. item_value is read without a null check
                // because the WHERE clause has already removed null values, and row_index is read
                // as a 32-bit integer.
                items.Add(new PopulationItem(
                    RowIndex: reader.IsDBNull(0) ? null : reader.GetInt32(0),
                    GroupKey: reader.IsDBNull(1) ? null : reader.GetString(1),
                    ItemValue: reader.GetDecimal(2),
                    ReportingKey: reader.IsDBNull(3) ? null : reader.GetString(3)
                ));
            }

            return items;
        }

        /// <summary>
        /// Systematic selection over the running total. Example: interval 100, start 30, values 20,
        /// 50, 250, 10. At running total 20 the point 30 is not reached. At 70 the second item is
        /// picked with point 30, and the point moves to 130. At 320 the third item is picked and
        /// flagged certainty because 250 &gt;= 100; the point moves to 230 and then 330. At 330 the
        /// fourth item is picked. samplingInterval must be positive, or the advance loop never
        /// passes the running total.
        /// </summary>
        public List<MusSampleItem> RunSampling(
            List<PopulationItem> population,
            decimal samplingInterval,
            decimal randomStart)
        {
            var result = new List<MusSampleItem>();
            decimal cumulative = 0m;
            decimal point = randomStart;
            // Only picked items consume an index, so ItemIndex runs 0, 1, 2 and so on over the
            // sample. Saved items are later matched on that index when they are updated.
            int itemIndex = 0;

            foreach (var item in population)
            {
                // Running total of the population in input order. A negative item value lowers it,
                // which can delay later picks.
                cumulative += item.ItemValue;

                // Select the item if the current selection point falls within its cumulative range
                if (point <= cumulative)
                {
                    // Certainty selection: item_value >= sampling_interval
                    bool isCertainty = item.ItemValue >= samplingInterval;

                    // CumulativeValue records the selection point that hit the item, not the
                    // running total. AuditedAmount starts at the book value, so an item the
                    // auditor never touches counts as having no misstatement.
                    result.Add(new MusSampleItem
                    {
                        ItemIndex = itemIndex++,
                        GroupKey = item.GroupKey,
                        ReportingKey = item.ReportingKey,
                        RowIndex = item.RowIndex,
                        ItemValue = item.ItemValue,
                        CumulativeValue = point,
                        IsCertaintyItem = isCertainty,
                        AuditedAmount = item.ItemValue
                    });

                    // Advance past all boundaries that this item spans
                    while (point <= cumulative)
                    {
                        // Moves the point past every boundary the item covers, so a large item is
                        // picked once even when several points land in it. The sample can
                        // therefore have fewer items than the number of points.
                        point += samplingInterval;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates the MUS sample size:
        /// n = Population Total × CF / (TM − EM × 1.6)
        /// </summary>
        public static int CalculateSampleSize(
            decimal populationTotal,
            decimal tolerableMisstatement,
            decimal expectedMisstatement,
            double confidenceFactor)
        {
            // Also stops division by zero and a negative sample size.
            if (tolerableMisstatement <= 0)
                throw new ArgumentException("A tűréshatárnak pozitívnak kell lennie.");

            // Example: population 5,000,000, TM 100,000, EM 20,000, CF 3.0 gives a denominator of
            // 100,000 - 32,000 = 68,000 and n = 15,000,000 / 68,000 = 220.6, rounded up to 221.
            decimal expectedMisstatementFactor = 1.6m;
            decimal denominator = tolerableMisstatement - (expectedMisstatement * expectedMisstatementFactor);
            // If the expected misstatement times 1.6 uses up the whole tolerable amount, the
            // expected-error adjustment is dropped. With EM 70,000 the denominator would be
            // -12,000, so 100,000 is used instead and n = 150.
            if (denominator <= 0) denominator = tolerableMisstatement;

            double n = (double)populationTotal * confidenceFactor / (double)denominator;
            // Rounds up and never returns less than 1, so a zero or negative population total
            // still asks for one item.
            return Math.Max(1, (int)Math.Ceiling(n));
        }

        /// <summary>
        /// Stores a new sample in one transaction: the header first, then its items, then the
        /// sample id written back onto the source saved query result row. It returns the new sample
        /// id. If any step throws, the transaction is rolled back and the exception is rethrown.
        /// </summary>
        public long SaveSample(string dbPath, MusSample header, List<MusSampleItem> items)
        {
            using var connection = DatabaseConnectionHelper.CreateConnection(dbPath);
            using var transaction = connection.BeginTransaction();

            try
            {
                // The header must be written first, because its RETURNING id is the foreign key
                // for the items and the value for the link update.
                var sampleId = InsertSampleHeader(connection, header);
                InsertSampleItems(connection, sampleId, items);

                // Link back on the source saved-query result row
                using var linkCmd = connection.CreateCommand();
                // Points the source result at this sample. Saving a second sample from the same
                // result overwrites the earlier link.
                linkCmd.Transaction = transaction;
                linkCmd.CommandText =
                    "UPDATE saved_query_results SET linked_mus_sample_id = ? WHERE id = ?";
                linkCmd.Parameters.Add(
                    new DuckDBParameter { Value = sampleId });
                linkCmd.Parameters.Add(
                    new DuckDBParameter { Value = header.SavedQueryResultId });
                linkCmd.ExecuteNonQuery();

                transaction.Commit();
                return sampleId;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// The 21 placeholders are bound strictly by position, so the Add calls must keep the same
        /// order as the column list. Null optional fields are sent as DBNull.
        /// </summary>
        private long InsertSampleHeader(DuckDBConnection connection, MusSample h)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO audit_samples
                (saved_query_result_id, name, created_at,
                 value_column_name, group_by_column_name, reporting_group_column_name,
                 negative_value_handling,
                  overall_materiality, tolerable_misstatement_pct,
                  tolerable_misstatement, expected_misstatement,
                 confidence_level_pct, confidence_factor,
                 population_total, population_count,
                 sampling_interval, random_start, sample_size,
                  sample_code, selected_export_fields_json, identifier_display_column_name)
            VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
            RETURNING id";

            cmd.Parameters.Add(new DuckDBParameter { Value = h.SavedQueryResultId });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.Name });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.CreatedAt });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.ValueColumnName });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.GroupByColumnName ?? (object)DBNull.Value });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.ReportingGroupColumnName ?? (object)DBNull.Value });
            // Stored as the enum member name and read back with Enum.Parse in ListSamples.
            // Renaming an enum member would make older rows unreadable.
            cmd.Parameters.Add(new DuckDBParameter { Value = h.NegativeValueHandling.ToString() });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.OverallMateriality });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.TolerableMisstatementPercentage });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.TolerableMisstatement });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.ExpectedMisstatement });
            // Double settings are stored as decimal and turned back into double when listed.
            cmd.Parameters.Add(new DuckDBParameter { Value = (decimal)h.ConfidenceLevelPct });
            cmd.Parameters.Add(new DuckDBParameter { Value = (decimal)h.ConfidenceFactor });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.PopulationTotal });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.PopulationCount });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.SamplingInterval });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.RandomStart });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.SampleSize });
            cmd.Parameters.Add(new DuckDBParameter { Value = h.SampleCode });
            // An empty or all-blank field list is stored as NULL rather than as an empty JSON
            // array.
            cmd.Parameters.Add(new DuckDBParameter { Value = (object?)SerializeSelectedExportFields(h.SelectedExportFieldNames)
                ?? DBNull.Value });
            cmd.Parameters.Add(new DuckDBParameter
            {
                Value = h.IdentifierDisplayColumnName ?? (object)DBNull.Value
            });

            // RETURNING id yields the generated key as a single scalar.
            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Updates an existing sample in place: the header's name, reporting
        /// group column, selected export fields and identifier display column,
        /// and for each item in <paramref name="items"/> (matched by
        /// <see cref="MusSampleItem.ItemIndex"/>) its
        /// <see cref="MusSampleItem.AuditedAmount"/> and
        /// <see cref="MusSampleItem.AuditNote"/>.
        /// </summary>
        public void UpdateSample(string dbPath, MusSample header, List<MusSampleItem> items)
        {
            using var connection = DatabaseConnectionHelper.CreateConnection(dbPath);
            using var transaction = connection.BeginTransaction();

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // Only these four header columns change. Population, sampling parameters and
                    // the sampling results stay as saved.
                    cmd.CommandText = @"
                    UPDATE audit_samples
                    SET name = ?,
                        reporting_group_column_name = ?,
                        selected_export_fields_json = ?,
                        identifier_display_column_name = ?
                    WHERE id = ?";
                    cmd.Parameters.Add(new DuckDBParameter { Value = header.Name });
                    cmd.Parameters.Add(new DuckDBParameter
                    {
                        Value = header.ReportingGroupColumnName ?? (object)DBNull.Value
                    });
                    cmd.Parameters.Add(new DuckDBParameter
                    {
                        Value = SerializeSelectedExportFields(header.SelectedExportFieldNames)
                            ?? (object)DBNull.Value
                    });
                    cmd.Parameters.Add(new DuckDBParameter
                    {
                        Value = header.IdentifierDisplayColumnName ?? (object)DBNull.Value
                    });
                    cmd.Parameters.Add(new DuckDBParameter { Value = header.Id });
                    cmd.ExecuteNonQuery();
                }

                // Items are matched on sample id and ItemIndex. An index with no row updates
                // nothing and raises no error.
                foreach (var item in items)
                {
                    using var cmd = connection.CreateCommand();
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"
                    UPDATE audit_sample_items
                    SET audited_amount = ?, audit_note = ?
                    WHERE sample_id = ? AND item_index = ?";
                    // A null audited amount or note clears the stored value instead of keeping the
                    // old one.
                    cmd.Parameters.Add(
                        new DuckDBParameter { Value = (object?)item.AuditedAmount ?? DBNull.Value });
                    cmd.Parameters.Add(
                        new DuckDBParameter { Value = (object?)item.AuditNote ?? DBNull.Value });
                    cmd.Parameters.Add(new DuckDBParameter { Value = header.Id });
                    cmd.Parameters.Add(new DuckDBParameter { Value = item.ItemIndex });
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Inserts one row per item, with ItemIndex as the key that later updates use. Only
        /// SaveSample calls this, inside its transaction.
        /// </summary>
        private void InsertSampleItems(DuckDBConnection connection, long sampleId, List<MusSampleItem> items)
        {
            foreach (var item in items)
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
                INSERT INTO audit_sample_items
                    (sample_id, item_index, group_key, row_index, item_value, cumulative_value,
                     audit_note, audited_amount, is_certainty_item, reporting_key)
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                cmd.Parameters.Add(new DuckDBParameter { Value = sampleId });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.ItemIndex });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.GroupKey ?? (object)DBNull.Value });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.RowIndex ?? (object)DBNull.Value });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.ItemValue });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.CumulativeValue });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.AuditNote ?? (object)DBNull.Value });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.AuditedAmount ?? (object)DBNull.Value });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.IsCertaintyItem });
                cmd.Parameters.Add(new DuckDBParameter { Value = item.ReportingKey ?? (object)DBNull.Value });

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the items before the header, inside one transaction, so a failure on either
        /// delete leaves both tables as they were.
        /// </summary>
        public void DeleteSample(string dbPath, long sampleId)
        {
            using var connection = DatabaseConnectionHelper.CreateConnection(dbPath);
            using var transaction = connection.BeginTransaction();

            try
            {
                using var itemsCmd = connection.CreateCommand();
                itemsCmd.Transaction = transaction;
                itemsCmd.CommandText = "DELETE FROM audit_sample_items WHERE sample_id = ?";
                itemsCmd.Parameters.Add(new DuckDBParameter { Value = sampleId });
                itemsCmd.ExecuteNonQuery();

                using var sampleCmd = connection.CreateCommand();
                sampleCmd.Transaction = transaction;
                sampleCmd.CommandText = "DELETE FROM audit_samples WHERE id = ?";
                sampleCmd.Parameters.Add(new DuckDBParameter { Value = sampleId });
                sampleCmd.ExecuteNonQuery();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns every sample, newest first. The LEFT JOIN keeps samples whose source query row
        /// no longer exists; their source name comes back as an empty string.
        /// </summary>
        public List<MusSample> ListSamples(string dbPath)
        {
            var samples = new List<MusSample>();

            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
            SELECT
                s.id, s.saved_query_result_id, s.name, s.created_at,
                s.value_column_name, s.group_by_column_name, s.negative_value_handling,
                s.overall_materiality, s.tolerable_misstatement_pct,
                s.tolerable_misstatement, s.expected_misstatement,
                s.confidence_level_pct, s.confidence_factor,
                s.population_total, s.population_count,
                s.sampling_interval, s.random_start, s.sample_size,
                COALESCE(q.name, '') AS source_query_name,
                COALESCE(s.sample_code, '') AS sample_code,
                s.identifier_display_column_name,
                s.ai_analysis_text,
                s.ai_analysis_generated_at,
                COALESCE(s.ai_analysis_model, '') AS ai_analysis_model,
                s.reporting_group_column_name,
                s.selected_export_fields_json
            FROM audit_samples s
            LEFT JOIN saved_query_results q ON s.saved_query_result_id = q.id
            ORDER BY s.created_at DESC";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Ordinals follow the SELECT list. Columns that can be NULL become null, or 0 for
                // the materiality figures, and columns COALESCEd in SQL arrive as empty strings.
                samples.Add(new MusSample
                {
                    Id = reader.GetInt64(0),
                    SavedQueryResultId = reader.GetInt64(1),
                    Name = reader.GetString(2),
                    CreatedAt = reader.GetDateTime(3),
                    ValueColumnName = reader.GetString(4),
                    GroupByColumnName = reader.IsDBNull(5) ? null : reader.GetString(5),
                    NegativeValueHandling = Enum.Parse<NegativeValueHandling>(reader.GetString(6)),
                    OverallMateriality = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7),
                    TolerableMisstatementPercentage = reader.IsDBNull(8) ? 0m : reader.GetDecimal(8),
                    TolerableMisstatement = reader.GetDecimal(9),
                    ExpectedMisstatement = reader.GetDecimal(10),
                    ConfidenceLevelPct = (double)reader.GetDecimal(11),
                    ConfidenceFactor = (double)reader.GetDecimal(12),
                    PopulationTotal = reader.GetDecimal(13),
                    PopulationCount = reader.GetInt32(14),
                    SamplingInterval = reader.GetDecimal(15),
                    RandomStart = reader.GetDecimal(16),
                    SampleSize = reader.GetInt32(17),
                    SourceQueryName = reader.GetString(18),
                    SampleCode = reader.GetString(19),
                    IdentifierDisplayColumnName = reader.IsDBNull(20) ? null : reader.GetString(20),
                    AiAnalysisText = reader.IsDBNull(21) ? null : reader.GetString(21),
                    AiAnalysisGeneratedAt = reader.IsDBNull(22) ? null : reader.GetDateTime(22),
                    AiAnalysisModel = reader.IsDBNull(23) ? null : reader.GetString(23),
                    ReportingGroupColumnName = reader.IsDBNull(24) ? null : reader.GetString(24),
                    SelectedExportFieldNames = DeserializeSelectedExportFields(
                        reader.IsDBNull(25) ? null : reader.GetString(25))
                });
            }

            return samples;
        }

        /// <summary>
        /// Drops blank names and removes duplicates without regard to case, keeping the first
        /// spelling. It returns null for a null or effectively empty list, so the database column
        /// stays NULL.
        /// </summary>
        private static string? SerializeSelectedExportFields(IEnumerable<string>? fieldNames)
        {
            if (fieldNames == null)
            {
                return null;
            }

            var cleaned = fieldNames
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return cleaned.Count == 0 ? null : JsonSerializer.Serialize(cleaned);
        }

        /// <summary>
        /// Applies the same cleanup when reading. Empty or malformed JSON gives an empty list
        /// instead of throwing, so one bad row cannot break ListSamples.
        /// </summary>
        private static List<string> DeserializeSelectedExportFields(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            try
            {
                return JsonSerializer.Deserialize<List<string>>(json)?
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
                    ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns the items of one sample in ItemIndex order, which is their selection order. Rows
        /// with no certainty flag are read as false.
        /// </summary>
        public List<MusSampleItem> LoadSampleItems(string dbPath, long sampleId)
        {
            var items = new List<MusSampleItem>();

            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
            SELECT id, item_index, group_key, row_index,
                   item_value, cumulative_value, audit_note, audited_amount,
                   COALESCE(is_certainty_item, false) AS is_certainty_item,
                   reporting_key
            FROM audit_sample_items
            WHERE sample_id = ?
            ORDER BY item_index";
            cmd.Parameters.Add(new DuckDBParameter { Value = sampleId });

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                items.Add(new MusSampleItem
                {
                    Id = reader.GetInt64(0),
                    SampleId = sampleId,
                    ItemIndex = reader.GetInt32(1),
                    GroupKey = reader.IsDBNull(2) ? null : reader.GetString(2),
                    RowIndex = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                    ItemValue = reader.GetDecimal(4),
                    CumulativeValue = reader.GetDecimal(5),
                    AuditNote = reader.IsDBNull(6) ? null : reader.GetString(6),
                    AuditedAmount = reader.IsDBNull(7) ? null : reader.GetDecimal(7),
                    IsCertaintyItem = reader.GetBoolean(8),
                    ReportingKey = reader.IsDBNull(9) ? null : reader.GetString(9)
                });
            }

            return items;
        }

        /// <summary>
        /// The same per-item update as in UpdateSample, without touching the header, and all of it
        /// in one transaction.
        /// </summary>
        public void UpdateSampleItems(string dbPath, long sampleId, List<MusSampleItem> items)
        {
            using var connection = DatabaseConnectionHelper.CreateConnection(dbPath);
            using var transaction = connection.BeginTransaction();

            try
            {
                foreach (var item in items)
                {
                    using var cmd = connection.CreateCommand();
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"
                    UPDATE audit_sample_items
                    SET audited_amount = ?, audit_note = ?
                    WHERE sample_id = ? AND item_index = ?";

                    cmd.Parameters.Add(
                        new DuckDBParameter { Value = (object?)item.AuditedAmount ?? DBNull.Value });
                    cmd.Parameters.Add(
                        new DuckDBParameter { Value = (object?)item.AuditNote ?? DBNull.Value });
                    cmd.Parameters.Add(new DuckDBParameter { Value = sampleId });
                    cmd.Parameters.Add(new DuckDBParameter { Value = item.ItemIndex });

                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// A single statement, so no transaction is used. An unknown sample id updates nothing.
        /// </summary>
        public void UpdateAiAnalysis(string dbPath, long sampleId, string text, string model, DateTime generatedAt)
        {
            using var connection = DatabaseConnectionHelper.CreateConnection(dbPath);
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
            UPDATE audit_samples
            SET ai_analysis_text         = ?,
                ai_analysis_generated_at = ?,
                ai_analysis_model        = ?
            WHERE id = ?";

            cmd.Parameters.Add(new DuckDBParameter { Value = text });
            cmd.Parameters.Add(new DuckDBParameter { Value = generatedAt });
            cmd.Parameters.Add(new DuckDBParameter { Value = model });
            cmd.Parameters.Add(new DuckDBParameter { Value = sampleId });

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Accepts only a letter or underscore followed by letters, digits or underscores, so
        /// "osszeg" and "invoice_net_amount_huf" pass while "2col", "a-b" or anything with spaces
        /// or punctuation throws. This is what allows the names to be pasted into SQL text.
        /// </summary>
        private static void ValidateColumnName(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                throw new ArgumentException("Az oszlopnév nem lehet üres.");

            if (!Regex.IsMatch(columnName, @"^[a-zA-Z_][a-zA-Z0-9_]*$"))
                throw new ArgumentException($"Érvénytelen oszlopnév: '{columnName}'. Csak betűk, számok és aláhúzás engedélyezett.");
        }

        /// <summary>
        /// Builds population items by loading a measurement point's stored data (CSV/XLSX)
        /// as a DataTable and applying the same grouping/filtering logic as the
        /// table-based path.
        /// </summary>
        private List<PopulationItem> BuildPopulationFromDataTable(
            DataTable dt, string valueColumn, string? groupByColumn,
            NegativeValueHandling negativeHandling, string? reportingGroupColumn)
        {
            // The value column is required here too. The error message lists the columns that do
            // exist in the loaded table.
            if (!dt.Columns.Contains(valueColumn))
            {
                var available = string.Join(", ",
                    dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                throw new InvalidOperationException(
                    $"Az érték oszlop '{valueColumn}' nem található a mentett adatokban. " +
                    $"Elérhető oszlopok: {available}");
            }

            // Parse the value column to decimal, applying the negative-value policy.
            decimal ValueOf(DataRow row)
            {
                // Convert.ToDecimal throws on text that does not parse as a number, so one bad
                // cell stops the whole load.
                var raw = Convert.ToDecimal(row[valueColumn]);
                return negativeHandling == NegativeValueHandling.UseAbsolute
                    ? Math.Abs(raw)
                    : raw;
            }

            // Null cells are always left out. Under ExcludeNegative only strictly positive values
            // stay, as in the SQL filter.
            bool Include(DataRow row)
            {
                var value = row[valueColumn];
                if (value == DBNull.Value) return false;
                var raw = Convert.ToDecimal(value);
                return negativeHandling == NegativeValueHandling.ExcludeNegative ? raw > 0 : true;
            }

            var rows = dt.AsEnumerable()
                .Where(r => r[valueColumn] != DBNull.Value && Include(r))
                .ToList();

            // A group-by column that is named but missing from the table is ignored silently, and
            // the per-row path runs instead. DBNull group cells turn into an empty string and form
            // one group together. Unlike the SQL path, groups are ordered by key text rather than
            // by first row, and RowIndex is null.
            if (!string.IsNullOrWhiteSpace(groupByColumn) && dt.Columns.Contains(groupByColumn))
            {
                // Group by the chosen column: sum values per group.
                return rows
                    .GroupBy(r => r[groupByColumn]?.ToString() ?? string.Empty)
                    .Select(g => new PopulationItem(
                        RowIndex: null,
                        GroupKey: g.Key,
                        ItemValue: g.Sum(r => ValueOf(r)),
                        ReportingKey: g.Key))
                    .Where(p => p.ItemValue > 0)
                    .OrderBy(p => p.GroupKey)
                    .ToList();
            }

            // No group-by: each row is a sampling unit, reporting_key from the
            // optional reporting group column.
            var items = new List<PopulationItem>();
            // RowIndex is the zero-based position in the DataTable. Skipped rows keep their
            // positions, so the indices can have gaps.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var row = dt.Rows[i];
                if (row[valueColumn] == DBNull.Value) continue;
                if (!Include(row)) continue;

                // A missing reporting column gives a null key, while a DBNull cell in an existing
                // column gives an empty string.
                var reportingKey = !string.IsNullOrWhiteSpace(reportingGroupColumn)
                    && dt.Columns.Contains(reportingGroupColumn)
                    ? row[reportingGroupColumn]?.ToString()
                    : null;

                items.Add(new PopulationItem(
                    RowIndex: i,
                    GroupKey: null,
                    ItemValue: ValueOf(row),
                    ReportingKey: reportingKey));
            }

            return items;
        }
    }
}
