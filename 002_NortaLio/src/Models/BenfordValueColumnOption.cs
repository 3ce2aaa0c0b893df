/*
 * Immutable pair of a column name and its display label, both fixed by the constructor.
 */
namespace NortaLio.Models;

public sealed class BenfordValueColumnOption
{
    public BenfordValueColumnOption(string columnName, string displayName)
    {
        ColumnName = columnName;
        DisplayName = displayName;
    }

    public string ColumnName { get; }
    public string DisplayName { get; }
}
