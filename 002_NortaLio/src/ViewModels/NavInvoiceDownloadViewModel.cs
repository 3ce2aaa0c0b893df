/*
 * Downloads invoice digests from the Hungarian tax authority's NAV API and stores them in a local
 * DuckDB table called nav_invoice, behind a WPF view. The constructor sets a default date range
 * and builds the NAV client from the stored technical user. The download command rebuilds that
 * client, then works through each requested direction, each date period of up to 31 days, and each
 * result page in turn. The pages of one period are gathered in memory and written to the database
 * in one pass. Only after that write are they added to the bound Invoices collection on the UI
 * thread.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.ViewModels;

public partial class NavInvoiceDownloadViewModel : ObservableObject
{
    /// <summary>
    /// Used both to load the NAV technical user and as the Data Source of each DuckDB connection
    /// opened when saving.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Stays null until a technical user is found; the command guard and both download methods test
    /// it before any query.
    /// </summary>
    private NAVService? _navService;

    [ObservableProperty]
    private DateTime _dateFrom;

    [ObservableProperty]
    private DateTime _dateTo;

    [ObservableProperty]
    private bool _useInvoiceIssueDate = true;

    [ObservableProperty]
    private bool _useInsertDate;

    /// <summary>
    /// Only "BOTH" and "OUTBOUND" are compared in code; any other value is passed unchanged to the
    /// NAV query.
    /// </summary>
    [ObservableProperty]
    private string _invoiceDirection = "BOTH"; // Kötelező mező, OUTBOUND, INBOUND vagy BOTH

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private string _statusMessage = "Készen áll a letöltésre";

    [ObservableProperty]
    private string _navEnvironment = default!;

    [ObservableProperty]
    private ObservableCollection<InvoiceDigestType> _invoices = new();

    [ObservableProperty]
    private int _currentPage;

    [ObservableProperty]
    private int _totalPages;

    [ObservableProperty]
    private int _downloadedCount;

    /// <summary>
    /// InitializeDateRange runs first, so the date fields are set even when no technical user
    /// exists and the status shows the error instead.
    /// </summary>
    public NavInvoiceDownloadViewModel(string connectionString)
    {
        _connectionString = connectionString;

        InitializeDateRange();
        InitializeNavService();
    }

    private void InitializeDateRange()
    {
        // Alapértelmezett: elmúlt 30 nap
        DateFrom = DateTime.Now.AddDays(-30);
        DateTo = DateTime.Now;

        // Ha actual_year be van állítva, akkor használja azt
        if (AppSettings.Instance.HasOpenCompany)
        {
            var company = AppSettings.Instance.OpenCompanyInfo;
            if (company != null && !string.IsNullOrWhiteSpace(company.CegEv))
            {
                // The company year replaces the 30-day default with a whole calendar year, e.g.
                // "2024" gives 2024-01-01..2024-12-31; an unparsable year keeps the default.
                if (int.TryParse(company.CegEv, out int year))
                {
                    DateFrom = new DateTime(year, 1, 1);
                    DateTo = new DateTime(year, 12, 31);
                }
            }
        }
    }

    private void InitializeNavService()
    {
        // NAV technikai felhasználó betöltése
        var technicalUser = NavTechnicalUserService.GetTechnicalUser(_connectionString);

        if (technicalUser == null)
        {
            StatusMessage = "HIBA: Nincs NAV technikai felhasználó beállítva!";
            return;
        }

        // Konfiguráció létrehozása
        var config = NAVConfiguration.CreateFromTechnicalUser(technicalUser);
        // Only the exact string "TEST" selects the test endpoint; any other stored value connects
        // to production.
        var useTestEnvironment = technicalUser.Environment == "TEST";

        _navService = new NAVService(config, useTestEnvironment);

        var apiUrl = useTestEnvironment
            ? "api-test.onlineszamla.nav.gov.hu"
            : "api.onlineszamla.nav.gov.hu";

        NavEnvironment = technicalUser.Environment;
        StatusMessage = $"NAV kapcsolat inicializálva - Környezet: {technicalUser.Environment} ({apiUrl})";
    }

    /// <summary>
    /// Runs the whole download and reports the outcome in a dialog. Any exception from a direction,
    /// period or save ends the run, shows the message, and resets IsDownloading in finally.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // Környezet ellenőrzése letöltés előtt
        InitializeNavService();

        if (_navService == null)
        {
            Dialog.Error("A NAV szolgáltatás nincs inicializálva. Ellenőrizze a technikai felhasználó beállításokat!", "Hiba");
            return;
        }

        IsDownloading = true;
        // Counters are reset only here, once per run, so with BOTH the OUTBOUND and INBOUND
        // results add up in DownloadedCount and Invoices.
        Invoices.Clear();
        DownloadedCount = 0;
        CurrentPage = 0;
        TotalPages = 0;

        try
        {
            // BOTH esetén mindkettőt letöltjük
            if (InvoiceDirection == "BOTH")
            {
                StatusMessage = "Kimenő számlák letöltése folyamatban...";
                // The directions run one after another, never in parallel; an exception in
                // OUTBOUND skips INBOUND entirely.
                await DownloadForDirectionAsync("OUTBOUND");

                StatusMessage = "Bejövő számlák letöltése folyamatban...";
                await DownloadForDirectionAsync("INBOUND");

                StatusMessage = $"Letöltés kész! Összesen {DownloadedCount} számla letöltve (OUTBOUND + INBOUND).";
                Dialog.Info(
                    $"A letöltés sikeresen befejeződött!\n\n" +
                    $"Letöltött számlák összesen: {DownloadedCount} db\n" +
                    $"Összes oldal: {TotalPages}",
                    "Sikeres letöltés");
            }
            else
            {
                // Egyetlen irány letöltése
                await DownloadForDirectionAsync(InvoiceDirection);

                StatusMessage = $"Letöltés kész! {DownloadedCount} számla letöltve.";
                Dialog.Info(
                    $"A letöltés sikeresen befejeződött!\n\n" +
                    $"Letöltött számlák: {DownloadedCount} db\n" +
                    $"Összes oldal: {TotalPages}",
                    "Sikeres letöltés");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Hiba: {ex.Message}";
            Dialog.Error($"Hiba történt a letöltés során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            IsDownloading = false;
        }
    }

    private async Task DownloadForDirectionAsync(string direction)
    {
        // Dátumtartomány felosztása 30 napos időszakokra
        var dateRanges = SplitDateRangeInto30DayPeriods(DateFrom, DateTo);
        int totalRanges = dateRanges.Count;
        int currentRangeIndex = 0;

        // Any direction other than "OUTBOUND" gets the inbound label in the status text.
        string directionLabel = direction == "OUTBOUND" ? "kimenő" : "bejövő";
        StatusMessage = $"{directionLabel} számlák letöltése {totalRanges} időszakban...";

        // A whole year of 365 or 366 days splits into 12 periods, because 11 full 31-day periods
        // leave 24 or 25 days. If DateFrom is after DateTo the list is empty and nothing is
        // queried.
        foreach (var (periodStart, periodEnd) in dateRanges)
        {
            currentRangeIndex++;
            StatusMessage = $"{directionLabel} - Időszak {currentRangeIndex}/{totalRanges}: {periodStart:yyyy.MM.dd} - {periodEnd:yyyy.MM.dd}";

            await DownloadInvoicesForPeriodAsync(periodStart, periodEnd, direction);

            // Kis szünet az időszakok között
            if (currentRangeIndex < totalRanges)
            {
                // The pause is skipped after the last period, so 12 periods add 11 seconds of
                // waiting per direction.
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// Felosztja az adott dátumtartományt 30 napos időszakokra
    /// </summary>
    private List<(DateTime Start, DateTime End)> SplitDateRangeInto30DayPeriods(DateTime start, DateTime end)
    {
        var ranges = new List<(DateTime, DateTime)>();
        var currentStart = start;

        // Each period spans up to 31 calendar days, inclusive, and the next one starts the day
        // after, so no day is queried twice. Example: 2024-01-01 to 2024-03-15 gives 01-01..01-31,
        // 02-01..03-02 and 03-03..03-15. The end day belongs to the range, so a one-day range
        // gives one period.
        while (currentStart <= end)
        {
            // AddDays(30) on an inclusive start gives a 31-day span; clamping to end keeps the
            // last period inside the requested range.
            var currentEnd = currentStart.AddDays(30);
            if (currentEnd > end)
            {
                currentEnd = end;
            }

            ranges.Add((currentStart, currentEnd));
            currentStart = currentEnd.AddDays(1); // Következő időszak 1 nappal később kezdődik
        }

        return ranges;
    }

    /// <summary>
    /// Letölti és adatbázisba menti egy adott időszak számláit
    /// </summary>
    private async Task DownloadInvoicesForPeriodAsync(DateTime periodStart, DateTime periodEnd, string direction)
    {
        // Fetches every page of one period and direction, collecting the digests, then saves them
        // together.
        if (_navService == null) return;

        int page = 1;
        bool hasMorePages = true;
        int periodPageCount = 0;
        var periodInvoices = new List<InvoiceDigestType>();

        // Oldalak letöltése ebben az időszakban
        while (hasMorePages)
        {
            // CurrentPage always refers to the page of the current period; it restarts at 1 for
            // each period.
            CurrentPage = page;
            periodPageCount++;
            StatusMessage = $"Időszak: {periodStart:yyyy.MM.dd} - {periodEnd:yyyy.MM.dd} | Oldal: {page}";

            var response = await _navService.QueryInvoiceDigestAsync(
                periodStart,
                periodEnd,
                direction,
                page,
                UseInsertDate
            );

            // A non-OK function code stops paging for this period only; pages already collected
            // are still saved below, and the next period continues.
            if (response.Result.FuncCode != "OK")
            {
                Dialog.Error($"Hiba a letöltés során:\n\n{response.Result.Message}\n\nIdőszak: {periodStart:yyyy.MM.dd} - {periodEnd:yyyy.MM.dd}", "NAV API hiba");
                break;
            }

            // A missing digest result also ends the period silently, with no dialog.
            var digestResult = response.InvoiceDigestResult;
            if (digestResult == null)
            {
                break;
            }

            TotalPages += digestResult.AvailablePage;

            // Számlák hozzáadása a gyűjteményhez
            periodInvoices.AddRange(digestResult.InvoiceDigests);

            // Statisztika frissítése
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The count goes up as soon as a page arrives, before the rows are saved, so it
                // counts digests received rather than rows inserted.
                DownloadedCount += digestResult.InvoiceDigests.Count;
            });

            // With AvailablePage = 3, pages 1, 2 and 3 are requested; after page 3, 3 < 3 is false
            // and the loop ends. An AvailablePage of 0 stops after the first request.
            hasMorePages = page < digestResult.AvailablePage;
            page++;

            // Rate limiting
            if (hasMorePages)
            {
                await Task.Delay(500);
            }
        }

        // Minden rekord mentése az adatbázisba
        if (periodInvoices.Count > 0)
        {
            // Runs only when at least one digest arrived, so an empty period opens no database
            // connection.
            StatusMessage = $"Időszak {periodStart:yyyy.MM.dd} - {periodEnd:yyyy.MM.dd} mentése az adatbázisba...";
            await SavePeriodInvoicesToDatabaseAsync(periodStart, periodEnd, periodInvoices, direction);
        }
    }

    /// <summary>
    /// Menti egy időszak számláit az adatbázisba
    /// </summary>
    private async Task SavePeriodInvoicesToDatabaseAsync(DateTime periodStart, DateTime periodEnd, List<InvoiceDigestType> invoices, string direction)
    {
        // The database work runs on a thread-pool thread to keep the UI responsive. A new
        // connection is opened and disposed for each period.
        await Task.Run(() =>
        {
            try
            {
                using var connection = new DuckDBConnection($"Data Source={_connectionString};");
                connection.Open();

                // Batch insert - 100 rekord/batch
                int batchSize = 100;
                int totalInserted = 0;

                // The rows go out as multi-row INSERT statements of up to 100 rows each; 250
                // invoices give batches of 100, 100 and 50, each in its own command.
                for (int i = 0; i < invoices.Count; i += batchSize)
                {
                    var batch = invoices.Skip(i).Take(batchSize).ToList();

                    using var command = connection.CreateCommand();

                    // Batch INSERT SQL összeállítása
                    var valuesClauses = new List<string>();
                    var allParameters = new List<DuckDBParameter>();

                    for (int j = 0; j < batch.Count; j++)
                    {
                        var invoice = batch[j];

                        // Tax number rövidítése 8 karakterre
                        var supplierTaxNumber = TruncateTaxNumber(invoice.SupplierTaxNumber);
                        var supplierGroupMemberTaxNumber = TruncateTaxNumber(invoice.SupplierGroupMemberTaxNumber);
                        var customerTaxNumber = TruncateTaxNumber(invoice.CustomerTaxNumber);
                        var customerGroupMemberTaxNumber = TruncateTaxNumber(invoice.CustomerGroupMemberTaxNumber);

                        // The tax_number key column takes the truncated supplier tax number for
                        // both directions, falling back to an empty string instead of null when
                        // the supplier number is missing.
                        var tax_number = supplierTaxNumber ?? "";

                        // Dátumok parse-olása
                        DateTime issueDate;
                        // An unparsable issue date is stored as DateTime.MinValue instead of
                        // failing the batch. Parsing uses the current culture.
                        if (!DateTime.TryParse(invoice.InvoiceIssueDate, out issueDate))
                        {
                            issueDate = DateTime.MinValue;
                        }

                        // Delivery and payment dates become NULL when missing or unparsable,
                        // unlike the issue date.
                        DateTime? deliveryDate = !string.IsNullOrEmpty(invoice.InvoiceDeliveryDate)
                            ? (DateTime.TryParse(invoice.InvoiceDeliveryDate, out var d) ? d : null)
                            : null;
                        DateTime? paymentDate = !string.IsNullOrEmpty(invoice.PaymentDate)
                            ? (DateTime.TryParse(invoice.PaymentDate, out var p) ? p : null)
                            : null;

                        // Each row adds 29 positional placeholders, and the 29 parameters below
                        // must follow the column order of the INSERT exactly. A full batch binds
                        // 2900 parameters.
                        valuesClauses.Add("(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");

                        allParameters.Add(new DuckDBParameter(direction));
                        allParameters.Add(new DuckDBParameter(tax_number));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceNumber));
                        allParameters.Add(new DuckDBParameter(invoice.OriginalInvoiceNumber ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(issueDate));
                        allParameters.Add(new DuckDBParameter(supplierTaxNumber ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(supplierGroupMemberTaxNumber ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.SupplierName));
                        allParameters.Add(new DuckDBParameter(customerTaxNumber ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(customerGroupMemberTaxNumber ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.CustomerName ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceOperation));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceCategory));
                        allParameters.Add(new DuckDBParameter(invoice.Source ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceNetAmount));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceVatAmount));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceGrossAmount));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceNetAmountHUF));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceVatAmountHUF));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceGrossAmountHUF));
                        allParameters.Add(new DuckDBParameter(invoice.Currency ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.ExchangeRate));
                        allParameters.Add(new DuckDBParameter(invoice.ModificationIndex ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.BatchIndex ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(deliveryDate ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(paymentDate ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.PaymentMethod ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.InvoiceAppearance ?? (object)DBNull.Value));
                        allParameters.Add(new DuckDBParameter(invoice.TransactionId));
                    }

                    // Batch INSERT SQL összeállítása
                    command.CommandText = $@"
                                INSERT INTO nav_invoice (
                                    invoice_direction,
                                    tax_number,
                                    invoice_number,
                                    original_invoice_number,
                                    issue_date,
                                    supplier_tax_number,
                                    supplier_group_member_tax_number,
                                    supplier_name,
                                    customer_tax_number,
                                    customer_group_member_tax_number,
                                    customer_name,
                                    invoice_operation,
                                    invoice_category,
                                    source,
                                    invoice_net_amount,
                                    invoice_vat_amount,
                                    invoice_gross_amount,
                                    invoice_net_amount_huf,
                                    invoice_vat_amount_huf,
                                    invoice_gross_amount_huf,
                                    currency_code,
                                    exchange_rate,
                                    modification_index,
                                    batch_index,
                                    delivery_date,
                                    payment_date,
                                    payment_method,
                                    invoice_appearance,
                                    transaction_id
                                ) VALUES {string.Join(", ", valuesClauses)}
                                ON CONFLICT (invoice_number, invoice_direction, tax_number) DO NOTHING";

                    // Paraméterek hozzáadása
                    foreach (var param in allParameters)
                    {
                        command.Parameters.Add(param);
                    }

                    // Rows whose invoice number, direction and tax number already exist are
                    // skipped by ON CONFLICT DO NOTHING, so downloading an overlapping range again
                    // adds no duplicates.
                    var affected = command.ExecuteNonQuery();
                    totalInserted += affected;
                }

                // UI frissítése
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Invoices is bound to the UI, so it is filled through the dispatcher. All
                    // digests of the period are added here, including ones the database skipped as
                    // duplicates.
                    foreach (var invoice in invoices)
                    {
                        Invoices.Add(invoice);
                    }
                });
            }
            catch (Exception)
            {
                throw;
            }
        });
    }

    /// <summary>
    /// Adóazonosító rövidítése 8 karakterre
    /// </summary>
    private static string? TruncateTaxNumber(string? taxNumber)
    {
        // Keeps at most the first 8 characters, e.g. "12345678-2-42" becomes "12345678"; null or
        // empty input gives null, which is stored as NULL.
        if (string.IsNullOrEmpty(taxNumber))
            return null;

        return taxNumber.Length > 8 ? taxNumber.Substring(0, 8) : taxNumber;
    }

    private bool CanDownload()
    {
        // Enabled only when no download is running, a NAV client exists, the range is ordered, and
        // one of the two date modes is selected.
        return !IsDownloading
            && _navService != null
            && DateFrom <= DateTo
            && (UseInvoiceIssueDate || UseInsertDate);
    }

    partial void OnUseInvoiceIssueDateChanged(bool value)
    {
        // Together with OnUseInsertDateChanged this keeps the two date modes exclusive: switching
        // one on switches the other off. UseInsertDate alone is passed to the query.
        if (value) UseInsertDate = false;
    }

    partial void OnUseInsertDateChanged(bool value)
    {
        if (value) UseInvoiceIssueDate = false;
    }

    [RelayCommand]
    private void Cancel()
    {
        StatusMessage = "Letöltés megszakítva";
    }
}
