using System.Collections.Generic;

namespace NortaLio.Models
{
    /// <summary>
    /// Represents a category group holding an icon and a list of changelog entries.
    /// </summary>
    public sealed class ChangelogCategoryGroup
    {
        /// <summary>
        /// Category defaults to empty and Icon to a memo glyph, so a group rendered without
        /// assignments still shows an icon.
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public string Icon { get; set; } = "📝";
        public List<ChangelogEntry> Entries { get; set; } = new();
    }
}
