namespace NortaLio.Models;

/// <summary>
/// Stored dashboard visibility setting for a single tile.
/// </summary>
public class DashboardTileSetting
{
    /// <summary>Stable tile key.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>True when the tile should be visible on the dashboard.</summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>Display order in the dock menu.</summary>
    public int Order { get; set; }
}
