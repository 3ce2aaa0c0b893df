/*
 * Tax number entry from JSON carrying the number, its raw form, an id, a social tax number and a
 * status with its date.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class TaxNumber
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        [JsonPropertyName("social_tax_number")]
        public string? SocialTaxNumber { get; set; }

        /// <summary>
        /// Sits among the strings but is still an int, so a missing key gives 0.
        /// </summary>
        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }

        [JsonPropertyName("tax_number")]
        public string? Number { get; set; }

        [JsonPropertyName("tax_number_id")]
        public string? TaxNumberId { get; set; }

        [JsonPropertyName("tax_number_raw")]
        public string? TaxNumberRaw { get; set; }

        /// <summary>
        /// Status and its date are free-form strings; no enumeration or date parsing applies.
        /// </summary>
        [JsonPropertyName("tax_number_status")]
        public string? TaxNumberStatus { get; set; }

        [JsonPropertyName("tax_number_status_date")]
        public string? TaxNumberStatusDate { get; set; }
    }
}
