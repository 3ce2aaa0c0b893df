/*
 * Reads an audit XML export and loads its top-level blocks into DuckDB tables through appenders,
 * one row per record. ImportAuditXmlAsync streams the file with an XmlReader, stops on each child
 * of the root element and passes it to a handler chosen by element name; unknown names are
 * skipped. Each handler loads its whole block with XNode.ReadFrom, appends rows, reports progress
 * and returns its updated counter together with a flag telling whether the reader already sits on
 * the next top-level element. The Szamlaszamok handler fills a Kod→TKod dictionary that the
 * FkTetelek handler reads, so TKod columns are filled only when the account block comes before the
 * item block. ExtractCompanyDataFromXml is a separate single pass that returns the first Cegadatok
 * block as a record with a one-line address.
 */
using System.Globalization;
using System.IO;
using System.Text;
using DuckDB.NET.Data;

namespace NortaLio.Services;

/// <summary>
/// Static and stateless: the reader, connection, progress callback and counters are passed to every
/// handler as arguments, so one import's state never reaches another call.
/// </summary>
public static class AuditXmlImportService
{
    /// <summary>
    /// Beolvassa a Cegadatok blokkot az XML-ből és visszaadja a cégadatokat.
    /// </summary>
    public static CompanyDataFromXml? ExtractCompanyDataFromXml(string xmlPath)
    {
        // Any failure (missing file, malformed XML, I/O error) is swallowed by the catch below and
        // returns null. Callers therefore see the same null as when the document has no Cegadatok
        // element.
        try
        {
            // Registers the code page encodings so the reader can decode documents whose XML
            // declaration names a legacy Windows code page. .NET Core does not include these
            // encodings by default.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Whitespace and comment nodes are dropped, so Read stops only on element, text and
            // similar nodes.
            var settings = new System.Xml.XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true
            };

            // The using declaration disposes the reader on every return path, including the early
            // returns inside the loop.
            using var reader = System.Xml.XmlReader.Create(xmlPath, settings);

            while (reader.Read())
            {
                // The name is matched at any depth, not only under the root. The first Cegadatok
                // found anywhere is taken and the rest of the file is never read.
                if (reader.NodeType == System.Xml.XmlNodeType.Element &&
                    reader.Name == "Cegadatok")
                {
                    // ReadFrom loads the element and its whole subtree and moves the reader past
                    // the end tag. That is harmless here because the method returns right after.
                    var element = System.Xml.Linq.XNode.ReadFrom(reader) as System.Xml.Linq.XElement;
                    if (element is null)
                    {
                        return null;
                    }

                    // Részletekből értéket kinyerni
                    var cegnev = element.Element("Nev")?.Value?.Trim() ?? string.Empty;
                    // A missing child yields an empty string rather than null. All string fields
                    // of the returned record are therefore non-null.
                    var adoszam = element.Element("Adoszam")?.Value?.Trim() ?? string.Empty;
                    var kapcsolattarto = element.Element("KapcsolatTarto")?.Value?.Trim() ?? string.Empty;
                    var telefonszam = element.Element("Telefonszam")?.Value?.Trim() ?? string.Empty;
                    // Stays empty unless KezdoDatum is present and parses under the current
                    // culture.
                    var cegEv = string.Empty;

                    // KezdoDatum-ból év kinyerése
                    if (DateTime.TryParse(element.Element("KezdoDatum")?.Value, out var kezdoDatum))
                    {
                        // Only the year is kept; for example, a KezdoDatum of 2021-03-15 gives
                        // "2021".
                        cegEv = kezdoDatum.Year.ToString();
                    }

                    // Cím blokkból Szekhely
                    var cim = element.Element("Cim");
                    // When the Cim element is absent, cim is null and each address part becomes an
                    // empty string. BuildSzekhely then returns an empty string.
                    var irszam = cim?.Element("Irszam")?.Value?.Trim() ?? string.Empty;
                    var telepules = cim?.Element("Telepules")?.Value?.Trim() ?? string.Empty;
                    var kozterNev = cim?.Element("KozterNev")?.Value?.Trim() ?? string.Empty;
                    var kozterJell = cim?.Element("KozterJell")?.Value?.Trim() ?? string.Empty;
                    var hazszam = cim?.Element("Hazszam")?.Value?.Trim() ?? string.Empty;
                    var epulet = cim?.Element("Epulet")?.Value?.Trim() ?? string.Empty;
                    var lepcsohaz = cim?.Element("Lepcsohaz")?.Value?.Trim() ?? string.Empty;
                    var emelet = cim?.Element("Emelet")?.Value?.Trim() ?? string.Empty;
                    var ajto = cim?.Element("Ajto")?.Value?.Trim() ?? string.Empty;

                    // Szekhely összerakása egy sztringbe
                    var szekhely = BuildSzekhely(irszam, telepules, kozterNev, kozterJell, hazszam, epulet, lepcsohaz, emelet, ajto);

                    // The record's fields follow the constructor's positional order: name, tax
                    // number, address, contact, phone, year.
                    return new CompanyDataFromXml(cegnev, adoszam, szekhely, kapcsolattarto, telefonszam, cegEv);
                }
            }

            // Reached only when the document ends without any Cegadatok element.
            return null;
        }
        catch
        {
            // Globális szinten nincs logging – a caller kezelje a hibát
            return null;
        }
    }

    /// <summary>
    /// Szekhely teljes írott sztringje: Irszam, Telepules, utca, ajtó stb.
    /// </summary>
    private static string BuildSzekhely(string irszam, string telepules, string kozterNev, string kozterJell, string hazszam, string epulet, string lepcsohaz, string emelet, string ajto)
    {
        // Builds the address in up to six comma-separated groups, in a fixed order: postcode+town,
        // street name+type+house number, then building, staircase, floor and door. For example,
        // irszam "1000", telepules "X", kozterNev "Y", kozterJell "utca", hazszam "3", emelet "2"
        // and the rest empty give "1000 X, Y utca 3, 2. emelet".
        var parts = new List<string>();

        // Irszam + Telepules
        var irszamTelepules = new List<string>();
        // Blank or whitespace-only parts are left out entirely, so no doubled spaces or empty
        // groups appear.
        if (!string.IsNullOrWhiteSpace(irszam))
        {
            irszamTelepules.Add(irszam);
        }

        if (!string.IsNullOrWhiteSpace(telepules))
        {
            irszamTelepules.Add(telepules);
        }

        // Utca & Hazszam
        var utcaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(kozterNev))
        {
            utcaParts.Add(kozterNev);
        }

        if (!string.IsNullOrWhiteSpace(kozterJell))
        {
            utcaParts.Add(kozterJell);
        }

        if (!string.IsNullOrWhiteSpace(hazszam))
        {
            utcaParts.Add(hazszam);
        }

        // Ép., lh., em., ajtó kiegészítés
        if (irszamTelepules.Count > 0)
        {
            // Parts inside a group are joined by a single space, and the groups are joined by ", "
            // at the end.
            parts.Add(string.Join(" ", irszamTelepules));
        }

        if (utcaParts.Count > 0)
        {
            parts.Add(string.Join(" ", utcaParts));
        }

        if (!string.IsNullOrWhiteSpace(epulet))
        {
            // Each of the last four parts is written as its value followed by a fixed Hungarian
            // suffix, for example epulet "B" → "B ép.".
            parts.Add(epulet + " ép.");
        }

        if (!string.IsNullOrWhiteSpace(lepcsohaz))
        {
            parts.Add(lepcsohaz + " lh.");
        }

        if (!string.IsNullOrWhiteSpace(emelet))
        {
            // The floor gets ". emelet", so "2" becomes "2. emelet". A value that already ends in
            // a dot would get a second one.
            parts.Add(emelet + ". emelet");
        }

        if (!string.IsNullOrWhiteSpace(ajto))
        {
            parts.Add(ajto + " ajtó");
        }

        // Returns an empty string when every part is blank.
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Runs the whole import on a thread-pool thread and returns per-block row counts. Passing the
    /// token to Task.Run cancels the task before it starts if the token is already signalled. Later
    /// cancellation surfaces as an OperationCanceledException from the checks inside the loop.
    /// </summary>
    public static Task<ImportStats> ImportAuditXmlAsync(
        DuckDBConnection connection,
        string xmlPath,
        Func<string, Task>? progress,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(async () =>
        {
            // Same code-page registration as in ExtractCompanyDataFromXml, needed for the same
            // reason when the declared encoding is a legacy one.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Each counter is passed into its handler and the updated value is taken back. If a
            // block name occurs twice, its rows are added to the same count.
            var xmladatok_count = 0;
            var cegadatok_count = 0;
            var naplo_count = 0;
            var idoszak_count = 0;
            var szamlaszam_count = 0;
            var partner_count = 0;
            var rogzito_count = 0;
            var bizonylat_count = 0;
            var tetel_count = 0;

            // Dictionary a Szamlaszam Kod->TKod mappinghoz (gyorsabb, mint adatbázisból lekérdezni)
            var szamlaszamMap = new Dictionary<string, string>();

            // Created outside the try, so a failure to open the file propagates directly. Once
            // created, the reader is disposed in the finally block on success, exception or
            // cancellation.
            var xmlReader = System.Xml.XmlReader.Create(xmlPath, new System.Xml.XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true
            });

            try
            {
                // True when the previous handler left the reader already positioned on the next
                // top-level element. Calling MoveToNextTopLevelElement in that case would Read
                // into that element's children and skip the whole block.
                var topLevelElementReady = false;

                // Short-circuit: MoveToNextTopLevelElement runs only when the reader is not
                // already on a top-level element. The loop ends when it finds none before the end
                // of the document.
                while (topLevelElementReady || MoveToNextTopLevelElement(xmlReader, cancellationToken))
                {
                    // Cancellation is checked once per top-level block here. Of the handlers, only
                    // FkTetelek also checks it per item.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reset before dispatch so that only the handler's return value decides how
                    // the next iteration positions the reader.
                    topLevelElementReady = false;

                    // Dispatch is by exact, case-sensitive element name. Any other name falls
                    // through to default and is skipped.
                    switch (xmlReader.Name)
                    {
                        case "Ellenorzes":
                            topLevelElementReady = await HandleEllenorzesAsync(connection, xmlReader, progress);
                            break;
                        case "Parameterek":
                            topLevelElementReady = await HandleParameterekAsync(connection, xmlReader, progress);
                            break;
                        case "XMLAdatok":
                            (xmladatok_count, topLevelElementReady) = await HandleXmlAdatokAsync(connection, xmlReader, progress, xmladatok_count);
                            break;

                        case "Cegadatok":
                            (cegadatok_count, topLevelElementReady) = await HandleCegadatokAsync(connection, xmlReader, progress, cegadatok_count);
                            break;

                        case "Naplok":
                            (naplo_count, topLevelElementReady) = await HandleNaplokAsync(connection, xmlReader, progress, naplo_count);
                            break;

                        case "Idoszakok":
                            (idoszak_count, topLevelElementReady) = await HandleIdoszakokAsync(connection, xmlReader, progress, idoszak_count);
                            break;

                        case "Szamlaszamok":
                            (szamlaszamMap, szamlaszam_count, topLevelElementReady) = await HandleSzamlaszamokAsync(connection, xmlReader, progress, szamlaszamMap, szamlaszam_count);
                            break;

                        case "Partnerek":
                            (partner_count, topLevelElementReady) = await HandlePartnerekAsync(connection, xmlReader, progress, partner_count);
                            break;

                        case "Rogzitok":
                            (rogzito_count, topLevelElementReady) = await HandleRogzitokAsync(connection, xmlReader, progress, rogzito_count);
                            break;

                        case "FkBizonylatok":
                            (bizonylat_count, topLevelElementReady) = await HandleFkBizonylatokAsync(connection, xmlReader, progress, bizonylat_count);
                            break;

                        case "FkTetelek":
                            (tetel_count, topLevelElementReady) = await HandleFkTetelekAsync(connection, xmlReader, progress, cancellationToken, szamlaszamMap, tetel_count);
                            break;

                        default:
                            // Skips the unknown block without loading it into memory.
                            topLevelElementReady = HandleSkip(xmlReader);
                            break;
                    }
                }

                // The counts are rows actually appended. They are not compared with the expected
                // counts that HandleEllenorzesAsync stores.
                return new ImportStats(
                    xmladatok_count,
                    cegadatok_count,
                    naplo_count,
                    idoszak_count,
                    szamlaszam_count,
                    partner_count,
                    rogzito_count,
                    bizonylat_count,
                    tetel_count
                );
            }
            finally
            {
                xmlReader?.Dispose();
            }
        }, cancellationToken);

    }

    /// <summary>
    /// Továbblép az XML dokumentumban a következő felső szintű elemig (depth = 1).
    /// </summary>
    private static bool MoveToNextTopLevelElement(System.Xml.XmlReader xmlReader, CancellationToken cancellationToken)
    {
        // Depth 0 is the root element, so depth 1 means a direct child of the root. Every Read
        // here also checks cancellation, which matters when scanning past long text or skipped
        // content.
        while (xmlReader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (xmlReader.NodeType == System.Xml.XmlNodeType.Element && xmlReader.Depth == 1)
            {
                return true;
            }
        }

        // End of document with no further top-level element; this ends the main loop.
        return false;
    }

    /// <summary>
    /// Ellenőrzi, hogy az XML olvasó jelenleg egy felső szintű elemen van-e (depth == 1).
    /// </summary>
    private static bool IsAtTopLevelElement(System.Xml.XmlReader xmlReader)
    {
        // After ReadFrom or Skip, the reader rests on the node following the consumed element.
        // When that node is the next sibling's start tag, this returns true and the main loop
        // dispatches it without reading further.
        return xmlReader.NodeType == System.Xml.XmlNodeType.Element && xmlReader.Depth == 1;
    }

    /// <summary>
    /// Átugorja az aktuális elem belső tartalmát (xmlReader.Skip()), majd ellenőrzi, hogy felső szintű elemre jutottunk-e.
    /// </summary>
    private static bool HandleSkip(System.Xml.XmlReader xmlReader)
    {
        // Skip moves past the current element and its entire subtree in one call.
        xmlReader.Skip();
        return IsAtTopLevelElement(xmlReader);
    }

    /// <summary>
    /// Beolvassa a Parameterek blokkot, betölti az auditxml_parameterek_szamlaszamok táblába (CSV lista szétbontása).
    /// </summary>
    private static async Task<bool> HandleParameterekAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress)
    {
        // The whole block is materialised as an XElement in memory before any row is written.
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            var szamlaszamokEl = element.Element("SzamlaSzamok");
            if (szamlaszamokEl is not null)
            {
                // Each row is (tipus, pattern) and must match the column order of
                // auditxml_parameterek_szamlaszamok. The appender is disposed at the end of this
                // scope.
                using var appender = connection.CreateAppender("auditxml_parameterek_szamlaszamok");

                // Minden paramétert átvált, szétbontja comma-szeparált listákat
                AppendPatterns(appender, "vevo", szamlaszamokEl.Element("Vevo")?.Value);
                AppendPatterns(appender, "szallito", szamlaszamokEl.Element("Szallito")?.Value);
                AppendPatterns(appender, "penztar", szamlaszamokEl.Element("Penztar")?.Value);
                AppendPatterns(appender, "bank", szamlaszamokEl.Element("Bank")?.Value);
                AppendPatterns(appender, "deviza", szamlaszamokEl.Element("Deviza")?.Value);
                AppendPatterns(appender, "beafa", szamlaszamokEl.Element("BeAFA")?.Value);
                AppendPatterns(appender, "viafa", szamlaszamokEl.Element("ViAFA")?.Value);
                AppendPatterns(appender, "koafa", szamlaszamokEl.Element("KoAFA")?.Value);
            }
        }

        // The message is sent even when the element or the SzamlaSzamok child is missing and no
        // rows were written.
        if (progress is not null)
        {
            await progress("  ✓ Paraméterek blokk beolvasva\n");
        }

        // Tells the main loop whether ReadFrom has already landed on the next block.
        return IsAtTopLevelElement(xmlReader);
    }

    /// <summary>
    /// Szétbontja a comma-szeparált minta listát, konvertálja * → % maszkká, és hozzáadja az appenderhez.
    /// </summary>
    private static void AppendPatterns(DuckDBAppender appender, string tipus, string? csvPatterns)
    {
        // A missing or blank element writes no rows for that type.
        if (string.IsNullOrWhiteSpace(csvPatterns))
        {
            return;
        }

        // Splits on commas, trims each entry and drops empty ones; for example, "311*, 312 ,,"
        // becomes ["311*", "312"].
        var patterns = csvPatterns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var pattern in patterns)
        {
            var trimmed = pattern.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                // * → % konverzió (SQL LIKE mintához)
                trimmed = trimmed.Replace('*', '%');
                // Each pattern becomes its own row with the wildcard rewritten. With tipus "bank"
                // and "381*,382*", the rows are (bank, 381%) and (bank, 382%).
                var row = appender.CreateRow();
                row.AppendValue(tipus);
                row.AppendValue(trimmed);
                row.EndRow();
            }
        }
    }

    /// <summary>
    /// Beolvassa az Ellenőrzés blokkot (várt rekordszámok auditáláshoz), beleteszi a auditxml_ellenorzes táblába.
    /// </summary>
    private static async Task<bool> HandleEllenorzesAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress)
    {
        // Writes exactly one row of seven expected record counts, in the order Naplok, Idoszakok,
        // Szamlaszamok, Partnerek, Rogzitok, FkBizonylatok, FkTetelek.
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            // A missing, blank or non-numeric value is stored as 0, so 0 also means "not given".
            var naplok = TryParseInt((element.Element("Naplok")?.Value ?? "").Trim(), 0);
            var idoszakok = TryParseInt((element.Element("Idoszakok")?.Value ?? "").Trim(), 0);
            var szamlaszamok = TryParseInt((element.Element("Szamlaszamok")?.Value ?? "").Trim(), 0);
            var partnerek = TryParseInt((element.Element("Partnerek")?.Value ?? "").Trim(), 0);
            var rogzitok = TryParseInt((element.Element("Rogzitok")?.Value ?? "").Trim(), 0);
            var fkBizonylatok = TryParseInt((element.Element("FkBizonylatok")?.Value ?? "").Trim(), 0);
            var fkTetelek = TryParseInt((element.Element("FkTetelek")?.Value ?? "").Trim(), 0);

            // The column order of auditxml_ellenorzes must match the seven AppendValue calls
            // below.
            using var appender = connection.CreateAppender("auditxml_ellenorzes");
            var row = appender.CreateRow();
            row.AppendValue(naplok);
            row.AppendValue(idoszakok);
            row.AppendValue(szamlaszamok);
            row.AppendValue(partnerek);
            row.AppendValue(rogzitok);
            row.AppendValue(fkBizonylatok);
            row.AppendValue(fkTetelek);
            row.EndRow();
        }

        if (progress is not null)
        {
            await progress("  ✓ Ellenőrzés blokk beolvasva\n");
        }

        return IsAtTopLevelElement(xmlReader);
    }

    /// <summary>
    /// Writes one row (format version, creator program name, creator program version, creation
    /// time) and counts it once per XMLAdatok block.
    /// </summary>
    private static async Task<(int, bool)> HandleXmlAdatokAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, int xmladatok_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_xmladatok");
            var verzio = (element.Element("Verzio")?.Value ?? "").Trim();
            // Both program fields come from the nested LetrehozoProgram element; if it is missing,
            // both are empty strings.
            var prognev = (element.Element("LetrehozoProgram")?.Element("Nev")?.Value ?? "").Trim();
            var progversio = (element.Element("LetrehozoProgram")?.Element("Verzio")?.Value ?? "").Trim();
            // An unparsable or missing timestamp is stored as null. Parsing uses the current
            // culture.
            DateTime? letrehozva = DateTime.TryParse(element.Element("Letrehozva")?.Value, out var datum) ? datum : null;

            var row = appender.CreateRow();
            row.AppendValue(verzio);
            row.AppendValue(prognev);
            row.AppendValue(progversio);
            row.AppendValue(letrehozva);
            row.EndRow();
            xmladatok_count++;
        }

        if (progress is not null)
        {
            await progress("  ✓ XML adatok importálva\n");
        }

        return (xmladatok_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// Writes one row of 18 columns: the name, tax number, nullable start and end dates, currency
    /// fields, ten address parts and contact data. Unlike ExtractCompanyDataFromXml, the address is
    /// stored part by part, Orszag included, and the dates are kept in full.
    /// </summary>
    private static async Task<(int, bool)> HandleCegadatokAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, int cegadatok_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_cegadatok");
            var nev = (element.Element("Nev")?.Value ?? "").Trim();
            var adoszam = (element.Element("Adoszam")?.Value ?? "").Trim();
            // Each date is null when missing or not parsable under the current culture.
            DateTime? kezdoDatum = DateTime.TryParse(element.Element("KezdoDatum")?.Value, out var kezd) ? kezd : null;
            DateTime? vegsoDatum = DateTime.TryParse(element.Element("VegsoDatum")?.Value, out var vegs) ? vegs : null;
            var penznem = (element.Element("Penznem")?.Value ?? "").Trim();
            var penzEgyseg = (element.Element("PenzEgyseg")?.Value ?? "").Trim();

            // Címe...
            var cim = element.Element("Cim");
            var orszag = (cim?.Element("Orszag")?.Value ?? "").Trim();
            var telepules = (cim?.Element("Telepules")?.Value ?? "").Trim();
            var irszam = (cim?.Element("Irszam")?.Value ?? "").Trim();
            var utca = (cim?.Element("KozterNev")?.Value ?? "").Trim();
            var jelleg = (cim?.Element("KozterJell")?.Value ?? "").Trim();
            var hazszam = (cim?.Element("Hazszam")?.Value ?? "").Trim();
            var epulet = (cim?.Element("Epulet")?.Value ?? "").Trim();
            var lepcsohaz = (cim?.Element("Lepcsohaz")?.Value ?? "").Trim();
            var szint = (cim?.Element("Emelet")?.Value ?? "").Trim();
            var ajto = (cim?.Element("Ajto")?.Value ?? "").Trim();

            var kapcsTart = (element.Element("KapcsolatTarto")?.Value ?? "").Trim();
            var telefon = (element.Element("Telefonszam")?.Value ?? "").Trim();

            // The order of these AppendValue calls must match the column order of
            // auditxml_cegadatok.
            var row = appender.CreateRow();
            row.AppendValue(nev);
            row.AppendValue(adoszam);
            row.AppendValue(kezdoDatum);
            row.AppendValue(vegsoDatum);
            row.AppendValue(penznem);
            row.AppendValue(penzEgyseg);
            row.AppendValue(orszag);
            row.AppendValue(telepules);
            row.AppendValue(irszam);
            row.AppendValue(utca);
            row.AppendValue(jelleg);
            row.AppendValue(hazszam);
            row.AppendValue(epulet);
            row.AppendValue(lepcsohaz);
            row.AppendValue(szint);
            row.AppendValue(ajto);
            row.AppendValue(kapcsTart);
            row.AppendValue(telefon);
            row.EndRow();
            cegadatok_count++;
        }

        if (progress is not null)
        {
            await progress("  ✓ Cégadatok importálva\n");
        }

        return (cegadatok_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// One row (Kod as int, Nev as given) per Naplo child. Children with other names are ignored.
    /// </summary>
    private static async Task<(int, bool)> HandleNaplokAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, int naplo_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_naplok");

            foreach (var naplElement in element.Elements("Naplo"))
            {
                // int parsing uses NumberStyles.Any, so surrounding whitespace is accepted; a
                // missing or invalid code becomes 0.
                var kod = TryParseInt(naplElement.Element("Kod")?.Value ?? "", 0);
                // Nev is stored untrimmed, unlike the fields of most other blocks.
                var nev = naplElement.Element("Nev")?.Value ?? "";

                var row = appender.CreateRow();
                row.AppendValue(kod);
                row.AppendValue(nev);
                row.EndRow();
                naplo_count++;
            }
        }

        if (progress is not null)
        {
            // N0 formats with the current culture's group separator, for example 12345 as "12,345"
            // under an English culture.
            await progress($"  ✓ {naplo_count:N0} napló importálva\n");
        }

        return (naplo_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// Same shape as the journal handler: one (int Kod, untrimmed Nev) row per Idoszak child.
    /// </summary>
    private static async Task<(int, bool)> HandleIdoszakokAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, int idoszak_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_idoszakok");

            foreach (var idoszakElement in element.Elements("Idoszak"))
            {
                var kod = TryParseInt(idoszakElement.Element("Kod")?.Value ?? "", 0);
                var nev = idoszakElement.Element("Nev")?.Value ?? "";

                var row = appender.CreateRow();
                row.AppendValue(kod);
                row.AppendValue(nev);
                row.EndRow();
                idoszak_count++;
            }
        }

        if (progress is not null)
        {
            await progress($"  ✓ {idoszak_count:N0} időszak importálva\n");
        }

        return (idoszak_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// Writes one row per Szamlaszam child and records Kod→TKod in the shared map for later item
    /// lookups. A duplicate Kod overwrites the earlier map entry while still adding a row, so the
    /// map count can be lower than szamlaszam_count.
    /// </summary>
    private static async Task<(Dictionary<string, string>, int, bool)> HandleSzamlaszamokAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, Dictionary<string, string> szamlaszamMap, int szamlaszam_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_szamlaszamok");

            foreach (var szamElement in element.Elements("Szamlaszam"))
            {
                // The Kod is trimmed here, so lookups in HandleFkTetelekAsync only match trimmed
                // account codes.
                var kod = (szamElement.Element("Kod")?.Value ?? "").Trim();
                var nev = (szamElement.Element("Nev")?.Value ?? "").Trim();
                var tkod = (szamElement.Element("TKod")?.Value ?? "").Trim();
                var itkod = (szamElement.Element("ITKod")?.Value ?? "").Trim();
                var inev = (szamElement.Element("INev")?.Value ?? "").Trim();

                // Ha TKod üres, akkor TKod=Kod
                if (string.IsNullOrEmpty(tkod))
                {
                    tkod = kod;
                }

                // Mentsd a mappinget (gyors TKod lookup-hoz)
                szamlaszamMap[kod] = tkod;

                // The stored TKod is the value after the fallback above, so this column is empty
                // only when Kod is empty too.
                var row = appender.CreateRow();
                row.AppendValue(kod);
                row.AppendValue(nev);
                row.AppendValue(tkod);
                row.AppendValue(itkod);
                row.AppendValue(inev);
                row.EndRow();
                szamlaszam_count++;
            }
        }

        if (progress is not null)
        {
            // Prints both totals; if the map size is lower than the row count, duplicate codes
            // were present.
            await progress($"  ✓ {szamlaszam_count:N0} számlaszám importálva (Dictionary: {szamlaszamMap.Count:N0})\n");
        }

        return (szamlaszamMap, szamlaszam_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// One row per Partner child. Kod stays a string and is stored untrimmed, while the other five
    /// fields are trimmed.
    /// </summary>
    private static async Task<(int, bool)> HandlePartnerekAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, int partner_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_partnerek");

            foreach (var partnerElement in element.Elements("Partner"))
            {
                var kod = partnerElement.Element("Kod")?.Value ?? "";
                var nev = (partnerElement.Element("Nev")?.Value ?? "").Trim();
                var adoszam = (partnerElement.Element("Adoszam")?.Value ?? "").Trim();
                var euAdoszam = (partnerElement.Element("EUAdoszam")?.Value ?? "").Trim();
                var kapcsPartner = (partnerElement.Element("KapcsoltPartner")?.Value ?? "").Trim();
                var kapcsEmail = (partnerElement.Element("KapcsTartEmail")?.Value ?? "").Trim();

                var row = appender.CreateRow();
                row.AppendValue(kod);
                row.AppendValue(nev);
                row.AppendValue(adoszam);
                row.AppendValue(euAdoszam);
                row.AppendValue(kapcsPartner);
                row.AppendValue(kapcsEmail);
                row.EndRow();
                partner_count++;
            }
        }

        if (progress is not null)
        {
            await progress($"  ✓ {partner_count:N0} partner importálva\n");
        }

        return (partner_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// Same shape as the journal handler: one (int Kod, untrimmed Nev) row per Rogzito child.
    /// </summary>
    private static async Task<(int, bool)> HandleRogzitokAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, int rogzito_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_rogzitok");

            foreach (var rogzitoElement in element.Elements("Rogzito"))
            {
                var kod = TryParseInt(rogzitoElement.Element("Kod")?.Value ?? "", 0);
                var nev = rogzitoElement.Element("Nev")?.Value ?? "";

                var row = appender.CreateRow();
                row.AppendValue(kod);
                row.AppendValue(nev);
                row.EndRow();
                rogzito_count++;
            }
        }

        if (progress is not null)
        {
            await progress($"  ✓ {rogzito_count:N0} rögzítő importálva\n");
        }

        return (rogzito_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// One row per Biz child: document id, journal code, document number, date, period code and the
    /// MegrSzam value.
    /// </summary>
    private static async Task<(int, bool)> HandleFkBizonylatokAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, int bizonylat_count)
    {
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_bizonylatok");

            foreach (var bizElement in element.Elements("Biz"))
            {
                var bizid = TryParseInt(bizElement.Element("BizID")?.Value ?? "", 0);
                var naplo = TryParseInt(bizElement.Element("Naplo")?.Value ?? "", 0);
                var bizszam = bizElement.Element("BizSzam")?.Value ?? "";
                // Unlike the nullable dates elsewhere, a missing or invalid date is stored as
                // DateTime.MinValue, so this column always gets a value.
                var datum = DateTime.TryParse(bizElement.Element("Datum")?.Value, out var parsedDatum) ? parsedDatum : DateTime.MinValue;
                var idoszak = TryParseInt(bizElement.Element("Idoszak")?.Value ?? "", 0);
                var megrSzam = bizElement.Element("MegrSzam")?.Value ?? "";

                var row = appender.CreateRow();
                row.AppendValue(bizid);
                row.AppendValue(naplo);
                row.AppendValue(bizszam);
                row.AppendValue(datum);
                row.AppendValue(idoszak);
                row.AppendValue(megrSzam);
                row.EndRow();
                bizonylat_count++;
            }
        }

        if (progress is not null)
        {
            await progress($"  ✓ {bizonylat_count:N0} bizonylat importálva\n");
        }

        return (bizonylat_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// Loads the items (Tet children) with TKod lookups from the shared map. This is the only
    /// handler that checks cancellation per record and reports progress during the loop.
    /// </summary>
    private static async Task<(int, bool)> HandleFkTetelekAsync(DuckDBConnection connection, System.Xml.XmlReader xmlReader, Func<string, Task>? progress, CancellationToken cancellationToken, Dictionary<string, string> szamlaszamMap, int tetel_count)
    {
        if (progress is not null)
        {
            // Sent before ReadFrom, so the user sees it before the whole item block is loaded into
            // memory.
            await progress("  🔄 Tételek importálása megkezdődött...\n");
        }

        // The entire FkTetelek block is held in memory as an XElement while the rows are appended.
        var element = System.Xml.Linq.XNode.ReadFrom(xmlReader) as System.Xml.Linq.XElement;
        if (element is not null)
        {
            using var appender = connection.CreateAppender("auditxml_tetelek");

            foreach (var tetElement in element.Elements("Tet"))
            {
                // Cancellation is checked before each item, so a long block can be stopped
                // partway.
                cancellationToken.ThrowIfCancellationRequested();
                var bizid = TryParseInt(tetElement.Element("BizID")?.Value ?? "", 0);
                var tetid = TryParseInt(tetElement.Element("TetID")?.Value ?? "", 0);
                var origazon = (tetElement.Element("OrigAzon")?.Value ?? "").Trim();
                var szoveg = (tetElement.Element("Szoveg")?.Value ?? "").Trim();
                var tartozik = (tetElement.Element("Tartozik")?.Value ?? "").Trim();
                var kovetel = (tetElement.Element("Kovetel")?.Value ?? "").Trim();
                var tartozik2 = (tetElement.Element("Tartozik2")?.Value ?? "").Trim();
                var kovetel2 = (tetElement.Element("Kovetel2")?.Value ?? "").Trim();

                // Each TKod stays empty when its account field is empty or its code is not in the
                // map.
                var tartozik_TKod = "";
                var kovetel_TKod = "";
                var tartozik2_TKod = "";
                var kovetel2_TKod = "";

                // Gyors lookup a Dictionary-ből (adatbázis-lekérdezés nélkül)
                if (!string.IsNullOrEmpty(tartozik) && szamlaszamMap.TryGetValue(tartozik, out var tartozikTKod))
                {
                    // For example, with the map holding "311"→"31" and Tartozik "311",
                    // tartozik_TKod becomes "31". The three lookups that follow work the same way
                    // for their fields.
                    tartozik_TKod = tartozikTKod;
                }

                if (!string.IsNullOrEmpty(kovetel) && szamlaszamMap.TryGetValue(kovetel, out var kovetelTKod))
                {
                    kovetel_TKod = kovetelTKod;
                }

                if (!string.IsNullOrEmpty(tartozik2) && szamlaszamMap.TryGetValue(tartozik2, out var tartozik2TKod))
                {
                    tartozik2_TKod = tartozik2TKod;
                }

                if (!string.IsNullOrEmpty(kovetel2) && szamlaszamMap.TryGetValue(kovetel2, out var kovetel2TKod))
                {
                    kovetel2_TKod = kovetel2TKod;
                }

                // Osszeg falls back to 0 when missing or invalid, while the other amounts below
                // stay null in that case.
                var osszeg = ParseDecimal(tetElement.Element("Osszeg")?.Value) ?? 0m;
                var devOsszeg = ParseDecimal(tetElement.Element("DevOsszeg")?.Value);
                var devNem = (tetElement.Element("DevNem")?.Value ?? "").Trim();
                var devArfolyam = ParseDecimal(tetElement.Element("DevArfolyam")?.Value);
                var afaAlap = ParseDecimal(tetElement.Element("AfaAlap")?.Value);
                var afaKulcs = (tetElement.Element("AfaKulcs")?.Value ?? "").Trim();

                // Optional dates become null when missing or unparsable under the current culture.
                var szttDatum = DateTime.TryParse(tetElement.Element("SzTDatum")?.Value, out var szttd) ? szttd : (DateTime?)null;
                // Partner and PuAzo are stored untrimmed.
                var partner = tetElement.Element("Partner")?.Value ?? "";
                var puazo = tetElement.Element("PuAzo")?.Value ?? "";

                var teljDatum = DateTime.TryParse(tetElement.Element("TeljDatum")?.Value, out var teld) ? teld : (DateTime?)null;
                var fizHatarido = DateTime.TryParse(tetElement.Element("FizHatarido")?.Value, out var fizh) ? fizh : (DateTime?)null;
                // int.TryParse without a style accepts only integer forms under the current
                // culture, so values such as "1,000" become null. TryParseInt, with
                // NumberStyles.Any, would accept them.
                var szt = int.TryParse(tetElement.Element("Szt")?.Value, out var sz) ? sz : (int?)null;
                var sztTetID = int.TryParse(tetElement.Element("SztTetID")?.Value, out var sztid) ? sztid : (int?)null;

                // A blank recorder becomes null, whereas the other text fields store an empty
                // string.
                var rogzito = NormalizeOptionalString(tetElement.Element("Rogzito")?.Value);
                var rogzitve = DateTime.TryParse(tetElement.Element("Rogzitve")?.Value, out var parsedRogzitve) ? parsedRogzitve : (DateTime?)null;
                var afaEv = int.TryParse(tetElement.Element("AfaEv")?.Value, out var afaev) ? afaev : (int?)null;
                var afaHonap = int.TryParse(tetElement.Element("AfaHonap")?.Value, out var parsedAfaHonap) ? parsedAfaHonap : (int?)null;

                var munkaszam = (tetElement.Element("Munkaszam")?.Value ?? "").Trim();
                var ktsgHely = (tetElement.Element("KtsgHely")?.Value ?? "").Trim();
                var egyeb1 = (tetElement.Element("Egyeb1")?.Value ?? "").Trim();
                var egyeb2 = (tetElement.Element("Egyeb2")?.Value ?? "").Trim();
                var egyeb3 = (tetElement.Element("Egyeb3")?.Value ?? "").Trim();

                // The column order does not follow the read order: the second debit/credit pair,
                // their TKods and the exchange rate come after the VAT month. It must match the
                // column order of auditxml_tetelek.
                var row = appender.CreateRow();
                row.AppendValue(bizid);
                row.AppendValue(tetid);
                row.AppendValue(origazon);
                row.AppendValue(szoveg);
                row.AppendValue(tartozik);
                row.AppendValue(kovetel);
                row.AppendValue(tartozik_TKod);
                row.AppendValue(kovetel_TKod);
                row.AppendValue(osszeg);
                row.AppendValue(devOsszeg);
                row.AppendValue(devNem);
                row.AppendValue(afaAlap);
                row.AppendValue(afaKulcs);
                row.AppendValue(szttDatum);
                row.AppendValue(partner);
                row.AppendValue(puazo);
                row.AppendValue(teljDatum);
                row.AppendValue(fizHatarido);
                row.AppendValue(rogzito);
                row.AppendValue(rogzitve);
                row.AppendValue(afaEv);
                row.AppendValue(afaHonap);
                row.AppendValue(tartozik2);
                row.AppendValue(kovetel2);
                row.AppendValue(tartozik2_TKod);
                row.AppendValue(kovetel2_TKod);
                row.AppendValue(devArfolyam);
                row.AppendValue(szt);
                row.AppendValue(sztTetID);
                row.AppendValue(munkaszam);
                row.AppendValue(ktsgHely);
                row.AppendValue(egyeb1);
                row.AppendValue(egyeb2);
                row.AppendValue(egyeb3);
                row.EndRow();
                tetel_count++;

                // Periodikus progress minden 50000 tétel után
                if (tetel_count % 50000 == 0 && progress is not null)
                {
                    // The counter is cumulative, so messages appear at 50,000, 100,000 and so on.
                    // This holds across several FkTetelek blocks as well.
                    await progress($"    ⏳ {tetel_count:N0} tétel importálva...\n");
                }
            }
        }

        if (progress is not null)
        {
            await progress($"  ✓ {tetel_count:N0} tétel importálva\n");
        }

        // Tells the main loop whether ReadFrom has already landed on the next block.
        return (tetel_count, IsAtTopLevelElement(xmlReader));
    }

    /// <summary>
    /// Decimális értéket parse-ol, a tizedesvesszőt ponttá alakítva (pl "101000,00" vagy "101000.00").
    /// </summary>
    private static decimal? ParseDecimal(string? value)
    {
        // Null, empty or whitespace-only input gives null, not zero.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Vessző → pont csere, majd invariáns kultúrával parse
        var normalized = value.Replace(',', '.');

        // Every comma is turned into a dot before parsing with the invariant culture. So
        // "101000,00" becomes 101000.00, while "1.234,56" becomes "1.234.56", which fails and
        // returns null.
        if (decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }

        return null;
    }

    private static string? NormalizeOptionalString(string? value)
    {
        // Blank input gives null; otherwise the value is trimmed.
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }

    private static int TryParseInt(string value, int defaultValue = 0)
    {
        // Blank input gives defaultValue instead of a parse failure.
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        // NumberStyles.Any with the invariant culture accepts " 42 ", "1,000" (as 1000) and "3.0"
        // (as 3), but not "3.5".
        if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }

        // Out-of-range or non-numeric input also returns defaultValue, for example "99999999999" →
        // 0.
        return defaultValue;
    }

    /// <summary>
    /// The rows appended per block, in the positional order used by ImportAuditXmlAsync's
    /// constructor call.
    /// </summary>
    public sealed record ImportStats(
        int XmlAdatok,
        int CegAdatok,
        int Naplok,
        int Idoszakok,
        int Szamlaszamok,
        int Partnerek,
        int Rogzitok,
        int Bizonylatok,
        int Tetelek
    );

    /// <summary>
    /// Rekord típus a Cegadatok blokkból kinyert cégadatok számára.
    /// </summary>
    public sealed record CompanyDataFromXml(
        string Cegnev,
        string Adoszam,
        string Szekhely,
        string Kapcsolattarto,
        string Telefonszam,
        string CegEv
    );
}
