using System;
using System.Linq;

namespace NortaLio.Models
{
    /// <summary>
    /// Megjelenítéshez szükséges invoice adatok XML és metaadatokból
    /// </summary>
    public class CombinedInvoiceData
    {
        // ===== Fix mezők: InvoiceData metaadatokból =====
        
        public string InvoiceNumber { get; set; } = string.Empty;
        public string InvoiceOperation { get; set; } = string.Empty; // CREATE / STORNO / MODIFY
        public string InvoiceCategory { get; set; } = string.Empty;  // NORMAL/SIMPLIFIED/AGGREGATE
        public string InvoiceIssueDate { get; set; } = string.Empty; // yyyy-MM-dd
        
        public string SupplierTaxNumber { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        
        public string CustomerTaxNumber { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        
        public string TransactionId { get; set; } = string.Empty;  // 18 jegyű egyedi azonosító
        public string InsDate { get; set; } = string.Empty;
        
        private string _invoiceXml = string.Empty;  // Base64 dekódolt XML string
        
        /// <summary>
        /// Invoice XML tartalom (vagy adatbázis XML, ha tömörítetlen)
        /// Beállításkor automatikusan parseolja a fontos mezőket
        /// </summary>
        public string InvoiceXml 
        { 
            get => _invoiceXml;
            set
            {
                // HasXmlData is set before parsing, so it reports true even when both parsers fail
                // to extract anything from a non-empty string.
                _invoiceXml = value;
                HasXmlData = !string.IsNullOrEmpty(value);
                
                // Automatikusan parseoljuk az összes adatot XML-ből
                if (!string.IsNullOrEmpty(value))
                {
                    // Setting an empty or null value clears HasXmlData but does not reset fields
                    // filled by an earlier parse.
                    ParseXmlData(value);
                }
            }
        }
        
        public string XmlSize { get; set; } = string.Empty;
        
        private bool _hasXmlData;
        public bool HasXmlData 
        { 
            get => _hasXmlData;
            set => _hasXmlData = value;
        }

        // ===== XML-ből kinyerhető értékesítési adatok =====
        
        public decimal InvoiceNetAmountHUF { get; set; }   // invoiceNetAmountHUF összeg (nettó)
        public decimal InvoiceVatAmountHUF { get; set; }   // invoiceVatAmountHUF összeg (ÁFA)
        /// <summary>
        /// Derived on every read; for example, a net of 100000 and VAT of 27000 give a gross of
        /// 127000. The net and VAT amounts are read from the XML summary on every parse.
        /// </summary>
        public decimal InvoiceGrossAmountHUF => InvoiceNetAmountHUF + InvoiceVatAmountHUF;  // Bruttó
        
        public string InvoiceDeliveryDate { get; set; } = string.Empty;  // Teljesítési dátum
        public string PaymentMethod { get; set; } = string.Empty;        // Fizetési mód
        public string PaymentDate { get; set; } = string.Empty;         // Fizetési határidő
        public string CurrencyCode { get; set; } = string.Empty;        // Pénznem kód (HUF)
        public string InvoiceAppearance { get; set; } = string.Empty;   // Megjelenés módja
        
        public string SupplierBankAccount { get; set; } = string.Empty;     // Szállító bankszámlaszám
        public string SupplierAddress { get; set; } = string.Empty;         // Szállító címe (formázott)
        public string CustomerAddress { get; set; } = string.Empty;         // Vevő címe (formázott)
        
        public int LineCount { get; set; }  // Sorok száma az XML-ben
        
        public bool CompressedContentIndicator { get; set; }  // Tömörített-e az XML (invoiceData nélkül)

        /// <summary>
        /// Hiba szöveg (ha az XML dekódolás sikertelen)
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        
        /// <summary>
        /// Van-e bármilyen hiba az adatok kinyeréséhez
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// Részletes XML feldolgozás az összes invoice adat kinyeréséhez
        /// Exception-safe parsing, fallback XDocument-re
        /// </summary>
        private void ParseXmlData(string xml)
        {
            ParseSummaryAmounts(xml);

            // If deserialization throws at any point, the whole block is abandoned and the
            // XDocument fallback runs on the same string, so fields already assigned here may be
            // overwritten.
            try
            {
                // Modern: XML Serializer (exception-safe parsing)
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(InvoiceData));
                InvoiceData? invoiceData;
                using (var reader = new System.IO.StringReader(xml))
                {
                    invoiceData = (InvoiceData?)serializer.Deserialize(reader) 
                        ?? throw new InvalidOperationException("XML deserializáció null értéket adott vissza");
                }
                
                // A document without an invoice head is not an error: the method returns and every
                // XML-derived field keeps its previous value, with no fallback attempt.
                if (invoiceData?.InvoiceMain?.Invoice?.InvoiceHead == null)
                    return;

                var head = invoiceData.InvoiceMain.Invoice.InvoiceHead;
                var detail = head.InvoiceDetail;

                // ✅ Invoice Detail mezők
                InvoiceDeliveryDate = detail?.InvoiceDeliveryDate ?? string.Empty;
                // Translation returns null only for null or empty input, so the coalesce yields an
                // empty string rather than a missing value; unknown codes pass through
                // untranslated.
                PaymentMethod = TranslatePaymentMethod(detail?.PaymentMethod) ?? string.Empty;
                PaymentDate = detail?.PaymentDate ?? string.Empty;
                CurrencyCode = detail?.CurrencyCode ?? string.Empty;
                InvoiceAppearance = TranslateInvoiceAppearance(detail?.InvoiceAppearance) ?? string.Empty;
                
                // ✅ Számlatételek száma
                LineCount = invoiceData.InvoiceMain.Invoice.InvoiceLines?.Lines?.Count ?? 0;

                // ✅ Szállító bekezdés
                SupplierBankAccount = head.SupplierInfo?.SupplierBankAccountNumber ?? string.Empty;
                // Addresses come from the detailed address form only; if that is absent, the field
                // becomes an empty string.
                SupplierAddress = head.SupplierInfo?.SupplierAddress?.DetailedAddress?.ToFormattedString() ?? string.Empty;

                // ✅ Vevő bekezdés
                CustomerAddress = head.CustomerInfo?.CustomerAddress?.DetailedAddress?.ToFormattedString() ?? string.Empty;
            }
            catch (Exception)
            {
                // Ha XML Serializer errorral meghal, próbáljuk XDocument-tel
                ParseXmlDataFallback(xml);
            }
        }

        /// <summary>
        /// Nettó és ÁFA összegek kinyerése az XML összesítőből
        /// </summary>
        private void ParseSummaryAmounts(string xml)
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                InvoiceNetAmountHUF = ReadSummaryAmount(doc, "invoiceNetAmountHUF");
                InvoiceVatAmountHUF = ReadSummaryAmount(doc, "invoiceVatAmountHUF");
            }
            catch
            {
                // Hibás XML - az összegek változatlanok maradnak
            }
        }

        private static decimal ReadSummaryAmount(System.Xml.Linq.XDocument doc, string name)
        {
            var value = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : 0m;
        }

        /// <summary>
        /// Fallback: XDocument parser ha XML Serializer sikertelen
        /// </summary>
        private void ParseXmlDataFallback(string xml)
        {
            try
            {
                // Malformed XML throws here and is swallowed by the catch below, leaving every
                // field as it was.
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                var ns = doc.Root?.GetDefaultNamespace();
                
                // Only the root's default namespace is used for the element chain; address
                // children are read from the fixed base namespace instead.
                if (ns == null) return;

                // Invoice Detail
                InvoiceDeliveryDate = doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "invoiceDetail")?.Element(ns + "invoiceDeliveryDate")?.Value ?? string.Empty;
                var paymentMethodRaw = doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "invoiceDetail")?.Element(ns + "paymentMethod")?.Value;
                PaymentMethod = TranslatePaymentMethod(paymentMethodRaw) ?? string.Empty;
                PaymentDate = doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "invoiceDetail")?.Element(ns + "paymentDate")?.Value ?? string.Empty;
                CurrencyCode = doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "invoiceDetail")?.Element(ns + "currencyCode")?.Value ?? string.Empty;
                var invoiceAppearanceRaw = doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "invoiceDetail")?.Element(ns + "invoiceAppearance")?.Value;
                InvoiceAppearance = TranslateInvoiceAppearance(invoiceAppearanceRaw) ?? string.Empty;

                // Számlatételek száma
                var linesElements = doc.Root?.Element(ns + "invoiceMain")
                    ?.Element(ns + "invoice")
                    ?.Element(ns + "invoiceLines")
                    ?.Elements(ns + "line");
                // Counts the direct line children only; a missing invoiceLines element gives zero.
                LineCount = linesElements != null ? linesElements.Count() : 0;

                // Szállító bekezdés
                SupplierBankAccount = doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "supplierInfo")?.Element(ns + "supplierBankAccountNumber")?.Value ?? string.Empty;
                SupplierAddress = ExtractAddressXLinq(doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "supplierInfo")?.Element(ns + "supplierAddress"), ns) ?? string.Empty;

                // Vevő bekezdés
                CustomerAddress = ExtractAddressXLinq(doc.Root?.Element(ns + "invoiceMain")?.Element(ns + "invoice")?.Element(ns + "invoiceHead")?.Element(ns + "customerInfo")?.Element(ns + "customerAddress"), ns) ?? string.Empty;
            }
            catch
            {
                // Fallback is sikertelen - semmi, csendben kimaradunk
            }
        }

        /// <summary>
        /// XLinq-based: Egy cím-elemből egy soros string készítése
        /// </summary>
        private string? ExtractAddressXLinq(System.Xml.Linq.XElement? addressElement, System.Xml.Linq.XNamespace ns)
        {
            if (addressElement == null) return null;

            // Address sub-elements live in the base namespace, not the document's default one, so
            // the ns parameter is not used for them.
            var baseNs = System.Xml.Linq.XNamespace.Get("http://schemas.nav.gov.hu/OSA/3.0/base");
            var detailedAddr = addressElement.Element(baseNs + "detailedAddress");
            if (detailedAddr == null) return null;

            var city = detailedAddr.Element(baseNs + "city")?.Value;
            var postal = detailedAddr.Element(baseNs + "postalCode")?.Value;
            var street = detailedAddr.Element(baseNs + "streetName")?.Value;
            var placeCategory = detailedAddr.Element(baseNs + "publicPlaceCategory")?.Value;
            var number = detailedAddr.Element(baseNs + "number")?.Value;

            var parts = new System.Collections.Generic.List<string>();
            // Parts are added in postal code, city, street order and joined with a comma and a
            // space, for example "1234, City, Main utca 5".
            if (!string.IsNullOrEmpty(postal)) parts.Add(postal);
            if (!string.IsNullOrEmpty(city)) parts.Add(city);
            
            if (!string.IsNullOrEmpty(street))
            {
                var streetFull = street;
                // The place category and number are attached only when a street name exists;
                // without a street they are dropped entirely.
                if (!string.IsNullOrEmpty(placeCategory)) streetFull += $" {placeCategory}";
                if (!string.IsNullOrEmpty(number)) streetFull += $" {number}";
                parts.Add(streetFull);
            }

            // Returns null when no part is present, so callers coalesce it to an empty string.
            return parts.Count > 0 ? string.Join(", ", parts) : null;
        }


        /// <summary>
        /// Fordítja az angol paymentMethod kódokat magyarra
        /// </summary>
        private string? TranslatePaymentMethod(string? method)
        {
            if (string.IsNullOrEmpty(method)) return null;
            
            // Matching is case-sensitive; a lowercase code is returned unchanged.
            return method switch
            {
                "TRANSFER" => "Átutalás",
                "CASH" => "Készpénz",
                "CARD" => "Bankkártya",
                "VOUCHER" => "Utalvány",
                "OTHER" => "Egyéb",
                _ => method
            };
        }

        /// <summary>
        /// Fordítja az angol invoiceAppearance kódokat magyarra
        /// </summary>
        private string? TranslateInvoiceAppearance(string? appearance)
        {
            if (string.IsNullOrEmpty(appearance)) return null;
            
            // Unmatched values, including lowercase ones, are shown as given.
            return appearance switch
            {
                "PAPER" => "Papír",
                "ELECTRONIC" => "Elektronikus",
                "EDI" => "EDI",
                "UNKNOWN" => "Ismeretlen",
                _ => appearance
            };
        }
    }
}
