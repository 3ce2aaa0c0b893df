/*
 * Top-level shape of the changelog index JSON, whose entries list is pre-initialized so a missing
 * entries key yields an empty list instead of null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    /// <summary>
    /// Represents the root object of the changelog-index.json file.
    /// </summary>
    public sealed class ChangelogIndexRoot
    {
        /// <summary>
        /// Falls back to 0 when the key is absent.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; }
        [JsonPropertyName("generatedOn")]
        public string? GeneratedOn { get; set; }
        [JsonPropertyName("basePath")]
        public string? BasePath { get; set; }
        [JsonPropertyName("entries")]
        public List<ChangelogIndexEntry> Entries { get; set; } = new();
    }
}
