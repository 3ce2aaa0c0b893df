/*
 * Maps invoice XML onto plain classes for XmlSerializer, which fills each property from the
 * element named in its XmlElement attribute. InvoiceData is the root, and its InvoiceMain leads
 * through InvoiceType to the head, lines and summary. Those break down into supplier, customer,
 * address, per-line amounts and per-VAT-rate totals. InvoiceDataType is a separate flat record
 * that holds invoice and audit content as plain strings rather than as this tree. When an element
 * is missing, nullable objects stay null, strings stay empty, and bool, int and decimal properties
 * stay false or zero. The only logic is DetailedAddressType.ToFormattedString, which joins
 * whichever address parts are filled into one line.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace NortaLio.Models
{
    /// <summary>
    /// Flat record with no XmlRoot of its own, so the serializer or containing type that reads it
    /// decides its element name and namespace. Dates and versions stay as raw strings, and nothing
    /// here parses or checks their format.
    /// </summary>
    public class InvoiceDataType
    {
        [XmlElement("invoiceNumber")]
        public string InvoiceNumber { get; set; } = string.Empty;
        
        [XmlElement("invoiceDirection")]
        public string InvoiceDirection { get; set; } = string.Empty;
        
        [XmlElement("supplierTaxNumber")]
        public string SupplierTaxNumber { get; set; } = string.Empty;
        
        [XmlElement("insDate")]
        public string InsDate { get; set; } = string.Empty;
        
        [XmlElement("originalRequestVersion")]
        public string OriginalRequestVersion { get; set; } = string.Empty;
        
        /// <summary>
        /// Nullable, unlike BatchInvoiceType.BatchIndex, so a missing batchIndex element reads as
        /// null rather than as zero.
        /// </summary>
        [XmlElement("batchIndex")]
        public int? BatchIndex { get; set; }
        
        /// <summary>
        /// Plain bool, so an absent element reads as false; this model does not decompress or
        /// otherwise use the flag.
        /// </summary>
        [XmlElement("compressedContentIndicator")]
        public bool CompressedContentIndicator { get; set; }
        
        /// <summary>
        /// Holds the invoice content as a single string; nothing here deserializes it into an
        /// InvoiceData tree, so callers must do that themselves.
        /// </summary>
        [XmlElement("invoiceData")]
        public string InvoiceDataContent { get; set; } = string.Empty;
        
        [XmlElement("auditData")]
        public string AuditDataContent { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Only this class carries XmlRoot with a namespace, and elements below it that name no
    /// namespace are read in that same data namespace. Fields of TaxNumberType and
    /// DetailedAddressType name a different base namespace, so elements with matching local names
    /// but the wrong namespace are silently skipped and leave defaults.
    /// </summary>
    [XmlRoot("InvoiceData", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/data")]
    public class InvoiceData
    {
        [XmlElement("invoiceNumber")]
        public string InvoiceNumber { get; set; } = string.Empty;
        
        [XmlElement("invoiceIssueDate")]
        public string InvoiceIssueDate { get; set; } = string.Empty;
        
        /// <summary>
        /// Absent and explicit false cannot be told apart after reading, because both leave false.
        /// </summary>
        [XmlElement("completenessIndicator")]
        public bool CompletenessIndicator { get; set; }
        
        /// <summary>
        /// Stays null when invoiceMain is missing, so callers must null-check before walking down
        /// to the head, lines or summary.
        /// </summary>
        [XmlElement("invoiceMain")]
        public InvoiceMainType? InvoiceMain { get; set; }
    }
    
    /// <summary>
    /// Both branches are optional, and nothing in this class checks that exactly one of invoice or
    /// batchInvoice is present; callers decide which to read by testing for null.
    /// </summary>
    public class InvoiceMainType
    {
        [XmlElement("invoice")]
        public InvoiceType? Invoice { get; set; }
        
        [XmlElement("batchInvoice")]
        public BatchInvoiceType? BatchInvoice { get; set; }
    }
    
    /// <summary>
    /// BatchIndex here is a non-nullable int, so a batch entry without the element reads as index
    /// 0.
    /// </summary>
    public class BatchInvoiceType
    {
        [XmlElement("batchIndex")]
        public int BatchIndex { get; set; }
        
        [XmlElement("invoice")]
        public InvoiceType? Invoice { get; set; }
    }

    /// <summary>
    /// Each of the three sections may be null independently, for example an invoice with a head but
    /// no lines.
    /// </summary>
    public class InvoiceType
    {
        [XmlElement("invoiceHead")]
        public InvoiceHeadType? InvoiceHead { get; set; }
        
        [XmlElement("invoiceLines")]
        public InvoiceLinesType? InvoiceLines { get; set; }
        
        [XmlElement("invoiceSummary")]
        public InvoiceSummaryType? InvoiceSummary { get; set; }
    }
    
    public class InvoiceHeadType
    {
        [XmlElement("supplierInfo")]
        public SupplierInfoType? SupplierInfo { get; set; }
        
        [XmlElement("customerInfo")]
        public CustomerInfoType? CustomerInfo { get; set; }
        
        [XmlElement("invoiceDetail")]
        public InvoiceDetailType? InvoiceDetail { get; set; }
    }
    
    public class SupplierInfoType
    {
        [XmlElement("supplierTaxNumber")]
        public TaxNumberType? SupplierTaxNumber { get; set; }
        
        /// <summary>
        /// Declared nullable but starts as an empty string, so a missing element leaves "" rather
        /// than null; test with string.IsNullOrEmpty instead of a null check.
        /// </summary>
        [XmlElement("communityVatNumber")]
        public string? CommunityVatNumber { get; set; } = string.Empty;
        
        [XmlElement("supplierName")]
        public string SupplierName { get; set; } = string.Empty;
        
        [XmlElement("supplierAddress")]
        public InvoiceAddressType? SupplierAddress { get; set; }
        
        [XmlElement("supplierBankAccountNumber")]
        public string? SupplierBankAccountNumber { get; set; } = string.Empty;
    }
    
    public class CustomerInfoType
    {
        [XmlElement("customerVatData")]
        public CustomerVatDataType? CustomerVatData { get; set; }
        
        /// <summary>
        /// Same pattern as CommunityVatNumber: nullable type with an empty-string default, so
        /// absence reads as "".
        /// </summary>
        [XmlElement("customerVatStatus")]
        public string? CustomerVatStatus { get; set; } = string.Empty;
        
        [XmlElement("customerName")]
        public string CustomerName { get; set; } = string.Empty;
        
        [XmlElement("customerAddress")]
        public InvoiceAddressType? CustomerAddress { get; set; }
    }
    
    public class CustomerVatDataType
    {
        [XmlElement("customerTaxNumber")]
        public TaxNumberType? CustomerTaxNumber { get; set; }
    }

    /// <summary>
    /// Shared by supplier and customer tax numbers. The three parts are kept separate, and no code
    /// here joins them into one string.
    /// </summary>
    public class TaxNumberType
    {
        [XmlElement("taxpayerId", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string TaxpayerId { get; set; } = string.Empty;
        
        [XmlElement("vatCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string VatCode { get; set; } = string.Empty;
        
        [XmlElement("countyCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string CountyCode { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Only wraps the detailed form; if detailedAddress is absent or in another namespace,
    /// DetailedAddress stays null.
    /// </summary>
    public class InvoiceAddressType
    {
        [XmlElement("detailedAddress", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public DetailedAddressType? DetailedAddress { get; set; }
    }
    
    /// <summary>
    /// Every field uses the base namespace explicitly, and each one defaults to an empty string, so
    /// the formatter below treats a missing element the same as an empty one.
    /// </summary>
    public class DetailedAddressType
    {
        [XmlElement("countryCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string CountryCode { get; set; } = string.Empty;
        
        [XmlElement("postalCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string PostalCode { get; set; } = string.Empty;
        
        [XmlElement("city", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string City { get; set; } = string.Empty;
        
        [XmlElement("streetName", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string StreetName { get; set; } = string.Empty;
        
        [XmlElement("publicPlaceCategory", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string PublicPlaceCategory { get; set; } = string.Empty;
        
        [XmlElement("number", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string Number { get; set; } = string.Empty;
        
        [XmlElement("building", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string Building { get; set; } = string.Empty;
        
        [XmlElement("staircase", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string Staircase { get; set; } = string.Empty;
        
        [XmlElement("floor", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string Floor { get; set; } = string.Empty;
        
        [XmlElement("door", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
        public string Door { get; set; } = string.Empty;
        
        /// <summary>
        /// Returns null, not "", when no part is filled, so callers can fall back with ??.
        /// CountryCode is never part of the output.
        /// </summary>
        public string? ToFormattedString()
        {
            // Top-level parts are joined with a comma and a space. With PostalCode "1000", City
            // "Town", StreetName "Main", PublicPlaceCategory "street", Number "5" and Floor "2",
            // the result is "1000, Town, Main street 5 2".
            var parts = new List<string>();
            
            if (!string.IsNullOrEmpty(PostalCode))
                parts.Add(PostalCode);
            
            if (!string.IsNullOrEmpty(City))
                parts.Add(City);
                
            // Street-level pieces are gathered separately and joined with single spaces, in fixed
            // order: street name, category, number, building, staircase, floor, door. Blank pieces
            // are skipped so no double spaces appear.
            var streetParts = new List<string>();
            if (!string.IsNullOrEmpty(StreetName))
                streetParts.Add(StreetName);
            
            if (!string.IsNullOrEmpty(PublicPlaceCategory))
                streetParts.Add(PublicPlaceCategory);
            
            if (!string.IsNullOrEmpty(Number))
                streetParts.Add(Number);
            
            if (!string.IsNullOrEmpty(Building))
                streetParts.Add(Building);
            
            if (!string.IsNullOrEmpty(Staircase))
                streetParts.Add(Staircase);
            
            if (!string.IsNullOrEmpty(Floor))
                streetParts.Add(Floor);
            
            if (!string.IsNullOrEmpty(Door))
                streetParts.Add(Door);
            
            // Added only when at least one street piece exists. Postal code plus city alone gives
            // "1000, Town" with no trailing comma.
            if (streetParts.Count > 0)
                parts.Add(string.Join(" ", streetParts));
                
            // An address with all nine formatted fields empty, for example one filled only with
            // CountryCode, yields null.
            return parts.Count > 0 ? string.Join(", ", parts) : null;
        }
    }
    
    public class InvoiceDetailType
    {
        [XmlElement("invoiceCategory")]
        public string InvoiceCategory { get; set; } = string.Empty;
        
        [XmlElement("invoiceDeliveryDate")]
        public string InvoiceDeliveryDate { get; set; } = string.Empty;
        
        [XmlElement("currencyCode")]
        public string CurrencyCode { get; set; } = string.Empty;
        
        /// <summary>
        /// Decimal keeps the digits exactly as read; an absent element gives 0, which callers must
        /// not use as a divisor or multiplier without checking.
        /// </summary>
        [XmlElement("exchangeRate")]
        public decimal ExchangeRate { get; set; }
        
        [XmlElement("paymentMethod")]
        public string PaymentMethod { get; set; } = string.Empty;
        
        [XmlElement("paymentDate")]
        public string PaymentDate { get; set; } = string.Empty;
        
        [XmlElement("invoiceAppearance")]
        public string InvoiceAppearance { get; set; } = string.Empty;
        
        [XmlElement("utilitySettlementIndicator")]
        public bool UtilitySettlementIndicator { get; set; }
        
        [XmlElement("cashAccountingIndicator")]
        public bool CashAccountingIndicator { get; set; }
        
        /// <summary>
        /// XmlElement on a list means each additionalInvoiceData element sits directly under
        /// invoiceDetail with no wrapper, and each one becomes one entry. The list starts empty, so
        /// with no such elements it is empty rather than null.
        /// </summary>
        [XmlElement("additionalInvoiceData")]
        public List<AdditionalDataType> AdditionalInvoiceData { get; set; } = [];
    }
    
    public class AdditionalDataType
    {
        [XmlElement("dataName")]
        public string DataName { get; set; } = string.Empty;
        
        [XmlElement("dataDescription")]
        public string DataDescription { get; set; } = string.Empty;
        
        [XmlElement("dataValue")]
        public string DataValue { get; set; } = string.Empty;
    }

    public class InvoiceLinesType
    {
        [XmlElement("mergedItemIndicator")]
        public bool MergedItemIndicator { get; set; }
        
        /// <summary>
        /// Repeated line elements directly under invoiceLines fill this list in document order;
        /// LineNumber is read as given and is not checked for gaps or duplicates.
        /// </summary>
        [XmlElement("line")]
        public List<LineType> Lines { get; set; } = [];
    }
    
    public class LineType
    {
        /// <summary>
        /// Non-nullable, so a line without lineNumber reads as 0.
        /// </summary>
        [XmlElement("lineNumber")]
        public int LineNumber { get; set; }
        
        [XmlElement("advanceData")]
        public AdvanceDataType? AdvanceData { get; set; }
        
        [XmlElement("productCodes")]
        public ProductCodesType? ProductCodes { get; set; }
        
        [XmlElement("lineExpressionIndicator")]
        public bool LineExpressionIndicator { get; set; }
        
        [XmlElement("lineDescription")]
        public string LineDescription { get; set; } = string.Empty;
        
        [XmlElement("quantity")]
        public decimal Quantity { get; set; }
        
        [XmlElement("unitOfMeasure")]
        public string UnitOfMeasure { get; set; } = string.Empty;
        
        /// <summary>
        /// Amount fields here and below come in pairs: the document currency and the HUF value.
        /// Both are read as given, and no code here computes one from the other through
        /// ExchangeRate.
        /// </summary>
        [XmlElement("unitPrice")]
        public decimal UnitPrice { get; set; }
        
        [XmlElement("unitPriceHUF")]
        public decimal UnitPriceHUF { get; set; }
        
        [XmlElement("lineAmountsNormal")]
        public LineAmountsNormalType? LineAmountsNormal { get; set; }
        
        /// <summary>
        /// A line can carry normal or simplified amounts; both are nullable and nothing here
        /// enforces that only one is set, so callers should test each for null.
        /// </summary>
        [XmlElement("lineAmountsSimplified")]
        public LineAmountsSimplifiedType? LineAmountsSimplified { get; set; }
        
        [XmlElement("intermediatedService")]
        public bool IntermediatedService { get; set; }
    }
    
    public class AdvanceDataType
    {
        [XmlElement("advanceIndicator")]
        public bool AdvanceIndicator { get; set; }
    }
    
    public class ProductCodesType
    {
        [XmlElement("productCode")]
        public List<ProductCodeType> ProductCodes { get; set; } = [];
    }
    
    public class ProductCodeType
    {
        [XmlElement("productCodeCategory")]
        public string ProductCodeCategory { get; set; } = string.Empty;
        
        [XmlElement("productCodeValue")]
        public string ProductCodeValue { get; set; } = string.Empty;
    }
    
    public class LineAmountsNormalType
    {
        [XmlElement("lineNetAmountData")]
        public LineNetAmountDataType? LineNetAmountData { get; set; }
        
        [XmlElement("lineVatRate")]
        public LineVatRateType? LineVatRate { get; set; }
        
        [XmlElement("lineVatData")]
        public LineVatDataType? LineVatData { get; set; }
        
        [XmlElement("lineGrossAmountData")]
        public LineGrossAmountDataType? LineGrossAmountData { get; set; }
    }
    
    public class LineAmountsSimplifiedType
    {
        [XmlElement("lineVatRate")]
        public LineVatRateType? LineVatRate { get; set; }
        
        [XmlElement("lineGrossAmountSimplified")]
        public decimal LineGrossAmountSimplified { get; set; }
        
        [XmlElement("lineGrossAmountSimplifiedHUF")]
        public decimal LineGrossAmountSimplifiedHUF { get; set; }
    }
    
    public class LineNetAmountDataType
    {
        [XmlElement("lineNetAmount")]
        public decimal LineNetAmount { get; set; }
        
        [XmlElement("lineNetAmountHUF")]
        public decimal LineNetAmountHUF { get; set; }
    }
    
    /// <summary>
    /// Same members as VatRateType but kept as a separate class, so code handling both line rates
    /// and summary rates must map them separately or duplicate logic.
    /// </summary>
    public class LineVatRateType
    {
        [XmlElement("vatPercentage")]
        public decimal VatPercentage { get; set; }
        
        [XmlElement("vatContent")]
        public decimal VatContent { get; set; }
        
        /// <summary>
        /// Exemption and out-of-scope share VatExemptionType, a case code plus a free-text reason.
        /// Each stays null when its element is absent.
        /// </summary>
        [XmlElement("vatExemption")]
        public VatExemptionType? VatExemption { get; set; }
        
        [XmlElement("vatOutOfScope")]
        public VatExemptionType? VatOutOfScope { get; set; }
        
        [XmlElement("vatDomesticReverseCharge")]
        public bool VatDomesticReverseCharge { get; set; }
        
        /// <summary>
        /// Nullable string with no initializer, so unlike most strings here it reads as null when
        /// the element is missing.
        /// </summary>
        [XmlElement("marginSchemeIndicator")]
        public string? MarginSchemeIndicator { get; set; }
        
        [XmlElement("vatAmountMismatch")]
        public VatAmountMismatchType? VatAmountMismatch { get; set; }
        
        [XmlElement("noVatCharge")]
        public bool NoVatCharge { get; set; }
    }
    
    public class LineVatDataType
    {
        [XmlElement("lineVatAmount")]
        public decimal LineVatAmount { get; set; }
        
        [XmlElement("lineVatAmountHUF")]
        public decimal LineVatAmountHUF { get; set; }
    }
    
    public class LineGrossAmountDataType
    {
        [XmlElement("lineGrossAmountNormal")]
        public decimal LineGrossAmountNormal { get; set; }
        
        [XmlElement("lineGrossAmountNormalHUF")]
        public decimal LineGrossAmountNormalHUF { get; set; }
    }

    public class InvoiceSummaryType
    {
        [XmlElement("summaryNormal")]
        public SummaryNormalType? SummaryNormal { get; set; }
        
        [XmlElement("summaryGrossData")]
        public SummaryGrossDataType? SummaryGrossData { get; set; }
    }
    
    public class SummaryNormalType
    {
        [XmlElement("invoiceNetAmount")]
        public decimal InvoiceNetAmount { get; set; }
        
        [XmlElement("invoiceNetAmountHUF")]
        public decimal InvoiceNetAmountHUF { get; set; }
        
        [XmlElement("invoiceVatAmount")]
        public decimal InvoiceVatAmount { get; set; }
        
        [XmlElement("invoiceVatAmountHUF")]
        public decimal InvoiceVatAmountHUF { get; set; }
        
        /// <summary>
        /// One entry per summaryByVatRate element, directly under summaryNormal; an invoice with
        /// none gives an empty list, not null.
        /// </summary>
        [XmlElement("summaryByVatRate")]
        public List<SummaryByVatRateType> SummaryByVatRate { get; set; } = [];
    }
    
    public class SummaryByVatRateType
    {
        [XmlElement("vatRate")]
        public VatRateType? VatRate { get; set; }
        
        [XmlElement("vatRateNetData")]
        public VatRateNetDataType? VatRateNetData { get; set; }
        
        [XmlElement("vatRateVatData")]
        public VatRateVatDataType? VatRateVatData { get; set; }
        
        [XmlElement("vatRateGrossData")]
        public VatRateGrossDataType? VatRateGrossData { get; set; }
    }
    
    /// <summary>
    /// Describes the rate for one summary group. VatPercentage and VatContent both read as 0 when
    /// absent, so a zero value alone does not show which rate kind applies; check the nullable
    /// members and flags too.
    /// </summary>
    public class VatRateType
    {
        [XmlElement("vatPercentage")]
        public decimal VatPercentage { get; set; }
        
        [XmlElement("vatContent")]
        public decimal VatContent { get; set; }
        
        [XmlElement("vatExemption")]
        public VatExemptionType? VatExemption { get; set; }
        
        [XmlElement("vatOutOfScope")]
        public VatExemptionType? VatOutOfScope { get; set; }
        
        [XmlElement("vatDomesticReverseCharge")]
        public bool VatDomesticReverseCharge { get; set; }
        
        [XmlElement("marginSchemeIndicator")]
        public string? MarginSchemeIndicator { get; set; }
        
        [XmlElement("vatAmountMismatch")]
        public VatAmountMismatchType? VatAmountMismatch { get; set; }
        
        [XmlElement("noVatCharge")]
        public bool NoVatCharge { get; set; }
    }
    
    public class VatExemptionType
    {
        [XmlElement("case")]
        public string Case { get; set; } = string.Empty;
        
        [XmlElement("reason")]
        public string Reason { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Carries a rate and a case code; the rate is a non-nullable decimal, so a missing vatRate
    /// reads as 0.
    /// </summary>
    public class VatAmountMismatchType
    {
        [XmlElement("vatRate")]
        public decimal VatRate { get; set; }
        
        [XmlElement("case")]
        public string Case { get; set; } = string.Empty;
    }
    
    public class VatRateNetDataType
    {
        [XmlElement("vatRateNetAmount")]
        public decimal VatRateNetAmount { get; set; }
        
        [XmlElement("vatRateNetAmountHUF")]
        public decimal VatRateNetAmountHUF { get; set; }
    }
    
    public class VatRateVatDataType
    {
        [XmlElement("vatRateVatAmount")]
        public decimal VatRateVatAmount { get; set; }
        
        [XmlElement("vatRateVatAmountHUF")]
        public decimal VatRateVatAmountHUF { get; set; }
    }
    
    public class VatRateGrossDataType
    {
        [XmlElement("vatRateGrossAmount")]
        public decimal VatRateGrossAmount { get; set; }
        
        [XmlElement("vatRateGrossAmountHUF")]
        public decimal VatRateGrossAmountHUF { get; set; }
    }
    
    /// <summary>
    /// Sits beside SummaryNormal in InvoiceSummaryType. Both are nullable, and each can be present
    /// without the other.
    /// </summary>
    public class SummaryGrossDataType
    {
        [XmlElement("invoiceGrossAmount")]
        public decimal InvoiceGrossAmount { get; set; }
        
        [XmlElement("invoiceGrossAmountHUF")]
        public decimal InvoiceGrossAmountHUF { get; set; }
    }
}
