/*
 * Backs a VAT summary screen by holding its filter values (direction, period grouping, delivery
 * date range and zero-VAT breakdown). Once auto-loading is enabled, any change to these filters
 * calls LoadDataAsync. That method builds a NavVatSummaryRequest, runs
 * NavVatSummaryService.GetSummary on a worker thread, and copies the result into rows, total
 * texts, status flags and LiveCharts series and axes. A shared _loadVersion counter makes sure
 * only the newest of overlapping loads publishes its results. _suppressAutoLoad starts true, so
 * InitializeCommand must run before filter changes load anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace NortaLio.ViewModels;

public class NavVatSummaryViewModel : ObservableObject
{
    private readonly NavVatSummaryService _navVatSummaryService;

    private DateTime? _deliveryDateFrom;
    private DateTime? _deliveryDateTo;
    private bool _breakDownZeroVat;
    private bool _isLoading;
    private bool _hasResults;
    /// <summary>
    /// Raised by each LoadDataAsync call that passes the guards. A running load compares its
    /// captured copy against this field to tell whether a newer load has started since.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Starts true so setters fired during binding do nothing until InitializeAsync finishes.
    /// InitializeAsync and ClearFiltersAsync raise it again while changing several filters, so they
    /// end with one load instead of one per changed property.
    /// </summary>
    private bool _suppressAutoLoad = true;

    /// <summary>
    /// The first entry is the default direction and the value ClearFiltersAsync restores. The
    /// selected string goes into the request unchanged.
    /// </summary>
    public static IReadOnlyList<string> InvoiceDirections { get; } =
    [
        "Bejövő",
        "Kimenő"
    ];

    /// <summary>
    /// BuildChart compares the selection with the last entry here to decide whether chart labels
    /// show the year alone.
    /// </summary>
    public static IReadOnlyList<string> PeriodGroupings { get; } =
    [
        "Hónap",
        "Negyedév",
        "Év"
    ];

    private ObservableCollection<NavVatSummaryRow> _rows = [];

    private string _selectedInvoiceDirection = "Bejövő";
    private string _selectedPeriodGrouping = "Hónap";
    /// <summary>
    /// These three flags start true so no missing-data warning shows before the first load replaces
    /// them.
    /// </summary>
    private bool _hasDetailedNavData = true;
    private bool _hasNavInvoiceHeaderData = true;
    private bool _hasNavInvoiceLineData = true;
    private string _detailedDataStatusMessage = string.Empty;
    private string _queryStatistics = string.Empty;
    
    private string _totalInvoicesText = "0";
    private string _totalNetText = "0 Ft";
    private string _totalVatText = "0 Ft";
    private string _totalGrossText = "0 Ft";

    private ISeries[] _series = [];
    private Axis[] _xAxes = [];
    private Axis[] _yAxes = [];

    public NavVatSummaryViewModel(NavVatSummaryService navVatSummaryService)
    {
        _navVatSummaryService = navVatSummaryService;

        InitializeCommand = new AsyncRelayCommand(InitializeAsync);
        LoadDataCommand = new AsyncRelayCommand(LoadDataAsync);
        ClearFiltersCommand = new AsyncRelayCommand(ClearFiltersAsync);
    }

    public IAsyncRelayCommand InitializeCommand { get; }
    public IAsyncRelayCommand LoadDataCommand { get; }
    public IAsyncRelayCommand ClearFiltersCommand { get; }

    public ObservableCollection<NavVatSummaryRow> Rows
    {
        get => _rows;
        set => SetProperty(ref _rows, value);
    }

    public string SelectedInvoiceDirection
    {
        get => _selectedInvoiceDirection;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the same item again
            // does not reload. The discarded task cannot fault unobserved for ordinary errors,
            // because LoadDataAsync catches exceptions and shows a dialog.
            if (SetProperty(ref _selectedInvoiceDirection, value) && !_suppressAutoLoad)
                _ = LoadDataAsync();
        }
    }

    public string SelectedPeriodGrouping
    {
        get => _selectedPeriodGrouping;
        set
        {
            if (SetProperty(ref _selectedPeriodGrouping, value) && !_suppressAutoLoad)
                _ = LoadDataAsync();
        }
    }

    public DateTime? DeliveryDateFrom
    {
        get => _deliveryDateFrom;
        set
        {
            if (SetProperty(ref _deliveryDateFrom, value) && !_suppressAutoLoad)
                _ = LoadDataAsync();
        }
    }

    public DateTime? DeliveryDateTo
    {
        get => _deliveryDateTo;
        set
        {
            if (SetProperty(ref _deliveryDateTo, value) && !_suppressAutoLoad)
                _ = LoadDataAsync();
        }
    }

    public bool BreakDownZeroVat
    {
        get => _breakDownZeroVat;
        set
        {
            if (SetProperty(ref _breakDownZeroVat, value) && !_suppressAutoLoad)
                _ = LoadDataAsync();
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool HasDetailedNavData
    {
        get => _hasDetailedNavData;
        set
        {
            // The warning depends on the header and line flags, not on this flag. It is still
            // raised here so the view re-reads it whenever any of the three flags changes.
            if (SetProperty(ref _hasDetailedNavData, value))
                OnPropertyChanged(nameof(ShowMissingDetailedNavDataWarning));
        }
    }

    public bool HasNavInvoiceHeaderData
    {
        get => _hasNavInvoiceHeaderData;
        set
        {
            if (SetProperty(ref _hasNavInvoiceHeaderData, value))
            {
                OnPropertyChanged(nameof(ShowMissingDetailedNavDataWarning));
                OnPropertyChanged(nameof(ShowMissingNavInvoiceHeaderDataAction));
            }
        }
    }

    public bool HasNavInvoiceLineData
    {
        get => _hasNavInvoiceLineData;
        set
        {
            if (SetProperty(ref _hasNavInvoiceLineData, value))
            {
                OnPropertyChanged(nameof(ShowMissingDetailedNavDataWarning));
                OnPropertyChanged(nameof(ShowMissingNavInvoiceLineDataAction));
            }
        }
    }

    /// <summary>
    /// Derived properties have no setter, so the header and line setters raise their change
    /// notifications.
    /// </summary>
    public bool ShowMissingDetailedNavDataWarning =>
        !HasNavInvoiceHeaderData || !HasNavInvoiceLineData;

    public bool ShowMissingNavInvoiceHeaderDataAction =>
        !HasNavInvoiceHeaderData;

    public bool ShowMissingNavInvoiceLineDataAction =>
        !HasNavInvoiceLineData;

    public bool HasResults
    {
        get => _hasResults;
        set
        {
            if (SetProperty(ref _hasResults, value))
                OnPropertyChanged(nameof(ShowNoResultsOverlay));
        }
    }

    /// <summary>
    /// Inverse of HasResults, raised from that setter so the overlay toggles with it.
    /// </summary>
    public bool ShowNoResultsOverlay => !HasResults;

    public string DetailedDataStatusMessage
    {
        get => _detailedDataStatusMessage;
        set => SetProperty(ref _detailedDataStatusMessage, value);
    }

    public string QueryStatistics
    {
        get => _queryStatistics;
        set => SetProperty(ref _queryStatistics, value);
    }
    
    public string TotalInvoicesText
    {
        get => _totalInvoicesText;
        set => SetProperty(ref _totalInvoicesText, value);
    }

    public string TotalNetText
    {
        get => _totalNetText;
        set => SetProperty(ref _totalNetText, value);
    }

    public string TotalVatText
    {
        get => _totalVatText;
        set => SetProperty(ref _totalVatText, value);
    }

    public string TotalGrossText
    {
        get => _totalGrossText;
        set => SetProperty(ref _totalGrossText, value);
    }

    public ISeries[] Series
    {
        get => _series;
        set => SetProperty(ref _series, value);
    }

    public Axis[] XAxes
    {
        get => _xAxes;
        set => SetProperty(ref _xAxes, value);
    }

    public Axis[] YAxes
    {
        get => _yAxes;
        set => SetProperty(ref _yAxes, value);
    }

    private async Task InitializeAsync()
    {
        // Without suppression, setting the start date alone would trigger a load with a
        // half-updated range.
        _suppressAutoLoad = true;

        // If no year can be resolved, the date filters keep their current values and the load
        // still runs.
        if (TryResolveOpenCompanyYear(out var year))
        {
            DeliveryDateFrom = new DateTime(year, 1, 1);
            DeliveryDateTo = new DateTime(year, 12, 31);
        }

        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    private async Task ClearFiltersAsync()
    {
        // Period grouping is not reset here, so it keeps its current value.
        _suppressAutoLoad = true;

        SelectedInvoiceDirection = "Bejövő";
        DeliveryDateFrom = null;
        DeliveryDateTo = null;
        BreakDownZeroVat = false;

        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        // Returns before the version is raised, so a rejected call leaves IsLoading and existing
        // results untouched.
        if (!CompanyGuard.RequireOpen()) return;
        if (!ValidateDateRanges()) return;

        IsLoading = true;
        var version = ++_loadVersion;

        try
        {
            var request = new NavVatSummaryRequest
            {
                DatabasePath = CompanyGuard.DatabasePath,
                InvoiceDirection = SelectedInvoiceDirection,
                DeliveryDateFrom = DeliveryDateFrom?.Date,
                DeliveryDateTo = DeliveryDateTo?.Date,
                BreakDownZeroVat = BreakDownZeroVat,
                PeriodGrouping = SelectedPeriodGrouping
            };

            var stopwatch = Stopwatch.StartNew();

            // GetSummary is synchronous, so Task.Run keeps it off the UI thread. The await resumes
            // on the captured context, so the property sets below run where the bindings expect.
            var result = await Task.Run(() =>
            {
                return _navVatSummaryService.GetSummary(request);
            });

            stopwatch.Stop();

            // Two fast filter changes can start versions 3 and 4. Version 3 stops here when it
            // finishes, so it neither overwrites version 4's data nor clears IsLoading in finally.
            if (version != _loadVersion) return;
            
            HasNavInvoiceHeaderData = result.HasNavInvoiceHeaderData;
            HasNavInvoiceLineData = result.HasNavInvoiceLineData;
            HasDetailedNavData = result.HasDetailedNavData;

            // Clears every output, including the chart via an empty row list, so no data from a
            // previous query stays visible next to the warning.
            if (!result.HasDetailedNavData)
            {
                DetailedDataStatusMessage = BuildMissingDetailedDataStatusMessage();
                Rows = [];
                HasResults = false;
                QueryStatistics = string.Empty;
                SetSummaryTexts(0, 0m, 0m, 0m);
                BuildChart([]);
                return;
            }

            DetailedDataStatusMessage = string.Empty;
            Rows = new ObservableCollection<NavVatSummaryRow>(result.Rows);
            // An empty result still counts as detailed data, so the no-results overlay shows
            // instead of the missing-data warning.
            HasResults = result.Rows.Count > 0;
            SetSummaryTexts(
                result.DistinctInvoiceCount,
                result.TotalNetAmount,
                result.TotalVatAmount,
                result.TotalGrossAmount);

            BuildChart(result.Rows);
            QueryStatistics = BuildStatisticsText(result, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            Dialog.Error($"Hiba az ÁFA összesítő betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            // Only the newest load may clear IsLoading. An older load finishing first would
            // otherwise hide the indicator while the newer one is still running.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }
    
    private void SetSummaryTexts(int invoiceCount, decimal totalNet, decimal totalVat, decimal totalGross)
    {
        // N0 rounds to whole units and adds the current culture's group separators, so 1234567.6
        // becomes 1,234,568 under en-US.
        TotalInvoicesText = $"{invoiceCount:N0} db";
        TotalNetText = $"{totalNet:N0} Ft";
        TotalVatText = $"{totalVat:N0} Ft";
        TotalGrossText = $"{totalGross:N0} Ft";
    }

    private string BuildMissingDetailedDataStatusMessage()
    {
        // The final message is also returned when both flags are true but the service still
        // reported no detailed data.
        if (!HasNavInvoiceHeaderData && !HasNavInvoiceLineData)
        {
            return "A NAV ÁFA összesítőhöz a NAV Online számla fejadatok és a részletes számlasorok is hiányoznak. Töltse le mindkét adatforrást a megfelelő gombokkal.";
        }

        if (!HasNavInvoiceHeaderData)
        {
            return "A NAV ÁFA összesítőhöz először a NAV Online számla fejadatokat kell letölteni.";
        }

        return "A NAV ÁFA összesítőhöz a részletes NAV számlasorok letöltése is szükséges.";
    }

    private string BuildStatisticsText(NavVatSummaryResult result, long elapsedMilliseconds)
    {
        // An open end of the range is shown as "...", so a start date with no end reads like
        // "2024-01-01 – ...".
        var deliveryText = DeliveryDateFrom is null && DeliveryDateTo is null
            ? "Teljesítés: teljes időszak"
            : $"Teljesítés: {(DeliveryDateFrom is null ? "..." : DeliveryDateFrom.Value.ToString("yyyy-MM-dd"))} – {(DeliveryDateTo is null ? "..." : DeliveryDateTo.Value.ToString("yyyy-MM-dd"))}";

        var zeroVatText = BreakDownZeroVat
            ? "0% bontás: igen"
            : "0% bontás: nem";

        return $"Lekérdezés: {elapsedMilliseconds:N0} ms  •  {result.Rows.Count:N0} sor  •  {SelectedInvoiceDirection}  •  Időszak: {SelectedPeriodGrouping}  •  {deliveryText}  •  {zeroVatText}";
    }

    private void BuildChart(IReadOnlyList<NavVatSummaryRow> rows)
    {
        // Each group becomes one x-axis category, ordered by year and then period number.
        // PeriodDisplay is part of the key but is not used for ordering.
        var periodGroups = rows
            .GroupBy(r => new { r.Year, r.PeriodNumber, r.PeriodDisplay })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.PeriodNumber)
            .ToList();

        // For the year grouping, the label is just the year. Otherwise it is year-period, for
        // example 2024-03 if PeriodDisplay is 03.
        var categories = periodGroups
            .Select(g =>
            {
                return SelectedPeriodGrouping == "Év"
                    ? $"{g.Key.Year}"
                    : $"{g.Key.Year}-{g.Key.PeriodDisplay}";
            })
            .ToArray();

        // Each distinct VAT label becomes one stacked series, ordered numerically by
        // GetVatDisplaySortOrder and then alphabetically.
        var vatCategories = rows
            .Select(r => r.VatDisplay)
            .Distinct()
            .OrderBy(v => GetVatDisplaySortOrder(v))
            .ThenBy(v => v)
            .ToList();

        string[] palette =
        [
            "#2563EB",
            "#F97316",
            "#059669",
            "#7C3AED",
            "#DC2626",
            "#0EA5E9",
            "#D97706",
            "#9333EA"
        ];

        // Each series holds one value per period group, in the same order as the categories. A
        // period with no rows for a VAT label sums to 0, which keeps the stacks aligned with their
        // labels. Colours cycle through the palette by index, so a ninth VAT label reuses the
        // first colour.
        Series = vatCategories
            .Select((vatCategory, index) => new StackedColumnSeries<decimal>
            {
                Name = vatCategory,
                Values = periodGroups
                    .Select(g => g
                        .Where(r => r.VatDisplay == vatCategory)
                        .Sum(r => r.NetAmount))
                    .ToArray(),
                Fill = new SolidColorPaint(SKColor.Parse(palette[index % palette.Length])),
                Stroke = null,
                MaxBarWidth = 48
            })
            .Cast<ISeries>()
            .ToArray();

        XAxes =
        [
            new Axis
            {
                Labels = categories,
                TextSize = 12,
                LabelsRotation = -25,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        ];

        YAxes =
        [
            new Axis
            {
                // MinLimit 0 anchors the axis at zero. Negative net sums, for example from credit
                // notes, would fall below the visible range.
                Name = "Összeg (Ft)",
                NameTextSize = 12,
                TextSize = 11,
                MinLimit = 0,
                Labeler = value => $"{value:N0}",
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        ];
    }

    /// <summary>
    /// decimal.TryParse uses the current culture. Labels like 5 and 27 sort as numbers, putting 5
    /// before 27 where plain string order would reverse them. Unparseable labels get
    /// decimal.MaxValue, which pushes them to the end, where ThenBy orders them by text.
    /// </summary>
    private static decimal GetVatDisplaySortOrder(string vatDisplay)
    {
        // Numerikusan rendezzük az ismert ÁFA-kulcsokat direction-től függetlenül.
        return decimal.TryParse(vatDisplay, out var numericVatKey)
            ? numericVatKey
            : decimal.MaxValue;
    }

    private bool ValidateDateRanges()
    {
        // Only a range with both ends set can be invalid. Comparing .Date ignores any time part,
        // so the same day counts as valid.
        if (DeliveryDateFrom is not null &&
            DeliveryDateTo is not null &&
            DeliveryDateFrom.Value.Date > DeliveryDateTo.Value.Date)
        {
            Dialog.Warning(
                "A teljesítési dátum kezdete nem lehet későbbi, mint a vége.",
                "Érvénytelen dátumszűrés");
            return false;
        }

        return true;
    }
    
    private static bool TryResolveOpenCompanyYear(out int year)
    {
        year = 0;

        // Reads the open company's year text. A missing company, a missing value or whitespace all
        // end in false.
        var cegEv = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cegEv)) return false;

        // The whole value is tried first, so "2024" resolves directly. A parsed number outside
        // 1900–2100, such as 1800, falls through to the digit scan.
        if (int.TryParse(cegEv, out year) && year is >= 1900 and <= 2100)
            return true;

        // Extracts the first four digits. For "2024/25", the digits are 202425, which gives 2024.
        // Fewer than four digits fails.
        var digits = new string(cegEv.Where(char.IsDigit).ToArray());
        if (digits.Length >= 4 &&
            int.TryParse(digits[..4], out year) &&
            year is >= 1900 and <= 2100)
        {
            return true;
        }

        // A failed or out-of-range parse may have left another number in year, so it is reset.
        // Callers therefore always see 0 when the method returns false.
        year = 0;
        return false;
    }
}
