/*
 * Company registration number entry from JSON, keeping both the formatted number and its raw form
 * alongside the court and the change and insertion strings.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class CompanyRegistrationNumber
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("company_registration_number")]
        public string? Number { get; set; }

        /// <summary>
        /// Number and NumberRaw map separate keys; neither is derived from the other here.
        /// </summary>
        [JsonPropertyName("company_registration_number_raw")]
        public string? NumberRaw { get; set; }

        [JsonPropertyName("court")]
        public string? Court { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
