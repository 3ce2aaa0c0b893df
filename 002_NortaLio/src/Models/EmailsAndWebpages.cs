/*
 * Contact entry read from JSON holding email, delivery email and webpage strings plus an optional
 * list of comments.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class EmailsAndWebpages
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        /// <summary>
        /// Nullable and without an initializer, so an absent key leaves it null rather than an
        /// empty list.
        /// </summary>
        [JsonPropertyName("comments")]
        public List<string>? Comments { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("delivery_email")]
        public string? DeliveryEmail { get; set; }

        [JsonPropertyName("webpage")]
        public string? Webpage { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
