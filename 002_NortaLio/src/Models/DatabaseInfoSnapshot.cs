/*
 * Defines init-only record types that together describe one report about a database. These are
 * metric tiles, label/value rows grouped by section, per-table statistics, import history and
 * subscription allocations. DatabaseInfoSnapshot is the root that collects them. Its values are
 * set only in an object initializer and are read afterwards. Each list starts empty, so a section
 * nobody filled enumerates as empty instead of throwing.
 */
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.Models;

/// <summary>
/// Every field is a string, so callers format numbers before storing them here. Unused fields stay
/// empty rather than null.
/// </summary>
public sealed class DatabaseInfoMetricItem
{
    public string Icon { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string SecondaryValue { get; init; } = string.Empty;
    public string Hint { get; init; } = string.Empty;
}

/// <summary>
/// One generic label/value row, reused by every key/value section of the snapshot.
/// </summary>
public sealed class DatabaseInfoKeyValueItem
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

/// <summary>
/// RowCount is a long, so row counts above int.MaxValue fit without overflow.
/// </summary>
public sealed class DatabaseInfoTableStatisticItem
{
    public string TableName { get; init; } = string.Empty;
    public string ObjectType { get; init; } = string.Empty;
    public int ColumnCount { get; init; }
    public long RowCount { get; init; }
}

public sealed class DatabaseInfoImportHistoryItem
{
    public string Status { get; init; } = string.Empty;
    public string SourceFile { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
    /// <summary>
    /// Both times are nullable, so an import that has not finished or has no recorded start can
    /// still be listed.
    /// </summary>
    public DateTime? StartedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
}

public sealed class DatabaseInfoSubscriptionAllocationItem
{
    public string Source { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public string BillingCycle { get; init; } = string.Empty;
    public string OrderNumber { get; init; } = string.Empty;
    /// <summary>
    /// Reset and expiry are kept as display strings, not dates.
    /// </summary>
    public string ResetAt { get; init; } = string.Empty;
    public string ExpiresAt { get; init; } = string.Empty;
    /// <summary>
    /// Null marks a quantity that is not known, which keeps it apart from a real zero.
    /// </summary>
    public long? Total { get; init; }
    public long? Used { get; init; }
    public long? Remaining { get; init; }
}

public sealed class DatabaseInfoSnapshot
{
    /// <summary>
    /// Records when the snapshot was built; nothing here refreshes it afterwards.
    /// </summary>
    public DateTime GeneratedAt { get; init; }
    public string DatabasePath { get; init; } = string.Empty;
    public List<DatabaseInfoMetricItem> Metrics { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> FileInfoItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> EnvironmentItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> DiagnosticsItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> OpenCompanyItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> DbInfoItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> AuditCompanyItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> XmlMetadataItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> ValidationItems { get; init; } = new();
    public List<DatabaseInfoKeyValueItem> LocalSubscriptionItems { get; init; } = new();
    public List<DatabaseInfoTableStatisticItem> TableStatistics { get; init; } = new();
    public List<DatabaseInfoImportHistoryItem> ImportHistory { get; init; } = new();
    public List<DatabaseInfoSubscriptionAllocationItem> SubscriptionAllocations { get; init; } = new();
}
