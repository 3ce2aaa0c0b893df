/*
 * Describes one invoice's currency comparison between a Nav side and an Audit side: dates, rates,
 * nominal and HUF gross amounts, and differences that are supplied when the row is created rather
 * than computed here. Status classifies the row. IsDifference, IsMatch and IsWithinRounding each
 * test fixed codes, and HasCoverageIssue is true for every other status. The label properties map
 * codes to display text and fall back to the raw code.
 */
using System;

namespace NortaLio.Models;

public class CurrencyDifferenceRow
{
    public long? NavId { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public string OriginalInvoiceNumber { get; init; } = string.Empty;
    public string InvoiceOperation { get; init; } = string.Empty;
    public string NavPartnerName { get; init; } = string.Empty;
    public string AuditPartnerName { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to the audit name only when the Nav name is exactly empty; a whitespace-only Nav
    /// name still wins.
    /// </summary>
    public string PartnerName => NavPartnerName.Length > 0 ? NavPartnerName : AuditPartnerName;
    public string NavPartnerTax { get; init; } = string.Empty;
    public string NavMemberTax { get; init; } = string.Empty;
    public string AuditPartnerTax { get; init; } = string.Empty;
    public string AuditVoucherNumber { get; init; } = string.Empty;
    public string AuditPuazo { get; init; } = string.Empty;
    public string AuditJournal { get; init; } = string.Empty;
    public string AuditRecordIds { get; init; } = string.Empty;
    public string MatchMethod { get; init; } = string.Empty;
    public string NavCurrency { get; init; } = string.Empty;
    public string AuditCurrency { get; init; } = string.Empty;
    public string AuditCurrencyCodes { get; init; } = string.Empty;
    /// <summary>
    /// The single audit currency is preferred, and the code list is shown only when AuditCurrency
    /// is an empty string.
    /// </summary>
    public string AuditCurrencyDisplay => AuditCurrency.Length > 0 ? AuditCurrency : AuditCurrencyCodes;
    public DateTime? NavIssueDate { get; init; }
    public DateTime? NavDeliveryDate { get; init; }
    public DateTime? AuditBookingDate { get; init; }
    public DateTime? AuditDeliveryDate { get; init; }
    public long? AuditRecordCount { get; init; }
    public long? AuditControlLines { get; init; }
    /// <summary>
    /// NavRate is decimal while the audit, rounded and difference rates are double, so any
    /// comparison between them needs an explicit conversion.
    /// </summary>
    public decimal? NavRate { get; init; }
    public double? AuditImpliedRate { get; init; }
    public double? NavRoundedRate { get; init; }
    public double? AuditRoundedRate { get; init; }
    public double? RawRateDifference { get; init; }
    public double? RoundedRateDifference { get; init; }
    public decimal? NavGrossNominal { get; init; }
    public decimal? AuditGrossNominal { get; init; }
    public decimal? NavGrossHuf { get; init; }
    public decimal? AuditGrossHuf { get; init; }
    public decimal? GrossNominalDifference { get; init; }
    public decimal? GrossHufDifference { get; init; }
    public decimal? HufResidual { get; init; }
    public decimal? HufOnlyVat { get; init; }
    public decimal? AuditPositiveHuf { get; init; }
    public decimal? AuditNegativeHuf { get; init; }
    public decimal? AuditPositiveNominal { get; init; }
    public decimal? AuditNegativeNominal { get; init; }
    public decimal? AuditRecordedRateMin { get; init; }
    public decimal? AuditRecordedRateMax { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool IsDifference => Status is "DEVIZANEM_ELTERES" or "ARFOLYAM_ELTERES";
    public bool IsMatch => Status == "ARFOLYAM_EGYEZIK";
    public bool IsWithinRounding => Status == "KEREKITESI_HATARON_BELUL";
    /// <summary>
    /// This is true for any status outside the three tested sets, including an empty or unknown
    /// code; for example, "CSAK_KONYVELES" gives true.
    /// </summary>
    public bool HasCoverageIssue => !IsDifference && !IsMatch && !IsWithinRounding;

    /// <summary>
    /// Unlisted codes, including an empty Status, fall through to the raw value.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "DEVIZANEM_ELTERES" => "Devizanemeltérés",
        "ARFOLYAM_ELTERES" => "Árfolyameltérés",
        "ARFOLYAM_EGYEZIK" => "Egyező árfolyam",
        "KEREKITESI_HATARON_BELUL" => "Kerekítési határon belül",
        "CSAK_KONYVELES" => "Csak könyvelés",
        "NINCS_KONYVELESI_PAR" => "Nincs könyvelési pár",
        "NEM_EGYERTELMU_KONYVELESI_PAR" => "Bizonytalan könyvelési pár",
        "NEM_EGYERTELMU_NAV_PAR" => "Bizonytalan NAV-pár",
        "NAV_AZONOSITO_ELLENORIZENDO" => "A NAV-azonosító ellenőrizendő",
        "VEGYES_KONYVELT_DEVIZA" => "Vegyes könyvelt devizanem",
        "HIANYZO_DEVIZANEM" => "Hiányzó devizanem",
        "HIANYZO_DEVIZAADAT" => "Hiányzó devizaadat",
        "NULLA_DEVIZAOSSZEG" => "Nulla devizaösszeg",
        "HIANYOS_KONYVELT_DEVIZAALAP" => "Hiányos könyvelt devizaalap",
        "ELOJEL_ELTERES" => "Eltérő előjel",
        _ => Status
    };

    /// <summary>
    /// An unknown or empty MatchMethod is shown as it stands.
    /// </summary>
    public string MatchMethodLabel => MatchMethod switch
    {
        "SAJAT_BIZONYLATSZAM" => "Saját bizonylatszám",
        "TELJES_PUAZO" => "Teljes külső számlaszám",
        "NORMALIZALT_TELJES_SZAMLASZAM" => "Egységesített teljes számlaszám",
        _ => MatchMethod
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
