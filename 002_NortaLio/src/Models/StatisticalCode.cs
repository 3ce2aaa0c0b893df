using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    /// <summary>
    /// Maps one registry statistical code entry; the code is kept as a string, and a missing
    /// sub_heading_number deserializes as 0.
    /// </summary>
    public class StatisticalCode
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        [JsonPropertyName("statistical_code")]
        public string? Code { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
