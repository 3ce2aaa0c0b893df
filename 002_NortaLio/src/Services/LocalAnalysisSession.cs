/*
 * Answers structured JSON query requests against a company database file and keeps the result
 * tables under random handles for the life of a session. Each query runs in a fresh in-memory
 * DuckDB connection with that file attached read-only. A request is validated by ReadRequest or
 * the quarterly-ranking argument check, then run through ExecuteStoredQueryAsync, which runs one
 * query at a time under a 20-second deadline and records the result. SQL text is built from fixed
 * catalog expressions in Sources, while request values go in as positional parameters, so each
 * builder must add parameters in the order their placeholders appear. A supplier comparison on
 * invoice headers stores its partner tax numbers, and a later invoice-line request can reuse them
 * by handle as a chained query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

/// <summary>A BDW-session-én belül érvényes, helyi lekérdezőeszköz.</summary>
internal sealed class LocalAnalysisSession : IDisposable
{
    /// <summary>
    /// A field that can be grouped or selected. Expression is the SQL key used for grouping and may
    /// contain the {date} placeholder. Display, when set, is the label shown instead of that key.
    /// Filter, when set, is the text that filters compare against. The Safe flag puts the field
    /// into ShareableColumns. Groupable false limits the field to detail output and filters.
    /// </summary>
    private sealed record Dimension(
        string Label,
        string Expression,
        bool Safe = false,
        string? Display = null,
        bool Groupable = true,
        string? Filter = null);

    /// <summary>
    /// A null Expression marks a counting measure: aggregates use COUNT(*) for it, and ReadRequest
    /// refuses it as a detail field because it has no per-row value.
    /// </summary>
    private sealed record Measure(string Label, string? Expression);

    /// <summary>
    /// From is the FROM clause that defines the aliases n, l or a that the expressions rely on.
    /// Support is the per-document key whose distinct count becomes the support column. Dates maps
    /// dateField keys to column expressions.
    /// </summary>
    private sealed record Source(
        string Label,
        string From,
        string Support,
        Dictionary<string, Dimension> Dimensions,
        Dictionary<string, Measure> Measures,
        Dictionary<string, string> Dates);

    /// <summary>
    /// A fully validated query. A non-null Base means a two-period comparison, and Current then
    /// holds the second period. A non-null PartnerIds means a chained invoice-line query limited to
    /// those partners.
    /// </summary>
    private sealed record Request(
        string SourceKey,
        Source Source,
        string? MeasureKey,
        Measure? Measure,
        string[] Groups,
        string[] Fields,
        string DateKey,
        string? Direction,
        Period? Base,
        Period? Current,
        Filter[] Filters,
        string Order,
        decimal? MinimumGrowth,
        int Limit,
        string[]? PartnerIds)
    {
        /// <summary>
        /// Base alone decides this, because ReadRequest only sets Base together with Current.
        /// </summary>
        public bool IsComparison => Base is not null;

        /// <summary>Szállítói / vevői csoportosítású, összehasonlított fejléclekérdezés.</summary>
        public bool KeepsPartners => SourceKey == "nav_invoice_headers" && IsComparison
            && Groups is [ "supplier" ];

        /// <summary>Előző eredmény partnerkészletéből indított, tételes lánc.</summary>
        public bool IsChained => PartnerIds is not null;
        /// <summary>
        /// ReadRequest checks every DateKey against Source.Dates, so this lookup cannot miss for a
        /// request it produced.
        /// </summary>
        public string DateExpression => Source.Dates[DateKey];
    }

    /// <summary>
    /// Counterparty tax number: the supplier's for INBOUND invoices and the customer's otherwise.
    /// It is trimmed, and an empty value becomes NULL, so partners without a tax number drop out of
    /// supplier grouping.
    /// </summary>
    private const string PartnerId =
        "NULLIF(TRIM(CASE WHEN n.invoice_direction = 'INBOUND' THEN n.supplier_tax_number ELSE n.customer_tax_number END), '')";
    /// <summary>
    /// The matching counterparty name, used as the displayed label of the supplier dimension and as
    /// the text that supplier filters compare against.
    /// </summary>
    private const string PartnerName =
        "CASE WHEN n.invoice_direction = 'INBOUND' THEN n.supplier_name ELSE n.customer_name END";
    private const string ProductCode = "NULLIF(TRIM(json_extract_string(l.product_codes, '$[0].value')), '')";
    /// <summary>
    /// Label built from the first entry of the product_codes JSON array: its category (default
    /// 'Kód'), then ': ', then its value. Without a code it falls back to 'Megnevezés: ' plus the
    /// line description, or '(hiányzik)' when the description is blank too.
    /// </summary>
    private const string ProductLabel =
        "CASE WHEN NULLIF(TRIM(json_extract_string(l.product_codes, '$[0].value')), '') IS NOT NULL "
        + "THEN COALESCE(json_extract_string(l.product_codes, '$[0].category'), 'Kód') "
        + "|| ': ' || NULLIF(TRIM(json_extract_string(l.product_codes, '$[0].value')), '') "
        + "ELSE 'Megnevezés: ' || COALESCE(NULLIF(TRIM(l.line_description), ''), '(hiányzik)') END";

    /// <summary>
    /// Shared by both NAV sources, so header and line queries accept the same dateField keys and a
    /// chained line request can inherit the header request's date key.
    /// </summary>
    private static readonly Dictionary<string, string> NavDates = new(StringComparer.Ordinal)
    {
        ["issue_date"] = "n.issue_date",
        ["delivery_date"] = "n.delivery_date"
    };

    /// <summary>
    /// Catalog of queryable sources. Every key accepted in source, measure, groupBy, fields and
    /// filters must exist here, and the SQL fragments spliced into query text come from this
    /// catalog and the constants above.
    /// </summary>
    private static readonly Dictionary<string, Source> Sources = new(StringComparer.Ordinal)
    {
        ["nav_invoice_headers"] = new(
            "NAV-számlafejlécek",
            "nav_invoice n",
            "n.id",
            NavDimensions(),
            new()
            {
                ["net_huf"] = new("Nettó összeg (Ft)", "n.invoice_net_amount_huf"),
                ["vat_huf"] = new("Áfa (Ft)", "n.invoice_vat_amount_huf"),
                ["gross_huf"] = new("Bruttó összeg (Ft)", "n.invoice_gross_amount_huf"),
                ["invoice_count"] = new("Számlák száma", null)
            },
            NavDates),
        ["nav_invoice_lines"] = new(
            "NAV-számlatételek",
            "nav_invoice_lines l JOIN nav_invoice n ON n.id = l.nav_invoice_id",
            "n.id",
            NavDimensions().Concat(new Dictionary<string, Dimension>(StringComparer.Ordinal)
            {
                // Biztonságos, legfeljebb az első kódot mutató termékcímke.
                ["product"] = new("Termék / szolgáltatás", ProductLabel),
                ["unit"] = new("Mértékegység", "COALESCE(NULLIF(l.unit_of_measure_own, ''), l.unit_of_measure)"),
                ["vat_rate"] = new("Áfakulcs", "CAST(l.vat_percentage AS VARCHAR)", true),
                ["description"] = new("Tétel megnevezése", "l.line_description", Groupable: false),
                ["unit_price_huf"] = new("Egységár (Ft)", "l.unit_price_huf", Groupable: false)
            }).ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal),
            new Dictionary<string, Measure>(StringComparer.Ordinal)
            {
                ["net_huf"] = new("Nettó összeg (Ft)", "l.line_net_amount_huf"),
                ["vat_huf"] = new("Áfa (Ft)", "l.line_vat_amount_huf"),
                ["gross_huf"] = new("Bruttó összeg (Ft)", "l.line_gross_amount_huf"),
                ["line_count"] = new("Tételek száma", null)
            },
            NavDates),
        ["auditxml_entries"] = new(
            "AuditXML könyvelési tételek",
            "v_auditxml_teljes a",
            "a.bizid",
            new()
            {
                ["month"] = new("Hónap", "strftime({date}, '%Y-%m')", true),
                ["journal"] = new("Napló", "a.naplo_nev"),
                ["period"] = new("Könyvelési időszak", "a.idoszak_nev"),
                ["partner"] = new("Partner", "a.partner_kod", Display: "a.partner_nev", Filter: "a.partner_nev"),
                ["partner_tax_number"] = new("Partner adószáma", "a.partner_adoszam"),
                ["debit_account"] = new("Tartozik számla", "a.tszamla_tkod"),
                ["credit_account"] = new("Követel számla", "a.kszamla_tkod"),
                ["cost_center"] = new("Költséghely", "a.ktsghely"),
                ["job_number"] = new("Munkaszám", "a.munkaszam"),
                ["document_number"] = new("Bizonylatszám", "a.bizszam", Groupable: false),
                ["description"] = new("Könyvelési szöveg", "a.szoveg", Groupable: false),
                ["document_date"] = new("Bizonylat dátuma", "CAST(a.biz_datum AS VARCHAR)", Groupable: false),
                ["delivery_date"] = new("Teljesítés dátuma", "CAST(a.teljdatum AS VARCHAR)", Groupable: false)
            },
            new()
            {
                ["amount"] = new("Könyvelt összeg (alapdeviza)", "a.osszeg"),
                ["entry_count"] = new("Tételek száma", null)
            },
            new(StringComparer.Ordinal)
            {
                ["document_date"] = "a.biz_datum",
                ["delivery_date"] = "a.teljdatum"
            })
    };

    /// <summary>
    /// Returns a new dictionary on each call, so the invoice-line source merges its extra
    /// dimensions into its own copy. The ToDictionary there would throw during type initialization
    /// if an added key repeated a NAV key.
    /// </summary>
    private static Dictionary<string, Dimension> NavDimensions() => new(StringComparer.Ordinal)
    {
        ["supplier"] = new("Szállító / vevő", PartnerId, Display: PartnerName, Filter: PartnerName),
        ["partner_tax_number"] = new("Partner adószáma", PartnerId),
        ["direction"] = new("Számlairány", "n.invoice_direction", true),
        ["currency"] = new("Deviza", "n.currency_code", true),
        ["month"] = new("Hónap", "strftime({date}, '%Y-%m')", true),
        ["invoice_number"] = new("Számlaszám", "n.invoice_number", Groupable: false),
        ["issue_date"] = new("Kiállítás dátuma", "CAST(n.issue_date AS VARCHAR)", Groupable: false),
        ["delivery_date"] = new("Teljesítés dátuma", "CAST(n.delivery_date AS VARCHAR)", Groupable: false)
    };

    /// <summary>
    /// Suffixes and labels of the four comparison columns, in the order BuildAggregate selects
    /// base_amount, current_amount, delta and growth_percent. For net_huf they give net_huf_base,
    /// net_huf_current, net_huf_delta and net_huf_growth_percent.
    /// </summary>
    private static readonly (string Suffix, string Label)[] ComparisonColumns =
    [
        ("_base", "bázis"), ("_current", "tárgyidőszak"),
        ("_delta", "változás"), ("_growth_percent", "változás (%)")
    ];

    /// <summary>
    /// A plain aggregate gets one column and a comparison gets four, each labelled with the measure
    /// label and the period label joined by ' · '.
    /// </summary>
    private static IEnumerable<LocalAnalysisColumn> GetMeasureColumns(string key, Measure measure, bool compare)
        => compare
            ? ComparisonColumns.Select(column => new LocalAnalysisColumn(
                key + column.Suffix, $"{measure.Label} · {column.Label}", true))
            : [new LocalAnalysisColumn(key, measure.Label, true)];

    /// <summary>A biztonságos dimenziók és a mértékoszlopok, amelyek értékei megoszthatók.</summary>
    public static IReadOnlyList<LocalAnalysisColumn> ShareableColumns { get; } = Sources.Values
        .SelectMany(source => source.Dimensions.Where(entry => entry.Value.Safe)
            .Select(entry => new LocalAnalysisColumn(entry.Key, entry.Value.Label, IsSafeDimension: true)))
        .Concat(Sources.Values.SelectMany(source => source.Measures.SelectMany(
            entry => GetMeasureColumns(entry.Key, entry.Value, false).Concat(
                GetMeasureColumns(entry.Key, entry.Value, true)))))
        .DistinctBy(column => column.Key)
        .ToArray();

    /// <summary>
    /// Inactivity window: IsExpired becomes true once this much time has passed since the last
    /// query started or finished.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Deadline for one query. It starts before the wait on the execution lock, so time spent
    /// queued behind another query counts against it.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Column schema of the quarterly ranking. Its order must match the SELECT list in
    /// ExecuteQuarterlyCustomers, because the reader is read by index.
    /// </summary>
    private static readonly LocalAnalysisColumn[] QuarterlyCustomerColumns =
    [
        new("year", "Év", false), new("quarter", "Negyedév", false),
        new("rank", "Helyezés", false), new("customer", "Vevő", false),
        new("customer_code", "Partnerkód", false),
        new("debit_turnover", "Tartozik forgalom", true),
        new("credit_turnover", "Követel forgalom", true)
    ];
    /// <summary>
    /// Upper bound for the limit argument and the fixed row cap of the quarterly ranking.
    /// </summary>
    private const int MaxRows = 200;
    /// <summary>
    /// Argument contract given to the tool caller. Keep it in step with RequestProperties and the
    /// checks in ReadRequest, because any property or value outside those checks is rejected there.
    /// </summary>
    public const string ToolDescription =
        "QueryBusinessData: a BDW helyi üzleti lekérdezése. Az args objektum mezői:\n"
        + "source: nav_invoice_headers | nav_invoice_lines | auditxml_entries\n"
        + "measure: NAV fejléc: net_huf, vat_huf, gross_huf, invoice_count; "
        + "NAV tétel: net_huf, vat_huf, gross_huf, line_count; "
        + "AuditXML: amount (könyvelt összeg alapdevizában), entry_count.\n"
        + "groupBy: 0–4 dimenzió. NAV: supplier (bejövő szállító, kimenő vevő; adószám szerint), partner_tax_number, direction, currency, month. "
        + "NAV tételnél: product, unit, vat_rate. "
        + "AuditXML: journal, period, partner, partner_tax_number, debit_account, credit_account, cost_center, job_number, month.\n"
        + "Alternatíva részletekhez: fields (legfeljebb 8 oszlop), measure és groupBy nélkül. "
        + "A fenti dimenziókon felül NAV: invoice_number, issue_date, delivery_date; "
        + "NAV-tétel: description, unit_price_huf; AuditXML: document_number, description, document_date, delivery_date. "
        + "A mezők között megadható az egyedi sor összege is (darabszám nélkül).\n"
        + "direction: NAV esetén INBOUND vagy OUTBOUND. A NAV-mértékek a CREATE műveletű számlákon alapulnak "
        + "(eredeti okiratok). Ne értelmezd az eredményt sztornóval és módosítással korrigált nettó forgalomnak.\n"
        + "dateField: NAV: issue_date (alapértelmezés), delivery_date. AuditXML: document_date (alapértelmezés), "
        + "delivery_date. month használatakor ezt a dátumot használjuk.\n"
        + "period: [\"2026-07-01\",\"2026-10-01\"] (kezdetet beleértve, véget kizárva). compare: "
        + "{\"base\":[\"2026-04-01\",\"2026-07-01\"],\"current\":[\"2026-07-01\",\"2026-10-01\"]} a két egymást nem átfedő, időrendben megadott időszakra; "
        + "measure kötelező; period és compare egyszerre nem adható meg.\n"
        + "filters: [{\"field\":\"debit_account\",\"op\":\"eq\",\"value\":\"511\"}], csak a megadott dimenziók. "
        + "op: eq vagy contains, a value szöveg. Ha a felhasználó a BDW-ben kiválasztott helyi partnerre utal, "
        + "a supplier vagy partner mező szűrőjének value értéke legyen \"@selected_partner\".\n"
        + "orderBy: value_desc (alapértelmezés), value_asc, growth_huf_desc (összegváltozás, illetve darabszámváltozás), growth_percent_desc. "
        + "minGrowthPercent csak összehasonlításkor, pozitív bázisra. limit: 1–200 (alapérték 30).\n"
        + "Lánc: input mezőben add át az előző NAV-fejléc összehasonlítás result azonosítóját, amelyben groupBy kizárólag [\"supplier\"]. "
        + "Ekkor csak source=nav_invoice_lines használható; a helyi futás örökli az előző NAV-dátumokat, "
        + "irányt és szűrést, valamint a kiválasztott partnereket. "
        + "A termékbontáshoz groupBy=[\"supplier\",\"product\"], measure=net_huf, orderBy=growth_huf_desc. "
        + "Ha nem volt előző eredmény, ne találj ki azonosítót.\n"
        + "A táblázatot a BDW helyben jeleníti meg. A sikeres eszközválasz eredményhivatkozást és oszlopsémát ad. "
        + "Az értékek helyi megjelenítéséről tájékoztasd a felhasználót, a tényleges értékeket csak akkor ismertesd, ha a BDW továbbította őket.";

    /// <summary>
    /// The only top-level properties a query may carry. CheckProperties rejects any other name, and
    /// also any name that appears twice.
    /// </summary>
    private static readonly HashSet<string> RequestProperties = new(StringComparer.Ordinal)
    {
        "source", "measure", "groupBy", "fields", "dateField", "direction", "period", "compare",
        "filters", "orderBy", "minGrowthPercent", "limit", "input"
    };

    /// <summary>
    /// Describes the quarterly ranking tool, whose only accepted property is year.
    /// </summary>
    public const string TopAuditXmlCustomersToolDescription =
        "GetTopAuditXmlCustomersByQuarter: negyedévenként az öt legnagyobb vevő az AuditXML könyvelésben,\n"
        + "a vevői számlák Tartozik forgalma szerint. A szállítói számlák kívül esnek ezen a rangsoron.\n"
        + "A megnyitott teljes könyveléshez add meg az args objektumot üresen: {}.\n"
        + "A kérdésben megjelölt naptári évhez add meg az évet: {\"year\":2025}.\n"
        + "Használd ehhez a kérdéshez a célzott eszközt, mert a vevői számlakört "
        + "a cég AuditXML-paraméterei határozzák meg.";
    /// <summary>
    /// Number of stored results at which HasReachedStepLimit reports true.
    /// </summary>
    private const int MaxSteps = 12;
    /// <summary>
    /// Longest string kept in a cell. Longer text is cut to 511 characters plus an ellipsis, 512 in
    /// total.
    /// </summary>
    private const int MaxCellText = 512;

    /// <summary>
    /// Half-open date range: Start is included and End is excluded. ReadPeriod guarantees Start
    /// &lt; End.
    /// </summary>
    private sealed record Period(DateOnly Start, DateOnly End);
    /// <summary>
    /// Field is a dimension key of the source, Operator is eq or contains, and Value is the text to
    /// match.
    /// </summary>
    private sealed record Filter(string Field, string Operator, string Value);

    /// <summary>
    /// Request is null for quarterly rankings, so they cannot start a chain. Partners holds the
    /// partner keys read from a KeepsPartners result, in row order.
    /// </summary>
    private sealed record StoredResult(
        Request? Request, LocalAnalysisResult Result, string[] Partners);

    /// <summary>
    /// Guards _results, _lastActivity and _disposed.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Lets only one query run at a time in a session.
    /// </summary>
    private readonly SemaphoreSlim _execution = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose. Every query token is linked to it, so disposal also cancels running
    /// work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Maps a result handle (a GUID as 32 hex digits) to the stored result.
    /// </summary>
    private readonly Dictionary<string, StoredResult> _results = new(StringComparer.Ordinal);
    private readonly string _companyPath;
    private readonly string? _selectedPartner;
    /// <summary>
    /// Stopwatch timestamp of the latest query start or completion. GetResult reads results without
    /// refreshing it.
    /// </summary>
    private long _lastActivity = Stopwatch.GetTimestamp();
    private bool _disposed;

    public LocalAnalysisSession(string companyPath, string? selectedPartner = null)
    {
        _companyPath = companyPath;
        _selectedPartner = selectedPartner;
    }

    public bool IsExpired
    {
        get
        {
            // Monitor locks are reentrant, so code that already holds _sync, such as
            // ExecuteStoredQueryAsync and FindStored, can read this property.
            lock (_sync) return _disposed || Stopwatch.GetElapsedTime(_lastActivity) >= Lifetime;
        }
    }

    public bool HasReachedStepLimit
    {
        get
        {
            // Only completed queries are stored, so failed or rejected requests do not count
            // toward the limit.
            lock (_sync) return _results.Count >= MaxSteps;
        }
    }

    /// <summary>Egy korábbi eredmény oszlopsémáját adja vissza a lánc megjelenítéséhez.</summary>
    public LocalAnalysisResult? GetResult(string handle)
        => FindStored(handle)?.Result;

    public Task<LocalAnalysisResult> QueryBusinessDataAsync(
        JsonElement args, CancellationToken cancellationToken = default)
    {
        // The prepare delegate runs synchronously inside the async runner, so a validation error
        // surfaces as a faulted task before the execution lock is awaited.
        return ExecuteStoredQueryAsync(() =>
        {
            // ReadRequest may look up an earlier stored result for a chain, so it runs here,
            // before this query holds the execution lock.
            var request = ReadRequest(args);
            return token => Execute(request, token);
        }, cancellationToken);
    }

    public Task<LocalAnalysisResult> GetTopAuditXmlCustomersByQuarterAsync(
        JsonElement args, CancellationToken cancellationToken = default)
    {
        return ExecuteStoredQueryAsync(() =>
        {
            // year is the only accepted property. An empty object ranks the whole loaded ledger.
            CheckProperties(args, ["year"]);
            int? year = null;
            if (args.TryGetProperty("year", out var yearProperty))
            {
                // Requires a JSON integer from 1900 to 2100, so values such as 2025.5 or "2025"
                // are rejected.
                if (yearProperty.ValueKind != JsonValueKind.Number
                    || !yearProperty.TryGetInt32(out var calendarYear)
                    || calendarYear is < 1900 or > 2100)
                    throw new LocalAnalysisException("A rangsorhoz 1900 és 2100 közötti egész év adható meg.");
                year = calendarYear;
            }

            return token => ExecuteQuarterlyCustomers(year, token);
        }, cancellationToken);
    }

    /// <summary>
    /// Ranks partners for each calendar year and quarter by debit turnover on customer accounts and
    /// keeps the top five per quarter.
    /// </summary>
    private StoredResult ExecuteQuarterlyCustomers(int? year, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var connection = OpenWorkspace(token);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A token that is already cancelled runs the callback at once. The check that follows also
        // stops the work before the command executes.
        using var registration = token.Register(() => Cancel(command));
        token.ThrowIfCancellationRequested();

        // Whether customer account patterns are configured decides both match expressions and the
        // basis text placed in the description.
        var hasPatterns = PartnerAccountPatterns.HasConfiguredPatterns(command);
        var debitFilter = PartnerAccountPatterns.BuildFilter(
            "t.tszamla", hasPatterns, ["vevo"]);
        var creditFilter = PartnerAccountPatterns.BuildFilter(
            "t.kszamla", hasPatterns, ["vevo"]);
        var yearFilter = "";
        // The two date parameters are the half-open year bounds: for 2025 they are 2025-01-01 and
        // 2026-01-01. They are added before the LIMIT parameter because their placeholders come
        // first in the SQL.
        if (year is { } calendarYear)
        {
            yearFilter = "AND b.datum >= CAST(? AS DATE) AND b.datum < CAST(? AS DATE)";
            SqlParameterBindingHelper.AddDateParameter(command, new DateOnly(calendarYear, 1, 1));
            SqlParameterBindingHelper.AddDateParameter(command, new DateOnly(calendarYear + 1, 1, 1));
        }
        // eligible keeps dated rows with a non-blank partner and flags whether the debit or credit
        // account matches. totals sums each flagged side per partner and quarter, with 0 when
        // nothing matched. ranked drops partners whose totals are both 0 and numbers the rest by
        // debit descending, using the partner code to break ties. partner_names picks one
        // non-blank name per code. The outer query keeps positions 1 to 5.
        command.CommandText =
            $$"""
            WITH eligible AS (
                SELECT CAST(year(b.datum) AS INTEGER) AS calendar_year,
                       CAST(quarter(b.datum) AS INTEGER) AS calendar_quarter,
                       t.partner AS partner_code, t.osszeg AS amount,
                       {{debitFilter}} AS debit_match, {{creditFilter}} AS credit_match
                FROM auditxml_tetelek t
                JOIN auditxml_bizonylatok b ON b.bizid = t.bizid
                WHERE b.datum IS NOT NULL AND isfinite(b.datum)
                  AND NULLIF(TRIM(t.partner), '') IS NOT NULL
                  {{yearFilter}}
            ), totals AS (
                SELECT calendar_year, calendar_quarter, partner_code,
                       COALESCE(SUM(amount) FILTER (WHERE debit_match), 0) AS debit,
                       COALESCE(SUM(amount) FILTER (WHERE credit_match), 0) AS credit
                FROM eligible
                WHERE debit_match OR credit_match
                GROUP BY calendar_year, calendar_quarter, partner_code
            ), ranked AS (
                SELECT *, ROW_NUMBER() OVER (
                    PARTITION BY calendar_year, calendar_quarter ORDER BY debit DESC, partner_code) AS position
                FROM totals
                WHERE debit <> 0 OR credit <> 0
            ), partner_names AS (
                SELECT kod, MIN(NULLIF(TRIM(nev), '')) AS customer
                FROM auditxml_partnerek
                GROUP BY kod
            )
            SELECT r.calendar_year, r.calendar_quarter, r.position,
                   COALESCE(p.customer, '(Ismeretlen partner)'), r.partner_code, r.debit, r.credit
            FROM ranked r
            LEFT JOIN partner_names p ON p.kod = r.partner_code
            WHERE r.position <= 5
            ORDER BY r.calendar_year, r.calendar_quarter, r.position
            LIMIT ?
            """;
        // Asking for MaxRows + 1 rows (201) lets the reader detect that more rows exist without
        // counting them.
        SqlParameterBindingHelper.AddIntParameter(command, MaxRows + 1);

        var truncated = false;
        var table = new DataTable { Locale = CultureInfo.InvariantCulture };
        token.ThrowIfCancellationRequested();
        using (var reader = command.ExecuteReader())
        {
            // Column types come from the reader and labels from QuarterlyCustomerColumns, matched
            // by position.
            for (var index = 0; index < QuarterlyCustomerColumns.Length; index++)
                table.Columns.Add(QuarterlyCustomerColumns[index].Label, reader.GetFieldType(index));
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                // The 201st row only sets truncated and is not added to the table.
                if (table.Rows.Count >= MaxRows) { truncated = true; break; }
                var row = table.NewRow();
                for (var index = 0; index < QuarterlyCustomerColumns.Length; index++)
                {
                    var value = reader.GetValue(index);
                    row[index] = value is string text && text.Length > MaxCellText
                        ? text[..(MaxCellText - 1)] + "…" : value;
                }
                table.Rows.Add(row);
            }
        }
        token.ThrowIfCancellationRequested();
        // Commit ends the read transaction; the query writes nothing.
        transaction.Commit();

        // With a year the period text names that calendar year; without one it refers to the whole
        // loaded ledger.
        var period = year is { } periodYear
            ? $"{periodYear}. naptári év"
            : "A betöltött könyvelés időszaka";
        var basis = hasPatterns
            ? "AuditXML vevői számlaminták"
            : "Alapértelmezett 31%-os számlaminta";
        var description = $"AuditXML · Negyedéves vevői rangsor · {period} · {basis} · "
                          + "Rangsorolás a vevőszámlák előjeles Tartozik forgalma szerint, a bizonylat dátuma alapján.";
        // When truncated, the note suggests narrowing the request to one year, since up to 20
        // ranked rows fit per year and older quarters come first.
        if (truncated)
            description += $" Az első {MaxRows} sor látható. Szűkítsd a kérést egy évre a többi időszak megtekintéséhez.";
        // Quarterly results have an empty support list, no coverage table and a false flag. They
        // are stored without a request, so a chained query cannot use them.
        var result = new LocalAnalysisResult(Guid.NewGuid().ToString("N"), table, QuarterlyCustomerColumns,
                                             [], description, truncated, null, false);
        return new StoredResult(null, result, []);
    }

    /// <summary>
    /// Shared runner for both tools. prepare validates the arguments and returns the work delegate.
    /// The work runs on the thread pool under a token that fires on caller cancellation, session
    /// disposal or QueryTimeout, whichever comes first. The result is stored only if the session is
    /// still alive when the work finishes.
    /// </summary>
    private async Task<LocalAnalysisResult> ExecuteStoredQueryAsync(
        Func<Func<CancellationToken, StoredResult>> prepare, CancellationToken cancellationToken)
    {
        var execute = prepare();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token, cancellationToken);
        deadline.CancelAfter(QueryTimeout);
        var token = deadline.Token;
        // A timeout or cancellation while queued throws here, outside the try block, so the
        // finally never releases a lock that was not acquired.
        await _execution.WaitAsync(token).ConfigureAwait(false);
        StoredResult stored;
        try
        {
            // Expiry is checked after the lock is acquired because the session may expire while
            // the query is queued. Refreshing the timestamp then keeps the session alive while
            // this query runs.
            lock (_sync)
            {
                if (IsExpired)
                    throw new LocalAnalysisException("A BDW-munkamenet lezárult.");
                _lastActivity = Stopwatch.GetTimestamp();
            }
            // Execute blocks, so it runs on the thread pool. Passing the token to Task.Run as well
            // skips the work if cancellation happens before it starts.
            stored = await Task.Run(() => execute(deadline.Token), deadline.Token)
                .ConfigureAwait(false);
        }
        finally { _execution.Release(); }

        // Checked again because Dispose or the inactivity window may have ended the session during
        // execution. In that case the finished result is discarded and an error is thrown instead.
        lock (_sync)
        {
            if (IsExpired)
                throw new LocalAnalysisException("A BDW-munkamenet lezárult.");
            _results[stored.Result.Handle] = stored;
            _lastActivity = Stopwatch.GetTimestamp();
        }
        return stored.Result;
    }

    /// <summary>
    /// Returns null for an expired session or an unknown handle; callers turn null into a
    /// not-available error or no result.
    /// </summary>
    private StoredResult? FindStored(string handle)
    {
        lock (_sync)
            return IsExpired || !_results.TryGetValue(handle, out var stored) ? null : stored;
    }

    /// <summary>
    /// Only the first call has any effect. Cancelling _lifetime cancels every linked query token,
    /// and their registrations cancel the running commands.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _results.Clear();
        }

        // This runs after the lock is released; Cancel invokes the registered callbacks
        // synchronously on this thread.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Runs one validated request on one command with either detail or aggregate SQL. It reads up
    /// to Limit rows into a DataTable, collects per-row support and, for supplier comparisons,
    /// partner keys. For chained requests it also builds the coverage table.
    /// </summary>
    private StoredResult Execute(Request request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var connection = OpenWorkspace(token);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Both builders add parameters while composing the text, so CommandText is assigned once,
        // after every parameter exists.
        command.CommandText = request.Measure is null
            ? BuildDetail(command, request)
            : BuildAggregate(command, request);
        // columns describes the visible columns only. The aggregate SQL returns support right
        // after them at index columns.Count and, for KeepsPartners, the partner key at
        // columns.Count + 1.
        var columns = GetColumns(request);
        var table = new DataTable { Locale = CultureInfo.InvariantCulture };
        var supports = new List<long>();
        var partners = new List<string>();
        var truncated = false;
        using (var registration = token.Register(() => Cancel(command)))
        {
            token.ThrowIfCancellationRequested();
            using var reader = command.ExecuteReader();
            for (var index = 0; index < columns.Count; index++)
                table.Columns.Add(columns[index].Label, reader.GetFieldType(index));
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                // Builders ask for Limit + 1 rows: with limit 30, the 31st row only marks the
                // table as truncated.
                if (table.Rows.Count >= request.Limit) { truncated = true; break; }
                var row = table.NewRow();
                for (var index = 0; index < columns.Count; index++)
                {
                    var value = reader.GetValue(index);
                    row[index] = value is string text && text.Length > MaxCellText
                        ? text[..(MaxCellText - 1)] + "…" : value;
                }

                table.Rows.Add(row);
                // The SQL never leaves support null, because it is a count or the LEAST of two
                // counts.
                if (request.Measure is not null)
                    supports.Add(reader.GetInt64(columns.Count));
                // The partner key comes from group_0. A NULL key is skipped rather than passed on
                // to a chained query.
                if (request.KeepsPartners && !reader.IsDBNull(columns.Count + 1))
                    partners.Add(reader.GetString(columns.Count + 1));
            }
        }

        // Coverage is read inside the same transaction, so its invoice counts come from the same
        // snapshot as the main result.
        var coverage = request.IsChained
            ? ReadCoverage(connection, transaction, request, token)
            : null;
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        // Set only for an unchained aggregate with no filters and no growth threshold, whose
        // periods are absent or run from the first day of a month to the first day of a month.
        var reproducible = request.Measure is not null && !request.IsChained
                              && request.Filters.Length == 0 && request.MinimumGrowth is null
                              && IsMonthAligned(request.Base)
                              && IsMonthAligned(request.Current);
        var result = new LocalAnalysisResult(
            Guid.NewGuid().ToString("N"), table, columns, supports.AsReadOnly(),
            Describe(request, truncated), truncated, coverage, reproducible);
        return new StoredResult(request, result, partners.ToArray());
    }

    /// <summary>
    /// Opens an in-memory DuckDB instance limited to 256 MB of memory, no temporary spill space and
    /// two threads, then attaches the company file read-only and makes it the default catalog.
    /// </summary>
    private DuckDBConnection OpenWorkspace(CancellationToken token)
    {
        // Only an absolute path to an existing file is accepted.
        if (!Path.IsPathFullyQualified(_companyPath) || !File.Exists(_companyPath))
            throw new LocalAnalysisException("A cégadatbázis nem érhető el a helyi lekérdezéshez.");
        var connection = new DuckDBConnection(
            "Data Source=:memory:;memory_limit=256MB;max_temp_directory_size=0B;threads=2;");
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            using var registration = token.Register(() => Cancel(command));
            token.ThrowIfCancellationRequested();
            // The path goes into a single-quoted SQL literal, so embedded quotes are doubled:
            // a'b.db becomes a''b.db.
            var path = _companyPath.Replace("'", "''", StringComparison.Ordinal);
            // External access is switched off after the attach, so later statements on this
            // connection cannot read other files.
            command.CommandText =
                $"ATTACH '{path}' AS bdw_company (READ_ONLY); USE bdw_company; SET enable_external_access = false;";
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // The caller owns the connection only once it is returned; on any failure it is
            // disposed here and the exception is rethrown.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A null period counts as aligned. 2026-04-01 to 2026-07-01 is aligned; 2026-04-15 to
    /// 2026-07-01 is not.
    /// </summary>
    private static bool IsMonthAligned(Period? period)
        => period is null || (period.Start.Day == 1 && period.End.Day == 1);

    /// <summary>
    /// Runs from cancellation callbacks. These exception types are swallowed because an exception
    /// thrown in a callback would propagate out of CancellationTokenSource.Cancel on the cancelling
    /// thread.
    /// </summary>
    private static void Cancel(DbCommand command)
    {
        try { command.Cancel(); }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or NotSupportedException) { }
    }

    /// <summary>
    /// Aggregates get one column per group followed by the measure columns. Detail queries get one
    /// column per field, labelled from the dimension or, failing that, the measure.
    /// </summary>
    private static IReadOnlyList<LocalAnalysisColumn> GetColumns(Request request)
    {
        if (request.Measure is not null)
        {
            var columns = request.Groups.Select(key => new LocalAnalysisColumn(
                key, request.Source.Dimensions[key].Label, false, request.Source.Dimensions[key].Safe)).ToList();
            columns.AddRange(GetMeasureColumns(request.MeasureKey!, request.Measure, request.IsComparison));
            return columns.ToArray();
        }

        return request.Fields.Select(key => new LocalAnalysisColumn(
            key,
            request.Source.Dimensions.TryGetValue(key, out var dimension)
                ? dimension.Label
                : request.Source.Measures[key].Label)).ToArray();
    }

    /// <summary>Partnerenként és időszakonként a tételadattal rendelkező számlák aránya.</summary>
    private static DataTable ReadCoverage(
        DbConnection connection, DbTransaction transaction,
        Request request, CancellationToken token)
    {
        // Uses the main query's connection and transaction. BuildCoverage adds its own parameters
        // to this new command.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = BuildCoverage(command, request);
        using var registration = token.Register(() => Cancel(command));
        token.ThrowIfCancellationRequested();
        using var reader = command.ExecuteReader();
        var table = new DataTable { Locale = CultureInfo.InvariantCulture };
        // The header names the partner role: "Vevő" for outbound invoices, "Szállító" otherwise.
        table.Columns.Add(request.Direction == "OUTBOUND" ? "Vevő" : "Szállító", typeof(string));
        table.Columns.Add("Időszak", typeof(string));
        table.Columns.Add("Számlák", typeof(long));
        table.Columns.Add("Tételadattal rendelkező számlák", typeof(long));
        table.Columns.Add("Tétellefedettség (%)", typeof(decimal));
        while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            var name = reader.GetString(0);
            var total = reader.GetInt64(2);
            var detailed = reader.GetInt64(3);
            // Each row is a group of at least one invoice, so total is never zero. For example, 7
            // detailed invoices out of 8 gives 87.5.
            table.Rows.Add(
                name.Length > MaxCellText ? name[..(MaxCellText - 1)] + "…" : name,
                reader.GetBoolean(1) ? "Bázis" : "Tárgyidőszak",
                total, detailed, Math.Round(100m * detailed / total, 1));
        }
        return table;
    }

    /// <summary>
    /// Builds the description shown with the result, joining the notes with ' · '.
    /// </summary>
    private static string Describe(Request request, bool truncated)
    {
        var parts = new List<string> { request.Source.Label };
        if (request.SourceKey != "auditxml_entries")
            parts.Add("Csak eredeti NAV-okiratok (CREATE). A módosító és sztornó okiratok hatása kívül esik ezen az összesítésen.");
        if (request.Direction is not null)
            parts.Add(request.Direction == "INBOUND" ? "Bejövő számlák" : "Kimenő számlák");
        // The exclusive end is shown inclusively by subtracting a day: base [2026-04-01,
        // 2026-07-01) prints as 2026-04-01 – 2026-06-30.
        if (request.Base is { } basePeriod)
            parts.Add($"Bázis {basePeriod.Start:yyyy-MM-dd} – {basePeriod.End.AddDays(-1):yyyy-MM-dd}");
        // The current period is labelled with the date dimension's label. Every dateField key is
        // also a dimension key of its source, so this lookup succeeds.
        if (request.Current is { } currentPeriod)
            parts.Add($"{request.Source.Dimensions[request.DateKey].Label} {currentPeriod.Start:yyyy-MM-dd} – {currentPeriod.End.AddDays(-1):yyyy-MM-dd}");
        if (request.SourceKey != "auditxml_entries" && request.Groups.Contains("supplier"))
            parts.Add("A szállítói összehasonlítás adószámmal azonosítható partnerekre vonatkozik.");
        if (request.IsChained)
            parts.Add("A termékbontás a letöltött tételeken alapul. Több termékkódnál az első, kód hiányában a megnevezés szerepel.");
        if (request.IsComparison && request.MinimumGrowth.HasValue)
            parts.Add("A növekedési küszöböt pozitív bázissal és ismert összegekkel rendelkező csoportokra alkalmaztuk.");
        if (truncated)
            parts.Add($"Az első {request.Limit} találat látható.");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Validates and normalizes the arguments. The order matters: a chained input overwrites date
    /// key, direction, periods and filters before the later checks run on the inherited values.
    /// </summary>
    private Request ReadRequest(JsonElement args)
    {
        CheckProperties(args, RequestProperties);
        var sourceKey = ReadText(args, "source") ?? throw new LocalAnalysisException("Adatforrást kell megadni.");
        if (!Sources.TryGetValue(sourceKey, out var source))
            throw new LocalAnalysisException("Az adatforrás nem elérhető a helyi lekérdezőben.");

        var measureKey = ReadText(args, "measure");
        Measure? measure = null;
        if (measureKey is not null && !source.Measures.TryGetValue(measureKey, out measure))
            throw new LocalAnalysisException("Ez a mérték nem használható a kiválasztott adatforráshoz.");
        var groups = ReadKeys(args, "groupBy", 4);
        var fields = ReadKeys(args, "fields", 8);
        // Exactly one of measure or fields must be given, and groupBy is allowed only with a
        // measure. Measure together with fields is rejected, and so is a request with neither.
        if ((measure is null) == (fields.Length == 0)
            || (measure is null && groups.Length != 0))
            throw new LocalAnalysisException("Adj meg mértéket és opcionális csoportosítást, vagy kérj részletmezőket.");
        if (groups.Any(key => !source.Dimensions.TryGetValue(key, out var dimension) || !dimension.Groupable))
            throw new LocalAnalysisException("A csoportosítás egyik mezője nem használható az adatforrással.");
        // A detail field may be any dimension, including non-groupable ones, or a measure that has
        // a row expression.
        if (fields.Any(key => !source.Dimensions.ContainsKey(key)
                              && (!source.Measures.TryGetValue(key, out var fieldMeasure) || fieldMeasure.Expression is null)))
            throw new LocalAnalysisException("Az egyik kért részletmező nem érhető el az adatforrásból.");

        var dateKey = ReadText(args, "dateField");
        var direction = ReadText(args, "direction");
        // && binds tighter than ||: the request is rejected when a direction is given for
        // AuditXML, or when the direction is anything other than INBOUND or OUTBOUND.
        if (direction is not null && sourceKey == "auditxml_entries" || direction is not null and not ("INBOUND" or "OUTBOUND"))
            throw new LocalAnalysisException("A NAV számlairány értéke INBOUND vagy OUTBOUND lehet.");
        Period? period = null;
        var hasPeriod = args.TryGetProperty("period", out var periodValue);
        if (hasPeriod) period = ReadPeriod(periodValue);

        Period? basePeriod = null;
        Period? currentPeriod = period;
        // compare excludes period and needs a measure. Periods may touch because End is exclusive:
        // a base ending 2026-07-01 and a current period starting 2026-07-01 pass.
        if (args.TryGetProperty("compare", out var compare))
        {
            CheckProperties(compare, ["base", "current"]);
            if (hasPeriod || measure is null
                || !compare.TryGetProperty("base", out var baseValue)
                || !compare.TryGetProperty("current", out var currentValue))
                throw new LocalAnalysisException("Összehasonlításhoz két időszakot és mértéket kell megadni.");
            basePeriod = ReadPeriod(baseValue);
            currentPeriod = ReadPeriod(currentValue);
            if (basePeriod.End > currentPeriod.Start)
                throw new LocalAnalysisException("A bázisidőszaknak meg kell előznie a tárgyidőszakot.");
        }

        // Filters are read before the chain check, so an explicit filter on a chained request is
        // refused.
        var filters = ReadFilters(args, source);
        var input = ReadText(args, "input");
        string[]? partnerIds = null;
        if (input is not null)
        {
            // A chained request must be a line aggregate and may not set its own date field,
            // direction, period or filters, because all of them come from the earlier result.
            if (sourceKey != "nav_invoice_lines" || measure is null
                || dateKey is not null || direction is not null
                || currentPeriod is not null || filters.Length != 0)
                throw new LocalAnalysisException(
                    "A szállítói lánc a korábbi fejléc-lekérdezés időszakát, irányát és szűrését használja.");
            var stored = FindStored(input)
                         ?? throw new LocalAnalysisException("A korábbi eredmény nem érhető el ebben a helyi futásban.");
            // Only a header comparison grouped solely by supplier stores partner keys. Its Base is
            // non-null, so the chained request is also a comparison, which BuildCoverage needs for
            // base_end.
            if (stored.Request is not { } previous || !previous.KeepsPartners)
                throw new LocalAnalysisException(
                    "A tételes lánchoz szállítónként összehasonlított NAV-fejléc eredmény szükséges.");
            dateKey = previous.DateKey;
            direction = previous.Direction;
            basePeriod = previous.Base;
            currentPeriod = previous.Current;
            // The inherited filters name NAV header dimensions, which the line source also
            // contains, so BuildFrom can resolve them.
            filters = previous.Filters;
            // An empty partner list stays empty rather than null, so the request still counts as
            // chained and BuildFrom makes it match no rows.
            partnerIds = stored.Partners;
        }

        // Defaults are document_date for AuditXML and issue_date for NAV.
        dateKey ??= sourceKey == "auditxml_entries" ? "document_date" : "issue_date";
        if (!source.Dates.ContainsKey(dateKey))
            throw new LocalAnalysisException("Ez a dátummező nem használható a kiválasztott adatforráshoz.");
        // Each month falls into only one of the two periods, so a month grouping would leave every
        // group with one side empty.
        if (basePeriod is not null && groups.Contains("month"))
            throw new LocalAnalysisException("Két időszak összehasonlításakor a hónap helyett az összevetendő üzleti dimenziót add meg.");
        // PartnerId takes the supplier or the customer depending on invoice direction. Without a
        // fixed direction, one grouping would mix the two roles.
        if (direction is null && (groups.Contains("supplier") || groups.Contains("partner_tax_number"))
            && sourceKey != "auditxml_entries")
            throw new LocalAnalysisException("NAV-partner szerinti csoportosításhoz meg kell adni a számlairányt.");
        var order = ReadText(args, "orderBy") ?? "value_desc";
        // The pattern combinator or binds tighter than &&, so growth orderings are refused only
        // when there is no comparison.
        if (order is not ("value_desc" or "value_asc" or "growth_huf_desc" or "growth_percent_desc")
            || basePeriod is null && order is "growth_huf_desc" or "growth_percent_desc")
            throw new LocalAnalysisException("A rendezés nem használható a megadott lekérdezéshez.");
        decimal? minimumGrowth = null;
        if (args.TryGetProperty("minGrowthPercent", out var growthValue))
        {
            // The threshold is in percent, compared with growth_percent: 50 keeps groups whose
            // current amount is at least 1.5 times a positive base.
            if (basePeriod is null || growthValue.ValueKind != JsonValueKind.Number
                || !growthValue.TryGetDecimal(out var growth) || growth is < 0 or > 100000)
                throw new LocalAnalysisException("A növekedési küszöb összehasonlításkor adható meg 0 és 100 000 százalék között.");
            minimumGrowth = growth;
        }

        var limit = 30;
        // TryGetInt32 writes into limit, so a supplied value replaces the default 30. Values 0 and
        // 201 are both rejected.
        if (args.TryGetProperty("limit", out var limitValue)
            && (limitValue.ValueKind != JsonValueKind.Number || !limitValue.TryGetInt32(out limit)
                                                              || limit is < 1 or > MaxRows))
            throw new LocalAnalysisException($"A sorszámkorlát 1 és {MaxRows} közötti egész szám lehet.");

        return new Request(sourceKey, source, measureKey, measure, groups, fields, dateKey,
                           direction, basePeriod, currentPeriod, filters, order, minimumGrowth, limit,
                           partnerIds);
    }

    /// <summary>
    /// JsonElement keeps repeated property names, so duplicates are rejected explicitly instead of
    /// letting a lookup silently pick one of them.
    /// </summary>
    private static void CheckProperties(JsonElement obj, IEnumerable<string> allowed)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            throw new LocalAnalysisException("A lekérdezés argumentumainak objektumot kell alkotniuk.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (obj.EnumerateObject().Any(property => !allowed.Contains(property.Name, StringComparer.Ordinal)
                                                  || !seen.Add(property.Name)))
            throw new LocalAnalysisException("A lekérdezés ismeretlen vagy ismétlődő argumentumot tartalmaz.");
    }

    private static string? ReadText(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var value) ? ReadText(value) : null;

    /// <summary>
    /// Length is counted in UTF-16 code units, and whitespace-only text is rejected.
    /// </summary>
    private static string ReadText(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 0 and <= 128 } text
            || string.IsNullOrWhiteSpace(text))
            throw new LocalAnalysisException("A szöveges argumentum 1–128 karakterből állhat.");
        return text;
    }

    /// <summary>
    /// A missing property yields an empty array. Each item must be valid text and may appear only
    /// once.
    /// </summary>
    private static string[] ReadKeys(JsonElement args, string key, int maximum)
    {
        if (!args.TryGetProperty(key, out var value))
            return [];
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum)
            throw new LocalAnalysisException("Túl sok mező vagy érvénytelen mezőlista.");
        var keys = value.EnumerateArray().Select(ReadText).ToArray();
        if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Length)
            throw new LocalAnalysisException("Egy mező csak egyszer adható meg.");
        return keys;
    }

    /// <summary>
    /// Requires exactly two yyyy-MM-dd strings with start strictly before end.
    /// ["2026-07-01","2026-07-01"] is rejected as an empty range.
    /// </summary>
    private static Period ReadPeriod(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2
            || !DateOnly.TryParseExact(ReadText(value[0]), "yyyy-MM-dd",
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
            || !DateOnly.TryParseExact(ReadText(value[1]), "yyyy-MM-dd",
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
            || start >= end)
            throw new LocalAnalysisException("Az időszak kezdő és kizáró végdátumot kér növekvő sorrendben, ÉÉÉÉ-HH-NN alakban.");
        return new Period(start, end);
    }

    /// <summary>
    /// Allows up to eight filters. The field may be any dimension of the source, including
    /// non-groupable ones.
    /// </summary>
    private Filter[] ReadFilters(JsonElement args, Source source)
    {
        if (!args.TryGetProperty("filters", out var value))
            return [];
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 8)
            throw new LocalAnalysisException("Legfeljebb nyolc szűrő adható meg.");
        var filters = new List<Filter>();
        foreach (var item in value.EnumerateArray())
        {
            CheckProperties(item, ["field", "op", "value"]);
            var field = ReadText(item, "field");
            var op = ReadText(item, "op");
            var filterValue = ReadText(item, "value");
            if (field is null || !source.Dimensions.ContainsKey(field) || op is not ("eq" or "contains")
                || filterValue is null)
                throw new LocalAnalysisException("A szűrő érvénytelen mezőt, műveletet vagy értéket tartalmaz.");
            // The placeholder is replaced by the partner given at construction, and only on
            // supplier (NAV) or partner (AuditXML). Both fields filter on partner name.
            if (filterValue == "@selected_partner")
            {
                if (field is not ("supplier" or "partner") || _selectedPartner is not { Length: > 0 and <= 128 }
                    || string.IsNullOrWhiteSpace(_selectedPartner))
                    throw new LocalAnalysisException("A helyi partnerhivatkozáshoz előbb válassz partnert a BDW-ben.");
                filterValue = _selectedPartner;
            }

            filters.Add(new Filter(field!, op!, filterValue));
        }

        return filters.ToArray();
    }

    /// <summary>
    /// For month with issue_date, strftime({date}, '%Y-%m') becomes strftime(n.issue_date,
    /// '%Y-%m').
    /// </summary>
    private static string ResolveDimension(string expression, Request request) =>
        expression.Replace("{date}", request.DateExpression, StringComparison.Ordinal);

    /// <summary>
    /// Adds the period parameters and returns the WITH head. Every builder calls it first because
    /// the periods placeholders come before all others in the SQL text. With no period it returns a
    /// bare "WITH", so the caller's next CTE still follows it.
    /// </summary>
    private static string BuildPeriods(DbCommand command, Request request)
    {
        if (request.Base is { } basePeriod)
        {
            SqlParameterBindingHelper.AddDateParameter(command, basePeriod.Start);
            SqlParameterBindingHelper.AddDateParameter(command, basePeriod.End);
        }

        if (request.Current is { } currentPeriod)
        {
            SqlParameterBindingHelper.AddDateParameter(command, currentPeriod.Start);
            SqlParameterBindingHelper.AddDateParameter(command, currentPeriod.End);
        }
        if (request.Base is null)
            return request.Current is null ? "WITH"
                : "WITH periods AS (SELECT CAST(? AS DATE) AS current_start, CAST(? AS DATE) AS current_end),";
        // Parameter order base start, base end, current start, current end matches this CTE's
        // column order.
        return "WITH periods AS (SELECT CAST(? AS DATE) AS base_start, CAST(? AS DATE) AS base_end, "
               + "CAST(? AS DATE) AS current_start, CAST(? AS DATE) AS current_end),";
    }

    /// <summary>
    /// Builds FROM and WHERE, adding parameters in the order their placeholders appear: direction,
    /// then partner ids, then filter values.
    /// </summary>
    private static string BuildFrom(DbCommand command, Request request, string from,
                                    bool coverage = false)
    {
        var conditions = new List<string>();
        if (request.SourceKey != "auditxml_entries")
        {
            // Only original CREATE invoices count. Line queries also need a completed detailed
            // download, but coverage skips that condition so it can count every invoice.
            conditions.Add("n.invoice_operation = 'CREATE'");
            if (!coverage && request.SourceKey == "nav_invoice_lines")
                conditions.Add("n.detailed_download_status = 'completed'");
        }
        if (request.Direction is not null)
        {
            conditions.Add("n.invoice_direction = ?");
            SqlParameterBindingHelper.AddStringParameter(command, request.Direction);
        }

        if (request.Current is not null)
        {
            // The cross join with the one-row periods CTE makes its bounds available. In a
            // comparison a row qualifies if it falls in either window.
            from += " CROSS JOIN periods";
            var currentCondition = $"({request.DateExpression} >= current_start AND {request.DateExpression} < current_end)";
            conditions.Add(request.IsComparison
                ? $"(({request.DateExpression} >= base_start AND {request.DateExpression} < base_end) OR {currentCondition})"
                : currentCondition);
        }

        // Rows without a partner tax number are dropped whenever grouping by supplier.
        if (request.SourceKey != "auditxml_entries" && request.Groups.Contains("supplier"))
            conditions.Add($"{PartnerId} IS NOT NULL");
        // An empty partner list from the earlier result becomes FALSE, giving no rows instead of
        // an empty IN list.
        if (request.PartnerIds is { Length: 0 })
            conditions.Add("FALSE");
        if (request.PartnerIds is { Length: > 0 } ids)
        {
            conditions.Add($"{PartnerId} IN ({string.Join(", ", ids.Select(_ => "?"))})");
            foreach (var partnerId in ids)
                SqlParameterBindingHelper.AddStringParameter(command, partnerId);
        }
        foreach (var filter in request.Filters)
        {
            // A dimenziók kódok, a szűrő pedig bekötött szöveg; teljes oldalmintával,
            // a literálban lévő SQL-metakarakterek kikapcsolásával illesztünk.
            var dimension = request.Source.Dimensions[filter.Field];
            // The Filter expression wins when present, so supplier filters match the partner name
            // rather than the tax number. The cast to VARCHAR lets dates and numbers compare as
            // text.
            var expression = "CAST("
                             + ResolveDimension(dimension.Filter ?? dimension.Expression, request)
                             + " AS VARCHAR)";
            // eq is an exact, case-sensitive comparison. contains uses case-insensitive ILIKE with
            // '!' as the escape character, with the pattern built from the value.
            conditions.Add(filter.Operator == "eq"
                ? expression + " = ?" : expression + " ILIKE ? ESCAPE '!'");
            SqlParameterBindingHelper.AddStringParameter(command,
                filter.Operator == "eq" ? filter.Value : SqlParameterBindingHelper.BuildContainsLikePattern(filter.Value));
        }

        return conditions.Count == 0 ? "FROM " + from : "FROM " + from + "\nWHERE " + string.Join(" AND ", conditions);
    }

    /// <summary>
    /// Selects one aliased column per field, using Display for dimensions that have one, and orders
    /// rows by the first field.
    /// </summary>
    private static string BuildDetail(DbCommand command, Request request)
    {
        var periods = BuildPeriods(command, request);
        var from = BuildFrom(command, request, request.Source.From);
        var selected = string.Join(", ", request.Fields.Select((key, index) =>
        {
            var expression = request.Source.Dimensions.TryGetValue(key, out var dimension)
                ? ResolveDimension(dimension.Display ?? dimension.Expression, request)
                : request.Source.Measures[key].Expression;
            return expression + " AS col_" + index;
        }));
        // The LIMIT placeholder is last in the text, so its parameter is added after the period
        // and filter parameters.
        SqlParameterBindingHelper.AddIntParameter(command, request.Limit + 1);
        return $"{periods} detail AS (SELECT {selected} {from}) SELECT * FROM detail "
               + $"ORDER BY col_0 {(request.Order == "value_asc" ? "ASC" : "DESC")} NULLS LAST LIMIT ?";
    }

    /// <summary>
    /// input_data computes group keys, labels, the document key and the per-row amount. grouped
    /// aggregates per group. In comparisons, compared adds delta and growth_percent.
    /// </summary>
    private static string BuildAggregate(DbCommand command, Request request)
    {
        var periods = BuildPeriods(command, request);
        var from = BuildFrom(command, request, request.Source.From);
        var inputColumns = new List<string>();
        var outputColumns = new List<string>();
        var groupColumns = new List<string>();
        for (var index = 0; index < request.Groups.Length; index++)
        {
            var dimension = request.Source.Dimensions[request.Groups[index]];
            var groupName = "group_" + index;
            groupColumns.Add(groupName);
            inputColumns.Add(ResolveDimension(dimension.Expression, request) + " AS " + groupName);
            // With Display, the key still decides grouping while the output shows the smallest
            // non-blank label in the group, or the key when none exists. Invoices with one tax
            // number but differing names therefore stay in one row.
            if (dimension.Display is null)
                outputColumns.Add(groupName + " AS col_" + index);
            else
            {
                inputColumns.Add(ResolveDimension(dimension.Display, request) + " AS label_" + index);
                outputColumns.Add($"COALESCE(MIN(NULLIF(label_{index}, '')), {groupName}) AS col_{index}");
            }
        }
        inputColumns.Add(request.Source.Support + " AS document_key");
        // Counting measures use the constant 1, so amount_value is never null for them and
        // COUNT(*) counts rows.
        inputColumns.Add((request.Measure!.Expression ?? "1") + " AS amount_value");
        if (request.IsComparison)
            inputColumns.Add("(" + request.DateExpression + " < base_end) AS is_base");
        var groupClause = groupColumns.Count == 0 ? "" : "GROUP BY " + string.Join(", ", groupColumns);
        // group_0 holds PartnerId here, because KeepsPartners requires groupBy to be exactly
        // ["supplier"].
        var partnerColumn = request.KeepsPartners ? ", group_0 AS partner_key" : "";
        var columnPrefix = outputColumns.Count == 0 ? "" : string.Join(", ", outputColumns) + ", ";
        var columnNames = outputColumns.Count == 0 ? ""
            : string.Join(", ", Enumerable.Range(0, outputColumns.Count).Select(index => "col_" + index)) + ", ";
        // Reuses columnNames without its trailing ", " as tie-breakers, so "col_0, col_1, "
        // becomes ", col_0, col_1" and equal amounts sort deterministically.
        var tieBreakColumns = outputColumns.Count == 0
            ? "" : ", " + columnNames[..^2];
        var aggregateExpression = request.Measure.Expression is null ? "COUNT(*)" : "SUM(amount_value)";
        var sortDirection = request.Order == "value_asc" ? "ASC" : "DESC";

        if (!request.IsComparison)
        {
            SqlParameterBindingHelper.AddIntParameter(command, request.Limit + 1);
            // amount stays NULL for a group where any row lacks an amount, so a partial sum is
            // never shown and such groups sort last. support counts distinct documents with a
            // known amount. With no groups, one row covers all input.
            return $$"""
                   {{periods}} input_data AS (SELECT {{string.Join(", ", inputColumns)}} {{from}}),
                   grouped AS (
                       SELECT {{columnPrefix}}
                              CASE WHEN COUNT(amount_value) = COUNT(*) THEN {{aggregateExpression}} END AS amount,
                              COUNT(DISTINCT CASE WHEN amount_value IS NOT NULL THEN document_key END) AS support
                       FROM input_data {{groupClause}}
                   )
                   SELECT {{columnNames}}amount, support FROM grouped
                   ORDER BY amount {{sortDirection}} NULLS LAST{{tieBreakColumns}} LIMIT ?
                   """;
        }

        // value_desc and value_asc sort comparisons by current_amount.
        var orderColumn = request.Order switch
        {
            "growth_huf_desc" => "delta",
            "growth_percent_desc" => "growth_percent",
            _ => "current_amount"
        };
        var growthFilter = "";
        if (request.MinimumGrowth is { } growth)
        {
            // A NULL growth_percent (base not positive or an amount unknown) fails the >= test, so
            // such groups drop out once a threshold is set.
            growthFilter = "WHERE growth_percent >= ?";
            SqlParameterBindingHelper.AddDecimalParameter(command, growth);
        }

        SqlParameterBindingHelper.AddIntParameter(command, request.Limit + 1);
        // For each period, the amount is NULL when any row there lacks an amount and 0 when the
        // group has no rows there. growth_percent exists only for a positive base: base 100 and
        // current 150 give delta 50 and growth 50.0, while base 0 gives NULL. support is the
        // smaller of the two periods' distinct document counts.
        return $$"""
               {{periods}} input_data AS (SELECT {{string.Join(", ", inputColumns)}} {{from}}),
               grouped AS (
                   SELECT {{columnPrefix}}
                          CASE WHEN COUNT(amount_value) FILTER (WHERE is_base) = COUNT(*) FILTER (WHERE is_base)
                               THEN COALESCE({{aggregateExpression}} FILTER (WHERE is_base), 0) END AS base_amount,
                          CASE WHEN COUNT(amount_value) FILTER (WHERE NOT is_base) = COUNT(*) FILTER (WHERE NOT is_base)
                               THEN COALESCE({{aggregateExpression}} FILTER (WHERE NOT is_base), 0) END AS current_amount,
                          LEAST(COUNT(DISTINCT document_key) FILTER (WHERE is_base AND amount_value IS NOT NULL),
                                COUNT(DISTINCT document_key) FILTER (WHERE NOT is_base AND amount_value IS NOT NULL)) AS support
                          {{partnerColumn}}
                   FROM input_data {{groupClause}}
               ), compared AS (
                   SELECT *, current_amount - base_amount AS delta,
                          CASE WHEN base_amount > 0 THEN (current_amount - base_amount) * 100.0 / base_amount END AS growth_percent
                   FROM grouped
               )
               SELECT {{columnNames}}base_amount, current_amount, delta, growth_percent, support
                      {{(request.KeepsPartners ? ", partner_key" : "")}}
               FROM compared {{growthFilter}} ORDER BY {{orderColumn}} {{sortDirection}} NULLS LAST{{tieBreakColumns}} LIMIT ?
               """;
    }

    /// <summary>Tételletöltöttség számlákra, bizonylaton tárolt azonosítóval.</summary>
    private static string BuildCoverage(DbCommand command, Request request)
    {
        // For each partner and period, counts CREATE invoices under the inherited direction,
        // filters and partners, and how many of them have a completed download and at least one
        // stored line. Base rows come first because is_base DESC puts true before false.
        var periods = BuildPeriods(command, request);
        var from = BuildFrom(command, request, "nav_invoice n", coverage: true);
        return $"""
               {periods} selected AS (
                   SELECT n.id, {PartnerId} AS partner_key, {PartnerName} AS partner_name,
                          ({request.DateExpression} < base_end) AS is_base,
                          (n.detailed_download_status = 'completed' AND EXISTS (
                              SELECT 1 FROM nav_invoice_lines l WHERE l.nav_invoice_id = n.id)) AS has_detail
                   {from}
               )
               SELECT COALESCE(MIN(NULLIF(partner_name, '')), partner_key), is_base,
                      COUNT(*) AS total_invoices, COUNT(*) FILTER (WHERE has_detail) AS detailed_invoices
               FROM selected GROUP BY partner_key, is_base ORDER BY partner_key, is_base DESC
               """;
    }
}
