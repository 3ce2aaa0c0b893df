/*
 * Builds a Word (.docx) audit working paper for one monetary unit sampling run, using a
 * MusSamplingViewModel and the currently open company's details. Export creates the package and
 * then appends sections in a fixed order through a WordReportBuilder: heading, identification,
 * parameters, population, and the UEL block with an optional taint table and decision box. After
 * that come the optional AI and checklist sections, then the sample items and the signature block.
 * Section numbers after 4 are counted at run time, so a skipped optional section leaves no gap.
 * The private helpers assemble tables directly from OpenXml elements and append them to the
 * builder's Body, so tables and builder paragraphs appear in call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NortaLio.Models;
using NortaLio.ViewModels;
using Wp = DocumentFormat.OpenXml.Wordprocessing;

namespace NortaLio.Helpers
{
    public static class MusWordExportService
    {
        /// <summary>
        /// One shared theme is handed to every builder that Export creates. The helpers also read
        /// PrimaryColor directly to shade table header cells, so the headers match the builder's
        /// own styling.
        /// </summary>
        private static readonly WordReportTheme Theme = new WordReportTheme
        {
            PrimaryColor     = "7C3AED",
            SubtitleColor    = "D8B4FE",
            TableWidthMode   = TableWidthMode.Percent
        };

        /// <summary>
        /// Colours are six-digit hex RGB strings without a leading '#', the form the OpenXml
        /// shading and colour attributes take here.
        /// </summary>
        private const string ColorGreen600 = "16A34A";
        private const string ColorRed600   = "DC2626";
        /// <summary>
        /// Background for certainty-item rows in both the taint table and the sample table.
        /// Ordinary rows stay white.
        /// </summary>
        private const string ColorAmber50  = "FFFBEB";
        /// <summary>
        /// Passed to AddAiAnalysisSection together with the AI text, so the warning only appears
        /// when an AI section is written.
        /// </summary>
        private const string AiWarning =
            "⚠️ A fenti szöveg mesterséges intelligencia által generált elemzés. Kötelező könyvvizsgálói felülvizsgálat szükséges a végleges dokumentumba kerülés előtt.";

        public static void Export(string filePath, MusSamplingViewModel vm)
        {
            // The using declaration disposes the package when Export returns, which closes the
            // file. An exception partway through still releases the handle.
            using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);

            MainDocumentPart mainPart = doc.AddMainDocumentPart();
            // The body has to exist before the builder is created, because the builder receives it
            // and every section is appended to it.
            mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Wp.Body());
            Wp.Body body = mainPart.Document.Body;

            // Sizes are in twentieths of a point, so a 1134 margin is 1134/1440 inch, about 2 cm.
            // The object is built here so the footer can be attached to it, but it is appended
            // only at the very end because it must be the body's last child.
            var sectionProps = new SectionProperties(
                new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 851U });

            // Every section below goes through this builder, and the order of calls is the order
            // of content in the document.
            var b = new WordReportBuilder(mainPart, body, Theme);

            // ── Cím ──────────────────────────────────────────────────────────
            b.AddHeading("MUS – Monetary Unit Sampling", "Könyvvizsgálati munkadokumentum  •  ISA 530");

            // ── 1. Dokumentum azonosítás ──────────────────────────────────────
            var dbInfo = AppSettings.Instance.OpenCompanyInfo;
            // When no company is open, dbInfo is null and both company rows fall back to "–". The
            // sample name and code are written as the view model holds them.
            b.AddSectionTitle("1. Dokumentum azonosítás");
            b.AddKeyValueTable(new List<(string, string)>
            {
                ("Cég neve",       dbInfo?.Cegnev ?? "–"),
                ("Adószám",        dbInfo?.Adoszam ?? "–"),
                ("Minta neve",     vm.SampleName),
                ("Minta azonosítója", vm.CurrentSampleCode),
                ("Forrás lekérdezés", vm.SelectedSavedQueryResult?.Name ?? "–"),
                ("Exportálva",     DateTime.Now.ToString("yyyy. MM. dd. HH:mm")),
            });

            // ── 2. Mintavételi paraméterek ────────────────────────────────────
            b.AddSectionTitle("2. Mintavételi paraméterek");
            // The confidence level always leads the table, and the optional materiality rows
            // follow it.
            var paramRows = new List<(string, string)>
            {
                ("Megbízhatósági szint", vm.SelectedConfidenceLevel?.DisplayName ?? "–"),
            };
            // A row is added only for a positive value, so zero means "not set" and the row is
            // left out rather than printed as "0 Ft". N0 formats with the current culture's group
            // separator and no decimals.
            if (vm.OverallMateriality > 0)
                paramRows.Add(("Teljes lényegesség (Overall materiality)", $"{vm.OverallMateriality:N0} Ft"));
            if (vm.TolerableMisstatementPercentage > 0)
                paramRows.Add(("Tűréshatár aránya a teljes lényegességből", $"{vm.TolerableMisstatementPercentage:N2}%"));
            paramRows.Add(("Tűréshatár (Tolerable Misstatement)", $"{vm.TolerableMisstatement:N0} Ft"));
            paramRows.Add(("Várható hiba (Expected Misstatement)", $"{vm.ExpectedMisstatement:N0} Ft"));
            paramRows.Add(("Összeg oszlop", vm.ValueColumnName));
            // The column name is shown only when grouping is switched on and a non-blank name is
            // set. For example, UseGroupBy true with an empty name still prints "nincs".
            paramRows.Add(("Csoportosítás", vm.UseGroupBy && !string.IsNullOrWhiteSpace(vm.GroupByColumnName) ? vm.GroupByColumnName : "nincs"));
            paramRows.Add(("Ellenőrzési lista csoportosítása", vm.UseReportingGroup && !string.IsNullOrWhiteSpace(vm.ReportingGroupColumnName) ? vm.ReportingGroupColumnName : "nincs"));
            // Any mode other than UseAbsolute is reported as exclusion.
            paramRows.Add(("Negatív értékek kezelése", vm.NegativeValueHandling == NegativeValueHandling.UseAbsolute ? "Abszolút érték" : "Kizárás"));
            b.AddKeyValueTable(paramRows);

            // ── 3. Populáció és mintavétel ────────────────────────────────────
            b.AddSectionTitle("3. Populáció és mintavétel");
            var sampleRows = new List<(string, string)>
            {
                ("Populáció összege",    vm.PopulationTotalResultText),
                ("Mintavételi intervallum", vm.SamplingIntervalText),
                ("Véletlen kezdőpont",   vm.RandomStartText),
                ("Kiválasztott tételek", vm.SampleSizeText),
            };
            // Adds the unique-count row only when a reporting group result exists. Its label is
            // built from the column name, so it matches the checklist section heading.
            if (vm.HasReportingGroupResult)
                sampleRows.Add(($"Egyedi {vm.ReportingGroupColumnName}", vm.UniqueReportingGroupCountText));
            b.AddKeyValueTable(sampleRows);

            // ── 4. UEL ────────────────────────────────────────────────────────
            b.AddSectionTitle("4. UEL – Felső hibahatár (Upper Error Limit)");
            // Without a UEL result the section is kept but holds only an explanatory paragraph, so
            // the numbering of sections 1–4 never changes.
            if (vm.HasUelResult)
            {
                // Writes the summary rows first, then the per-item taint detail, then the decision
                // box.
                AddUelSummaryTable(b, vm);

                // Taint részletek
                if (vm.UelTaintDetails.Any())
                {
                    b.AddParagraph("Hibás tételek részletezése:", bold: true, fontSize: 18, color: "374151", spacingAfter: 120);
                    AddTaintTable(b, vm.UelTaintDetails);
                }

                // Döntés keret
                string decision = vm.UelIsAcceptable ? "ELFOGADHATÓ" : "ELUTASÍTANDÓ";
                // Green for an acceptable population and red otherwise. The same colour is used
                // for the box border and its cell shading.
                string decColor = vm.UelIsAcceptable ? ColorGreen600 : ColorRed600;
                AddDecisionBox(b, decision, decColor,
                    vm.UelIsAcceptable
                        ? "A felső hibahatár (UEL) nem haladja meg a tűréshatárt, a populáció könyvvizsgálati szempontból elfogadható."
                        : "A felső hibahatár (UEL) meghaladja a tűréshatárt. Kiterjesztett vizsgálat vagy kiegészítő eljárások szükségesek.");
            }
            else
            {
                b.AddParagraph("UEL számítás nem áll rendelkezésre (a vizsgált összegek hiányoznak).",
                    false, true, 18, "374151", 0);
            }

            // Sections 1–4 are always present. From here on, each optional section that is written
            // increments sec, so the AI section present and the checklist absent gives AI 5,
            // sample items 6, signature 7.
            int sec = 5;

            // ── AI elemzés ────────────────────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(vm.AiAnalysisText))
            {
                // Blank or whitespace-only AI text skips this whole section without using up a
                // number.
                b.AddSectionTitle($"{sec}. AI Könyvvizsgálati Következtetés");
                b.AddAiAnalysisSection(vm.AiAnalysisText, vm.AiAnalysisMetaText, AiWarning);
                sec++;
            }

            // ── Ellenőrzési lista ──────────────────────────────────────────────
            if (vm.HasReportingGroupResult)
            {
                // The same flag that added the unique-count row controls this section, so the
                // checklist only appears when that row does.
                b.AddSectionTitle($"{sec}. Ellenőrzési lista – Egyedi {vm.ReportingGroupColumnName}");
                AddAuditChecklistTable(b, vm);
                sec++;
            }

            // ── Mintaelemek ────────────────────────────────────────────────────
            b.AddSectionTitle($"{sec}. Kiválasztott mintaelemek (részletes)");
            // Written unconditionally, so the sample item table always appears even when the item
            // list is empty. In that case it holds only the header row.
            AddSampleItemsTable(b, vm);
            sec++;

            // ── Aláírási blokk ────────────────────────────────────────────────
            b.AddSectionTitle($"{sec}. Könyvvizsgáló aláírása");
            AddSignatureSection(b);

            // The footer is wired to sectionProps before sectionProps is appended, and only then
            // is the document saved, so the footer is in place when the section properties reach
            // the body.
            b.AddFooter(sectionProps, $"MUS {vm.CurrentSampleCode}  •  {vm.SampleName}  •  ");
            body.AppendChild(sectionProps);
            mainPart.Document.Save();
        }

        // ── UEL összefoglaló táblázat ─────────────────────────────────────────

        private static void AddUelSummaryTable(WordReportBuilder b, MusSamplingViewModel vm)
        {
            // Tolerable misstatement is formatted here from the number, while the other four
            // values come as prepared display text from the view model.
            b.AddKeyValueTable(new List<(string, string)>
            {
                ("Alap pontosság (Basic Precision)",          vm.BasicPrecisionText),
                ("Vetített hiba (Projected Error)",           vm.ProjectedErrorText),
                ("Tűréshatár (Tolerable Misstatement)",       $"{vm.TolerableMisstatement:N0} Ft"),
                ("UEL (Upper Error Limit)",                   vm.UelText),
                ("Vizsgált tételek",                          vm.UelCompletionText),
            });
        }

        // ── Taint táblázat ────────────────────────────────────────────────────

        private static void AddTaintTable(WordReportBuilder b, IEnumerable<MusTaintDetail> items)
        {
            // Border width 1 in light grey, at the builder's default table width, matching the
            // other data tables.
            var table = new Wp.Table();
            table.AppendChild(WordReportBuilder.CreateTableProperties(1, "E5E7EB", b.DefaultTableWidth()));

            // Eight columns, and the cells array below must list values in the same order or the
            // columns shift.
            string[] headers = ["Azonosító", "Típus", "Könyvelt (Ft)", "Vizsgált (Ft)",
                                 "Eltérés (Ft)", "Taint %", "Inkr. f.", "Vetített hiba (Ft)"];
            var headerRow = new Wp.TableRow();
            foreach (string h in headers)
                headerRow.AppendChild(new Wp.TableCell(
                    WordReportBuilder.CellProperties(80, Theme.PrimaryColor),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(16, bold: true, color: "FFFFFF"),
                        new Text(h)))));
            table.AppendChild(headerRow);

            foreach (MusTaintDetail item in items)
            {
                // A certainty item gets the amber background so it stands out from the sampled
                // items.
                string rowBg = item.IsCertainty ? ColorAmber50 : "FFFFFF";
                var row = new Wp.TableRow();
                string[] cells =
                [
                    item.GroupKey,
                    item.TypeDisplay,
                    item.ItemValueDisplay,
                    item.AuditedAmountDisplay,
                    item.DifferenceDisplay,
                    item.TaintPctDisplay,
                    item.IncrFactorDisplay,
                    item.ProjectedErrorDisplay
                ];
                foreach (string cell in cells)
                    row.AppendChild(new Wp.TableCell(
                        WordReportBuilder.CellProperties(80, rowBg),
                        new Paragraph(new Run(
                            WordReportBuilder.RunProperties(16, color: "374151"),
                            new Text(cell)))));
                table.AppendChild(row);
            }

            // The table goes straight onto the body, after the bold caption paragraph written by
            // Export.
            b.Body.AppendChild(table);
        }

        // ── Mintaelemek táblázat ───────────────────────────────────────────────

        private static void AddSampleItemsTable(WordReportBuilder b, MusSamplingViewModel vm)
        {
            // Read once so that the header and every row make the same decision about the extra
            // column.
            bool hasReportingGroup = vm.HasReportingGroupResult;

            var table = new Wp.Table();
            table.AppendChild(WordReportBuilder.CreateTableProperties(1, "E5E7EB", b.DefaultTableWidth()));

            var headers = new List<string> { "#", "Bizonylat / Azonosító" };
            // The reporting group column is placed third, after "#" and the identifier. Row cells
            // insert their value at the same position, which keeps headers and values aligned.
            if (hasReportingGroup) headers.Add(vm.ReportingGroupColumnName!);
            headers.AddRange(["Összeg (Ft)", "Kumulált (Ft)", "Típus", "Vizsgált (Ft)", "Eltérés (Ft)", "Megjegyzés"]);

            var headerRow = new Wp.TableRow();
            foreach (string h in headers)
                headerRow.AppendChild(new Wp.TableCell(
                    WordReportBuilder.CellProperties(80, Theme.PrimaryColor),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(16, bold: true, color: "FFFFFF"),
                        new Text(h)))));
            table.AppendChild(headerRow);

            foreach (MusSampleItem item in vm.SampleItems)
            {
                string rowBg = item.IsCertaintyItem ? ColorAmber50 : "FFFFFF";
                var row = new Wp.TableRow();

                var cells = new List<string> { item.SorszamDisplay, item.GroupKeyDisplay };
                // A missing reporting key prints "–" so the cell count still matches the header
                // count.
                if (hasReportingGroup) cells.Add(item.ReportingKey ?? "–");
                cells.AddRange(new[]
                {
                    item.ItemValueDisplay, item.CumulativeValueDisplay, item.CertaintyDisplay,
                    item.AuditedAmount.HasValue ? $"{item.AuditedAmount.Value:N0}" : "–",
                    item.DifferenceDisplay,
                    item.AuditNote ?? ""
                });

                foreach (string cell in cells)
                    row.AppendChild(new Wp.TableCell(
                        WordReportBuilder.CellProperties(80, rowBg),
                        new Paragraph(new Run(
                            WordReportBuilder.RunProperties(16, color: "374151"),
                            new Text(cell ?? "")))));
                table.AppendChild(row);
            }

            b.Body.AppendChild(table);
        }

        // ── Ellenőrzési lista ──────────────────────────────────────────────────

        private static void AddAuditChecklistTable(WordReportBuilder b, MusSamplingViewModel vm)
        {
            // Collects sampled reporting keys, ignoring nulls and merging case variants with the
            // first seen spelling kept. For example, "ab1", "AB1" and "x" give ["ab1", "x"], a
            // count of 2. Sorting then uses the default string comparer.
            var uniqueKeys = vm.SampleItems
                .Where(i => i.ReportingKey != null)
                .Select(i => i.ReportingKey!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k)
                .ToList();

            // The count printed here is the length of this deduplicated list.
            b.AddParagraph(
                $"Az alábbi {uniqueKeys.Count:N0} egyedi {vm.ReportingGroupColumnName} tartalmaz kiválasztott mintaelemet. " +
                $"Ezeket szükséges előkeresni és vizsgálatnak alávetni.",
                color: "374151", spacingAfter: 80);

            var table = new Wp.Table();
            table.AppendChild(WordReportBuilder.CreateTableProperties(1, "E5E7EB", b.DefaultTableWidth()));

            string[] headers = ["#", vm.ReportingGroupColumnName!];
            var headerRow = new Wp.TableRow();
            foreach (string h in headers)
                headerRow.AppendChild(new Wp.TableCell(
                    WordReportBuilder.CellProperties(80, Theme.PrimaryColor),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(16, bold: true, color: "FFFFFF"),
                        new Text(h)))));
            table.AppendChild(headerRow);

            // Rows alternate white and light grey by index, and the numbering starts at 1.
            for (int i = 0; i < uniqueKeys.Count; i++)
            {
                string bg = i % 2 == 0 ? "FFFFFF" : "F3F4F6";
                var row = new Wp.TableRow();
                row.AppendChild(new Wp.TableCell(
                    WordReportBuilder.CellProperties(80, bg),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(16, color: "4B5563"),
                        new Text($"{i + 1}.")))));
                // Keys are printed bold in Consolas so that identifiers are easy to read and to
                // match.
                row.AppendChild(new Wp.TableCell(
                    WordReportBuilder.CellProperties(80, bg),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(16, bold: true, color: "374151", font: "Consolas"),
                        new Text(uniqueKeys[i])))));
                table.AppendChild(row);
            }

            b.Body.AppendChild(table);
        }

        // ── Döntés keret ──────────────────────────────────────────────────────

        private static void AddDecisionBox(WordReportBuilder b, string decision, string color, string explanation)
        {
            // Adds space between the preceding table or paragraph and the box.
            b.AddEmptyParagraph(160); // kis térköz

            var table = new Wp.Table();
            // A single-cell table with a thick border in the decision colour. The cell is shaded
            // with the same colour, so it reads as a solid coloured box with white text.
            table.AppendChild(WordReportBuilder.CreateTableProperties(8, color, b.DefaultTableWidth()));

            var row = new Wp.TableRow();
            var cell = new Wp.TableCell(
                WordReportBuilder.CellProperties(160, color),
                new Paragraph(new Run(
                    WordReportBuilder.RunProperties(36, bold: true, color: "FFFFFF"),
                    new Text("Döntés: " + decision))),
                new Paragraph(new Run(
                    WordReportBuilder.RunProperties(18, color: "FEF9FF"),
                    new Text(explanation))));
            row.AppendChild(cell);
            table.AppendChild(row);
            b.Body.AppendChild(table);
        }

        // ── Aláírási blokk ────────────────────────────────────────────────────

        private static void AddSignatureSection(WordReportBuilder b)
        {
            // A large gap before the signature row leaves room after the sample table.
            b.AddEmptyParagraph(400);
            var table = new Wp.Table();
            // Border width 0, so the three cells are separated only by their grey shading.
            table.AppendChild(WordReportBuilder.CreateTableProperties(0, "E5E7EB", b.DefaultTableWidth()));

            var row = new Wp.TableRow();
            foreach (string label in new[] { "Könyvvizsgáló neve:", "Aláírás:", "Dátum:" })
            {
                // Each cell holds a bold label followed by two paragraphs containing a single
                // space, which leaves blank lines for a handwritten entry below the label.
                var cell = new Wp.TableCell(
                    WordReportBuilder.CellProperties(120, "F3F4F6"),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(18, bold: true, color: "374151"),
                        new Text(label))),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(18, color: "374151"),
                        new Text(" "))),
                    new Paragraph(new Run(
                        WordReportBuilder.RunProperties(18, color: "374151"),
                        new Text(" "))));
                row.AppendChild(cell);
            }
            table.AppendChild(row);
            b.Body.AppendChild(table);
            // A closing note follows the signature table. It is the last body content before the
            // section properties.
            b.AddParagraph("A dokumentum a Business Data Wizard alkalmazásból lett exportálva az ISA 530 szabvány szerint.",
                false, true, 16, "9CA3AF", 200);
        }

    }
}
