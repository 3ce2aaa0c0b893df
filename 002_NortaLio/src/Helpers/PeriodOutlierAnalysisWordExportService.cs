/*
 * Writes a period-outlier analysis to a new Word document at the given path: a heading, a
 * parameter table, a summary table, a colour-coded table of outlier rows and, when there is AI
 * text, an AI analysis section, all on a landscape page. Export drives a WordReportBuilder bound
 * to the main part and body. AddOutlierTable builds its table by hand and appends it to that same
 * body. The section properties are created first, handed to AddFooter, and appended only after all
 * content and styles are added, just before saving.
 */
using NortaLio.Models;
using NortaLio.ViewModels;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace NortaLio.Helpers;

public static class PeriodOutlierAnalysisWordExportService
{
    /// <summary>
    /// Fixed theme shared by every export; the key and value column widths sum to PageWidth (4200 +
    /// 10207 = 14407).
    /// </summary>
    private static readonly WordReportTheme Theme = new()
    {
        PrimaryColor    = "C026D3",  // fuchsia – kiugrás-elemzés
        SubtitleColor   = "F5D0FE",
        PageWidth       = 14407,
        KeyColWidth     = 4200,
        ValueColWidth   = 10207,
        TableWidthMode  = TableWidthMode.Dxa,
        KeyValueFontSize     = 16,
        HeadingTrailingSpace = 120
    };

    /// <summary>
    /// Light row fills, as hex RGB, that AddOutlierTable uses for high-risk, medium-risk and other
    /// outlier rows.
    /// </summary>
    private const string ColorRed50    = "FEF2F2";
    private const string ColorOrange50 = "FFF7ED";
    private const string ColorBlue50   = "EFF6FF";

    /// <summary>
    /// The using declaration disposes the package when the method ends, so the file is closed only
    /// after Save has run.
    /// </summary>
    public static void Export(string filePath, PeriodOutlierAnalysisModel vm)
    {
        using var wordDoc  = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var mainPart       = wordDoc.AddMainDocumentPart();
        mainPart.Document  = new Document(new Body());
        var body           = mainPart.Document.Body!;

        // The page is landscape, wider than it is tall, with equal 850 margins in OpenXML
        // twentieths of a point. It is passed to AddFooter first and appended to the body last.
        var sectionProps = new SectionProperties(
            new PageSize
            {
                Width  = 16838U,
                Height = 11906U,
                Orient = PageOrientationValues.Landscape
            },
            new PageMargin
            {
                Top = 850, Bottom = 850,
                Left = 850, Right = 850
            }
        );

        var b = new WordReportBuilder(mainPart, body, Theme);

        b.AddHeading(
            "Szokatlan időszaki kiugrások elemzése",
            "AuditXML és NAV adatok havi forgalmi, illetve darabszám kiugrásainak összehasonlító vizsgálata");

        // ── 1. Elemzési paraméterek ───────────────────────────────────────
        var companyInfo = AppSettings.Instance.OpenCompanyInfo;
        b.AddSectionTitle("1. Elemzési paraméterek");
        // A dash replaces missing company info, data source or analysis selection, and the journal
        // and NAV rows show a dash unless that source is selected. An open date bound shows as
        // "...", and numbers use the current culture.
        b.AddKeyValueTable(
            ("Cég neve",              companyInfo?.Cegnev ?? "–"),
            ("Adószám",               companyInfo?.Adoszam ?? "–"),
            ("Adatforrás",            vm.SelectedDataSource?.DisplayName ?? "–"),
            ("Elemzés típusa",        vm.SelectedAnalysis?.DisplayName ?? "–"),
            ("Küszöb",               $"{vm.ThresholdPct}%"),
            ("Minimum előzmény hónap", vm.MinHistoryPeriods.ToString()),
            ("Minimum havi összeg",   $"{vm.MinimumAmount:N0} Ft"),
            ("Top N",                 vm.TopN.ToString()),
            ("Napló szűrés",          vm.IsAuditXmlSelected ? vm.SelectedNaplokText : "–"),
            ("NAV irány",             vm.IsNavSelected ? vm.SelectedInvoiceDirection : "–"),
            ("Dátumszűrés",          $"{vm.FromDate?.ToString("yyyy. MM. dd.") ?? "..."} – {vm.ToDate?.ToString("yyyy. MM. dd.") ?? "..."}"),
            ("Exportálva",            DateTime.Now.ToString("yyyy. MM. dd. HH:mm"))
        );

        // ── 2. Összesítés ────────────────────────────────────────────────
        b.AddSectionTitle("2. Összesítés");
        // Summary values arrive as preformatted strings from the model; only the currency suffix
        // is added here.
        b.AddKeyValueTable(
            ("Kiugró esetek",    vm.OutlierCountText),
            ("Magas kockázat",   vm.HighRiskCountText),
            ("Maximum eltérés",  vm.MaxDeviationText),
            ("Érintett összeg",  vm.AffectedAmountText + " Ft"),
            ("Következtetés",    vm.AnalysisConclusion)
        );

        // ── 3. Adattábla ─────────────────────────────────────────────────
        b.AddSectionTitle("3. Azonosított időszaki kiugrások");
        AddOutlierTable(b, vm);

        // ── 4. AI elemzés ─────────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(vm.AiAnalysisText))
        {
            // The AI section, and with it section number 4, appears only when the analysis text
            // has non-whitespace content.
            b.AddSectionTitle("4. AI elemzés");
            b.AddAiAnalysisSection(vm.AiAnalysisText, vm.AiAnalysisMetaText);
        }

        b.AddFooter(sectionProps,
            $"Időszaki kiugrások elemzése  •  {DateTime.Now:yyyy.MM.dd}  •  ");
        b.AddMinimalStyles();
        // This is appended after every table and paragraph because WordprocessingML expects the
        // body's section properties to be its final element.
        body.AppendChild(sectionProps);
        mainPart.Document.Save();
    }

    /// <summary>
    /// Builds a fixed-layout, full-width table with one header row and one row per model row. A
    /// legend paragraph explaining the fills follows it.
    /// </summary>
    private static void AddOutlierTable(WordReportBuilder b, PeriodOutlierAnalysisModel vm)
    {
        var table = new Table();
        table.AppendChild(WordReportBuilder.CreateTableProperties(
            borderSize: 1, borderColor: "E5E7EB",
            width: WordReportBuilder.TableWidthPercent(100), fixedLayout: true));

        // The 13 headers match, by position, the 13 cell values built for each row below, so
        // adding a column means changing both arrays in the same order.
        var headers = new[]
        {
            "Időszak", "Adatforrás", "Elemzés", "Dimenzió",
            "Aktuális összeg", "Történeti átlag", "Eltérés %",
            "Aktuális db", "Átlag db", "Db eltérés %", "Z-score",
            "Előzmény hó", "Kockázat"
        };

        var headerRow = new TableRow();
        foreach (var h in headers)
            headerRow.AppendChild(new TableCell(
                WordReportBuilder.CellProperties(70, Theme.PrimaryColor),
                new Paragraph(new Run(
                    WordReportBuilder.RunProperties(14, true, false, "FFFFFF"),
                    new Text(h)))));
        table.AppendChild(headerRow);

        foreach (var row in vm.Rows)
        {
            // A row is red for "Magas", orange for "Közepes", otherwise blue if either deviation
            // is zero or more, else white. For example, a row with amount -10% and count 5% gets
            // blue, while -10% and -3% stays white. Risk text must match exactly.
            var bg = row.RiskLevel == "Magas"   ? ColorRed50 :
                     row.RiskLevel == "Közepes" ? ColorOrange50 :
                     (row.AmountDeviationPct >= 0 || row.CountDeviationPct >= 0) ? ColorBlue50 : "FFFFFF";

            // Amounts have no decimals, averages and percentages have one, and the Z-score has
            // two, all in the current culture.
            var cells = new[]
            {
                row.PeriodLabel,
                row.SourceLabel,
                row.AnalysisLabel,
                row.DimensionLabel,
                row.CurrentAmount.ToString("N0"),
                row.HistoricalAverageAmount.ToString("N0"),
                $"{row.AmountDeviationPct:N1}%",
                row.CurrentCount.ToString(),
                row.HistoricalAverageCount.ToString("N1"),
                $"{row.CountDeviationPct:N1}%",
                row.ZScore.ToString("N2"),
                row.HistoricalPeriods.ToString(),
                row.RiskLevel
            };

            var tr = new TableRow();
            // Preserve stops Word from dropping leading or trailing spaces in a value.
            foreach (var cell in cells)
                tr.AppendChild(new TableCell(
                    WordReportBuilder.CellProperties(55, bg),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(13, color: "374151"),
                        new Text(cell) { Space = SpaceProcessingModeValues.Preserve }))));
            table.AppendChild(tr);
        }

        // The table goes straight onto the builder's body, so it lands right after the section
        // title added before the call.
        b.Body.AppendChild(table);
        b.AddParagraph("Szín: piros = magas kockázat, narancs = közepes kockázat, kék = egyéb kiugrás.",
            italic: true, fontSize: 15, color: "4B5563", spacingAfter: 80);
    }
}
