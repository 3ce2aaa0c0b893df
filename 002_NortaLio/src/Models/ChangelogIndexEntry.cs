/*
 * JSON shapes of the changelog: ChangelogIndexEntry is one release in the index, and
 * ChangelogEntry is one item in a release's own document. Each property is bound to an explicit
 * camelCase key, so the serializer's naming policy does not affect them.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    /// <summary>
    /// One release in changelog-index.json; File names its own document.
    /// </summary>
    public sealed class ChangelogIndexEntry
    {
        [JsonPropertyName("file")]
        public string File { get; set; } = string.Empty;
        [JsonPropertyName("title")]
        public string? Title { get; set; }
        [JsonPropertyName("version")]
        public string? Version { get; set; }
        [JsonPropertyName("summary")]
        public string? Summary { get; set; }
        [JsonPropertyName("releaseType")]
        public string? ReleaseType { get; set; }
        /// <summary>
        /// Kept as the raw string; nothing here parses the date.
        /// </summary>
        [JsonPropertyName("date")]
        public string? Date { get; set; }
    }

    public sealed class ChangelogEntry
    {
        [JsonPropertyName("category")]
        public string? Category { get; set; }
        [JsonPropertyName("title")]
        public string? Title { get; set; }
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        [JsonPropertyName("impact")]
        public ChangelogImpact? Impact { get; set; }
    }
}
