/*
 * Runs a Benford first-digit test and a mantissa arc test on one numeric column of the open
 * company's database, and turns the results into tables, summary texts and LiveCharts series for
 * the view. LoadDataSourcesAsync builds the source list from the whole AuditXML and NAV header
 * views plus saved query results, selects the first source and starts a load; later changes of
 * source or value column reload through the property handlers. LoadDataAsync reads and tallies the
 * values on a background task via LoadAnalysisData, then fills the digit rows and conclusion, and
 * BuildChart and BuildMantissaCharts replace the bound series and axes. The _suppressAutoLoad flag
 * and the _loadVersion counter keep setup from starting extra loads and stop an older load from
 * overwriting a newer one's results.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;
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

namespace NortaLio.ViewModels;

/// <summary>
/// Benford-analízis ViewModel – QueryResultWizard által létrehozott táblák elemzése
/// </summary>
public partial class BenfordAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Number of equal-width mantissa histogram bins over [0, 1); bin i covers [i/10, (i+1)/10).
    /// </summary>
    private const int MantissaHistogramBinCount = 10;
    /// <summary>
    /// Upper bound on points kept for the arc scatter plot; beyond this, AddMantissaPointSample
    /// replaces points at random so the sample stays this size.
    /// </summary>
    private const int MaxMantissaScatterPoints = 2500;

    /// <summary>
    /// Starts true so property changes made while sources and columns are being set up do not start
    /// loads; LoadDataSourcesAsync clears it only after the first source is selected.
    /// </summary>
    private bool _suppressAutoLoad = true;

    /// <summary>
    /// Incremented on every load so only the most recent load applies its results.
    /// </summary>
    private int _loadVersion;
    
    /// <summary>
    /// Elérhető adatforrások (mentett lekérdezések)
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BenfordDataSource> _dataSources = new();

    /// <summary>
    /// Kiválasztott adatforrás
    /// </summary>
    [ObservableProperty]
    private BenfordDataSource? _selectedDataSource;

    /// <summary>
    /// Elérhető elemezhető mezők a kiválasztott forrásban
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BenfordValueColumnOption> _availableValueColumns = new();

    /// <summary>
    /// Hand-written backing field instead of [ObservableProperty] so the setter can decide whether
    /// a column change should start a reload.
    /// </summary>
    private BenfordValueColumnOption? _selectedValueColumn;
    public BenfordValueColumnOption? SelectedValueColumn
    {
        get => _selectedValueColumn;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the same
            // column does not reload.
            if (!SetProperty(ref _selectedValueColumn, value))
                return;

            // A load starts only after setup has finished and when both a column and a source
            // exist; while OnSelectedDataSourceChanged repopulates the columns this is suppressed
            // so a source switch causes one load, not two.
            if (!_suppressAutoLoad && value != null && SelectedDataSource != null)
                LoadDataAsync();
        }
    }

    /// <summary>
    /// Az elemzett adatforrás címkéje
    /// </summary>
    [ObservableProperty]
    private string _analyzedColumnText = string.Empty;

    /// <summary>
    /// Benford eredmény táblázat
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BenfordRow> _rows = new();

    /// <summary>
    /// Sorok exportálásra
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MantissaHistogramRow> _mantissaHistogramExportRows = new();

    /// <summary>
    /// Betöltés folyamatban
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;
    
    /// <summary>
    /// Lekérdezési statisztika szöveg
    /// </summary>
    [ObservableProperty]
    private string _queryStatistics = string.Empty;

    /// <summary>
    /// Összes rekord szöveg
    /// </summary>
    [ObservableProperty]
    private string _totalCountText = "–";
    
    /// <summary>
    /// Gyanús eltérések szöveg
    /// </summary>
    [ObservableProperty]
    private string _suspiciousCountText = "–";

    /// <summary>
    /// Elemzési eredmény következtetés
    /// </summary>
    [ObservableProperty]
    private string _analysisConclusion = string.Empty;

    /// <summary>
    /// Grafikon adatok
    /// </summary>
    [ObservableProperty]
    private ISeries[] _series = Array.Empty<ISeries>();

    /// <summary>
    /// X tengelyek
    /// </summary>
    [ObservableProperty]
    private Axis[] _xAxes = Array.Empty<Axis>();

    /// <summary>
    /// Y tengelyek
    /// </summary>
    [ObservableProperty]
    private Axis[] _yAxes = Array.Empty<Axis>();

    /// <summary>
    /// Mantissza-szektor grafikon adatok
    /// </summary>
    [ObservableProperty]
    private ISeries[] _mantissaArcSeries = Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] _mantissaArcXAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private Axis[] _mantissaArcYAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private ISeries[] _mantissaHistogramSeries = Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] _mantissaHistogramXAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private Axis[] _mantissaHistogramYAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private string _mantissaSummaryText = string.Empty;

    /// <summary>
    /// Called by the toolkit's generated SelectedDataSource setter after the value changes; a null
    /// selection leaves the column list and results as they are.
    /// </summary>
    partial void OnSelectedDataSourceChanged(BenfordDataSource? value)
    {
        if (value == null)
            return;

        // The previous flag value is saved and restored rather than set to false, so a source
        // change made during LoadDataSourcesAsync's setup stays suppressed.
        var previousSuppress = _suppressAutoLoad;
        _suppressAutoLoad = true;
        UpdateAvailableValueColumns(value);
        _suppressAutoLoad = previousSuppress;

        // The reload happens here, once, after the column list and selected column are consistent
        // with the new source.
        if (!previousSuppress)
            LoadDataAsync();
    }
    
    /// <summary>
    /// Adatforrások betöltése
    /// </summary>
    [RelayCommand]
    private async Task LoadDataSourcesAsync()
    {
        // Nothing is loaded while CompanyGuard.RequireOpen returns false, so DatabasePath is read
        // only after that check.
        if (!CompanyGuard.RequireOpen())
            return;

        var dbPath = CompanyGuard.DatabasePath;

        // The list order is: whole AuditXML, saved AuditXML results, whole NAV header, saved NAV
        // results; index 0 is always the whole AuditXML entry, which LoadDataSourcesAsync selects
        // at the end.
        var sources = new ObservableCollection<BenfordDataSource>
        {
            // Alapértelmezett: teljes AuditXML tábla (auditxml_data)
            new()
            {
                SavedQueryId = null,
                DisplayName = "📊 Teljes AuditXML",
                ValueColumnName = "osszeg",
                DataSourceType = DataSourceType.AuditXML
            }
        };

        // Mentett AuditXML lekérdezések
        try
        {
            var service = new SavedQueryResultService();
            // The listing runs on a background task so the database read does not block the
            // caller's thread.
            var results = await Task.Run(() => service.ListSavedQueryResults(dbPath, DataSourceType.AuditXML));
            
            foreach (var sq in results)
            {
                // Saved results with no stored column fall back to the AuditXML default "osszeg".
                var vc = !string.IsNullOrEmpty(sq.ValueColumnName) ? sq.ValueColumnName : "osszeg";
                // The column name is shown in the label only when it differs from the default,
                // e.g. a result on "afaalap" ends with " [afaalap]".
                var colSuffix = vc != "osszeg" ? $" [{vc}]" : string.Empty;
                sources.Add(new BenfordDataSource
                {
                    SavedQueryId = sq.Id,
                    DisplayName = $"💾 {sq.Name} ({sq.RowCount:N0} sor){colSuffix}",
                    ValueColumnName = vc,
                    DataSourceType = DataSourceType.AuditXML
                });
            }
        }
        catch
        {
            // Adatbázis hiba esetén csak az alapértelmezett forrás marad
        }

        // Alapértelmezett: teljes NAV számla fejléc tábla (nav_invoice_head)
        sources.Add(new BenfordDataSource
        {
            SavedQueryId = null,
            DisplayName = "🧾 Teljes NAV Fejléc (bruttó HUF)",
            ValueColumnName = "invoice_gross_amount_huf",
            DataSourceType = DataSourceType.NAVHeader
        });

        // Mentett NAV számla lekérdezések
        try
        {
            var service = new SavedQueryResultService();
            // Same listing as for AuditXML, but with the NAV header type and
            // "invoice_gross_amount_huf" as the default column.
            var results = await Task.Run(() => service.ListSavedQueryResults(dbPath, DataSourceType.NAVHeader));
            
            foreach (var sq in results)
            {
                var vc = !string.IsNullOrEmpty(sq.ValueColumnName) ? sq.ValueColumnName : "invoice_gross_amount_huf";
                var colSuffix = vc != "invoice_gross_amount_huf" ? $" [{vc}]" : string.Empty;
                sources.Add(new BenfordDataSource
                {
                    SavedQueryId = sq.Id,
                    DisplayName = $"💾 {sq.Name} ({sq.RowCount:N0} sor){colSuffix}",
                    ValueColumnName = vc,
                    DataSourceType = DataSourceType.NAVHeader
                });
            }
        }
        catch
        {
            // Adatbázis hiba esetén csak az alapértelmezett forrás marad
        }
        
        // The whole collection is replaced at once so the bound list updates in one change
        // notification.
        DataSources = sources;
        // Suppression is on while selecting the first source so OnSelectedDataSourceChanged only
        // refreshes the columns; the single load is then awaited explicitly below.
        _suppressAutoLoad = true;
        SelectedDataSource = sources[0];
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }
    
    /// <summary>
    /// Adatok betöltése és elemzése
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen())
            return;

        if (SelectedDataSource == null)
            return;
            
        // Each call takes a new number; after the await only the call whose number is still
        // current may write its results.
        var version = ++_loadVersion;
        IsLoading = true;
        
        try
        {
            var sw = Stopwatch.StartNew();
            
            var dbPath = CompanyGuard.DatabasePath;
            // The source and column are copied into locals so the background task below does not
            // read bound properties that may change while it runs.
            var dataSource = SelectedDataSource;
            // A selected column wins over the source's stored column; the text shows its display
            // name, or the raw column name when nothing is selected.
            var valueColumn = SelectedValueColumn?.ColumnName ?? dataSource.ValueColumnName;
            AnalyzedColumnText = $"Elemzett mező: {SelectedValueColumn?.DisplayName ?? valueColumn} ({valueColumn})";
            
            // Querying and tallying run on the thread pool; the stopwatch therefore measures query
            // time plus the per-row computation.
            var analysisData = await Task.Run(() => LoadAnalysisData(dbPath, dataSource, valueColumn));
            
            sw.Stop();
            
            // A newer load was started while this one ran, so these results are dropped and the
            // newer load's results stand.
            if (version != _loadVersion)
                return;

            var totalCount = analysisData.TotalCount;
            TotalCountText = $"{totalCount:N0}";
            
            // Adatok előkészítése
            var rows = new ObservableCollection<BenfordRow>();
            var expectedVals = new List<double>();
            var actualVals = new List<double>();
            
            // Digits 1 to 9 are added in order, so index 0 of expectedVals and actualVals belongs
            // to digit 1, matching the chart's X labels.
            for (var digit = 1; digit <= 9; digit++)
            {
                var expectedPct = BenfordExpected(digit);
                // Digits that never occurred are missing from the dictionary and count as 0.
                var actualCount = analysisData.DigitCounts.GetValueOrDefault(digit, 0);
                // With no usable values the percentage is 0 instead of a division by zero; e.g.
                // 300 ones out of 1000 values gives 30.0.
                var actualPct = totalCount > 0 ? actualCount * 100.0 / totalCount : 0;
                    
                rows.Add(new BenfordRow
                {
                    Digit = digit,
                    ExpectedPct = expectedPct,
                    ActualCount = actualCount,
                    ActualPct = actualPct
                });

                expectedVals.Add(expectedPct);
                actualVals.Add(actualPct);
            }
            
            Rows = rows;

            // Gyanús eltérések számítása
            var suspiciousCount = rows.Count(r => r.IsSuspicious);
            // The count comes from each row's IsSuspicious flag, and zero such rows selects the
            // "conforms" conclusion.
            SuspiciousCountText = suspiciousCount.ToString();

            // Elemzés következtetése
            AnalysisConclusion = suspiciousCount == 0
                ? "✅ Az adatok megfelelnek a Benford-törvénynek"
                : $"⚠️ {suspiciousCount} számjegynél szignifikáns eltérés (>5%) tapasztalható";

            // Statisztika
            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms • Elemzett tételek: {totalCount:N0} • {DateTime.Now:HH:mm:ss}";

            // Grafikon
            BuildChart(expectedVals, actualVals);
            // Both chart builders run only for the current load, after the stale-result check
            // above.
            BuildMantissaCharts(analysisData);
        }
        catch (Exception ex)
        {
            // Any failure in the query or in building results is reported in an error dialog
            // instead of being thrown to the command.
            Dialog.Error($"Hiba az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            // Only the current load clears the busy flag, so an older load finishing late does not
            // hide the indicator of a newer load still running.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    /// <summary>
    /// Replaces the column choices with those of the source's type and picks a column in this
    /// order: the currently selected column if the new type offers it, then the source's stored
    /// column, then the first option.
    /// </summary>
    private void UpdateAvailableValueColumns(BenfordDataSource dataSource)
    {
        var columns = new ObservableCollection<BenfordValueColumnOption>(GetValueColumnOptions(dataSource.DataSourceType));
        AvailableValueColumns = columns;

        // Example: switching from an AuditXML source with "devosszeg" selected to the NAV header
        // keeps nothing, since "devosszeg" is not a NAV option, and falls back to the NAV source's
        // stored column.
        var preferredColumn = SelectedValueColumn?.ColumnName ?? dataSource.ValueColumnName;
        SelectedValueColumn = columns.FirstOrDefault(option => option.ColumnName == preferredColumn)
                              ?? columns.FirstOrDefault(option => option.ColumnName == dataSource.ValueColumnName)
                              ?? columns.FirstOrDefault();
    }

    /// <summary>
    /// Each type offers exactly three columns as (column name, display name) pairs;
    /// ResolveValueColumn accepts the same three names.
    /// </summary>
    private static IEnumerable<BenfordValueColumnOption> GetValueColumnOptions(DataSourceType dataSourceType)
    {
        if (dataSourceType == DataSourceType.NAVHeader)
        {
            return new[]
            {
                new BenfordValueColumnOption("invoice_gross_amount_huf", "Bruttó összeg (HUF)"),
                new BenfordValueColumnOption("invoice_net_amount_huf", "Nettó összeg (HUF)"),
                new BenfordValueColumnOption("invoice_vat_amount_huf", "Áfa összeg (HUF)")
            };
        }

        return new[]
        {
            new BenfordValueColumnOption("osszeg", "Összeg"),
            new BenfordValueColumnOption("devosszeg", "Devizaösszeg"),
            new BenfordValueColumnOption("afaalap", "Áfaalap")
        };
    }

    /// <summary>
    /// Runs in one pass over the query rows and returns digit counts, mantissa bins, a capped point
    /// sample and the summed unit vectors; only values that pass every filter below increase
    /// TotalCount.
    /// </summary>
    private static BenfordAnalysisComputation LoadAnalysisData(string databasePath, BenfordDataSource dataSource, string selectedValueColumn)
    {
        var data = new BenfordAnalysisComputation();
        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = BuildValueQuery(dataSource, selectedValueColumn);
        // The two whole-table queries have no "?" placeholder, so the saved-query id is bound only
        // for saved-result sources, whose query has exactly one.
        if (!dataSource.IsFullAuditXml && !dataSource.IsFullNavHeader)
            cmd.Parameters.Add(new DuckDBParameter { Value = dataSource.SavedQueryId!.Value });

        using var reader = cmd.ExecuteReader();
        // A fixed seed makes the scatter sample the same on every run over the same data.
        var random = new Random(12345);

        while (reader.Read())
        {
            if (reader.IsDBNull(0))
                continue;

            double v;
            try
            {
                // Negative amounts are analysed by their magnitude; values that cannot be
                // converted to double are skipped.
                v = Math.Abs(Convert.ToDouble(reader.GetValue(0)));
            }
            catch
            {
                continue;
            }

            // The NaN check is needed because NaN <= 0.0 is false; zeros are also dropped here
            // even though the SQL already excludes them.
            if (v <= 0.0 || double.IsNaN(v) || double.IsInfinity(v))
                continue;

            var firstDigit = GetFirstSignificantDigit(v);
            if (firstDigit is < 1 or > 9)
                continue;

            // TotalCount is incremented before sampling, so it already includes the current value
            // when passed to AddMantissaPointSample.
            data.TotalCount++;
            data.DigitCounts[firstDigit] = data.DigitCounts.GetValueOrDefault(firstDigit, 0) + 1;

            var mantissa = GetMantissa(v);
            // Example: 250 has log10 ≈ 2.398, mantissa ≈ 0.398, so bin (int)3.98 = 3; Math.Min
            // keeps a mantissa at the top edge out of a bin 10.
            var bin = Math.Min(MantissaHistogramBinCount - 1, (int)(mantissa * MantissaHistogramBinCount));
            data.MantissaBins[bin]++;

            // The mantissa is mapped to an angle on the unit circle, e.g. 0.25 gives (0, 1);
            // summing these vectors measures how concentrated the mantissas are.
            var angle = 2.0 * Math.PI * mantissa;
            var point = new ObservablePoint(Math.Cos(angle), Math.Sin(angle));
            AddMantissaPointSample(data.MantissaPoints, point, data.TotalCount, random);
            data.SumArcX += point.X!.Value;
            data.SumArcY += point.Y!.Value;
        }

        return data;
    }

    /// <summary>
    /// Builds a single-column SELECT that casts the chosen column to DOUBLE and excludes NULL and
    /// zero values, from one of four relations chosen by source kind.
    /// </summary>
    private static string BuildValueQuery(BenfordDataSource dataSource, string selectedValueColumn)
    {
        // The column name is written into the SQL text, so it first passes through
        // ResolveValueColumn, which allows only the three known names for the type.
        var valueColumn = ResolveValueColumn(dataSource.DataSourceType, selectedValueColumn);

        if (dataSource.IsFullAuditXml)
        {
            return $@"
                SELECT CAST({valueColumn} AS DOUBLE)
                FROM v_auditxml_teljes
                WHERE {valueColumn} IS NOT NULL
                  AND {valueColumn} <> 0";
        }

        if (dataSource.IsFullNavHeader)
        {
            return $@"
                SELECT CAST({valueColumn} AS DOUBLE)
                FROM v_nav_invoice_head
                WHERE {valueColumn} IS NOT NULL
                  AND {valueColumn} <> 0";
        }

        // Saved-result sources are filtered by query_result_id, bound from SavedQueryId in
        // LoadAnalysisData.
        if (dataSource.IsNavHeader)
        {
            return $@"
                SELECT CAST({valueColumn} AS DOUBLE)
                FROM saved_query_nav_header_data
                WHERE query_result_id = ?
                  AND {valueColumn} IS NOT NULL
                  AND {valueColumn} <> 0";
        }

        return $@"
            SELECT CAST({valueColumn} AS DOUBLE)
            FROM saved_query_auditxml_data
            WHERE query_result_id = ?
              AND {valueColumn} IS NOT NULL
              AND {valueColumn} <> 0";
    }

    /// <summary>
    /// Any name outside the type's three columns is replaced by that type's default, e.g.
    /// "devosszeg" on a NAV source becomes "invoice_gross_amount_huf".
    /// </summary>
    private static string ResolveValueColumn(DataSourceType dataSourceType, string selectedValueColumn)
    {
        if (dataSourceType == DataSourceType.NAVHeader)
        {
            return selectedValueColumn is "invoice_gross_amount_huf" or "invoice_net_amount_huf" or "invoice_vat_amount_huf"
                ? selectedValueColumn
                : "invoice_gross_amount_huf";
        }

        return selectedValueColumn is "osszeg" or "devosszeg" or "afaalap"
            ? selectedValueColumn
            : "osszeg";
    }

    /// <summary>
    /// Divides by the value's power of ten to bring it into [1, 10) and truncates; e.g. 0.0473 has
    /// magnitude floor(-1.325) = -2, so 0.0473 / 0.01 = 4.73 gives 4.
    /// </summary>
    private static int GetFirstSignificantDigit(double absoluteValue)
    {
        var magnitude = Math.Floor(Math.Log10(absoluteValue));
        // The small epsilon lifts a quotient that rounding left just below a whole number up to
        // it, and the clamp keeps the result in 1 to 9.
        return Math.Clamp((int)(absoluteValue / Math.Pow(10.0, magnitude) + 1e-12), 1, 9);
    }

    /// <summary>
    /// Returns the fractional part of log10, e.g. 250 gives 2.398 - 2 = 0.398; the result is
    /// limited to [0, 1) so later bin and angle maths stay in range.
    /// </summary>
    private static double GetMantissa(double absoluteValue)
    {
        var logValue = Math.Log10(absoluteValue);
        var mantissa = logValue - Math.Floor(logValue);
        if (mantissa < 0.0) return 0.0;
        // Math.BitDecrement(1.0) is the largest double below 1, so a rounded-up mantissa still
        // maps into the last histogram bin.
        if (mantissa >= 1.0) return Math.BitDecrement(1.0);
        return mantissa;
    }

    /// <summary>
    /// Reservoir sampling: the first 2500 points are kept, then the n-th point replaces a random
    /// kept point with probability 2500/n, e.g. 0.5 for the 5000th, so every point has the same
    /// chance of being in the sample.
    /// </summary>
    private static void AddMantissaPointSample(List<ObservablePoint> sample, ObservablePoint point, int totalCount, Random random)
    {
        if (sample.Count < MaxMantissaScatterPoints)
        {
            sample.Add(point);
            return;
        }

        // random.Next(totalCount) gives an index in [0, totalCount), and only indexes below the
        // cap replace an existing point.
        var index = random.Next(totalCount);
        if (index < MaxMantissaScatterPoints)
            sample[index] = point;
    }
    
    /// <summary>
    /// Builds side-by-side column series of expected and actual percentages for digits 1 to 9, with
    /// fixed axis limits.
    /// </summary>
    private void BuildChart(List<double> expectedVals, List<double> actualVals)
    {
        // Értékek - oszlopdiagram
        Series = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Name = "Benford (várható %)",
                Values = expectedVals,
                Fill = new SolidColorPaint(SKColor.Parse("#9CA3AF")),
                Stroke = null,
                MaxBarWidth = 55
            },
            new ColumnSeries<double>
            {
                Name = "Tényleges %",
                Values = actualVals,
                Fill = new SolidColorPaint(SKColor.Parse("#0D9488")),
                Stroke = null,
                MaxBarWidth = 55
            }
        };
        
        // X tengely
        XAxes = new[]
        {
            new Axis
            {
                Labels = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" },
                TextSize = 14,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        };
        
        // Y tengely
        YAxes = new[]
        {
            new Axis
            {
                Name = "%",
                NameTextSize = 12,
                TextSize = 11,
                MinStep = 5,
                MinLimit = 0,
                MaxLimit = 35,
                Labeler = v => $"{v:N1}%",
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        };
    }

    /// <summary>
    /// Derives the mantissa arc statistic R as the length of the mean unit vector, |sum| / N, which
    /// is near 0 when mantissas are spread evenly around the circle and 1 when all are equal; e.g.
    /// sums (30, 40) over 500 values give 50 / 500 = 0.1.
    /// </summary>
    private void BuildMantissaCharts(BenfordAnalysisComputation analysisData)
    {
        var resultantLength = analysisData.TotalCount > 0
            ? Math.Sqrt((analysisData.SumArcX * analysisData.SumArcX) + (analysisData.SumArcY * analysisData.SumArcY)) / analysisData.TotalCount
            : 0.0;

        // R below 0.15 counts as near-uniform, below 0.30 as moderate concentration, and anything
        // higher as strong concentration.
        var interpretation = resultantLength switch
        {
            < 0.15 => "✅ Közel egyenletes mantissza-eloszlás",
            < 0.30 => "⚠️ Mérsékelt mantissza-koncentráció",
            _ => "🚨 Erős mantissza-koncentráció"
        };

        MantissaSummaryText = analysisData.TotalCount == 0
            ? "Nincs elegendő nem nulla adat a Mantissa Arc teszthez."
            : $"{interpretation} • R = {resultantLength:N3} • Megjelenített pontok: {analysisData.MantissaPoints.Count:N0} / {analysisData.TotalCount:N0}";

        // 73 points at 5-degree steps; the last (i = 72) repeats the first angle so the drawn
        // circle is closed.
        var circlePoints = Enumerable.Range(0, 73)
            .Select(i =>
            {
                var angle = 2.0 * Math.PI * i / 72.0;
                return new ObservablePoint(Math.Cos(angle), Math.Sin(angle));
            })
            .ToArray();

        // The red line runs from the origin to the mean vector, so its length on the chart equals
        // R; with no data it collapses to the origin.
        var meanVectorPoint = new ObservablePoint(
            analysisData.TotalCount > 0 ? analysisData.SumArcX / analysisData.TotalCount : 0.0,
            analysisData.TotalCount > 0 ? analysisData.SumArcY / analysisData.TotalCount : 0.0);

        MantissaArcSeries = new ISeries[]
        {
            new LineSeries<ObservablePoint>
            {
                Name = "Egységkör",
                Values = circlePoints,
                Fill = null,
                Stroke = new SolidColorPaint(SKColor.Parse("#CBD5E1"), 2),
                GeometrySize = 0,
                LineSmoothness = 0
            },
            new ScatterSeries<ObservablePoint>
            {
                Name = "Pontfelhő",
                Values = analysisData.MantissaPoints,
                Fill = new SolidColorPaint(new SKColor(13, 148, 136, 120)),
                Stroke = null,
                GeometrySize = 8
            },
            new LineSeries<ObservablePoint>
            {
                Name = "Átlagvektor",
                Values = new[] { new ObservablePoint(0.0, 0.0), meanVectorPoint },
                Fill = null,
                Stroke = new SolidColorPaint(SKColor.Parse("#DC2626"), 3),
                GeometrySize = 0,
                LineSmoothness = 0
            }
        };

        MantissaArcXAxes = new[]
        {
            new Axis
            {
                Name = "cos(2πm)",
                NameTextSize = 12,
                TextSize = 11,
                MinLimit = -1.1,
                MaxLimit = 1.1,
                MinStep = 0.5,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        };

        MantissaArcYAxes = new[]
        {
            new Axis
            {
                Name = "sin(2πm)",
                NameTextSize = 12,
                TextSize = 11,
                MinLimit = -1.1,
                MaxLimit = 1.1,
                MinStep = 0.5,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        };

        var histogramLabels = Enumerable.Range(0, MantissaHistogramBinCount)
            .Select(i => $"{(double)i / MantissaHistogramBinCount:0.0}–{(double)(i + 1) / MantissaHistogramBinCount:0.0}")
            .ToArray();

        // Bin counts become percentages of TotalCount; the bins together hold every counted value,
        // so these sum to 100 when there is data.
        var histogramValues = analysisData.MantissaBins
            .Select(bin => analysisData.TotalCount > 0 ? (bin * 100.0) / analysisData.TotalCount : 0.0)
            .ToList();

        // Export rows reuse the same labels and percentages as the chart, so both always show
        // identical numbers.
        MantissaHistogramExportRows = new ObservableCollection<MantissaHistogramRow>(
            analysisData.MantissaBins.Select((count, index) => new MantissaHistogramRow
            {
                Range = histogramLabels[index],
                Count = count,
                Percentage = histogramValues[index]
            }));

        MantissaHistogramSeries = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Name = "Mantissza %",
                Values = histogramValues,
                Fill = new SolidColorPaint(SKColor.Parse("#6366F1")),
                Stroke = null,
                MaxBarWidth = 28
            }
        };

        MantissaHistogramXAxes = new[]
        {
            new Axis
            {
                Labels = histogramLabels,
                LabelsRotation = -35,
                TextSize = 11,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        };

        MantissaHistogramYAxes = new[]
        {
            new Axis
            {
                Name = "%",
                NameTextSize = 12,
                TextSize = 11,
                MinLimit = 0,
                Labeler = value => $"{value:N1}%",
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#374151"))
            }
        };
    }

    /// <summary>
    /// Benford's expected first-digit share, log10(1 + 1/d) as a percentage: 30.103 for digit 1,
    /// 4.576 for digit 9.
    /// </summary>
    private static double BenfordExpected(int digit) => Math.Log10(1.0 + 1.0 / digit) * 100.0;

    /// <summary>
    /// Accumulator filled by LoadAnalysisData on the background task and read afterwards by
    /// LoadDataAsync and BuildMantissaCharts.
    /// </summary>
    private sealed class BenfordAnalysisComputation
    {
        /// <summary>
        /// Maps digit 1 to 9 to its count; digits never seen have no entry.
        /// </summary>
        public Dictionary<int, int> DigitCounts { get; } = new();
        /// <summary>
        /// Counts per mantissa bin, sized by MantissaHistogramBinCount.
        /// </summary>
        public int[] MantissaBins { get; } = new int[MantissaHistogramBinCount];
        /// <summary>
        /// Scatter sample of unit-circle points, capped at MaxMantissaScatterPoints.
        /// </summary>
        public List<ObservablePoint> MantissaPoints { get; } = new();
        /// <summary>
        /// Running sums of cos and sin of every counted value's angle, not just the sampled ones.
        /// </summary>
        public double SumArcX { get; set; }
        public double SumArcY { get; set; }
        /// <summary>
        /// Number of values that passed all filters; the divisor for every percentage and for R.
        /// </summary>
        public int TotalCount { get; set; }
    }
}
