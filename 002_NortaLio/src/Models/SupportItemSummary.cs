/*
 * Holds one support item's summary as plain strings and adds two display properties that map known
 * Type and Priority codes to fixed labels.
 */
namespace NortaLio.Models;

public class SupportItemSummary
{
    public int Id { get; set; }
    public string? DeviceId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public string? CreatedAt { get; set; }
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Codes not matched by a case fall through the discard arm and are shown as is, so a Type of
    /// "feature" displays as "feature".
    /// </summary>
    public string TypeDisplay => Type switch { "bug" => "Hibajegy", "idea" => "Ötlet", _ => Type };
    public string PriorityDisplay => Priority switch { "low" => "Alacsony", "normal" => "Normál", "high" => "Magas", "critical" => "Kritikus", _ => Priority };
}
