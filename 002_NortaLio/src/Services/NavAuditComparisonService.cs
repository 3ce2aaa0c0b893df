/*
 * Runs NAV-versus-audit reconciliation queries against a DuckDB file and maps each result row into
 * a model object. Each public method opens its own read-only connection, runs one query, reads
 * every row and disposes everything before returning, so calls share no connection or transaction.
 * The completeness and existence checks build their SQL here by interpolating the static helper
 * fragments. The amount, timing, partner, currency and invoice-gap checks run SQL text loaded once
 * from embedded resources and bind their inputs as positional parameters. LoadNaplok returns
 * journal codes of the kind the naploCodes arguments filter on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

/// <summary>
/// Összehasonlítás-specifikus lekérdezések NAV XML adatok és Audit XML adatok
/// között. Minden metódus önálló DuckDB kapcsolatot nyit (read-only mód).
/// </summary>
public class NavAuditComparisonService
{
    /// <summary>
    /// Only RunExistence applies this cap, as its LIMIT clause; no other query here is truncated by
    /// it.
    /// </summary>
    private const int DefaultQueryLimit = 5000;

    // ----------------------------------------------------------------
    //  Segédek
    // ----------------------------------------------------------------

    /// <summary>
    /// Az Audit kulcs SQL kifejezése a MatchKeyMode alapján.
    /// PuazoToKey: tételek.puazo
    /// InvoiceNumberToBizszam: bizonylatok.bizszam
    /// </summary>
    private static string AuditKeyExpr(MatchKeyMode mode) =>
        mode == MatchKeyMode.PuazoToKey
            ? "t.puazo"
            : "b.bizszam";

    /// <summary>
    /// NAV invoice_direction szűrő SQL kifejezése.
    /// INBOUND -> 'INBOUND', OUTBOUND -> 'OUTBOUND'
    /// </summary>
    private static string DirectionFilter(ComparisonDirection dir) =>
        dir == ComparisonDirection.INBOUND ? "INBOUND" : "OUTBOUND";

    /// <summary>
    /// NAV partner név oszlop úgy, hogy INBOUND esetén beszállító (SUPPLIER),
    /// OUTBOUND esetén ügyfél (CUSTOMER).
    /// </summary>
    private static string NavPartnerNameCol(ComparisonDirection dir) =>
        dir == ComparisonDirection.INBOUND
            ? "n.supplier_name"
            : "n.customer_name";

    /// <summary>
    /// SQL normalizáló kifejezés: UPPER + space/hyphen/slash eltávolítás.
    /// </summary>
    private static string NormalizeExpr(string expr) =>
        $"regexp_replace(upper(trim({expr})), '[\\s\\-\\/]', '', 'g')";

    /// <summary>
    /// SQL tartalmazás minta: [auditExpr] LIKE '%' || [navExpr] || '%'
    /// </summary>
    private static string ContainsMatchExpr(string auditNormExpr, string navNormExpr) =>
        $"{auditNormExpr} LIKE '%' || {navNormExpr} || '%'";

    /// <summary>
    /// Naplokód szűrő SQL (az audit bizonylatok naplo mezőjére).
    /// </summary>
    private static string NaploFilter(List<int> naploCodes)
    {
        // A null list adds no condition (every journal); an empty list matches nothing.
        if (naploCodes == null)
            return string.Empty;
        // Appending a constant FALSE keeps the surrounding WHERE valid while guaranteeing zero
        // rows.
        if (naploCodes.Count == 0)
            return " AND FALSE";
        // The fragment starts with a space because it is spliced directly after other conditions;
        // for example, codes [10, 20] yield " AND b.naplo IN (10, 20)".
        return $" AND b.naplo IN ({string.Join(", ", naploCodes)})";
    }

    /// <summary>
    /// NAV dátum szűrő SQL a NAV dátum mezőjére.
    /// </summary>
    private static string NavDateFilter(DateTime dateFrom, DateTime dateTo,
        string col = "COALESCE(n.issue_date, n.delivery_date)") =>
        $" AND {col} >= '{dateFrom:yyyy-MM-dd}' AND {col} <= '{dateTo:yyyy-MM-dd}'";

    /// <summary>
    /// Audit dátum szűrő SQL az audit bizonylat dátumára.
    /// </summary>
    private static string AuditDateFilter(DateTime dateFrom, DateTime dateTo,
        string col = "b.datum") =>
        $" AND {col} >= '{dateFrom:yyyy-MM-dd}' AND {col} <= '{dateTo:yyyy-MM-dd}'";

    // ================================================================
    //  1. Naplók lekérdezése
    // ================================================================

    /// <summary>
    /// Elérhető naplók lekérdezése a DuckDB-ből (auditxml_naplok tábla).
    /// </summary>
    public List<NaploItem> LoadNaplok(string dbPath)
    {
        // Journals come back in ascending code order.
        var result = new List<NaploItem>();
        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT kod, nev FROM auditxml_naplok ORDER BY kod";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A NULL code becomes 0 and a NULL name becomes an empty string, and every item starts
            // selected.
            result.Add(new NaploItem
            {
                Kod = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                Nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                IsSelected = true
            });
        }
        return result;
    }

    // ================================================================
    //  2. Teljesség (NAV ↔ Audit bizonylat)
    // ================================================================

    /// <summary>
    /// NAV bizonylatok, amelyekhez nincs Audit xml párja (a számlaszám vagy puazó
    /// tartalmazza a NAV számlaszáma kulcsot).
    /// NAV → Audit irány: NAV invoice_number alapján keresünk Audit-ban.
    /// </summary>
    public List<CompletenessRow> RunCompleteness(
        string dbPath,
        ComparisonDirection dir,
        MatchKeyMode mode,
        DateTime dateFrom,
        DateTime dateTo)
    {
        var result = new List<CompletenessRow>();

        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();
        // INBOUND reads the supplier name and tax columns, and any other direction reads the
        // customer ones; the column names are spliced into the nav CTE below.
        string partnerCol = (dir == ComparisonDirection.INBOUND)
            ? "supplier_name" : "customer_name";
        string taxCol = (dir == ComparisonDirection.INBOUND)
            ? "supplier_tax_number" : "customer_tax_number";

        // The nav CTE keeps invoices of the requested direction whose issue date, or delivery date
        // when the issue date is NULL, falls inclusively within the range. audit_keys pools
        // normalized bizszam and puazo values, skipping NULL or blank ones, and UNION removes
        // duplicates. A NAV row is reported only when no audit key contains its normalized number.
        // For example, "AB-100/7" normalizes to "AB1007", and an audit key "x ab 1007" normalizes
        // to "XAB1007", which contains it, so that invoice is not reported. A NAV number that
        // normalizes to an empty string turns the pattern into '%%', which matches any key, so
        // such rows never appear. A NULL number yields a NULL pattern, matches nothing, and is
        // reported. Rows are ordered newest first.
        cmd.CommandText = $@"
            WITH
            nav AS (
              SELECT
                n.invoice_number,
                {NormalizeExpr("n.invoice_number")} AS inv_key_norm,
                COALESCE(n.issue_date, n.delivery_date) AS inv_date,
                n.invoice_net_amount_huf  AS net_huf,
                n.invoice_vat_amount_huf  AS vat_huf,
                n.invoice_gross_amount_huf AS gross_huf,
                n.{partnerCol}  AS partner_name,
                n.{taxCol}    AS tax_number
              FROM nav_invoice n
              WHERE n.invoice_direction = '{DirectionFilter(dir)}'
                {NavDateFilter(dateFrom, dateTo, "COALESCE(n.issue_date, n.delivery_date)")}
            ),
            audit_keys AS (
              SELECT DISTINCT {NormalizeExpr("bizszam")} AS inv_key_norm
              FROM auditxml_bizonylatok
              WHERE bizszam IS NOT NULL AND trim(bizszam) <> ''
              UNION
              SELECT DISTINCT {NormalizeExpr("puazo")} AS inv_key_norm
              FROM auditxml_tetelek
              WHERE puazo IS NOT NULL AND trim(puazo) <> ''
            )
            SELECT
              nav.invoice_number,
              COALESCE(nav.partner_name, '') AS partner_name,
              COALESCE(nav.tax_number, '')   AS tax_number,
              CAST(nav.inv_date AS VARCHAR)  AS invoice_date,
              COALESCE(nav.net_huf, 0)       AS net_huf,
              COALESCE(nav.vat_huf, 0)       AS vat_huf,
              COALESCE(nav.gross_huf, 0)     AS gross_huf
            FROM nav
            LEFT JOIN audit_keys a ON a.inv_key_norm LIKE '%' || nav.inv_key_norm || '%'
            WHERE a.inv_key_norm IS NULL
            ORDER BY nav.inv_date DESC";

        // Columns are read by position in SELECT order; the SQL already coalesces NULL amounts to
        // 0, and GetDec would do the same.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new CompletenessRow
            {
                InvoiceNumber = GetStr(reader, 0),
                SupplierOrCustomerName = GetStr(reader, 1),
                TaxNumber = GetStr(reader, 2),
                InvoiceDate = GetStr(reader, 3),
                NetAmountHuf = GetDec(reader, 4),
                VatAmountHuf = GetDec(reader, 5),
                GrossAmountHuf = GetDec(reader, 6),
            });
        }
        return result;
    }

    // ================================================================
    //  3. Létezési ellenőrzés (Audit ↔ NAV import-fájl)
    // ================================================================

    /// <summary>
    /// Audit tételek, amelyekhez nincs NAV importfájl megfelelő rekord.
    /// Audit → NAV irány: Audit puazó / számlaszám alapján keresünk NAV-ban.
    /// </summary>
    public List<ExistenceRow> RunExistence(
        string dbPath,
        ComparisonDirection dir,
        MatchKeyMode mode,
        List<int> naploCodes,
        DateTime dateFrom,
        DateTime dateTo)
    {
        var result = new List<ExistenceRow>();

        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();

        // The LEFT JOIN links every audit line and its voucher to NAV invoices whose normalized
        // number is contained in the normalized audit key. That key is puazo in PuazoToKey mode
        // and bizszam otherwise. Keeping the direction test inside ON means an invoice of the
        // other direction counts as no match, so the line is still reported. Moving that test into
        // WHERE would drop such lines instead. Lines whose key is NULL or blank are excluded
        // before matching can matter. The journal filter and the inclusive voucher-date filter
        // come next, and the newest DefaultQueryLimit rows are kept.
        cmd.CommandText = $@"
            SELECT
                COALESCE(b.bizszam, '')                       AS bizszam,
                COALESCE(t.puazo, '')                         AS puazo,
                COALESCE(p.nev, '')                           AS partner_nev,
                COALESCE(p.adoszam, '')                       AS partner_adoszam,
                COALESCE(CAST(b.datum AS VARCHAR), '')        AS datum,
                COALESCE(CAST(t.teljdatum AS VARCHAR), '')    AS teljdatum,
                COALESCE(t.osszeg, 0)                         AS osszeg,
                COALESCE(t.afaalap, 0)                        AS afaalap,
                COALESCE(t.devnem, '')                        AS devnem,
                COALESCE(nap.nev, '')                         AS naplo_nev
            FROM auditxml_tetelek t
            JOIN auditxml_bizonylatok b ON b.bizid = t.bizid
            LEFT JOIN auditxml_partnerek p ON t.partner = p.kod
            LEFT JOIN auditxml_naplok nap ON b.naplo = nap.kod
            LEFT JOIN nav_invoice n
                ON {NormalizeExpr(AuditKeyExpr(mode))} LIKE '%' || {NormalizeExpr("n.invoice_number")} || '%'
                AND n.invoice_direction = '{DirectionFilter(dir)}'
            WHERE n.id IS NULL
              AND {AuditKeyExpr(mode)} IS NOT NULL
              AND TRIM({AuditKeyExpr(mode)}) <> ''
              {NaploFilter(naploCodes)}
              {AuditDateFilter(dateFrom, dateTo, "b.datum")}
            ORDER BY b.datum DESC
            LIMIT {DefaultQueryLimit}";

        // Missing partner or journal rows surface as empty strings because the SQL coalesces them,
        // and amounts surface as 0.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new ExistenceRow
            {
                Bizszam = GetStr(reader, 0),
                Puazo = GetStr(reader, 1),
                PartnerNev = GetStr(reader, 2),
                PartnerAdoszam = GetStr(reader, 3),
                Datum = GetStr(reader, 4),
                TeljDatum = GetStr(reader, 5),
                Osszeg = GetDec(reader, 6),
                AfaAlap = GetDec(reader, 7),
                Devnem = GetStr(reader, 8),
                NaploNev = GetStr(reader, 9),
            });
        }
        return result;
    }

    // ================================================================
    //  4. Érték-különbség
    // ================================================================

    /// <summary>
    /// Érték-különbség lekérdezése a NAV ↔ Audit tételek között.
    /// </summary>
    public List<AmountDifferenceRow> RunAmountDifference(
        string dbPath,
        ComparisonDirection dir,
        MatchKeyMode mode,
        decimal toleranceAbs,
        DateTime dateFrom,
        DateTime dateTo,
        IReadOnlyList<int> naploCodes = null)
    {
        var result = new List<AmountDifferenceRow>();

        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();

        // Reading Value loads the embedded query on first use; later calls reuse the cached text.
        cmd.CommandText = AmountComparisonSql.Value;

        // The parameters have no names, so they bind by position. The order of these Add calls
        // must match the placeholder order in the embedded query. The key mode is sent as the
        // literal column name "puazo" or "bizszam" for the query to branch on.
        cmd.Parameters.Add(new DuckDBParameter(DirectionFilter(dir)));
        cmd.Parameters.Add(new DuckDBParameter(mode == MatchKeyMode.PuazoToKey ? "puazo" : "bizszam"));
        // DateOnly discards any time of day on either bound, so only the calendar dates reach the
        // query.
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateFrom)));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateTo)));
        cmd.Parameters.Add(new DuckDBParameter(toleranceAbs));
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null));
        // A null list sends flag true and an empty string. An empty list sends flag false and an
        // empty string, so only the flag tells "all journals" apart from "no journals". For
        // example, [3, 12] is sent as "3,12".
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null ? "" : string.Join(",", naploCodes)));

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Amounts stay nullable here rather than defaulting to 0, so a side with no matching
            // data remains distinct from a zero total. PartnerNotVerified is true only when column
            // 16 is positive; NULL reads as 0 and gives false.
            result.Add(new AmountDifferenceRow
            {
                Status = GetStr(reader, 0),
                InvoiceNumber = GetStr(reader, 1),
                PartnerName = GetStr(reader, 2),
                PartnerTaxNumber = GetStr(reader, 3),
                NavDocumentNumbers = GetStr(reader, 4),
                AuditDocumentNumbers = GetStr(reader, 5),
                NavGross = GetNullableDecimal(reader, 6),
                AuditGross = GetNullableDecimal(reader, 7),
                NavNet = GetNullableDecimal(reader, 8),
                AuditNet = GetNullableDecimal(reader, 9),
                NavPositiveGross = GetNullableDecimal(reader, 10),
                AuditPositiveGross = GetNullableDecimal(reader, 11),
                NavNegativeGross = GetNullableDecimal(reader, 12),
                AuditNegativeGross = GetNullableDecimal(reader, 13),
                PositiveNetDifference = GetNullableDecimal(reader, 14),
                NegativeNetDifference = GetNullableDecimal(reader, 15),
                PartnerNotVerified = GetInt(reader, 16) > 0,
            });
        }
        return result;
    }

    /// <summary>
    /// Unlike GetDec there is no conversion fallback, so the column must be readable as a decimal
    /// or NULL.
    /// </summary>
    private static decimal? GetNullableDecimal(IDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetDecimal(ordinal);

    // ================================================================
    //  5. Időbeli különbség
    // ================================================================

    /// <summary>
    /// Időbeli különbség lekérdezése a NAV ↔ Audit tételek között.
    /// </summary>
    public List<TimingDifferenceRow> RunTimingDifference(
        string dbPath,
        ComparisonDirection dir,
        MatchKeyMode mode,
        int daysTolerance,
        DateTime dateFrom,
        DateTime dateTo,
        IReadOnlyList<int> naploCodes = null)
    {
        var result = new List<TimingDifferenceRow>();

        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();

        // The seven parameters follow the same positional layout as the amount query, with the day
        // tolerance in the fifth slot in place of the money tolerance.
        cmd.CommandText = TimingComparisonSql.Value;

        cmd.Parameters.Add(new DuckDBParameter(DirectionFilter(dir)));
        cmd.Parameters.Add(new DuckDBParameter(mode == MatchKeyMode.PuazoToKey ? "puazo" : "bizszam"));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateFrom)));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateTo)));
        cmd.Parameters.Add(new DuckDBParameter(daysTolerance));
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null));
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null ? "" : string.Join(",", naploCodes)));

        using var reader = cmd.ExecuteReader();
        // The local function captures the open reader, so it is only valid inside the loop below.
        DateTime? ReadDate(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
        // Column 0 is read without a NULL check, so the query must return a non-NULL NAV id on
        // every row. DaysDifference keeps NULL as null; a non-NULL value goes through GetInt,
        // which converts non-int32 values.
        while (reader.Read())
            result.Add(new TimingDifferenceRow {
                NavId = reader.GetInt64(0),
                InvoiceNumber = GetStr(reader, 1),
                OriginalInvoiceNumber = GetStr(reader, 2),
                InvoiceOperation = GetStr(reader, 3),
                PartnerName = GetStr(reader, 4),
                NavPartnerTaxNumber = GetStr(reader, 5),
                AuditPartnerTaxNumber = GetStr(reader, 6),
                AuditVoucherNumber = GetStr(reader, 7),
                AuditJournal = GetStr(reader, 8),
                NavIssueDate = ReadDate(9),
                NavDeliveryDate = ReadDate(10),
                AuditDeliveryDate = ReadDate(11),
                AuditBookingDate = ReadDate(12),
                DaysDifference = reader.IsDBNull(13) ? null : GetInt(reader, 13),
                ReferenceVatMonth = ReadDate(14),
                AuditVatPeriod = ReadDate(15),
                PairingStatus = GetStr(reader, 16),
                GrossAmountHuf = GetNullableDecimal(reader, 17),
                DeliveryStatus = GetStr(reader, 18),
                VatStatus = GetStr(reader, 19),
            });
        return result;
    }

    // ================================================================
    //  6. Partner-különbség
    // ================================================================

    /// <summary>
    /// Partner-különbség lekérdezése a NAV ↔ Audit tételek között.
    /// </summary>
    public List<PartnerDifferenceRow> RunPartnerDifference(
        string dbPath,
        ComparisonDirection dir,
        MatchKeyMode mode,
        DateTime dateFrom,
        DateTime dateTo,
        IReadOnlyList<int> naploCodes = null)
    {
        var result = new List<PartnerDifferenceRow>();

        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();

        // The positional layout matches the amount and timing queries, except the fifth slot
        // carries the fixed PartnerPairingToleranceHuf instead of a caller-supplied tolerance.
        cmd.CommandText = PartnerComparisonSql.Value;

        cmd.Parameters.Add(new DuckDBParameter(DirectionFilter(dir)));
        cmd.Parameters.Add(new DuckDBParameter(mode == MatchKeyMode.PuazoToKey ? "puazo" : "bizszam"));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateFrom)));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateTo)));
        cmd.Parameters.Add(new DuckDBParameter(PartnerPairingToleranceHuf));
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null));
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null ? "" : string.Join(",", naploCodes)));

        using var reader = cmd.ExecuteReader();
        DateTime? ReadDate(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
        // Flags and counts are three-state: NULL stays null rather than becoming false or 0, so
        // "not evaluated" remains distinct from a negative result.
        bool? ReadFlag(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetBoolean(ordinal);
        long? ReadCount(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
        // Every field is read by ordinal, so columns 0 through 29 of the embedded query must keep
        // this order. NavId, like in the timing check, must never be NULL.
        while (reader.Read())
            result.Add(new PartnerDifferenceRow {
                NavId = reader.GetInt64(0),
                InvoiceNumber = GetStr(reader, 1),
                OriginalInvoiceNumber = GetStr(reader, 2),
                InvoiceOperation = GetStr(reader, 3),
                NavPartnerName = GetStr(reader, 4),
                NavTaxNumber = GetStr(reader, 5),
                NavMemberTaxNumber = GetStr(reader, 6),
                AuditVoucherNumber = GetStr(reader, 7),
                AuditJournal = GetStr(reader, 8),
                AuditPartnerCode = GetStr(reader, 9),
                AuditPartnerName = GetStr(reader, 10),
                AuditTaxNumber = GetStr(reader, 11),
                AuditEuTaxNumber = GetStr(reader, 12),
                AuditTaxKey = GetStr(reader, 13),
                NavIssueDate = ReadDate(14),
                NavDeliveryDate = ReadDate(15),
                AuditBookingDate = ReadDate(16),
                AuditDeliveryDate = ReadDate(17),
                GrossAmountHuf = GetNullableDecimal(reader, 18),
                AuditGross = GetNullableDecimal(reader, 19),
                AmountMatches = ReadFlag(20),
                DeliveryMatches = ReadFlag(21),
                IssueMatchesBooking = ReadFlag(22),
                ImportRecordCount = ReadCount(23),
                ActivePartnerCount = ReadCount(24),
                ReversedLineCount = ReadCount(25),
                PartnerStatus = GetStr(reader, 26),
                ImportRecordIds = GetStr(reader, 27),
                DirectInvoiceKey = ReadFlag(28),
                OwnVoucherNumberMatches = ReadFlag(29),
            });
        return result;
    }
    // ================================================================
    //  7. Deviza-összehasonlítás
    // ================================================================

    public List<CurrencyDifferenceRow> RunCurrencyDifference(
        string dbPath,
        ComparisonDirection dir,
        DateTime dateFrom,
        DateTime dateTo,
        IReadOnlyList<int> naploCodes = null)
    {
        var result = new List<CurrencyDifferenceRow>();
        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();
        // This query takes no match-key mode, so it binds five parameters: direction, the two
        // dates, the all-journals flag and the joined codes.
        cmd.CommandText = CurrencyComparisonSql.Value;
        cmd.Parameters.Add(new DuckDBParameter(DirectionFilter(dir)));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateFrom)));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateTo)));
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null));
        cmd.Parameters.Add(new DuckDBParameter(naploCodes == null ? "" : string.Join(",", naploCodes)));
        using var reader = cmd.ExecuteReader();
        // Columns are looked up by name rather than position, so the embedded query may reorder
        // its SELECT list freely. Duplicate column names make ToDictionary throw, and a name
        // missing from the result throws KeyNotFoundException when that field is read.
        Dictionary<string, int> columns = Enumerable.Range(0, reader.FieldCount)
            .ToDictionary(reader.GetName);
        string ReadText(string name) => GetStr(reader, columns[name]);
        decimal? ReadMoney(string name) => GetNullableDecimal(reader, columns[name]);
        // ReadId serves both the NAV id and the record and control-line counts, since all of them
        // are 64-bit integers or NULL.
        long? ReadId(string name) => reader.IsDBNull(columns[name]) ? null : reader.GetInt64(columns[name]);
        DateTime? ReadDate(string name) => reader.IsDBNull(columns[name]) ? null : reader.GetDateTime(columns[name]);
        // Rates and rate differences are read as double, while NavRate and the amounts go through
        // the decimal reader, so each column's SQL type must match the reader used for it.
        double? ReadRate(string name) => reader.IsDBNull(columns[name]) ? null : reader.GetDouble(columns[name]);
        // Each row fills every property; a NULL text column becomes an empty string, and a NULL
        // number or date becomes null.
        while (reader.Read())
            result.Add(new CurrencyDifferenceRow
            {
                NavId = ReadId("nav_id"),
                InvoiceNumber = ReadText("invoice_number"),
                OriginalInvoiceNumber = ReadText("original_invoice_number"),
                InvoiceOperation = ReadText("invoice_operation"),
                NavPartnerName = ReadText("nav_partner"),
                AuditPartnerName = ReadText("audit_partner_name"),
                NavPartnerTax = ReadText("nav_partner_tax"),
                NavMemberTax = ReadText("nav_member_tax"),
                AuditPartnerTax = ReadText("audit_partner_tax"),
                NavIssueDate = ReadDate("nav_issue_date"),
                NavDeliveryDate = ReadDate("nav_delivery_date"),
                AuditBookingDate = ReadDate("audit_booking_date"),
                AuditDeliveryDate = ReadDate("audit_delivery_date"),
                AuditVoucherNumber = ReadText("audit_voucher_number"),
                AuditPuazo = ReadText("audit_puazo"),
                AuditJournal = ReadText("audit_journal"),
                AuditRecordIds = ReadText("audit_record_ids"),
                AuditRecordCount = ReadId("audit_record_count"),
                AuditControlLines = ReadId("audit_control_lines"),
                MatchMethod = ReadText("match_method"),
                NavCurrency = ReadText("nav_currency"),
                AuditCurrency = ReadText("audit_currency"),
                AuditCurrencyCodes = ReadText("audit_currency_codes"),
                NavRate = ReadMoney("nav_rate"),
                AuditImpliedRate = ReadRate("audit_implied_rate"),
                NavRoundedRate = ReadRate("nav_rounded_rate"),
                AuditRoundedRate = ReadRate("audit_rounded_rate"),
                RawRateDifference = ReadRate("raw_rate_difference"),
                RoundedRateDifference = ReadRate("rounded_rate_difference"),
                NavGrossNominal = ReadMoney("nav_gross_nominal"),
                AuditGrossNominal = ReadMoney("audit_gross_nominal"),
                NavGrossHuf = ReadMoney("nav_gross_huf"),
                AuditGrossHuf = ReadMoney("audit_gross_huf"),
                GrossNominalDifference = ReadMoney("gross_nominal_difference"),
                GrossHufDifference = ReadMoney("gross_huf_difference"),
                HufResidual = ReadMoney("huf_residual_at_nav_rate"),
                HufOnlyVat = ReadMoney("huf_only_vat"),
                AuditPositiveHuf = ReadMoney("audit_positive_huf"),
                AuditNegativeHuf = ReadMoney("audit_negative_huf"),
                AuditPositiveNominal = ReadMoney("audit_positive_nominal"),
                AuditNegativeNominal = ReadMoney("audit_negative_nominal"),
                AuditRecordedRateMin = ReadMoney("audit_recorded_rate_min"),
                AuditRecordedRateMax = ReadMoney("audit_recorded_rate_max"),
                Status = ReadText("status"),
            });
        return result;
    }

    // ================================================================
    //  7B. Leveli/bejelentési folytonossági vizsgálat
    // ================================================================

    public List<InvoiceGapRow> RunInvoiceGaps(
        string dbPath,
        ComparisonDirection dir,
        DateTime dateFrom,
        DateTime dateTo)
    {
        // The serial-gap check runs only for OUTBOUND; any other direction returns an empty list
        // without opening the database.
        if (dir != ComparisonDirection.OUTBOUND)
            return new List<InvoiceGapRow>();

        var result = new List<InvoiceGapRow>();
        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();
        // Only the two date bounds are bound, in this order; this query has no direction, mode or
        // journal parameters.
        cmd.CommandText = InvoiceGapComparisonSql.Value;
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateFrom)));
        cmd.Parameters.Add(new DuckDBParameter(DateOnly.FromDateTime(dateTo)));

        using var reader = cmd.ExecuteReader();
        // As in the currency check, columns are resolved by name, so the query's column order may
        // change but not its names.
        Dictionary<string, int> columns = Enumerable.Range(0, reader.FieldCount)
            .ToDictionary(reader.GetName);
        string ReadText(string name) => GetStr(reader, columns[name]);
        long? ReadCount(string name) => reader.IsDBNull(columns[name]) ? null : reader.GetInt64(columns[name]);
        // These two columns must be text; parsing them into BigInteger keeps counts exact even
        // beyond the long range. For example, a gap between two 25-digit serials still yields an
        // exact size. Text that is not an integer makes BigInteger.Parse throw FormatException.
        BigInteger? ReadExactCount(string name) => reader.IsDBNull(columns[name])
            ? null
            : BigInteger.Parse(reader.GetString(columns[name]), CultureInfo.InvariantCulture);
        DateTime? ReadDate(string name) => reader.IsDBNull(columns[name]) ? null : reader.GetDateTime(columns[name]);

        // Each result row becomes one InvoiceGapRow whatever its row_kind, so fields that do not
        // apply to a kind are expected to arrive as NULL and read back as empty or null.
        while (reader.Read())
            result.Add(new InvoiceGapRow
            {
                RowKind = ReadText("row_kind"),
                Status = ReadText("status"),
                IssuerTaxNumber = ReadText("issuer_tax_number"),
                Prefix = ReadText("series_prefix"),
                SerialFormat = ReadText("serial_format"),
                MinimumWidth = ReadCount("minimum_width"),
                PeriodFirstInvoice = ReadText("period_first_invoice"),
                PeriodLastInvoice = ReadText("period_last_invoice"),
                InvoiceCountInPeriod = ReadCount("invoice_count_in_period"),
                SerialCountInPeriod = ReadCount("serial_count_in_period"),
                OriginalCount = ReadCount("original_count"),
                StornoCount = ReadCount("storno_count"),
                ModifyCount = ReadCount("modify_count"),
                GapRangeCount = ReadCount("gap_range_count"),
                MissingSerialCount = ReadExactCount("missing_serial_count"),
                OutsidePeriodCount = ReadCount("outside_period_count"),
                UndatedCount = ReadCount("undated_count"),
                SpellingCollisions = ReadCount("spelling_collisions"),
                RepeatedSerials = ReadCount("repeated_serials"),
                RangeFirstInvoice = ReadText("range_first_invoice"),
                RangeLastInvoice = ReadText("range_last_invoice"),
                RangeSize = ReadExactCount("range_size"),
                PreviousInvoice = ReadText("previous_invoice"),
                NextInvoice = ReadText("next_invoice"),
                FirstObservedDate = ReadDate("first_observed_date"),
                LastObservedDate = ReadDate("last_observed_date"),
                NavId = ReadCount("nav_id"),
                ObservedInvoice = ReadText("observed_invoice"),
                ObservedInvoiceDate = ReadDate("observed_invoice_date"),
            });

        return result;
    }

    // ================================================================
    //  Belső DB-olvasó segédek
    // ================================================================

    private static string GetStr(IDataReader r, int i) =>
        r.IsDBNull(i) ? string.Empty : r.GetValue(i)?.ToString() ?? string.Empty;

    /// <summary>
    /// NULL reads as 0. When the provider cannot return the value as a decimal directly, for
    /// example a double or a long, Convert.ToDecimal converts the boxed value.
    /// </summary>
    private static decimal GetDec(IDataReader r, int i)
    {
        if (r.IsDBNull(i)) return 0m;
        try { return r.GetDecimal(i); }
        catch { return Convert.ToDecimal(r.GetValue(i)); }
    }

    /// <summary>
    /// NULL reads as 0. The fallback Convert.ToInt32 rounds fractional values to the nearest even
    /// integer (2.5 becomes 2) and throws OverflowException for values outside the int range.
    /// </summary>
    private static int GetInt(IDataReader r, int i)
    {
        if (r.IsDBNull(i)) return 0;
        try { return r.GetInt32(i); }
        catch { return Convert.ToInt32(r.GetValue(i)); }
    }

    /// <summary>
    /// Sent only to the partner-difference query as its fifth parameter; callers cannot change it.
    /// </summary>
    private const decimal PartnerPairingToleranceHuf = 5m;

    // embedded SQL cache (single source of truth: Data/Queries/NavAuditAmountComparison.sql)
    private static readonly Lazy<string> AmountComparisonSql = new(() =>
    {
        // The manifest resource name must match exactly the project's default namespace plus the
        // folder path and file name; renaming or moving the .sql file changes it. With Lazy's
        // default thread-safe mode the factory runs once. If it throws, that exception is cached
        // and rethrown on every later access for the life of the process.
        using var stream = typeof(NavAuditComparisonService).Assembly
            .GetManifestResourceStream("NortaLio.Data.Queries.NavAuditAmountComparison.sql")
            ?? throw new InvalidOperationException("Az összeg-összehasonlítás lekérdezése nem található.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
    private static readonly Lazy<string> TimingComparisonSql = new(() =>
    {
        // The same lookup as the amount query applies: a missing or renamed resource fails the
        // first RunTimingDifference call and every call after it.
        using var stream = typeof(NavAuditComparisonService).Assembly.GetManifestResourceStream("NortaLio.Data.Queries.NavAuditTimingComparison.sql") ?? throw new InvalidOperationException("Az időbeli összehasonlítás lekérdezése nem található.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
    // embedded SQL cache (single source of truth: Data/Queries/NavAuditPartnerComparison.sql)
    private static readonly Lazy<string> PartnerComparisonSql = new(() =>
    {
        // Loaded on the first RunPartnerDifference call; the cached text is shared by every later
        // call and every instance.
        using var stream = typeof(NavAuditComparisonService).Assembly.GetManifestResourceStream("NortaLio.Data.Queries.NavAuditPartnerComparison.sql") ?? throw new InvalidOperationException("A partner-összehasonlítás lekérdezése nem található.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
    // embedded SQL cache (single source of truth: Data/Queries/NavAuditCurrencyComparison.sql)
    private static readonly Lazy<string> CurrencyComparisonSql = new(() =>
    {
        // Loaded on the first RunCurrencyDifference call; that method reads columns by name, so
        // this query's column aliases must match the names used there.
        using var stream = typeof(NavAuditComparisonService).Assembly.GetManifestResourceStream("NortaLio.Data.Queries.NavAuditCurrencyComparison.sql") ?? throw new InvalidOperationException("A deviza- és árfolyam-összehasonlítás lekérdezése nem található.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
    // embedded SQL cache (single source of truth: Data/Queries/NavAuditInvoiceGapComparison.sql)
    private static readonly Lazy<string> InvoiceGapComparisonSql = new(() =>
    {
        // Loaded only when RunInvoiceGaps runs for OUTBOUND, since other directions return before
        // Value is read.
        using var stream = typeof(NavAuditComparisonService).Assembly.GetManifestResourceStream("NortaLio.Data.Queries.NavAuditInvoiceGapComparison.sql") ?? throw new InvalidOperationException("A sorszámvizsgálat lekérdezése nem található.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
}
