using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Data Transfer Object mapping the result of the customer/supplier pulse AI query.
    /// Represents a single unsettled or active account holding for either a customer or a supplier.
    /// </summary>
    public class CustomerSupplierTurnoverRow
    {
        /// <summary>
        /// Account number.
        /// </summary>
        public string Szamlaszam { get; set; } = string.Empty;

        /// <summary>
        /// Account name / wording.
        /// </summary>
        public string Megnevezes { get; set; } = string.Empty;

        /// <summary>
        /// Customer partner code (if applicable).
        /// </summary>
        public string PartnerKod { get; set; } = string.Empty;

        /// <summary>
        /// Customer partner name (if applicable).
        /// </summary>
        public string PartnerNev { get; set; } = string.Empty;

        /// <summary>
        /// Total debit turnover turnover within the selected date range.
        /// </summary>
        public decimal TartozikForgalom { get; set; }

        /// <summary>
        /// Total credit turnover within the selected date range.
        /// </summary>
        public decimal KovetelForgalom { get; set; }

        /// <summary>
        /// Total debit balance at the current period close.
        /// </summary>
        public decimal TartozikEgyenleg { get; set; }

        /// <summary>
        /// Total credit balance at the current period close.
        /// </summary>
        public decimal KovetelEgyenleg { get; set; }
    }
}
