/*
 * Drives a screen that finds months with unusually high activity, reading from either AuditXML
 * bookkeeping data or NAV invoice headers. The chosen data source narrows a fixed list of
 * analyses, and for AuditXML it also loads a list of Naplok to filter on. Filter setters and
 * commands all lead to LoadDataAsync. That method builds one request, runs the matching service
 * off the UI thread, then publishes the rows, the summary texts and a timing line. The shared
 * _suppressAutoLoad flag stops setters from starting loads during bulk changes. A version counter
 * drops results from loads that a newer load has overtaken. The published rows and summaries also
 * feed the AI prompt built for the base class.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.Connectors.OpenAI;

namespace NortaLio.ViewModels;

/// <summary>
/// Supplies AiSystemPrompt and BuildAiUserPrompt to AiAnalysisViewModelBase; the AiAnalysisText,
/// AiAnalysisMetaText and HasAiAnalysis properties cleared in LoadDataAsync belong to that base.
/// </summary>
public class PeriodOutlierAnalysisModel : AiAnalysisViewModelBase
{
    /// <summary>
    /// Static catalogue of every analysis: three for AuditXML and two for NAVHeader.
    /// RebuildAnalysisOptions filters it by the selected source's DataSourceType, and the chosen
    /// entry's Key travels to the service as AnalysisKey.
    /// </summary>
    private static readonly PeriodOutlierAnalysisOption[] AllAnalyses =
    [
        new()
        {
            // Keys must be unique, because RebuildAnalysisOptions re-selects by Key. No key here
            // is shared between sources, so switching source always falls back to that source's
            // first analysis.
            Key = "audit_account",
            DataSourceType = DataSourceType.AuditXML,
            DisplayName = "📒 Havi főkönyvi forgalom",
            Description = "A program a havi számlaforgalmat vizsgálja, és azokat a főkönyvi számlákat emeli ki, ahol az aktuális hónap összege vagy tételszáma jelentősen meghaladja a korábbi hónapok átlagát."
        },
        new()
        {
            Key = "audit_partner",
            DataSourceType = DataSourceType.AuditXML,
            DisplayName = "👤 Havi partnerforgalom",
            Description = "Az AuditXML partnerforgalom havi alakulását elemzi, és a szokatlanul megugró partneri aktivitást mutatja meg."
        },
        new()
        {
            Key = "audit_journal",
            DataSourceType = DataSourceType.AuditXML,
            DisplayName = "📓 Havi naplóforgalom",
            Description = "A naplónkénti havi forgalom és tételszám kiugrásait keresi, ami zárási torlódásra vagy rendkívüli könyvelési aktivitásra utalhat."
        },
        new()
        {
            Key = "nav_partner",
            DataSourceType = DataSourceType.NAVHeader,
            DisplayName = "🧾 Havi partnerforgalom",
            Description = "A NAV-ból letöltött számlák havi partnerforgalmát vizsgálja, és jelzi, ha egy vevőnél vagy szállítónál a számlázási aktivitás a korábbi időszakokhoz képest kiugró."
        },
        new()
        {
            Key = "nav_currency",
            DataSourceType = DataSourceType.NAVHeader,
            DisplayName = "💱 Havi devizanem forgalom",
            Description = "A NAV számlákon a devizanemenkénti havi forgalmi kiugrásokat vizsgálja, így gyorsan látható a szokatlan devizás aktivitás."
        }
    ];

    /// <summary>
    /// The first entry must equal the _selectedInvoiceDirection default and the literal
    /// LoadDataAsync compares against to decide whether to show a direction in the statistics line.
    /// </summary>
    public static IReadOnlyList<string> InvoiceDirections { get; } = ["Mindkettő", "Bejövő", "Kimenő"];

    private readonly AuditXmlPeriodOutlierAnalysisService _auditXmlService;
    private readonly NavPeriodOutlierAnalysisService _navService;
    /// <summary>
    /// Starts true so no setter can trigger a load before InitializeAsync has set up the source,
    /// analysis and dates; InitializeAsync turns it off just before its own single load.
    /// </summary>
    private bool _suppressAutoLoad = true;

    private ObservableCollection<PeriodOutlierDataSourceOption> _dataSources = new();
    private PeriodOutlierDataSourceOption? _selectedDataSource;
    private ObservableCollection<PeriodOutlierAnalysisOption> _availableAnalyses = new();
    private PeriodOutlierAnalysisOption? _selectedAnalysis;

    private bool _isAuditXmlSelected;
    private bool _isNavSelected;
    private ObservableCollection<NaploItem> _naplok = new();
    /// <summary>
    /// Initial text matches what UpdateSelectedNaplokText shows when every journal is selected.
    /// </summary>
    private string _selectedNaplokText = "Mind";
    private string _selectedInvoiceDirection = "Mindkettő";

    private DateTime? _fromDate;
    private DateTime? _toDate;
    /// <summary>
    /// These four defaults are copied unchanged into every request; how threshold, history length,
    /// minimum amount and row limit are applied is decided by the services.
    /// </summary>
    private int _thresholdPct = 100;
    private int _minHistoryPeriods = 6;
    private decimal _minimumAmount = 100_000m;
    private int _topN = 100;
    private bool _isLoading;
    /// <summary>
    /// Incremented once per accepted LoadDataAsync call; compared after the await and in finally to
    /// tell the newest load from overtaken ones.
    /// </summary>
    private int _loadVersion;
    private ObservableCollection<PeriodOutlierAnalysisRow> _rows = new();
    private string _queryStatistics = string.Empty;
    /// <summary>
    /// Placeholders shown until the first UpdateSummary replaces all four summary texts.
    /// </summary>
    private string _outlierCountText = "–";
    private string _highRiskCountText = "–";
    private string _maxDeviationText = "–";
    private string _affectedAmountText = "–";
    private string _analysisConclusion = string.Empty;

    public PeriodOutlierAnalysisModel(
        AuditXmlPeriodOutlierAnalysisService auditXmlService,
        NavPeriodOutlierAnalysisService navService)
    {
        _auditXmlService = auditXmlService;
        _navService = navService;

        // Order matters: InitializeAsync selects the first entry, so AuditXML is the default
        // source.
        DataSources =
        [
            new PeriodOutlierDataSourceOption { DataSourceType = DataSourceType.AuditXML, DisplayName = "📊 AuditXML könyvelési adatok" },
            new PeriodOutlierDataSourceOption { DataSourceType = DataSourceType.NAVHeader, DisplayName = "🧾 NAV számlaadatok" }
        ];

        InitializeCommand = new AsyncRelayCommand(InitializeAsync);
        ClearDateFilterCommand = new AsyncRelayCommand(ClearDateFilterAsync);
        LoadDataCommand = new AsyncRelayCommand(LoadDataAsync);
        GenerateAiAnalysisCommand = new AsyncRelayCommand(GenerateAiAnalysisAsync);
    }

    public ObservableCollection<PeriodOutlierDataSourceOption> DataSources
    {
        get => _dataSources;
        set => SetProperty(ref _dataSources, value);
    }

    public PeriodOutlierDataSourceOption? SelectedDataSource
    {
        get => _selectedDataSource;
        set
        {
            // Fires HandleDataSourceChangedAsync without awaiting it; that method, not this
            // setter, decides from _suppressAutoLoad whether to reload afterwards.
            if (SetProperty(ref _selectedDataSource, value))
            {
                _ = HandleDataSourceChangedAsync();
            }
        }
    }

    public ObservableCollection<PeriodOutlierAnalysisOption> AvailableAnalyses
    {
        get => _availableAnalyses;
        set => SetProperty(ref _availableAnalyses, value);
    }

    public PeriodOutlierAnalysisOption? SelectedAnalysis
    {
        get => _selectedAnalysis;
        set
        {
            // A null value or a suppressed phase skips the load. This matters during
            // RebuildAnalysisOptions, which assigns this property while
            // HandleDataSourceChangedAsync holds suppression, so the source switch produces one
            // load instead of two.
            if (SetProperty(ref _selectedAnalysis, value) && !_suppressAutoLoad && value != null)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public bool IsAuditXmlSelected
    {
        get => _isAuditXmlSelected;
        set => SetProperty(ref _isAuditXmlSelected, value);
    }

    public bool IsNavSelected
    {
        get => _isNavSelected;
        set => SetProperty(ref _isNavSelected, value);
    }

    public ObservableCollection<NaploItem> Naplok
    {
        get => _naplok;
        set => SetProperty(ref _naplok, value);
    }

    public string SelectedNaplokText
    {
        get => _selectedNaplokText;
        set => SetProperty(ref _selectedNaplokText, value);
    }

    public string SelectedInvoiceDirection
    {
        get => _selectedInvoiceDirection;
        set
        {
            // A direction change reloads only while the NAV source is active; with AuditXML
            // selected it just stores the value.
            if (SetProperty(ref _selectedInvoiceDirection, value) && !_suppressAutoLoad && IsNavSelected)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            // Each filter setter starts its own load. Quick successive edits can overlap, and the
            // version check in LoadDataAsync keeps only the last result.
            if (SetProperty(ref _fromDate, value) && !_suppressAutoLoad)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (SetProperty(ref _toDate, value) && !_suppressAutoLoad)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public int ThresholdPct
    {
        get => _thresholdPct;
        set
        {
            if (SetProperty(ref _thresholdPct, value) && !_suppressAutoLoad)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public int MinHistoryPeriods
    {
        get => _minHistoryPeriods;
        set
        {
            if (SetProperty(ref _minHistoryPeriods, value) && !_suppressAutoLoad)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public decimal MinimumAmount
    {
        get => _minimumAmount;
        set
        {
            if (SetProperty(ref _minimumAmount, value) && !_suppressAutoLoad)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public int TopN
    {
        get => _topN;
        set
        {
            if (SetProperty(ref _topN, value) && !_suppressAutoLoad)
            {
                _ = LoadDataAsync();
            }
        }
    }

    public ObservableCollection<PeriodOutlierAnalysisRow> Rows
    {
        get => _rows;
        set => SetProperty(ref _rows, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string QueryStatistics
    {
        get => _queryStatistics;
        set => SetProperty(ref _queryStatistics, value);
    }

    public string OutlierCountText
    {
        get => _outlierCountText;
        set => SetProperty(ref _outlierCountText, value);
    }

    public string HighRiskCountText
    {
        get => _highRiskCountText;
        set => SetProperty(ref _highRiskCountText, value);
    }

    public string MaxDeviationText
    {
        get => _maxDeviationText;
        set => SetProperty(ref _maxDeviationText, value);
    }

    public string AffectedAmountText
    {
        get => _affectedAmountText;
        set => SetProperty(ref _affectedAmountText, value);
    }

    public string AnalysisConclusion
    {
        get => _analysisConclusion;
        set => SetProperty(ref _analysisConclusion, value);
    }

    public IAsyncRelayCommand InitializeCommand { get; }
    public IAsyncRelayCommand ClearDateFilterCommand { get; }
    public IAsyncRelayCommand LoadDataCommand { get; }
    public IAsyncRelayCommand GenerateAiAnalysisCommand { get; }

    /// <summary>
    /// Writes the _selectedDataSource and date backing fields directly and raises the notifications
    /// by hand. Going through the setters would start an unawaited HandleDataSourceChangedAsync and
    /// date-triggered loads. Instead the source handling is awaited explicitly, and exactly one
    /// load follows.
    /// </summary>
    private async Task InitializeAsync()
    {
        _suppressAutoLoad = true;

        _selectedDataSource = DataSources.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedDataSource));

        // For example, a company year of 2023 sets the range to 2023-01-01 through 2023-12-31; if
        // no year resolves, the dates keep their current values.
        if (TryResolveOpenCompanyYear(out var year))
        {
            _fromDate = new DateTime(year, 1, 1);
            _toDate = new DateTime(year, 12, 31);

            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));
        }

        // Runs while suppression is still on, so HandleDataSourceChangedAsync restores the true
        // flag and skips its own load; the load on the next lines is the only one.
        await HandleDataSourceChangedAsync();
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    /// <summary>
    /// Public so the view can refresh the label after checkbox changes; it does not trigger a
    /// reload. Example: 3 of 8 selected gives "3 / 8 napló", none selected gives "Nincs
    /// kiválasztva", and an empty list gives "–".
    /// </summary>
    public void UpdateSelectedNaplokText()
    {
        if (Naplok.Count == 0)
        {
            SelectedNaplokText = "–";
            return;
        }

        var selected = Naplok.Count(n => n.IsSelected);
        SelectedNaplokText = selected == Naplok.Count
            ? "Mind"
            : selected == 0
                ? "Nincs kiválasztva"
                : $"{selected} / {Naplok.Count} napló";
    }

    /// <summary>
    /// Returns null, meaning no journal filter, when the list is empty or fully selected. When
    /// nothing is selected it returns an empty list rather than null, so the two cases stay
    /// distinguishable for the service.
    /// </summary>
    public List<int>? GetSelectedNaploCodes()
    {
        if (Naplok.Count == 0 || Naplok.All(n => n.IsSelected))
        {
            return null;
        }

        return Naplok.Where(n => n.IsSelected)
            .Select(n => n.Kod)
            .ToList();
    }

    /// <summary>
    /// Suppresses the setters so clearing both dates costs one load instead of two, then loads
    /// explicitly.
    /// </summary>
    private async Task ClearDateFilterAsync()
    {
        _suppressAutoLoad = true;
        FromDate = null;
        ToDate = null;
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    /// <summary>
    /// Returns silently when no company is open or no source or analysis is chosen. The date check
    /// compares only the Date parts, so a same-day range with differing times passes.
    /// </summary>
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen())
        {
            return;
        }

        if (SelectedDataSource == null || SelectedAnalysis == null)
        {
            return;
        }

        if (FromDate.HasValue && ToDate.HasValue && FromDate.Value.Date > ToDate.Value.Date)
        {
            Dialog.Warning("A kezdő dátum nem lehet későbbi, mint a záró dátum.", "Érvénytelen dátumszűrés");
            return;
        }

        // Each load takes a new version; only the latest one may publish results or clear IsLoading.
        var version = ++_loadVersion;
        IsLoading = true;
        try
        {
            // Clears the previous AI text up front, since it described the rows about to be
            // replaced.
            AiAnalysisText = string.Empty;
            AiAnalysisMetaText = string.Empty;
            HasAiAnalysis = false;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Dates are truncated to midnight. Journal codes are sent only for AuditXML, while
            // InvoiceDirection is always included and left for the service to use or ignore.
            var request = new PeriodOutlierAnalysisRequest
            {
                DatabasePath = AppSettings.Instance.OpenCompanyFilePath,
                AnalysisKey = SelectedAnalysis.Key,
                FromDate = FromDate?.Date,
                ToDate = ToDate?.Date,
                AuditJournalCodes = IsAuditXmlSelected ? GetSelectedNaploCodes() : null,
                InvoiceDirection = SelectedInvoiceDirection,
                ThresholdPct = ThresholdPct,
                MinHistoryPeriods = MinHistoryPeriods,
                MinimumAmount = MinimumAmount,
                TopN = TopN
            };

            List<PeriodOutlierAnalysisRow> rows;

            if (SelectedDataSource.DataSourceType == DataSourceType.AuditXML)
            {
                // Analyze is synchronous, so Task.Run moves the query off the UI thread; the
                // awaits resume on the caller's context before the properties are written.
                rows = await Task.Run(() => _auditXmlService.Analyze(request, SelectedAnalysis.DisplayName));
            }
            else
            {
                rows = await Task.Run(() => _navService.Analyze(request, SelectedAnalysis.DisplayName));
            }

            // A newer load started while this one was running, so these rows are discarded and the
            // newer load publishes instead.
            if (version != _loadVersion)
            {
                return;
            }

            sw.Stop();

            // Assigns a fresh collection rather than refilling the old one, so bindings see one
            // property change.
            Rows = new ObservableCollection<PeriodOutlierAnalysisRow>(rows);
            UpdateSummary(rows);

            // Example: NAV with "Bejövő" appends " • Irány: Bejövő"; NAV with "Mindkettő" appends
            // nothing; AuditXML always appends the journal label.
            var filterInfo = IsAuditXmlSelected
                ? $" • Napló: {SelectedNaplokText}"
                : IsNavSelected && SelectedInvoiceDirection != "Mindkettő"
                    ? $" • Irány: {SelectedInvoiceDirection}"
                    : string.Empty;

            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • {SelectedDataSource.DisplayName} • {SelectedAnalysis.DisplayName}{filterInfo}";
        }
        catch (Exception ex)
        {
            // The error dialog leaves the previous Rows and summary texts in place.
            Dialog.Error("Hiba az elemzés során:\n\n" + ex.Message, "Hiba");
        }
        finally
        {
            // Only the newest load clears the busy flag, so an overtaken load finishing first
            // cannot hide the indicator while the newer one still runs.
            if (version == _loadVersion)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Saves the caller's suppression state and forces suppression while the flags, analysis list
    /// and journals are rebuilt. That prevents the SelectedAnalysis setter from loading
    /// mid-rebuild. A user-triggered switch (flag false) then loads once at the end, while the call
    /// from InitializeAsync (flag true) does not.
    /// </summary>
    private async Task HandleDataSourceChangedAsync()
    {
        if (SelectedDataSource == null)
        {
            return;
        }

        var previousSuppress = _suppressAutoLoad;
        _suppressAutoLoad = true;

        try
        {
            IsAuditXmlSelected = SelectedDataSource.DataSourceType == DataSourceType.AuditXML;
            IsNavSelected = SelectedDataSource.DataSourceType == DataSourceType.NAVHeader;

            RebuildAnalysisOptions();

            if (IsAuditXmlSelected)
            {
                await LoadAuditJournalsAsync();
            }
            else
            {
                // NAV has no journal filter, so the list is emptied and the label shows the
                // empty-list marker.
                Naplok = new ObservableCollection<NaploItem>();
                SelectedNaplokText = "–";
            }
        }
        finally
        {
            _suppressAutoLoad = previousSuppress;
        }

        if (!previousSuppress)
        {
            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Keeps the current analysis when the new list contains the same Key, otherwise picks the
    /// first available. Example: with audit_journal selected, rebuilding for AuditXML keeps it,
    /// while switching to NAV selects nav_partner.
    /// </summary>
    private void RebuildAnalysisOptions()
    {
        if (SelectedDataSource == null)
        {
            return;
        }

        var currentKey = SelectedAnalysis?.Key;
        var items = AllAnalyses
            .Where(x => x.DataSourceType == SelectedDataSource.DataSourceType)
            .ToList();

        AvailableAnalyses = new ObservableCollection<PeriodOutlierAnalysisOption>(items);

        SelectedAnalysis = items.FirstOrDefault(x => x.Key == currentKey) ?? items.FirstOrDefault();
    }

    /// <summary>
    /// With no open company it returns early and leaves the previous Naplok untouched. Null kod
    /// becomes 0 and null nev becomes an empty string.
    /// </summary>
    private async Task LoadAuditJournalsAsync()
    {
        if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
        {
            return;
        }

        var dbPath = CompanyGuard.DatabasePath;

        List<NaploItem> naplok;
        try
        {
            naplok = await Task.Run(() =>
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT kod, nev FROM auditxml_naplok ORDER BY kod";

                var list = new List<NaploItem>();
                using var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    list.Add(new NaploItem
                    {
                        Kod = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        Nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        IsSelected = true
                    });
                }

                return list;
            });
        }
        catch
        {
            // Any read failure yields an empty list. The label then shows "–", and the empty list
            // also means no journal filter.
            naplok = new List<NaploItem>();
        }

        Naplok = new ObservableCollection<NaploItem>(naplok);
        UpdateSelectedNaplokText();
    }

    /// <summary>
    /// The risk-level literals "Magas" and "Közepes" must match what the services put in RiskLevel,
    /// or the counts and conclusion fall through to the generic text.
    /// </summary>
    private void UpdateSummary(IReadOnlyCollection<PeriodOutlierAnalysisRow> rows)
    {
        OutlierCountText = rows.Count.ToString("N0");
        HighRiskCountText = rows.Count(r => r.RiskLevel == "Magas").ToString("N0");
        // Takes the larger of each row's amount and count deviation, then the largest across rows.
        // For example, rows with (150, 80) and (90, 210) give "210.0%" in the current culture's
        // format.
        MaxDeviationText = rows.Count == 0 ? "0%" : $"{rows.Max(r => Math.Max(r.AmountDeviationPct, r.CountDeviationPct)):N1}%";
        AffectedAmountText = rows.Sum(r => r.CurrentAmount).ToString("N0");

        if (rows.Count == 0)
        {
            AnalysisConclusion = "✅ A kiválasztott küszöbök mellett nem azonosítható szokatlan időszaki kiugrás.";
            return;
        }

        var highCount = rows.Count(r => r.RiskLevel == "Magas");
        var mediumCount = rows.Count(r => r.RiskLevel == "Közepes");

        // Priority is high, then medium, then a generic message, so any single "Magas" row decides
        // the wording.
        AnalysisConclusion = highCount > 0
            ? $"⚠️ {highCount:N0} magas kockázatú kiugrás azonosítva, a részletes vizsgálat indokolt."
            : mediumCount > 0
                ? $"⚠️ {mediumCount:N0} közepes kockázatú kiugrás került azonosításra."
                : $"ℹ️ {rows.Count:N0} alacsonyabb kockázatú, de a küszöböt meghaladó időszaki eltérés látható.";
    }

    /// <summary>
    /// Fixed instructions handed to the base class's AI run; all case data comes separately from
    /// BuildAiUserPrompt.
    /// </summary>
    protected override string AiSystemPrompt =>
        """
        Te egy tapasztalt könyvvizsgáló asszisztens vagy, aki időszaki forgalmi és darabszám kiugrások elemzését végzi
        magyar nyelvű könyvvizsgálati munkadokumentum számára.

        KÖTELEZŐ szabályok – ezektől nem térhetsz el:
        1. KIZÁRÓLAG az átadott, számszerű adatokat és tétellistát használd az értékeléshez.
           Tilos bármilyen értéket kitalálni, feltételezni, becsülni, vagy az átadottaktól eltérő adatot közölni.
        2. Az elemzés végén NE adj javaslatokat, ajánlásokat, következő lépéseket vagy általános üzleti tanácsokat.
        3. Szakmai, tömör, bekezdésekbe tagolt szöveget írj, könyvvizsgálati munkadokumentumba illő stílusban, magyarul.
        4. Kötelezően térj ki az eltérések nagyságrendjére, az érintett időszakokra, a magasabb kockázatú mintázatokra,
           a forgalom és darabszám oldalról látható megugrásokra, valamint arra, hogy az eredmény AuditXML vagy NAV adatforrásból származik.

        FORMÁZÁSI IRÁNYELVEK:
        1. A szöveg legyen jól tagolt, használj rövid bekezdéseket.
        2. Használj világos, közérthető nyelvezetet, de maradj szakmai.
        3. Használj markdown-szerű formázást a fontosabb megállapítások kiemelésére.
        4. Ne használj emojikat a szövegben.
        5. Ne ismételd meg szó szerint a bemeneti adatokat, hanem értelmezd azokat.
        """;

    /// <summary>
    /// Requires existing rows because the prompt is built only from the published results, not from
    /// a new query.
    /// </summary>
    private async Task GenerateAiAnalysisAsync()
    {
        if (Rows.Count == 0 || SelectedDataSource == null || SelectedAnalysis == null)
        {
            Dialog.Info("Nincs elemzési adat. Először futtasson le egy elemzést!", "Nincs adat");
            return;
        }

        await RunAiAnalysisAsync();
    }

    /// <summary>
    /// Reuses the on-screen summary strings, so the numbers in the prompt read exactly as the user
    /// sees them. Sections follow this order: context and filters, summary, risk distribution, top
    /// dimensions, then row details.
    /// </summary>
    protected override string BuildAiUserPrompt()
    {
        var sb = new StringBuilder();

        sb.AppendLine("Értékeld az alábbi időszaki kiugrás elemzés eredményeit könyvvizsgálati munkadokumentum számára!");
        sb.AppendLine();
        sb.AppendLine("=== ELEMZÉS KONTEXTUS ===");
        sb.AppendLine($"Adatforrás: {SelectedDataSource?.DisplayName}");
        sb.AppendLine($"Elemzés típusa: {SelectedAnalysis?.DisplayName}");
        sb.AppendLine($"Leírás: {SelectedAnalysis?.Description}");
        sb.AppendLine($"Küszöb: {ThresholdPct}%");
        sb.AppendLine($"Minimum előzmény hónap: {MinHistoryPeriods}");
        sb.AppendLine($"Minimum havi összeg: {MinimumAmount:N0} Ft");
        if (IsAuditXmlSelected)
        {
            sb.AppendLine($"Napló szűrés: {SelectedNaplokText}");
        }
        if (IsNavSelected)
        {
            sb.AppendLine($"NAV irány: {SelectedInvoiceDirection}");
        }
        if (FromDate.HasValue || ToDate.HasValue)
        {
            // An open end prints as "...", so a range with only FromDate 2023-01-01 reads
            // "2023-01-01 – ...".
            sb.AppendLine($"Dátumszűrés: {(FromDate.HasValue ? FromDate.Value.ToString("yyyy-MM-dd") : "...")} – {(ToDate.HasValue ? ToDate.Value.ToString("yyyy-MM-dd") : "...")}");
        }
        sb.AppendLine();

        sb.AppendLine("=== ÖSSZESÍTÉS ===");
        sb.AppendLine($"Kiugró esetek száma: {OutlierCountText}");
        sb.AppendLine($"Magas kockázatú esetek: {HighRiskCountText}");
        sb.AppendLine($"Maximum eltérés: {MaxDeviationText}");
        sb.AppendLine($"Érintett összeg: {AffectedAmountText} Ft");
        sb.AppendLine($"Következtetés: {AnalysisConclusion}");
        sb.AppendLine();

        var rowsList = Rows.ToList();

        // Groups ordered by how many rows they hold, so the most frequent risk level is listed
        // first.
        var riskGroups = rowsList
            .GroupBy(r => r.RiskLevel)
            .OrderByDescending(g => g.Count())
            .ToList();

        if (riskGroups.Count > 0)
        {
            sb.AppendLine("=== KOCKÁZATI MEGOSZLÁS ===");
            foreach (var risk in riskGroups)
            {
                sb.AppendLine($"{risk.Key}: {risk.Count()} eset");
            }
            sb.AppendLine();
        }

        // Ranks dimensions by their worst single deviation, breaking ties by total current amount,
        // and keeps ten. A dimension with one 300% row therefore outranks one with five rows
        // peaking at 200%.
        var topDimensions = rowsList
            .GroupBy(r => r.DimensionLabel)
            .Select(g => new
            {
                Dimension = g.Key,
                Count = g.Count(),
                Amount = g.Sum(x => x.CurrentAmount),
                MaxDeviation = g.Max(x => Math.Max(x.AmountDeviationPct, x.CountDeviationPct))
            })
            .OrderByDescending(x => x.MaxDeviation)
            .ThenByDescending(x => x.Amount)
            .Take(10)
            .ToList();

        if (topDimensions.Count > 0)
        {
            sb.AppendLine("=== LEGGYAKORIBB / LEGSÚLYOSABB DIMENZIÓK (top 10) ===");
            foreach (var item in topDimensions)
            {
                sb.AppendLine($"{item.Dimension}: {item.Count} eset, {item.Amount:N0} Ft, max eltérés {item.MaxDeviation:N1}%");
            }
            sb.AppendLine();
        }

        // Lists at most 50 rows, and the header states the real number shown; for example, 12 rows
        // produce "első 12 sor".
        sb.AppendLine($"=== ESETEK LISTÁJA (első {Math.Min(rowsList.Count, 50)} sor) ===");
        sb.AppendLine("Időszak | Adatforrás | Elemzés | Dimenzió | Aktuális összeg | Történeti átlag | Eltérés % | Aktuális db | Átlag db | Db eltérés % | Z-score | Előzmény hó | Kockázat");
        foreach (var row in rowsList.Take(50))
        {
            sb.AppendLine($"{row.PeriodLabel} | {row.SourceLabel} | {row.AnalysisLabel} | {row.DimensionLabel} | {row.CurrentAmount:N0} | {row.HistoricalAverageAmount:N0} | {row.AmountDeviationPct:N1}% | {row.CurrentCount} | {row.HistoricalAverageCount:N1} | {row.CountDeviationPct:N1}% | {row.ZScore:N2} | {row.HistoricalPeriods} | {row.RiskLevel}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// First parses the whole trimmed value; failing that, it joins every digit in it and parses
    /// the first four. For example "2023/2024" gives 2023 and "FY2023" also gives 2023. Only years
    /// from 1900 to 2100 count.
    /// </summary>
    private static bool TryResolveOpenCompanyYear(out int year)
    {
        year = 0;

        var raw = AppSettings.Instance.OpenCompanyInfo?.CegEv?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (int.TryParse(raw, out year) && year is >= 1900 and <= 2100)
        {
            return true;
        }

        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length >= 4 && int.TryParse(digits[..4], out year) && year is >= 1900 and <= 2100)
        {
            return true;
        }

        // Reset because a successful but out-of-range TryParse leaves a value such as 3000 in
        // year.
        year = 0;
        return false;
    }
}
