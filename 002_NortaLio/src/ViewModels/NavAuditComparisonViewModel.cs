/*
 * Runs seven comparison analyses over the open company's database: completeness, existence,
 * amount, timing, partner, currency and invoice-number gaps. LoadNaplokAsync fills the journal
 * list and may reset the date range to the company year. RunAllAnalysesAsync validates the
 * tolerance inputs, snapshots the current filters, awaits each service call in turn on a
 * background thread, and only then publishes the rows, summaries and cards. Most analyses keep a
 * full row list and a difference-only subset. Computed display properties choose or filter between
 * the two by the selected filter, and are re-raised whenever a source list or filter changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.ViewModels;

public partial class NavAuditComparisonViewModel : ObservableObject
{
    /// <summary>
    /// One service instance is used by every load and analysis call. It receives the database path
    /// on each call.
    /// </summary>
    private readonly NavAuditComparisonService _service = new();

    /// <summary>
    /// Changing the direction re-raises the invoice-gap properties at once, so that tab switches to
    /// or from its not-applicable message without a new run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInvoiceGapApplicable))]
    [NotifyPropertyChangedFor(nameof(InvoiceGapDisplayRows))]
    [NotifyPropertyChangedFor(nameof(InvoiceGapDisplaySummary))]
    private ComparisonDirection _selectedDirection;

    [ObservableProperty] private MatchKeyMode _selectedMatchKey;
    /// <summary>
    /// Kept as text so the user can type freely; RunAllAnalysesAsync parses it and rejects
    /// negatives or unparsable input before any query runs.
    /// </summary>
    [ObservableProperty] private string _toleranceAbsInput = "1";
    [ObservableProperty] private string _daysToleranceInput = "5";
    /// <summary>
    /// Defaults span the current calendar year, taken when the view model is built; LoadNaplokAsync
    /// may replace them with the company year.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _dateTo = new(DateTime.Today.Year, 12, 31);
    /// <summary>
    /// Journals offered for filtering; each item's IsSelected flag feeds GetSelectedNaploCodes and
    /// UpdateSelectedNaplokText.
    /// </summary>
    [ObservableProperty] private ObservableCollection<NaploItem> _naplok = new();
    [ObservableProperty] private string _selectedNaplokText = "Mind";
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _queryStatistics = string.Empty;
    [ObservableProperty] private ObservableCollection<ComparisonSummaryCard> _summaryCards = new();

    [ObservableProperty] private ObservableCollection<CompletenessRow> _completenessRows = new();
    [ObservableProperty] private ObservableCollection<ExistenceRow> _existenceRows = new();
    /// <summary>
    /// Difference-only subset of _amountRows, shown unless ShowAllAmountRows is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmountDisplayRows))]
    private IReadOnlyList<AmountDifferenceRow> _amountDiffRows = Array.Empty<AmountDifferenceRow>();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmountDisplayRows))]
    private IReadOnlyList<AmountDifferenceRow> _amountRows = Array.Empty<AmountDifferenceRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmountDisplayRows))]
    private bool _showAllAmountRows;

    [ObservableProperty] private string _amountResultSummary = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimingDisplayRows))]
    private IReadOnlyList<TimingDifferenceRow> _timingDiffRows = Array.Empty<TimingDifferenceRow>();

    /// <summary>
    /// Full timing result; the filtered views in TimingDisplayRows draw from either this list or
    /// the difference subset above.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimingDisplayRows))]
    private IReadOnlyList<TimingDifferenceRow> _timingRows = Array.Empty<TimingDifferenceRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimingDisplayRows))]
    private TimingResultFilter _selectedTimingFilter;

    [ObservableProperty] private string _timingResultSummary = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PartnerDisplayRows))]
    private IReadOnlyList<PartnerDifferenceRow> _partnerDiffRows = Array.Empty<PartnerDifferenceRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PartnerDisplayRows))]
    private IReadOnlyList<PartnerDifferenceRow> _partnerRows = Array.Empty<PartnerDifferenceRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PartnerDisplayRows))]
    private PartnerResultFilter _selectedPartnerFilter;

    [ObservableProperty] private string _partnerResultSummary = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrencyDisplayRows))]
    private IReadOnlyList<CurrencyDifferenceRow> _currencyDiffRows = Array.Empty<CurrencyDifferenceRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrencyDisplayRows))]
    private IReadOnlyList<CurrencyDifferenceRow> _currencyRows = Array.Empty<CurrencyDifferenceRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrencyDisplayRows))]
    private CurrencyResultFilter _selectedCurrencyFilter;

    [ObservableProperty] private string _currencyResultSummary = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InvoiceGapDisplayRows))]
    private IReadOnlyList<InvoiceGapRow> _invoiceGapRows = Array.Empty<InvoiceGapRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InvoiceGapDisplayRows))]
    private IReadOnlyList<InvoiceGapRow> _invoiceSeriesRows = Array.Empty<InvoiceGapRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InvoiceGapDisplayRows))]
    private InvoiceGapResultFilter _selectedInvoiceGapFilter;

    /// <summary>
    /// Holds the last outbound summary; InvoiceGapDisplaySummary shows it only while the current
    /// direction is outbound.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InvoiceGapDisplaySummary))]
    private string _invoiceGapResultSummary = "A vizsgálat indításához futtassa az elemzést.";

    /// <summary>
    /// Null means no journal filter. That covers both an empty journal list and every journal being
    /// selected. Otherwise it returns the codes of the ticked items, which is an empty list when
    /// none is ticked, so "all" and "none" stay distinct.
    /// </summary>
    public List<int>? GetSelectedNaploCodes()
    {
        if (Naplok.Count == 0) return null;
        if (Naplok.All(n => n.IsSelected)) return null;
        return Naplok.Where(n => n.IsSelected).Select(n => n.Kod).ToList();
    }

    /// <summary>
    /// Builds the picker caption from the selection count. For example, 3 ticked out of 8 gives "3
    /// / 8 napló". Separate captions cover none loaded, all ticked and none ticked.
    /// </summary>
    public void UpdateSelectedNaplokText()
    {
        if (Naplok.Count == 0)
        {
            SelectedNaplokText = "–";
            return;
        }

        var sel = Naplok.Count(n => n.IsSelected);
        if (sel == Naplok.Count)
            SelectedNaplokText = "Mind";
        else if (sel == 0)
            SelectedNaplokText = "Nincs kiválasztva";
        else
            SelectedNaplokText = $"{sel} / {Naplok.Count} napló";
    }

    /// <summary>
    /// Does nothing unless a company is open with a file path. Otherwise it loads the journals off
    /// the UI thread and replaces the collection, so bindings see one new instance.
    /// </summary>
    [RelayCommand]
    private async Task LoadNaplokAsync()
    {
        if (!AppSettings.Instance.HasOpenCompany ||
            string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            return;
        try
        {
            var dbPath = CompanyGuard.DatabasePath;
            var list = await Task.Run(() => _service.LoadNaplok(dbPath));
            Naplok = new ObservableCollection<NaploItem>(list);
            UpdateSelectedNaplokText();
            // The date range is reset only when the company's year parses as an integer, for
            // example "2023" gives 2023-01-01 to 2023-12-31; otherwise the previous range stays.
            if (int.TryParse(AppSettings.Instance.OpenCompanyInfo?.CegEv, out var year))
            {
                DateFrom = new DateTime(year, 1, 1);
                DateTo = new DateTime(year, 12, 31);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Switches between the full list and the difference subset without copying either.
    /// </summary>
    public IReadOnlyList<AmountDifferenceRow> AmountDisplayRows =>
        ShowAllAmountRows ? AmountRows : AmountDiffRows;

    /// <summary>
    /// Delivery and VAT filters search only the difference subset, while Coverage and All use the
    /// full list. Any other value, including the default, shows the difference subset. Each read
    /// builds a new list.
    /// </summary>
    public IReadOnlyList<TimingDifferenceRow> TimingDisplayRows => SelectedTimingFilter switch
    {
        TimingResultFilter.Delivery => TimingDiffRows.Where(row => row.HasDeliveryDifference).ToList(),
        TimingResultFilter.Vat => TimingDiffRows.Where(row => row.HasVatSignal).ToList(),
        TimingResultFilter.Coverage => TimingRows.Where(row => row.HasCoverageIssue).ToList(),
        TimingResultFilter.All => TimingRows,
        _ => TimingDiffRows
    };

    /// <summary>
    /// Partner views follow the same rule: Matches, GroupMemberMatches, Coverage and Reversals
    /// filter the full list, All returns it, and the fallback shows the verified differences.
    /// </summary>
    public IReadOnlyList<PartnerDifferenceRow> PartnerDisplayRows => SelectedPartnerFilter switch
    {
        PartnerResultFilter.Matches => PartnerRows.Where(row => row.IsMatch).ToList(),
        PartnerResultFilter.GroupMemberMatches => PartnerRows.Where(row => row.IsGroupMemberMatch).ToList(),
        PartnerResultFilter.Coverage => PartnerRows.Where(row => row.HasCoverageIssue).ToList(),
        PartnerResultFilter.Reversals => PartnerRows.Where(row => row.HasReversal).ToList(),
        PartnerResultFilter.All => PartnerRows,
        _ => PartnerDiffRows
    };

    /// <summary>
    /// Matches, Rounding and Coverage filter the full currency list. The fallback shows only rows
    /// flagged as differences.
    /// </summary>
    public IReadOnlyList<CurrencyDifferenceRow> CurrencyDisplayRows => SelectedCurrencyFilter switch
    {
        CurrencyResultFilter.Matches => CurrencyRows.Where(row => row.IsMatch).ToList(),
        CurrencyResultFilter.Rounding => CurrencyRows.Where(row => row.IsWithinRounding).ToList(),
        CurrencyResultFilter.Coverage => CurrencyRows.Where(row => row.HasCoverageIssue).ToList(),
        CurrencyResultFilter.All => CurrencyRows,
        _ => CurrencyDiffRows
    };

    /// <summary>
    /// Invoice-number gaps are only evaluated for the outbound direction, judged by the currently
    /// selected direction rather than the one the last run used.
    /// </summary>
    public bool IsInvoiceGapApplicable => SelectedDirection == ComparisonDirection.OUTBOUND;

    public string InvoiceGapDisplaySummary => IsInvoiceGapApplicable
        ? InvoiceGapResultSummary
        : "A sorszámvizsgálat kimenő NAV-okiratokra vonatkozik. Futtassa az elemzést Kimenő irányban.";

    /// <summary>
    /// Returns nothing for the inbound direction, even if rows from an earlier outbound run are
    /// still held.
    /// </summary>
    public IReadOnlyList<InvoiceGapRow> InvoiceGapDisplayRows
    {
        get
        {
            if (!IsInvoiceGapApplicable)
                return Array.Empty<InvoiceGapRow>();

            // Gaps uses the precomputed gap subset. The default branch lists series rows that are
            // not loaded.
            return SelectedInvoiceGapFilter switch
            {
                InvoiceGapResultFilter.Gaps => InvoiceGapRows,
                InvoiceGapResultFilter.Coverage => InvoiceSeriesRows.Where(row => row.IsCoverage).ToList(),
                InvoiceGapResultFilter.Loaded => InvoiceSeriesRows.Where(row => row.IsLoaded).ToList(),
                InvoiceGapResultFilter.All => InvoiceSeriesRows,
                _ => InvoiceSeriesRows.Where(row => !row.IsLoaded).ToList()
            };
        }
    }

    [RelayCommand]
    private async Task RunAllAnalysesAsync()
    {
        // Stops before parsing if no company is open.
        if (!CompanyGuard.RequireOpen()) return;

        // Spaces and dots are stripped and a comma becomes the decimal point before invariant
        // parsing. For example, "1 234,5" becomes "1234.5", giving 1234.5.
        if (!decimal.TryParse(
                ToleranceAbsInput?.Replace(" ", "").Replace(".", "").Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var toleranceAbs) || toleranceAbs < 0)
        {
            Dialog.Warning("Adjon meg érvényes összeg toleranciát!", "Érvénytelen érték");
            return;
        }

        if (!int.TryParse(DaysToleranceInput, out var daysTolerance) || daysTolerance < 0)
        {
            Dialog.Warning("Adjon meg érvényes nap toleranciát!", "Érvénytelen érték");
            return;
        }

        // IsLoading is cleared in the finally block, so a failing analysis still re-enables the
        // UI.
        IsLoading = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Inputs are copied to locals on the UI thread so every background call uses the same
            // values even if the user edits the form during the run.
            var dbPath = CompanyGuard.DatabasePath;
            var dir = SelectedDirection;
            var mode = SelectedMatchKey;
            var naploCodes = GetSelectedNaploCodes();
            var dateFrom = DateFrom;
            var dateTo = DateTo;

            // Analyses run one after another. If one throws, the remaining ones are skipped and no
            // result property is assigned, so the previous results stay on screen.
            var completeness = await Task.Run(() => _service.RunCompleteness(dbPath, dir, mode, dateFrom, dateTo));
            var existence = await Task.Run(() => _service.RunExistence(dbPath, dir, mode, naploCodes, dateFrom, dateTo));
            var amountRows = await Task.Run(() =>
                _service.RunAmountDifference(dbPath, dir, mode, toleranceAbs, dateFrom, dateTo, naploCodes));
            var timingRows = await Task.Run(() =>
                _service.RunTimingDifference(dbPath, dir, mode, daysTolerance, dateFrom, dateTo, naploCodes));
            var partnerRows = await Task.Run(() =>
                _service.RunPartnerDifference(dbPath, dir, mode, dateFrom, dateTo, naploCodes));
            var currencyRows = await Task.Run(() =>
                _service.RunCurrencyDifference(dbPath, dir, dateFrom, dateTo, naploCodes));
            var invoiceRows = await Task.Run(() => _service.RunInvoiceGaps(dbPath, dir, dateFrom, dateTo));
            // Stopped before the results are published, so the reported time covers only the
            // queries.
            sw.Stop();

            CompletenessRows = new ObservableCollection<CompletenessRow>(completeness);
            ExistenceRows = new ObservableCollection<ExistenceRow>(existence);
            AmountRows = amountRows;
            // Assigning AmountRows and AmountDiffRows each re-raise AmountDisplayRows via their
            // notify attributes.
            AmountDiffRows = amountRows.Where(row => row.IsDifference).ToList();
            var fullMatchCount = amountRows.Count(row => row.IsFullMatch);
            var grossOnlyMatchCount = amountRows.Count(row => row.IsGrossOnlyMatch);
            // The coverage count is whatever is left after differences and both match kinds. For
            // example, 10 rows with 3 differences, 4 full matches and 2 gross-only matches give 1.
            var coverageCount = amountRows.Count - AmountDiffRows.Count - fullMatchCount - grossOnlyMatchCount;
            AmountResultSummary = $"{AmountDiffRows.Count:N0} eltérés · {fullMatchCount:N0} nettó és bruttó egyezés · {grossOnlyMatchCount:N0} bruttó egyezés · {coverageCount:N0} lefedettségi jelzés";

            TimingRows = timingRows;
            // The timing difference subset holds rows with a delivery difference or a VAT-period
            // signal. Coverage-only rows stay in the full list.
            TimingDiffRows = timingRows.Where(row => row.HasDeliveryDifference || row.HasVatSignal).ToList();
            var deliveryCount = timingRows.Count(row => row.HasDeliveryDifference);
            var vatCount = timingRows.Count(row => row.HasVatSignal);
            TimingResultSummary =
                $"{timingRows.Count(row => row.IsPaired):N0} párosított · {deliveryCount:N0} teljesítési eltérés · {vatCount:N0} áfaidőszak-jelzés · {timingRows.Count(row => row.HasNoPair):N0} pár nélküli · {timingRows.Count(row => row.HasUncertainPair):N0} bizonytalan párosítás · {timingRows.Count(row => row.HasFieldCoverageIssue):N0} teljesítési vagy áfaadat-jelzés";

            PartnerRows = partnerRows;
            PartnerDiffRows = partnerRows.Where(row => row.IsDifference).ToList();
            PartnerResultSummary = $"{PartnerDiffRows.Count:N0} igazolt adószámeltérés · " +
                                   $"{partnerRows.Count(row => row.IsMatch):N0} egyezés " +
                                   $"({partnerRows.Count(row => row.IsGroupMemberMatch):N0} csoporttag) · " +
                                   $"{partnerRows.Count(row => row.HasCoverageIssue):N0} lefedettségi jelzés · " +
                                   $"{partnerRows.Count(row => row.HasReversal):N0} visszafordítást tartalmazó bizonylat";

            CurrencyRows = currencyRows;
            CurrencyDiffRows = currencyRows.Where(row => row.IsDifference).ToList();
            CurrencyResultSummary = $"{CurrencyDiffRows.Count:N0} igazolt eltérés · " +
                                    $"{currencyRows.Count(row => row.IsMatch):N0} egyező árfolyam · " +
                                    $"{currencyRows.Count(row => row.IsWithinRounding):N0} kerekítési határon belül · " +
                                    $"{currencyRows.Count(row => row.HasCoverageIssue):N0} lefedettségi jelzés";

            // The gap subset is set before the full series list; both raise InvoiceGapDisplayRows.
            InvoiceGapRows = invoiceRows.Where(row => row.IsGap).ToList();
            InvoiceSeriesRows = invoiceRows;
            var seriesWithActivity = invoiceRows.Where(row => row.IsSeriesCoverage).ToList();
            // Counts activity in two parts. It sums the per-period invoice counts of
            // series-coverage rows, with null counted as 0, and adds one for every row with an
            // observed invoice date. For example, series counts 5 and 7 plus 2 dated rows give 14.
            var observedCaptureCount = seriesWithActivity.Sum(row => row.InvoiceCountInPeriod ?? 0) +
                                       invoiceRows.Count(row => row.ObservedInvoiceDate.HasValue);
            // Missing-number total summed into a BigInteger from zero, with a null range size
            // counting as 0. For example, gaps of 3 and 5 give 8.
            var rangeCount = InvoiceGapRows.Aggregate(System.Numerics.BigInteger.Zero, (count, row) => count + (row.RangeSize ?? 0));
            // For inbound runs the stored summary is reset to the start prompt, but
            // InvoiceGapDisplaySummary shows the not-applicable text while inbound is selected.
            InvoiceGapResultSummary = dir == ComparisonDirection.OUTBOUND
                ? $"{observedCaptureCount:N0} vizsgált NAV-okirat · {seriesWithActivity.Count:N0} sorozat · {InvoiceGapRows.Count:N0} hiányzó tartomány · {rangeCount:N0} hiányzó sorszám"
                : "A vizsgálat indításához futtassa az elemzést.";

            var dirLabel = dir == ComparisonDirection.OUTBOUND ? "OUTBOUND" : "INBOUND";
            // Any key mode other than PuazoToKey is labelled "bizszam".
            var keyLabel = mode == MatchKeyMode.PuazoToKey ? "puazo" : "bizszam";
            // A null code list means no journal filter, shown as all journals.
            var naploLabel = naploCodes == null ? "mind" : $"{naploCodes.Count} napló";

            // One card per analysis except currency. Existence and partner cards use Error
            // severity when non-empty, and the rest use Warning. The timing card counts delivery
            // differences only, not VAT signals.
            SummaryCards = new ObservableCollection<ComparisonSummaryCard>
            {
                new()
                {
                    Icon = "📥",
                    Title = $"Teljesség ({dirLabel})",
                    Count = completeness.Count,
                    Severity = completeness.Count > 0 ? "Warning" : "Info"
                },
                new()
                {
                    Icon = "📤",
                    Title =
                        $"Létezés ({dirLabel})",
                    Count = existence.Count,
                    Severity = existence.Count > 0 ? "Error" : "Info"
                },
                new()
                {
                    Icon = "💰",
                    Title = "Összeg eltérés",
                    Count = AmountDiffRows.Count,
                    Severity = AmountDiffRows.Count > 0 ? "Warning" : "Info"
                },
                new()
                {
                    Icon = "📅",
                    Title = "Időbeli eltérés",
                    Count = deliveryCount,
                    Severity = deliveryCount > 0 ? "Warning" : "Info"
                },
                new()
                {
                    Icon = "🏢",
                    Title = "Partner eltérés",
                    Count = PartnerDiffRows.Count,
                    Severity = PartnerDiffRows.Count > 0 ? "Error" : "Info"
                },
                new()
                {
                    Icon = "🔢",
                    Title = "Sorszám lyukak",
                    Count = InvoiceGapRows.Count,
                    Severity = InvoiceGapRows.Count > 0 ? "Warning" : "Info"
                }
            };

            // Records the inputs actually used, the query time and the local clock time of
            // completion.
            QueryStatistics = $"Irány: {dirLabel} • Kulcs: {keyLabel} • Naplók: {naploLabel} • " +
                              $"Időszak: {dateFrom:yyyy.MM.dd} – {dateTo:yyyy.MM.dd} • " +
                              $"Tolerancia: {toleranceAbs:N0} Ft / {daysTolerance} nap • " +
                              $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // Any failure from parsing dates, the service or result building is shown to the user,
            // and the run ends without updating results.
            Dialog.Error($"Hiba az elemzés futtatása során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
