/*
 * Bundles an analysis result's handle, table, column descriptors, group sizes and coverage, and
 * serializes its metadata as JSON. Failures are reported with a message-only exception.
 */
using System.Data;
using System.Text.Json;

namespace NortaLio.Models;

internal sealed record LocalAnalysisResult(
    string Handle,
    DataTable Table,
    IReadOnlyList<LocalAnalysisColumn> Columns,
    IReadOnlyList<long> GroupSizes,
    string Description,
    bool IsTruncated,
    DataTable Coverage,
    bool CanAutomaticallyDisclose)
{
    /// <summary>
    /// Each column's type comes from the table column at the same index: string gives "text", any
    /// other type gives "number".
    /// </summary>
    public string ModelMetadata => JsonSerializer.Serialize(new
    {
        result = "ok",
        resultHandle = Handle,
        columns = Columns.Select((column, index) => new
        {
            key = column.Key,
            label = column.Label,
            type = Table.Columns[index].DataType == typeof(string) ? "text" : "number",
            isAggregate = column.IsAggregate
        })
    });
}

internal sealed class LocalAnalysisException(string message) : Exception(message);
