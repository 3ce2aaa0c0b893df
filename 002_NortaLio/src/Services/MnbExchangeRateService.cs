/*
 * Downloads exchange rates quoted in Hungarian forint from the MNB SOAP service and stores them in
 * a DuckDB table keyed by currency, date and source. Each SOAP reply carries its payload as an XML
 * string inside a result element, so every response is parsed twice: first the envelope, then the
 * inner text as its own document. FetchRatesAsync builds a date → currency → (unit, rate) map,
 * SaveRates writes that map to the table, and GetRates reads rows back; FetchAndSaveRatesAsync
 * chains the first two. StartBackgroundSyncAsync reads the latest stored date and fetches only the
 * days after it, up to today.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

public class MnbExchangeRateService
{
    private const string ServiceUrl = "http://www.mnb.hu/arfolyamok.asmx";
    private const string SoapNs = "http://www.mnb.hu/webservices/";
    /// <summary>
    /// SaveRates writes this tag on each row and matches existing rows on it together with currency
    /// and date, so rows with another source are not touched by the save.
    /// </summary>
    private const string Source = "mnb";

    private readonly HttpClient _httpClient;
    // NORTALIO_MNB_URL points the service elsewhere, e.g. at the local stand-in.
    private readonly string _serviceUrl = Environment.GetEnvironmentVariable("NORTALIO_MNB_URL") ?? ServiceUrl;

    public MnbExchangeRateService()
    {
        // The one client is reused for every request, and a call that runs longer than 30 seconds
        // throws out of the fetch methods.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Elérhető devizanemek az MNB-től.</summary>
    public async Task<List<string>> GetAvailableCurrenciesAsync()
    {
        // The envelope carries no parameters; PostSoapAsync adds a SOAPAction header that names
        // the same operation.
        var response = await PostSoapAsync("GetCurrencies",
@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
  <soap:Body>
    <GetCurrencies xmlns=""http://www.mnb.hu/webservices/"" />
  </soap:Body>
</soap:Envelope>");

        var doc = XDocument.Parse(response);
        XNamespace soap = SoapNs;
        // The result element is looked up in the service namespace, and a missing or empty one
        // yields an empty list rather than an error.
        var resultElement = doc.Descendants(soap + "GetCurrenciesResult").FirstOrDefault();
        var raw = resultElement?.Value;
        if (string.IsNullOrEmpty(raw))
            return new List<string>();

        var inner = XDocument.Parse(raw);
        // Codes are trimmed and upper-cased, and HUF is dropped because all rates are quoted in
        // HUF.
        return inner.Descendants("Curr")
            .Select(e => e.Value.Trim().ToUpperInvariant())
            .Where(c => !string.IsNullOrEmpty(c) && c != "HUF")
            .ToList();
    }

    /// <summary>
    /// MNB árfolyamok lekérése: másik_deviza_HUF árfolyamok.
    /// Visszatérés: Dictionary[dátum][valuta] = (pénzegység, árfolyam_huf)
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, (int UnitCount, double RateHuf)>>> FetchRatesAsync(
        DateTime from, DateTime to, IEnumerable<string>? currencies = null)
    {
        // The caller's codes are normalised the same way. A list that is given but empty stays
        // empty and is sent as-is; only null falls back to the full currency list.
        currencies = currencies?.Select(c => c.Trim().ToUpperInvariant())
            .Where(c => !string.IsNullOrEmpty(c))
            .Where(c => c != "HUF")
            .ToList();

        var currencyList = currencies?.ToList() ?? await GetAvailableCurrenciesAsync();

        // Dates are sent as yyyy-MM-dd and the currencies as one comma-joined string, for example
        // EUR,USD.
        var body = @$"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
  <soap:Body>
    <GetExchangeRates xmlns=""{SoapNs}"">
      <startDate>{from:yyyy-MM-dd}</startDate>
      <endDate>{to:yyyy-MM-dd}</endDate>
      <currencyNames>{string.Join(",", currencyList)}</currencyNames>
    </GetExchangeRates>
  </soap:Body>
</soap:Envelope>";

        var response = await PostSoapAsync("GetExchangeRates", body);
        var doc = XDocument.Parse(response);
        XNamespace soap = SoapNs;
        var resultElement = doc.Descendants(soap + "GetExchangeRatesResult").FirstOrDefault();
        var raw = resultElement?.Value;
        if (string.IsNullOrEmpty(raw))
            return new Dictionary<string, Dictionary<string, (int, double)>>();

        var inner = XDocument.Parse(raw);
        var result = new Dictionary<string, Dictionary<string, (int, double)>>();

        // Each Day element becomes one outer key, but days with an unreadable date or with no
        // usable rate are left out of the result.
        foreach (var day in inner.Descendants("Day"))
        {
            var dateAttr = (string?)day.Attribute("date");
            if (dateAttr == null) continue;
            var dateKey = ParseMnbDate(dateAttr);
            if (dateKey == null) continue;

            var rates = new Dictionary<string, (int, double)>();
            foreach (var rateEl in day.Elements("Rate"))
            {
                var curr = ((string?)rateEl.Attribute("curr"))?.Trim().ToUpperInvariant();
                if (string.IsNullOrEmpty(curr)) continue;

                var unitAttr = (string?)rateEl.Attribute("unit");
                // A rate is given for this many units of the currency, and a missing or
                // non-numeric unit attribute defaults to 1.
                int unit = int.TryParse(unitAttr, out var u) ? u : 1;

                // A decimal comma is turned into a point, so 384,12 becomes 384.12 before it is
                // parsed with the invariant culture; rates that cannot be parsed, or that are zero
                // or negative, are skipped.
                var rateStr = rateEl.Value.Replace(",", ".");
                if (!double.TryParse(rateStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double rate))
                    continue;
                if (rate <= 0) continue;

                // A currency that appears twice in one day overwrites its earlier entry.
                rates[curr] = (unit, rate);
            }

            if (rates.Count > 0)
                result[dateKey] = rates;
        }

        return result;
    }

    /// <summary>Lekért árfolyamok mentése a DuckDB-be. Returns (inserted, updated, skipped).</summary>
    public (int Inserted, int Updated, int Skipped) SaveRates(
        string dbPath,
        Dictionary<string, Dictionary<string, (int UnitCount, double RateHuf)>> rates,
        bool force = false)
    {
        var inserted = 0;
        var updated = 0;
        var skipped = 0;

        // One connection serves the whole batch, and each row is written by its own command with
        // no enclosing transaction, so rows written before a failure stay saved.
        using var conn = DatabaseConnectionHelper.CreateConnection(dbPath);

        foreach (var (date, currRates) in rates)
        {
            foreach (var (curr, (unit, rate)) in currRates)
            {
                using (var exists = conn.CreateCommand())
                {
                    exists.CommandText =
@"SELECT id FROM currency_exchange_rates
WHERE currency_code = ? AND rate_date = ? AND source = ?
LIMIT 1";
                    exists.Parameters.Add(new DuckDBParameter(curr));
                    exists.Parameters.Add(new DuckDBParameter(date));
                    exists.Parameters.Add(new DuckDBParameter(Source));

                    var id = exists.ExecuteScalar();
                    if (id != null && id != DBNull.Value)
                    {
                        // Without force, an existing row is counted as skipped and left unchanged;
                        // with force, its unit and rate are overwritten and updated_at is set.
                        if (!force)
                        {
                            skipped++;
                            continue;
                        }

                        using var update = conn.CreateCommand();
                        update.CommandText =
@"UPDATE currency_exchange_rates
SET unit = ?, rate_huf = ?, updated_at = CURRENT_TIMESTAMP
WHERE currency_code = ? AND rate_date = ? AND source = ?";
                        update.Parameters.Add(new DuckDBParameter(unit));
                        update.Parameters.Add(new DuckDBParameter(rate));
                        update.Parameters.Add(new DuckDBParameter(curr));
                        update.Parameters.Add(new DuckDBParameter(date));
                        update.Parameters.Add(new DuckDBParameter(Source));
                        update.ExecuteNonQuery();
                        updated++;
                    }
                    else
                    {
                        using var insert = conn.CreateCommand();
                        insert.CommandText =
@"INSERT INTO currency_exchange_rates (currency_code, rate_date, unit, rate_huf, source)
VALUES (?, ?, ?, ?, ?)";
                        insert.Parameters.Add(new DuckDBParameter(curr));
                        insert.Parameters.Add(new DuckDBParameter(date));
                        insert.Parameters.Add(new DuckDBParameter(unit));
                        insert.Parameters.Add(new DuckDBParameter(rate));
                        insert.Parameters.Add(new DuckDBParameter(Source));
                        insert.ExecuteNonQuery();
                        inserted++;
                    }
                }
            }
        }

        // The three counts add up to the number of (date, currency) pairs in rates.
        return (inserted, updated, skipped);
    }

    /// <summary>Árfolyamok lekérdezése adatbázisból.</summary>
    public List<MnbExchangeRate> GetRates(string dbPath, DateTime from, DateTime to,
        IEnumerable<string>? currencies = null)
    {
        var list = new List<MnbExchangeRate>();

        // Null currencies means no currency filter.
        var currList = currencies != null
            ? currencies.Select(c => c.Trim().ToUpperInvariant()).Where(c => !string.IsNullOrEmpty(c)).ToList()
            : null;

        // One placeholder is added per code, so three codes give IN (?,?,?); an empty or all-blank
        // list adds no filter and every currency is returned.
        var currFilter = (currList?.Count > 0)
            ? " AND currency_code IN (" + string.Join(",", currList!.Select(_ => "?")) + ")"
            : string.Empty;

        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd = conn.CreateCommand();
        // Both date bounds are inclusive and are written into the SQL text, and the rows are
        // ordered by date and then by currency.
        cmd.CommandText =
$@"SELECT id, currency_code, rate_date, unit, rate_huf, source, created_at, updated_at
FROM currency_exchange_rates
WHERE rate_date >= '{from:yyyy-MM-dd}' AND rate_date <= '{to:yyyy-MM-dd}'{currFilter}
ORDER BY rate_date, currency_code";

        // The parameters are positional, so they are added in the same order as the placeholders.
        if (currList?.Count > 0)
        {
            foreach (var c in currList)
                cmd.Parameters.Add(new DuckDBParameter(c));
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A rate_date that arrives as DateOnly becomes midnight of that day. A null created_at
            // becomes DateTime.MinValue, and a null updated_at stays null.
            list.Add(new MnbExchangeRate
            {
                Id = reader.GetInt64(reader.GetOrdinal("id")),
                CurrencyCode = reader.GetString(reader.GetOrdinal("currency_code")),
                RateDate = reader["rate_date"] is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(reader["rate_date"]),
                Unit = reader.GetInt32(reader.GetOrdinal("unit")),
                RateHuf = reader.GetDouble(reader.GetOrdinal("rate_huf")),
                Source = reader.GetString(reader.GetOrdinal("source")),
                CreatedAt = reader.IsDBNull(reader.GetOrdinal("created_at")) ? DateTime.MinValue : Convert.ToDateTime(reader["created_at"]),
                UpdatedAt = reader.IsDBNull(reader.GetOrdinal("updated_at")) ? (DateTime?)null : Convert.ToDateTime(reader["updated_at"])
            });
        }

        return list;
    }

    /// <summary>Teljes folyamat: letöltés + mentés egy lépésben.</summary>
    public async Task<(int Inserted, int Updated, int Skipped)> FetchAndSaveRatesAsync(
        string dbPath, DateTime from, DateTime to, IEnumerable<string>? currencies = null, bool force = false)
    {
        var data = await FetchRatesAsync(from, to, currencies);
        // An empty download, such as a range with no quoted days, returns zeros without opening
        // the database.
        if (data.Count == 0)
            return (0, 0, 0);
        return SaveRates(dbPath, data, force);
    }

    /// <summary>
    /// Háttérben, async módon letölti és menti az új árfolyamokat.
    /// Nem tölt le olyan dátumokra, amelyeket már letöltöttek.
    /// </summary>
    public Task StartBackgroundSyncAsync(string dbPath, DateTime syncFrom, DateTime syncTo)
    {
        // The work runs on the thread pool and the task is returned at once. Any exception from
        // the query, the network or the database is caught and ends the run, so the returned task
        // completes without a fault.
        return Task.Run(async () =>
        {
            try
            {
                var lastSyncedDate = GetLastDownloadedDate(dbPath);

                // Nothing is fetched when the stored rates already reach syncTo.
                if (lastSyncedDate != null && lastSyncedDate.Value.Date >= syncTo.Date)
                    return;

                // The fetch starts the day after the last stored date unless syncFrom is later.
                // With last stored day D and syncFrom D-10 this gives D+1, while syncFrom D+5
                // gives D+5.
                var fetchFrom = lastSyncedDate != null
                    ? (lastSyncedDate.Value.AddDays(1) > syncFrom ? lastSyncedDate.Value.AddDays(1) : syncFrom)
                    : syncFrom;

                // The end is capped at today, so a future syncTo is never requested.
                var fetchTo = syncTo > DateTime.Today ? DateTime.Today : syncTo;

                // For example, when the last stored date is today and syncTo lies in the future,
                // fetchFrom is tomorrow and fetchTo is today, so nothing is fetched.
                if (fetchFrom > fetchTo)
                    return;

                // No currency list is passed, so every currency from GetAvailableCurrenciesAsync
                // is requested; SaveRates then runs without force and skips rows that are already
                // stored.
                var data = await FetchRatesAsync(fetchFrom, fetchTo).ConfigureAwait(false);
                if (data.Count > 0)
                    SaveRates(dbPath, data);
            }
            catch
            {
            }
        });
    }

    /// <summary>Utolsó letöltött dátum lekérdezése egyszerű lekérdezéssel.</summary>
    private static DateTime? GetLastDownloadedDate(string dbPath)
    {
        // Any failure, such as a missing database or table, returns null, and the caller then
        // fetches from syncFrom.
        try
        {
            using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MAX(rate_date) FROM currency_exchange_rates WHERE source = 'mnb'";
            var result = cmd.ExecuteScalar();
            if (result == null || result == DBNull.Value)
                return null;
            // DATE comes back as DateOnly, which Convert.ToDateTime does not take.
            return result is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(result);
        }
        catch
        {
            return null;
        }
    }

    // ── SOAP helper ──

    private async Task<string> PostSoapAsync(string action, string soapEnvelope)
    {
        using var content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");
        // The SOAPAction value is the quoted operation name under the service namespace.
        content.Headers.Add("SOAPAction", $"\"http://www.mnb.hu/webservices/{action}\"");

        var response = await _httpClient.PostAsync(_serviceUrl, content);
        // A non-success HTTP status throws HttpRequestException, so an error body never reaches
        // the XML parser.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Turns the two accepted formats, ISO and the dotted yyyy. MM. dd. form, into a yyyy-MM-dd
    /// string that serves as the dictionary key and the stored rate_date. Only the dotted attempt
    /// trims the input first; anything else returns null and that day is dropped.
    /// </summary>
    private static string? ParseMnbDate(string raw)
    {
        if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd");
        if (DateTime.TryParseExact(raw.Trim(), "yyyy. MM. dd.", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            return d.ToString("yyyy-MM-dd");
        return null;
    }
}
