// Stand-in for the NAV Online Számla API v3 (queryInvoiceDigest, queryInvoiceData, queryTaxpayer) over HttpListener on 127.0.0.1.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Digests;

/// <summary>
/// Answers from a data folder read on every request: users.xml (&lt;user login password signingKey
/// taxNumber/&gt; elements), taxpayers.xml (taxpayerData elements as the API returns them) and
/// invoices/*.xml or *.xml.gz (InvoiceData documents; gzipped ones are served compressed). An invoice
/// is OUTBOUND for the user whose tax number is its supplier's, INBOUND for its customer's; its file
/// time is its insDate. Wrong login, password hash or signature gets a GeneralErrorResponse, as do user
/// and invoiceNumberQuery elements out of the schema's order.
/// </summary>
public class NavOnlineServer(string dataPath, int pageSize = 100) : IDisposable
{
    private static readonly XNamespace Api = "http://schemas.nav.gov.hu/OSA/3.0/api", Common = "http://schemas.nav.gov.hu/NTCA/1.0/common";
    private readonly HttpListener _listener = new();
    public string BaseAddress { get; private set; } = "";

    public void Start(int port = 0) => BaseAddress = Loopback.Serve(_listener, port, context => Task.Run(() => Handle(context)));

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        XElement? request = null;
        int status;
        XElement body;
        try
        {
            request = XDocument.Load(context.Request.InputStream).Root!;
            (status, body) = Answer(context.Request.Url!.Segments[^1], request);
        }
        catch (Exception ex) { (status, body) = (400, Error(request, "INVALID_REQUEST", ex.Message)); }
        var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + body.ToString(SaveOptions.DisableFormatting));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/xml;charset=UTF-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, XElement) Answer(string operation, XElement request)
    {
        var user = request.Element(Common + "user")!;
        string U(string name) => (string?)user.Element(Common + name) ?? "";
        // The API checks each request against its schema, whose sequences fix the order of the elements.
        static bool InSequence(XElement? parent, params string[] order)
        {
            var positions = parent?.Elements().Select(e => Array.IndexOf(order, e.Name.LocalName)).ToList() ?? [];
            return positions.Zip(positions.Skip(1)).All(p => p.First < p.Second);
        }
        // Only the element order inside user and invoiceNumberQuery is checked in this stub. The
        // NAV API validates the whole request against its schema, so missing or misplaced elements
        // elsewhere pass here and may be rejected there.
        if (!InSequence(user, "login", "passwordHash", "taxNumber", "requestSignature")
            || !InSequence(request.Element(Api + "invoiceNumberQuery"), "invoiceNumber", "invoiceDirection", "batchIndex", "supplierTaxNumber"))
            return (400, Error(request, "SCHEMA_VIOLATION", "A kérés nem felel meg a sémának."));
        var account = XDocument.Load(Path.Combine(dataPath, "users.xml")).Root!.Elements("user")
            .FirstOrDefault(a => (string?)a.Attribute("login") == U("login") && (string?)a.Attribute("taxNumber") == U("taxNumber"));
        if (account == null || U("passwordHash") != Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes((string)account.Attribute("password")!))))
            return (401, Error(request, "INVALID_SECURITY_USER", "Helytelen authentikációs adatok!"));

        // v3 query signature: requestId + UTC timestamp as yyyyMMddHHmmss + signing key, SHA3-512, upper-case hex.
        var header = request.Element(Common + "header")!;
        // In this stub the timestamp only feeds the signature, and a requestId may repeat. The NAV
        // API also rejects requests whose timestamp is too far from its own clock and request ids
        // it has already seen.
        var timestamp = Utc((string)header.Element(Common + "timestamp")!).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var digest = new Sha3Digest(512);
        var input = Encoding.UTF8.GetBytes((string)header.Element(Common + "requestId")! + timestamp + (string)account.Attribute("signingKey")!);
        digest.BlockUpdate(input, 0, input.Length);
        var signature = new byte[64];
        digest.DoFinal(signature, 0);
        if (U("requestSignature") != Convert.ToHexString(signature))
            return (401, Error(request, "INVALID_REQUEST_SIGNATURE", "Helytelen kérés aláírás!"));

        var tax = (string)account.Attribute("taxNumber")!;
        object? content = operation switch
        {
            "queryInvoiceDigest" => Digest(request, tax),
            "queryInvoiceData" => Data(request, tax, U("login")),
            "queryTaxpayer" => Taxpayer(request),
            _ => throw new InvalidOperationException("Ismeretlen művelet: " + operation)
        };
        return (200, new XElement(Api + (char.ToUpper(operation[0]) + operation[1..] + "Response"),
            new XAttribute(XNamespace.Xmlns + "common", Common), Header(request),
            new XElement(Common + "result", new XElement(Common + "funcCode", "OK")), request.Element(Api + "software"), content));
    }

    private XElement Digest(XElement request, string tax)
    {
        string Q(string name) => Find(request, name) ?? "";
        var page = int.Parse(Q("page"));
        var byIssueDate = Find(request, "invoiceIssueDate") != null;
        // Only the direction and the issue-date or insDate range filter the digest here.
        // additionalQueryParams and relationalQueryParams in the request are ignored, whereas the
        // NAV API applies them.
        var matches = Invoices(tax, Q("invoiceDirection")).Where(i => byIssueDate
            ? string.CompareOrdinal(Find(i.Xml, "invoiceIssueDate"), Q("dateFrom")) >= 0 && string.CompareOrdinal(Find(i.Xml, "invoiceIssueDate"), Q("dateTo")) <= 0
            : i.InsDate >= Utc(Q("dateTimeFrom")) && i.InsDate <= Utc(Q("dateTimeTo"))).ToList();
        return new XElement(Api + "invoiceDigestResult",
            new XElement(Api + "currentPage", page), new XElement(Api + "availablePage", (matches.Count + pageSize - 1) / pageSize),
            matches.Skip((page - 1) * pageSize).Take(pageSize).Select(i =>
            {
                var x = i.Xml;
                // Any invoice carrying an invoiceReference is reported as MODIFY here. The NAV API
                // reports STORNO for invoices submitted as cancellations, which this stub never
                // gives.
                var reference = x.Descendants().FirstOrDefault(e => e.Name.LocalName == "invoiceReference");
                (string, string?)[] fields =
                [
                    ("invoiceNumber", Find(x, "invoiceNumber")), ("invoiceOperation", reference == null ? "CREATE" : "MODIFY"),
                    ("invoiceCategory", Find(x, "invoiceCategory")), ("invoiceIssueDate", Find(x, "invoiceIssueDate")),
                    ("supplierTaxNumber", Find(x, "supplierInfo", "taxpayerId")), ("supplierName", Find(x, "supplierName")),
                    ("insDate", Stamp(i.InsDate)), ("customerTaxNumber", Find(x, "customerInfo", "taxpayerId")), ("customerName", Find(x, "customerName")),
                    ("paymentMethod", Find(x, "paymentMethod")), ("paymentDate", Find(x, "paymentDate")), ("invoiceAppearance", Find(x, "invoiceAppearance")),
                    ("source", "XML"), ("invoiceDeliveryDate", Find(x, "invoiceDeliveryDate")), ("currency", Find(x, "currencyCode")),
                    ("invoiceNetAmount", Find(x, "invoiceSummary", "invoiceNetAmount")), ("invoiceNetAmountHUF", Find(x, "invoiceSummary", "invoiceNetAmountHUF")),
                    ("invoiceVatAmount", Find(x, "invoiceSummary", "invoiceVatAmount")), ("invoiceVatAmountHUF", Find(x, "invoiceSummary", "invoiceVatAmountHUF")),
                    ("transactionId", i.TransactionId), ("index", "1"), ("originalInvoiceNumber", Find(reference, "originalInvoiceNumber")),
                    ("modificationIndex", Find(reference, "modificationIndex")), ("completenessIndicator", Find(x, "completenessIndicator"))
                ];
                return new XElement(Api + "invoiceDigest", fields.Where(f => f.Item2 != null).Select(f => new XElement(Api + f.Item1, f.Item2)));
            }));
    }

    /// <summary>An invoice not found gives OK without invoiceDataResult, as the API does.</summary>
    private XElement? Data(XElement request, string tax, string login)
    {
        string? Q(string name) => Find(request, "invoiceNumberQuery", name);
        // batchIndex is checked for position only and never selects an invoice. Each file counts
        // as index 1 of its own transaction, so the batch submissions the NAV API supports are not
        // modelled.
        var i = Invoices(tax, Q("invoiceDirection") ?? "").FirstOrDefault(i => Find(i.Xml, "invoiceNumber") == Q("invoiceNumber")
            && (Q("supplierTaxNumber") is not { } supplier || Find(i.Xml, "supplierInfo", "taxpayerId") == supplier));
        return i == null ? null : new XElement(Api + "invoiceDataResult",
            new XElement(Api + "invoiceData", Convert.ToBase64String(i.Raw)),
            new XElement(Api + "auditData", new XElement(Api + "insdate", Stamp(i.InsDate)), new XElement(Api + "insCusUser", login),
                new XElement(Api + "source", "XML"), new XElement(Api + "transactionId", i.TransactionId), new XElement(Api + "index", 1),
                new XElement(Api + "originalRequestVersion", "3.0")),
            new XElement(Api + "compressedContentIndicator", i.Compressed ? "true" : "false"));
    }

    private object?[] Taxpayer(XElement request)
    {
        var data = XDocument.Load(Path.Combine(dataPath, "taxpayers.xml")).Root!.Elements(Api + "taxpayerData")
            .FirstOrDefault(t => Find(t, "taxpayerId") == (string?)request.Element(Api + "taxNumber"));
        return [new XElement(Api + "taxpayerValidity", data != null ? "true" : "false"), data];
    }

    private record Invoice(XElement Xml, byte[] Raw, bool Compressed, DateTime InsDate, string TransactionId);

    private IEnumerable<Invoice> Invoices(string tax, string direction) =>
        Directory.GetFiles(Path.Combine(dataPath, "invoices")).Order().Select(file =>
        {
            var raw = File.ReadAllBytes(file);
            var compressed = file.EndsWith(".gz");
            using var stream = compressed ? (Stream)new GZipStream(new MemoryStream(raw), CompressionMode.Decompress) : new MemoryStream(raw);
            return new Invoice(XElement.Load(stream), raw, compressed, File.GetLastWriteTimeUtc(file), Path.GetFileName(file).Split('.')[0]);
        }).Where(i => Find(i.Xml, direction == "OUTBOUND" ? "supplierInfo" : "customerInfo", "taxpayerId") == tax);

    private static XElement Header(XElement? request) => new(Common + "header",
        new XElement(Common + "requestId", Find(request, "requestId") ?? ""), new XElement(Common + "timestamp", Stamp(DateTime.UtcNow)),
        new XElement(Common + "requestVersion", "3.0"), new XElement(Common + "headerVersion", "1.0"));

    private static XElement Error(XElement? request, string code, string message) => new(Api + "GeneralErrorResponse",
        new XAttribute(XNamespace.Xmlns + "common", Common), Header(request),
        new XElement(Common + "result", new XElement(Common + "funcCode", "ERROR"), new XElement(Common + "errorCode", code), new XElement(Common + "message", message)),
        request?.Element(Api + "software"));

    /// <summary>Value of the first descendant reached by the local names in turn (namespaces ignored).</summary>
    private static string? Find(XElement? element, params string[] names)
    {
        foreach (var name in names)
            element = element?.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
        return element?.Value;
    }

    private static DateTime Utc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
