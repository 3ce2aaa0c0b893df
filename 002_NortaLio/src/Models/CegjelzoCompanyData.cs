using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Represents a company's master data retrieved from cegjelzo.hu.
    /// </summary>
    public class CegjelzoCompanyData
    {
        /// <summary>
        /// Cache record per company. FullJsonData holds the raw payload and defaults to empty, not
        /// null; FinancialsJsonData stays null until financials are stored; LastFetchedAt can drive
        /// refresh.
        /// </summary>
        public long Id { get; set; }
        public string TaxNumber { get; set; } = string.Empty;
        public string LongName { get; set; }
        public string ShortName { get; set; }
        public string CompanyRegistrationNumber { get; set; }
        public string FullJsonData { get; set; } = string.Empty;
        public DateTime LastFetchedAt { get; set; }
        public string? FinancialsJsonData { get; set; }

        /// <summary>
        /// Metadata: when the record was first cached.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
