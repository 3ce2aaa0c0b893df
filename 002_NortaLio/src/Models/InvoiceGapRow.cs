/*
 * Holds one row of an invoice serial-number gap report. RowKind decides which group of fields
 * applies to the row, and the computed properties use it to pick display columns and labels.
 * Counts that may be unset are nullable, and the two BigInteger counts can go past the long range.
 * Strings default to empty rather than null, so display code needs no null checks.
 */
using System.Numerics;
using System.Xml.Serialization;

namespace NortaLio.Models;

public class InvoiceGapRow
{
    public string RowKind { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string IssuerTaxNumber { get; set; } = string.Empty;

    public string Prefix { get; set; } = string.Empty;

    public string SerialFormat { get; set; } = string.Empty;

    public long? MinimumWidth { get; set; }

    public long? InvoiceCountInPeriod { get; set; }

    public long? SerialCountInPeriod { get; set; }

    public string PeriodFirstInvoice { get; set; } = string.Empty;

    public string PeriodLastInvoice { get; set; } = string.Empty;

    public long? OriginalCount { get; set; }

    public long? StornoCount { get; set; }

    public long? ModifyCount { get; set; }

    public long? GapRangeCount { get; set; }

    public BigInteger? MissingSerialCount { get; set; }

    public long? OutsidePeriodCount { get; set; }

    public long? UndatedCount { get; set; }

    public long? SpellingCollisions { get; set; }

    public long? RepeatedSerials { get; set; }

    public BigInteger? RangeSize { get; set; }

    public string RangeFirstInvoice { get; set; } = string.Empty;

    public string RangeLastInvoice { get; set; } = string.Empty;

    public string PreviousInvoice { get; set; } = string.Empty;

    public string NextInvoice { get; set; } = string.Empty;

    public DateTime? FirstObservedDate { get; set; }

    public DateTime? LastObservedDate { get; set; }

    public long? NavId { get; set; }

    public string ObservedInvoice { get; set; } = string.Empty;

    public DateTime? ObservedInvoiceDate { get; set; }

    /// <summary>
    /// The kind checks are exact, case-sensitive comparisons, so a RowKind matching none of them
    /// makes all three false.
    /// </summary>
    public bool IsGap => RowKind == "LYUK";

    public bool IsLoaded => RowKind == "BETOLTOTT";

    public bool IsCoverage => RowKind == "LEFEDETTSEG";

    /// <summary>
    /// A series coverage row differs from other coverage rows only in having InvoiceCountInPeriod
    /// set.
    /// </summary>
    public bool IsSeriesCoverage => IsCoverage && InvoiceCountInPeriod != null;

    /// <summary>
    /// Series coverage shows the period's first invoice and other coverage shows the observed
    /// invoice. Gap, loaded and unknown kinds show the range start. The IsCoverage test is
    /// redundant here, because IsSeriesCoverage already implies it.
    /// </summary>
    public string DisplayFirstInvoice =>
        IsCoverage && IsSeriesCoverage
            ? PeriodFirstInvoice
            : IsCoverage
                ? ObservedInvoice
                : RangeFirstInvoice;

    /// <summary>
    /// Any coverage row, series or not, shows the period's last invoice, and every other kind shows
    /// the range end.
    /// </summary>
    public string DisplayLastInvoice =>
        IsCoverage ? PeriodLastInvoice : RangeLastInvoice;

    /// <summary>
    /// Maps the known status codes to display text. An unrecognized code, including the empty
    /// default, is returned unchanged.
    /// </summary>
    public string StatusLabel =>
        Status switch
        {
            "SORSZAM_LYUK" => "Hiányzó sorszámtartomány",
            "SOROZAT_LEFEDETTSEG" => "Sorozatlefedettség",
            "EGYETLEN_SORSZAM" => "Egyetlen sorszám",
            "IDOSZAKON_KIVUL_BETOLTVE" =>
                "Betöltve, időszakon kívül",
            "ISMERETLEN_DATUMMAL_BETOLTVE" =>
                "Betöltve, dátum nélkül",
            "DUPLIKALT_NORMALIZALT_SORSZAM" =>
                "Azonos sorszám eltérő írásmóddal",
            "VEGYES_NULLAKITOLTES" => "Vegyes nullakitöltés",
            "ISMETELT_SZAMLASZAM" => "Ismételt számlaszám",
            "HIANYZO_DATUM" => "Hiányzó NAV-dátum",
            "HIANYZO_KIBOCSATO_ADOSZAM" => "Hiányzó kibocsátói adószám",
            "NEM_SZAMVEGU_SZAMLASZAM" =>
                "A számlaszám nem számjegyre végződik",
            "NEM_ABRAZOLHATO_SORSZAM" =>
                "A sorszám meghaladja a számítási tartományt",
            _ => Status
        };

    /// <summary>
    /// Follows the same pass-through rule as StatusLabel: unknown or empty format codes come back
    /// as they are.
    /// </summary>
    public string SerialFormatLabel =>
        SerialFormat switch
        {
            "TERMESZETES" => "Változó szélességű",
            "NULLAKITOLTES" => "Nullákkal kitöltött",
            "BIZONYTALAN" => "Bizonytalan",
            _ => SerialFormat
        };
}
