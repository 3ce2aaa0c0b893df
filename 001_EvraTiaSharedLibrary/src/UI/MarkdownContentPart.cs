using System.Data;

namespace EvraTia.Shared.Library.UI;

/// <summary>
/// One part of formatted text: a passage of text or a table.
/// </summary>
public class MarkdownContentPart
{
    public MarkdownContentPartType Type { get; set; }
    public DataTable? TableData { get; set; }
    public string TextContent { get; set; } = string.Empty;
}
