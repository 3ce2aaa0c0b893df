// Stand-in for the MNB exchange-rate SOAP service: answers GetCurrencies and GetExchangeRates from a rates file.
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Rates file: one "currency,yyyy-MM-dd,unit,rate" line each (invariant decimal point), read again on every request.
/// </summary>
public class MnbServer : IDisposable
{
    private static readonly XNamespace Ns = "http://www.mnb.hu/webservices/";
    private readonly string _ratesFile;
    private readonly HttpListener _listener = new();

    public MnbServer(string ratesFile) => _ratesFile = ratesFile;

    public string BaseAddress { get; private set; } = "";

    public void Start(int port = 0) => BaseAddress = Loopback.Serve(_listener, port, Handle);

    private void Handle(HttpListenerContext ctx)
    {
        try
        {
            var body = XDocument.Load(ctx.Request.InputStream).Descendants();
            var op = body.FirstOrDefault(e => e.Name.Namespace == Ns);
            // Only GetCurrencies and GetExchangeRates are answered here. Any other MNB operation,
            // such as GetCurrentExchangeRates, gets status 500 with an empty body in this stub,
            // whereas a SOAP service answers with a fault envelope.
            var result = op?.Name.LocalName switch
            {
                "GetCurrencies" => Currencies(),
                "GetExchangeRates" => Rates(body),
                _ => null
            };
            ctx.Response.StatusCode = result == null ? 500 : 200;
            if (result != null)
            {
                var xml = $"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                          $"<{op!.Name.LocalName}Response xmlns=\"{Ns}\"><{op.Name.LocalName}Result>{SecurityElement.Escape(result)}</{op.Name.LocalName}Result></{op.Name.LocalName}Response></soap:Body></soap:Envelope>";
                var bytes = Encoding.UTF8.GetBytes(xml);
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes);
            }
        }
        catch { ctx.Response.StatusCode = 400; }
        ctx.Response.Close();
    }

    private List<(string Curr, DateTime Date, int Unit, decimal Rate)> Load() =>
        File.ReadLines(_ratesFile).Select(l => l.Split(',')).Where(p => p.Length == 4)
            .Select(p => (p[0].Trim().ToUpperInvariant(), DateTime.ParseExact(p[1].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                int.Parse(p[2]), decimal.Parse(p[3], CultureInfo.InvariantCulture)))
            .ToList();

    private string Currencies() =>
        new XElement("MNBCurrencies", new XElement("Currencies",
            Load().Select(r => r.Curr).Distinct().Select(c => new XElement("Curr", c)))).ToString();

    private string Rates(IEnumerable<XElement> body)
    {
        string Arg(string name) => body.First(e => e.Name.LocalName == name).Value.Trim();
        var from = DateTime.Parse(Arg("startDate"), CultureInfo.InvariantCulture);
        var to = DateTime.Parse(Arg("endDate"), CultureInfo.InvariantCulture);
        var currs = Arg("currencyNames").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new XElement("MNBExchangeRates",
            Load().Where(r => r.Date >= from && r.Date <= to && currs.Contains(r.Curr, StringComparer.OrdinalIgnoreCase))
                .GroupBy(r => r.Date).OrderBy(g => g.Key)
                .Select(g => new XElement("Day", new XAttribute("date", g.Key.ToString("yyyy-MM-dd")),
                    g.Select(r => new XElement("Rate", new XAttribute("unit", r.Unit), new XAttribute("curr", r.Curr),
                        r.Rate.ToString(CultureInfo.InvariantCulture).Replace('.', ',')))))).ToString();
    }

    public void Dispose() => _listener.Close();
}
