using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Data Transfer Object mapping the result of the cutoff risk AI query.
    /// Represents a single suspicious accounting entry near a period cutoff date.
    /// </summary>
    public class CutoffRiskRow
    {
        /// <summary>
        /// Voucher document number formatted as Izonosito-Bizszam.
        /// </summary>
        public string Bizszam { get; set; } = string.Empty;

        /// <summary>
        /// Days between the actual document date and the period cutoff date.
        /// </summary>
        public int FordulonapTavolsagNap { get; set; }

        /// <summary>
        /// Net voucher transaction amount.
        /// </summary>
        public decimal Osszeg { get; set; }

        /// <summary>
        /// Pre-formatted amount string with thousands separator (e.g. "1 500 000").
        /// </summary>
        public string OsszegFormatted => Osszeg.ToString("N0");

        /// <summary>
        /// Accounting journal name.
        /// </summary>
        public string NaploNev { get; set; } = string.Empty;

        /// <summary>
        /// Actual document transaction date formatted as YYYY.MM.DD.
        /// </summary>
        public string TeljdatumFormatted { get; set; } = string.Empty;

        /// <summary>
        /// System-registration date formatted as YYYY.MM.DD.
        /// </summary>
        public string RogzitveFormatted { get; set; } = string.Empty;

        /// <summary>
        /// Transaction wording description.
        /// </summary>
        public string Szoveg { get; set; } = string.Empty;

        /// <summary>
        /// Debit account number.
        /// </summary>
        public string Tszamla { get; set; } = string.Empty;

        /// <summary>
        /// Credit account number.
        /// </summary>
        public string Kszamla { get; set; } = string.Empty;

        /// <summary>
        /// Partner business name.
        /// </summary>
        public string PartnerNev { get; set; } = string.Empty;

        /// <summary>
        /// Partner numeric code.
        /// </summary>
        public string PartnerKod { get; set; } = string.Empty;

        /// <summary>
        /// Classified risk type: 'Bezárt hónap visszadátumozása' or 'Utólagos könyvelés'.
        /// </summary>
        public string KockazatTipus { get; set; } = string.Empty;
    }
}
