/*
 * Builds a Word report from a CutoffRiskViewModel and writes it to the given file path. Export
 * creates the package and a page section, then drives a WordReportBuilder with the shared teal
 * Theme to add, in order, a heading, a parameter table, a summary table, the detailed table from
 * AddCutoffTable, an optional AI section and a footer. The column-width constants feed both the
 * table grid and every cell, so the grid and the cells stay aligned. The section properties are
 * built first for the footer but appended to the body only at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NortaLio.ViewModels;

namespace NortaLio.Helpers;

/// <summary>Cutoff kockázat elemzés Word riport generálása (WordReportBuilder alapján).</summary>
public static class CutoffRiskWordExportService
{
    /// <summary>
    /// Shared by Export and AddCutoffTable: the header row of the detail table is filled with
    /// PrimaryColor, and the table width comes from Theme.PageWidth.
    /// </summary>
    private static readonly WordReportTheme Theme = new()
    {
        PrimaryColor   = "0F766E",
        SubtitleColor  = "99F6E4",
        TableWidthMode = TableWidthMode.Dxa
    };

    /// <summary>
    /// Light row backgrounds that AddCutoffTable picks per risk type, matching the colour legend
    /// printed under the table.
    /// </summary>
    private const string ColorOrange50 = "FFF7ED";
    private const string ColorBlue50   = "EFF6FF";
    private const string ColorRed50    = "FEF2F2";

    /// <summary>
    /// Widths in twentieths of a point, in the same order as the headers and cells arrays. They add
    /// up to 9921, which equals the page width 11906 minus the 1134 left and 851 right margins, so
    /// the table fills the text area exactly.
    /// </summary>
    private const int ColBizszam    = 1000;
    private const int ColTeljesites = 850;
    private const int ColRogzitve   = 850;
    private const int ColElteres    = 600;
    private const int ColOsszeg     = 950;
    private const int ColTszamla    = 680;
    private const int ColKszamla    = 680;
    private const int ColPartner    = 1400;
    private const int ColSzoveg     = 1500;
    private const int ColKockazat   = 1411;

    public static void Export(string filePath, CutoffRiskViewModel vm)
    {
        // The using declaration disposes the package when Export returns, including when an
        // exception leaves it early.
        using var document = WordprocessingDocument.Create(
            filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);

        MainDocumentPart mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        Body body         = mainPart.Document.Body!;

        // A4 portrait in twentieths of a point. The text area is 11906 − 1134 − 851 = 9921 wide,
        // which matches the sum of the column constants.
        SectionProperties sectionProps = new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin
            {
                Top    = 1134,
                Bottom = 1134,
                Left   = 1134,
                Right  = 851,
            });

        var b = new WordReportBuilder(mainPart, body, Theme);

        // ── Fejléc ─────────────────────────────────────────────────────
        b.AddHeading("Cutoff kockázat elemzés",
                     "Fordulónap körüli időbeli elhatárolási kockázatok azonosítása");

        // This is null when no company is open, and the name and tax number rows then show a dash.
        NortaLio.Models.DbInfo? companyInfo =
            NortaLio.Models.AppSettings.Instance.OpenCompanyInfo;

        // ── 1. Elemzési paraméterek ────────────────────────────────────
        b.AddSectionTitle("1. Elemzési paraméterek");
        // Dates are written in Hungarian year-month-day order. The three switches print as on/off
        // labels instead of booleans.
        b.AddKeyValueTable(new List<(string, string)>
        {
            ("Cég neve",                          companyInfo?.Cegnev  ?? "–"),
            ("Adószám",                           companyInfo?.Adoszam ?? "–"),
            ("Exportálva",                        DateTime.Now.ToString("yyyy. MM. dd. HH:mm")),
            ("Fordulónap",                        vm.FordulonapDatum?.ToString("yyyy. MM. dd.") ?? "–"),
            ("Előtti vizsgálati ablak",           $"{vm.FordulonapElottiNapok} nap"),
            ("Utáni vizsgálati ablak",            $"{vm.FordulonapUtaniNapok} nap"),
            ("Napló szűrés",                      vm.SelectedNaplokText),
            ("Fordulónap előtti késő könyvelés",  vm.IncludeElotte   ? "Bekapcsolva" : "Kikapcsolva"),
            ("Fordulónap utáni visszadátumozás",  vm.IncludeUtana    ? "Bekapcsolva" : "Kikapcsolva"),
            ("Eltérő időszak vizsgálat",          vm.IncludeMasIdoszak ? "Bekapcsolva" : "Kikapcsolva"),
        });

        // ── 2. Összesítő ───────────────────────────────────────────────
        b.AddSectionTitle("2. Összesítés");
        b.AddKeyValueTable(new List<(string, string)>
        {
            ("Fordulónap előtti késő könyvelések", vm.ElotteTotalText),
            ("Fordulónap utáni visszadátumozás",   vm.UtanaTotalText),
            ("Más időszakba könyvelt tételek",     vm.MasIdoszakText),
            ("Összes azonosított tétel",           vm.TotalCountText),
            ("Következtetés",                      vm.AnalysisConclusion),
        });

        // ── 3. Részletes táblázat ──────────────────────────────────────
        b.AddSectionTitle("3. Azonosított cutoff kockázatú tételek");
        AddCutoffTable(b, vm);

        // ── 4. AI elemzés (ha elérhető) ────────────────────────────────
        if (!string.IsNullOrWhiteSpace(vm.AiAnalysisText))
        {
            // Section 4 is added only when the AI text is not blank, so a report without AI
            // analysis ends at section 3.
            b.AddSectionTitle("4. AI kockázatértékelés");
            b.AddAiAnalysisSection(vm.AiAnalysisText, vm.AiAnalysisMetaText, null);
        }

        // ── Lábléc ─────────────────────────────────────────────────────
        b.AddFooter(sectionProps, $"Cutoff kockázat elemzés  •  {DateTime.Now:yyyy.MM.dd}  •  ");

        // Styles and the section properties go in after all content, so the section properties
        // become the last child of the body. The footer was already attached to them by AddFooter.
        b.AddMinimalStyles();
        body.AppendChild(sectionProps);
        mainPart.Document.Save();
    }

    // ── Részletes cutoff táblázat ──────────────────────────────────────
    private static void AddCutoffTable(WordReportBuilder b, CutoffRiskViewModel vm)
    {
        var table = new DocumentFormat.OpenXml.Wordprocessing.Table();
        table.AppendChild(WordReportBuilder.CreateTableProperties(1, "E5E7EB",
            WordReportBuilder.TableWidthDxa(Theme.PageWidth), false));

        // Index i is shared by headers, cells and colWidths, so adding a column means extending
        // all three arrays in the same position.
        int[] colWidths =
        {
            ColBizszam, ColTeljesites, ColRogzitve, ColElteres,
            ColOsszeg, ColTszamla, ColKszamla, ColPartner, ColSzoveg, ColKockazat
        };
        table.AppendChild(new TableGrid(colWidths.Select(w =>
            new DocumentFormat.OpenXml.Wordprocessing.GridColumn { Width = w.ToString() }).ToArray()));

        string[] headers =
        {
            "Bizonylatszám", "Teljesítés", "Rögzítve", "Eltérés (n.)",
            "Összeg (Ft)", "T.számla", "K.számla", "Partner", "Szöveg", "Kockázat típusa"
        };

        var headerRow = new TableRow();
        // Each header cell gets white bold text on the theme primary colour, and its width is
        // taken from the matching colWidths entry.
        for (int i = 0; i < headers.Length; i++)
            headerRow.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableCell(
                WordReportBuilder.CellProperties(80, Theme.PrimaryColor, false, colWidths[i]),
                new Paragraph(new Run(
                    WordReportBuilder.RunProperties(14, true, false, "FFFFFF", null),
                    new Text(headers[i])))));
        table.AppendChild(headerRow);

        foreach (var row in vm.Rows)
        {
            // Exact string match on the risk type. "Más időszak könyvelve" gives red and
            // "Fordulónap után" gives blue. Any other value, including an empty one, falls through
            // to orange.
            string rowBg = row.KockazatTipus == "Más időszak könyvelve" ? ColorRed50
                         : row.KockazatTipus == "Fordulónap után"       ? ColorBlue50
                         :                                                 ColorOrange50;

            // The amount uses the N0 format, which gives thousands grouping with no decimals under
            // the current culture. The day difference is printed as a plain integer.
            string[] cells =
            {
                row.Bizszam,
                row.TeljdatumFormatted,
                row.RogzitveFormatted,
                row.FordulonapTavolsagNap.ToString(),
                row.Osszeg.ToString("N0"),
                row.Tszamla,
                row.Kszamla,
                row.PartnerNev,
                row.Szoveg,
                row.KockazatTipus,
            };

            var dataRow = new TableRow();
            // Space preserve keeps leading and trailing spaces in cell text, which Word would
            // otherwise drop.
            for (int i = 0; i < cells.Length; i++)
                dataRow.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableCell(
                    WordReportBuilder.CellProperties(60, rowBg, false, colWidths[i]),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(14, false, false, "374151", null),
                        new Text(cells[i]) { Space = SpaceProcessingModeValues.Preserve }))));
            table.AppendChild(dataRow);
        }

        // The table is appended directly to the body rather than through a builder helper, and the
        // colour legend paragraph follows it.
        b.Body.AppendChild(table);
        b.AddParagraph(
            "Szín: narancs = fordulónap előtti késő könyvelés, " +
            "kék = fordulónap utáni visszadátumozás, piros = más időszakba könyvelt.",
            false, true, 15, "4B5563", 80);
    }
}
