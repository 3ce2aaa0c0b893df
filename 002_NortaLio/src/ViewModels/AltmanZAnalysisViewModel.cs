/*
 * Computes two Altman Z scores, Z' and Z'', for the currently opened company and exposes them,
 * with their inputs and weighted factors, as bindable properties for a view. The load and refresh
 * commands trim the company's tax number to eight digits and query the injected API service. The
 * company JSON and financial-series JSON in the response are deserialized into fields that later
 * recalculations read. Choosing a year, either during load or by the user, runs
 * RecalculateForSelectedYear, which looks up balance and income figures, forms ratios, scores them
 * and fills the display texts and row collections. Missing data and failures go through
 * ResetCalculatedState so stale scores are not left on screen, and the AI command proceeds only
 * once HasValidCalculation is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using EvraTia.Shared.Library.Services;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.ViewModels
{
    public partial class AltmanZAnalysisViewModel : AiAnalysisViewModelBase
    {
        /// <summary>
        /// System instructions for the AI run, in Hungarian. They tell the model to use only the
        /// supplied figures, answer in short markdown, treat Z'' as the primary score, compare it
        /// with Z', give no legal or investment advice, and end with the limits of the
        /// interpretation.
        /// </summary>
        protected override string AiSystemPrompt =>
            """
Te egy tapasztalt pénzügyi elemző és könyvvizsgálati asszisztens vagy.
A feladatod Altman Z' és Altman Z'' mutatók szakmai, magyar nyelvű értelmezése.

KÖTELEZŐ SZABÁLYOK:
1. Kizárólag az átadott adatokat használd, ne találj ki semmilyen további számot vagy tényt.
2. Rövid, jól tagolt, üzleti stílusú elemzést írj markdown formátumban.
3. Térj ki külön a Z'' mutatóra mint elsődlegesen releváns mutatóra nem tőzsdei / szolgáltató jellegű cégnél.
4. Hasonlítsd össze röviden a Z' és Z'' eredményt, és emeld ki a legfontosabb hajtó tényezőket.
5. Ne adj jogi vagy befektetési tanácsot.
6. A végén röviden jelezd az értelmezés korlátait is.
""";

        /// <summary>
        /// Matches JSON property names regardless of case when both the company list and the
        /// financial tables are deserialized.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Placeholder shown in place of AI text. ResetAiAnalysis restores it whenever the
        /// underlying numbers change or are cleared.
        /// </summary>
        private const string DefaultAiText = "Az AI szöveges értékeléshez kattintson a \"🤖 AI értékelés\" gombra.";

        /// <summary>
        /// Financial series from the last successful load. GetScaledMetricValue reads it for every
        /// recalculation, and it is nulled on any failed or empty load.
        /// </summary>
        private List<FinancialDataTable>? _financialsData;
        private CegjelzoResponse? _companyData;
        /// <summary>
        /// Set while LoadFromApiAsync assigns SelectedYear, so the change handler does not
        /// recalculate; the load then recalculates exactly once itself.
        /// </summary>
        private bool _suppressYearChanged;

        [ObservableProperty]
        private ObservableCollection<int> _availableYears = new();

        [ObservableProperty]
        private int _selectedYear;

        [ObservableProperty]
        private string _taxNumber = string.Empty;

        [ObservableProperty]
        private string _companyName = "–";

        [ObservableProperty]
        private string _mainActivity = "–";

        [ObservableProperty]
        private string _companyStatusText = "–";

        /// <summary>
        /// CanReload is derived from IsLoading, so the generated setter also raises its change
        /// notification.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanReload))]
        private bool _isLoading;

        /// <summary>
        /// CanGenerateAi depends on this flag, so a change here must re-notify it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGenerateAi))]
        private bool _hasValidCalculation;

        [ObservableProperty]
        private string _statusText = string.Empty;

        [ObservableProperty]
        private string _cacheInfoText = "–";

        [ObservableProperty]
        private string _selectedPeriodText = "–";

        [ObservableProperty]
        private string _recommendedModelText = string.Empty;

        [ObservableProperty]
        private string _summaryConclusion = "–";

        [ObservableProperty]
        private string _zPrimeScoreText = "–";

        [ObservableProperty]
        private string _zPrimeRiskText = "–";

        [ObservableProperty]
        private string _zDoublePrimeScoreText = "–";

        [ObservableProperty]
        private string _zDoublePrimeRiskText = "–";

        [ObservableProperty]
        private ObservableCollection<AltmanInputRow> _inputRows = new();

        [ObservableProperty]
        private ObservableCollection<AltmanFactorRow> _zPrimeRows = new();

        [ObservableProperty]
        private ObservableCollection<AltmanFactorRow> _zDoublePrimeRows = new();

        public AltmanZAnalysisViewModel()
        {
            AiAnalysisText = DefaultAiText;
            RecommendedModelText = "Elsődlegesen ajánlott modell: Altman Z'' (nem tőzsdei / szolgáltató profil)";
            StatusText = "A nyitott cég Cégjelző adataiból számolható Altman Z mutatók.";
        }

        /// <summary>
        /// Both flags are computed rather than stored, so they only stay current through the
        /// NotifyPropertyChangedFor attributes and the override below.
        /// </summary>
        public bool CanReload => !IsLoading;
        public bool CanGenerateAi => HasValidCalculation && !IsGeneratingAi;

        /// <summary>
        /// IsGeneratingAi belongs to the base class, which the attribute on HasValidCalculation
        /// cannot reach. This hook re-raises CanGenerateAi whenever that flag flips.
        /// </summary>
        protected override void OnIsGeneratingAiChangedCore(bool value)
        {
            OnPropertyChanged(nameof(CanGenerateAi));
        }

        [RelayCommand]
        private async Task LoadDataAsync()
        {
            await LoadFromApiAsync(forceRefresh: false);
        }

        [RelayCommand]
        private async Task ForceRefreshAsync()
        {
            await LoadFromApiAsync(forceRefresh: true);
        }

        [RelayCommand]
        private async Task GenerateAiAnalysisAsync()
        {
            // Guards the command against running on placeholder values; an info dialog is shown
            // instead.
            if (!HasValidCalculation)
            {
                Dialog.Info(
                    "Nincs elegendő kiszámolt adat az AI értékeléshez.",
                    "Nincs adat");
                return;
            }

            await RunAiAnalysisAsync();
        }

        /// <summary>
        /// Reads the open company's tax number, calls the API with or without forcing a refresh,
        /// and stores the deserialized results. It then picks a year and recalculates. Every
        /// failure path clears the previous years and scores, and IsLoading is always reset in
        /// finally.
        /// </summary>
        private async Task LoadFromApiAsync(bool forceRefresh)
        {
            if (NortaLio.Models.AppSettings.Instance.OpenCompanyInfo == null)
            {
                Dialog.Warning(
                    "Nincs megnyitott cég! Kérem először nyisson meg egy céget.",
                    "Figyelmeztetés");
                return;
            }

            var taxNumber = NortaLio.Models.AppSettings.Instance.OpenCompanyInfo.Adoszam ?? string.Empty;
            // Keeps only digits, so separators are dropped. For example, "12345678-2-42" becomes
            // "12345678242".
            var digitsOnly = new string(taxNumber.Where(char.IsDigit).ToArray());

            // Fewer than eight digits, including a null or empty tax number, stops the load before
            // any service call.
            if (digitsOnly.Length < 8)
            {
                Dialog.Warning(
                    "A nyitott céghez nincs érvényes adószám megadva.",
                    "Hiányzó adószám");
                return;
            }

            // Only the first eight digits are sent. In the example above, "12345678242" becomes
            // "12345678".
            digitsOnly = digitsOnly[..8];

            IsLoading = true;
            StatusText = forceRefresh
                ? "Friss Altman Z adatok lekérése a RenbeTo szolgáltatásból..."
                : "Altman Z adatok betöltése a RenbeTo szolgáltatásból...";

            try
            {
                var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
                var response = await apiService.CegjelzoSearchAsync(
                    adoszam: digitsOnly,
                    useCache: null,
                    cacheTtlHours: null,
                    cacheTtlMinutes: null,
                    forceRefresh: forceRefresh);

                // An unsuccessful response or one without data wipes the years and calculated
                // state. The server message is used when present, otherwise a generic one.
                if (response?.Success != true || response.Data == null)
                {
                    var message = response?.Message ?? "A Cégjelző lekérdezés nem adott vissza értelmezhető adatot.";
                    _financialsData = null;
                    AvailableYears = new ObservableCollection<int>();
                    ResetCalculatedState();
                    StatusText = message;
                    Dialog.Warning(message, "Cégjelző hiba");
                    return;
                }

                // Stores the tax number as entered, not the eight-digit query form.
                TaxNumber = taxNumber;

                // The company element is re-parsed from its raw JSON text as a list, and only its
                // first entry is used; an empty list leaves _companyData null.
                var companyList = JsonSerializer.Deserialize<List<CegjelzoResponse>>(response.Data.CompanyData.GetRawText(), JsonOptions);
                _companyData = companyList?.FirstOrDefault();

                // Cleared first so that a response without financial data does not leave the
                // previous company's series behind.
                _financialsData = null;
                if (response.Data.FinancialsData.HasValue)
                {
                    var financialsJson = response.Data.FinancialsData.Value.GetRawText();
                    _financialsData = JsonSerializer.Deserialize<List<FinancialDataTable>>(financialsJson, JsonOptions);
                }

                // Falls back from the first long name in the response, to the open company's
                // stored name, to a dash.
                CompanyName = _companyData?.LongName?.FirstOrDefault()?.Name
                    ?? NortaLio.Models.AppSettings.Instance.OpenCompanyInfo.Cegnev
                    ?? "–";

                MainActivity = _companyData?.MainActivities?.FirstOrDefault(x => x.IsMainActivity)?.NaceName ?? "–";
                CompanyStatusText = _companyData?.Status ?? "–";
                // The cache-hit flag is passed separately; a missing Hit counts as a fresh query.
                CacheInfoText = BuildCacheInfo(response.Data.Cache, response.Data.Cache?.Hit ?? false);

                // Collects every year that parses as an integer across all financial tables,
                // de-duplicated and sorted newest first. Entries whose year does not parse are
                // skipped.
                var years = _financialsData?
                    .SelectMany(x => x.Data ?? new List<FinancialDataPoint>())
                    .Select(x => int.TryParse(x.Year, out var year) ? year : (int?)null)
                    .Where(x => x.HasValue)
                    .Select(x => x!.Value)
                    .Distinct()
                    .OrderByDescending(x => x)
                    .ToList()
                    ?? new List<int>();

                // No usable year means there is nothing to score. Years already shown in
                // AvailableYears are left in place here.
                if (years.Count == 0)
                {
                    ResetCalculatedState();
                    StatusText = "A lekérdezés nem tartalmaz pénzügyi idősorokat, ezért az Altman Z mutató nem számolható.";
                    return;
                }

                AvailableYears = new ObservableCollection<int>(years);
                _suppressYearChanged = true;
                // Keeps the user's previous year if the new data still has it, otherwise takes the
                // newest year. The explicit recalculation below is needed because the handler is
                // suppressed, and the setter would not fire at all if the year were unchanged.
                SelectedYear = years.Contains(SelectedYear) ? SelectedYear : years[0];
                _suppressYearChanged = false;

                RecalculateForSelectedYear();
                StatusText = "Az Altman Z mutatók sikeresen kiszámítva a kiválasztott évre.";
            }
            catch (Exception ex)
            {
                _financialsData = null;
                AvailableYears = new ObservableCollection<int>();
                ResetCalculatedState();
                StatusText = ex.Message;
                Dialog.Error(
                    $"Hiba történt az Altman Z adatok betöltése közben:\n\n{ex.Message}",
                    "Hiba");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Generated hook for user year changes. Zero, the initial value before any load, and
        /// negative years are ignored.
        /// </summary>
        partial void OnSelectedYearChanged(int value)
        {
            if (_suppressYearChanged || value <= 0)
            {
                return;
            }

            RecalculateForSelectedYear();
        }

        /// <summary>
        /// Scores the selected year. It starts by clearing AI text, because that text would
        /// describe different numbers. Each input is looked up already scaled by its multiplier.
        /// Missing data produces an explanatory summary instead of scores.
        /// </summary>
        private void RecalculateForSelectedYear()
        {
            ResetAiAnalysis();

            var currentAssets = GetScaledMetricValue(SelectedYear, "Forgóeszközök");
            var currentLiabilities = GetScaledMetricValue(SelectedYear, "Rövid lejáratú kötelezettségek");
            var retainedEarnings = GetScaledMetricValue(SelectedYear, "Eredménytartalék");
            var ebit = GetScaledMetricValue(SelectedYear, "Üzemi/üzleti eredmény");
            var totalAssets = GetScaledMetricValue(SelectedYear, "Eszközök összesen");
            var equity = GetScaledMetricValue(SelectedYear, "Saját tőke");
            var liabilities = GetScaledMetricValue(SelectedYear, "Kötelezettségek");
            var sales = GetScaledMetricValue(SelectedYear, "Árbevétel");

            // Sales is not required here, so Z'' can still be scored without it. Zero total assets
            // or zero liabilities are rejected because they are the divisors of the ratios.
            if (!currentAssets.HasValue || !currentLiabilities.HasValue || !retainedEarnings.HasValue || !ebit.HasValue
                || !totalAssets.HasValue || !equity.HasValue || !liabilities.HasValue
                || totalAssets == 0 || liabilities == 0)
            {
                ResetCalculatedState();
                SelectedPeriodText = SelectedYear > 0 ? $"{SelectedYear}. üzleti év" : "–";
                SummaryConclusion = "A kiválasztott évhez nem áll rendelkezésre minden szükséges pénzügyi input, ezért a mutató nem számolható megbízhatóan.";
                StatusText = "Hiányos pénzügyi adatok a kiválasztott évben.";
                return;
            }

            // Working capital is current assets minus current liabilities. For example, 500 minus
            // 300 gives 200, and with total assets of 1000 that makes X1 equal to 0.2.
            var workingCapital = currentAssets.Value - currentLiabilities.Value;
            var x1 = SafeDivide(workingCapital, totalAssets.Value);
            var x2 = SafeDivide(retainedEarnings.Value, totalAssets.Value);
            var x3 = SafeDivide(ebit.Value, totalAssets.Value);
            var x4 = SafeDivide(equity.Value, liabilities.Value);
            // Sales only feeds X5, and a missing value leaves Z' unscored. A sales figure of zero
            // gives X5 = 0 rather than null.
            var x5 = sales.HasValue ? SafeDivide(sales.Value, totalAssets.Value) : (decimal?)null;

            if (!x1.HasValue || !x2.HasValue || !x3.HasValue || !x4.HasValue)
            {
                ResetCalculatedState();
                SelectedPeriodText = $"{SelectedYear}. üzleti év";
                SummaryConclusion = "A mutatóhoz szükséges arányszámok egy része nem képezhető a kiválasztott évben.";
                return;
            }

            // Weighted sum of four ratios. Example: X1=0.2, X2=0.1, X3=0.05, X4=0.5 give 1.312 +
            // 0.326 + 0.336 + 0.525 = 2.499, which GetZDoublePrimeRisk places in the middle band.
            var zDoublePrime =
                (6.56m * x1.Value) +
                (3.26m * x2.Value) +
                (6.72m * x3.Value) +
                (1.05m * x4.Value);

            // Five-ratio score that is only formed when X5 exists; otherwise it stays null and is
            // shown as N/A.
            decimal? zPrime = x5.HasValue
                ? (0.717m * x1.Value) +
                  (0.847m * x2.Value) +
                  (3.107m * x3.Value) +
                  (0.420m * x4.Value) +
                  (0.998m * x5.Value)
                : null;

            // Rebuilt as a new collection each time, so the view rebinds instead of receiving
            // per-item changes. Sales shows a dash when missing.
            InputRows = new ObservableCollection<AltmanInputRow>
            {
                new() { Metric = "Forgóeszközök", Value = FormatCurrency(currentAssets), Notes = "Current assets" },
                new() { Metric = "Rövid lejáratú kötelezettségek", Value = FormatCurrency(currentLiabilities), Notes = "Current liabilities" },
                new() { Metric = "Nettó forgótőke", Value = FormatCurrency(workingCapital), Notes = "Forgóeszközök - rövid lejáratú kötelezettségek" },
                new() { Metric = "Eredménytartalék", Value = FormatCurrency(retainedEarnings), Notes = "Retained earnings" },
                new() { Metric = "Üzemi / üzleti eredmény (EBIT)", Value = FormatCurrency(ebit), Notes = "Earnings before interest and tax" },
                new() { Metric = "Eszközök összesen", Value = FormatCurrency(totalAssets), Notes = "Total assets" },
                new() { Metric = "Saját tőke", Value = FormatCurrency(equity), Notes = "Book value of equity" },
                new() { Metric = "Kötelezettségek", Value = FormatCurrency(liabilities), Notes = "Total liabilities" },
                new() { Metric = "Árbevétel", Value = FormatCurrency(sales), Notes = "Sales / net revenue" }
            };

            var zDoublePrimeRows = new List<AltmanFactorRow>
            {
                CreateFactorRow("X1", "(Forgóeszközök - Rövid lej. köt.) / Eszközök összesen", x1.Value, 6.56m),
                CreateFactorRow("X2", "Eredménytartalék / Eszközök összesen", x2.Value, 3.26m),
                CreateFactorRow("X3", "EBIT / Eszközök összesen", x3.Value, 6.72m),
                CreateFactorRow("X4", "Saját tőke / Kötelezettségek", x4.Value, 1.05m)
            };
            // The weights in these rows repeat the constants in the formula above, so a change to
            // a weight must be made in both places.
            ZDoublePrimeRows = new ObservableCollection<AltmanFactorRow>(zDoublePrimeRows);

            var zPrimeRows = new List<AltmanFactorRow>
            {
                CreateFactorRow("X1", "(Forgóeszközök - Rövid lej. köt.) / Eszközök összesen", x1.Value, 0.717m),
                CreateFactorRow("X2", "Eredménytartalék / Eszközök összesen", x2.Value, 0.847m),
                CreateFactorRow("X3", "EBIT / Eszközök összesen", x3.Value, 3.107m),
                CreateFactorRow("X4", "Saját tőke / Kötelezettségek", x4.Value, 0.420m),
                CreateFactorRow("X5", "Árbevétel / Eszközök összesen", x5.GetValueOrDefault(), 0.998m)
            };
            ZPrimeRows = new ObservableCollection<AltmanFactorRow>(zPrimeRows);

            SelectedPeriodText = $"{SelectedYear}. üzleti év";
            // Scores are formatted to two decimals using the current culture.
            ZDoublePrimeScoreText = zDoublePrime.ToString("N2");
            ZDoublePrimeRiskText = GetZDoublePrimeRisk(zDoublePrime);
            ZPrimeScoreText = zPrime?.ToString("N2") ?? "N/A";
            ZPrimeRiskText = zPrime.HasValue ? GetZPrimeRisk(zPrime.Value) : "Nincs elegendő árbevétel adat";
            SummaryConclusion = BuildSummary(zDoublePrime, zPrime);
            RecommendedModelText = "Elsődlegesen ajánlott modell: Altman Z'' (nem tőzsdei / szolgáltató profil)";
            HasValidCalculation = true;
        }

        /// <summary>
        /// Builds the AI user prompt only from the already formatted display properties. The prompt
        /// therefore mirrors exactly what the view shows, including dash and N/A placeholders.
        /// </summary>
        protected override string BuildAiUserPrompt()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Készíts rövid szakmai értékelést az alábbi Altman Z mutató számítás alapján.");
            sb.AppendLine();
            sb.AppendLine("=== CÉGADATOK ===");
            sb.AppendLine($"Cégnév: {CompanyName}");
            sb.AppendLine($"Adószám: {TaxNumber}");
            sb.AppendLine($"Státusz: {CompanyStatusText}");
            sb.AppendLine($"Főtevékenység: {MainActivity}");
            sb.AppendLine($"Vizsgált év: {SelectedPeriodText}");
            sb.AppendLine();
            sb.AppendLine("=== ÖSSZEFOGLALÓ EREDMÉNYEK ===");
            sb.AppendLine($"Altman Z' = {ZPrimeScoreText} ({ZPrimeRiskText})");
            sb.AppendLine($"Altman Z'' = {ZDoublePrimeScoreText} ({ZDoublePrimeRiskText})");
            sb.AppendLine($"Ajánlott modell: {RecommendedModelText}");
            sb.AppendLine($"Rövid összegzés: {SummaryConclusion}");
            sb.AppendLine();
            sb.AppendLine("=== BEMENETI ADATOK ===");
            foreach (var row in InputRows)
            {
                sb.AppendLine($"- {row.Metric}: {row.Value} ({row.Notes})");
            }

            sb.AppendLine();
            sb.AppendLine("=== Z'' RÉSZTÉNYEZŐK ===");
            foreach (var row in ZDoublePrimeRows)
            {
                sb.AppendLine($"- {row.Factor}: arány={row.Ratio}, súly={row.Weight}, hozzájárulás={row.Contribution}, képlet={row.Formula}");
            }

            sb.AppendLine();
            sb.AppendLine("=== Z' RÉSZTÉNYEZŐK ===");
            foreach (var row in ZPrimeRows)
            {
                sb.AppendLine($"- {row.Factor}: arány={row.Ratio}, súly={row.Weight}, hozzájárulás={row.Contribution}, képlet={row.Formula}");
            }

            sb.AppendLine();
            sb.AppendLine("Kérlek külön emeld ki, hogy a Z'' miért relevánsabb ennél a cégtípusnál.");

            return sb.ToString();
        }

        /// <summary>
        /// Returns every score, text and row collection to its placeholder and disables AI
        /// generation. It does not touch AvailableYears or SelectedPeriodText.
        /// </summary>
        private void ResetCalculatedState()
        {
            HasValidCalculation = false;
            ZPrimeScoreText = "–";
            ZPrimeRiskText = "–";
            ZDoublePrimeScoreText = "–";
            ZDoublePrimeRiskText = "–";
            SummaryConclusion = "–";
            InputRows = new ObservableCollection<AltmanInputRow>();
            ZPrimeRows = new ObservableCollection<AltmanFactorRow>();
            ZDoublePrimeRows = new ObservableCollection<AltmanFactorRow>();
            ResetAiAnalysis();
        }

        /// <summary>
        /// Clears any previous AI result so it cannot outlive the numbers it was generated from.
        /// </summary>
        private void ResetAiAnalysis()
        {
            AiAnalysisText = DefaultAiText;
            AiAnalysisMetaText = string.Empty;
            HasAiAnalysis = false;
        }

        /// <summary>
        /// Returns the first non-null value for the year among the given table names, tried in
        /// order, multiplied by that point's multiplier. Table and year matching ignore case, and
        /// only the first table with a given name is checked. Example: a value of 1500 with
        /// multiplier 1000 gives 1,500,000.
        /// </summary>
        private decimal? GetScaledMetricValue(int year, params string[] names)
        {
            if (_financialsData == null)
            {
                return null;
            }

            var yearText = year.ToString(CultureInfo.InvariantCulture);
            foreach (var name in names)
            {
                var table = _financialsData.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                var point = table?.Data?.FirstOrDefault(x => string.Equals(x.Year, yearText, StringComparison.OrdinalIgnoreCase));
                if (point?.Value == null)
                {
                    continue;
                }

                // A zero multiplier is treated as 1, so an unset multiplier does not zero out the
                // figure.
                var multiplier = point.Multiplier == 0 ? 1 : point.Multiplier;
                return point.Value.Value * multiplier;
            }

            return null;
        }

        /// <summary>
        /// Returns strings formatted for display: ratio and contribution to four decimals, weight
        /// to three. Example: ratio 0.2 with weight 6.56 has a contribution of 1.3120.
        /// </summary>
        private static AltmanFactorRow CreateFactorRow(string factor, string formula, decimal ratio, decimal weight)
        {
            var contribution = ratio * weight;

            return new AltmanFactorRow
            {
                Factor = factor,
                Formula = formula,
                Ratio = ratio.ToString("N4"),
                Weight = weight.ToString("N3"),
                Contribution = contribution.ToString("N4")
            };
        }

        /// <summary>
        /// Returns null instead of throwing on a zero denominator, so callers can treat the ratio
        /// as unavailable.
        /// </summary>
        private static decimal? SafeDivide(decimal numerator, decimal denominator)
        {
            if (denominator == 0)
            {
                return null;
            }

            return numerator / denominator;
        }

        /// <summary>
        /// Whole forint amounts with group separators from the current culture; null becomes a
        /// dash.
        /// </summary>
        private static string FormatCurrency(decimal? value)
        {
            if (!value.HasValue)
            {
                return "–";
            }

            return $"{value.Value:N0} Ft";
        }

        /// <summary>
        /// Z' bands: below 1.23 is the danger zone, 1.23 up to and including 2.90 is the grey zone,
        /// and above that is safe. For example, 2.90 is grey and 2.91 is safe.
        /// </summary>
        private static string GetZPrimeRisk(decimal value)
        {
            if (value < 1.23m) return "Veszélyzóna";
            if (value <= 2.90m) return "Szürke zóna";
            return "Biztonságos zóna";
        }

        /// <summary>
        /// Z'' bands: below 1.10 is danger, 1.10 up to and including 2.60 is grey, and above that
        /// is safe. The 2.499 example above therefore falls in the grey zone.
        /// </summary>
        private static string GetZDoublePrimeRisk(decimal value)
        {
            if (value < 1.10m) return "Veszélyzóna";
            if (value <= 2.60m) return "Szürke zóna";
            return "Biztonságos zóna";
        }

        /// <summary>
        /// The band names are lowercased so they read naturally mid-sentence. The wording always
        /// calls Z' consistent with Z'', even when the two bands differ.
        /// </summary>
        private static string BuildSummary(decimal zDoublePrime, decimal? zPrime)
        {
            var primaryRisk = GetZDoublePrimeRisk(zDoublePrime).ToLowerInvariant();
            if (!zPrime.HasValue)
            {
                return $"A Z'' mutató alapján a cég a {primaryRisk} kategóriába tartozik; a Z' mutatóhoz nincs elegendő árbevétel adat.";
            }

            var secondaryRisk = GetZPrimeRisk(zPrime.Value).ToLowerInvariant();
            return $"A Z'' mutató a fő referencia ennél a cégtípusnál, és {primaryRisk} helyzetet jelez. A Z' mutató ezzel összhangban {secondaryRisk} eredményt ad.";
        }

        /// <summary>
        /// Describes whether the data came from cache and how long until the cached data expires. A
        /// missing or unparsable expiry yields only the mode text.
        /// </summary>
        private static string BuildCacheInfo(CegjelzoCacheInfo? cacheInfo, bool fromCache)
        {
            if (cacheInfo == null)
            {
                return "Cache információ nem érkezett a válaszban.";
            }

            var mode = fromCache ? "📦 Gyorsítótárból" : "🌐 Friss API lekérdezés";
            if (!string.IsNullOrWhiteSpace(cacheInfo.ExpiresAt) && DateTimeOffset.TryParse(cacheInfo.ExpiresAt, out var expiresAt))
            {
                // More than one hour remaining is shown in hours, for example 3.4 hours shows 3.
                // Otherwise any positive remainder is shown in minutes, for example 0.5 hours
                // shows 30. Zero or negative remaining time is reported as expired.
                var remaining = expiresAt - DateTimeOffset.UtcNow;
                if (remaining.TotalHours > 1)
                    return $"{mode} • Lejárat: {remaining.TotalHours:N0} óra múlva";
                if (remaining.TotalMinutes > 0)
                    return $"{mode} • Lejárat: {remaining.TotalMinutes:N0} perc múlva";

                return $"{mode} • ⚠\uFE0F Cache lejárt";
            }

            return mode;
        }
    }
}
