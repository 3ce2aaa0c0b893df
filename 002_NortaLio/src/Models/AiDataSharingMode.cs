namespace NortaLio.Models;

/// <summary>
/// What the AI assistant may send to the model; a lower value shares less.
/// </summary>
public enum AiDataSharingMode
{
    LocalResults,
    SelectedValues,
    AllowedAggregates,
    ApprovedExtract
}
