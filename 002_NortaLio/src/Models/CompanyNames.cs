/*
 * Name and representative records read from company JSON. Name and StartDate have explicit keys,
 * including start_date.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class LongName
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    public class ShortName
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    public class Representative
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
        /// <summary>
        /// Title, Type and Address have no key attribute, so whether they are read depends on the
        /// serializer options of the caller.
        /// </summary>
        public string? Title { get; set; }
        public string? Type { get; set; }
        [JsonPropertyName("start_date")]
        public string? StartDate { get; set; }
        public string? Address { get; set; }
    }
}
