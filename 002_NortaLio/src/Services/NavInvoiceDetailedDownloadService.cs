/*
 * Downloads full invoice data from NAV for one direction's pending nav_invoice rows and stores the
 * lines and extra header fields. StartDownloadAsync reads the pending ids once and runs at most
 * four queryInvoiceData calls at a time through NAVService. Each success goes to Save, which
 * replaces the lines and marks the row completed in one transaction; each failure marks the row
 * failed with its message. All workers share one DuckDB connection and serialise on a lock of it.
 * Rows skipped after cancellation stay pending for the next start, and RetryFailedInvoicesAsync
 * turns failed rows back into pending ones.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Xml.Serialization;
using DuckDB.NET.Data;
using NortaLio.Helpers;
using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>
/// A nav_invoice-ba letöltött kivonatok részletes adatait (queryInvoiceData) tölti le egy irányra:
/// a fej hiányzó mezőit és a tételeket (nav_invoice_lines) írja, a státuszt a számlán vezeti
/// (pending / completed / failed). Az eseményeket háttérszálról küldi.
/// </summary>
public class NavInvoiceDetailedDownloadService
{
    private const int WorkerCount = 4;
    /// <summary>
    /// A NULL status counts as pending, so rows that have never been attempted are included.
    /// Statistics and StartDownloadAsync share this filter, so the pending count equals what a
    /// start would fetch.
    /// </summary>
    private const string Pending = "COALESCE(detailed_download_status, 'pending') = 'pending'";
    /// <summary>
    /// Built once and reused by every worker, which avoids the cost of constructing an
    /// XmlSerializer per invoice.
    /// </summary>
    private static readonly XmlSerializer InvoiceSerializer = new(typeof(InvoiceData));
    private readonly string _connectionString;
    private readonly NAVService _navService;

    public event EventHandler<DownloadProgressEventArgs>? ProgressChanged;
    public event EventHandler<InvoiceDownloadedEventArgs>? InvoiceDownloaded;
    public event EventHandler<InvoiceDownloadErrorEventArgs>? InvoiceDownloadError;
    public event EventHandler<DownloadStatusEventArgs>? DownloadStatusChanged;

    public NavInvoiceDetailedDownloadService(string connectionString, NAVService navService)
    {
        _connectionString = connectionString;
        _navService = navService;
    }

    public Task<DownloadStatistics> GetStatisticsAsync(string direction) => Task.Run(() =>
    {
        using var connection = Open();
        // Counts all four figures in one scan. The INTEGER casts let GetInt32 read them. Statuses
        // other than pending, completed and failed appear only in the total. The aggregate always
        // returns exactly one row, so the single Read is enough.
        using var command = Command(connection, $@"SELECT COUNT(*)::INTEGER, (COUNT(*) FILTER (WHERE {Pending}))::INTEGER,
            (COUNT(*) FILTER (WHERE detailed_download_status = 'completed'))::INTEGER,
            (COUNT(*) FILTER (WHERE detailed_download_status = 'failed'))::INTEGER FROM nav_invoice WHERE invoice_direction = ?", direction);
        using var r = command.ExecuteReader();
        r.Read();
        return new DownloadStatistics(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3));
    });

    /// <summary>A hibás számlákat újra letöltendőre állítja; a következő indítás ismét lekéri őket.</summary>
    public Task RetryFailedInvoicesAsync(string direction) => Task.Run(() =>
    {
        using var connection = Open();
        using var command = Command(connection, "UPDATE nav_invoice SET detailed_download_status = 'pending', detailed_download_error = NULL WHERE invoice_direction = ? AND detailed_download_status = 'failed'", direction);
        command.ExecuteNonQuery();
    });

    /// <summary>
    /// Legfeljebb WorkerCount kérés fut egyszerre. Megszakításkor új kérés nem indul, a futók
    /// befejeződnek, és a metódus kivétel nélkül tér vissza.
    /// </summary>
    public async Task StartDownloadAsync(string direction, CancellationToken cancellationToken)
    {
        // This one connection stays open for the whole run and is shared by every worker, which is
        // why each write locks on it.
        using var connection = Open();
        var invoices = new List<(long Id, string Number, int? BatchIndex, string? SupplierTaxNumber)>();
        // A snapshot taken before the run: rows that become pending afterwards wait for the next
        // start.
        using (var command = Command(connection, $"SELECT id, invoice_number, batch_index, supplier_tax_number FROM nav_invoice WHERE invoice_direction = ? AND {Pending} ORDER BY id", direction))
        using (var r = command.ExecuteReader())
            while (r.Read())
                invoices.Add((r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetInt32(2), r.IsDBNull(3) ? null : r.GetString(3)));

        // Workers update these counters through Interlocked. started counts begun items, done
        // counts finished ones whether they succeeded or failed, and pauseReported keeps the pause
        // message to a single report.
        int total = invoices.Count, started = 0, done = 0, active = 0, failed = 0, pauseReported = 0;
        var clock = Stopwatch.StartNew();
        // Remaining is total minus done, so it includes in-flight requests; the queue is total
        // minus started. For example, total 10, started 6, done 4 gives 6 remaining and 4 queued.
        void Status(string message, bool pause = false) => DownloadStatusChanged?.Invoke(this,
            new DownloadStatusEventArgs(message, Volatile.Read(ref active), total - Volatile.Read(ref done), total - Volatile.Read(ref started), pause));

        Status($"Részletes letöltés indul: {total} számla");
        // The loop's own token is ignored. After cancellation the loop still visits every
        // remaining invoice, but each returns at once and so stays pending. Requests already sent
        // get no token and run to completion.
        await Parallel.ForEachAsync(invoices, new ParallelOptions { MaxDegreeOfParallelism = WorkerCount }, async (invoice, _) =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // Exchange returns the previous value, so only the first worker to see the
                // cancellation reports the pause.
                if (Interlocked.Exchange(ref pauseReported, 1) == 0) Status("Szüneteltetés: a futó lekérések befejezésére vár...", true);
                return;
            }
            Interlocked.Increment(ref started);
            Interlocked.Increment(ref active);
            try
            {
                var response = await _navService.QueryInvoiceDataAsync(invoice.Number, direction, invoice.BatchIndex, invoice.SupplierTaxNumber);
                // Any FuncCode other than OK, including the ERROR results NAVService builds for
                // unreadable replies, goes down the failure path with NAV's message.
                if (response.Result?.FuncCode != "OK")
                    throw new InvalidOperationException(response.Result?.Message ?? "Ismeretlen NAV hiba.");
                var result = response.InvoiceDataResult;
                if (result == null || string.IsNullOrWhiteSpace(result.InvoiceDataContent))
                    throw new InvalidOperationException("A NAV válasz nem tartalmazott számla XML-t.");
                var xml = InvoiceDataHelper.DecodeInvoiceData(result.InvoiceDataContent, result.CompressedContentIndicator);
                var data = (InvoiceData)InvoiceSerializer.Deserialize(new StringReader(xml))!;
                // Batch invoices carry their data one level deeper. If neither place has an
                // invoice, Save still deletes the lines, writes a zero line count and marks the
                // row completed.
                Save(connection, invoice.Id, data.InvoiceMain?.Invoice ?? data.InvoiceMain?.BatchInvoice?.Invoice);
                InvoiceDownloaded?.Invoke(this, new InvoiceDownloadedEventArgs(invoice.Number));
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref failed);
                // The failed-status update locks the same shared connection that Save uses.
                // Exceptions thrown by Save itself also land here.
                lock (connection)
                {
                    using var command = Command(connection, "UPDATE nav_invoice SET detailed_download_status = 'failed', detailed_download_attempted_at = CURRENT_TIMESTAMP, detailed_download_error = ? WHERE id = ?", ex.Message, invoice.Id);
                    command.ExecuteNonQuery();
                }
                InvoiceDownloadError?.Invoke(this, new InvoiceDownloadErrorEventArgs(invoice.Number, ex.Message));
            }
            finally
            {
                Interlocked.Decrement(ref active);
                var count = Interlocked.Increment(ref done);
                // Speed is the number of finished invoices per second since the start; the 0.001
                // floor prevents division by zero. For example, 30 done in 15 s gives 2/s, and
                // with a total of 100 the estimate is (100 − 30) / 2 = 35 s. total is at least 1
                // whenever this runs.
                var speed = count / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                Status($"Részletes letöltés: {count}/{total}");
                ProgressChanged?.Invoke(this, new DownloadProgressEventArgs(count, total, invoice.Number, count * 100.0 / total, speed, TimeSpan.FromSeconds((total - count) / speed)));
            }
        });
        // After cancellation, done counts only the invoices that actually finished. Otherwise done
        // minus failed gives the successes.
        Status(cancellationToken.IsCancellationRequested
            ? $"Letöltés szüneteltetve: {done}/{total} számla feldolgozva"
            : $"Letöltés befejezve: {done - failed} sikeres, {failed} hibás");
    }

    /// <summary>Egy tranzakcióban cseréli a számla tételeit és tölti a fej kivonatban nem szereplő mezőit.</summary>
    private static void Save(DuckDBConnection connection, long id, InvoiceType? invoice)
    {
        // A null invoice gives no lines, and every header value below becomes NULL.
        var lines = invoice?.InvoiceLines?.Lines ?? [];
        var supplier = invoice?.InvoiceHead?.SupplierInfo;
        var customer = invoice?.InvoiceHead?.CustomerInfo;
        var supplierAddress = supplier?.SupplierAddress?.DetailedAddress;
        var customerAddress = customer?.CustomerAddress?.DetailedAddress;
        // The lock keeps other workers off the connection, and the transaction makes the delete,
        // inserts and header update commit together. A rerun therefore replaces the lines and
        // never duplicates them.
        lock (connection)
        {
            using var transaction = connection.BeginTransaction();
            using (var delete = Command(connection, "DELETE FROM nav_invoice_lines WHERE nav_invoice_id = ?", id))
                delete.ExecuteNonQuery();
            foreach (var l in lines)
            {
                var normal = l.LineAmountsNormal;
                var simplified = l.LineAmountsSimplified;
                // A line carries either normal or simplified amounts. The VAT rate comes from
                // whichever block is present, and the gross amount prefers the normal one.
                var rate = normal?.LineVatRate ?? simplified?.LineVatRate;
                // line_amount_simplified is 1 or 0, never NULL. vat_content is kept only for
                // simplified lines. Product codes become a JSON array of {category, value}
                // objects, or NULL when there are none.
                using var insert = Command(connection, @"INSERT INTO nav_invoice_lines (nav_invoice_id, line_number, line_description, quantity,
                    unit_of_measure, unit_price, unit_price_huf, line_net_amount, line_net_amount_huf, line_vat_amount, line_vat_amount_huf,
                    line_gross_amount, line_gross_amount_huf, line_amount_simplified, vat_percentage, vat_content, vat_exemption, vat_out_of_scope,
                    vat_domestic_reverse_charge, no_vat_charge, margin_scheme_indicator, line_expression_indicator, intermediated_service,
                    advance_indicator, product_codes) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    id, l.LineNumber, l.LineDescription, l.Quantity, l.UnitOfMeasure, l.UnitPrice, l.UnitPriceHUF,
                    normal?.LineNetAmountData?.LineNetAmount, normal?.LineNetAmountData?.LineNetAmountHUF,
                    normal?.LineVatData?.LineVatAmount, normal?.LineVatData?.LineVatAmountHUF,
                    normal?.LineGrossAmountData?.LineGrossAmountNormal ?? simplified?.LineGrossAmountSimplified,
                    normal?.LineGrossAmountData?.LineGrossAmountNormalHUF ?? simplified?.LineGrossAmountSimplifiedHUF,
                    Flag(simplified != null), rate?.VatPercentage, simplified != null ? rate?.VatContent : null,
                    rate?.VatExemption?.Case, rate?.VatOutOfScope?.Case, Flag(rate?.VatDomesticReverseCharge), Flag(rate?.NoVatCharge),
                    rate?.MarginSchemeIndicator, Flag(l.LineExpressionIndicator), Flag(l.IntermediatedService), Flag(l.AdvanceData?.AdvanceIndicator),
                    l.ProductCodes is { ProductCodes.Count: > 0 } codes
                        ? JsonSerializer.Serialize(codes.ProductCodes.Select(c => new { category = c.ProductCodeCategory, value = c.ProductCodeValue }))
                        : null);
                insert.ExecuteNonQuery();
            }
            // Fills the header fields the digest did not have, stores the number of lines saved,
            // and records completion with the error cleared.
            using (var update = Command(connection, @"UPDATE nav_invoice SET supplier_postal_code = ?, supplier_city = ?, supplier_country_code = ?,
                customer_postal_code = ?, customer_city = ?, customer_country_code = ?, supplier_bank_account_number = ?, customer_vat_status = ?,
                line_count = ?, detailed_download_status = 'completed', detailed_download_attempted_at = CURRENT_TIMESTAMP,
                detailed_download_completed_at = CURRENT_TIMESTAMP, detailed_download_error = NULL WHERE id = ?",
                supplierAddress?.PostalCode, supplierAddress?.City, supplierAddress?.CountryCode, customerAddress?.PostalCode, customerAddress?.City, customerAddress?.CountryCode,
                supplier?.SupplierBankAccountNumber, customer?.CustomerVatStatus, lines.Count, id))
                update.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// true becomes 1, false becomes 0 and null becomes NULL.
    /// </summary>
    private static int? Flag(bool? value) => value.HasValue ? (value.Value ? 1 : 0) : null;

    private DuckDBConnection Open() => DatabaseConnectionHelper.CreateConnection(_connectionString);

    /// <summary>
    /// Parameters bind positionally to the ? marks in the order given. null and empty strings are
    /// both stored as NULL.
    /// </summary>
    private static DuckDBCommand Command(DuckDBConnection connection, string sql, params object?[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var value in values)
            command.Parameters.Add(new DuckDBParameter(value is null or "" ? DBNull.Value : value));
        return command;
    }

    public record DownloadStatistics(int TotalCount, int PendingCount, int CompletedCount, int FailedCount);
    public record DownloadProgressEventArgs(int CurrentIndex, int TotalCount, string InvoiceNumber, double ProgressPercentage, double DownloadSpeed, TimeSpan EstimatedTimeRemaining);
    public record InvoiceDownloadedEventArgs(string InvoiceNumber);
    public record InvoiceDownloadErrorEventArgs(string InvoiceNumber, string ErrorMessage);
    /// <summary>
    /// RemainingInvoiceCount counts invoices not yet finished, including running ones; QueueSize
    /// counts those not yet started.
    /// </summary>
    public record DownloadStatusEventArgs(string Message, int ActiveWorkerCount, int RemainingInvoiceCount, int QueueSize, bool PausePending);
}
