/*
 * Holds one auditor record read from JSON, pairing responsible-person fields with the auditor's
 * own name, registration number, EU identifier and address; each property binds to a snake_case
 * key through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class Auditor
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        [JsonPropertyName("responsibles_name")]
        public string? ResponsiblesName { get; set; }

        [JsonPropertyName("responsibles_mother")]
        public string? ResponsiblesMother { get; set; }

        [JsonPropertyName("responsibles_address")]
        public string? ResponsiblesAddress { get; set; }

        /// <summary>
        /// Start and end dates stay as raw strings, so no date parsing or format check happens
        /// during deserialization.
        /// </summary>
        [JsonPropertyName("start_date")]
        public string? StartDate { get; set; }

        [JsonPropertyName("end_date")]
        public string? EndDate { get; set; }

        [JsonPropertyName("auditors_name")]
        public string? AuditorsName { get; set; }

        [JsonPropertyName("auditors_company_registration_number")]
        public string? AuditorsCompanyRegistrationNumber { get; set; }

        [JsonPropertyName("auditors_eu_id")]
        public string? AuditorsEuId { get; set; }

        [JsonPropertyName("auditors_address")]
        public string? AuditorsAddress { get; set; }

        /// <summary>
        /// The only non-nullable member; an absent key leaves it at 0.
        /// </summary>
        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
