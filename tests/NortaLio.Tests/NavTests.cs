using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using NortaLio.Helpers;

namespace NortaLio.Tests;

// NORTALIO_NAV_URL is process-wide: NavAuditTests sets it too, so the two never run at once.
[Collection(nameof(AppSettings))]
public class NavTests : IDisposable
{
    /// <summary>
    /// Signing key of the technical user: the digest test succeeds with it, while the test that
    /// uses another key gets the API's signature error.
    /// </summary>
    private const string SigningKey = "ab-12cd-34ef-5678-9abc-def01234567";
    private static readonly DateTime Jan1 = new(2024, 1, 1), Jan31 = new(2024, 1, 31);
    /// <summary>
    /// Each test instance gets its own temp folder, so tests can rename or compress invoice files
    /// without touching the shared Data/Nav copy.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("nav").FullName;
    private readonly string _data;
    private readonly NavOnlineServer _server;

    public NavTests()
    {
        _data = Path.Combine(_dir, "data");
        foreach (var file in Directory.GetFiles(SampleCompany.Data("Nav"), "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to Data/Nav, so subfolders such as invoices keep
            // their place under the copy.
            var target = Path.Combine(_data, Path.GetRelativePath(SampleCompany.Data("Nav"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // A page size of two makes the three outbound invoices take two digest pages, which
        // exercises the page loop in Download.
        _server = Serve(_data, pageSize: 2);
    }

    public void Dispose()
    {
        // The server is stopped before its folder is deleted, because it serves files from that
        // folder.
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task DigestDownloadStoresBothDirectionsOfThePeriodOnce()
    {
        var company = Company(SigningKey);
        var vm = new NavInvoiceDownloadViewModel(company);
        // The view model reads TEST from the technical user that Company inserts.
        Assert.Equal("TEST", vm.NavEnvironment);
        // The view model's own page loop and insert end in Application.Current.Dispatcher (WPF), so its service drives the same calls here.
        var nav = (NAVService)typeof(NavInvoiceDownloadViewModel).GetField("_navService", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;
        // The periods the view model's loop queries: the end day belongs to the range, even where it starts a period of its own.
        var split = typeof(NavInvoiceDownloadViewModel).GetMethod("SplitDateRangeInto30DayPeriods", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Jan 1 to Feb 1 gives two periods: Jan 1–31 (31 days counting both ends) and then Feb 1
        // alone, because the end day still falls inside the range.
        Assert.Equal([(Jan1, Jan31), (Jan31.AddDays(1), Jan31.AddDays(1))], (List<(DateTime, DateTime)>)split.Invoke(vm, [Jan1, Jan31.AddDays(1)])!);
        // Every period and direction is downloaded twice; the ON CONFLICT clause in Download keeps
        // the expected single row per invoice.
        for (var run = 0; run < 2; run++)
            foreach (var direction in new[] { "OUTBOUND", "INBOUND" })
                Assert.Null(await Download(nav, company, direction, Jan1, Jan31));

        // Rows are sorted by direction, then number; an empty original number leaves two spaces,
        // and the EUR invoice keeps its digest rate of 390 while the HUF ones have 1.
        Assert.Equal(["INBOUND B-001 CREATE  33333333 HUF 1", "OUTBOUND K-001 CREATE  11111111 HUF 1", "OUTBOUND K-002 CREATE  11111111 EUR 390",
            "OUTBOUND K-003 MODIFY K-001 11111111 HUF 1"],
            Sql(company, "SELECT invoice_direction, invoice_number, invoice_operation, original_invoice_number, supplier_tax_number, currency_code, exchange_rate FROM nav_invoice ORDER BY 1, 2"));
    }

    [Fact]
    public async Task WrongSigningKeyGetsTheApiErrorAndNoRows()
    {
        var company = Company("rossz-kulcs");
        Assert.Equal("Helytelen kérés aláírás!", await Download(Service(company), company, "OUTBOUND", Jan1, Jan31));
        Assert.Equal(["0"], Sql(company, "SELECT COUNT(*) FROM nav_invoice"));
    }

    [Fact]
    public async Task DetailedDownloadFillsLinesAndRetriesTheInvoiceTheServerLacked()
    {
        var company = Company(SigningKey);
        var nav = Service(company);
        await Download(nav, company, "OUTBOUND", Jan1, Jan31);
        await Download(nav, company, "INBOUND", Jan1, Jan31);
        var k002 = Path.Combine(_data, "invoices", "K-002.xml");
        // K-002 is left only as a gzip copy, yet its line is still expected below, so the detailed
        // download has to succeed from the compressed file.
        using (var gz = new GZipStream(File.Create(k002 + ".gz"), CompressionLevel.Optimal)) gz.Write(File.ReadAllBytes(k002));
        File.Delete(k002);
        var b001 = Path.Combine(_data, "invoices", "B-001.xml");
        // B-001 is moved out of the served folder so its detail query fails; it is put back later
        // to test the retry.
        File.Move(b001, Path.Combine(_dir, "B-001.xml"));
        // K-001 is still served normally after the folder changes, so only B-001 is missing.
        Assert.Equal("OK", (await nav.QueryInvoiceDataAsync("K-001", "OUTBOUND", 1, null)).Result.FuncCode);
        var service = new NavInvoiceDetailedDownloadService(company, nav);
        var errors = new List<string>();
        service.InvoiceDownloadError += (_, e) => errors.Add(e.InvoiceNumber + ": " + e.ErrorMessage);

        // With a token already cancelled, no invoice is processed: all three outbound invoices
        // stay in the second count, which is the "not yet downloaded" one.
        await service.StartDownloadAsync("OUTBOUND", new CancellationToken(true));
        Assert.Equal(new(3, 3, 0, 0), await service.GetStatisticsAsync("OUTBOUND"));
        await service.StartDownloadAsync("OUTBOUND", CancellationToken.None);
        await service.StartDownloadAsync("INBOUND", CancellationToken.None);
        // After a full run the three outbound invoices have moved from the second count to the
        // third, while the inbound invoice the server lacked lands in the fourth.
        Assert.Equal(new(3, 0, 3, 0), await service.GetStatisticsAsync("OUTBOUND"));
        Assert.Equal(new(1, 0, 0, 1), await service.GetStatisticsAsync("INBOUND"));
        Assert.Equal(["B-001: A NAV válasz nem tartalmazott számla XML-t."], errors);

        // K-001 has two lines, the second at 0 VAT with exemption AAM; K-002's net of 117000 is
        // three times its unit price of 39000; K-003, the modification, has a negative net; only
        // K-002 has a product code.
        Assert.Equal(["K-001 2 Budapest 2000 1 100000 100000 0.27  ", "K-001 2 Budapest 2000 2 25000 50000 0 AAM ",
            "K-002 1 Budapest 2000 1 39000 117000 0.27  85234910", "K-003 1 Budapest 2000 1 10000 -10000 0.27  "], Sql(company, """
            SELECT n.invoice_number, n.line_count, n.supplier_city, n.customer_postal_code, l.line_number, l.unit_price_huf, l.line_net_amount_huf,
                   l.vat_percentage, l.vat_exemption, json_extract_string(l.product_codes, '$[0].value')
            FROM nav_invoice n JOIN nav_invoice_lines l ON l.nav_invoice_id = n.id ORDER BY 1, 5
            """));

        File.Move(Path.Combine(_dir, "B-001.xml"), b001);
        // Once its file is back, retrying puts the failed inbound invoice back among the pending
        // ones, and the next run completes it.
        await service.RetryFailedInvoicesAsync("INBOUND");
        Assert.Equal(new(1, 1, 0, 0), await service.GetStatisticsAsync("INBOUND"));
        await service.StartDownloadAsync("INBOUND", CancellationToken.None);
        // One line, status completed, and a NULL error shown as the trailing empty value.
        Assert.Equal(["1 completed "], Sql(company, "SELECT COUNT(l.id), n.detailed_download_status, n.detailed_download_error FROM nav_invoice n JOIN nav_invoice_lines l ON l.nav_invoice_id = n.id WHERE n.invoice_number = 'B-001' GROUP BY ALL"));
    }

    [Fact]
    public async Task TaxpayerLookupReadsTheNameTaxNumberAndSeatOfAValidTaxpayer()
    {
        var nav = new NAVService(new NAVConfiguration { Login = "tesztlogin1", Password = "Jelszo123!", TaxNumber = "11111111", SignKey = SigningKey }, false);

        var taxpayer = await nav.QueryTaxpayerAsync("22222222");
        Assert.True(taxpayer.TaxpayerValidity);
        Assert.Equal("PÉLDA SZOLGÁLTATÓ KORLÁTOLT FELELŐSSÉGŰ TÁRSASÁG", taxpayer.TaxpayerData.TaxpayerName);
        // The tax number is joined from its three parts: taxpayer id, VAT code and county code.
        Assert.Equal("22222222-2-13", $"{taxpayer.TaxpayerData.TaxNumberDetail.TaxpayerId}-{taxpayer.TaxpayerData.TaxNumberDetail.VatCode}-{taxpayer.TaxpayerData.TaxNumberDetail.CountyCode}");
        Assert.Equal("SZENTENDRE", taxpayer.TaxpayerData.TaxpayerAddressList.TaxpayerAddressItems.Single(a => a.TaxpayerAddressType == "HQ").TaxpayerAddress.City);
        Assert.False((await nav.QueryTaxpayerAsync("99999999")).TaxpayerValidity);
    }

    [Fact]
    public void RequestSignatureAndPasswordHashFollowTheNavV3Rules()
    {
        // SHA3-512 of requestId + UTC timestamp as yyyyMMddHHmmss + signing key; SHA-512 of the password; both upper-case hex.
        Assert.Equal("7A5FDA6F44AD1AEBF5BB3ED66706A6B71B419C7E16AECCAAA079D7AF83F5663B12A33D7B2EF4E7F2A146D980FC6D9099DA866426BA5C6A5DAC19DF3D8C3458AE",
            CryptoHelper.GenerateRequestSignature("RID1", "2024-05-06T07:08:09.123Z", "key"));
        Assert.Equal("A4284D97A863813ADDC2C81DFAA4098DAAAF6F91FC546710FC9D2916405FF0CAF5DEB7E7F9220F1E5C43CE506AE8616284D1048C63E8BF34834BDC2F1DDD68F4",
            CryptoHelper.HashPassword("Jelszo123!"));
        // The timestamp has the same ISO UTC form with milliseconds that the signature input above
        // uses.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", CryptoHelper.GetTimestamp());
    }

    /// <summary>The NAV stand-in on 127.0.0.1 serving the folder; NAVService finds it through NORTALIO_NAV_URL.</summary>
    internal static NavOnlineServer Serve(string data, int pageSize = 100)
    {
        // The server is started before its BaseAddress is read and published.
        var server = new NavOnlineServer(data, pageSize);
        server.Start();
        Environment.SetEnvironmentVariable("NORTALIO_NAV_URL", server.BaseAddress);
        return server;
    }

    /// <summary>
    /// The digest pages of the period stored as NavInvoiceDownloadViewModel.SavePeriodInvoicesToDatabaseAsync does (its 29 columns;
    /// the method ends in WPF's Dispatcher); the API's message when it answers with an error.
    /// </summary>
    internal static async Task<string?> Download(NAVService nav, string company, string direction, DateTime from, DateTime to)
    {
        // Keeps the first eight characters of a tax number, so "11111111-2-41" becomes "11111111";
        // null or empty becomes NULL.
        static object? Tax(string? t) => string.IsNullOrEmpty(t) ? null : t.Length > 8 ? t[..8] : t;
        // Dates that fail to parse are stored as NULL; the issue date instead falls back to
        // DateTime.MinValue.
        static object? Date(string? s) => DateTime.TryParse(s, out var v) ? v : null;
        // pages starts at 1 so the first request always runs, then takes AvailablePage from each
        // answer; with a page size of two, the three outbound invoices need pages 1 and 2.
        for (int page = 1, pages = 1; page <= pages; page++)
        {
            var response = await nav.QueryInvoiceDigestAsync(from, to, direction, page, false);
            // An error page stops the loop; rows stored from earlier pages remain.
            if (response.Result.FuncCode != "OK") return response.Result.Message;
            pages = response.InvoiceDigestResult.AvailablePage;
            foreach (var d in response.InvoiceDigestResult.InvoiceDigests)
                SampleCompany.Exec(company, """
                    INSERT INTO nav_invoice (invoice_direction, tax_number, invoice_number, original_invoice_number, issue_date, supplier_tax_number,
                        supplier_group_member_tax_number, supplier_name, customer_tax_number, customer_group_member_tax_number, customer_name, invoice_operation,
                        invoice_category, source, invoice_net_amount, invoice_vat_amount, invoice_gross_amount, invoice_net_amount_huf, invoice_vat_amount_huf,
                        invoice_gross_amount_huf, currency_code, exchange_rate, modification_index, batch_index, delivery_date, payment_date, payment_method,
                        invoice_appearance, transaction_id) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
                    ON CONFLICT (invoice_number, invoice_direction, tax_number) DO NOTHING
                    """, direction, Tax(d.SupplierTaxNumber) ?? "", d.InvoiceNumber, d.OriginalInvoiceNumber, Date(d.InvoiceIssueDate) ?? DateTime.MinValue,
                    Tax(d.SupplierTaxNumber), Tax(d.SupplierGroupMemberTaxNumber), d.SupplierName, Tax(d.CustomerTaxNumber), Tax(d.CustomerGroupMemberTaxNumber),
                    d.CustomerName, d.InvoiceOperation, d.InvoiceCategory, d.Source, d.InvoiceNetAmount, d.InvoiceVatAmount, d.InvoiceGrossAmount,
                    d.InvoiceNetAmountHUF, d.InvoiceVatAmountHUF, d.InvoiceGrossAmountHUF, d.Currency, d.ExchangeRate, d.ModificationIndex, d.BatchIndex,
                    Date(d.InvoiceDeliveryDate), Date(d.PaymentDate), d.PaymentMethod, d.InvoiceAppearance, d.TransactionId);
        }
        // Null means every page was answered OK and stored.
        return null;
    }

    internal static NAVService Service(string company)
    {
        // The company made by Company always has a technical user, so the result is not checked
        // for null.
        var user = NavTechnicalUserService.GetTechnicalUser(company)!;
        // The service is pointed at the test environment only when the stored user's environment
        // is TEST.
        return new NAVService(NAVConfiguration.CreateFromTechnicalUser(user), user.Environment == "TEST");
    }

    private static string Company(string signingKey)
    {
        var path = SampleCompany.CreateEmpty();
        // Tax number 11111111-2-41 matches the eight-digit supplier number of the outbound
        // digests.
        SampleCompany.Exec(path, "INSERT INTO nav_technical_user (login, password, signing_key, exchange_key, tax_number, environment) VALUES (?, ?, ?, ?, ?, 'TEST')",
            "tesztlogin1", "Jelszo123!", signingKey, "cserekulcs", "11111111-2-41");
        return path;
    }

    /// <summary>Rows as their values joined by spaces (decimals without trailing zeros, NULL as empty).</summary>
    private static List<string> Sql(string path, string sql) => [.. SampleCompany.Query(path, sql).Rows.Cast<DataRow>()
        .Select(r => string.Join(" ", r.ItemArray.Select(v => v is decimal d ? d.ToString("0.##", CultureInfo.InvariantCulture) : v)))];
}
