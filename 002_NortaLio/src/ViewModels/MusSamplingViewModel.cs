/*
 * Drives the MUS sampling screen end to end: it turns a saved query result into a population,
 * previews the expected sample size while parameters are edited, runs the sampling, and saves,
 * reloads or deletes samples. Sampling runs and restores share one header object (_lastSample) and
 * one item collection (SampleItems), and every audited amount entered on an item feeds
 * RecalculateUel, which derives the upper error limit and the result-card figures. A suppression
 * flag (_suppressAutoLoad) stops the property-change handlers from previewing or flagging results
 * as stale while values are set in code. LoadSavedQueriesAsync has to run first, because it fills
 * the source list and picks the initial source and confidence level. AI analysis text is generated
 * from the current header and UEL results and can only be stored once the sample has a database
 * id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvraTia.Shared.Library.Services;
using NortaLio.Models;
using NortaLio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.ViewModels
{
    public partial class MusSamplingViewModel : ObservableObject
    {
        /// <summary>
        /// One service instance serves every population load, sampling pass and sample persistence
        /// call; most of those calls run inside Task.Run so the UI thread stays free.
        /// </summary>
        private readonly MusSamplingService _service = new();
        /// <summary>
        /// Starts true so that values assigned while the screen is being set up neither trigger a
        /// population preview nor mark results stale; LoadSavedQueriesAsync clears it after
        /// choosing the initial selections, and LoadSelectedSampleAsync sets it again while it
        /// restores a saved sample.
        /// </summary>
        private bool _suppressAutoLoad = true;

        /// <summary>
        /// False while GROUP BY is on or before any source column names have arrived; as a computed
        /// property it is re-announced by hand from OnUseGroupByChanged and from the option refresh
        /// methods.
        /// </summary>
        public bool CanSelectExportFields => !UseGroupBy && AvailableExportFields.Count > 0;

        /// <summary>
        /// Same rule as the export-field flag, but tied to the identifier column list, which is
        /// re-announced from RefreshIdentifierColumnOptions and OnUseGroupByChanged.
        /// </summary>
        public bool CanSelectIdentifierColumn => !UseGroupBy && AvailableIdentifierColumns.Count > 0;

        /// <summary>
        /// Chooses between the grouped-export hint and the extra-field hint; when the GROUP BY
        /// column is blank, a generic word replaces the column name inside the quotes.
        /// </summary>
        public string ExportFieldSelectionInfoText => UseGroupBy
            ? $"GROUP BY esetén az export automatikusan a(z) '{(string.IsNullOrWhiteSpace(GroupByColumnName) ? "csoportosító" : GroupByColumnName)}' mezőt használja azonosítóként."
            : "A kiválasztott extra mezők csak az Excel exportba kerülnek be.";

        /// <summary>
        /// Igaz, ha a minta eredménye tartalmaz reporting csoport adatot.
        /// </summary>
        public bool HasReportingGroupResult => UseReportingGroup && !string.IsNullOrEmpty(UniqueReportingGroupCountText);

        /// <summary>
        /// Both the overall materiality and the percentage must be positive; if either is zero, the
        /// calculated tolerable misstatement is treated as absent rather than zero.
        /// </summary>
        public bool HasCalculatedTolerableMisstatement => OverallMateriality > 0m && TolerableMisstatementPercentage > 0m;

        /// <summary>
        /// Rounds to whole forints with midpoints away from zero: 1,234,567 × 12.5 / 100 =
        /// 154,320.875 becomes 154,321, and 10,000,000 at 75 % gives exactly 7,500,000.
        /// </summary>
        public decimal CalculatedTolerableMisstatement => HasCalculatedTolerableMisstatement
            ? Math.Round(OverallMateriality * TolerableMisstatementPercentage / 100m, 0, MidpointRounding.AwayFromZero)
            : 0m;

        /// <summary>
        /// The N0 format adds thousands separators and no decimals, which matches the rounding done
        /// by CalculatedTolerableMisstatement.
        /// </summary>
        public string CalculatedTolerableMisstatementText => HasCalculatedTolerableMisstatement
            ? $"Számolt tűréshatár: {CalculatedTolerableMisstatement:N0} Ft"
            : "Adja meg a teljes lényegességet és a százalékos arányt a számolt tűréshatárhoz.";

        /// <summary>
        /// The warning appears only when a calculated value exists and the entered tolerable
        /// misstatement is positive and differs from it; an empty (zero) entry never raises it.
        /// </summary>
        public bool HasTolerableMisstatementOverrideWarning =>
            HasCalculatedTolerableMisstatement && TolerableMisstatement > 0m && TolerableMisstatement != CalculatedTolerableMisstatement;

        /// <summary>
        /// Empty whenever there is no override, so a bound text element shows nothing.
        /// </summary>
        public string TolerableMisstatementOverrideWarningText => HasTolerableMisstatementOverrideWarning
            ? $"A számolt tűréshatár {CalculatedTolerableMisstatement:N0} Ft ({TolerableMisstatementPercentage:N2}% × {OverallMateriality:N0} Ft), de a kézzel megadott érték ettől eltér."
            : string.Empty;

        /// <summary>
        /// Igaz, ha az eredmény panelen vagyunk (mintavételezés eredménye vagy előnézeti becslés).
        /// </summary>
        public bool HasResultsOrPreview => HasResults || HasPreviewStats;

        /// <summary>
        /// A szekció dinamikus fejléc szövege: mintavétel esetén "Mintavételezés eredménye",
        /// előnézet esetén "Előzetes becslés".
        /// </summary>
        public string SamplingResultSectionTitle => HasResults
            ? "📊 Mintavételezés eredménye"
            : "📊 Előzetes becslés";

        /// <summary>
        /// Igaz, ha a mentett mintához AI analysis szöveg tartozik.
        /// </summary>
        public bool HasAiAnalysis => !string.IsNullOrWhiteSpace(AiAnalysisText);

        /// <summary>
        /// Jelöli, hogy az eredmények elavultak – a felhasználó módosított valamit,
        /// de még nem futtatott új mintavételezést.
        /// </summary>
        private void MarkResultStale()
        {
            // A restore under suppression or a screen without results never gets the stale flag;
            // only user edits made after a completed run or load set it, and it is cleared again
            // by the next run or load.
            if (HasResults && !_suppressAutoLoad)
            {
                IsResultStale = true;
            }
        }

        // ===== Előnézet =====

        /// <summary>
        /// Késleltetett előnézet-frissítés időzítője.
        /// </summary>
        private DispatcherTimer? _previewDebounceTimer;

        /// <summary>
        /// Debounces preview recalculation: the timer is created once, and every call restarts its
        /// 600 ms countdown, so a burst of keystrokes in a numeric field leads to a single
        /// UpdatePreviewStats once input has paused for that long.
        /// </summary>
        private void SchedulePreviewUpdate()
        {
            if (_previewDebounceTimer == null)
            {
                // A DispatcherTimer raises Tick on the dispatcher thread, so the handler can
                // update the bound properties directly without marshalling.
                _previewDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                _previewDebounceTimer.Tick += (_, _) =>
                {
                    // Stopping inside the handler makes the timer fire once per burst instead of
                    // repeating every 600 ms.
                    _previewDebounceTimer.Stop();
                    UpdatePreviewStats();
                };
            }

            // Stop followed by Start resets the elapsed time, which is what postpones the tick
            // while changes keep arriving.
            _previewDebounceTimer.Stop();
            _previewDebounceTimer.Start();
        }

        /// <summary>
        /// Keeps TolerableMisstatement in step with materiality × percentage unless the user has
        /// typed a different value. Example: the calculation gave 7,500,000 and the user entered
        /// 8,000,000, so the override flag is set; when the percentage then changes and gives
        /// 7,000,000, the field keeps 8,000,000 because it is positive and no longer equals the
        /// last calculated value. Had the user left 7,500,000 in place, the field would move to
        /// 7,000,000.
        /// </summary>
        private void RecalculateTolerableMisstatementFromMateriality()
        {
            // Raised explicitly as well, so the dependent display values are current before the
            // comparison below reads them.
            OnPropertyChanged(nameof(HasCalculatedTolerableMisstatement));
            OnPropertyChanged(nameof(CalculatedTolerableMisstatement));
            OnPropertyChanged(nameof(CalculatedTolerableMisstatementText));
            OnPropertyChanged(nameof(HasTolerableMisstatementOverrideWarning));
            OnPropertyChanged(nameof(TolerableMisstatementOverrideWarningText));

            // Without both inputs there is nothing to copy; zeroing the remembered value means the
            // next valid calculation is compared against zero and never looks like an untouched
            // earlier result.
            if (!HasCalculatedTolerableMisstatement)
            {
                _lastCalculatedTolerableMisstatement = 0m;
                return;
            }

            var calculatedTolerableMisstatement = CalculatedTolerableMisstatement;
            // Copy the calculation when the user has not overridden it, when the field is empty or
            // non-positive, or when the field still holds the previous calculated value, which
            // means the user has not touched it since the last update.
            var shouldUpdateTolerableMisstatement = !_hasUserOverriddenTolerableMisstatement
                || TolerableMisstatement <= 0m
                || TolerableMisstatement == _lastCalculatedTolerableMisstatement;

            // Recorded before the early return so that a later comparison uses the newest
            // calculated value even while a manual override is being kept.
            _lastCalculatedTolerableMisstatement = calculatedTolerableMisstatement;

            if (!shouldUpdateTolerableMisstatement)
            {
                return;
            }

            // While this flag is set, OnTolerableMisstatementChanged does not treat the assignment
            // as a user override.
            _isUpdatingTolerableMisstatementFromCalculation = true;
            try
            {
                TolerableMisstatement = calculatedTolerableMisstatement;
                // A copied value is by definition not an override, whatever the flag said before.
                _hasUserOverriddenTolerableMisstatement = false;
            }
            finally
            {
                // Cleared in finally so that an exception thrown by a change handler cannot leave
                // later user edits classified as calculated ones.
                _isUpdatingTolerableMisstatementFromCalculation = false;
            }
        }

        /// <summary>
        /// True only during the programmatic assignment inside
        /// RecalculateTolerableMisstatementFromMateriality.
        /// </summary>
        private bool _isUpdatingTolerableMisstatementFromCalculation;
        /// <summary>
        /// Set when the user enters a tolerable misstatement that differs from the calculated one,
        /// or enters one while no calculation exists; it decides whether later recalculations may
        /// overwrite the field.
        /// </summary>
        private bool _hasUserOverriddenTolerableMisstatement;
        /// <summary>
        /// The calculated value most recently offered; if the field still equals it, the user has
        /// not changed it and it may follow new calculations.
        /// </summary>
        private decimal _lastCalculatedTolerableMisstatement;
        /// <summary>
        /// Population from the most recent preview or run; UpdatePreviewStats estimates the sample
        /// size from it, and it is null when no source or value column is chosen.
        /// </summary>
        private List<PopulationItem>? _lastPopulation;
        /// <summary>
        /// Database id of the sample currently shown; null after a fresh run until it is saved, and
        /// together with IsEditingExistingSample it selects update or insert in SaveSampleAsync and
        /// enables saving the AI text.
        /// </summary>
        private long? _loadedSampleId;
        /// <summary>
        /// The collection that currently has the change handlers attached, kept so they can be
        /// detached when SampleItems is replaced.
        /// </summary>
        private ObservableCollection<MusSampleItem>? _subscribedSampleItems;
        /// <summary>
        /// Header of the current run, or a clone of the loaded sample; RecalculateUel, saving and
        /// the AI prompt all read their parameters from it rather than from the live input fields.
        /// </summary>
        private MusSample? _lastSample;
        /// <summary>
        /// Pixel width of a cumulative-value bar at 100 % of the population total.
        /// </summary>
        private const double CumulativeProgressBarMaxWidth = 96d;

        // ===== Lekérdezés kiválasztás =====

        [ObservableProperty]
        private ObservableCollection<MusSample> _savedSamples = new();

        /// <summary>
        /// The saved sample picked in the list; its change handler re-evaluates the load and delete
        /// commands.
        /// </summary>
        [ObservableProperty]
        private MusSample? _selectedSavedSample;

        /// <summary>
        /// True after a sample has been loaded or saved once, which sends later saves down the
        /// update path.
        /// </summary>
        [ObservableProperty]
        private bool _isEditingExistingSample;

        /// <summary>
        /// A forrásként választható lekérdezés-eredmények listája.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SavedQueryResultInfo> _savedQueryResults = new();

        /// <summary>
        /// A kiválasztott forrás lekérdezés.
        /// </summary>
        [ObservableProperty]
        private SavedQueryResultInfo? _selectedSavedQueryResult;

        /// <summary>
        /// A forrás lekérdezés oszlopainak neveinek listája.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _availableValueColumns = new();

        /// <summary>
        /// A kiválasztott összeg oszlop neve.
        /// </summary>
        [ObservableProperty]
        private string _valueColumnName = string.Empty;

        /// <summary>
        /// Elérhető GROUP BY oszlopok.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _availableGroupByColumns = new();

        /// <summary>
        /// Összesített tétel oszlop neve (csoportosító).
        /// </summary>
        [ObservableProperty]
        private string _groupByColumnName = string.Empty;

        /// <summary>
        /// Igaz ha a csoportosítás engedélyezve van.
        /// </summary>
        [ObservableProperty]
        private bool _useGroupBy = true;

        /// <summary>
        /// Reporting csoport figyelembevételének engedélyezése a mintavételnél.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasReportingGroupResult))]
        private bool _useReportingGroup;

        /// <summary>
        /// A kiválasztott reporting csoport oszlop neve, vagy üres string.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasReportingGroupResult))]
        private string _reportingGroupColumnName = string.Empty;

        /// <summary>
        /// Elérhető oszlopok a reporting csoport választólistájához.
        /// Ugyanaz a lista mint az elérhető GROUP BY oszlopok.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _availableReportingGroupColumns = new();

        /// <summary>
        /// Exportálható mezők listája checkbox-os választáshoz.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MusExportFieldOption> _availableExportFields = new();

        /// <summary>
        /// Elérhető identifier oszlopok (csak akkor, ha nincs GROUP BY).
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _availableIdentifierColumns = new();

        /// <summary>
        /// A detail mintánál megjelenő egyéb azonosító oszlop neve (vagy üres).
        /// </summary>
        [ObservableProperty]
        private string _identifierColumnName = string.Empty;

        /// <summary>
        /// A kiválasztott extra exportmezők összegzett szövege a felületen.
        /// </summary>
        [ObservableProperty]
        private string _selectedExportFieldsText = "Nincs extra mező";

        /// <summary>
        /// Raw column names returned by the selected query result; the export and identifier
        /// options are both derived from it by removing the value column.
        /// </summary>
        private List<string> _allAvailableExportColumns = new();
        /// <summary>
        /// Export selections waiting for the column names to arrive; RefreshExportFieldOptions
        /// applies them once and then clears them, so the selections of a loaded sample survive the
        /// asynchronous column load.
        /// </summary>
        private HashSet<string>? _pendingSelectedExportFieldNames;

        /// <summary>
        /// Hány különböző reporting csoport szerepel a mintában (ha reporting group be van kapcsolva).
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasReportingGroupResult))]
        private string _uniqueReportingGroupCountText = string.Empty;

        // ===== Megbízhatósági szint =====

        /// <summary>
        /// Elérhető megbízhatósági szintek (90 / 95 / 99).
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MusConfidenceLevel> _confidenceLevels = new(MusConfidenceLevel.Levels);

        /// <summary>
        /// A kiválasztott megbízhatósági szint.
        /// </summary>
        [ObservableProperty]
        private MusConfidenceLevel? _selectedConfidenceLevel;

        /// <summary>
        /// Each change also re-announces every value derived from materiality, and its partial
        /// handler recomputes the tolerable misstatement.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCalculatedTolerableMisstatement), nameof(CalculatedTolerableMisstatement), nameof(CalculatedTolerableMisstatementText), nameof(HasTolerableMisstatementOverrideWarning), nameof(TolerableMisstatementOverrideWarningText))]
        private decimal _overallMateriality;

        /// <summary>
        /// Same dependent values as overall materiality, because the calculated tolerable
        /// misstatement is the product of the two.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCalculatedTolerableMisstatement), nameof(CalculatedTolerableMisstatement), nameof(CalculatedTolerableMisstatementText), nameof(HasTolerableMisstatementOverrideWarning), nameof(TolerableMisstatementOverrideWarningText))]
        private decimal _tolerableMisstatementPercentage;

        /// <summary>
        /// Tűréshatár.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTolerableMisstatementOverrideWarning), nameof(TolerableMisstatementOverrideWarningText))]
        private decimal _tolerableMisstatement;

        /// <summary>
        /// Várható hiba (EM).
        /// </summary>
        [ObservableProperty]
        private decimal _expectedMisstatement;

        /// <summary>
        /// Negatív értékek kezelése.
        /// </summary>
        [ObservableProperty]
        private NegativeValueHandling _negativeValueHandling;

        // ===== Bemeneti mezők =====

        /// <summary>
        /// A minta neve.
        /// </summary>
        [ObservableProperty]
        private string _sampleName = string.Empty;

        // ===== Populáció előzetes értékei =====

        /// <summary>
        /// A teljes populáció összege (Ft).
        /// </summary>
        [ObservableProperty]
        private string _populationTotalText = "–";

        /// <summary>
        /// A populáció elemeinek száma.
        /// </summary>
        [ObservableProperty]
        private string _populationCountText = "–";

        /// <summary>
        /// Folyamat: éppen betöltés van-e futva.
        /// </summary>
        [ObservableProperty]
        private bool _isLoadingPopulation;

        // ===== Minta tételek =====

        /// <summary>
        /// A mintában szereplő tételek listája.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MusSampleItem> _sampleItems = new();

        /// <summary>
        /// Van-e eredmény.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasResultsOrPreview), nameof(SamplingResultSectionTitle))]
        private bool _hasResults;

        /// <summary>
        /// Van-e előnézeti (kérelem szerinti becslés) statisztika.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasResultsOrPreview), nameof(SamplingResultSectionTitle))]
        private bool _hasPreviewStats;

        /// <summary>
        /// Jelöli, hogy az eredmények elavultak – a felhasználó módosított valamit,
        /// de még nem futtatott új mintavételezést.
        /// </summary>
        [ObservableProperty]
        private bool _isResultStale;

        /// <summary>
        /// Az aktuális minta rövid kódja.
        /// </summary>
        [ObservableProperty]
        private string _currentSampleCode = string.Empty;

        // ===== Minta végeredménye =====

        /// <summary>
        /// Mintavételezési intervallum (I).
        /// </summary>
        [ObservableProperty]
        private string _samplingIntervalText = "–";

        /// <summary>
        /// Véletlen kezdőpont (R).
        /// </summary>
        [ObservableProperty]
        private string _randomStartText = "–";

        /// <summary>
        /// Minta elemszáma.
        /// </summary>
        [ObservableProperty]
        private string _sampleSizeText = "–";

        /// <summary>
        /// A mintavételben lefedett populáció nagysága.
        /// </summary>
        [ObservableProperty]
        private string _populationTotalResultText = "–";

        // ===== Állapot =====

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Single status line that each command overwrites with its latest outcome or error
        /// message.
        /// </summary>
        [ObservableProperty]
        private string _statusText = string.Empty;

        // ===== UEL számítás =====

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GenerateAiAnalysisCommand))]
        private bool _hasUelResult;

        /// <summary>
        /// Basic precision (interval × confidence factor) as formatted by RecalculateUel; a dash
        /// means no result.
        /// </summary>
        [ObservableProperty]
        private string _basicPrecisionText = "–";

        /// <summary>
        /// Sum of the factor-weighted taint errors and certainty-item overstatements.
        /// </summary>
        [ObservableProperty]
        private string _projectedErrorText = "–";

        /// <summary>
        /// Upper error limit text; compared against the tolerable misstatement stored in the sample
        /// header.
        /// </summary>
        [ObservableProperty]
        private string _uelText = "–";

        /// <summary>
        /// True when the UEL is at or below the tolerable misstatement.
        /// </summary>
        [ObservableProperty]
        private bool _uelIsAcceptable;

        /// <summary>
        /// Short accept or reject word set together with UelIsAcceptable.
        /// </summary>
        [ObservableProperty]
        private string _uelDecisionText = "–";

        /// <summary>
        /// Audited count over total sample items, such as "12 / 40".
        /// </summary>
        [ObservableProperty]
        private string _uelCompletionText = "–";

        /// <summary>
        /// One row per item with a nonzero difference, rebuilt as a new collection on every
        /// recalculation.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MusTaintDetail> _uelTaintDetails = new();

        // Eredménykártya mezők
        [ObservableProperty]
        private string _mostLikelyErrorText = "–";

        /// <summary>
        /// UEL minus the most likely error, so it contains both the basic precision and the factor
        /// uplift on taints.
        /// </summary>
        [ObservableProperty]
        private string _allowanceForSamplingRiskText = "–";

        /// <summary>
        /// Displays the interval as [0 – UEL] together with the tolerable misstatement.
        /// </summary>
        [ObservableProperty]
        private string _confidenceIntervalText = "–";

        /// <summary>
        /// The three bar widths together make up a 350 px bar scaled against the tolerable
        /// misstatement: most likely error, then sampling risk allowance, then the headroom left.
        /// </summary>
        [ObservableProperty]
        private double _ciBarMleWidth;

        /// <summary>
        /// Width of the part between the most likely error and the UEL, never negative.
        /// </summary>
        [ObservableProperty]
        private double _ciBarAsrWidth;

        /// <summary>
        /// Unused headroom up to the tolerable misstatement; zero once the UEL reaches it.
        /// </summary>
        [ObservableProperty]
        private double _ciBarRemainingWidth;

        // ===== AI Analysis =====

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasAiAnalysis))]
        [NotifyCanExecuteChangedFor(nameof(SaveAiAnalysisCommand))]
        private string _aiAnalysisText = string.Empty;

        /// <summary>
        /// Model name and timestamp line shown under the AI text.
        /// </summary>
        [ObservableProperty]
        private string _aiAnalysisMetaText = string.Empty;

        /// <summary>
        /// While true, both AI commands are disabled so a generation cannot overlap a save or a
        /// second generation.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GenerateAiAnalysisCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveAiAnalysisCommand))]
        private bool _isGeneratingAi;

        /// <summary>
        /// Model reported by the last generation, or the one restored from a loaded sample;
        /// SaveAiAnalysisAsync stores it with the text.
        /// </summary>
        private string? _lastAiModel;
        /// <summary>
        /// Time of the last generation; when null at save time, the text counts as written by hand
        /// and the save time is used instead.
        /// </summary>
        private DateTime? _lastAiGeneratedAt;

        /// <summary>
        /// System message sent with each AI request; it fixes the role and the required three-part
        /// answer layout, while the numbers come only from the user prompt built by
        /// BuildAiAnalysisUserPrompt.
        /// </summary>
        private const string AiSystemPrompt = @"    Te egy tapasztalt könyvvizsgáló vagy, aki ISA 530 szerinti mintavételi eredményeket értékel.

    Feladatod: rövid, tömör, szakmailag helyes és audit munkapapírba illeszthető szöveg készítése.

    Kritikus szabályok:
    - A válasz legyen DÖNTÉSORIENTÁLT (a lényeg az elején legyen)
    - Kerüld a felesleges ismétlést és a túl hosszú magyarázatokat
    - Használj világos, szakmai, de tömör nyelvezetet
    - A számokat mindig pontosan vedd át a bemenetből
    - A válasz legyen jól strukturált (címek, rövid bekezdések)

    A válasz 3 részből álljon:

    1. DÖNTÉS (1-2 mondat, kiemelve)
    2. Rövid indoklás (max. 3-5 mondat)
    3. Hibák rövid összefoglalása (ha van hiba)

    Ne írj felesleges tankönyvi magyarázatot.

    Ha a felhasználó kéri, csak akkor adj részletes szakmai levezetést.";

        // ===== Tulajdonság-változás kezelők =====

        partial void OnSelectedSavedSampleChanged(MusSample? value)
        {
            // Both commands depend on SelectedSavedSample, so their CanExecute has to be
            // re-evaluated whenever it changes.
            LoadSelectedSampleCommand.NotifyCanExecuteChanged();
            DeleteSelectedSampleCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// A null selection is ignored, so clearing the list leaves the previous column choices in
        /// place.
        /// </summary>
        partial void OnSelectedSavedQueryResultChanged(SavedQueryResultInfo? value)
        {
            if (value == null)
            {
                return;
            }

            // Column lists are rebuilt before the names are assigned, so the selectors already
            // contain the new source's columns when the names change.
            UpdateColumnOptions(value.DataSource);
            // A value or group column saved with the query result wins; otherwise the per-source
            // default is used, which is empty for source types without a default.
            ValueColumnName = !string.IsNullOrEmpty(value.ValueColumnName) ? value.ValueColumnName : DefaultValueColumn(value.DataSource);
            GroupByColumnName = !string.IsNullOrEmpty(value.GroupByColumnName) ? value.GroupByColumnName : DefaultGroupByColumn(value.DataSource);
            // Reporting grouping always starts on the source's default group column, whatever the
            // saved query result specifies.
            ReportingGroupColumnName = DefaultGroupByColumn(value.DataSource);
            // Proposes a name made of the query name and today's date in yyyy.MM.dd form.
            SampleName = $"MUS – {value.Name} – {DateTime.Now:yyyy.MM.dd}";
            // Started without awaiting; the method discards its result if the selection has
            // changed by the time the column names arrive.
            _ = LoadSavedQueryColumnNamesAsync(value);
            MarkResultStale();

            // No preview while values are being set in code; LoadSavedQueriesAsync previews once
            // explicitly after its suppressed setup.
            if (!_suppressAutoLoad)
            {
                _ = PreviewPopulationAsync();
            }
        }

        partial void OnValueColumnNameChanged(string value)
        {
            // The value column is excluded from both the export and the identifier options, so
            // both lists must be refiltered whenever it changes.
            RefreshExportFieldOptions();
            RefreshIdentifierColumnOptions();
            MarkResultStale();

            // Previewing needs a source; the value column is checked again inside
            // PreviewPopulationAsync.
            if (!_suppressAutoLoad && SelectedSavedQueryResult != null)
            {
                _ = PreviewPopulationAsync();
            }
        }

        partial void OnGroupByColumnNameChanged(string value)
        {
            // The info text embeds the group column name, so it is re-announced by hand.
            OnPropertyChanged(nameof(ExportFieldSelectionInfoText));
            MarkResultStale();

            if (!_suppressAutoLoad && SelectedSavedQueryResult != null)
            {
                _ = PreviewPopulationAsync();
            }
        }

        partial void OnUseGroupByChanged(bool value)
        {
            // These computed flags depend on UseGroupBy and do not notify by themselves.
            OnPropertyChanged(nameof(CanSelectExportFields));
            OnPropertyChanged(nameof(CanSelectIdentifierColumn));
            OnPropertyChanged(nameof(ExportFieldSelectionInfoText));
            MarkResultStale();
            // With GROUP BY switched on, identifier values are cleared; with it off, they are
            // reloaded from the source table.
            _ = RefreshIdentifierValuesAsync();

            if (!_suppressAutoLoad && SelectedSavedQueryResult != null)
            {
                // Grouping changes the population rows themselves, so the preview must be
                // reloaded.
                _ = PreviewPopulationAsync();
            }
        }

        partial void OnUseReportingGroupChanged(bool value)
        {
            // Reporting keys are only reassigned on existing results; without results the count
            // text is simply cleared.
            _ = RefreshReportingGroupingAsync();
        }

        partial void OnReportingGroupColumnNameChanged(string value)
        {
            // While reporting grouping is off, a column change only changes the selection and
            // leaves the computed keys alone.
            if (UseReportingGroup)
            {
                _ = RefreshReportingGroupingAsync();
            }
        }

        partial void OnIdentifierColumnNameChanged(string value)
        {
            // Mirrored into the header so a later save keeps the identifier column; blank is
            // stored as null.
            if (_lastSample != null)
            {
                _lastSample.IdentifierDisplayColumnName = string.IsNullOrWhiteSpace(value) ? null : value;
            }

            // Runs even during a restore, because RefreshIdentifierValuesAsync does nothing until
            // results exist.
            _ = RefreshIdentifierValuesAsync();
        }

        partial void OnSelectedConfidenceLevelChanged(MusConfidenceLevel? value)
        {
            // Picking a confidence level is a single discrete change, so the preview is updated at
            // once instead of through the debounce timer.
            MarkResultStale();
            UpdatePreviewStats();
        }

        partial void OnOverallMaterialityChanged(decimal value)
        {
            // The tolerable misstatement is recalculated first, so the preview scheduled below
            // uses the updated value.
            RecalculateTolerableMisstatementFromMateriality();
            MarkResultStale();
            SchedulePreviewUpdate();
        }

        partial void OnTolerableMisstatementPercentageChanged(decimal value)
        {
            // Same order as for overall materiality: recalculate, mark stale, then schedule the
            // preview.
            RecalculateTolerableMisstatementFromMateriality();
            MarkResultStale();
            SchedulePreviewUpdate();
        }

        partial void OnTolerableMisstatementChanged(decimal value)
        {
            // Assignments made by the recalculation itself are skipped here; only user entries or
            // restored values can change the override state.
            if (!_isUpdatingTolerableMisstatementFromCalculation)
            {
                // An entry counts as an override unless it equals the calculated value. Example:
                // with 7,500,000 calculated, typing 7,500,000 clears the flag and 8,000,000 sets
                // it; if no calculation exists, any entry is an override.
                _hasUserOverriddenTolerableMisstatement = !HasCalculatedTolerableMisstatement || value != CalculatedTolerableMisstatement;
            }

            MarkResultStale();
            SchedulePreviewUpdate();
        }

        /// <summary>
        /// The expected misstatement enters the sample-size formula, so the preview follows it
        /// through the debounce timer.
        /// </summary>
        partial void OnExpectedMisstatementChanged(decimal value)
        {
            MarkResultStale();
            SchedulePreviewUpdate();
        }

        /// <summary>
        /// Negative-value handling is passed into the population load, so the preview population is
        /// reloaded rather than re-estimated.
        /// </summary>
        partial void OnNegativeValueHandlingChanged(NegativeValueHandling value)
        {
            MarkResultStale();

            if (!_suppressAutoLoad && SelectedSavedQueryResult != null)
            {
                _ = PreviewPopulationAsync();
            }
        }

        /// <summary>
        /// Moves the collection and item handlers from the old SampleItems to the new one, so
        /// audited-amount edits on a discarded collection can no longer trigger recalculation.
        /// </summary>
        partial void OnSampleItemsChanged(ObservableCollection<MusSampleItem> value)
        {
            if (_subscribedSampleItems != null)
            {
                _subscribedSampleItems.CollectionChanged -= OnSampleItemsCollectionChanged;
                foreach (var item in _subscribedSampleItems)
                {
                    item.PropertyChanged -= OnSampleItemPropertyChanged;
                }
            }

            // Remembered before subscribing, so the next replacement detaches from exactly this
            // instance.
            _subscribedSampleItems = value;

            if (value != null)
            {
                value.CollectionChanged += OnSampleItemsCollectionChanged;
                foreach (var item in value)
                {
                    item.PropertyChanged += OnSampleItemPropertyChanged;
                }
            }

            // Runs even for an empty collection, which resets the UEL card to dashes.
            RecalculateUel();
        }

        // ===== Parancsok =====

        [RelayCommand]
        public async Task LoadSavedQueriesAsync()
        {
            // Nothing is loaded without an open company database path.
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                return;
            }

            var dbPath = AppSettings.Instance.OpenCompanyFilePath;
            var results = new ObservableCollection<SavedQueryResultInfo>();

            try
            {
                var svc = new SavedQueryResultService();
                // The listing runs on a worker thread; the results are copied into a new
                // collection on the UI thread afterwards.
                var infos = await Task.Run(() => svc.ListSavedQueryResults(dbPath));
                foreach (var info in infos)
                {
                    results.Add(info);
                }
            }
            catch (Exception ex)
            {
                // On failure an error dialog is shown and the method carries on with an empty
                // source list.
                Dialog.Error("Hiba a mentett lekérdezések betöltésekor:\n" + ex.Message, "Hiba");
            }

            // Samples are listed before any selection is made, so the saved-sample list is filled
            // even if no source query exists.
            SavedQueryResults = results;
            await RefreshSavedSamplesAsync();

            // Suppressed so that setting the confidence level and the source runs only the column
            // setup, without previews or stale marking; if no 95 % level exists the selection
            // becomes null.
            _suppressAutoLoad = true;
            SelectedConfidenceLevel = ConfidenceLevels.FirstOrDefault(l => l.Percentage == 95);
            SelectedSavedQueryResult = results.FirstOrDefault();
            _suppressAutoLoad = false;

            // Csak ha van kiválasztott lekérdezés, frissítjük a populációt
            if (SelectedSavedQueryResult != null)
            {
                // A single explicit preview replaces the one the suppressed selection handler
                // skipped.
                await PreviewPopulationAsync();
            }
        }

        [RelayCommand]
        public async Task PreviewPopulationAsync()
        {
            // Without a source or value column the preview figures fall back to dashes and the
            // cached population is dropped.
            if (SelectedSavedQueryResult == null || string.IsNullOrWhiteSpace(ValueColumnName))
            {
                PopulationTotalText = "–";
                PopulationCountText = "–";
                _lastPopulation = null;
                return;
            }

            IsLoadingPopulation = true;

            try
            {
                // Capture data from UI thread before Task.Run — MUST NOT access ObservableObject
                // properties (SelectedSavedQueryResult, ValueColumnName, etc.) from background thread
                var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
                // Every input is copied to a local before Task.Run so the worker thread never
                // touches bound properties.
                var queryId = SelectedSavedQueryResult.Id;
                var dataSource = SelectedSavedQueryResult.DataSource;
                var valueCol = ValueColumnName;
                // A null group column makes the population item-level rather than grouped.
                var groupCol = UseGroupBy ? GroupByColumnName : null;
                var negHandling = NegativeValueHandling;

                var population = await Task.Run(() =>
                    _service.LoadPopulation(dbPath, queryId, dataSource, valueCol, groupCol, negHandling, null));

                // Cached for UpdatePreviewStats and for later debounced parameter changes that
                // need no reload.
                _lastPopulation = population;
                var total = population.Sum(p => p.ItemValue);
                PopulationTotalText = $"{total:N0} Ft";
                PopulationCountText = $"{population.Count:N0} db";

                // Előnézeti statisztikát csak akkor számolunk, ha még nem volt
                // explicit mintavétel – egyébként az eredmény lenne felülírva.
                UpdatePreviewStats();
            }
            catch (Exception ex)
            {
                // The total shows an error word, the count a dash, and the details go to the
                // status line.
                PopulationTotalText = "Hiba";
                PopulationCountText = "–";
                StatusText = "Populáció betöltési hiba: " + ex.Message;
            }
            finally
            {
                IsLoadingPopulation = false;
            }
        }

        [RelayCommand]
        public async Task RunMusAsync()
        {
            // ValidateInputs returns the first failing rule as a message, shown in a warning
            // before any state is touched.
            if (!ValidateInputs(out var error))
            {
                Dialog.Warning(error, "Hiányzó adat");
                return;
            }

            IsLoading = true;
            // The preview and results panels are hidden while the run is in progress.
            HasResults = false;
            HasPreviewStats = false;
            StatusText = "Mintavételezés futtatása...";
            // A new run is always unsaved, so it detaches from any loaded sample id and the next
            // save inserts a new record.
            _loadedSampleId = null;
            IsEditingExistingSample = false;

            // Clear AI analysis from previous sample:
            AiAnalysisText = string.Empty;
            // AI text belongs to the previous sample and must not be stored with the new one.
            AiAnalysisMetaText = string.Empty;
            _lastAiModel = null;
            _lastAiGeneratedAt = null;

            try
            {
                // Capture data from UI thread before Task.Run — MUST NOT access ObservableObject
                // properties (SelectedConfidenceLevel, Tolerable*, etc.) from background thread
                var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
                // The null-forgiving operators are backed by ValidateInputs, which has already
                // rejected a missing source or confidence level.
                var queryId = SelectedSavedQueryResult!.Id;
                var dataSource = SelectedSavedQueryResult.DataSource;
                var valueCol = ValueColumnName;
                var groupCol = UseGroupBy ? GroupByColumnName : null;
                // The reporting column is used only when the option is on and a column name is
                // set; otherwise null is passed to the load and stored in the header.
                var reportingCol = UseReportingGroup && !string.IsNullOrWhiteSpace(ReportingGroupColumnName)
                    ? ReportingGroupColumnName
                    : null;
                var negHandling = NegativeValueHandling;
                var confidenceFactor = SelectedConfidenceLevel!.Factor;
                var confidencePct = SelectedConfidenceLevel.Percentage;
                var tolerable = TolerableMisstatement;
                var expected = ExpectedMisstatement;

                // The worker returns both the header and the selected items, so all bound
                // properties are set on the UI thread after the await.
                var (sample, items) = await Task.Run(() =>
                {
                    // Populáció betöltése
                    var population = _service.LoadPopulation(
                        dbPath, queryId, dataSource, valueCol, groupCol, negHandling, reportingCol);

                    _lastPopulation = population;

                    // Teljes tömeg számítása
                    var populationTotal = population.Sum(p => p.ItemValue);
                    var populationCount = population.Count;

                    // Figyelmeztetés, ha a mintaméret eléri a populáció elemszámát
                    var expectedSampleSize = MusSamplingService.CalculateSampleSize(
                        populationTotal, tolerable, expected, confidenceFactor);

                    // Warns when the calculated size is at least the number of population rows; an
                    // empty population gives no warning.
                    if (expectedSampleSize >= populationCount && populationCount > 0)
                    {
                        // Dispatcher.Invoke shows the dialog on the UI thread and blocks the
                        // worker until it is closed; the run then continues.
                        Application.Current.Dispatcher.Invoke(() =>
                            Dialog.Warning(
                                $"A számított mintaméret ({expectedSampleSize:N0}) nagyobb vagy egyenlő a populáció elem számával ({populationCount:N0}).\n\n" +
                                $"Ez általában a tűréshatár és a várható hiba aránytalan beállításából adódik.\n" +
                                $"Javaslat: növelje a tűréshatárt, csökkentse a várható hibát, vagy válasszon alacsonyabb megbízhatósági szintet.\n\n" +
                                $"A futás folytatódik, de a minta az összes elemet tartalmazhatja.",
                                "Figyelmeztetés – Túllépett mintaméret"));
                    }

                    // Minta méret és intervallum
                    var sampleSize = MusSamplingService.CalculateSampleSize(
                        populationTotal, tolerable, expected, confidenceFactor);

                    // The interval spreads the total evenly over the calculated size: a 50,000,000
                    // total and a size of 40 give an interval of 1,250,000.
                    var samplingInterval = populationTotal / sampleSize;
                    // The random start lies in [0, interval): with NextDouble returning 0.3 and an
                    // interval of 1,250,000, the start is 375,000.
                    var randomStart = (decimal)new Random().NextDouble() * samplingInterval;

                    // Mintavétel
                    var sampledItems = _service.RunSampling(population, samplingInterval, randomStart);

                    // Minta létrehozása
                    var s = new MusSample
                    {
                        SavedQueryResultId = queryId,
                        Name = SampleName,
                        CreatedAt = DateTime.Now,
                        ValueColumnName = valueCol,
                        GroupByColumnName = string.IsNullOrWhiteSpace(groupCol) ? null : groupCol,
                        ReportingGroupColumnName = reportingCol,
                        NegativeValueHandling = negHandling,
                        OverallMateriality = OverallMateriality,
                        TolerableMisstatementPercentage = TolerableMisstatementPercentage,
                        TolerableMisstatement = tolerable,
                        ExpectedMisstatement = expected,
                        ConfidenceLevelPct = confidencePct,
                        ConfidenceFactor = confidenceFactor,
                        PopulationTotal = populationTotal,
                        PopulationCount = populationCount,
                        SamplingInterval = samplingInterval,
                        RandomStart = randomStart,
                        SampleSize = sampledItems.Count,
                        IdentifierDisplayColumnName = !string.IsNullOrWhiteSpace(IdentifierColumnName)
                            ? IdentifierColumnName
                            : null
                    };

                    return (s, sampledItems);
                });

                // The header is stored before SampleItems is replaced, because that replacement
                // triggers RecalculateUel, which reads _lastSample.
                _lastSample = sample;

                // Bar widths are computed on the plain list, before it is wrapped for binding.
                PrepareSampleItemsForDisplay(items, sample.PopulationTotal);
                SampleItems = new ObservableCollection<MusSampleItem>(items);
                SamplingIntervalText = $"{sample.SamplingInterval:N0} Ft";
                RandomStartText = $"{sample.RandomStart:N0} Ft";
                SampleSizeText = $"{items.Count:N0} db";
                PopulationTotalResultText = $"{sample.PopulationTotal:N0} Ft";
                PopulationTotalText = $"{sample.PopulationTotal:N0} Ft";
                PopulationCountText = $"{sample.PopulationCount:N0} db";
                CurrentSampleCode = sample.ShortCode;

                // Reporting csoport statisztika: hány egyedi reporting csoport szerepel a mintában
                if (reportingCol != null)
                {
                    // Counts the distinct non-null reporting keys among the selected items using
                    // default string equality.
                    var uniqueReportingCount = items
                        .Where(i => i.ReportingKey != null)
                        .Select(i => i.ReportingKey)
                        .Distinct()
                        .Count();
                    UniqueReportingGroupCountText = uniqueReportingCount > 0
                        ? $"{uniqueReportingCount:N0} db"
                        : string.Empty;
                }
                else
                {
                    UniqueReportingGroupCountText = string.Empty;
                }

                StatusText = $"Mintavetelezesi kod: {sample.ShortCode}  |  {items.Count} tetel kivalasztva";

                // HasResults is set last, which hides the preview figures and keeps
                // UpdatePreviewStats from overwriting the run's values from now on.
                HasResults = true;
                IsResultStale = false;

                // Must follow HasResults = true, because RefreshIdentifierValuesAsync returns
                // early without results.
                await RefreshIdentifierValuesAsync();
            }
            catch (Exception ex)
            {
                StatusText = "❌ Hiba: " + ex.Message;
                Dialog.Error("Hiba a mintavételezés során:\n\n" + ex.Message, "Hiba");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task SaveSampleAsync()
        {
            // Nothing is saved for an empty item collection.
            if (!SampleItems.Any())
            {
                Dialog.Warning("Nincs menteni való minta.", "Figyelmeztetés");
                return;
            }

            IsLoading = true;

            try
            {
                var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
                // Snapshot of the items taken on the UI thread for the background save.
                var items = SampleItems.ToList();

                // A sample that has already been saved or loaded is updated in place instead of
                // inserted again.
                if (IsEditingExistingSample && _loadedSampleId.HasValue)
                {
                    // Update existing sample – also update the header so it matches
                    if (_lastSample != null)
                    {
                        // The header is refreshed from the current input fields, so renaming or
                        // changing the display options after loading is saved as well.
                        _lastSample.Name = SampleName;
                        _lastSample.ReportingGroupColumnName = UseReportingGroup && !string.IsNullOrWhiteSpace(ReportingGroupColumnName)
                            ? ReportingGroupColumnName
                            : null;
                        _lastSample.IdentifierDisplayColumnName = !string.IsNullOrWhiteSpace(IdentifierColumnName)
                            ? IdentifierColumnName
                            : null;
                        _lastSample.SelectedExportFieldNames = GetSelectedExportFieldNames().ToList();
                        // Header and items are written together when a header is available.
                        await Task.Run(() => _service.UpdateSample(dbPath, _lastSample, items));
                    }
                    else
                    {
                        // Without an in-memory header only the items are written, for example
                        // audited amounts.
                        await Task.Run(() => _service.UpdateSampleItems(dbPath, _loadedSampleId.Value, items));
                    }

                    StatusText = $"✅ Minta frissítve (ID: {_loadedSampleId.Value})";
                    Dialog.Info("A minta adatai sikeresen frissítve!", "Frissítve");
                }
                else
                {
                    // A new record needs the header of a completed run.
                    if (_lastSample == null)
                    {
                        Dialog.Warning("Nincs futtatott minta, amit menteni lehetne.", "Figyelmeztetés");
                        return;
                    }

                    _lastSample.Name = SampleName;
                    _lastSample.ReportingGroupColumnName = UseReportingGroup && !string.IsNullOrWhiteSpace(ReportingGroupColumnName)
                        ? ReportingGroupColumnName
                        : null;
                    _lastSample.IdentifierDisplayColumnName = !string.IsNullOrWhiteSpace(IdentifierColumnName)
                        ? IdentifierColumnName
                        : null;
                    _lastSample.SelectedExportFieldNames = GetSelectedExportFieldNames().ToList();
                    // The returned id is stored in the header and in _loadedSampleId, so later
                    // saves take the update path and the AI text can be saved.
                    var id = await Task.Run(() => _service.SaveSample(dbPath, _lastSample, items));
                    _lastSample.Id = id;
                    _loadedSampleId = id;
                    IsEditingExistingSample = true;

                    StatusText = $"✅ Minta mentve (ID: {id})";
                    Dialog.Info($"A minta sikeresen mentve!\n\nID: {id}", "Mentve");

                    // The saved-sample list is reloaded to include the new record.
                    await RefreshSavedSamplesAsync();
                }
            }
            catch (Exception ex)
            {
                Dialog.Error("Hiba a mentés során:\n\n" + ex.Message, "Hiba");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanLoadSelectedSample))]
        public async Task LoadSelectedSampleAsync()
        {
            if (SelectedSavedSample == null)
            {
                return;
            }

            IsLoading = true;
            StatusText = "Minta betöltése...";

            // Suppressed for the whole restore, so every property set below neither previews a
            // population nor marks the result stale.
            _suppressAutoLoad = true;

            // Reset everything before loading new sample data
            ResetFieldsBeforeSampleLoad();

            try
            {
                var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
                // The full sample list is read and the selected id looked up; a missing id throws
                // and ends up in the error dialog below.
                var sample = await Task.Run(() => _service.ListSamples(dbPath).FirstOrDefault(s => s.Id == SelectedSavedSample!.Id));

                if (sample == null)
                {
                    throw new InvalidOperationException("A kiválasztott minta nem található az adatbázisban.");
                }

                var items = await Task.Run(() => _service.LoadSampleItems(dbPath, sample.Id));

                _loadedSampleId = sample.Id;
                // A clone is used, so edits to name or display options before a save do not change
                // the instance shown in SavedSamples.
                _lastSample = CloneSample(sample);
                IsEditingExistingSample = true;

                // As in RunMusAsync, _lastSample is set before SampleItems is assigned, so the UEL
                // recomputes with the loaded audited amounts.
                PrepareSampleItemsForDisplay(items, sample.PopulationTotal);
                SampleItems = new ObservableCollection<MusSampleItem>(items);

                SampleName = sample.Name;
                CurrentSampleCode = sample.ShortCode;

                // Fill the detail result fields so Save has the right data:
                SamplingIntervalText = $"{sample.SamplingInterval:N0} Ft";
                RandomStartText = $"{sample.RandomStart:N0} Ft";
                SampleSizeText = $"{items.Count:N0} db";
                PopulationTotalResultText = $"{sample.PopulationTotal:N0} Ft";
                PopulationTotalText = $"{sample.PopulationTotal:N0} Ft";
                PopulationCountText = $"{sample.PopulationCount:N0} db";

                HasResults = true;
                IsResultStale = false;

                // Also set the query selection from the sample
                try
                {
                    // Setting the source runs OnSelectedSavedQueryResultChanged, which assigns
                    // default columns and a new sample name and starts loading the column names,
                    // so the stored values are reapplied after it; if the source no longer exists
                    // the selection becomes null.
                    SelectedSavedQueryResult = SavedQueryResults
                        .FirstOrDefault(q => q.Id == sample.SavedQueryResultId);

                    ValueColumnName = sample.ValueColumnName;
                    // GROUP BY is considered on exactly when a group column was stored.
                    UseGroupBy = !string.IsNullOrEmpty(sample.GroupByColumnName);
                    GroupByColumnName = sample.GroupByColumnName ?? string.Empty;
                    UseReportingGroup = !string.IsNullOrEmpty(sample.ReportingGroupColumnName);
                    ReportingGroupColumnName = sample.ReportingGroupColumnName ?? string.Empty;
                    IdentifierColumnName = sample.IdentifierDisplayColumnName ?? string.Empty;
                    NegativeValueHandling = sample.NegativeValueHandling;
                    // Confidence levels are matched by percentage with a small tolerance, because
                    // they are floating-point values; the first level is used if none matches.
                    SelectedConfidenceLevel = ConfidenceLevels.FirstOrDefault(c => Math.Abs(c.Percentage - sample.ConfidenceLevelPct) < 0.001)
                        ?? ConfidenceLevels.FirstOrDefault();
                    // The override state is reset so that restoring materiality and percentage
                    // recalculates the tolerable misstatement; the stored value assigned next then
                    // counts as an override only if it differs. Example: 75 % of 10,000,000 writes
                    // 7,500,000, and a stored 7,000,000 then sets the override flag and shows the
                    // warning.
                    _hasUserOverriddenTolerableMisstatement = false;
                    _lastCalculatedTolerableMisstatement = 0m;
                    OverallMateriality = sample.OverallMateriality;
                    TolerableMisstatementPercentage = sample.TolerableMisstatementPercentage;
                    TolerableMisstatement = sample.TolerableMisstatement;
                    ExpectedMisstatement = sample.ExpectedMisstatement;
                    // Held as pending until the column names arrive, or applied at once if they
                    // are already loaded.
                    SetSelectedExportFieldNames(sample.SelectedExportFieldNames);
                }
                finally
                {
                    // Cleared in this inner finally so the code below runs with normal change
                    // handling; the outer finally clears it again if an exception occurred
                    // earlier.
                    _suppressAutoLoad = false;
                }

                // An item counts as examined once it has an audited amount.
                var audited = items.Count(i => i.AuditedAmount.HasValue);
                StatusText = $"Betoltve: {sample.ShortCode}  |  {items.Count} tetel, {audited} vizsgalt";

                // Reporting csoport statisztika betöltött minta esetén
                if (!string.IsNullOrEmpty(sample.ReportingGroupColumnName))
                {
                    var uniqueReportingCount = items
                        .Where(i => i.ReportingKey != null)
                        .Select(i => i.ReportingKey)
                        .Distinct()
                        .Count();
                    UniqueReportingGroupCountText = uniqueReportingCount > 0
                        ? $"{uniqueReportingCount:N0} db"
                        : string.Empty;
                }
                else
                {
                    UniqueReportingGroupCountText = string.Empty;
                }

                // AI text, model and time are restored with the sample, so saving the analysis
                // again keeps its original metadata.
                AiAnalysisText = sample.AiAnalysisText ?? string.Empty;
                AiAnalysisMetaText = sample.AiAnalysisMetaDisplay;
                _lastAiModel = sample.AiAnalysisModel;
                _lastAiGeneratedAt = sample.AiAnalysisGeneratedAt;

                // Identifier values are filled only now, after HasResults is true and the
                // identifier column has been restored.
                await RefreshIdentifierValuesAsync();
            }
            catch (Exception ex)
            {
                Dialog.Error("Hiba a minta betöltésekor:\n\n" + ex.Message, "Hiba");
            }
            finally
            {
                _suppressAutoLoad = false;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Clears all result, UEL, detail and identifier fields so that the wizard
        /// is in a clean state before loading a fresh sample.
        /// </summary>
        private void ResetFieldsBeforeSampleLoad()
        {
            // Every reset here runs under _suppressAutoLoad, so the handlers it fires neither
            // preview nor flag the result as stale.
            HasResults = false;
            IsResultStale = false;
            HasPreviewStats = false;
            // Replacing the collection detaches the item handlers from the previous sample's items
            // and clears the UEL card.
            SampleItems = new ObservableCollection<MusSampleItem>();
            UniqueReportingGroupCountText = string.Empty;
            UseReportingGroup = false;
            ReportingGroupColumnName = string.Empty;
            IdentifierColumnName = string.Empty;
        }

        /// <summary>
        /// Másolatot készít a mintáról, hogy a további módosítások ne érintsék
        /// az eredeti példányt.
        /// </summary>
        private static MusSample CloneSample(MusSample source)
        {
            // Field-by-field copy; the export field list is copied into a new list so the header
            // and the clone never share it.
            return new MusSample
            {
                Id = source.Id,
                SavedQueryResultId = source.SavedQueryResultId,
                Name = source.Name,
                CreatedAt = source.CreatedAt,
                ValueColumnName = source.ValueColumnName,
                GroupByColumnName = source.GroupByColumnName,
                ReportingGroupColumnName = source.ReportingGroupColumnName,
                NegativeValueHandling = source.NegativeValueHandling,
                OverallMateriality = source.OverallMateriality,
                TolerableMisstatementPercentage = source.TolerableMisstatementPercentage,
                TolerableMisstatement = source.TolerableMisstatement,
                ExpectedMisstatement = source.ExpectedMisstatement,
                ConfidenceLevelPct = source.ConfidenceLevelPct,
                ConfidenceFactor = source.ConfidenceFactor,
                PopulationTotal = source.PopulationTotal,
                PopulationCount = source.PopulationCount,
                SamplingInterval = source.SamplingInterval,
                RandomStart = source.RandomStart,
                SampleSize = source.SampleSize,
                SelectedExportFieldNames = source.SelectedExportFieldNames.ToList(),
                IdentifierDisplayColumnName = source.IdentifierDisplayColumnName,
                SampleCode = source.SampleCode,
                AiAnalysisText = source.AiAnalysisText,
                AiAnalysisGeneratedAt = source.AiAnalysisGeneratedAt,
                AiAnalysisModel = source.AiAnalysisModel,
                SourceQueryName = source.SourceQueryName
            };
        }

        /// <summary>
        /// Enables the load command only while a saved sample is selected.
        /// </summary>
        private bool CanLoadSelectedSample() => SelectedSavedSample != null;

        [RelayCommand(CanExecute = nameof(CanDeleteSelectedSample))]
        public async Task DeleteSelectedSampleAsync()
        {
            if (SelectedSavedSample == null)
            {
                return;
            }

            // Deletion continues only after the user confirms in a dialog.
            if (!Dialog.Confirm(
                $"Biztosan törli a \"{SelectedSavedSample.Name}\" [{SelectedSavedSample.ShortCode}] mintát?\n\nEz a művelet nem visszavonható.",
                "Törlés megerősítése"))
            {
                return;
            }

            IsLoading = true;

            try
            {
                var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
                var sampleId = SelectedSavedSample.Id;

                // The id is captured before the background call, because SelectedSavedSample is
                // cleared afterwards.
                await Task.Run(() => _service.DeleteSample(dbPath, sampleId));

                // Only if the deleted sample is the one on screen are its results, items and AI
                // text cleared; otherwise the current work is left alone.
                if (_loadedSampleId == sampleId)
                {
                    _loadedSampleId = null;
                    _lastSample = null;
                    IsEditingExistingSample = false;
                    HasResults = false;
                    SampleItems = new ObservableCollection<MusSampleItem>();
                    CurrentSampleCode = string.Empty;
                    AiAnalysisText = string.Empty;
                    AiAnalysisMetaText = string.Empty;
                    _lastAiModel = null;
                    _lastAiGeneratedAt = null;
                    StatusText = "A minta törölve.";
                }

                // Clearing the selection also disables the load and delete commands through
                // OnSelectedSavedSampleChanged.
                SelectedSavedSample = null;
                await RefreshSavedSamplesAsync();
            }
            catch (Exception ex)
            {
                Dialog.Error("Hiba a törlés során:\n\n" + ex.Message, "Hiba");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private bool CanDeleteSelectedSample() => SelectedSavedSample != null;

        /// <summary>
        /// Reloads SavedSamples from the database; on error the existing list is kept without any
        /// message.
        /// </summary>
        private async Task RefreshSavedSamplesAsync()
        {
            if (string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                return;
            }

            var dbPath = AppSettings.Instance.OpenCompanyFilePath;

            try
            {
                var samples = await Task.Run(() => _service.ListSamples(dbPath));
                SavedSamples = new ObservableCollection<MusSample>(samples);
            }
            catch
            {
                // Ignoráljuk
            }
        }

        /// <summary>
        /// Keeps the per-item subscriptions in line with items added to or removed from the
        /// collection, and recalculates the UEL after every change.
        /// </summary>
        private void OnSampleItemsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (MusSampleItem item in e.NewItems)
                {
                    item.PropertyChanged += OnSampleItemPropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (MusSampleItem item in e.OldItems)
                {
                    item.PropertyChanged -= OnSampleItemPropertyChanged;
                }
            }

            RecalculateUel();
        }

        /// <summary>
        /// Only a change of AuditedAmount alters the error calculation, so other item properties do
        /// not trigger it.
        /// </summary>
        private void OnSampleItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MusSampleItem.AuditedAmount))
            {
                RecalculateUel();
            }
        }

        /// <summary>
        /// Scales each item's cumulative value against the population total into a percentage and a
        /// bar width. Example: 3,000,000 of 12,000,000 gives 0.25, so 25 % and 24 px on the 96 px
        /// bar; the clamp keeps values within 0–1, and a total of zero or less yields empty bars.
        /// </summary>
        private static void PrepareSampleItemsForDisplay(IEnumerable<MusSampleItem> items, decimal populationTotal)
        {
            foreach (var item in items)
            {
                var normalizedValue = populationTotal > 0
                    ? Math.Clamp(item.CumulativeValue / populationTotal, 0m, 1m)
                    : 0m;

                item.CumulativeProgressPct = (double)(normalizedValue * 100m);
                item.CumulativeBarWidth = (double)normalizedValue * CumulativeProgressBarMaxWidth;
            }
        }

        /// <summary>
        /// Derives the upper error limit from the audited amounts. Basic precision is interval ×
        /// confidence factor; certainty items add their overstatements one for one; other items
        /// contribute taint × interval × incremental factor, with the factors assigned by
        /// descending taint. Example: interval 1,000,000 and CF 3 give BP 3,000,000; an item booked
        /// at 200,000 and audited at 150,000 has taint 0.25, so its projected error is 250,000 ×
        /// first factor; a certainty item booked at 2,500,000 and audited at 2,400,000 adds
        /// 100,000.
        /// </summary>
        private void RecalculateUel()
        {
            // Without a header or items the card goes back to dashes and HasUelResult becomes
            // false, which also disables AI generation.
            if (_lastSample == null || !SampleItems.Any())
            {
                HasUelResult = false;
                MostLikelyErrorText = "–";
                AllowanceForSamplingRiskText = "–";
                ConfidenceIntervalText = "–";
                CiBarMleWidth = 0;
                CiBarAsrWidth = 0;
                CiBarRemainingWidth = 0;
                return;
            }

            var interval = _lastSample.SamplingInterval;
            var cf = (decimal)_lastSample.ConfidenceFactor;
            // Interval, factor and tolerable misstatement come from the sample header, so edits to
            // the input fields after a run do not change the evaluation.
            var tm = _lastSample.TolerableMisstatement;

            // A megbízhatósági szint inkrementális faktorai
            var level = ConfidenceLevels.FirstOrDefault(c =>
                Math.Abs(c.Percentage - _lastSample.ConfidenceLevelPct) < 0.001)
                ?? ConfidenceLevels.First();
            var factors = level.IncrementalFactors;

            // Alapszintű pontosság
            var bp = interval * cf;

            // Counted for the completion text only; items without an audited amount stay out of
            // every sum below.
            var completedCount = SampleItems.Count(i => i.AuditedAmount.HasValue);

            // Biztos tételek projected errorja (nincs inkrementális faktor)
            var certaintyErrorList = SampleItems
                .Where(i => i.IsCertaintyItem && i.AuditedAmount.HasValue)
                .Select(i => (Item: i, Diff: i.ItemValue - i.AuditedAmount!.Value))
                .Where(x => x.Diff != 0)
                .OrderByDescending(x => x.Diff > 0)
                .ThenByDescending(x => Math.Abs(x.Diff))
                .ToList();

            var certaintyMaxError = certaintyErrorList
                .Where(x => x.Diff > 0)
                .Sum(x => x.Diff);

            // Taint-alapú tételek MLE + ProjectedError, rank szerint rendezve
            var taintPairs = SampleItems
                .Where(i => !i.IsCertaintyItem && i.AuditedAmount.HasValue && i.ItemValue > 0)
                .Select(i => (Item: i, Diff: i.ItemValue - i.AuditedAmount!.Value, Taint: (i.ItemValue - i.AuditedAmount!.Value) / i.ItemValue))
                .Where(x => x.Diff != 0)
                .OrderByDescending(x => x.Taint > 0)
                .ThenByDescending(x => Math.Abs(x.Taint))
                .ToList();

            var taintItemsWithPositiveError = taintPairs
                .Where(x => x.Taint > 0)
                .ToList();

            // Taintelt (rank, detail) lista a panel listához
            var taintDetails = new List<MusTaintDetail>();
            decimal mlError = 0m;
            int taintIdx = 0;
            // taintIdx advances only for overstatements, so the factors are used in order of
            // overstatement rank; understated rows get factor and projected error zero and are
            // marked as not included in the UEL.
            foreach (var pair in taintPairs)
            {
                bool hasError = pair.Taint > 0;
                decimal incrementalFactor = 0m;
                decimal pErr = 0m;
                if (hasError)
                {
                    // Beyond the end of the factor array the last factor is reused: with three
                    // factors, the fifth overstatement gets factors[2].
                    incrementalFactor = (decimal)(taintIdx < factors.Length ? factors[taintIdx] : factors[^1]);
                    pErr = pair.Taint * interval * incrementalFactor;
                    mlError += pErr;
                    taintIdx++;
                }
                taintDetails.Add(new MusTaintDetail
                {
                    GroupKey = pair.Item.GroupKeyDisplay,
                    ItemValue = pair.Item.ItemValue,
                    AuditedAmount = pair.Item.AuditedAmount!.Value,
                    Difference = pair.Diff,
                    TaintPct = pair.Taint * 100m,
                    IncrementalFactor = incrementalFactor,
                    ProjectedError = pErr,
                    IsCertainty = false,
                    IncludedInUel = hasError
                });
            }

            // A certainty-item hibák rank-independentek (CF=1, additív)
            foreach (var (item, diff) in certaintyErrorList)
            {
                // Certainty rows follow the taint rows and carry no factor; their projected error
                // is the difference itself, and zero for understatements.
                taintDetails.Add(new MusTaintDetail
                {
                    GroupKey = item.GroupKeyDisplay,
                    ItemValue = item.ItemValue,
                    AuditedAmount = item.AuditedAmount!.Value,
                    Difference = diff,
                    TaintPct = item.ItemValue > 0 ? (diff / item.ItemValue) * 100m : 0m,
                    IncrementalFactor = 0m,
                    ProjectedError = diff > 0 ? diff : 0m,
                    IsCertainty = true,
                    IncludedInUel = diff > 0
                });
            }

            // Vetített hiba: certainty hibák (additív) + taint-alapú hibák (inkrementális faktorokkal)
            var projectedError = mlError + certaintyMaxError;

            // UEL is basic precision plus projected error. Example: BP 3,000,000 and PE 600,000
            // give 3,600,000, acceptable against a tolerable misstatement of 4,000,000.
            var uel = bp + projectedError;
            // A UEL exactly equal to the tolerable misstatement still counts as acceptable.
            var acceptable = uel <= tm;

            // Taint-alapú hibák inkrementális faktor nélkül
            var mlErrorBase = taintItemsWithPositiveError.Sum(x => x.Taint * interval);

            // Legvalószínűbb hiba = taint-alapú hibák (faktor nélkül) + certainty hibák
            var mostLikelyError = mlErrorBase + certaintyMaxError;

            // Mintavételi kockázat ráhagyása = UEL – mostLikelyError
            var allowanceForSamplingRisk = uel - mostLikelyError;

            // Eredménykártya szövegek
            MostLikelyErrorText = $"{mostLikelyError:N0} Ft";
            AllowanceForSamplingRiskText = $"{allowanceForSamplingRisk:N0} Ft";
            ConfidenceIntervalText = $"Konfidencia intervallum ({_lastSample.ConfidenceLevelPct:N0}%): [0 Ft – {uel:N0} Ft]  |  Tűréshatár: {tm:N0} Ft";

            // Grafikus sáv arányok (max. 350px széles sáv)
            if (tm > 0)
            {
                // Example with tolerable misstatement 1,000,000, most likely error 200,000 and UEL
                // 700,000: the segments are 70, 175 and 105 px; a UEL above the tolerable
                // misstatement caps at 1, so no headroom remains.
                var mleFraction = Math.Min((double)(mostLikelyError / tm), 1.0);
                double ciFraction = Math.Min((double)(uel / tm), 1.0);
                CiBarMleWidth = mleFraction * 350;
                CiBarAsrWidth = Math.Max(0, (ciFraction - mleFraction)) * 350;
                CiBarRemainingWidth = Math.Max(0, (1.0 - ciFraction)) * 350;
            }
            else
            {
                // With no positive tolerable misstatement nothing can be scaled, so the whole bar
                // shows as headroom.
                CiBarMleWidth = 0;
                CiBarAsrWidth = 0;
                CiBarRemainingWidth = 350;
            }

            BasicPrecisionText = $"{bp:N0} Ft";
            ProjectedErrorText = $"{projectedError:N0} Ft";
            UelText = $"{uel:N0} Ft";
            UelIsAcceptable = acceptable;
            UelDecisionText = acceptable ? "ELFOGADHATO" : "ELUTASITANDO";
            UelCompletionText = $"{completedCount} / {SampleItems.Count}";
            // A new collection is built on each recalculation instead of editing the existing one.
            UelTaintDetails = new ObservableCollection<MusTaintDetail>(taintDetails);
            HasUelResult = true;
        }

        /// <summary>
        /// A mintavételi előnézet: visszafejtjük becsléssel, hogy milyen méretű lenne a minta
        /// az aktuális tűréshatár, várható hiba és megbízhatósági szint mellett.
        /// </summary>
        private void UpdatePreviewStats()
        {
            if (HasResults)
            {
                return;
            }

            // Needs a non-empty cached population, a confidence level and a positive tolerable
            // misstatement; otherwise the preview panel is hidden.
            if (_lastPopulation is not { Count: > 0 }
                || SelectedConfidenceLevel == null
                || TolerableMisstatement <= 0m)
            {
                HasPreviewStats = false;
                return;
            }

            var populationTotal = _lastPopulation.Sum(p => p.ItemValue);
            var sampleSize = MusSamplingService.CalculateSampleSize(
                populationTotal, TolerableMisstatement, ExpectedMisstatement,
                SelectedConfidenceLevel.Factor);

            // A non-positive calculated size gives no meaningful interval, so the preview is
            // hidden.
            if (sampleSize <= 0)
            {
                HasPreviewStats = false;
                return;
            }

            // Example: a 50,000,000 total and a size of 40 give an interval of 1,250,000.
            var samplingInterval = populationTotal / sampleSize;

            // Ellenőrizzük, hogy a sampleSize nem nagyobb-e mint a populáció
            if (sampleSize >= _lastPopulation.Count)
            {
                // When the calculated size reaches the row count, the whole population is reported
                // and no selection is run.
                PopulationTotalResultText = $"{populationTotal:N0} Ft";
                SamplingIntervalText = $"{samplingInterval:N0} Ft";
                SampleSizeText = $"~{_lastPopulation.Count:N0} db (teljes populáció)";
                RandomStartText = "–";
                HasPreviewStats = true;
                return;
            }

            // Runs the selection with a start of half the interval instead of a random one, so
            // repeated previews give the same count; the "~" prefix marks the count as an
            // estimate.
            var sampledItems = _service.RunSampling(_lastPopulation, samplingInterval, samplingInterval / 2);

            PopulationTotalResultText = $"{populationTotal:N0} Ft";
            SamplingIntervalText = $"{samplingInterval:N0} Ft";
            SampleSizeText = $"~{sampledItems.Count:N0} db";
            RandomStartText = "–";
            HasPreviewStats = true;
        }

        /// <summary>
        /// Validálja a bemeneteket.
        /// </summary>
        private bool ValidateInputs(out string error)
        {
            if (SelectedSavedQueryResult == null)
            {
                error = "Kérem válasszon forrás lekérdezést!";
                return false;
            }

            if (string.IsNullOrWhiteSpace(ValueColumnName))
            {
                error = "Kérem adja meg az összeg oszlop nevét!";
                return false;
            }

            if (SelectedConfidenceLevel == null)
            {
                error = "Kérem válasszon megbízhatósági szintet!";
                return false;
            }

            if (TolerableMisstatement <= 0)
            {
                error = "A tűréshatárnak nullánál nagyobbnak kell lennie!";
                return false;
            }

            if (string.IsNullOrWhiteSpace(SampleName))
            {
                error = "Kérem adjon nevet a mintának!";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Frissíti az elérhető oszlopok listáját a kiválasztott forrás alapján.
        /// </summary>
        private void UpdateColumnOptions(DataSourceType dataSource)
        {
            // ImportedTable esetén a táblaoszlopok dinamikusan jönnek a
            // LoadSavedQueryColumnNamesAsync-ből – statikus lista nem tartja karban.
            if (dataSource == DataSourceType.ImportedTable)
            {
                AvailableValueColumns = new(Array.Empty<string>());
                AvailableGroupByColumns = new(Array.Empty<string>());
                AvailableReportingGroupColumns = new(Array.Empty<string>());
                AvailableIdentifierColumns = new(Array.Empty<string>());
                return;
            }

            // Any source other than AuditXML uses the NAV lists.
            var valueCols = dataSource == DataSourceType.AuditXML
                ? MusSamplingService.AuditXmlValueColumns
                : MusSamplingService.NavValueColumns;

            var groupByCols = dataSource == DataSourceType.AuditXML
                ? MusSamplingService.AuditXmlGroupByColumns
                : MusSamplingService.NavGroupByColumns;

            AvailableValueColumns = new(valueCols);
            AvailableGroupByColumns = new(groupByCols);
            // Reporting grouping offers the same columns as GROUP BY.
            AvailableReportingGroupColumns = new(groupByCols);

            // Export and identifier state from the previous source is reset, and the pending
            // selection is dropped, until the new column names arrive.
            _allAvailableExportColumns = new();
            _pendingSelectedExportFieldNames = null;
            AvailableExportFields = new();
            AvailableIdentifierColumns = new();
            IdentifierColumnName = string.Empty;
            UpdateSelectedExportFieldsText();
            OnPropertyChanged(nameof(CanSelectExportFields));
            OnPropertyChanged(nameof(CanSelectIdentifierColumn));
            OnPropertyChanged(nameof(ExportFieldSelectionInfoText));
        }

        /// <summary>
        /// Lekérdezi a forrás lekérdezés ténylegesen visszaadott oszlopneveit és frissíti
        /// az MUS-ban felajánlható mezőket. Menti az eredményt a
        /// <see cref="_allAvailableExportColumns"/> mezőbe, hogy az excludálási szabályozó
        /// (ValueColumnName változása) bármikor újraszűrhesse.
        /// </summary>
        private async Task LoadSavedQueryColumnNamesAsync(SavedQueryResultInfo info)
        {
            if (string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                return;
            }

            var dbPath = AppSettings.Instance.OpenCompanyFilePath;
            var selectedQueryId = info.Id;

            try
            {
                var sourceColumns = await Task.Run(() =>
                    new SavedQueryResultService().GetSavedQueryResultColumnNames(dbPath, selectedQueryId));

                // Ha közben a kiválasztás megváltozott, ne írjuk felül
                if (SelectedSavedQueryResult?.Id != selectedQueryId)
                {
                    return;
                }

                _allAvailableExportColumns = sourceColumns;
                RefreshExportFieldOptions();
                RefreshIdentifierColumnOptions();

                // ImportedTable esetén a saját lekérdezés-oszlopokat is megkapjuk
                // ugyanebből a műveletből. Az elérhető oszlopokat beérésük után azonnal
                // betöltjük és a minta alapját képező értelmes alapértelmezéseket
                // (összeg / csoport / reporting csoport) adunk hozzá.
                if (info.DataSource == DataSourceType.ImportedTable)
                {
                    AvailableValueColumns = new(sourceColumns);
                    AvailableGroupByColumns = new(sourceColumns);
                    AvailableReportingGroupColumns = new(sourceColumns);

                    // Column names are compared without regard to case when checking whether the
                    // current choices are still valid.
                    var availableSet = new HashSet<string>(sourceColumns, StringComparer.OrdinalIgnoreCase);

                    // Érték oszlop: ha üres, a mentett info-ból vagy az első oszlopból vesszük
                    if (string.IsNullOrWhiteSpace(ValueColumnName) || !availableSet.Contains(ValueColumnName))
                    {
                        if (!string.IsNullOrEmpty(info.ValueColumnName) && availableSet.Contains(info.ValueColumnName))
                        {
                            ValueColumnName = info.ValueColumnName;
                        }
                        else if (sourceColumns.Count > 0)
                        {
                            ValueColumnName = sourceColumns[0];
                        }
                    }

                    // GROUP BY oszlop: mentett info alapján
                    if (string.IsNullOrWhiteSpace(GroupByColumnName) || !availableSet.Contains(GroupByColumnName))
                    {
                        if (!string.IsNullOrEmpty(info.GroupByColumnName) && availableSet.Contains(info.GroupByColumnName))
                        {
                            GroupByColumnName = info.GroupByColumnName;
                        }
                    }

                    // Reporting group: mentett info alapján, vagy ugyanarra a mezőre mint GroupBy
                    if (string.IsNullOrWhiteSpace(ReportingGroupColumnName) || !availableSet.Contains(ReportingGroupColumnName))
                    {
                        string? suggestion = null;
                        if (!string.IsNullOrEmpty(info.GroupByColumnName) && availableSet.Contains(info.GroupByColumnName))
                        {
                            suggestion = info.GroupByColumnName;
                        }
                        else
                        {
                            suggestion = sourceColumns.FirstOrDefault() ?? string.Empty;
                        }

                        if (!string.IsNullOrWhiteSpace(suggestion))
                        {
                            ReportingGroupColumnName = suggestion;
                        }
                    }
                }
            }
            catch
            {
                // Hiba esetén maradnak a meglévő elérhető oszlopok.
            }
        }

        /// <summary>
        /// Frissíti a kiválasztott extra mezők összegzett szövegét.
        /// </summary>
        public void UpdateSelectedExportFieldsText()
        {
            if (AvailableExportFields.Count == 0)
            {
                SelectedExportFieldsText = "Nincs extra mező";
                return;
            }

            var selectedCount = AvailableExportFields.Count(f => f.IsSelected);
            if (selectedCount == 0)
            {
                SelectedExportFieldsText = "Nincs extra mező";
                return;
            }

            if (selectedCount == AvailableExportFields.Count)
            {
                SelectedExportFieldsText = $"Mind ({selectedCount})";
                return;
            }

            SelectedExportFieldsText = $"{selectedCount} mező kiválasztva";
        }

        /// <summary>
        /// Selects every option and refreshes the summary text.
        /// </summary>
        public void SelectAllExportFields()
        {
            foreach (var field in AvailableExportFields)
            {
                field.IsSelected = true;
            }

            UpdateSelectedExportFieldsText();
        }

        /// <summary>
        /// Deselects every option and refreshes the summary text.
        /// </summary>
        public void ClearExportFields()
        {
            foreach (var field in AvailableExportFields)
            {
                field.IsSelected = false;
            }

            UpdateSelectedExportFieldsText();
        }

        /// <summary>
        /// Column names of the checked options in list order; the save paths store this list in the
        /// sample header.
        /// </summary>
        public IReadOnlyList<string> GetSelectedExportFieldNames()
        {
            return AvailableExportFields
                .Where(f => f.IsSelected)
                .Select(f => f.ColumnName)
                .ToList();
        }

        /// <summary>
        /// Frissíti a mintában az egyedi reporting csoportok számának kijelzését.
        /// GROUP BY esetén a csoportkulcs lesz a reporting kulcs, egyébként a forrásadatból
        /// töltjük; ha a reporting csoport ki van kapcsolva, a kijelzés üres.
        /// </summary>
        private async Task RefreshReportingGroupingAsync()
        {
            if (!HasResults || SampleItems.Count == 0)
            {
                UniqueReportingGroupCountText = string.Empty;
                return;
            }

            if (!UseReportingGroup || string.IsNullOrWhiteSpace(ReportingGroupColumnName))
            {
                foreach (var item in SampleItems)
                {
                    item.ReportingKey = null;
                }

                UniqueReportingGroupCountText = string.Empty;

                if (_lastSample != null)
                {
                    _lastSample.ReportingGroupColumnName = null;
                }

                return;
            }

            try
            {
                if (UseGroupBy)
                {
                    foreach (var item in SampleItems)
                    {
                        item.ReportingKey = item.GroupKey;
                    }
                }
                else
                {
                    if (SelectedSavedQueryResult is not null && !string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
                    {
                        var columnName = ReportingGroupColumnName;
                        var queryId = SelectedSavedQueryResult.Id;
                        var dbPath = AppSettings.Instance.OpenCompanyFilePath;

                        // Loads the whole stored query result in the background just to look up
                        // one column per sampled row.
                        var sourceData = await Task.Run(() => new SavedQueryResultService().LoadQueryResult(dbPath, queryId));
                        ApplyReportingGroupFromSourceData(sourceData, columnName);
                    }
                }

                // Blank keys are ignored and keys are compared without regard to case, so "Sales"
                // and "SALES" count as one group.
                var uniqueKeys = SampleItems
                    .Where(i => !string.IsNullOrWhiteSpace(i.ReportingKey))
                    .Select(i => i.ReportingKey!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                UniqueReportingGroupCountText = uniqueKeys > 0 ? $"{uniqueKeys:N0} db" : string.Empty;

                if (_lastSample != null)
                {
                    // The header records the column only after the keys were assigned
                    // successfully, so a save stores the grouping shown on screen.
                    _lastSample.ReportingGroupColumnName = ReportingGroupColumnName;
                }
            }
            catch
            {
                // On failure only the count text is cleared.
                UniqueReportingGroupCountText = string.Empty;
            }
        }

        /// <summary>
        /// RowIndex points into the rows of the source table; a missing column, a missing index or
        /// an out-of-range index gives a null key, and so does DBNull.
        /// </summary>
        private void ApplyReportingGroupFromSourceData(System.Data.DataTable sourceData, string columnName)
        {
            var hasColumn = sourceData.Columns.Contains(columnName);
            foreach (var item in SampleItems)
            {
                if (!hasColumn || !item.RowIndex.HasValue || item.RowIndex.Value < 0 || item.RowIndex.Value >= sourceData.Rows.Count)
                {
                    item.ReportingKey = null;
                    continue;
                }

                var value = sourceData.Rows[item.RowIndex.Value][columnName];
                item.ReportingKey = value == DBNull.Value ? null : value?.ToString();
            }
        }

        /// <summary>
        /// Null means keep the current check states; otherwise blank names are dropped and the rest
        /// matched without regard to case. The set remains pending until column names exist,
        /// because RefreshExportFieldOptions keeps it while the column list is empty.
        /// </summary>
        public void SetSelectedExportFieldNames(IEnumerable<string>? fieldNames)
        {
            _pendingSelectedExportFieldNames = fieldNames is null
                ? null
                : new HashSet<string>(fieldNames.Where(f => !string.IsNullOrWhiteSpace(f)), StringComparer.OrdinalIgnoreCase);

            RefreshExportFieldOptions();
        }

        /// <summary>
        /// Rebuilds the export options from the raw columns, keeping either the pending selection
        /// or the current check states. Example: columns Date, Amount, Partner with value column
        /// "amount" and "partner" selected give Date unchecked and Partner checked.
        /// </summary>
        private void RefreshExportFieldOptions()
        {
            // Without columns the options are emptied but any pending selection is kept for the
            // later load.
            if (_allAvailableExportColumns.Count == 0)
            {
                AvailableExportFields = new();
                UpdateSelectedExportFieldsText();
                OnPropertyChanged(nameof(CanSelectExportFields));
                return;
            }

            var selectedFields = _pendingSelectedExportFieldNames is null
                ? new HashSet<string>(
                    AvailableExportFields
                        .Where(f => f.IsSelected)
                        .Select(f => f.ColumnName),
                    StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(_pendingSelectedExportFieldNames, StringComparer.OrdinalIgnoreCase);

            // Összeg oszlopot mindig kizárjuk – ezt mindig automatikusan exportáljuk
            var exportableColumns = _allAvailableExportColumns
                .Where(c => !string.Equals(c, ValueColumnName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // New option objects are created each time, so check states carry over only through
            // selectedFields.
            AvailableExportFields = new ObservableCollection<MusExportFieldOption>(
                exportableColumns
                    .Select(column => new MusExportFieldOption
                    {
                        ColumnName = column,
                        DisplayName = column,
                        IsSelected = selectedFields.Contains(column)
                    }));

            // The pending set is used only once; later refreshes keep whatever the user has
            // checked since.
            _pendingSelectedExportFieldNames = null;

            UpdateSelectedExportFieldsText();
            OnPropertyChanged(nameof(CanSelectExportFields));
        }

        /// <summary>
        /// Offers the same filtered columns as the export list and clears the chosen identifier if
        /// it is no longer among them, which runs OnIdentifierColumnNameChanged.
        /// </summary>
        private void RefreshIdentifierColumnOptions()
        {
            if (_allAvailableExportColumns.Count == 0)
            {
                AvailableIdentifierColumns = new();
                OnPropertyChanged(nameof(CanSelectIdentifierColumn));
                return;
            }

            var availableColumns = _allAvailableExportColumns
                .Where(c => !string.Equals(c, ValueColumnName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            AvailableIdentifierColumns = new ObservableCollection<string>(availableColumns);

            if (!string.IsNullOrWhiteSpace(IdentifierColumnName)
                && !availableColumns.Contains(IdentifierColumnName, StringComparer.OrdinalIgnoreCase))
            {
                IdentifierColumnName = string.Empty;
            }

            OnPropertyChanged(nameof(CanSelectIdentifierColumn));
        }

        /// <summary>
        /// Fills each sample item's identifier value from the chosen column of the source table; it
        /// does nothing without results, and clears the values when GROUP BY is on or no column is
        /// chosen.
        /// </summary>
        private async Task RefreshIdentifierValuesAsync()
        {
            if (!HasResults || SampleItems.Count == 0)
            {
                return;
            }

            if (UseGroupBy || string.IsNullOrWhiteSpace(IdentifierColumnName))
            {
                foreach (var item in SampleItems)
                {
                    item.IdentifierValue = null;
                }

                return;
            }

            // Without a source or database path the current values are kept unchanged.
            if (SelectedSavedQueryResult is null || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                return;
            }

            try
            {
                var dbPath = AppSettings.Instance.OpenCompanyFilePath;
                var queryId = SelectedSavedQueryResult.Id;
                var columnName = IdentifierColumnName;

                var sourceData = await Task.Run(() => new SavedQueryResultService().LoadQueryResult(dbPath, queryId));
                ApplyIdentifierValuesFromSourceData(sourceData, columnName);
            }
            catch
            {
                foreach (var item in SampleItems)
                {
                    item.IdentifierValue = null;
                }
            }
        }

        /// <summary>
        /// Same row lookup as the reporting keys: a missing column or an invalid row index gives
        /// null, and DBNull becomes null.
        /// </summary>
        private void ApplyIdentifierValuesFromSourceData(System.Data.DataTable sourceData, string columnName)
        {
            var hasColumn = sourceData.Columns.Contains(columnName);
            foreach (var item in SampleItems)
            {
                if (!hasColumn || !item.RowIndex.HasValue || item.RowIndex.Value < 0 || item.RowIndex.Value >= sourceData.Rows.Count)
                {
                    item.IdentifierValue = null;
                    continue;
                }

                var value = sourceData.Rows[item.RowIndex.Value][columnName];
                item.IdentifierValue = value == DBNull.Value ? null : value?.ToString();
            }
        }

        /// <summary>
        /// Válassza ki a legjellemzőbb összeg oszlopot forrás típus alapján.
        /// </summary>
        private static string DefaultValueColumn(DataSourceType dataSource) => dataSource switch
        {
            DataSourceType.AuditXML => "osszeg",
            DataSourceType.NAVHeader => "invoice_gross_amount_huf",
            DataSourceType.NAVFull => "invoice_gross_amount_huf",
            _ => string.Empty
        };

        /// <summary>
        /// Default grouping column per source type, also used as the initial reporting column.
        /// </summary>
        private static string DefaultGroupByColumn(DataSourceType dataSource) => dataSource switch
        {
            DataSourceType.AuditXML => "bizszam",
            DataSourceType.NAVHeader => "invoice_number",
            DataSourceType.NAVFull => "invoice_number",
            _ => string.Empty
        };

        /// <summary>
        /// Felépíti az AI elemzéshez küldött felhasználói promptot a minta paramétereiből
        /// és – ha rendelkezésre áll – az UEL számítás eredményéből.
        /// </summary>
        private string BuildAiAnalysisUserPrompt()
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("Értékeld az alábbi MUS mintavételezési eredményeket ISA 530 szerint, könyvvizsgálati munkadokumentum számára!");
            sb.AppendLine();
            sb.AppendLine("=== MINTAVÉTELI PARAMÉTEREK ===");
            sb.AppendLine($"Teljes lényegesség (Overall materiality): {_lastSample!.OverallMateriality:N0}");
            sb.AppendLine($"Tűréshatár aránya a teljes lényegességből – %: {_lastSample.TolerableMisstatementPercentage:N0}");
            sb.AppendLine($"Megbízhatósági szint: {_lastSample.ConfidenceLevelPct:N0}% (konfidencia faktor: {_lastSample.ConfidenceFactor:N3})");
            sb.AppendLine($"Tűréshatár (TM): {_lastSample.TolerableMisstatement:N0} Ft");
            sb.AppendLine($"Várható hiba (EM): {_lastSample.ExpectedMisstatement:N0} Ft");
            // Anything other than ExcludeNegative is described as absolute value.
            sb.AppendLine($"Negatív értékek kezelése: {(_lastSample.NegativeValueHandling == NegativeValueHandling.ExcludeNegative ? "Kizárás" : "Abszolút érték")}");
            sb.AppendLine();

            sb.AppendLine("=== POPULÁCIÓ ===");
            sb.AppendLine($"Populáció összege: {_lastSample.PopulationTotal:N0} Ft");
            sb.AppendLine($"Elemek száma: {_lastSample.PopulationCount:N0} db");
            sb.AppendLine($"Mintavételi intervallum (I): {_lastSample.SamplingInterval:N0} Ft");
            sb.AppendLine($"Véletlen kezdőpont (R): {_lastSample.RandomStart:N0} Ft");
            sb.AppendLine();

            var itemCount = SampleItems.Count;
            var auditedCount = SampleItems.Count(i => i.AuditedAmount.HasValue);
            var certaintyCount = SampleItems.Count(i => i.IsCertaintyItem);
            // Share of examined items, for example 12 of 40 gives 30 %; an empty sample gives 0.
            var auditedPct = itemCount > 0 ? (double)auditedCount / itemCount * 100.0 : 0;

            sb.AppendLine("=== MINTA ÖSSZETÉTELE ===");
            sb.AppendLine($"Kiválasztott tételek: {itemCount} db");
            sb.AppendLine($"  ebből biztos tétel (certainty item, érték ≥ I): {certaintyCount} db");
            sb.AppendLine($"  ebből minta tétel (szisztematikusan kiválasztott): {itemCount - certaintyCount} db");
            sb.AppendLine($"Vizsgált tételek száma: {auditedCount} / {itemCount} db ({auditedPct:N0}%)");
            sb.AppendLine();

            // HasUelResult is true whenever a header and items exist, even before any audited
            // amounts, in which case the fault list reports no differences.
            if (HasUelResult)
            {
                sb.AppendLine("=== UEL – HIBABECSLÉS (ISA 530) ===");
                sb.AppendLine($"Alap pontosság (BP = I × CF): {BasicPrecisionText}");
                sb.AppendLine($"Legvalószínűbb hiba (MLE, inkrementális faktor nélkül): {MostLikelyErrorText}");
                sb.AppendLine($"Mintavételi kockázat ráhagyása (ASR = UEL − MLE): {AllowanceForSamplingRiskText}");
                sb.AppendLine($"Vetített hiba összesen (PE, inkrementális faktorokkal): {ProjectedErrorText}");
                sb.AppendLine($"Felső hibahatár (UEL = BP + PE): {UelText}");
                sb.AppendLine($"Tűréshatár (TM): {_lastSample.TolerableMisstatement:N0} Ft");
                sb.AppendLine($"Döntés: {(UelIsAcceptable ? "ELFOGADHATÓ" : "ELUTASÍTANDÓ")} (UEL {(UelIsAcceptable ? "≤" : ">")} TM)");
                sb.AppendLine($"Konfidencia intervallum ({_lastSample.ConfidenceLevelPct:N0}%): [0 Ft – {UelText}]");
                sb.AppendLine();

                if (UelTaintDetails.Count > 0)
                {
                    sb.AppendLine($"=== HIBÁS TÉTELEK ({UelTaintDetails.Count} db, csökkenő taint sorrendben) ===");
                    var idx = 1;
                    foreach (var taint in UelTaintDetails)
                    {
                        sb.AppendLine($"  {idx}. {taint.TypeDisplay} tétel | Azonosító: {taint.GroupKey} | Taint: {taint.TaintPctDisplay} | Vetített hiba: {taint.ProjectedErrorDisplay} Ft");
                        idx++;
                    }
                }
                else
                {
                    sb.AppendLine("=== HIBÁS TÉTELEK ===");
                    sb.AppendLine("Egyetlen vizsgált tételnél sem találtak eltérést (taint = 0% minden tételnél).");
                }
            }
            else
            {
                sb.AppendLine("=== UEL – HIBABECSLÉS ===");
                sb.AppendLine("A vizsgált összegek még nem lettek kitöltve, UEL számítás nem áll rendelkezésre.");
            }

            return sb.ToString();
        }

        [RelayCommand(CanExecute = nameof(CanGenerateAiAnalysis))]
        public async Task GenerateAiAnalysisAsync()
        {
            if (_lastSample == null) return;

            IsGeneratingAi = true;
            try
            {
                // The API service is resolved from the application's service provider at call
                // time.
                var api = App.Current.Services.GetRequiredService<RenbeToApiService>();
                var userPrompt = BuildAiAnalysisUserPrompt();
                // A single user message is sent together with the fixed system prompt; the third
                // argument is passed as null.
                var messages = new[] { RenbeToChatMessage.User(userPrompt) };
                var response = await api.ChatAsync(messages, AiSystemPrompt, null);

                // Either an unsuccessful response or a missing message text counts as failure; the
                // warning shows the response message, then the error type, then a generic text.
                if (response?.Success != true || response.Data?.OpenAi?.Message == null)
                {
                    var error = response?.Message ?? response?.Error?.Type ?? "Ismeretlen API hiba.";
                    Dialog.Warning($"Az AI generálás nem sikerült:\n\n{error}", "AI hiba");
                    return;
                }

                // The model name from the usage data is kept for the metadata line, with "AI" as
                // fallback, and the local time becomes the generation time.
                _lastAiModel = response.Data.Usage?.Model ?? "AI";
                _lastAiGeneratedAt = DateTime.Now;
                AiAnalysisText = response.Data.OpenAi.Message;
                AiAnalysisMetaText = $"{_lastAiModel}  •  {_lastAiGeneratedAt:yyyy.MM.dd HH:mm}";
            }
            catch (InvalidOperationException ex) when (AppSettings.Instance.IsOfflineMode || !AppSettings.Instance.HasValidAccess)
            {
                // The exception filter sends an InvalidOperationException to this access warning
                // only when offline mode is on or access is not valid; every other failure takes
                // the generic handler below.
                Dialog.Warning($"Az AI elemzéshez érvényes RenbeTo eszközaktiválás szükséges.\n\n{ex.Message}",
                    "RenbeTo hozzáférés hiányzik");
            }
            catch (Exception ex)
            {
                Dialog.Error($"Hiba az AI generálás során:\n\n{ex.Message}", "Hiba");
            }
            finally
            {
                // Re-enables both AI commands through the NotifyCanExecuteChangedFor attributes on
                // IsGeneratingAi.
                IsGeneratingAi = false;
            }
        }

        /// <summary>
        /// Generation needs a UEL result and no generation already running.
        /// </summary>
        private bool CanGenerateAiAnalysis() => HasUelResult && !IsGeneratingAi;

        [RelayCommand(CanExecute = nameof(CanSaveAiAnalysis))]
        public async Task SaveAiAnalysisAsync()
        {
            // The analysis is stored against a sample id, so a new run has to be saved first.
            if (!_loadedSampleId.HasValue)
            {
                Dialog.Info("Az AI elemzés mentéséhez először mentse el a mintát (💾 Mentés gomb).", "Minta nincs mentve");
                return;
            }

            try
            {
                var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
                var text = AiAnalysisText;
                // Text that was typed without a generation gets the model "manuális" and the
                // current time.
                var model = string.IsNullOrEmpty(_lastAiModel) ? "manuális" : _lastAiModel;
                var genAt = _lastAiGeneratedAt ?? DateTime.Now;
                var sampleId = _loadedSampleId.Value;

                // Only the AI fields of the saved sample are written; its items and header are
                // left as they are.
                await Task.Run(() => _service.UpdateAiAnalysis(dbPath, sampleId, text, model, genAt));

                // Update meta text if manually edited without prior generation
                if (!_lastAiGeneratedAt.HasValue)
                {
                    _lastAiGeneratedAt = genAt;
                    _lastAiModel = model;
                    AiAnalysisMetaText = $"{model}  •  {genAt:yyyy.MM.dd HH:mm}";
                }

                StatusText = "✅ AI elemzés mentve.";
                Dialog.Info("Az AI elemzés sikeresen mentve!", "Mentve");
            }
            catch (Exception ex)
            {
                Dialog.Error($"Hiba az AI elemzés mentésekor:\n\n{ex.Message}", "Hiba");
            }
        }

        /// <summary>
        /// Saving needs non-blank text and no generation in progress.
        /// </summary>
        private bool CanSaveAiAnalysis() => HasAiAnalysis && !IsGeneratingAi;
    }
}
