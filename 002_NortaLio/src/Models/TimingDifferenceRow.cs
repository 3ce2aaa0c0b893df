/*
 * Compares one Nav invoice's dates with its booked counterpart through three separate codes:
 * PairingStatus, DeliveryStatus and VatStatus, all set at creation. The boolean flags test fixed
 * code values. HasCoverageIssue covers both unpaired rows and paired rows whose delivery or VAT
 * outcome falls outside the examined results. Each label property maps one code to text and
 * returns the raw code when it is unlisted.
 */
using System;

namespace NortaLio.Models;

public class TimingDifferenceRow
{
    public long NavId { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public string OriginalInvoiceNumber { get; init; } = string.Empty;
    public string InvoiceOperation { get; init; } = string.Empty;
    public DateTime? NavIssueDate { get; init; }
    public DateTime? NavDeliveryDate { get; init; }
    public string PartnerName { get; init; } = string.Empty;
    public string NavPartnerTaxNumber { get; init; } = string.Empty;
    public string AuditVoucherNumber { get; init; } = string.Empty;
    public string AuditJournal { get; init; } = string.Empty;
    public string AuditPartnerTaxNumber { get; init; } = string.Empty;
    public DateTime? AuditDeliveryDate { get; init; }
    public DateTime? AuditBookingDate { get; init; }
    public int? DaysDifference { get; init; }
    public DateTime? ReferenceVatMonth { get; init; }
    public DateTime? AuditVatPeriod { get; init; }
    public string PairingStatus { get; init; } = string.Empty;
    public string DeliveryStatus { get; init; } = string.Empty;
    public string VatStatus { get; init; } = string.Empty;
    public decimal? GrossAmountHuf { get; init; }
    public bool HasDeliveryDifference => DeliveryStatus == "TELJESITESI_ELTERES";
    public bool HasVatSignal => VatStatus == "AFAIDOSZAK_JELZES";
    public bool HasNoPair => PairingStatus == "NINCS_KONYVELESI_PAR";
    /// <summary>
    /// Both codes here are absent from IsPaired, so uncertain rows always count as a coverage
    /// issue.
    /// </summary>
    public bool HasUncertainPair => PairingStatus is "NEM_EGYERTELMU_PAR"
        or "NAV_AZONOSITO_ELLENORIZENDO";
    public bool IsPaired => PairingStatus is "PAR_SZAMLASZAM_ES_ADOSZAM"
        or "PAR_CSAK_SZAMLASZAMMAL" or "SZTORNO_PAR_EREDETI_SZAMLASZAMMAL"
        or "MODOSITO_PAR_EREDETI_SZAMLASZAMMAL";
    /// <summary>
    /// The chained "is not … and not" patterns bind tighter than ||, and the whole disjunction is
    /// gated by IsPaired; for example, a paired row with DeliveryStatus "TOLERANCIAN_BELUL" and
    /// VatStatus "NEM_VIZSGALHATO" is true through the VAT branch, while an unpaired row is always
    /// false here.
    /// </summary>
    public bool HasFieldCoverageIssue => IsPaired && (
        DeliveryStatus is not "EGYEZIK"
            and not "TOLERANCIAN_BELUL"
            and not "TELJESITESI_ELTERES"
        || VatStatus is not "EGYEZIK" and not "AFAIDOSZAK_JELZES");
    /// <summary>
    /// Any pairing code outside the four paired ones, including an empty or unknown code, makes
    /// this true regardless of the delivery and VAT codes.
    /// </summary>
    public bool HasCoverageIssue => !IsPaired || HasFieldCoverageIssue;
    public string PairingStatusLabel => PairingStatus switch
    {
        "NAV_AZONOSITO_ELLENORIZENDO" => "A NAV-azonosító ellenőrizendő",
        "NEM_EGYERTELMU_PAR" => "Bizonytalan párosítás",
        "NINCS_KONYVELESI_PAR" => "Nincs könyvelési pár",
        "SZTORNO_PAR_EREDETI_SZAMLASZAMMAL" => "Sztornópár az eredeti számlaszámmal",
        "MODOSITO_PAR_EREDETI_SZAMLASZAMMAL" => "Módosítópár az eredeti számlaszámmal",
        "PAR_CSAK_SZAMLASZAMMAL" => "Pár csak számlaszámmal",
        "PAR_SZAMLASZAM_ES_ADOSZAM" => "Pár számlaszámmal és adószámmal",
        _ => PairingStatus
    };
    /// <summary>
    /// Unlisted delivery codes, including an empty one, display raw.
    /// </summary>
    public string DeliveryStatusLabel => DeliveryStatus switch
    {
        "NEM_VIZSGALHATO" => "Nem vizsgálható", "NAV_TELJESITES_HIANYZIK" => "Hiányzik a NAV teljesítése",
        "AUDIT_TELJESITES_HIANYZIK" => "Hiányzik a könyvelt teljesítés",
        "TOBB_AUDIT_TELJESITES" => "Több könyvelt teljesítési dátum",
        "EGYEZIK" => "Egyezik", "TOLERANCIAN_BELUL" => "Tolerancián belül",
        "TELJESITESI_ELTERES" => "Teljesítési eltérés",
        _ => DeliveryStatus
    };
    /// <summary>
    /// Unlisted VAT codes display as the raw VatStatus.
    /// </summary>
    public string VatStatusLabel => VatStatus switch
    {
        "NEM_VIZSGALHATO" => "Nem vizsgálható", "REFERENCIAHONAP_HIANYZIK" => "Hiányzik a NAV referenciahónap",
        "AUDIT_AFAIDOSZAK_HIANYZIK" => "Hiányzik a könyvelt áfaidőszak",
        "TOBB_AUDIT_AFAIDOSZAK" => "Több könyvelt áfaidőszak", "EGYEZIK" => "Egyezik",
        "AFAIDOSZAK_JELZES" => "Áfaidőszak-jelzés",
        _ => VatStatus
    };
    /// <summary>
    /// Operation codes other than these three display unchanged.
    /// </summary>
    public string InvoiceOperationLabel => InvoiceOperation switch
    {
        "CREATE" => "Eredeti",
        "STORNO" => "Sztornó",
        "MODIFY" => "Módosítás",
        _ => InvoiceOperation
    };
}
