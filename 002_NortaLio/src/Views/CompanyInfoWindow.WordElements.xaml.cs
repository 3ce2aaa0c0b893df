/*
 * Builds OpenXML Word pieces for a report: a style catalog with document defaults and four heading
 * paragraph styles, plus factories for heading, meta, body, bullet and table elements. Headings
 * only point at style IDs, so their look comes from the catalog that BuildWordStyles returns. Body
 * text, bullets and table cells get their runs from WordReportBuilder.ParseInlineMarkdown. All
 * members are static and share no state.
 */
using System.Windows;
using NortaLio.Helpers;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;

namespace NortaLio.Views;

/// <summary>
/// Wizard step that captures the user's own business details.
/// </summary>
public partial class CompanyInfoWindow : Window, IContextHelpProvider
{
    /// <summary>
    /// Builds the Word style catalog: Calibri 11pt document defaults and the
    /// DimH1-DimH4 heading styles.
    /// </summary>
    private static Styles BuildWordStyles()
    {
        Styles styles = new();

        // Font sizes are in half-points, so "22" is 11pt. The complex-script size repeats it so
        // both kinds of text match.
        styles.AppendChild(new DocDefaults(
            new RunPropertiesDefault(
                new RunProperties(
                    new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" },
                    new FontSize { Val = "22" },
                    new FontSizeComplexScript { Val = "22" }))));

        // The arguments are the hex color, the size in half-points, and the spacing before and
        // after in twentieths of a point. For example, DimH1 is 36 → 18pt, with 320 → 16pt before
        // it and 160 → 8pt after it.
        styles.AppendChild(WordHeadingStyle("DimH1", "7C3AED", "36", "320", "160"));
        styles.AppendChild(WordHeadingStyle("DimH2", "2563EB", "28", "240", "120"));
        styles.AppendChild(WordHeadingStyle("DimH3", "374151", "24", "200", "80"));
        // DimH4 overrides both flags, so it is non-bold italic at the 11pt body size.
        styles.AppendChild(WordHeadingStyle("DimH4", "4B5563", "22", "160", "60", bold: false, italic: true));

        return styles;
    }

    private static Style WordHeadingStyle(string id, string color, string size, string spaceBefore, string spaceAfter, bool bold = true, bool italic = false)
    {
        Style style = new()
        {
            Type = StyleValues.Paragraph,
            StyleId = id
        };
        style.AppendChild(new StyleName { Val = id });
        // KeepNext keeps a heading on the same page as the paragraph that follows it.
        style.AppendChild(new StyleParagraphProperties(
            new SpacingBetweenLines { Before = spaceBefore, After = spaceAfter },
            new KeepNext()));

        StyleRunProperties runProps = new(
            new Color { Val = color },
            new FontSize { Val = size },
            new FontSizeComplexScript { Val = size });
        // The optional Bold and Italic go after the color and size already in the run properties.
        if (bold)
        {
            runProps.AppendChild(new Bold());
        }

        if (italic)
        {
            runProps.AppendChild(new Italic());
        }

        style.AppendChild(runProps);
        return style;
    }

    /// <summary>
    /// Emits a heading paragraph that uses one of the DimH1-DimH4 styles.
    /// </summary>
    private static Paragraph WordHeading(string text, string styleId)
    {
        Paragraph paragraph = new();
        paragraph.AppendChild(new ParagraphProperties(
            new ParagraphStyleId { Val = styleId }));
        paragraph.AppendChild(new Run(new Text(text)));
        return paragraph;
    }

    private static Paragraph WordMeta(string text)
    {
        Paragraph paragraph = new();
        const string italicColor = "6B7280";

        // Preserve stops leading and trailing spaces in the text from being collapsed.
        var run = new Run(
            new Text(text)
            {
                Space = SpaceProcessingModeValues.Preserve,
            });

        // PrependChild puts the run properties ahead of the Text, because WordprocessingML expects
        // them first in a run. The "18" gives 9pt gray italic.
        run.PrependChild(new RunProperties(
            new Italic(),
            new Color
            {
                Val = italicColor
            },
            new FontSize
            {
                Val = "18"
            },
            new FontSizeComplexScript
            {
                Val = "18"
            }));

        paragraph.AppendChild(run);

        return paragraph;
    }

    private static Paragraph WordParagraph(string text)
    {
        Paragraph paragraph = new();

        // 60 twentieths of a point is 3pt of space above and below.
        paragraph.AppendChild(new ParagraphProperties(
            new SpacingBetweenLines
            {
                Before = "60",
                After = "60"
            }));

        foreach (Run run in WordReportBuilder.ParseInlineMarkdown(text, 22))
        {
            paragraph.AppendChild(run);
        }

        return paragraph;
    }

    private static Paragraph WordBullet(string text)
    {
        Paragraph paragraph = new();

        // Left 720 indents wrapped lines by half an inch. Hanging 360 pulls the first line back to
        // a quarter inch, where the bullet sits.
        paragraph.AppendChild(new ParagraphProperties(
            new Indentation
            {
                Left = "720",
                Hanging = "360"
            },
            new SpacingBetweenLines
            {
                Before = "40",
                After = "40"
            }));

        // The bullet and tab form their own run ahead of the markdown runs. Preserve keeps the tab
        // from being dropped.
        paragraph.AppendChild(new Run(new Text("•\t")
        {
            Space = SpaceProcessingModeValues.Preserve
        }));

        foreach (Run run in WordReportBuilder.ParseInlineMarkdown(text, 22))
        {
            paragraph.AppendChild(run);
        }

        return paragraph;
    }

    /// <summary>Markdown pipe table to Word table: the |---| line is dropped, the first row is bold.</summary>
    private static Table? WordTable(List<string> lines)
    {
        // A line is dropped when every trimmed character is a pipe, colon, dash or space. This
        // removes the separator row and also blank lines. The outer pipes are then cut and the
        // rest is split, so "| a | b |" yields "a " and " b", which are trimmed per cell below.
        var rows = lines.Where(l => !l.Trim().All(c => "|:- ".Contains(c)))
            .Select(l => l.Trim().Trim('|').Split('|')).ToList();
        // With no rows left, for example an empty list, no table is produced.
        if (rows.Count == 0) return null;
        var table = new Table(WordReportBuilder.CreateTableProperties(4, "D1D5DB", WordReportBuilder.TableWidthPercent(100)));
        // Only row 0 passes baseBold, which makes the header bold. The cells use size 20 rather
        // than the 22 of body text.
        for (int r = 0; r < rows.Count; r++)
            table.AppendChild(new TableRow(rows[r].Select(c => new TableCell(
                new Paragraph(WordReportBuilder.ParseInlineMarkdown(c.Trim(), 20, baseBold: r == 0))))));
        return table;
    }
}
