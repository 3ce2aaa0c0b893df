using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    /// <summary>
    /// Describes whether a changelog entry affects end users, developers, or both.
    /// </summary>
    public sealed class ChangelogImpact
    {
        /// <summary>
        /// The two flags are independent; both false deserializes when the JSON omits them, since
        /// bool defaults to false.
        /// </summary>
        [JsonPropertyName("userVisible")]
        public bool UserVisible { get; set; }

        [JsonPropertyName("developerVisible")]
        public bool DeveloperVisible { get; set; }
    }
}
