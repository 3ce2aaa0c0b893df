namespace NortaLio.Models
{
    /// <summary>
    /// IsSafeDimension defaults to false, so a column must opt in to it explicitly.
    /// </summary>
    internal sealed record LocalAnalysisColumn(string Key, string Label, bool IsAggregate, bool IsSafeDimension = false);
}
