/*
 * Defines the XmlSerializer contracts for three request/response pairs: taxpayer lookup, invoice
 * digest search and single invoice data query. Each request root carries the same header, user and
 * software blocks. Each response root has header, result and software blocks plus its own payload.
 * Attributes fix the element names and namespaces, so property names can change without changing
 * the XML. The computed amount properties are marked XmlIgnore, so they are worked out on read and
 * never written.
 */
using System.Xml.Serialization;

namespace NortaLio.Models;

/// <summary>
/// The header and user children go in a different namespace from the software and taxNumber
/// elements.
/// </summary>
[XmlRoot("QueryTaxpayerRequest", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
public class QueryTaxpayerRequest
{
    [XmlElement("header", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public RequestHeader Header { get; set; }

    [XmlElement("user", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public UserHeaderType User { get; set; }

    [XmlElement("software", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public SoftwareType Software { get; set; }

    /// <summary>
    /// The tax number is written as plain text, with no format or length check here.
    /// </summary>
    [XmlElement("taxNumber", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string TaxNumber { get; set; } = string.Empty;
}

[XmlRoot("QueryTaxpayerResponse", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
public class QueryTaxpayerResponse
{
    [XmlElement("header", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public ResponseHeader Header { get; set; }

    [XmlElement("result", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public BasicResultType Result { get; set; }

    [XmlElement("software", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public SoftwareType Software { get; set; }

    [XmlElement("infoDate", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string InfoDate { get; set; }

    /// <summary>
    /// A missing taxpayerValidity element leaves this false, which cannot be told apart from an
    /// explicit false.
    /// </summary>
    [XmlElement("taxpayerValidity", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public bool TaxpayerValidity { get; set; }

    /// <summary>
    /// Stays null when the response has no taxpayerData element, so readers must check for null
    /// before using it.
    /// </summary>
    [XmlElement("taxpayerData", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public TaxpayerDataType TaxpayerData { get; set; }
}

/// <summary>
/// All four fields are strings, so the caller must format the timestamp and version values before
/// serialization.
/// </summary>
public class RequestHeader
{
    [XmlElement("requestId", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public string RequestId { get; set; } = string.Empty;

    [XmlElement("timestamp", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public string Timestamp { get; set; } = string.Empty;

    [XmlElement("requestVersion", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public string RequestVersion { get; set; } = string.Empty;

    [XmlElement("headerVersion", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public string HeaderVersion { get; set; } = string.Empty;
}

/// <summary>
/// Has the same fields as RequestHeader, but its elements declare no explicit namespace.
/// </summary>
public class ResponseHeader
{
    [XmlElement("requestId")]
    public string RequestId { get; set; } = string.Empty;

    [XmlElement("timestamp")]
    public string Timestamp { get; set; } = string.Empty;

    [XmlElement("requestVersion")]
    public string RequestVersion { get; set; } = string.Empty;

    [XmlElement("headerVersion")]
    public string HeaderVersion { get; set; } = string.Empty;
}

/// <summary>
/// The Order values make the serializer write login, passwordHash, taxNumber and requestSignature
/// in that order, whatever the declaration order. Once one member has Order, every serialized
/// member of the type needs one, so any new field must get an Order too.
/// </summary>
public class UserHeaderType
{
    [XmlElement("passwordHash", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common", Order = 2)]
    public PasswordHashType PasswordHash { get; set; }

    [XmlElement("requestSignature", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common", Order = 4)]
    public RequestSignatureType RequestSignature { get; set; }

    [XmlElement("login", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common", Order = 1)]
    public string Login { get; set; } = string.Empty;

    [XmlElement("taxNumber", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common", Order = 3)]
    public string TaxNumber { get; set; } = string.Empty;
}

/// <summary>
/// Serializes as one element whose text is Value and whose cryptoType attribute comes from
/// CryptoType.
/// </summary>
public class PasswordHashType
{
    [XmlAttribute("cryptoType")]
    public string CryptoType { get; set; } = string.Empty;

    [XmlText]
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// Has the same attribute-plus-text shape as PasswordHashType, kept as a separate type for the
/// signature element.
/// </summary>
public class RequestSignatureType
{
    [XmlAttribute("cryptoType")]
    public string CryptoType { get; set; } = string.Empty;

    [XmlText]
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// All eight fields default to empty strings, so fields the caller never sets are still written as
/// empty elements rather than left out.
/// </summary>
public class SoftwareType
{
    [XmlElement("softwareId", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareId { get; set; } = string.Empty;

    [XmlElement("softwareName", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareName { get; set; } = string.Empty;

    [XmlElement("softwareOperation", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareOperation { get; set; } = string.Empty;

    [XmlElement("softwareMainVersion", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareMainVersion { get; set; } = string.Empty;

    [XmlElement("softwareDevName", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareDevName { get; set; } = string.Empty;

    [XmlElement("softwareDevContact", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareDevContact { get; set; } = string.Empty;

    [XmlElement("softwareDevCountryCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareDevCountryCode { get; set; } = string.Empty;

    [XmlElement("softwareDevTaxNumber", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string SoftwareDevTaxNumber { get; set; } = string.Empty;
}

/// <summary>
/// ErrorCode and Message have no default and are null when the response omits them. FuncCode falls
/// back to an empty string.
/// </summary>
public class BasicResultType
{
    [XmlElement("errorCode")]
    public string ErrorCode { get; set; }

    [XmlElement("message")]
    public string Message { get; set; }

    [XmlElement("funcCode")]
    public string FuncCode { get; set; } = string.Empty;
}

/// <summary>
/// The nested detail and address-list objects stay null when their elements are absent.
/// </summary>
public class TaxpayerDataType
{
    [XmlElement("taxNumberDetail")]
    public TaxNumberDetailType TaxNumberDetail { get; set; }

    [XmlElement("taxpayerName")]
    public string TaxpayerName { get; set; } = string.Empty;

    [XmlElement("taxpayerShortName")]
    public string TaxpayerShortName { get; set; } = string.Empty;

    [XmlElement("vatCode")]
    public string VatCode { get; set; } = string.Empty;

    [XmlElement("incorporation")]
    public string Incorporation { get; set; } = string.Empty;

    [XmlElement("taxpayerAddressList")]
    public TaxpayerAddressListType TaxpayerAddressList { get; set; }

    [XmlElement("vatGroupMembership")]
    public string VatGroupMembership { get; set; } = string.Empty;
}

public class TaxNumberDetailType
{
    [XmlElement("taxpayerId", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
    public string TaxpayerId { get; set; } = string.Empty;

    [XmlElement("vatCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
    public string VatCode { get; set; } = string.Empty;

    [XmlElement("countyCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
    public string CountyCode { get; set; } = string.Empty;
}

/// <summary>
/// XmlElement on a list flattens it: each taxpayerAddressItem sits directly inside
/// taxpayerAddressList with no extra wrapper element. An empty list writes no items.
/// </summary>
public class TaxpayerAddressListType
{
    [XmlElement("taxpayerAddressItem")]
    public List<TaxpayerAddressItemType> TaxpayerAddressItems { get; set; } = new();
}

public class TaxpayerAddressItemType
{
    [XmlElement("taxpayerAddress")]
    public AddressType TaxpayerAddress { get; set; }

    [XmlElement("taxpayerAddressType")]
    public string TaxpayerAddressType { get; set; } = string.Empty;
}

/// <summary>
/// Every address field is a string, and any element the response leaves out stays empty.
/// </summary>
public class AddressType
{
    [XmlElement("countryCode", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
    public string CountryCode { get; set; } = string.Empty;

    [XmlElement("region", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
    public string Region { get; set; } = string.Empty;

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

    [XmlElement("lotNumber", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/base")]
    public string LotNumber { get; set; } = string.Empty;
}

/// <summary>
/// Page is an int with no Specified companion, so it is always written, as 0 if the caller leaves
/// it unset.
/// </summary>
[XmlRoot("QueryInvoiceDigestRequest", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
public class QueryInvoiceDigestRequest
{
    [XmlElement("header", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public RequestHeader Header { get; set; }

    [XmlElement("user", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public UserHeaderType User { get; set; }

    [XmlElement("software", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public SoftwareType Software { get; set; }

    [XmlElement("page", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public int Page { get; set; }

    [XmlElement("invoiceDirection", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public string InvoiceDirection { get; set; } = string.Empty;

    /// <summary>
    /// A null InvoiceQueryParams is left out of the output entirely.
    /// </summary>
    [XmlElement("invoiceQueryParams", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public InvoiceQueryParamsType InvoiceQueryParams { get; set; }
}

[XmlRoot("QueryInvoiceDigestResponse", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
public class QueryInvoiceDigestResponse
{
    [XmlElement("header", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public ResponseHeader Header { get; set; }

    [XmlElement("result", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public BasicResultType Result { get; set; }

    [XmlElement("software", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public SoftwareType Software { get; set; }

    [XmlElement("invoiceDigestResult", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public InvoiceDigestResultType InvoiceDigestResult { get; set; }
}

public class InvoiceQueryParamsType
{
    [XmlElement("mandatoryQueryParams")]
    public MandatoryQueryParamsType MandatoryQueryParams { get; set; }
}

/// <summary>
/// Both date ranges are reference types, so whichever one is left null is omitted from the XML, and
/// setting both writes both.
/// </summary>
public class MandatoryQueryParamsType
{
    [XmlElement("invoiceIssueDate")]
    public DateIntervalParamType InvoiceIssueDate { get; set; }
    
    [XmlElement("insDate")]
    public DateTimeIntervalParamType InsDate { get; set; }
}

/// <summary>
/// The bounds are kept as strings, so the caller decides their text format.
/// </summary>
public class DateIntervalParamType
{
    [XmlElement("dateFrom")]
    public string DateFrom { get; set; } = string.Empty;

    [XmlElement("dateTo")]
    public string DateTo { get; set; } = string.Empty;
}

public class DateTimeIntervalParamType
{
    [XmlElement("dateTimeFrom")]
    public string DateTimeFrom { get; set; } = string.Empty;
    
    [XmlElement("dateTimeTo")]
    public string DateTimeTo { get; set; } = string.Empty;
}

/// <summary>
/// The paging values are read as received and default to 0 when missing. Repeated invoiceDigest
/// elements are collected into the flattened list.
/// </summary>
public class InvoiceDigestResultType
{
    [XmlElement("currentPage")]
    public int CurrentPage { get; set; }

    [XmlElement("availablePage")]
    public int AvailablePage { get; set; }

    [XmlElement("invoiceDigest")]
    public List<InvoiceDigestType> InvoiceDigests { get; set; } = new();
}

/// <summary>
/// Optional numeric and boolean fields are nullable, so an absent element reads as null. The four
/// amount decimals read as 0 when their elements are absent.
/// </summary>
public class InvoiceDigestType
{
    [XmlElement("invoiceNumber")]
    public string InvoiceNumber { get; set; } = string.Empty;

    [XmlElement("invoiceOperation")]
    public string InvoiceOperation { get; set; } = string.Empty;

    [XmlElement("invoiceCategory")]
    public string InvoiceCategory { get; set; } = string.Empty;

    [XmlElement("invoiceIssueDate")]
    public string InvoiceIssueDate { get; set; } = string.Empty;

    [XmlElement("supplierTaxNumber")]
    public string SupplierTaxNumber { get; set; } = string.Empty;

    [XmlElement("supplierName")]
    public string SupplierName { get; set; } = string.Empty;

    [XmlElement("batchIndex")]
    public int? BatchIndex { get; set; }

    [XmlElement("supplierGroupMemberTaxNumber")]
    public string SupplierGroupMemberTaxNumber { get; set; }

    [XmlElement("customerTaxNumber")]
    public string CustomerTaxNumber { get; set; }

    [XmlElement("customerGroupMemberTaxNumber")]
    public string CustomerGroupMemberTaxNumber { get; set; }

    [XmlElement("customerName")]
    public string CustomerName { get; set; }

    [XmlElement("paymentMethod")]
    public string PaymentMethod { get; set; }

    [XmlElement("paymentDate")]
    public string PaymentDate { get; set; }

    [XmlElement("invoiceAppearance")]
    public string InvoiceAppearance { get; set; }

    [XmlElement("source")]
    public string Source { get; set; }

    [XmlElement("invoiceDeliveryDate")]
    public string InvoiceDeliveryDate { get; set; }

    [XmlElement("currency")]
    public string Currency { get; set; }

    [XmlElement("invoiceNetAmount")]
    public decimal InvoiceNetAmount { get; set; }

    [XmlElement("invoiceNetAmountHUF")]
    public decimal InvoiceNetAmountHUF { get; set; }

    [XmlElement("invoiceVatAmount")]
    public decimal InvoiceVatAmount { get; set; }

    [XmlElement("invoiceVatAmountHUF")]
    public decimal InvoiceVatAmountHUF { get; set; }

    /// <summary>
    /// Gross values are net plus VAT, once in HUF and once in the invoice currency. They are worked
    /// out on each read and kept out of serialization.
    /// </summary>
    [XmlIgnore]
    public decimal InvoiceGrossAmountHUF =>
        InvoiceNetAmountHUF + InvoiceVatAmountHUF;

    [XmlIgnore]
    public decimal InvoiceGrossAmount =>
        InvoiceNetAmount + InvoiceVatAmount;

    /// <summary>
    /// The rate comes from the two net amounts: for example, a net of 100 and a net HUF of 39000
    /// give 390. A zero net amount returns 0 instead of throwing on division by zero.
    /// </summary>
    [XmlIgnore]
    public decimal ExchangeRate =>
        InvoiceNetAmount != 0
            ? InvoiceNetAmountHUF / InvoiceNetAmount
            : 0m;

    [XmlElement("index")]
    public int? Index { get; set; }

    [XmlElement("originalInvoiceNumber")]
    public string OriginalInvoiceNumber { get; set; }

    [XmlElement("modificationIndex")]
    public int? ModificationIndex { get; set; }

    [XmlElement("completenessIndicator")]
    public bool? CompletenessIndicator { get; set; }

    [XmlElement("transactionId")]
    public string TransactionId { get; set; } = string.Empty;

    [XmlElement("insDate")]
    public string InsDate { get; set; } = string.Empty;
}

/// <summary>
/// The invoice to fetch is chosen through InvoiceNumberQuery.
/// </summary>
[XmlRoot("QueryInvoiceDataRequest", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
public class QueryInvoiceDataRequest
{
    [XmlElement("header", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public RequestHeader Header { get; set; }

    [XmlElement("user", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public UserHeaderType User { get; set; }

    [XmlElement("software", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public SoftwareType Software { get; set; }

    [XmlElement("invoiceNumberQuery", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public InvoiceNumberQueryType InvoiceNumberQuery { get; set; }
}

[XmlRoot("QueryInvoiceDataResponse", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
public class QueryInvoiceDataResponse
{
    [XmlElement("header", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public ResponseHeader Header { get; set; }

    [XmlElement("result", Namespace = "http://schemas.nav.gov.hu/NTCA/1.0/common")]
    public BasicResultType Result { get; set; }

    [XmlElement("software", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public SoftwareType Software { get; set; }

    [XmlElement("invoiceDataResult", Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api")]
    public InvoiceDataResultType InvoiceDataResult { get; set; }
}

/// <summary>
/// Order sets the element sequence to invoiceNumber, invoiceDirection, batchIndex,
/// supplierTaxNumber. The two XmlIgnore flags follow the serializer's NameSpecified convention.
/// batchIndex and supplierTaxNumber are written only when their flag is true, and both flags start
/// false, so a caller must set them to send these elements.
/// </summary>
public class InvoiceNumberQueryType
{
    [XmlElement("batchIndex", Order = 3)]
    public int BatchIndex{ get; set; }

    [XmlIgnore]
    public bool BatchIndexSpecified { get; set; }

    [XmlIgnore]
    public bool SupplierTaxNumberSpecified { get; set; }

    [XmlElement("invoiceNumber", Order = 1)]
    public string InvoiceNumber { get; set; } = string.Empty;

    [XmlElement("invoiceDirection", Order = 2)]
    public string InvoiceDirection { get; set; } = string.Empty;

    [XmlElement("supplierTaxNumber", Order = 4)]
    public string SupplierTaxNumber { get; set; } = string.Empty;
}

/// <summary>
/// InvoiceDataContent holds the invoiceData element's text exactly as received.
/// CompressedContentIndicator is read alongside it to tell whether that content is compressed.
/// </summary>
public class InvoiceDataResultType
{
    [XmlElement("auditData")]
    public AuditDataType AuditData { get; set; }

    [XmlElement("compressedContentIndicator")]
    public bool CompressedContentIndicator { get; set; }

    [XmlElement("invoiceData")]
    public string InvoiceDataContent { get; set; } = string.Empty;
}

/// <summary>
/// Index defaults to 0 and the string fields to empty when the response omits their elements.
/// </summary>
public class AuditDataType
{
    [XmlElement("index")]
    public int Index { get; set; }

    [XmlElement("insdate")]
    public string InsDate { get; set; } = string.Empty;

    [XmlElement("insCusUser")]
    public string InsCusUser { get; set; } = string.Empty;

    [XmlElement("source")]
    public string Source { get; set; } = string.Empty;

    [XmlElement("transactionId")]
    public string TransactionId { get; set; } = string.Empty;

    [XmlElement("originalRequestVersion")]
    public string OriginalRequestVersion { get; set; } = string.Empty;
}
