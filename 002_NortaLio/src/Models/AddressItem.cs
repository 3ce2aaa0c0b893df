/*
 * Maps one address record from snake_case JSON keys onto properties through System.Text.Json
 * attributes.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class AddressItem
    {
        [JsonPropertyName("address")]
        public string? Address { get; set; }

        /// <summary>
        /// Typed as int, so an absent address_zip deserializes to 0 rather than null.
        /// </summary>
        [JsonPropertyName("address_zip")]
        public int AddressZip { get; set; }

        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
