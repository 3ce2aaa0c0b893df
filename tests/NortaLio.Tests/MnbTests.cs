/*
 * Exercises MnbExchangeRateService against a local MnbServer that serves a CSV file the test
 * writes. The server's address is passed in through NORTALIO_MNB_URL. Rates follow a fixed
 * formula: the base plus a tenth of the day of the month plus an optional shift, for weekdays
 * only, with JPY quoted per 100 units. Every expected figure can therefore be recomputed. The
 * tests cover insert, skip and update counts, the chart's per-unit figures, a background sync that
 * resumes after the newest stored day, and the FX analysis that compares booked rates with MNB
 * rates.
 */
using System.Globalization;

namespace NortaLio.Tests;

/// <summary>MNB rates through the MnbServer stand-in (NORTALIO_MNB_URL), stored in a company file.</summary>
[Collection(nameof(AppSettings))]
public sealed class MnbTests : CompanyTest
{
    private static readonly Dictionary<string, decimal> Base = new() { ["EUR"] = 390, ["USD"] = 360, ["GBP"] = 450, ["CHF"] = 410, ["JPY"] = 245 };
    private static int Unit(string c) => c == "JPY" ? 100 : 1;
    /// <summary>
    /// For example, EUR on the 8th gives 390 + 0.8 = 390.8.
    /// </summary>
    private static decimal Rate(string c, DateTime d, decimal shift = 0) => Base[c] + d.Day / 10m + shift;
    private static readonly DateTime Jan8 = new(2024, 1, 8), Jan19 = new(2024, 1, 19);

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory and server.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mnb").FullName;
    private readonly MnbServer _server;
    private readonly MnbExchangeRateService _service;

    public MnbTests()
    {
        WriteRates(Jan8, Jan19);
        _server = new MnbServer(Path.Combine(_dir, "rates.csv"));
        _server.Start();
        Environment.SetEnvironmentVariable("NORTALIO_MNB_URL", _server.BaseAddress);
        _service = new MnbExchangeRateService();
    }

    public override void Dispose()
    {
        _server.Dispose();
        base.Dispose();
    }

    /// <summary>Weekday rates (MNB quotes no weekends) of every currency in Base.</summary>
    private void WriteRates(DateTime from, DateTime to, decimal shift = 0) =>
        File.WriteAllLines(Path.Combine(_dir, "rates.csv"),
            Base.Keys.SelectMany(c => Enumerable.Range(0, (to - from).Days + 1).Select(i => from.AddDays(i))
                .Where(d => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                .Select(d => string.Create(CultureInfo.InvariantCulture, $"{c},{d:yyyy-MM-dd},{Unit(c)},{Rate(c, d, shift)}"))));

    [Fact]
    public async Task RatesAreStoredOnceUpdatedOnForceAndChartedPerUnit()
    {
        var db = SampleCompany.CreateEmpty();
        // The range from Jan8 to the 17th has eight weekdays. The first fetch reports them in the
        // first position, and the code " jpy " is accepted. A repeat fetch reports all eight in
        // the third position.
        Assert.Equal((8, 0, 0), await _service.FetchAndSaveRatesAsync(db, Jan8, new DateTime(2024, 1, 17), [" jpy "]));
        Assert.Equal((0, 0, 8), await _service.FetchAndSaveRatesAsync(db, Jan8, new DateTime(2024, 1, 17), ["JPY"]));
        WriteRates(Jan8, Jan19, shift: 1);
        // After every rate is shifted by 1, a forced fetch reports the eight days in the second
        // position.
        Assert.Equal((0, 8, 0), await _service.FetchAndSaveRatesAsync(db, Jan8, new DateTime(2024, 1, 17), ["JPY"], force: true));

        var vm = new ExchangeRateChartViewModel { SelectedCurrency = "JPY", FromDate = Jan8, ToDate = new DateTime(2024, 1, 17) };
        AppSettings.Instance.OpenCompanyFilePath = db;
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Equal(2, vm.CandleCount);
        // Stored rates are per unit and include the shift. The lowest is (245 + 0.8 + 1) / 100 =
        // 2.468 on the 8th, and the highest is (245 + 1.7 + 1) / 100 = 2.477 on the 17th.
        Assert.Equal($"{2.468:N4}", vm.MinRateText);
        Assert.Equal($"{2.477:N4}", vm.MaxRateText);
        Assert.Equal($"{2.477:N4}", vm.LastRateText);
        Assert.Equal(new DateTime(2024, 1, 17), vm.DailyRates[0].Date);
        // Daily rates run newest first. Index 2 is the 15th at 2.475, and its change is measured
        // against the previous weekday, the 12th, at 2.472.
        Assert.Equal((2.475 - 2.472) / 2.472 * 100, vm.DailyRates[2].ChangePercent!.Value, 6);
    }

    [Fact]
    public async Task BackgroundSyncFetchesOnlyTheDaysAfterTheNewestStoredDay()
    {
        var db = SampleCompany.CreateEmpty();
        await _service.FetchAndSaveRatesAsync(db, Jan8, new DateTime(2024, 1, 12), ["EUR"]);

        // EUR is already stored up to the 12th, so the sync fetches only the 15th to the 19th, for
        // every currency. That gives EUR ten days and USD five.
        await _service.StartBackgroundSyncAsync(db, Jan8, Jan19);

        var stored = _service.GetRates(db, Jan8, Jan19).ToLookup(r => r.CurrencyCode);
        Assert.Equal(10, stored["EUR"].Count());
        Assert.Equal(5, stored["USD"].Count());
        Assert.Equal(new DateTime(2024, 1, 15), stored["USD"].Min(r => r.RateDate));
    }

    [Fact]
    public async Task FxAnalysisSetsEachBookedRateAgainstTheMnbRateOfItsDate()
    {
        var db = SampleCompany.CreateImported();
        var year = 2024;
        // The rate range spans a month on each side of the company year, so every booking date has
        // an earlier weekday rate.
        DateTime from = new(year - 1, 12, 1), to = new(year + 1, 1, 31);
        WriteRates(from, to);
        await _service.FetchAndSaveRatesAsync(db, from, to);

        SampleCompany.Open(db);
        var vm = new FxAnalysisViewModel();
        await vm.InitializeCommand.ExecuteAsync(null);

        Assert.Empty(Dialogs.Messages);
        Assert.NotEmpty(vm.Rows);
        Assert.Equal($"{vm.Rows.Count(r => !r.HasMnbRate)}", vm.MissingRateCountText);
        foreach (var r in vm.Rows)
        {
            // The booked rate is the absolute HUF amount divided by the absolute foreign amount.
            Assert.Equal((double)(Math.Abs(r.Osszeg) / Math.Abs(r.DevOsszeg)), r.KonyveltArfolyam!.Value, 6);
            if (!Base.ContainsKey(r.Devnem)) { Assert.False(r.HasMnbRate); continue; }
            var day = r.BizDatum!.Value.Date;
            while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) day = day.AddDays(-1);
            Assert.Equal(day, r.MnbRateDate);
            Assert.Equal((double)Rate(r.Devnem, day) / Unit(r.Devnem), r.MnbArfolyam!.Value, 6);
            Assert.Equal((r.KonyveltArfolyam.Value - r.MnbArfolyam.Value) / r.MnbArfolyam.Value * 100, r.ElteresPct!.Value, 6);
            // The threshold is inclusive: a deviation exactly at ThresholdPct counts.
            Assert.Equal(Math.Abs(r.ElteresPct.Value) >= vm.ThresholdPct, r.IsDeviant);
        }
    }
}
