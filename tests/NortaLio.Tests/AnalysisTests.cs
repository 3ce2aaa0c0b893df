/*
 * Tests the audit analyses against a company database and checks the Word reports three of them
 * write. Each test first sets up a company, either the prepared sample through Sample or a tiny
 * empty one filled from literal entry rows through Entries or Amounts. It then builds a view model
 * with no database path, runs its load or initialize command, and compares the rows and summary
 * texts. Some tests call an analysis service directly with explicit options instead. Docx writes a
 * report next to the company file and reads its texts back for Contains checks.
 */
using System.Data;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NortaLio.Helpers;
using SkiaSharp;
using Extent = DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent;

namespace NortaLio.Tests;

/// <summary>The audit analyses (jobs 28-32 and 34-38) and their Word exports on the sample company.</summary>
[Collection(nameof(AppSettings))]
public sealed class AnalysisTests : CompanyTest
{
    /// <summary>
    /// Path of the company under test, set by Sample or Entries; Docx writes beside it, so a test
    /// must set up its company before exporting.
    /// </summary>
    private string _db = "";

    /// <summary>
    /// Opens the prepared sample company and keeps its path for later Exec calls and reports.
    /// </summary>
    private void Sample() => _db = SampleCompany.Open();

    /// <summary>An empty company with only these entries, each "(bizid, tszamla, kszamla, osszeg, teljdatum, rogzitve, szoveg)"; document B{bizid} is dated at its first entry.</summary>
    private void Entries(params string[] rows)
    {
        // Opens a brand-new empty company, then derives one document per bizid in journal 1,
        // numbered 'B' || bizid and dated at its earliest teljdatum. This is why the assertions
        // read B1, B2 and so on; two rows with bizid 3 still make a single document B3.
        SampleCompany.Exec(_db = SampleCompany.Open(SampleCompany.CreateEmpty()), $"""
            INSERT INTO auditxml_tetelek (bizid, tszamla, kszamla, osszeg, teljdatum, rogzitve, szoveg) VALUES {string.Join(", ", rows)};
            INSERT INTO auditxml_bizonylatok (bizid, naplo, bizszam, datum) SELECT bizid, 1, 'B' || bizid, MIN(teljdatum) FROM auditxml_tetelek GROUP BY bizid;
            """);
    }

    /// <summary>
    /// Only the amount varies: every entry sits in document 1 on 529 debit / 454 credit, performed
    /// on 2024-06-03, with no recording time and empty text. For example, "7" becomes (1, '529',
    /// '454', 7, '2024-06-03', NULL, '').
    /// </summary>
    private void Amounts(params string[] amounts) => Entries([.. amounts.Select(a => $"(1, '529', '454', {a}, '2024-06-03', NULL, '')")]);

    /// <summary>Writes a report next to the company file and reads its texts back with OpenXml.</summary>
    private List<string> Docx(Action<string> export, Action<MainDocumentPart>? check = null)
    {
        // The file name is fixed, so each call overwrites the previous report in that folder.
        var path = Path.Combine(Path.GetDirectoryName(_db)!, "riport.docx");
        export(path);
        using var doc = WordprocessingDocument.Open(path, false);
        // The optional check runs on the main part while the package is still open, before the
        // texts are collected.
        check?.Invoke(doc.MainDocumentPart!);
        // Returns each Text element of the body in document order, so a Contains assertion only
        // passes when the expected string is one whole Text element.
        return [.. doc.MainDocumentPart!.Document.Body!.Descendants<Text>().Select(t => t.Text)];
    }

    [Fact]
    public async Task BenfordCountsFirstDigitsOfTheChosenColumnOnAuditXmlAndOnASavedResult()
    {
        Sample();
        // A saved query result holding only the bizid column, for five sample documents, stored as
        // an AuditXML source.
        var bizids = new DataTable();
        bizids.Columns.Add("bizid", typeof(long));
        foreach (var bizid in new[] { 4, 6, 7, 8, 14 }) bizids.Rows.Add(bizid);
        var id = new SavedQueryResultService().SaveQueryResult(_db, "Szállítói számlák", "", DataSourceType.AuditXML, "", null, bizids);

        var vm = new BenfordAnalysisViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);
        // The saved result is listed between two sources that have no saved query id.
        Assert.Equal([null, id, null], vm.DataSources.Select(s => s.SavedQueryId));
        // Counts for leading digits 1 to 9 across the whole sample; they add up to 43, the total
        // text checked below.
        Assert.Equal([13, 8, 4, 2, 5, 4, 0, 5, 2], vm.Rows.Select(r => r.ActualCount));
        // Deviation is the actual share minus the Benford share, both in percent. For digit 8 (row
        // index 7) that is 5/43·100 ≈ 11.63 minus log10(1 + 1/8)·100 ≈ 5.12, about 6.51.
        Assert.Equal(5 * 100.0 / 43 - Math.Log10(1 + 1.0 / 8) * 100, vm.Rows[7].Deviation, 9);
        Assert.Equal([4, 7, 8], vm.Rows.Where(r => r.IsSuspicious).Select(r => r.Digit));
        Assert.Equal(("43", "3"), (vm.TotalCountText, vm.SuspiciousCountText));

        // A second view model reads only the saved documents, measured on the afaalap column
        // instead of the default.
        var saved = new BenfordAnalysisViewModel { SelectedDataSource = vm.DataSources[1] };
        saved.SelectedValueColumn = saved.AvailableValueColumns.Single(c => c.ColumnName == "afaalap");
        await saved.LoadDataCommand.ExecuteAsync(null);
        // Five values in total: one leading 1, two leading 2 and two leading 8.
        Assert.Equal([1, 2, 0, 0, 0, 0, 0, 2, 0], saved.Rows.Select(r => r.ActualCount));
        Assert.Equal("Elemzett mező: Áfaalap (afaalap)", saved.AnalyzedColumnText);
    }

    [Fact]
    public async Task BenfordTakesTheFirstSignificantDigitOfFractionsRoundPowersAndNegatives()
    {
        // Expected leading digits, in order: 0.05 → 5, 0.3 → 3, 999.99 → 9, 1000 → 1, -4500 → 4, 7
        // → 7. Leading zeros and the sign are skipped, so digits 2, 6 and 8 stay at zero.
        Amounts("0.05", "0.3", "999.99", "1000", "-4500", "7");
        var vm = new BenfordAnalysisViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);

        Assert.Equal([1, 0, 1, 1, 1, 0, 1, 0, 1], vm.Rows.Select(r => r.ActualCount));
    }

    [Fact]
    public async Task RoundNumbersAreCountedPerCumulativeDivisor()
    {
        Sample();
        var vm = new RoundNumberAnalysisViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);

        // Each level counts every amount that is also counted at the levels before it. 39 of the
        // 43 amounts reach the first level, and the round-count text shows that number with its
        // share of the total.
        Assert.Equal([39, 37, 22, 16, 6, 0], vm.Rows.Select(r => r.Count));
        Assert.Equal(("43", $"{39:N0} ({39 * 100.0 / 43:N1}%)", "5"), (vm.TotalCountText, vm.RoundCountText, vm.SuspiciousCountText));
    }

    [Fact]
    public async Task RoundNumberRuleSkipsZeroAndFlagsALevelFromTwiceItsExpectedShare()
    {
        // Eleven amounts, but the total is 10 because the zero is left out. Among the rest, the
        // first-level count of 2 can only come from -10 and 20, so a negative amount is judged by
        // its size.
        Amounts("0", "1", "2", "3", "4", "-10", "20", "0.3", "5.25", "7.5", "99999.6");
        var vm = new RoundNumberAnalysisViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);

        Assert.Equal("10", vm.TotalCountText);
        Assert.Equal([2, 0, 0, 0, 0, 0], vm.Rows.Select(r => r.Count));
        Assert.Equal([true, false, false, false, false, false], vm.Rows.Select(r => r.IsSuspicious));
    }

    [Fact]
    public async Task DuplicatesGroupTheTwiceBookedSupplierInvoice()
    {
        Sample();
        var vm = new DuplicateEntriesViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);

        // Both amounts of the same supplier invoice were booked under two document numbers, so
        // each amount forms one group that lists both documents.
        Assert.Equal([(87400m, "Pannon Irodaszer Kft.", "SZSZ-2024-104, SZSZ-2024-105"), (23598m, "Pannon Irodaszer Kft.", "SZSZ-2024-104, SZSZ-2024-105")],
            vm.Rows.Select(r => (r.Osszeg, r.PartnerNev, r.Bizonylatok)));
        // Two groups, four affected rows in total, and at most two rows per group.
        Assert.Equal(("2", "4", "2"), (vm.TotalGroupsText, vm.AffectedRowsText, vm.MaxDupCountText));
    }

    [Fact]
    public async Task WeekendEntriesListWeekendDatesAndOutOfHoursRecordings()
    {
        Sample();
        var vm = new WeekendEntriesViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);

        // Each document is listed once per entry, and every sample document here has two entries.
        // When both the performance date and the recording fall on a weekend, the reasons are
        // joined with " • ".
        Assert.Equal(["SZSZ-2024-109 Korai rögzítés", "SZSZ-2024-109 Korai rögzítés", "VSZ-2024-003 Hétvégi rögzítés", "VSZ-2024-003 Hétvégi rögzítés",
            "VEGY-2024-011 Szombati teljesítés • Hétvégi rögzítés", "VEGY-2024-011 Szombati teljesítés • Hétvégi rögzítés", "VSZ-2024-002 Esti rögzítés", "VSZ-2024-002 Esti rögzítés"],
            vm.Rows.Select(r => $"{r.Bizszam} {r.Indok}"));
        // Two rows have a weekend performance date, and all eight fall outside working hours,
        // counting the weekend recordings.
        Assert.Equal(("2", "8", "8"), (vm.WeekendCountText, vm.OutsideHoursCountText, vm.TotalSuspiciousText));
    }

    [Fact]
    public async Task WeekendAndWorkingHourRules()
    {
        // 2024-06-03 is a Monday, 06-08 a Saturday, 06-09 a Sunday.
        Entries("(1, '529', '454', 1, '2024-06-03', '2024-06-03 07:59', '')", "(2, '529', '454', 1, '2024-06-03', '2024-06-03 08:00', '')",
            "(3, '529', '454', 1, '2024-06-03', '2024-06-03 17:59', '')", "(4, '529', '454', 1, '2024-06-03', '2024-06-03 18:00', '')",
            "(5, '529', '454', 1, '2024-06-09', '2024-06-10 12:00', '')", "(6, '529', '454', 1, '2024-06-04', '2024-06-08 06:00', '')",
            "(7, '529', '454', 1, '2024-06-08', NULL, '')");
        // Traced cases: 07:59 is early and 18:00 is evening, while 08:00 and 17:59 pass, so
        // working hours include 08:00 and exclude 18:00. B6 is recorded on a Saturday at 06:00 and
        // gets only the weekend reason. B5 and B7 are flagged for their weekend performance dates,
        // even though B5 was recorded on a Monday and B7 has no recording time.
        var vm = new WeekendEntriesViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);

        Assert.Equal(["B1 Korai rögzítés", "B4 Esti rögzítés", "B5 Vasárnapi teljesítés", "B6 Hétvégi rögzítés", "B7 Szombati teljesítés"],
            vm.Rows.Select(r => $"{r.Bizszam} {r.Indok}").Order());
        // The weekend count covers B5 and B7 by performance date; the out-of-hours count covers
        // B1, B4 and B6.
        Assert.Equal(("2", "3"), (vm.WeekendCountText, vm.OutsideHoursCountText));
    }

    [Fact]
    public async Task ThresholdAnalysisFindsTheFeeJustUnderOneMillionWithinABandWithoutItsEdges()
    {
        Sample();
        // The threshold input is parsed with spaces as digit grouping; with the default proximity,
        // only the 999,000 fee falls in the band.
        var vm = new ThresholdAnalysisViewModel { ThresholdInput = "1 000 000" };
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);
        var row = Assert.Single(vm.Rows);
        Assert.Equal(("SZSZ-2024-110", "Kovács és Társa Tanácsadó Bt.", 999000m), (row.Bizszam, row.PartnerNev, row.Osszeg));

        // Sets both inputs and reruns the load on the same view model, returning the amounts in
        // row order.
        async Task<decimal[]> Band(string threshold, string pct)
        {
            (vm.ThresholdInput, vm.ProximityPctInput) = (threshold, pct);
            await vm.LoadDataCommand.ExecuteAsync(null);
            return [.. vm.Rows.Select(r => r.Osszeg)];
        }

        // Dots are accepted as grouping too; a 50% band below one million also takes in 850,000
        // and 640,000.
        Assert.Equal([999000m, 850000m, 640000m], await Band("1.000.000", "50"));
        Assert.Empty(await Band("500000", "5"));
        // 60% fails validation, so no rows are loaded and the message below is the only dialog
        // shown in this test.
        Assert.Empty(await Band("999000", "60"));
        Assert.Equal("A közelségi % értéke 0–50 közé essen!", Dialogs.Messages.Single());
    }

    [Fact]
    public async Task PartnerConcentrationRanksPartnersByTurnoverAndWritesTheReport()
    {
        Sample();
        var vm = new PartnerConcentrationViewModel();
        await vm.LoadDataSourcesCommand.ExecuteAsync(null);

        // Partner totals in the expected row order, largest turnover first.
        decimal[] amounts = [6134100, 4546600, 3700800, 2000000, 1268730, 1152000, 939292, 647700];
        Assert.Equal(["Mátra Logisztika Kft.", "Dunamenti Építő Zrt.", "Alpine Handels GmbH", "Szent István Ingatlan Kft.", "Kovács és Társa Tanácsadó Bt.",
            "Pacific Components Inc.", "Pannon Irodaszer Kft.", "Balaton Vendéglátó Kft."], vm.Rows.Select(r => r.PartnerName));
        Assert.Equal(amounts, vm.Rows.Select(r => r.TotalAmount));
        Assert.Equal([2, 4, 2, 4, 1, 1, 5, 3], vm.Rows.Select(r => r.TransactionCount));
        // SharePct is the partner's total over the sum of all totals, in percent; 6,134,100 of
        // 20,389,222 is about 30.1%.
        Assert.Equal((double)(amounts[0] / amounts.Sum() * 100), vm.Rows[0].SharePct, 9);
        // The first three partners reach about 70.5% together, and adding the fourth would make
        // about 80.3%; only the first three are flagged.
        Assert.Equal([true, true, true, false, false, false, false, false], vm.Rows.Select(r => r.IsPareto80));
        Assert.Equal(("8", "3 partner", $"{amounts[..5].Sum() / amounts.Sum() * 100:N1}%"), (vm.TotalPartnersText, vm.Pareto80CountText, vm.Top5PctText));

        // A 40×20 PNG stands in for the chart image handed to the export.
        using var png = SKImage.FromBitmap(new SKBitmap(40, 20)).Encode(SKEncodedImageFormat.Png, 100);
        // The picture is placed at 6,300,000 × 3,150,000 EMU, which is 17.5 cm × 8.75 cm at
        // 360,000 EMU per cm. That keeps the image's 2:1 ratio, and Single also asserts that the
        // report holds exactly one image.
        var texts = Docx(path => PartnerConcentrationWordExportService.Export(path, vm, png.ToArray()),
            part => Assert.Equal((6300000L, 3150000L), part.Document.Body!.Descendants<Extent>().Select(e => (e.Cx!.Value, e.Cy!.Value)).Single()));
        Assert.Contains("Mátra Logisztika Kft.", texts);
        Assert.Contains($"{amounts[0]:N0}", texts);
        Assert.Contains("3 partner", texts);
        Assert.Contains("4. Pareto diagram", texts);
    }

    [Fact]
    public async Task PeriodOutliersFindDecemberOnAuditXmlAndNavDataAndWriteTheReport()
    {
        Sample();
        // Two inbound NAV invoices from the same supplier: a small November one and a large
        // December one.
        SampleCompany.Exec(_db, """
            INSERT INTO nav_invoice (invoice_direction, invoice_number, tax_number, issue_date, supplier_tax_number, supplier_name, invoice_gross_amount_huf, currency_code) VALUES
            ('INBOUND', 'ML-24-0931', '25318744', '2024-11-15', '14672031-2-10', 'Mátra Logisztika Kft.', 228600, 'HUF'),
            ('INBOUND', 'ML-24-1088', '25318744', '2024-12-16', '14672031-2-10', 'Mátra Logisztika Kft.', 5905500, 'HUF')
            """);
        // With MinHistoryPeriods at 1, a single earlier month is enough history to compare
        // against.
        var vm = new PeriodOutlierAnalysisModel(new AuditXmlPeriodOutlierAnalysisService(), new NavPeriodOutlierAnalysisService()) { MinHistoryPeriods = 1 };
        await vm.InitializeCommand.ExecuteAsync(null);

        var top = vm.Rows[0];
        // The deviation is (4,685,000 − 180,000) / 180,000 · 100 ≈ 2502.78%.
        Assert.Equal(("AuditXML", "2024-12", "521 – Szállítási és rakodási szolgáltatások", 4685000m, 180000d, 2502.78, 2, "Magas"),
            (top.SourceLabel, top.PeriodLabel, top.DimensionLabel, top.CurrentAmount, top.HistoricalAverageAmount, top.AmountDeviationPct, top.CurrentCount, top.RiskLevel));
        // The AuditXML rows in the expected order, by dimension key.
        Assert.Equal(["521", "466", "381", "454", "911"], vm.Rows.Select(r => r.DimensionKey));
        Assert.Equal(["Magas", "Magas", "Magas", "Magas", "Alacsony"], vm.Rows.Select(r => r.RiskLevel));
        Assert.Equal(("5", "4"), (vm.OutlierCountText, vm.HighRiskCountText));

        var texts = Docx(path => PeriodOutlierAnalysisWordExportService.Export(path, vm));
        Assert.Contains(top.DimensionLabel, texts);
        Assert.Contains($"{2502.78:N1}%", texts);
        Assert.Contains("📒 Havi főkönyvi forgalom", texts);
        Assert.Contains(vm.AnalysisConclusion, texts);

        // Changing the selected source starts a reload without awaiting it, so the loop polls
        // IsLoading for up to 500 × 10 ms.
        vm.SelectedDataSource = vm.DataSources[1];
        for (var i = 0; i < 500 && vm.IsLoading; i++) await Task.Delay(10);
        var nav = Assert.Single(vm.Rows);
        // December 5,905,500 against the November average of 228,600 gives (5,905,500 − 228,600) /
        // 228,600 · 100 ≈ 2483.33%.
        Assert.Equal(("NAV", "2024-12", "Bejövő – Mátra Logisztika Kft. (14672031-2-10)", 2483.33),
            (nav.SourceLabel, nav.PeriodLabel, nav.DimensionLabel, nav.AmountDeviationPct));

        // A second name in December and a sale to the same tax number in October leave one December row of the supplier, with November alone before it.
        SampleCompany.Exec(_db, """
            INSERT INTO nav_invoice (invoice_direction, invoice_number, tax_number, issue_date, supplier_tax_number, supplier_name, invoice_gross_amount_huf, currency_code) VALUES
            ('INBOUND', 'ML-24-1090', '25318744', '2024-12-20', '14672031-2-10', 'Mátra Logisztika', 100000, 'HUF');
            INSERT INTO nav_invoice (invoice_direction, invoice_number, tax_number, issue_date, customer_tax_number, customer_name, invoice_gross_amount_huf, currency_code) VALUES
            ('OUTBOUND', 'TV-24-0500', '25318744', '2024-10-05', '14672031-2-10', 'Mátra Logisztika Kft.', 50000, 'HUF')
            """);
        // Calls the NAV service directly with the partner key instead of going through the view
        // model.
        var partner = Assert.Single(new NavPeriodOutlierAnalysisService().Analyze(new() { DatabasePath = _db, AnalysisKey = "nav_partner", MinHistoryPeriods = 1 }, "x"));
        // December adds up to 5,905,500 + 100,000 = 6,005,500 under a single row, despite the two
        // partner names. The October sale is not part of the history, so history is November
        // alone: one period averaging 228,600.
        Assert.Equal(("2024-12", 6005500m, 228600d, 1), (partner.PeriodLabel, partner.CurrentAmount, partner.HistoricalAverageAmount, partner.HistoricalPeriods));
    }

    [Fact]
    public void AuditXmlOutliersByPartnerAndByTheChosenJournals()
    {
        Sample();
        var service = new AuditXmlPeriodOutlierAnalysisService();
        // The options always start on 2024-01-01 and end on the last day of toMonth, e.g.
        // 2024-12-31 for 12 or 2024-11-30 for 11.
        List<PeriodOutlierAnalysisRow> Run(string key, List<int>? journals = null, int toMonth = 12) => service.Analyze(new()
        {
            DatabasePath = _db, AnalysisKey = key, AuditJournalCodes = journals, MinHistoryPeriods = 1,
            FromDate = new(2024, 1, 1), ToDate = new DateTime(2024, toMonth, 1).AddMonths(1).AddDays(-1)
        }, "x");

        // By partner, only the same supplier stands out, with the same December and November
        // figures as its NAV invoices.
        var partner = Assert.Single(Run("audit_partner"));
        Assert.Equal(("S002", "Mátra Logisztika Kft. (14672031-2-10)", 5905500m, 228600d), (partner.DimensionKey, partner.DimensionLabel, partner.CurrentAmount, partner.HistoricalAverageAmount));
        // Only journals 2 and 3 are analysed; each yields one row, rated "Közepes".
        Assert.Equal([("Szállító számlák", 7756526m, "Közepes"), ("Bank", 2677400m, "Közepes")],
            Run("audit_journal", [2, 3]).Select(r => (r.DimensionLabel, r.CurrentAmount, r.RiskLevel)));
        // An empty journal list yields no rows; so does ending the period in November, before the
        // December peaks.
        Assert.Empty(Run("audit_journal", []));
        Assert.Empty(Run("audit_journal", toMonth: 11));
        // The AuditXML service rejects a NAV analysis key with an exception.
        Assert.Throws<InvalidOperationException>(() => Run("nav_partner"));

        // Two sub-accounts of 539, 100,000 each a month and 300,000 each in December, make one row of the ledger account.
        SampleCompany.Exec(_db, "INSERT INTO auditxml_szamlaszamok (kod, nev, tkod) VALUES ('5391', 'Alvállalkozó A', '539'), ('5392', 'Alvállalkozó B', '539'); INSERT INTO auditxml_tetelek (bizid, tartozik, tszamla, kszamla, osszeg, teljdatum) SELECT 1, s, '539', '', IF(m = 12, 300000, 100000), MAKE_DATE(2024, m, 10) FROM range(1, 13) r(m), (VALUES ('5391'), ('5392')) v(s)");
        // Both sub-accounts roll up through tkod to 539: 2 × 100,000 = 200,000 a month over 11
        // history months, and 2 × 300,000 = 600,000 in December.
        var account = Assert.Single(Run("audit_account"), r => r.DimensionKey == "539");
        Assert.Equal(("2024-12", 600000m, 200000d, 11), (account.PeriodLabel, account.CurrentAmount, account.HistoricalAverageAmount, account.HistoricalPeriods));
    }

    [Fact]
    public async Task TheSampleStornoIsFoundByItsNegativeAmountsAndReported()
    {
        Sample();
        var vm = new ReversalAnalysisViewModel();
        // The reversal view model loads through InitializeCommand, not LoadDataSourcesCommand.
        await vm.InitializeCommand.ExecuteAsync(null);

        // Both entries of the storno document carry negative amounts and a delay of 7 days;
        // neither a keyword nor a pair matches here.
        Assert.Equal([("SZSZ-2024-107", "Negatív összeg", -250000m, 7), ("SZSZ-2024-107", "Negatív összeg", -67500m, 7)],
            vm.Rows.Select(r => (r.Bizszam, r.DetektalasMod, r.Osszeg, r.KesesiNapok)));
        Assert.Equal(("2", "0", "0", "2"), (vm.NegativeCountText, vm.KeywordCountText, vm.PairCountText, vm.TotalCountText));

        // The report repeats the storno's entry text, which names the document it reverses.
        var texts = Docx(path => ReversalAnalysisWordExportService.Export(path, vm));
        Assert.Contains("Sztornó: SZSZ-2024-106 téves könyvelés", texts);
        Assert.Contains($"{-250000m:N0}", texts);
        Assert.Contains("2 db", texts);
    }

    [Fact]
    public async Task ReversalPairsNeedSwappedAccountsEqualAmountsAndTwoDocuments()
    {
        // B1 and B2 swap 311/911 for an equal 1,000 in separate documents, so they pair. B3 holds
        // both directions within one document, and B4/B5 differ by 1 (700 vs 701), so neither
        // pairs. B6 is found by its text and B7 by its negative amount.
        Entries("(1, '311', '911', 1000, '2024-06-03', NULL, 'Értékesítés')", "(2, '911', '311', 1000, '2024-06-04', NULL, 'Átvezetés')",
            "(3, '384', '311', 500, '2024-06-05', NULL, 'Átvezetés')", "(3, '311', '384', 500, '2024-06-05', NULL, 'Átvezetés')",
            "(4, '521', '454', 700, '2024-06-06', NULL, 'Fuvar')", "(5, '454', '521', 701, '2024-06-06', NULL, 'Fuvar')",
            "(6, '529', '454', 300, '2024-06-07', NULL, 'Helyesbítés')", "(7, '529', '454', -300, '2024-06-07', NULL, 'Sztornó')");
        var vm = new ReversalAnalysisViewModel();
        await vm.InitializeCommand.ExecuteAsync(null);

        // Ordered, because the row order is not what this test checks.
        Assert.Equal(["B1 T/K pár: 311↔911", "B2 T/K pár: 911↔311", "B6 Kulcsszó: Helyesbítés", "B7 Negatív összeg"],
            vm.Rows.Select(r => $"{r.Bizszam} {r.DetektalasMod}").Order());
    }

    [Fact]
    public async Task OppositeSignBookingsOnClass5To8CreditAndClass9Debit()
    {
        Sample();
        var vm = new OppositeSignEntriesViewModel();
        await vm.InitializeCommand.ExecuteAsync(null);

        // One entry of the same document puts a class 9 account on the debit side, another puts
        // class 5 account 521 on the credit side.
        Assert.Equal([("VEGY-2024-014", "911", "931", "9-es számla tartozik oldalon"), ("VEGY-2024-014", "261", "521", "5/8 számla követel oldalon")],
            vm.Rows.Select(r => (r.Bizszam, r.Tszamla, r.Kszamla, r.HibaTipus)));
        // One hit of each kind, two rows in total, with 155,000 as the summed amount.
        Assert.Equal(("1", "1", "2", $"{155000:N0}"), (vm.Credit58CountText, vm.Debit9CountText, vm.TotalCountText, vm.TotalAmountText));
    }

    [Fact]
    public async Task CutoffListsEntriesAroundTheYearEndAndWritesTheReport()
    {
        Sample();
        var vm = new CutoffRiskViewModel();
        await vm.InitializeCommand.ExecuteAsync(null);

        // The year-end date is set from the sample company, not from the view model's input.
        Assert.Equal(new DateTime(2024, 12, 31), vm.FordulonapDatum);
        Assert.Equal(("6", "3", "0", "9"), (vm.ElotteTotalText, vm.UtanaTotalText, vm.MasIdoszakText, vm.TotalCountText));
        // The first row is a December bank document, 7 days before the year end.
        Assert.Equal(("BANK-2024-12", "Fordulónap előtt", 1793700m, 7), (vm.Rows[0].Bizszam, vm.Rows[0].KockazatTipus, vm.Rows[0].Osszeg, vm.Rows[0].FordulonapTavolsagNap));

        var texts = Docx(path => CutoffRiskWordExportService.Export(path, vm));
        Assert.Contains("BANK-2024-12", texts);
        Assert.Contains("Fordulónap után", texts);
        Assert.Contains("15 nap", texts);
    }

    [Fact]
    public async Task CutoffWindowsIncludeTheirLastDays()
    {
        Sample();
        // Builds a fresh view model each time. windows: false turns off both windows and keeps
        // only the entries from other periods.
        async Task<string> Counts(int before, int after, bool windows = true)
        {
            var vm = new CutoffRiskViewModel { FordulonapElottiNapok = before, FordulonapUtaniNapok = after, IncludeElotte = windows, IncludeUtana = windows, IncludeMasIdoszak = !windows };
            await vm.InitializeCommand.ExecuteAsync(null);
            return $"{vm.ElotteTotalText}/{vm.UtanaTotalText}/{vm.MasIdoszakText}";
        }

        // Performed 12-27, 12-30, 12-31 and recorded 01-03, 01-09, 01-10; performed 12-04..12-12 and recorded 01-03.
        Assert.Equal("6/3/0", await Counts(4, 3));
        // Per the comment above, 12-27 lies 4 days before the year end and 01-03 lies 3 days after
        // it. Shrinking each window by one day drops both dates, so the last day of each window
        // counts as inside.
        Assert.Equal("4/0/0", await Counts(3, 2));
        // With both windows off, only the nine other-period entries remain.
        Assert.Equal("0/0/9", await Counts(0, 0, windows: false));
    }
}
