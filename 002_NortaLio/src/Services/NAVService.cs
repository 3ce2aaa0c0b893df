/*
 * Sends NAV Online Invoice v3 operations as signed XML POSTs and turns each reply into a typed
 * response. Each public query passes PostAsync two delegates: one builds the request from the
 * header, user and software blocks that PostAsync creates for every call, and one wraps a
 * BasicResultType into the expected response type when NAV answers with an error. One static
 * HttpClient serves every instance, and the base URL is fixed when the service is constructed.
 * Callers tell success from failure by Result.FuncCode, but network failures and timeouts still
 * surface as exceptions.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using NortaLio.Helpers;
using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>
/// NAV Online Számla API v3 kliens: minden kérést a NAVConfiguration adataival aláír, XML-ként
/// elküld, és a választ deszerializálja. NORTALIO_NAV_URL felülírja a NAV címét.
/// </summary>
public class NAVService
{
    /// <summary>
    /// A request that exceeds 60 seconds throws from PostAsync; it does not become an ERROR result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly NAVConfiguration _config;
    private readonly string _baseUrl;

    public NAVService(NAVConfiguration config, bool useTestEnvironment)
    {
        _config = config;
        var url = Environment.GetEnvironmentVariable("NORTALIO_NAV_URL");
        // TrimEnd removes every trailing slash before one is added back, so an override ending in
        // "//" still gives a single slash before the operation name.
        _baseUrl = !string.IsNullOrWhiteSpace(url) ? url.TrimEnd('/') + "/"
            : useTestEnvironment ? "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3/"
            : "https://api.onlineszamla.nav.gov.hu/invoiceService/v3/";
    }

    /// <summary>
    /// Számlakivonatok egy oldala. useInsertDate esetén a beküldés időpontja (a megadott napok
    /// eleje és vége, UTC), egyébként a kiállítás dátuma szűr.
    /// </summary>
    public Task<QueryInvoiceDigestResponse> QueryInvoiceDigestAsync(DateTime from, DateTime to, string direction, int page, bool useInsertDate)
    {
        var p = new MandatoryQueryParamsType();
        // For insert dates, from.Date starts at 00:00:00 and the end is the next midnight minus
        // one second (23:59:59) of the "to" day, both in local time before conversion. For
        // example, at UTC+1 the start 00:00 local is sent as 23:00Z of the previous day. The
        // issue-date branch sends only the date part.
        if (useInsertDate)
            p.InsDate = new DateTimeIntervalParamType { DateTimeFrom = Utc(from.Date), DateTimeTo = Utc(to.Date.AddDays(1).AddSeconds(-1)) };
        else
            p.InvoiceIssueDate = new DateIntervalParamType { DateFrom = from.ToString("yyyy-MM-dd"), DateTo = to.ToString("yyyy-MM-dd") };

        // Timestamps go out with millisecond precision and a Z suffix, formatted with the
        // invariant culture.
        static string Utc(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        return PostAsync("queryInvoiceDigest", (h, u, s) => new QueryInvoiceDigestRequest
        {
            Header = h, User = u, Software = s, Page = page, InvoiceDirection = direction,
            InvoiceQueryParams = new InvoiceQueryParamsType { MandatoryQueryParams = p }
        }, r => new QueryInvoiceDigestResponse { Result = r });
    }

    /// <summary>Egy számla teljes adata. A kiállító adószáma csak bejövő számlánál kerül a kérésbe.</summary>
    public Task<QueryInvoiceDataResponse> QueryInvoiceDataAsync(string invoiceNumber, string invoiceDirection, int? batchIndex, string? supplierTaxNumber)
    {
        // XmlSerializer writes an element only when its matching XxxSpecified flag is true. So the
        // batch index is sent only when one is given, and the supplier tax number only for INBOUND
        // queries with a non-empty value.
        var query = new InvoiceNumberQueryType
        {
            InvoiceNumber = invoiceNumber, InvoiceDirection = invoiceDirection,
            BatchIndex = batchIndex ?? 0, BatchIndexSpecified = batchIndex.HasValue,
            SupplierTaxNumber = supplierTaxNumber ?? string.Empty,
            SupplierTaxNumberSpecified = invoiceDirection == "INBOUND" && !string.IsNullOrEmpty(supplierTaxNumber)
        };
        return PostAsync("queryInvoiceData", (h, u, s) => new QueryInvoiceDataRequest { Header = h, User = u, Software = s, InvoiceNumberQuery = query },
            r => new QueryInvoiceDataResponse { Result = r });
    }

    public Task<QueryTaxpayerResponse> QueryTaxpayerAsync(string taxNumber) =>
        PostAsync("queryTaxpayer", (h, u, s) => new QueryTaxpayerRequest { Header = h, User = u, Software = s, TaxNumber = taxNumber },
            r => new QueryTaxpayerResponse { Result = r });

    /// <summary>
    /// A NAV hibaválaszát (GeneralErrorResponse / GeneralExceptionResponse, bármely HTTP státusszal)
    /// a várt válasz Result mezőjébe teszi, így a hívók egyformán a FuncCode-ot nézik.
    /// </summary>
    private async Task<TResponse> PostAsync<TRequest, TResponse>(string operation,
        Func<RequestHeader, UserHeaderType, SoftwareType, TRequest> build, Func<BasicResultType, TResponse> error)
    {
        // A fresh request id and timestamp are used in both the header and the signature, so each
        // signature belongs to exactly one request.
        var requestId = CryptoHelper.GenerateRequestId();
        var timestamp = CryptoHelper.GetTimestamp();
        var c = _config;
        var request = build(
            new RequestHeader { RequestId = requestId, Timestamp = timestamp, RequestVersion = "3.0", HeaderVersion = "1.0" },
            new UserHeaderType
            {
                Login = c.Login,
                TaxNumber = c.TaxNumber.Length > 8 ? c.TaxNumber[..8] : c.TaxNumber,
                PasswordHash = new PasswordHashType { CryptoType = "SHA-512", Value = CryptoHelper.HashPassword(c.Password) },
                RequestSignature = new RequestSignatureType { CryptoType = "SHA3-512", Value = CryptoHelper.GenerateRequestSignature(requestId, timestamp, c.SignKey) }
            },
            new SoftwareType
            {
                SoftwareId = c.SoftwareId, SoftwareName = c.SoftwareName, SoftwareOperation = c.SoftwareOperation,
                SoftwareMainVersion = c.SoftwareMainVersion, SoftwareDevName = c.SoftwareDevName, SoftwareDevContact = c.SoftwareDevContact,
                SoftwareDevCountryCode = c.SoftwareDevCountryCode, SoftwareDevTaxNumber = c.SoftwareDevTaxNumber
            });

        // This writer makes the XML declaration say utf-8, matching the StringContent encoding; a
        // plain StringWriter would declare utf-16.
        using var writer = new Utf8StringWriter();
        new XmlSerializer(typeof(TRequest)).Serialize(writer, request);
        using var content = new StringContent(writer.ToString(), Encoding.UTF8, "application/xml");
        // A non-success status does not throw here; the body is read either way and classified
        // below.
        using var response = await Http.PostAsync(_baseUrl + operation, content);
        var body = await response.Content.ReadAsStringAsync();

        XDocument doc;
        // A body that is not XML, such as an empty reply or an HTML error page, becomes an ERROR
        // result carrying the HTTP status and reason.
        try { doc = XDocument.Parse(body); }
        catch (Exception) { return error(new BasicResultType { FuncCode = "ERROR", Message = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}" }); }

        // Success requires both a 2xx status and a root element whose local name equals the C#
        // response class name. A 200 reply whose root is a general error response therefore falls
        // through to the error path.
        if (response.IsSuccessStatusCode && doc.Root?.Name.LocalName == typeof(TResponse).Name)
            return (TResponse)new XmlSerializer(typeof(TResponse)).Deserialize(doc.CreateReader())!;

        // Finds the first element with this local name anywhere in the document, whatever its
        // namespace. A missing funcCode becomes "ERROR".
        string? Value(string name) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        return error(new BasicResultType
        {
            FuncCode = Value("funcCode") ?? "ERROR",
            ErrorCode = Value("errorCode"),
            Message = Value("message") ?? $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}"
        });
    }

    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
