/*
 * Describes one bank account entry from JSON; the property name BankAccountNumber differs from its
 * bank_account key, so the attribute, not the property name, fixes the wire format.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class BankAccount
    {
        [JsonPropertyName("bank_account")]
        public string? BankAccountNumber { get; set; }

        /// <summary>
        /// The open date stays an unparsed string, like every field but SubHeadingNumber.
        /// </summary>
        [JsonPropertyName("bank_account_open_date")]
        public string? BankAccountOpenDate { get; set; }

        [JsonPropertyName("bank_address")]
        public string? BankAddress { get; set; }

        [JsonPropertyName("bank_name")]
        public string? BankName { get; set; }

        [JsonPropertyName("bank_registration_number")]
        public string? BankRegistrationNumber { get; set; }

        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
