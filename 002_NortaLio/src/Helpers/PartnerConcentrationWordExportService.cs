/*
 * Builds a Word report of a partner-concentration (Pareto) analysis from a view model and writes
 * it to the given file path. Export creates the document and an A4 section, then passes the shared
 * WordReportBuilder through a fixed order of sections: parameters, summary, the ranked partner
 * table, an optional chart picture and an optional AI analysis. AddPartnerTable and AddChartImage
 * append directly to the builder's Body, so content appears in call order. The section properties
 * are created first so the footer can attach to them, but they are appended to the body only after
 * all content.
 */
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Drawing.Pictures;
using NortaLio.Models;
using NortaLio.ViewModels;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using NonVisualGraphicFrameDrawingProperties = DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties;
using NonVisualPictureProperties = DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties;
using NonVisualPictureDrawingProperties = DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties;
using BlipFill = DocumentFormat.OpenXml.Drawing.Pictures.BlipFill;

namespace NortaLio.Helpers;

/// <summary>
/// Stateless apart from the static theme, so each Export call builds its document independently.
/// </summary>
public static class PartnerConcentrationWordExportService
{
    /// <summary>
    /// Background for rows inside the Pareto 80% group; all other data rows are white.
    /// </summary>
    private const string ColorBlue50 = "EFF6FF";

    /// <summary>
    /// One static theme shared by every export; its PrimaryColor also fills the partner table's
    /// header cells.
    /// </summary>
    private static readonly WordReportTheme Theme = new()
    {
        PrimaryColor   = "4F46E5",
        SubtitleColor  = "C7D2FE",
        TableWidthMode = TableWidthMode.Percent,
    };

    /// <summary>
    /// The document is disposed at method end by the using declaration. A null chartImageBytes
    /// omits the chart section, and a blank AiAnalysisText omits the AI section.
    /// </summary>
    public static void Export(
        string filePath,
        PartnerConcentrationViewModel vm,
        byte[]? chartImageBytes = null)
    {
        using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        var body = mainPart.Document.Body!;

        // Sizes are in twentieths of a point: 11906 by 16838 is A4, 1134 is 2 cm and 851 is about
        // 1.5 cm.
        var sectProps = new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin { Top = 1134, Bottom = 1134, Left = 1134, Right = 851 });

        var b = new WordReportBuilder(mainPart, body, Theme);

        b.AddHeading("Partner-koncentráció elemzés (Pareto)", "A forgalom Pareto-elv szerinti megoszlása partnerek között");

        var co = AppSettings.Instance.OpenCompanyInfo;
        b.AddSectionTitle("1. Elemzési paraméterek");
        // A journal whose Kod is null counts as no filter and is shown as all journals. A missing
        // company or data source shows a dash.
        b.AddKeyValueTable(new List<(string, string)>
        {
            ("Cég neve",           co?.Cegnev                 ?? "–"),
            ("Adatforrás",         vm.SelectedDataSource?.DisplayName ?? "–"),
            ("Napló szűrő",        vm.SelectedAuditJournal?.Kod != null ? vm.SelectedAuditJournal.DisplayName : "Összes napló"),
            ("Megjelenített top N", $"Top {vm.TopN}"),
            ("Exportálva",         DateTime.Now.ToString("yyyy. MM. dd. HH:mm")),
        });

        b.AddSectionTitle("2. Összesítés");
        b.AddKeyValueTable(new List<(string, string)>
        {
            ("Összes partner",           vm.TotalPartnersText),
            ("Pareto 80% határon belül",  vm.Pareto80CountText),
            ("Top 5 partner részesedése", vm.Top5PctText),
            ("Következtetés",            vm.AnalysisConclusion),
        });

        b.AddSectionTitle("3. Partner lista forgalom szerint (csökkenő)");
        AddPartnerTable(b, vm);

        // Later sections are numbered by position. With a chart, the AI section is 5; without one
        // it becomes 4, leaving no gap.
        int sectionNum = 4;
        if (chartImageBytes != null)
        {
            b.AddSectionTitle("4. Pareto diagram");
            AddChartImage(b, mainPart, chartImageBytes);
            sectionNum = 5;
        }

        if (!string.IsNullOrWhiteSpace(vm.AiAnalysisText))
        {
            b.AddSectionTitle($"{sectionNum}. AI koncentráció-elemzés következtetése");
            b.AddAiAnalysisSection(vm.AiAnalysisText, vm.AiAnalysisMetaText);
        }

        // Footer
        b.AddFooter(sectProps, $"Partner-koncentráció  •  {vm.SelectedDataSource?.DisplayName ?? "–"}  •  {DateTime.Now:yyyy.MM.dd}  •  ");

        // Appended last because Word reads the body's final sectPr as the page layout for the
        // content before it.
        body.AppendChild(sectProps);
        mainPart.Document.Save();
    }

    private static void AddPartnerTable(WordReportBuilder b, PartnerConcentrationViewModel vm)
    {
        var table = new Table();
        table.AppendChild(WordReportBuilder.CreateTableProperties(1, "E5E7EB", b.DefaultTableWidth()));

        // Header row
        var headerRow = new TableRow();
        // Seven headers. The cells array below must keep the same order and count, or values land
        // under the wrong column.
        string[] headers = { "#", "Partner neve", "Adószám", "Db", "Forgalom (Ft)", "Részarány", "Kumulált %" };
        foreach (var h in headers)
            headerRow.AppendChild(new TableCell(
                WordReportBuilder.CellProperties(80, Theme.PrimaryColor),
                new Paragraph(new Run(
                    WordReportBuilder.RunProperties(16, bold: true, color: "FFFFFF"),
                    new Text(h)))));
        table.AppendChild(headerRow);

        // Data rows
        foreach (var row in vm.Rows)
        {
            // Rows flagged IsPareto80 are tinted to match the legend paragraph added after the
            // table.
            string bgColor = row.IsPareto80 ? ColorBlue50 : "FFFFFF";
            var dataRow = new TableRow();
            // N0 and the N formats use the current culture's separators. For example, SharePct
            // 12.346 gives 12.35% and CumulativePct 80.04 gives 80.0% where the decimal separator
            // is a dot.
            string[] cells = {
                row.Rank.ToString(),
                row.PartnerName,
                row.TaxNumber,
                row.TransactionCount.ToString("N0"),
                row.TotalAmount.ToString("N0"),
                $"{row.SharePct:N2}%",
                $"{row.CumulativePct:N1}%",
            };
            foreach (var cell in cells)
                dataRow.AppendChild(new TableCell(
                    WordReportBuilder.CellProperties(80, bgColor),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(16, color: "374151"),
                        new Text(cell)))));
            table.AppendChild(dataRow);
        }

        b.Body.AppendChild(table);
        // Added after the table so it reads as a caption explaining the tinted rows.
        b.AddParagraph("Kék háttér: az adott partner a Pareto 80%-os csoportba esik.", italic: true, fontSize: 16, color: "4B5563");
    }

    private static void AddChartImage(WordReportBuilder b, MainDocumentPart mainPart, byte[] imageBytes)
    {
        long widthEmu, heightEmu;
        using (var ms = new MemoryStream(imageBytes))
        {
            // A PNG starts with an 8-byte signature, then the IHDR chunk's 4-byte length and
            // 4-byte type, so its big-endian width and height occupy bytes 16 to 23.
            ms.Seek(16, SeekOrigin.Begin);
            byte[] dims = new byte[8];
            ms.Read(dims, 0, 8);
            int pxW = (dims[0] << 24) | (dims[1] << 16) | (dims[2] << 8) | dims[3];
            int pxH = (dims[4] << 24) | (dims[5] << 16) | (dims[6] << 8) | dims[7];
            // Width is fixed at 6,300,000 EMU (914,400 per inch, about 6.9 inches), and height
            // keeps the pixel aspect ratio. A 1200 by 600 px chart gets 6,300,000 × 600 / 1200 =
            // 3,150,000 EMU; the long arithmetic keeps the product from overflowing int. A zero
            // width uses a fixed height instead of dividing by zero.
            const long maxW = 6300000L;
            widthEmu  = maxW;
            heightEmu = pxW > 0 ? (maxW * pxH / pxW) : 3543750L;
        }

        // The bytes are stored in a PNG image part. Its relationship id, fetched next, is what the
        // Blip's Embed points to.
        var imagePart = mainPart.AddImagePart(ImagePartType.Png);
        using (var ms = new MemoryStream(imageBytes))
            imagePart.FeedData(ms);

        string imageId = mainPart.GetIdOfPart(imagePart);

        // Both Extent and the Transform2D Extents carry the computed size, and NoChangeAspect
        // keeps the ratio when the picture is resized in Word. DocProperties Id 1 is unique here
        // because this is the only picture the exporter adds.
        var drawing = new Drawing(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = widthEmu, Cy = heightEmu },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
            {
                LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L,
            },
            new DocProperties { Id = 1U, Name = "Pareto diagram" },
            new NonVisualGraphicFrameDrawingProperties(
                new GraphicFrameLocks { NoChangeAspect = true }),
            new DocumentFormat.OpenXml.Drawing.Graphic(
                new GraphicData(
                    new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                        new NonVisualPictureProperties(
                            new NonVisualDrawingProperties { Id = 0U, Name = "chart.png" },
                            new NonVisualPictureDrawingProperties()),
                        new BlipFill(
                            new DocumentFormat.OpenXml.Drawing.Blip
                            {
                                Embed            = imageId,
                                CompressionState = BlipCompressionValues.Print,
                            },
                            new Stretch(new FillRectangle())),
                        new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                            new Transform2D(
                                new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                                new DocumentFormat.OpenXml.Drawing.Extents { Cx = widthEmu, Cy = heightEmu }),
                            new PresetGeometry(new AdjustValueList())
                            { Preset = ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));

        // The picture sits in its own centred paragraph, wrapped by spacer paragraphs before and
        // after.
        var imgPara = new Paragraph(new Run(drawing));
        imgPara.GetOrCreateParagraphProperties().AppendChild(
            new Justification { Val = JustificationValues.Center });

        b.AddEmptyParagraph(80);
        b.Body.AppendChild(imgPara);
        b.AddEmptyParagraph(80);
    }
}
