/*
 * Describes one saved query result with its SQL, source, size and value summary, and derives
 * display text, expiry state and a tag list from the stored fields.
 */
using System;

namespace NortaLio.Models
{
    public class SavedQueryResultInfo
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; } = string.Empty;
        public string QuerySql { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string? CreatedBy { get; set; }
        public DataSourceType DataSource { get; set; }
        public string? QueryConditions { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        public decimal? TotalValue { get; set; }
        public string? ValueColumnName { get; set; }
        public string? GroupByColumnName { get; set; }
        public string Tags { get; set; } = string.Empty;
        public bool IsFavorite { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public long? LinkedMusSampleId { get; set; }

        /// <summary>
        /// A null ExpiryDate never expires; otherwise the entry counts as expired once local time
        /// passes it.
        /// </summary>
        public bool IsExpired => ExpiryDate.HasValue && ExpiryDate.Value < DateTime.Now;

        public string CreatedAtFormatted => CreatedAt.ToString("yyyy. MM. dd. HH:mm");
        /// <summary>
        /// A null total shows "N/A"; 1500000 shows as "1,500,000 Ft" under an English culture.
        /// </summary>
        public string TotalValueFormatted => TotalValue.HasValue ? $"{TotalValue.Value:N0} Ft" : "N/A";

        /// <summary>
        /// Any source value not listed falls back to the unknown label.
        /// </summary>
        public string DataSourceDisplayName => DataSource switch
        {
            DataSourceType.AuditXML => "📒 AuditXML (Főkönyv)",
            DataSourceType.NAVHeader => "🧾 NAV Számlák (Fejléc)",
            DataSourceType.NAVFull => "📋 NAV Számlák (Tételes)",
            DataSourceType.ImportedTable => "📥 Importált Excel tábla",
            _ => "❓ Ismeretlen"
        };

        /// <summary>
        /// Tags are comma-separated; "a, b,,c" yields a, b and c, since entries are trimmed and
        /// empty ones dropped.
        /// </summary>
        public string[] TagList => string.IsNullOrWhiteSpace(Tags) ? Array.Empty<string>() : Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
