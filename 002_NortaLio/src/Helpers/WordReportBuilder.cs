/*
 * Builds the body of a Word report with the Open XML SDK. Each public Add method creates
 * paragraphs or tables styled from the shared WordReportTheme and appends them to the Body given
 * at construction, so they appear in the order the methods are called. AddFooter and
 * AddMinimalStyles differ: each adds a new part to the main document part and saves that part's
 * XML. AddAiAnalysisSection converts markdown-like text line by line, routing each line to one of
 * the BuildMarkdown* helpers. Those helpers use ParseInlineMarkdown to split the text into bold,
 * italic and code runs, and the static property helpers supply the formatting.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace NortaLio.Helpers
{
    /// <summary>
    /// DOCX dokumentum felépítéséért felelős osztály.
    /// Reszponzabilitás: elemek létrehozása és a Body-hoz adása (nem ment, nem nyit).
    /// </summary>
    public sealed class WordReportBuilder
    {
        /// <summary>
        /// Used by AddAiAnalysisSection when warningText is null. It is Hungarian text shown in the
        /// amber warning box.
        /// </summary>
        private const string DefaultAiWarning =
            "⚠️ A fenti szöveg mesterséges intelligencia által generált elemzés. " +
            "Kötelező szakmai felülvizsgálat szükséges a végleges dokumentumba kerülés előtt.";

        /// <summary>
        /// Only AddFooter and AddMinimalStyles use the main part; every other method appends to
        /// _body.
        /// </summary>
        private readonly MainDocumentPart _mainPart;
        private readonly Body _body;
        private readonly WordReportTheme _theme;

        /// <summary>
        /// Only stores the references and checks nothing, so a null argument fails on the first
        /// call that uses it.
        /// </summary>
        public WordReportBuilder(MainDocumentPart mainPart, Body body, WordReportTheme theme)
        {
            _mainPart = mainPart;
            _body = body;
            _theme = theme;
        }

        /// <summary>
        /// Exposes the body and theme so callers can append their own elements between Add calls,
        /// using the same styling.
        /// </summary>
        public Body Body => _body;
        public WordReportTheme Theme => _theme;

        // ══════════════════════════════════════════════════════════
        // ─── FORMÁZOTT ELEMEK ───
        // ══════════════════════════════════════════════════════════

        /// <summary>Fejlécblokk színes háttérrel.</summary>
        public void AddHeading(string title, string subtitle)
        {
            // Színes fejléc sáv - teljes szélesség
            var headingTable = new Table();
            // The table is one full-width cell with a border in the primary colour, so the
            // coloured band spans the page.
            headingTable.AppendChild(CreateTableProperties(1, _theme.PrimaryColor, DefaultTableWidth(), fixedLayout: false));
            var headingRow = new TableRow();

            // Padding of 200 twips on all sides. The title is 28 half-points (14pt), bold and
            // white; the subtitle is 18 half-points (9pt) in the theme's subtitle colour.
            var headingCell = new TableCell(
                CellProperties(200, _theme.PrimaryColor, centerVertical: true),
                new Paragraph(new Run(
                    RunProperties(28, bold: true, color: "FFFFFF"),
                    new Text(title))),
                new Paragraph(new Run(
                    RunProperties(18, color: _theme.SubtitleColor),
                    new Text(subtitle)))
            );

            headingRow.AppendChild(headingCell);
            headingTable.AppendChild(headingRow);
            _body.AppendChild(headingTable);
            // This trailing spacer comes from the theme, so the gap after the heading can be tuned
            // without code changes.
            _body.AppendChild(EmptyParagraph(_theme.HeadingTrailingSpace));
        }

        /// <summary>Szekció cím aláhúzással.</summary>
        public void AddSectionTitle(string title)
        {
            // Adds 240 twips (12pt) of space above each section title, on top of the title's own
            // 120 twips before.
            _body.AppendChild(EmptyParagraph(240));

            var titlePara = new Paragraph(new Run(
                RunProperties(22, bold: true, color: _theme.PrimaryColor),
                new Text(title)));
            SetParagraphSpacing(titlePara, 120, 60);
            var titleProps = titlePara.GetOrCreateParagraphProperties();
            // Size is in eighths of a point, so 6 gives a 0.75pt rule, set 4pt below the text.
            titleProps.AppendChild(new ParagraphBorders(
                new BottomBorder { Val = BorderValues.Single, Color = _theme.PrimaryColor, Size = 6, Space = 4 }
            ));
            _body.AppendChild(titlePara);
        }

        /// <summary>Kulcs-érték párok táblázata szürke háttérrel.</summary>
        public void AddKeyValueTable(params IEnumerable<(string Key, string Value)> rows)
        {
            var fs = _theme.KeyValueFontSize;
            var table = new Table();
            // Border size 1 gives a hairline grey frame and grid around every cell.
            table.AppendChild(CreateTableProperties(1, "E5E7EB", DefaultTableWidth()));
            // The grid columns use the same theme widths as the cells below, so Word's layout and
            // the cell widths agree.
            table.AppendChild(new TableGrid(
                new GridColumn { Width = $"{_theme.KeyColWidth}" },
                new GridColumn { Width = $"{_theme.ValueColWidth}" }));

            // An empty sequence still appends a table with its grid but no rows.
            foreach (var (key, value) in rows)
            {
                var tr = new TableRow();
                tr.AppendChild(new TableCell(
                    CellProperties(100, "F3F4F6", width: _theme.KeyColWidth),
                    new Paragraph(new Run(RunProperties(fs, bold: true, color: "374151"), new Text(key)))));
                // Only the value text keeps leading and trailing whitespace; the key Text has no
                // Preserve flag.
                tr.AppendChild(new TableCell(
                    CellProperties(100, "FFFFFF", width: _theme.ValueColWidth),
                    new Paragraph(new Run(RunProperties(fs, color: "374151"), new Text(value) { Space = SpaceProcessingModeValues.Preserve }))));
                table.AppendChild(tr);
            }

            _body.AppendChild(table);
        }

        /// <summary>Normál szöveg bekezdés.</summary>
        public void AddParagraph(string text, bool bold = false, bool italic = false, int fontSize = 18, string color = "374151", int spaceBefore = 0, int spacingAfter = 0)
        {
            // Preserve keeps leading, trailing and repeated spaces in the text as given.
            var para = new Paragraph(new Run(RunProperties(fontSize, bold, italic, color), new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            // With no positive spacing no spacing element is added, and the style spacing applies.
            if (spaceBefore > 0 || spacingAfter > 0)
                SetParagraphSpacing(para, before: spaceBefore, after: spacingAfter);
            _body.AppendChild(para);
        }

        /// <summary>Üres bekezdés térköz.</summary>
        public void AddEmptyParagraph(int spaceBefore = 0)
        {
            _body.AppendChild(EmptyParagraph(spaceBefore));
        }

        /// <summary>AI-elemzés blokk színes kerettel és figyelmeztetéssel.</summary>
        public void AddAiAnalysisSection(string aiText, string metaText, string? warningText = null)
        {
            // The meta line is optional: null, empty or whitespace metaText skips it entirely.
            if (!string.IsNullOrWhiteSpace(metaText))
                AddParagraph("Generálva: " + metaText, italic: true, fontSize: 16, color: "4B5563", spaceBefore: 60);

            _body.AppendChild(EmptyParagraph(80));

            // Toggled by each fence line. A fence that is never closed renders every remaining
            // line as code.
            bool inCodeBlock = false;
            foreach (var rawLine in aiText.Split('\n'))
            {
                // Splitting on '\n' and then trimming '\r' handles both LF and CRLF input. A null
                // aiText throws here.
                var line = rawLine.TrimEnd('\r');

                // The fence line itself, including any language tag after the backticks, is
                // dropped rather than rendered.
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    inCodeBlock = !inCodeBlock;
                    continue;
                }

                if (inCodeBlock)
                {
                    // Code lines still go through inline parsing, so a line such as a*b*c shows b
                    // in italics. The line is indented 360 twips (a quarter inch).
                    var codePara = BuildMarkdownParagraph(line, 16, false, "1D4ED8", 40, "Courier New");
                    codePara.GetOrCreateParagraphProperties().AppendChild(
                        new Indentation { Left = "360" });
                    _body.AppendChild(codePara);
                    continue;
                }

                // This check comes after the code-block branch, so blank lines inside a fence
                // become empty code paragraphs, not 60-twip spacers.
                if (string.IsNullOrWhiteSpace(line))
                {
                    _body.AppendChild(EmptyParagraph(60));
                    continue;
                }

                // Markers count only at column 0 and must be followed by one space. "#### x" or "
                // ## x" falls through to a plain paragraph with the hashes kept.
                if (line.StartsWith("### "))
                    _body.AppendChild(BuildMarkdownParagraph(line[4..], 20, true, "374151", 140));
                else if (line.StartsWith("## "))
                    _body.AppendChild(BuildMarkdownParagraph(line[3..], 22, true, _theme.PrimaryColor, 180));
                else if (line.StartsWith("# "))
                    _body.AppendChild(BuildMarkdownParagraph(line[2..], 24, true, _theme.PrimaryColor, 220));
                else if (line == "---" || line == "***" || line == "___")
                    _body.AppendChild(BuildMarkdownHorizontalRule());
                else if (line.StartsWith("> "))
                    _body.AppendChild(BuildMarkdownBlockquote(line[2..]));
                else if (line.Length >= 2 &&
                         (line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("+ ")))
                    _body.AppendChild(BuildMarkdownBulletItem(line[2..]));
                else if (NumberedListRx.IsMatch(line))
                {
                    var dotSpace = line.IndexOf(". ", StringComparison.Ordinal);
                    // The number is printed as written, so the source numbering is kept rather
                    // than recalculated.
                    _body.AppendChild(BuildMarkdownNumberedItem(line[(dotSpace + 2)..], line[..dotSpace]));
                }
                else
                    _body.AppendChild(BuildMarkdownParagraph(line, 18, false, "374151", 60));
            }

            // The warning box always follows the analysis, even when aiText is empty.
            _body.AppendChild(EmptyParagraph(160));

            var warningTable = new Table();
            // Border size 4 gives a 0.5pt amber frame, and the cell is filled pale yellow with 120
            // twips of padding.
            warningTable.AppendChild(CreateTableProperties(4, "FCD34D", DefaultTableWidth()));
            var warningRow = new TableRow();
            warningRow.AppendChild(new TableCell(
                CellProperties(120, "FFFBEB"),
                new Paragraph(new Run(
                    RunProperties(16, color: "92400E", italic: true),
                    new Text(warningText ?? DefaultAiWarning)))
            ));
            warningTable.AppendChild(warningRow);
            _body.AppendChild(warningTable);
        }

        /// <summary>Lábléc oldalszámmal – header/footer part-hoz szükséges.</summary>
        public void AddFooter(SectionProperties sectPr, string leftText)
        {
            // Each call creates a new FooterPart and appends a new default footer reference to
            // sectPr.
            var footerPart = _mainPart.AddNewPart<FooterPart>();
            var footer = new Footer();

            // The text run and the page number share one right-aligned line. The PAGE field is
            // built from begin, code and end runs, and Word fills in the number when it lays out
            // the page.
            var p = new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Right }),
                new Run(RunProperties(16, color: "9CA3AF"), new Text(leftText) { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(new FieldCode(" PAGE ")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End })
            );
            footer.AppendChild(p);
            footerPart.Footer = footer;
            // Saving writes the footer XML into its part; the relationship id below is what ties
            // it to the section.
            footerPart.Footer.Save();

            // The reference takes effect only for the section whose SectionProperties the caller
            // places in the document.
            var footerPartId = _mainPart.GetIdOfPart(footerPart);
            sectPr.AppendChild(new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = footerPartId
            });
        }

        /// <summary>Statikus stíluskészlet létrehozása.</summary>
        public void AddMinimalStyles()
        {
            // Adds a new StyleDefinitionsPart on every call, so this is meant to run once per
            // document.
            var stylesPart = _mainPart.AddNewPart<StyleDefinitionsPart>();
            var styles = new Styles();

            styles.AppendChild(new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", EastAsia = "Calibri", ComplexScript = "Calibri" },
                    new FontSize { Val = "20" },
                    new FontSizeComplexScript { Val = "20" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }))));

            // The default paragraph style, Normal, keeps spacing after at 0, so only explicit
            // SpacingBetweenLines elements add gaps.
            var normalStyle = new W.Style
            {
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true
            };
            normalStyle.AppendChild(new StyleName { Val = "Normal" });
            normalStyle.AppendChild(new PrimaryStyle());
            normalStyle.AppendChild(new ParagraphProperties(
                new SpacingBetweenLines { After = "0" }));
            styles.AppendChild(normalStyle);

            stylesPart.Styles = styles;
            stylesPart.Styles.Save();
        }

        // ══════════════════════════════════════════════════════════
        // ─── OpenXML FORMAZÓ SEGÉDEK ───
        // ══════════════════════════════════════════════════════════

        /// <summary>Alapértelmezett táblázat szélesség a téma alapján.</summary>
        public TableWidth DefaultTableWidth()
        {
            // Dxa mode uses the theme's PageWidth in twips; any other mode gives 100 percent. A
            // new TableWidth is returned on each call, because an Open XML element already
            // attached to one parent cannot be appended to another.
            return _theme.TableWidthMode switch
            {
                TableWidthMode.Dxa   => TableWidthDxa(_theme.PageWidth),
                _                    => TableWidthPercent(100)
            };
        }

        /// <summary>Szélesség beállítása DXA (twips, 1440 twips = 1 inch) egységben.</summary>
        public static TableWidth TableWidthDxa(int widthTwips) => new TableWidth
        {
            Type = TableWidthUnitValues.Dxa,
            Width = $"{widthTwips}"
        };

        /// <summary>Szélesség beállítása százalékban (50 = 1%).</summary>
        public static TableWidth TableWidthPercent(int pct) => new TableWidth
        {
            Type = TableWidthUnitValues.Pct,
            Width = $"{pct * 50}"
        };

        /// <summary>Táblázat formátum – teljes szélesség + egységes border stílus.</summary>
        public static TableProperties CreateTableProperties(int borderSize, string borderColor, TableWidth width, bool fixedLayout = false)
        {
            var props = new TableProperties();
            // Children are appended in schema order (width, borders, layout), which Word's strict
            // parsing expects in table properties.
            props.AppendChild(width);

            // Zero or negative sizes add no borders element, so the table falls back to its style.
            // This check also keeps the uint cast from wrapping a negative value.
            if (borderSize > 0)
            {
                props.AppendChild(new TableBorders(
                    new TopBorder    { Val = BorderValues.Single, Color = borderColor, Size = (uint)borderSize },
                    new BottomBorder { Val = BorderValues.Single, Color = borderColor, Size = (uint)borderSize },
                    new LeftBorder   { Val = BorderValues.Single, Color = borderColor, Size = (uint)borderSize },
                    new RightBorder  { Val = BorderValues.Single, Color = borderColor, Size = (uint)borderSize },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Color = borderColor, Size = (uint)borderSize },
                    new InsideVerticalBorder   { Val = BorderValues.Single, Color = borderColor, Size = (uint)borderSize }
                ));
            }

            if (fixedLayout)
                props.AppendChild(new TableLayout { Type = TableLayoutValues.Fixed });

            return props;
        }

        /// <summary>Cella formázás – padding, háttérszín és opcionális szélesség.</summary>
        public static TableCellProperties CellProperties(int padding, string bgColor, bool centerVertical = false, int width = 0)
        {
            var props = new TableCellProperties();
            // Clear pattern with automatic colour means the cell is simply filled with bgColor.
            props.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = bgColor });
            // The same padding, in twips, is applied to all four sides.
            props.AppendChild(new TableCellMargin(
                new TopMargin    { Width = $"{padding}", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = $"{padding}", Type = TableWidthUnitValues.Dxa },
                new LeftMargin   { Width = $"{padding}", Type = TableWidthUnitValues.Dxa },
                new RightMargin  { Width = $"{padding}", Type = TableWidthUnitValues.Dxa }
            ));
            if (centerVertical)
                props.AppendChild(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });

            // A width of 0 adds no width element, leaving Word to size the cell from the grid.
            if (width > 0)
                props.AppendChild(new TableCellWidth
                {
                    Type = TableWidthUnitValues.Dxa,
                    Width = $"{width}"
                });

            return props;
        }

        /// <summary>Run formázás OpenXML RunProperties-hez.</summary>
        public static RunProperties RunProperties(int fontSize, bool bold = false, bool italic = false, string color = "000000", string? font = null)
        {
            var props = new RunProperties();
            props.AppendChild(new FontSize { Val = $"{fontSize}" });             // half-pont (18 = 9pt)
            props.AppendChild(new FontSizeComplexScript { Val = $"{fontSize}" });
            props.AppendChild(new Color { Val = color });
            if (bold)   props.AppendChild(new W.Bold());
            if (italic) props.AppendChild(new W.Italic());
            // When font is null, Calibri is used. Only the ASCII and high-ANSI slots are set; East
            // Asian and complex-script text take the document defaults.
            props.AppendChild(new RunFonts { Ascii = font ?? "Calibri", HighAnsi = font ?? "Calibri" });
            return props;
        }

        /// <summary>Üres bekezdés térköz.</summary>
        public Paragraph EmptyParagraph(int spaceBefore = 0)
        {
            var para = new Paragraph();
            // With 0 the paragraph has no properties, so its height is one empty line in the
            // style's font size.
            if (spaceBefore > 0)
                SetParagraphSpacing(para, before: spaceBefore, after: 0);
            return para;
        }

        /// <summary>Bekezdés előtti és utáni térköz.</summary>
        public static void SetParagraphSpacing(Paragraph para, int before = 0, int after = 0)
        {
            // Values are in twips; for example, before 120 is 6pt. The element is appended, so it
            // is added alongside any properties already on the paragraph.
            para.GetOrCreateParagraphProperties().AppendChild(
                new SpacingBetweenLines { Before = $"{before}", After = $"{after}" });
        }

        // ══════════════════════════════════════════════════════════
        // ─── MARKDOWN AI SZÖVEG → DOCX KONVERTERE ───
        // ══════════════════════════════════════════════════════════

        private static readonly Regex InlineMarkdownRx = new(
            @"\*\*\*(.+?)\*\*\*|\*\*(.+?)\*\*|\*(.+?)\*|__(.+?)__|_(.+?)_|`(.+?)`",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Anchored at the start: "1. x" matches, but " 1. x" and "1.x" do not.
        /// </summary>
        private static readonly Regex NumberedListRx = new(
            @"^\d+\. ", RegexOptions.Compiled);

        /// <summary>
        /// The bullet is a literal bold "• " run in the primary colour, not a Word list, so no
        /// numbering definitions are needed.
        /// </summary>
        private Paragraph BuildMarkdownBulletItem(string text)
        {
            var para = new Paragraph();
            var props = para.GetOrCreateParagraphProperties();
            props.AppendChild(new SpacingBetweenLines { Before = "60", After = "0" });
            props.AppendChild(new Indentation { Left = "360" });
            para.AppendChild(new Run(RunProperties(18, bold: true, color: _theme.PrimaryColor), new Text("• ") { Space = SpaceProcessingModeValues.Preserve }));
            foreach (var run in ParseInlineMarkdown(text, 18))
                para.AppendChild(run);
            return para;
        }

        /// <summary>
        /// Same layout as the bullet item, but the prefix is the source number and a dot, in the
        /// plain grey run style.
        /// </summary>
        private static Paragraph BuildMarkdownNumberedItem(string text, string number)
        {
            var para = new Paragraph();
            var props = para.GetOrCreateParagraphProperties();
            props.AppendChild(new SpacingBetweenLines { Before = "60", After = "0" });
            props.AppendChild(new Indentation { Left = "360" });
            para.AppendChild(new Run(RunProperties(18, color: "374151"), new Text($"{number}. ") { Space = SpaceProcessingModeValues.Preserve }));
            foreach (var run in ParseInlineMarkdown(text, 18))
                para.AppendChild(run);
            return para;
        }

        /// <summary>
        /// The left border is 12 eighths (1.5pt), spaced 8pt from the text, which is grey rather
        /// than the body colour.
        /// </summary>
        private Paragraph BuildMarkdownBlockquote(string text)
        {
            var para = new Paragraph();
            var props = para.GetOrCreateParagraphProperties();
            props.AppendChild(new SpacingBetweenLines { Before = "80", After = "0" });
            props.AppendChild(new Indentation { Left = "360" });
            props.AppendChild(new ParagraphBorders(new LeftBorder
            {
                Val   = BorderValues.Single,
                Color = _theme.PrimaryColor,
                Size  = 12,
                Space = 8
            }));
            foreach (var run in ParseInlineMarkdown(text, 18, baseColor: "4B5563"))
                para.AppendChild(run);
            return para;
        }

        /// <summary>
        /// An empty paragraph whose 0.75pt bottom border draws the rule; it has no runs, so its
        /// height comes from the defaults.
        /// </summary>
        private static Paragraph BuildMarkdownHorizontalRule()
        {
            var para = new Paragraph();
            var props = para.GetOrCreateParagraphProperties();
            props.AppendChild(new ParagraphBorders(new BottomBorder
            {
                Val   = BorderValues.Single,
                Color = "E5E7EB",
                Size  = 6,
                Space = 4
            }));
            return para;
        }

        /// <summary>
        /// The regex alternatives are tried in order: *** before ** before *, and __ before _. So
        /// "***x***" becomes one bold-italic run, not nested matches. The lazy groups end at the
        /// first closing marker. "a **b** c" yields "a ", "b" in bold, and " c". A lone "*" with no
        /// partner stays literal.
        /// </summary>
        internal static List<Run> ParseInlineMarkdown(string text, int fontSize, bool baseBold = false, string baseColor = "374151", string? font = null)
        {
            var runs = new List<Run>();
            int lastEnd = 0;

            foreach (Match m in InlineMarkdownRx.Matches(text))
            {
                // Text between matches, or before the first match, gets the base formatting.
                if (m.Index > lastEnd)
                    runs.Add(new Run(RunProperties(fontSize, baseBold, color: baseColor, font: font),
                        new Text(text[lastEnd..m.Index]) { Space = SpaceProcessingModeValues.Preserve }));

                // Bold-italic and bold runs are always bold whatever baseBold is, while the italic
                // branches keep baseBold.
                if (m.Groups[1].Success)
                    runs.Add(new Run(RunProperties(fontSize, bold: true, italic: true, color: baseColor, font: font),
                        new Text(m.Groups[1].Value) { Space = SpaceProcessingModeValues.Preserve }));
                else if (m.Groups[2].Success)
                    runs.Add(new Run(RunProperties(fontSize, bold: true, color: baseColor, font: font),
                        new Text(m.Groups[2].Value) { Space = SpaceProcessingModeValues.Preserve }));
                else if (m.Groups[3].Success)
                    runs.Add(new Run(RunProperties(fontSize, baseBold, italic: true, color: baseColor, font: font),
                        new Text(m.Groups[3].Value) { Space = SpaceProcessingModeValues.Preserve }));
                else if (m.Groups[4].Success)
                    runs.Add(new Run(RunProperties(fontSize, bold: true, color: baseColor, font: font),
                        new Text(m.Groups[4].Value) { Space = SpaceProcessingModeValues.Preserve }));
                else if (m.Groups[5].Success)
                    runs.Add(new Run(RunProperties(fontSize, baseBold, italic: true, color: baseColor, font: font),
                        new Text(m.Groups[5].Value) { Space = SpaceProcessingModeValues.Preserve }));
                else if (m.Groups[6].Success)
                    runs.Add(new Run(RunProperties(fontSize, color: "1D4ED8", font: "Courier New"),
                        new Text(m.Groups[6].Value) { Space = SpaceProcessingModeValues.Preserve }));

                // Moves past the whole match, markers included, so they never reach the output.
                lastEnd = m.Index + m.Length;
            }

            // The Count check makes empty text yield one empty run, so every paragraph carries a
            // run with the requested size and colour.
            if (lastEnd < text.Length || runs.Count == 0)
                runs.Add(new Run(RunProperties(fontSize, baseBold, color: baseColor, font: font),
                    new Text(text[lastEnd..]) { Space = SpaceProcessingModeValues.Preserve }));

            return runs;
        }

        /// <summary>
        /// Spacing after is fixed at 0, so the gap between markdown paragraphs comes only from
        /// spaceBefore.
        /// </summary>
        private static Paragraph BuildMarkdownParagraph(string text, int fontSize, bool baseBold, string color, int spaceBefore = 60, string? font = null)
        {
            var para = new Paragraph();
            para.GetOrCreateParagraphProperties().AppendChild(
                new SpacingBetweenLines { Before = $"{spaceBefore}", After = "0" });
            foreach (var run in ParseInlineMarkdown(text, fontSize, baseBold, color, font))
                para.AppendChild(run);
            return para;
        }
    }
}
