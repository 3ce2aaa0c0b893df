/*
 * Runs monetary-unit sampling over a saved result of the whole entry view. The constructor saves
 * v_auditxml_teljes with osszeg as the value column and bizszam as the group column, and both
 * tests load their populations from that result. The first test reads the view model's defaults,
 * computes the size and the interval, draws items, saves and reloads the sample, checks its link
 * on the saved result, and exports a Word file that is read back with the Open XML SDK. The second
 * test checks each way of handling negative values against LedgerTests.Entries.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NortaLio.Helpers;

namespace NortaLio.Tests;

/// <summary>
/// MUS mintavételezés on a saved result of the sample company. The view model's numeric inputs start
/// a WPF DispatcherTimer, so the run step (MusSamplingViewModel.RunMusAsync) is followed through its service calls.
/// </summary>
[Collection(nameof(AppSettings))]
public sealed class MusTests : CompanyTest
{
    private readonly MusSamplingService _service = new();
    private readonly string _path = SampleCompany.Open();
    private readonly long _queryId;

    public MusTests()
    {
        const string sql = "SELECT * FROM v_auditxml_teljes";
        _queryId = new SavedQueryResultService().SaveQueryResult(_path, "Főkönyvi tételek", "", DataSourceType.AuditXML, sql, null,
            SampleCompany.Query(_path, sql), "osszeg", "bizszam");
    }

    [Fact]
    public async Task SampleIsDrawnSavedLoadedBackAndExportedToWord()
    {
        // UseAbsolute is set before the saved results load, so the population totals below are
        // sums of absolute values.
        var vm = new MusSamplingViewModel { NegativeValueHandling = NegativeValueHandling.UseAbsolute };
        await vm.LoadSavedQueriesAsync();

        // Grouped by document with absolute values: the storno document SZSZ-2024-107 counts with 317 500.
        var total = LedgerTests.Entries.Sum(e => Math.Abs(e.Osszeg));
        // The value and group columns come from the saved result, and the confidence level
        // defaults to 95%, whose factor is 3.0.
        Assert.Equal(("osszeg", "bizszam", 95.0), (vm.ValueColumnName, vm.GroupByColumnName, vm.SelectedConfidenceLevel!.Percentage));
        // "22 db" counts groups, that is, documents.
        Assert.Equal(($"{total:N0} Ft", "22 db"), (vm.PopulationTotalText, vm.PopulationCountText));

        var population = _service.LoadPopulation(_path, _queryId, DataSourceType.AuditXML, vm.ValueColumnName, vm.GroupByColumnName, vm.NegativeValueHandling);
        Assert.Equal(317500m, population.Single(p => p.GroupKey == "SZSZ-2024-107").ItemValue);
        // Tolerable misstatement 80% of a materiality of 25 000 000; n = total × 3.0 / (20 000 000 − 1.6 × 2 500 000).
        var size = MusSamplingService.CalculateSampleSize(total, 20_000_000m, 2_500_000m, vm.SelectedConfidenceLevel.Factor);
        Assert.Equal((int)Math.Ceiling(total * 3 / 16_000_000m), size);
        // With EM × 1.6 ≥ TM the expected misstatement is left out: n = total × 3.0 / 10 000 000.
        Assert.Equal(7, MusSamplingService.CalculateSampleSize(total, 10_000_000m, 7_000_000m, 3.0));
        var interval = total / size;
        // The random start is half an interval.
        var items = _service.RunSampling(population, interval, interval / 2);

        Assert.Equal(["BANK-2024-12", "SZSZ-2024-110", "SZSZ-2024-109", "VSZ-2024-003", "SZSZ-2024-103"], items.Select(i => i.GroupKey));
        // Only SZSZ-2024-109 is marked as a certainty item.
        Assert.Equal(["SZSZ-2024-109"], items.Where(i => i.IsCertaintyItem).Select(i => i.GroupKey));
        // Every group whose value is at or above the interval must be in the sample.
        Assert.All(population.Where(p => p.ItemValue >= interval), p => Assert.Contains(items, i => i.GroupKey == p.GroupKey));

        var sampleId = _service.SaveSample(_path, new MusSample
        {
            SavedQueryResultId = _queryId, Name = vm.SampleName, CreatedAt = DateTime.Now, ValueColumnName = "osszeg", GroupByColumnName = "bizszam",
            NegativeValueHandling = vm.NegativeValueHandling, OverallMateriality = 25_000_000m, TolerableMisstatementPercentage = 80m,
            TolerableMisstatement = 20_000_000m, ExpectedMisstatement = 2_500_000m, ConfidenceLevelPct = 95, ConfidenceFactor = 3.0,
            PopulationTotal = total, PopulationCount = population.Count, SamplingInterval = interval, RandomStart = interval / 2, SampleSize = items.Count
        }, items);

        var sample = Assert.Single(_service.ListSamples(_path));
        // The stored interval is rounded to two decimals, and SourceQueryName is the saved
        // result's name.
        Assert.Equal((sampleId, "Főkönyvi tételek", NegativeValueHandling.UseAbsolute, Math.Round(interval, 2), 5),
            (sample.Id, sample.SourceQueryName, sample.NegativeValueHandling, sample.SamplingInterval, sample.SampleSize));
        var loaded = _service.LoadSampleItems(_path, sampleId);
        Assert.Equal(items.Select(i => (i.GroupKey, i.ItemValue, i.IsCertaintyItem, i.RowIndex)), loaded.Select(i => (i.GroupKey, i.ItemValue, i.IsCertaintyItem, i.RowIndex)));
        // Saving a sample records its id on the saved result it came from.
        Assert.Equal(sampleId, new SavedQueryResultService().GetQueryResultInfo(_path, _queryId)!.LinkedMusSampleId);

        // The export reads the items and the sample code from the view model, so both are set
        // first.
        vm.SampleItems = new(loaded);
        vm.CurrentSampleCode = sample.ShortCode;
        var docx = Path.Combine(Path.GetDirectoryName(_path)!, "mus.docx");
        MusWordExportService.Export(docx, vm);

        using var doc = WordprocessingDocument.Open(docx, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        // InnerText joins the label cell and the value cell without a separator.
        Assert.Contains("Negatív értékek kezeléseAbszolút érték", body.InnerText);
        // The sample table is the one whose header row begins with the number and document column
        // titles.
        var table = body.Elements<Table>().Single(t => t.Elements<TableRow>().First().InnerText.StartsWith("#Bizonylat / Azonosító"));
        var cells = table.Elements<TableRow>().Skip(1).Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToArray()).ToList();
        Assert.Equal(items.Select(i => i.GroupKey), cells.Select(c => c[1]));
        // Column 4 marks the certainty item, which is the third drawn.
        Assert.Equal([false, false, true, false, false], cells.Select(c => c[4].Contains("Biztos")));
        Assert.Empty(Dialogs.Messages);
    }

    [Fact]
    public void ExcludingNegativesDropsStornoRowsAndTheirDocument()
    {
        // An empty group column yields one population item per row. ExcludeNegative drops every
        // row with a negative amount.
        var rows = _service.LoadPopulation(_path, _queryId, DataSourceType.AuditXML, "osszeg", "", NegativeValueHandling.ExcludeNegative);
        Assert.Equal(LedgerTests.Entries.Where(e => e.Osszeg > 0).Select(e => e.Osszeg).Order(), rows.Select(p => p.ItemValue).Order());

        var absolute = _service.LoadPopulation(_path, _queryId, DataSourceType.AuditXML, "osszeg", "", NegativeValueHandling.UseAbsolute);
        Assert.Equal(LedgerTests.Entries.Select(e => Math.Abs(e.Osszeg)).Order(), absolute.Select(p => p.ItemValue).Order());

        var documents = _service.LoadPopulation(_path, _queryId, DataSourceType.AuditXML, "osszeg", "bizszam", NegativeValueHandling.ExcludeNegative);
        // When grouped, ExcludeNegative drops all of SZSZ-2024-107, not just its negative rows.
        Assert.Equal(LedgerTests.Entries.Select(e => e.Bizszam).Distinct().Where(b => b != "SZSZ-2024-107").Order(), documents.Select(p => p.GroupKey).Order());
        // The bank document keeps the plain sum of its entries.
        Assert.Equal(LedgerTests.Entries.Where(e => e.Bizszam == "BANK-2024-12").Sum(e => e.Osszeg), documents.Single(p => p.GroupKey == "BANK-2024-12").ItemValue);
    }
}
