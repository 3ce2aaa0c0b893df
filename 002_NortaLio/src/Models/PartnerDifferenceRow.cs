/*
 * Describes one Nav invoice checked against its booked partner data, holding the tax numbers from
 * both sides, pairing facts and a PartnerStatus code set at creation. The flags test PartnerStatus
 * against fixed codes, and HasCoverageIssue covers every code that is neither a difference nor a
 * match. The nullable pairing-evidence booleans are merged into one readable line, and the two
 * label properties map codes to text with a raw fallback.
 */
using System;
using System.Collections.Generic;

namespace NortaLio.Models;

public class PartnerDifferenceRow
{
    public long NavId { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public string OriginalInvoiceNumber { get; init; } = string.Empty;
    public string InvoiceOperation { get; init; } = string.Empty;
    public string NavPartnerName { get; init; } = string.Empty;
    public string NavTaxNumber { get; init; } = string.Empty;
    public string NavMemberTaxNumber { get; init; } = string.Empty;
    public DateTime? NavIssueDate { get; init; }
    public DateTime? NavDeliveryDate { get; init; }
    public string AuditVoucherNumber { get; init; } = string.Empty;
    public string AuditJournal { get; init; } = string.Empty;
    public string AuditPartnerCode { get; init; } = string.Empty;
    public string AuditPartnerName { get; init; } = string.Empty;
    public string AuditTaxNumber { get; init; } = string.Empty;
    public string AuditEuTaxNumber { get; init; } = string.Empty;
    public string AuditTaxKey { get; init; } = string.Empty;
    public decimal? GrossAmountHuf { get; init; }

    public decimal? AuditGross { get; init; }
    public DateTime? AuditBookingDate { get; init; }
    public DateTime? AuditDeliveryDate { get; init; }
    public string PartnerStatus { get; init; } = string.Empty;
    public string ImportRecordIds { get; init; } = string.Empty;
    public bool IsDifference => PartnerStatus is "ADOSZAM_ELTERES";
    public bool IsGroupMemberMatch => PartnerStatus is "CSOPORTTAG_EGYEZIK";
    /// <summary>
    /// The group-member code counts as a match too, so every row with IsGroupMemberMatch also has
    /// IsMatch.
    /// </summary>
    public bool IsMatch => PartnerStatus is "EGYEZIK"
        or "CSOPORTTAG_EGYEZIK";
    /// <summary>
    /// An empty or unknown PartnerStatus makes this true, because it fails both tests.
    /// </summary>
    public bool HasCoverageIssue => !IsDifference && !IsMatch;
    public long? ImportRecordCount { get; init; }

    public long? ActivePartnerCount { get; init; }
    public long? ReversedLineCount { get; init; }
    /// <summary>
    /// A null or zero count gives false; only a positive count marks a reversal.
    /// </summary>
    public bool HasReversal => ReversedLineCount is > 0;

    public bool? DirectInvoiceKey { get; init; }

    public bool? AmountMatches { get; init; }

    public bool? DeliveryMatches { get; init; }

    public bool? IssueMatchesBooking { get; init; }
    public bool? OwnVoucherNumberMatches { get; init; }

    public string PairingEvidenceLabel
    {
        get
        {
            // Without a DirectInvoiceKey value the whole label is a dash, even when other evidence
            // flags are set.
            if (DirectInvoiceKey is null) return "—";
            // The key type is always the first entry, and the other flags are added in a fixed
            // order only when exactly true, so null and false are skipped alike; for example,
            // DirectInvoiceKey false with AmountMatches true gives "Eredeti számlára hivatkozás ·
            // Bruttó összeghatáron belül".
            var evidence = new List<string> { DirectInvoiceKey.Value ? "Teljes számlaszám" : "Eredeti számlára hivatkozás" };
            if (OwnVoucherNumberMatches == true) evidence.Add("Belső bizonylatszám");
            if (AmountMatches == true) evidence.Add("Bruttó összeghatáron belül");
            if (DeliveryMatches == true) evidence.Add("Azonos teljesítés");
            if (IssueMatchesBooking == true) evidence.Add("Azonos kiállítási és könyvelési dátum");
            return string.Join(" · ", evidence);
        }
    }

    /// <summary>
    /// Unlisted codes display as the raw PartnerStatus.
    /// </summary>
    public string PartnerStatusLabel => PartnerStatus switch
    {
        "ADOSZAM_ELTERES" => "Adószámeltérés",
        "EGYEZIK" => "Egyezik",
        "CSOPORTTAG_EGYEZIK" => "Csoporttagként egyezik",
        "NAV_AZONOSITO_ELLENORIZENDO" => "A NAV-azonosító ellenőrizendő",
        "NEM_EGYERTELMU_PAR" => "Bizonytalan párosítás",
        "NINCS_KONYVELESI_PAR" => "Nincs könyvelési pár",
        "GYENGE_PAROSITAS" => "Gyenge párosítási bizonyíték",
        "NINCS_AKTIV_PARTNER" => "Nincs aktív partner",
        "TOBB_AKTIV_PARTNER" => "Több aktív partner",
        "NAV_ADOSZAM_HIANYZIK" => "Hiányzik a NAV-adószám",
        "AUDIT_ADOSZAM_NEM_AZONOSITHATO" => "A könyvelt adószám nem azonosítható",
        _ => PartnerStatus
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
