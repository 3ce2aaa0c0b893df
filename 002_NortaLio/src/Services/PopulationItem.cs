namespace NortaLio.Services;

// Represents a single item in a population
public record PopulationItem(
    int? RowIndex,
    string GroupKey,
    decimal ItemValue,
    string? ReportingKey = null);
