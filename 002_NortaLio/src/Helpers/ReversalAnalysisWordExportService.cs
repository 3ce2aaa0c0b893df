/*
 * Writes the reversal analysis held by a ReversalAnalysisViewModel to a new Word document at the
 * given path, using the Open XML SDK. Export creates the package and an A4 page section, then
 * drives a WordReportBuilder in order: heading, parameter and summary tables, optional statistics,
 * the per-row table from AddReversalTable, an optional AI section, then footer and styles. Section
 * numbers shift depending on whether the statistics block appears. The column widths are chosen so
 * the row table exactly fills the page text width held in Theme.
 */
using System.IO;
using System.Windows;
using NortaLio.Models;
using NortaLio.ViewModels;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace NortaLio.Helpers;

public static class ReversalAnalysisWordExportService
{
    /// <summary>
    /// Shared by Export and AddReversalTable; Dxa mode replaces the Percent default, so widths are
    /// absolute twentieths of a point.
    /// </summary>
    private static readonly WordReportTheme Theme = new()
    {
        PrimaryColor = "4F46E5",
        SubtitleColor = "C7D2FE",
        TableWidthMode = TableWidthMode.Dxa
    };

    /// <summary>
    /// Light row backgrounds for the two detection kinds that AddReversalTable matches by prefix.
    /// </summary>
    private const string ColorRed50 = "FEF2F2";
    private const string ColorOrange50 = "FFF7ED";

    /// <summary>
    /// Grid widths in twentieths of a point: 1000+850+550+950+680+680+1500+1800+1911 = 9921, which
    /// equals Theme.PageWidth and the A4 width 11906 minus the 1134 and 851 margins.
    /// </summary>
    private const int ColBizszam = 1000;
    private const int ColDatum = 850;
    private const int ColKeses = 550;
    private const int ColOsszeg = 950;
    private const int ColTszamla = 680;
    private const int ColKszamla = 680;
    private const int ColPartner = 1500;
    private const int ColSzoveg = 1800;
    private const int ColDetektalas = 1911;

    public static void Export(string filePath, ReversalAnalysisViewModel vm)
    {
        // The using declaration disposes the package when Export returns, which closes the file.
        using var document = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        var body = mainPart.Document.Body!;

        // A4 portrait in twips. It is built first so AddFooter can receive it, but it is appended
        // only at the end, because a body-level section must be the body's last child.
        var sectionProps = new SectionProperties(
            new PageSize { Width = 11906u, Height = 16838u },
            new PageMargin { Top = 1134, Bottom = 1134, Left = 1134u, Right = 851u });

        var b = new WordReportBuilder(mainPart, body, Theme);

        b.AddHeading("Sztornó / korrekciós tételek elemzése",
            "Visszavont, helyesbített és tükrözött T/K páros könyvelések azonosítása  •  ISA 240");

        // ── 1. Elemzési paraméterek ──────────────────────────
        var dbInfo = AppSettings.Instance.OpenCompanyInfo;
        b.AddSectionTitle("1. Elemzési paraméterek");
        b.AddKeyValueTable(new List<(string, string)>
        {
            ("Cég neve", dbInfo?.Cegnev ?? "–"),
            ("Adószám", dbInfo?.Adoszam ?? "–"),
            ("Exportálva", DateTime.Now.ToString("yyyy. MM. dd. HH:mm")),
            ("Negatív összeg módszer", vm.IncludeNegativeAmount ? "Bekapcsolva" : "Kikapcsolva"),
            ("Kulcsszó keresés", vm.IncludeKeywordSearch ? "Bekapcsolva" : "Kikapcsolva"),
            ("T/K pár keresés", vm.IncludePairSearch ? "Bekapcsolva" : "Kikapcsolva")
        });

        // ── 2. Összesítő ──────────────────────────────────────
        b.AddSectionTitle("2. Összesítés");
        b.AddKeyValueTable(new List<(string, string)>
        {
            ("Negatív összeg", vm.NegativeCountText),
            ("Kulcsszó egyezés", vm.KeywordCountText),
            ("T/K pár egyezés", vm.PairCountText),
            ("Összes találat", vm.TotalCountText),
            ("Következtetés", vm.AnalysisConclusion)
        });

        // ── 3. Késés statisztika ──────────────────────────────
        var lateEntries = vm.Rows.Where(r => r.KesesiNapok > 0).ToList();
        // Guarded because Average and Max throw on an empty sequence. When no row has a positive
        // KesesiNapok, the whole section is left out.
        if (lateEntries.Count > 0)
        {
            b.AddSectionTitle("3. Rögzítési késés statisztika");
            b.AddKeyValueTable(new List<(string, string)>
            {
                ("Késéssel rögzített tételek", $"{lateEntries.Count} db"),
                ("Átlagos késés", $"{lateEntries.Average(r => r.KesesiNapok):N1} nap"),
                ("Maximális késés", $"{lateEntries.Max(r => r.KesesiNapok)} nap")
            });
        }

        // ── Azonosított tételek ───────────────────────────────
        int sec = lateEntries.Count > 0 ? 4 : 3;
        // This section is 4 after the statistics section, otherwise 3. The later sec++ gives the
        // AI section 5 or 4, and that number goes unused when there is no AI text.
        b.AddSectionTitle($"{sec}. Azonosított sztornó / korrekciós tételek");
        AddReversalTable(b, vm);

        // ── AI analízis ───────────────────────────────────────
        sec++;
        // Blank or whitespace-only AI text omits the section, title included.
        if (!string.IsNullOrWhiteSpace(vm.AiAnalysisText))
        {
            b.AddSectionTitle($"{sec}. AI kockázatértékelés (ISA 240)");
            b.AddAiAnalysisSection(vm.AiAnalysisText, vm.AiAnalysisMetaText);
        }

        b.AddFooter(sectionProps,
            $"Sztornó / korrekció elemzés  •  ISA 240  •  {DateTime.Now:yyyy.MM.dd}  •  ");

        b.AddMinimalStyles();
        body.AppendChild(sectionProps);
        mainPart.Document.Save();
    }

    // ───────────────────────── Table builder ─────────────────────────

    private static void AddReversalTable(WordReportBuilder b, ReversalAnalysisViewModel vm)
    {
        var table = new Table();
        // Table width is PageWidth (9921), the same as the grid sum, so table and column widths
        // agree.
        table.AppendChild(WordReportBuilder.CreateTableProperties(1, "E5E7EB", WordReportBuilder.TableWidthDxa(Theme.PageWidth)));

        table.AppendChild(new TableGrid(
            new GridColumn { Width = $"{ColBizszam}" },
            new GridColumn { Width = $"{ColDatum}" },
            new GridColumn { Width = $"{ColKeses}" },
            new GridColumn { Width = $"{ColOsszeg}" },
            new GridColumn { Width = $"{ColTszamla}" },
            new GridColumn { Width = $"{ColKszamla}" },
            new GridColumn { Width = $"{ColPartner}" },
            new GridColumn { Width = $"{ColSzoveg}" },
            new GridColumn { Width = $"{ColDetektalas}" }));

        string[] headers = ["Bizonylatszám", "Dátum", "Kés.(n.)", "Összeg (Ft)", "T.számla", "K.számla", "Partner", "Szöveg", "Detektálás módja"];
        // Same order as the grid and the headers; every cell repeats its column width.
        int[] widths = [ColBizszam, ColDatum, ColKeses, ColOsszeg, ColTszamla, ColKszamla, ColPartner, ColSzoveg, ColDetektalas];

        var hr = new TableRow();
        for (int i = 0; i < headers.Length; i++)
            hr.AppendChild(new TableCell(
                WordReportBuilder.CellProperties(80, Theme.PrimaryColor, width: widths[i]),
                new Paragraph(new Run(WordReportBuilder.RunProperties(14, bold: true, color: "FFFFFF"), new Text(headers[i])))));
        table.AppendChild(hr);

        foreach (var r in vm.Rows)
        {
            // The first matching prefix wins: "Negatív…" gives red, "Kulcsszó…" gives orange, and
            // anything else gives white. The legend paragraph below the table states the same
            // mapping.
            string bg = r.DetektalasMod.StartsWith("Negatív") ? ColorRed50
                      : r.DetektalasMod.StartsWith("Kulcsszó") ? ColorOrange50
                      : "FFFFFF";

            // Must stay in header order. N0 uses the current culture, so 1234567.8 shows as
            // 1,234,568 under an English culture.
            string[] texts = [
                r.Bizszam, r.TeljdatumFormatted, r.KesesiNapok.ToString(),
                r.Osszeg.ToString("N0"), r.Tszamla, r.Kszamla,
                r.PartnerNev, r.Szoveg, r.DetektalasMod
            ];

            var row = new TableRow();
            // Space Preserve keeps leading and trailing spaces in data values, which Word would
            // otherwise drop.
            for (int i = 0; i < texts.Length; i++)
                row.AppendChild(new TableCell(
                    WordReportBuilder.CellProperties(60, bg, width: widths[i]),
                    new Paragraph(new Run(WordReportBuilder.RunProperties(14, false, color: "374151"), new Text(texts[i]) { Space = SpaceProcessingModeValues.Preserve }))));

            table.AppendChild(row);
        }

        b.Body.AppendChild(table);
        b.AddParagraph("Szín: piros = negatív összeg, narancs = kulcsszó egyezés, fehér = T/K pár.", italic: true, fontSize: 15, color: "4B5563", spacingAfter: 80);
    }
}
