namespace NortaLio.Models
{
    /// <summary>
    /// IsAggregate and IsSafeDimension default to false, so a column must opt in to them explicitly.
    /// </summary>
    internal sealed record LocalAnalysisColumn(string Key, string Label, bool IsAggregate = false, bool IsSafeDimension = false);
}
