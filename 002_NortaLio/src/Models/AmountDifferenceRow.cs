/*
 * Holds one invoice compared across a Nav side and an Audit side as init-only values, and derives
 * differences, flags and display text from them when read. The gross and net differences are Nav
 * minus Audit and stay null when either side is missing. The Status code drives the boolean flags
 * and StatusLabel, and any unlisted code is shown as it stands. The reversal summaries build on
 * FormatAmount, so missing split amounts show as a dash rather than zero.
 */
namespace NortaLio.Models
{
    public class AmountDifferenceRow
    {
        public string Status { get; init; } = string.Empty;
        public string InvoiceNumber { get; init; } = string.Empty;
        public decimal? NavGross { get; init; }
        public decimal? AuditGross { get; init; }
        /// <summary>
        /// Both sides must be present, so a missing amount is never treated as zero; for example,
        /// Nav 1000.00 and Audit 990.50 give 9.50, while Nav 1000.00 with a null Audit gives null.
        /// </summary>
        public decimal? DiffGross => NavGross is not null && AuditGross is not null
            ? NavGross - AuditGross
            : null;
        public decimal? NavNet { get; init; }
        public decimal? AuditNet { get; init; }
        public decimal? DiffNet => NavNet is not null && AuditNet is not null ? NavNet - AuditNet : null;
        public decimal? NavPositiveGross { get; init; }
        public decimal? AuditPositiveGross { get; init; }
        public decimal? NavNegativeGross { get; init; }
        public decimal? AuditNegativeGross { get; init; }
        public decimal? PositiveNetDifference { get; init; }
        public decimal? NegativeNetDifference { get; init; }
        public string PartnerName { get; init; } = string.Empty;
        public string PartnerTaxNumber { get; init; } = string.Empty;
        public string NavDocumentNumbers { get; init; } = string.Empty;
        public string AuditDocumentNumbers { get; init; } = string.Empty;
        /// <summary>
        /// Only these two codes count as a difference; the match codes and every coverage code give
        /// false here.
        /// </summary>
        public bool IsDifference => Status == "OSSZEG_ELTERES"
            || Status == "SZTORNO_OSSZEG_ELTERES";
        public bool IsFullMatch => Status == "NETTO_BRUTTO_EGYEZIK";
        public bool IsGrossOnlyMatch => Status == "BRUTTO_EGYEZIK";
        public bool PartnerNotVerified { get; init; }
        /// <summary>
        /// Only the Nav split amounts decide this, so a row with audit-side splits alone has
        /// HasReversal false and still shows the split details if it is displayed.
        /// </summary>
        public bool HasReversal => NavPositiveGross is not null || NavNegativeGross is not null;

        public string StatusLabel
        {
            get
            {
                // Each listed code returns its own label; an empty or unknown Status falls out of
                // the switch to the raw return below.
                switch (Status)
                {
                    case "OSSZEG_ELTERES":
                        return "Összegeltérés";
                    case "SZTORNO_OSSZEG_ELTERES":
                        return "Sztornóösszeg-eltérés";
                    case "NETTO_BRUTTO_EGYEZIK":
                        return "Nettó és bruttó egyezik";
                    case "BRUTTO_EGYEZIK":
                        return "Bruttó egyezik";
                    case "BRUTTO_NEM_ELLENORIZHETO":
                        return "Bruttó nem ellenőrizhető";
                    case "CSAK_NAV":
                        return "A kiválasztott naplókban nincs könyvelési pár";
                    case "CSAK_KONYVELES":
                        return "Nincs NAV-pár";
                    case "KONYVELES_IDOSZAKON_BELUL":
                        return "A NAV-okirat időszakon kívüli";
                    case "NAV_SZTORNO_NULLA":
                        return "Nullára zárt NAV-sztornó könyvelési pár nélkül";
                    case "NAV_HIVATKOZAS_ELLENORIZENDO":
                        return "A NAV-hivatkozás ellenőrizendő";
                    case "NINCS_KONYVELESI_SZAMLASZAM":
                        return "Hiányzik a könyvelési számlaszám";
                    case "NINCS_BELFOLDI_ADOSZAM":
                        return "Hiányzik a belföldi adószám";
                    case "TOBB_KONYVELESI_KULCS":
                        return "Több könyvelési számlaszám vagy adószám";
                    case "PAROSITAS_ELLENORIZENDO":
                        return "A párosítás ellenőrizendő";
                }

                // Unlisted codes display as the code string itself, so a new status code still
                // renders without a label change.
                return Status;
            }
        }

        public string ReversalGrossDetails =>
            $"Sztornó bruttó (Ft) · Pozitív: NAV {FormatAmount(NavPositiveGross)} / könyvelés {FormatAmount(AuditPositiveGross)} " +
            $"· Negatív: NAV {FormatAmount(NavNegativeGross)} / könyvelés {FormatAmount(AuditNegativeGross)}";

        public string ReversalNetDetails =>
            $"Sztornó nettó eltérés (Ft) · Pozitív oldal: {FormatAmount(PositiveNetDifference)} · Negatív oldal: {FormatAmount(NegativeNetDifference)}";

        /// <summary>
        /// N2 uses the current culture's separators; for example, 1234.5 becomes "1,234.50" under
        /// en-US, and null becomes an em dash.
        /// </summary>
        private static string FormatAmount(decimal? value) => value?.ToString("N2") ?? "—";
    }
}
