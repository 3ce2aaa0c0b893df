/*
 * Turns Base64 text, optionally GZip-compressed, into a UTF-8 string, then offers XML tasks on
 * such a string: re-indenting it two ways, pulling a short text summary from fixed element paths
 * under invoiceHead, checking that it parses, writing it to disk and reporting its UTF-8 size. The
 * methods share no state and can be called in any order, though a typical path decodes first and
 * then formats or summarizes the result. SaveXmlToFile goes through FormatXml before writing.
 * Failure handling differs: decoding, the settings-based formatter and saving throw
 * InvalidOperationException, while FormatXml, the summary and the validity check return a fallback
 * value instead.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace NortaLio.Helpers;

/// <summary>
/// Számlaadat dekódolási és formázási segédfunkciók
/// </summary>
public static class InvoiceDataHelper
{
    /// <summary>
    /// Base64-ből GZip tömörített adat visszaállítása
    /// </summary>
    /// <param name="base64InvoiceData">Base64 kódolt GZip tömörített adat</param>
    /// <param name="isCompressed">Tömörítettség jelzője</param>
    /// <returns>Dekódolt XML string</returns>
    public static string DecodeInvoiceData(string base64InvoiceData, bool isCompressed)
    {
        // Null or empty input returns an empty string without decoding, so callers cannot tell
        // missing data from content that decodes to nothing.
        if (string.IsNullOrEmpty(base64InvoiceData))
            return string.Empty;

        try
        {
            // Text that is not valid Base64 throws here, and the catch below rewraps it.
            var decodedBytes = Convert.FromBase64String(base64InvoiceData);

            if (isCompressed)
            {
                using var memoryStream = new MemoryStream(decodedBytes);
                // The GZip stream is drained into a second memory stream, so data that is not
                // valid GZip fails during CopyTo, when reading starts.
                using var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress);
                using var resultStream = new MemoryStream();

                gzipStream.CopyTo(resultStream);
                var decompressedBytes = resultStream.ToArray();

                // The bytes are always read as UTF-8, whatever encoding the XML declaration inside
                // them names.
                return Encoding.UTF8.GetString(decompressedBytes);
            }

            return Encoding.UTF8.GetString(decodedBytes);
        }
        catch (Exception ex)
        {
            // Base64 and GZip failures both surface as one exception type with the original kept
            // as the inner exception, so callers need a single catch.
            throw new InvalidOperationException($"Hiba a számla adat dekódolása során: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// XML formázása olvasható formátumban
    /// </summary>
    /// <param name="xmlString">Nyers XML sztring</param>
    /// <returns>Formázott XML sztring</returns>
    public static string FormatXml(string xmlString)
    {
        // Whitespace-only input is treated like null and gives an empty string.
        if (string.IsNullOrWhiteSpace(xmlString))
            return string.Empty;

        try
        {
            var doc = XDocument.Parse(xmlString);
            // XDocument.ToString indents the elements but leaves out the XML declaration;
            // FormatXmlWithSettings can keep it.
            return doc.ToString();
        }
        catch (Exception)
        {
            // Ha nem XML, visszatérünk az eredeti sztringgel
            return xmlString;
        }
    }

    /// <summary>
    /// XML formázása szép indentálással (alternatív megközelítés)
    /// </summary>
    /// <param name="xmlString">Nyers XML sztring</param>
    /// <param name="indent">Indentálás engedélyezése</param>
    /// <param name="omitXmlDeclaration">XML deklaráció kihagyása</param>
    /// <returns>Szépen formázott XML sztring</returns>
    public static string FormatXmlWithSettings(string xmlString, bool indent = true, bool omitXmlDeclaration = false)
    {
        if (string.IsNullOrWhiteSpace(xmlString))
            return string.Empty;

        try
        {
            // Unlike FormatXml, a parse failure here throws instead of handing back the input.
            var doc = new XmlDocument();
            doc.LoadXml(xmlString);

            // NewLineHandling.Replace also rewrites line breaks inside text content to the CRLF
            // given in NewLineChars.
            var settings = new XmlWriterSettings
            {
                Indent = indent,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                OmitXmlDeclaration = omitXmlDeclaration,
                Encoding = Encoding.UTF8
            };

            using var stringWriter = new StringWriter();
            // The inner using block disposes the XmlWriter before the StringWriter is read, which
            // flushes buffered output; reading inside the block could return incomplete text.
            using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
            {
                doc.Save(xmlWriter);
            }

            return stringWriter.ToString();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Hiba az XML formázása során: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Számla főbb adatainak kiemelése XML-ből
    /// </summary>
    /// <param name="invoiceXml">Számla XML</param>
    /// <returns>Számla fő adatai szöveges formában</returns>
    public static string ExtractInvoiceSummary(string invoiceXml)
    {
        // Empty input yields a readable placeholder message rather than an empty string.
        if (string.IsNullOrWhiteSpace(invoiceXml))
            return "Nincs adat.";

        try
        {
            var doc = XDocument.Parse(invoiceXml);
            // Every lookup uses the root's default namespace, so a document whose elements carry a
            // prefix instead finds none of the fields and yields only the heading.
            XNamespace? ns = doc.Root?.GetDefaultNamespace();
            if (ns == null)
                return "Nem sikerült az XML névtér felismerése.";

            var summary = new StringBuilder();
            // The embedded newline plus AppendLine leaves a blank line under the heading.
            summary.AppendLine("=== SZÁMLA ÖSSZEFOGLALÓ ===\n");

            // Számlaszám
            var invoiceNumber = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "invoiceNumber")?.Value;
            if (!string.IsNullOrEmpty(invoiceNumber))
                summary.AppendLine($"Számlaszám: {invoiceNumber}");

            // Kiállítás dátuma
            var issueDate = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "invoiceIssueDate")?.Value;
            if (!string.IsNullOrEmpty(issueDate))
                summary.AppendLine($"Kiállítás dátuma: {issueDate}");

            // Szállító neve
            var supplierName = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "supplierInfo")?.Element(ns + "supplierName")?.Value;
            if (!string.IsNullOrEmpty(supplierName))
                summary.AppendLine($"\nSzállító: {supplierName}");

            // Szállító adószáma
            var supplierTax = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "supplierInfo")?.Element(ns + "supplierTaxNumber")?.Element(ns + "taxpayerId")?.Value;
            if (!string.IsNullOrEmpty(supplierTax))
                summary.AppendLine($"Szállító adószám: {supplierTax}");

            // Vevő neve
            var customerName = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "customerInfo")?.Element(ns + "customerName")?.Value;
            if (!string.IsNullOrEmpty(customerName))
                summary.AppendLine($"\nVevő: {customerName}");

            // Vevő adószáma
            var customerTax = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "customerInfo")?.Element(ns + "customerTaxNumber")?.Element(ns + "taxpayerId")?.Value;
            if (!string.IsNullOrEmpty(customerTax))
                summary.AppendLine($"Vevő adószám: {customerTax}");

            // Nettó és ÁFA összeg
            var netAmount = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "invoiceSummary")?.Element(ns + "invoiceNetAmount")?.Value;
            var vatAmount = doc.Root?.Element(ns + "invoiceHead")?.Element(ns + "invoiceSummary")?.Element(ns + "invoiceVatAmount")?.Value;

            // The amounts header is written only when at least one amount is present, and the
            // amounts are copied as raw element text without number formatting.
            if (!string.IsNullOrEmpty(netAmount) || !string.IsNullOrEmpty(vatAmount))
            {
                summary.AppendLine("\nÖsszegek:");
                if (!string.IsNullOrEmpty(netAmount))
                    summary.AppendLine($"  Nettó: {netAmount}");
                if (!string.IsNullOrEmpty(vatAmount))
                    summary.AppendLine($"  ÁFA: {vatAmount}");
            }

            return summary.ToString();
        }
        catch (Exception ex)
        {
            // Errors come back as text in place of the summary, so the caller always receives a
            // string.
            return $"Hiba az összefoglaló készítése során: {ex.Message}";
        }
    }

    /// <summary>
    /// XML tartalom mentése fájlba
    /// </summary>
    /// <param name="xmlContent">XML tartalom</param>
    /// <param name="filePath">Fájl elérési útja</param>
    public static void SaveXmlToFile(string xmlContent, string filePath)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
            throw new ArgumentException("Az XML tartalom üres.", nameof(xmlContent));

        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("A fájl elérési út üres.", nameof(filePath));

        try
        {
            // Biztosítja, hogy a mappa létezik
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName gives an empty string for a bare file name, so such a file lands in
            // the current directory and no folder is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Formázott XML mentése
            var formattedXml = FormatXml(xmlContent);
            // File.WriteAllText replaces any existing file, and Encoding.UTF8 writes a byte-order
            // mark at the start.
            File.WriteAllText(filePath, formattedXml, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Hiba az XML fájl mentése során: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// XML validálása
    /// </summary>
    /// <param name="xmlString">XML sztring</param>
    /// <returns>Érvényes-e az XML</returns>
    public static bool IsValidXml(string xmlString)
    {
        if (string.IsNullOrWhiteSpace(xmlString))
            return false;

        try
        {
            // This checks only that the text is well-formed; no schema is applied.
            XDocument.Parse(xmlString);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// XML méretének kiszámítása és formázása
    /// </summary>
    /// <param name="xmlString">XML sztring</param>
    /// <returns>XML méret szöveges formában</returns>
    public static string GetXmlSizeFormatted(string xmlString)
    {
        if (string.IsNullOrWhiteSpace(xmlString))
            return "0 B";

        // The size counts UTF-8 bytes, not characters, so an accented letter such as á counts as
        // two bytes.
        var byteCount = Encoding.UTF8.GetByteCount(xmlString);

        if (byteCount < 1024)
            return $"{byteCount} B";

        // Units step by 1024 and use the current culture's decimal separator; 1536 bytes gives 1.5
        // KB and 3145728 bytes falls through to 3.00 MB.
        if (byteCount < 1024 * 1024)
            return $"{byteCount / 1024.0:F1} KB";

        return $"{byteCount / (1024.0 * 1024.0):F2} MB";
    }
}
