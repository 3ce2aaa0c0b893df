/*
 * Builds a candlestick chart and a newest-first daily rate list for one currency, using the open
 * company's database file. The constructor starts a background query that fills the currency
 * choices. The load command then snapshots the selected currency, dates and period type. It reads
 * rates through MnbExchangeRateService off the UI thread and groups them into weekly or monthly
 * open/high/low/close candles. The results are published as bound properties: series, axes,
 * min/max/last texts and daily rows. When a company year can be read, the default range is that
 * calendar year; otherwise it is the last six months up to today.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Collections.ObjectModel;

namespace NortaLio.ViewModels;

/// <summary>
/// ViewModel az EUR/HUF (vagy bármely devizapár) OHLC grafikonjához.
/// Az árfolyamokat az MnbExchangeRateService adja; itt történik az
/// UI-kötés, a gyertyák összeállítása és a tengelyek kialakítása.
/// </summary>
public partial class ExchangeRateChartViewModel : ObservableObject
{
    /// <summary>
    /// Uses 1 January of the company year when one parses, otherwise the date six months before
    /// today.
    /// </summary>
    private static DateTime ResolveDefaultFromDate()
    {
        if (TryGetCompanyYear(out var year))
            return new DateTime(year, 1, 1);
        return DateTime.Today.AddMonths(-6);
    }

    /// <summary>
    /// Pairs with ResolveDefaultFromDate: 31 December of the same company year, or today when no
    /// year is found.
    /// </summary>
    private static DateTime ResolveDefaultToDate()
    {
        if (TryGetCompanyYear(out var year))
            return new DateTime(year, 12, 31);
        return DateTime.Today;
    }

    /// <summary>
    /// A megnyitott cég naptári év mezőjéből (CEG_EV) kér le egy ÉÉÉÉ formátumú éve.
    /// Ha nincs cég megnyitva, vagy a mező nem értelmezhető, false.
    /// </summary>
    private static bool TryGetCompanyYear(out int year)
    {
        // Sets year to zero first so the out value is defined on every early return.
        year = 0;
        // A missing company, or a missing CegEv value, becomes an empty string, so the check below
        // returns false.
        var raw = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Gyakran "2025" vagy "2025-01-01" formátumú érték jön a CEG_EV mezőből.
        if (int.TryParse(raw, out year) && year >= 1900 && year <= 2100) return true;

        // Fallback that keeps only the digits and reads the first four. For "2025-01-01", the
        // direct parse above fails, digits becomes "20250101", and the result is 2025.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length >= 4 && int.TryParse(digits[..4], out year) && year >= 1900 && year <= 2100)
            return true;

        // Resets year because a parse can leave an out-of-range value in it. For "1850", both
        // parses succeed but the range check fails.
        year = 0; return false;
    }

    // ── Vezérlő állapot ───────────────────────────────────────────────────────

    [ObservableProperty] private ObservableCollection<string> _availableCurrencies = new();
    [ObservableProperty] private string _selectedCurrency = "EUR";
    /// <summary>
    /// Compared against "Heti" to choose weekly grouping; any other value, including "Havi", is
    /// treated as monthly.
    /// </summary>
    [ObservableProperty] private string _selectedPeriodType = "Heti";
    public static IReadOnlyList<string> PeriodTypes { get; } = new[] { "Heti", "Havi" };

    /// <summary>
    /// Both initializers run the static resolvers once per instance, so the defaults reflect the
    /// company open at construction time.
    /// </summary>
    [ObservableProperty] private DateTime _fromDate = ResolveDefaultFromDate();
    [ObservableProperty] private DateTime _toDate = ResolveDefaultToDate();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = "Válasszon devizanemet és időszakot, majd kattintson a Betöltés gombra.";

    // Grafikon adatok
    [ObservableProperty] private ISeries[] _series = Array.Empty<ISeries>();
    [ObservableProperty] private LiveChartsCore.SkiaSharpView.Axis[] _xAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
    [ObservableProperty] private LiveChartsCore.SkiaSharpView.Axis[] _yAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
    [ObservableProperty] private int _candleCount;
    /// <summary>
    /// Recomputed after each successful load as 50 units per candle with an 800 minimum.
    /// </summary>
    [ObservableProperty] private double _chartWidth = 800.0;

    // Alsó stat sáv
    [ObservableProperty] private string _minRateText = "–";
    [ObservableProperty] private string _maxRateText = "–";
    [ObservableProperty] private string _lastRateText = "–";

    // Napi árfolyamok listája
    [ObservableProperty] private ObservableCollection<DailyExchangeRateRow> _dailyRates = new();

    public ExchangeRateChartViewModel()
    {
        // Fire-and-forget: the task is not awaited, and failures inside it are swallowed by its
        // own catch.
        _ = LoadCurrenciesAsync();
    }

    private async Task LoadCurrenciesAsync()
    {
        var dbPath = AppSettings.Instance.OpenCompanyFilePath;
        // Without an open company file, the currency list simply stays empty.
        if (string.IsNullOrEmpty(dbPath)) return;

        await Task.Run(() =>
        {
            try
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT DISTINCT currency_code
FROM currency_exchange_rates
ORDER BY currency_code";
                var currencies = new List<string>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    currencies.Add(reader.GetString(0));

                // The query runs on a thread-pool thread, so changes to the bound collection and
                // selection are pushed back onto the UI dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Clearing first keeps the list free of duplicates if this method runs again.
                    AvailableCurrencies.Clear();
                    foreach (var c in currencies)
                        AvailableCurrencies.Add(c);

                    // Ha EUR van a listában, alapból azt jelenítjük meg
                    if (AvailableCurrencies.Contains("EUR"))
                        SelectedCurrency = "EUR";
                    else if (AvailableCurrencies.Count > 0)
                        SelectedCurrency = AvailableCurrencies[0];
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// The toolkit generates a LoadDataCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        var dbPath = AppSettings.Instance.OpenCompanyFilePath;
        if (string.IsNullOrEmpty(dbPath) || string.IsNullOrEmpty(SelectedCurrency)) return;

        IsLoading = true;
        StatusText = "Adatok betöltése...";

        try
        {
            // Properties are copied into locals so edits made while the background task runs do
            // not change the query or the status message.
            var from = FromDate;
            var to = ToDate;
            var currency = SelectedCurrency;
            var periodType = SelectedPeriodType;

            var (candles, dailyRates) = await Task.Run(() =>
                LoadCandlesAndRates(dbPath, currency, from, to, periodType));

            // An empty result resets every chart, statistic and list output, so no stale data from
            // a previous load remains.
            if (candles.Count == 0)
            {
                StatusText = "Nincs adat a megadott időszakra és devizanemre.";
                Series = Array.Empty<ISeries>();
                XAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
                YAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
                CandleCount = 0;
                MinRateText = MaxRateText = LastRateText = "–";
                DailyRates = new ObservableCollection<DailyExchangeRateRow>();
                return;
            }

            // ── Gyertyák (CandlesticksSeries) ──────────────────────────────────
            var values = candles.Select(c => new FinancialPoint(
                c.PeriodStart,
                high: c.High,
                open: c.Open,
                close: c.Close,
                low: c.Low)).ToArray();

            var candlesticks = new CandlesticksSeries<FinancialPoint>
            {
                Values = values,
                Name = $"{currency} árfolyam ({periodType.ToLower()})",
                UpFill = new SolidColorPaint(SKColors.MediumSeaGreen), // Zöld (emelkedés)
                UpStroke = new SolidColorPaint(SKColors.MediumSeaGreen) { StrokeThickness = 2 },
                DownFill = new SolidColorPaint(SKColors.Tomato), // Piros (süllyedés)
                DownStroke = new SolidColorPaint(SKColors.Tomato) { StrokeThickness = 2 }
            };

            // ── X tengely (dátum, heti vagy havi osztásközzel) ────────────────
            var isWeekly = periodType == "Heti";
            // The tick step is 7 days for weekly and 30 days for monthly. Labels show month.day
            // for weekly and year.month for monthly.
            var xAxis = new LiveChartsCore.SkiaSharpView.DateTimeAxis(
                    isWeekly ? TimeSpan.FromDays(7) : TimeSpan.FromDays(30),
                    date => isWeekly ? $"{date:MM.dd}" : $"{date:yyyy.MM}")
                {
                    LabelsPaint = new SolidColorPaint(new SKColor(75, 85, 99)),
                    TextSize = 11,
                    SeparatorsPaint = new SolidColorPaint(new SKColor(229, 231, 235))
                };

            // ── Y tengely áradattal ───────────────────────────────────────────
            var allPrices = candles.SelectMany(c => new[] { c.High, c.Low }).ToList();
            var min = allPrices.Min();
            var max = allPrices.Max();
            // Adds 5% of the price range above and below. For a low of 390 and a high of 410, the
            // padding is 1 and the axis spans 389 to 411. When all prices are equal, the padding
            // is zero.
            var padding = (max - min) * 0.05;

            var yAxis = new LiveChartsCore.SkiaSharpView.Axis
            {
                LabelsPaint = new SolidColorPaint(new SKColor(75, 85, 99)),
                TextSize = 11,
                MinLimit = min - padding,
                MaxLimit = max + padding,
                Labeler = v => v.ToString("N2"),
                SeparatorsPaint = new SolidColorPaint(new SKColor(229, 231, 235))
            };

            Series = new ISeries[] { candlesticks };
            XAxes = new LiveChartsCore.SkiaSharpView.Axis[] { xAxis };
            YAxes = new[] { yAxis };
            CandleCount = candles.Count;
            // For example, 20 candles give 1000, while 10 candles stay at the 800 minimum.
            ChartWidth = Math.Max(800, candles.Count * 50);

            // ── Stat sáv ──────────────────────────────────────────────────────
            MinRateText = $"{candles.Min(c => c.Low):N4}";
            MaxRateText = $"{candles.Max(c => c.High):N4}";
            LastRateText = $"{candles.Last().Close:N4}";

            // ── Napi árfolyamok listája ───────────────────────────────────────
            double? previousRate = null;
            var dailyRows = new List<DailyExchangeRateRow>();
            foreach (var r in dailyRates)
            {
                // Same per-unit normalization as in LoadCandlesAndRates, so the list and the
                // candles use the same price level.
                var normalizedRate = r.Unit > 1 ? r.RateHuf / r.Unit : r.RateHuf;
                // The first row has no predecessor and gets null. For a previous rate of 400 and a
                // current rate of 404, the change is 1%.
                double? changePercent = previousRate == null
                    ? null
                    : (normalizedRate - previousRate.Value) / previousRate.Value * 100d;

                dailyRows.Add(new DailyExchangeRateRow
                {
                    Date = r.RateDate,
                    Rate = normalizedRate,
                    ChangePercent = changePercent
                });
                // dailyRates arrives sorted by date, so each change is measured against the
                // previous calendar entry.
                previousRate = normalizedRate;
            }

            // A legfrissebb dátum legyen a lista tetején
            DailyRates = new ObservableCollection<DailyExchangeRateRow>(dailyRows.AsEnumerable().Reverse());

            StatusText = $"{candles.Count} {periodType.ToLower()} időszak megjelenítve ({from:yyyy.MM.dd} – {to:yyyy.MM.dd})";
        }
        catch (Exception ex)
        {
            // Only Series is cleared here; axes, statistics and the daily list keep their values
            // from the last successful load.
            StatusText = $"Hiba az adatok betöltése közben: {ex.Message}";
            Series = Array.Empty<ISeries>();
        }
        finally
        {
            // Runs on success, empty result and failure alike, so the loading flag is always
            // released.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Betölti az MNB-árfolyamokat a kiválasztott időszakra, és időszakonként
    /// (heti vagy havi) csoportosítva OHLC-be tolja
    /// — az Open az adott időszak első, a Close az utolsó adott napi árfolyama,
    /// a High/Low a szélsőértékek.
    /// </summary>
    private static (List<ExchangeRateCandlePoint> candles, List<MnbExchangeRate> dailyRates) LoadCandlesAndRates(
        string dbPath, string currency, DateTime from, DateTime to, string periodType)
    {
        var service = new MnbExchangeRateService();
        // Sorting by date here fixes the order of both the returned daily list and the first and
        // last rate in each group.
        var rates = service.GetRates(dbPath, from, to, new[] { currency })
            .OrderBy(r => r.RateDate)
            .ToList();

        // Returning two empty lists lets the caller take its no-data branch.
        if (rates.Count == 0)
            return (new List<ExchangeRateCandlePoint>(), new List<MnbExchangeRate>());

        var isWeekly = periodType == "Heti";

        // Időszakonként (hetente vagy havonként) csoportosítunk; a kulcs az időszak
        // kezdő dátuma (Hétfő a heti, az adott hónap 1-je a havi esetén).
        var groups = rates
            .GroupBy(r => isWeekly
                ? GetWeekStart(r.RateDate)
                : new DateTime(r.RateDate.Year, r.RateDate.Month, 1));

        var result = new List<ExchangeRateCandlePoint>();
        // Groups are emitted in key order, so candles run chronologically from left to right.
        foreach (var g in groups.OrderBy(g => g.Key))
        {
            // Re-sorting inside the group makes First and Last below the earliest and latest day
            // of the period.
            var orderedRates = g.OrderBy(r => r.RateDate).ToList();

            // A MNB-árfolyam forintban jön, és a "pár száma" (Unit) mezőt
            // is ismeri (pl. 100 IDR = X HUF). Ezen a síkon számítjuk a
            // gyertyákat, mivel minden maradék árszint ugyanabban az
            // értékkategóriában értelmezve van.
            static double Normalize(MnbExchangeRate r) => r.Unit > 1 ? r.RateHuf / r.Unit : r.RateHuf;

            // Units above 1 are divided out. For example, a rate of 250 HUF quoted for 100 units
            // becomes 2.5 per unit.
            var rateValues = orderedRates.Select(Normalize).ToList();
            var periodLabel = isWeekly
                ? $"{g.Key:yyyy.MM.dd}"
                : $"{g.Key:yyyy.MM}";

            // Open is the earliest normalized rate, Close the latest, and High/Low the extremes.
            // DataPointCount records how many days fed the candle.
            result.Add(new ExchangeRateCandlePoint
            {
                PeriodStart = g.Key,
                PeriodLabel = periodLabel,
                Open = rateValues.First(),
                Close = rateValues.Last(),
                High = rateValues.Max(),
                Low = rateValues.Min(),
                DataPointCount = orderedRates.Count
            });
        }

        // The full sorted rate list is returned as well, for the daily table.
        return (result, rates);
    }

    private static DateTime GetWeekStart(DateTime date)
    {
        // Maps the day of week to days since Monday using (day + 6) mod 7. Monday (1) gives 0,
        // Wednesday (3) gives 2, and Sunday (0) gives 6, so Sunday belongs to the preceding week.
        var diff = ((int)date.DayOfWeek + (int)DayOfWeek.Saturday) % 7;
        // Taking .Date drops any time part, so rates from the same week share one grouping key.
        return date.AddDays(-diff).Date;
    }
}
