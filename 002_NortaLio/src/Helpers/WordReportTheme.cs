/*
 * Holds the colors and sizes for a Word report. Only the two colors are required, and the default
 * key and value widths sum to PageWidth (3300 + 6621 = 9921).
 */
namespace NortaLio.Helpers;

public sealed class WordReportTheme
{
    public required string PrimaryColor { get; init; }
    public required string SubtitleColor { get; init; }
    public int PageWidth { get; init; } = 9921;
    public int KeyColWidth { get; init; } = 3300;
    public int ValueColWidth { get; init; } = 6621;
    public TableWidthMode TableWidthMode { get; init; } = TableWidthMode.Percent;
    public int KeyValueFontSize { get; init; } = 18;
    public int HeadingTrailingSpace { get; init; } = 200;
}
