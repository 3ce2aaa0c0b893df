/*
 * Drives a partner-concentration (Pareto) analysis screen. LoadDataSourcesAsync offers three fixed
 * sources, selects the AuditXML one, and chains into LoadAuditJournalsAsync, which then calls
 * LoadDataAsync. Property-change handlers restart the load when the user changes the source,
 * journal or TopN, unless _suppressAutoLoad is set during programmatic selection. LoadDataAsync
 * runs the DuckDB query on a worker thread, ranks partners, computes share and cumulative
 * percentages, fills the summary texts, keeps the top N rows and rebuilds the chart. A version
 * counter lets only the latest load write results, and the AI prompt is built from whatever those
 * results currently hold.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace NortaLio.ViewModels;

public partial class PartnerConcentrationViewModel : AiAnalysisViewModelBase
{

    // ── Data sources ──────────────────────────────────────────────────────

    /// <summary>
    /// When true, suppresses auto-loading on property changes (used during initial setup).
    /// </summary>
    private bool _suppressAutoLoad = true;

    /// <summary>
    /// Incremented on every load so only the most recent load applies its results.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// The three entries are filled by LoadDataSourcesAsync; the two NAV entries share a
    /// DataSourceType and differ only in ValueColumnName.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BenfordDataSource> _dataSources = [];
    [ObservableProperty] private BenfordDataSource? _selectedDataSource;
    /// <summary>
    /// Limits only the rows shown in the grid and chart; the summary figures are always computed
    /// over every partner the query returns.
    /// </summary>
    [ObservableProperty] private int _topN = 20;
    [ObservableProperty] private bool _isAuditXmlSelected;
    [ObservableProperty] private ObservableCollection<AuditJournalItem> _auditJournals = [];
    [ObservableProperty] private AuditJournalItem? _selectedAuditJournal;
    /// <summary>
    /// Holds just the top N rows after ranking; it is replaced with a new collection on each
    /// applied load rather than edited in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PartnerConcentrationRow> _rows = [];
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _queryStatistics = string.Empty;
    /// <summary>
    /// The dash placeholders stay until the first load succeeds.
    /// </summary>
    [ObservableProperty] private string _totalPartnersText = "–";
    [ObservableProperty] private string _pareto80CountText = "–";
    [ObservableProperty] private string _top5PctText = "–";
    [ObservableProperty] private string _analysisConclusion = string.Empty;

    // ── LiveCharts ────────────────────────────────────────────────────────
    [ObservableProperty] private ISeries[] _series = [];
    /// <summary>
    /// YAxes2 is later pointed at the same array as YAxes.
    /// </summary>
    [ObservableProperty] private Axis[] _xAxes = [];
    [ObservableProperty] private Axis[] _yAxes = [];
    [ObservableProperty] private Axis[] _yAxes2 = [];

    // ── Property change handlers ──────────────────────────────────────────

    partial void OnSelectedDataSourceChanged(BenfordDataSource? value)
    {
        // The flag is updated before the suppression check so the journal picker follows the
        // selection even during setup.
        IsAuditXmlSelected = value?.DataSourceType == DataSourceType.AuditXML;
        if (_suppressAutoLoad || value is null) return;

        // The journal loader ends by calling LoadDataAsync itself, so no direct load is started
        // here.
        if (IsAuditXmlSelected)
        {
            _ = LoadAuditJournalsAsync();
            return;
        }

        // Clearing a non-null journal fires OnSelectedAuditJournalChanged, which starts a load of
        // its own; the version counter lets only the later of the two loads apply its results.
        AuditJournals = [];
        SelectedAuditJournal = null;
        _ = LoadDataAsync();
    }

    /// <summary>
    /// A new TopN reruns the whole query, not just the slicing of rows already loaded.
    /// </summary>
    partial void OnTopNChanged(int value)
    {
        if (!_suppressAutoLoad)
            _ = LoadDataAsync();
    }

    partial void OnSelectedAuditJournalChanged(AuditJournalItem? value)
    {
        if (!_suppressAutoLoad)
            _ = LoadDataAsync();
    }

    // ── Load sources ──────────────────────────────────────────────────────

    [RelayCommand]
    private async Task LoadDataSourcesAsync()
    {
        // Without an open company nothing is offered and no load starts.
        if (!CompanyGuard.RequireOpen()) return;
        var ds = new ObservableCollection<BenfordDataSource>
        {
            new()
            {
                // SavedQueryId stays null for all three built-in sources.
                SavedQueryId     = null,
                DisplayName      = "📊 AuditXML tételek – partnerek szerint",
                ValueColumnName  = "osszeg",
                DataSourceType   = DataSourceType.AuditXML
            },
            new()
            {
                SavedQueryId     = null,
                DisplayName      = "🧾 NAV számla fejléc – szállítók (bejövő)",
                ValueColumnName  = "invoice_gross_amount_huf",
                DataSourceType   = DataSourceType.NAVHeader
            },
            new()
            {
                SavedQueryId     = null,
                DisplayName      = "🧾 NAV számla fejléc – vevők (kimenő)",
                ValueColumnName  = "invoice_gross_amount_huf_customer",
                DataSourceType   = DataSourceType.NAVHeader
            }
        };

        DataSources = ds;
        // Suppression makes the selection below only set IsAuditXmlSelected; the single load then
        // runs explicitly through LoadAuditJournalsAsync.
        _suppressAutoLoad = true;
        SelectedDataSource = ds[0];
        IsAuditXmlSelected = true;
        _suppressAutoLoad = false;
        await LoadAuditJournalsAsync();
    }

    /// <summary>Loads the (kod, nev) pairs from auditxml_naplok.</summary>
    private async Task LoadAuditJournalsAsync()
    {
        var dbPath = AppSettings.Instance.OpenCompanyFilePath!;
        List<AuditJournalItem> journals;

        try
        {
            journals = await Task.Run(() =>
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
                using var cmd  = conn.CreateCommand();
                cmd.CommandText = "SELECT kod, nev FROM auditxml_naplok ORDER BY kod";

                // The first entry, with a null Kod, means "all journals"; LoadPartners adds no
                // journal filter when Kod has no value.
                var list = new List<AuditJournalItem>
                {
                    new() { Kod = null, Nev = "– Összes napló –" }
                };

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new AuditJournalItem
                    {
                        Kod = reader.IsDBNull(0) ? null : reader.GetInt32(0),
                        Nev = reader.IsDBNull(1) ? string.Empty : reader.GetString(1)
                    });
                }

                return list;
            });
        }
        catch
        {
            // On any failure only the "all journals" entry remains, so journals[0] below always
            // exists.
            journals = [new AuditJournalItem { Kod = null, Nev = "– Összes napló –" }];
        }

        AuditJournals = new ObservableCollection<AuditJournalItem>(journals);
        // The selection is made under suppression so the change handler starts no second load
        // alongside the explicit one below.
        _suppressAutoLoad = true;
        SelectedAuditJournal = journals[0];
        _suppressAutoLoad = false;
        await LoadDataAsync();
    }

    // ── Load data ─────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (!CompanyGuard.RequireOpen() || SelectedDataSource is null) return;

        // Any earlier AI text described the previous result, so it is cleared before the new data
        // arrives.
        AiAnalysisText = string.Empty;
        AiAnalysisMetaText = string.Empty;
        HasAiAnalysis = false;

        // Each call claims a new version; a call that finishes after a newer one has started sees
        // a mismatch and discards its rows.
        var version = ++_loadVersion;
        IsLoading = true;
        var sw = Stopwatch.StartNew();

        try
        {
            var dbPath = CompanyGuard.DatabasePath!;

            // The selections are read on the calling thread and passed in, so the worker uses the
            // values current at the start.
            var dataSource    = SelectedDataSource;
            var journalFilter = SelectedAuditJournal;
            var rows = await Task.Run(() => LoadPartners(dbPath, dataSource, journalFilter));

            sw.Stop();

            // A stale load leaves the UI alone and, through the check in finally, leaves IsLoading
            // to the newer load.
            if (version != _loadVersion)
                return;

            // ── Calculate Pareto ──────────────────────────────────────────
            decimal totalAmount = rows.Sum(r => r.TotalAmount);
            // The running sum uses unrounded shares, and only the stored CumulativePct is rounded.
            // Example: totals 600, 300 and 100 give a total of 1000, shares 60, 30 and 10, and
            // cumulative 60, 90 and 100.
            double cumulative   = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                // Ranks and cumulative values depend on the query's descending ORDER BY on
                // turnover.
                rows[i].Rank       = i + 1;
                // HAVING ossz_forgalom > 0 keeps every returned amount positive, so the total is
                // zero only when the list is empty, and then the loop does not run.
                rows[i].SharePct   = totalAmount > 0 ? (double)(rows[i].TotalAmount / totalAmount * 100) : 0;
                cumulative        += rows[i].SharePct;
                rows[i].CumulativePct = Math.Round(cumulative, 2);
            }

            // Summary
            int  partnerCount = rows.Count;
            // Counted over the full list after the loop has set Rank, SharePct and CumulativePct,
            // before the TopN cut.
            int  pareto80Count = rows.Count(r => r.IsPareto80);
            // With fewer than five partners, only those present are summed.
            double top5Pct = rows.Take(5).Sum(r => r.SharePct);

            TotalPartnersText   = $"{partnerCount:N0}";
            Pareto80CountText   = $"{pareto80Count} partner";
            Top5PctText         = $"{top5Pct:N1}%";

            // An empty result gives 0 and the "not enough data" text. A count of 1–3 is rated
            // extreme, 4–10 high, and anything above 10 moderate.
            if (pareto80Count == 0)
                AnalysisConclusion = "Nincs elegendő adat az elemzéshez.";
            else if (pareto80Count <= 3)
                AnalysisConclusion = $"⚠️ Rendkívül magas koncentráció: {pareto80Count} partner adja a forgalom 80%-át! Komoly függőségi kockázat.";
            else if (pareto80Count <= 10)
                AnalysisConclusion = $"⚠️ Magas koncentráció: {pareto80Count} partner adja a forgalom 80%-át.";
            else
                AnalysisConclusion = $"✅ Mérsékelt koncentráció: {pareto80Count} partner adja a forgalom 80%-át.";

            // Take top N rows
            var topRows = rows.Take(TopN).ToList();
            // A TopN of zero or less yields no rows, and BuildChart then clears the series.
            Rows = new ObservableCollection<PartnerConcentrationRow>(topRows);

            BuildChart(topRows);

            // The suffix appears only when a specific journal, not "all journals", was chosen for
            // this load.
            var journalSuffix = journalFilter?.Kod is { } ? $"  |  Napló: {journalFilter.DisplayName}" : string.Empty;
            QueryStatistics = $"Lekérdezés: {sw.ElapsedMilliseconds} ms  |  {partnerCount:N0} partner  |  {totalAmount:N0} Ft forgalom" + journalSuffix;
        }
        catch (Exception ex)
        {
            // On error the earlier rows, summaries and chart stay on screen unchanged.
            Dialog.Error($"Hiba az elemzés során:\n{ex.Message}", "Hiba");
        }
        finally
        {
            // Only the newest load may clear the busy flag; otherwise an older load finishing late
            // would hide the indicator while a newer one still runs.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    // ── Data loading ──────────────────────────────────────────────────────

    private static List<PartnerConcentrationRow> LoadPartners(string dbPath, BenfordDataSource dataSource, AuditJournalItem? auditJournal = null)
    {
        using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(dbPath);
        using var cmd  = conn.CreateCommand();

        // AuditXML rows are grouped by partner name and tax number. ABS adds credit and debit
        // amounts alike to turnover, and COUNT(DISTINCT bizid) counts documents, not lines.
        // Partners with an empty code or name are left out.
        if (dataSource.DataSourceType == DataSourceType.AuditXML)
        {
            // The journal code is bound as a positional DuckDB parameter that matches the single ?
            // in journalWhere.
            var hasJournalFilter = auditJournal?.Kod.HasValue == true;
            var journalWhere     = hasJournalFilter ? "AND naplo_kod = ?" : string.Empty;

            cmd.CommandText = $"""
                SELECT
                    partner_nev,
                    COALESCE(partner_adoszam, '') AS adoszam,
                    COUNT(DISTINCT bizid)          AS tranzakciok,
                    SUM(ABS(osszeg))               AS ossz_forgalom
                FROM v_auditxml_teljes
                WHERE partner_kod IS NOT NULL AND TRIM(partner_kod) <> ''
                  AND partner_nev IS NOT NULL AND TRIM(partner_nev) <> ''
                  {journalWhere}
                GROUP BY partner_nev, adoszam
                HAVING ossz_forgalom > 0
                ORDER BY ossz_forgalom DESC
                """;

            if (hasJournalFilter)
                cmd.Parameters.Add(new DuckDBParameter(auditJournal!.Kod!.Value));
        }
        else
        {
            // NAV invoice – separate supplier / customer
            var isCustomer       = dataSource.ValueColumnName == "invoice_gross_amount_huf_customer";
            // Customer or supplier is decided only by an exact match on ValueColumnName. The
            // interpolated column names and direction come from these fixed literals, never from
            // user input.
            var nameCol          = isCustomer ? "customer_name"    : "supplier_name";
            var taxCol           = isCustomer ? "customer_tax_number" : "supplier_tax_number";
            var invoiceDirection = isCustomer ? "OUTBOUND" : "INBOUND";

            // Blank or null names are pooled under one placeholder partner per tax number, and
            // COUNT(*) counts invoices.
            cmd.CommandText = $"""
                SELECT
                    COALESCE(NULLIF(TRIM({nameCol}), ''), '(Ismeretlen partner)') AS partner_nev,
                    COALESCE({taxCol}, '')                                          AS adoszam,
                    COUNT(*)                                                        AS tranzakciok,
                    SUM(ABS(invoice_gross_amount_huf))                             AS ossz_forgalom
                FROM nav_invoice
                WHERE invoice_direction = '{invoiceDirection}'
                GROUP BY partner_nev, adoszam
                HAVING ossz_forgalom > 0
                ORDER BY ossz_forgalom DESC
                """;
        }

        var result = new List<PartnerConcentrationRow>();
        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            // Reader ordinals follow the SELECT order of both queries: name, tax number, count,
            // turnover.
            result.Add(new PartnerConcentrationRow
            {
                PartnerName      = reader.IsDBNull(0) ? "(Ismeretlen)" : reader.GetString(0),
                TaxNumber        = reader.IsDBNull(1) ? string.Empty    : reader.GetString(1),
                TransactionCount = reader.IsDBNull(2) ? 0               : reader.GetInt32(2),
                TotalAmount      = reader.IsDBNull(3) ? 0m              : reader.GetDecimal(3)
            });
        }

        return result;
    }

    // ── AI analysis ───────────────────────────────────────────────────────

    protected override string AiSystemPrompt =>
        """
        Te egy tapasztalt pénzügyi elemző asszisztens vagy, aki partner-koncentráció (Pareto) elemzéseket értékel
        magyar nyelvű üzleti kockázatelemzési dokumentum számára.

        KÖTELEZŐ szabályok – ezektől nem térhetsz el:
        1. KIZÁRÓLAG az alábbiakban átadott, számszerű adatokat és partnerlistát használd az értékeléshez.
           Tilos bármilyen értéket kitalálni, feltételezni, becsülni, vagy az átadottaktól eltérő adatot közölni.
        2. Az elemzés végén NE adj javaslatokat, ajánlásokat, következő lépéseket vagy általános üzleti tanácsokat.
        3. Szakmai, tömör, bekezdésekbe tagolt szöveget írj, üzleti kockázatelemzési dokumentumba illő stílusban, magyarul.
        4. Az elemzés kötelező elemei: a Pareto 80/20-elv teljesülésének értékelése, a koncentrációs kockázat szintje,
           a top partnerek részesedésének szakmai értelmezése, és a kumulált forgalom megoszlásának magyarázata.

        FORMÁZÁSI IRÁNYELVEK:
        1. A szöveg legyen jól tagolt, használj rövid bekezdéseket.
        2. Használj világos, közérthető nyelvezetet, de maradj szakmai.
        3. Használj markdown-szerű formázást a fontosabb megállapítások kiemelésére (pl. félkövér, dőlt, felsorolás).
        4. Ne használj szimbólumokat, ikonokat vagy emojikat a szövegben.
        5. Ne ismételd meg szó szerint a bemeneti adatokat, hanem értelmezd és fogalmazd át őket a szövegben.
        6. Ne használj általános, semmitmondó kifejezéseket (pl. "magas koncentráció", "kockázatos"), hanem konkrétan értékeld a helyzetet a bemeneti adatok alapján.
        """;

    [RelayCommand]
    private async Task GenerateAiAnalysisAsync()
    {
        // Rows holds only the top N, so a TopN of zero also blocks the analysis even when partners
        // exist.
        if (Rows.Count == 0)
        {
            Dialog.Info("Nincs elemzési adat. Először futtasson le egy elemzést!", "Nincs adat");
            return;
        }

        await RunAiAnalysisAsync();
    }

    /// <summary>
    /// Built from the display properties of the last applied load. The partner table lists only the
    /// top N rows, while the summary lines cover all partners.
    /// </summary>
    protected override string BuildAiUserPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Értékeld az alábbi partner-koncentráció (Pareto) elemzés eredményeit üzleti kockázatelemzési dokumentum számára!");
        sb.AppendLine();
        sb.AppendLine($"=== ELEMZÉSI PARAMÉTEREK ===");
        sb.AppendLine($"Adatforrás: {SelectedDataSource?.DisplayName ?? "–"}");
        // A journal line is added only when a specific journal is selected.
        if (SelectedAuditJournal?.Kod.HasValue == true)
            sb.AppendLine($"Napló szűrő: {SelectedAuditJournal.DisplayName}");
        sb.AppendLine($"Megjelenített top partnerek: {TopN}");
        sb.AppendLine();
        sb.AppendLine("=== ÖSSZESÍTÉS ===");
        sb.AppendLine($"Összes partner (szűrt adatforrásban): {TotalPartnersText}");
        sb.AppendLine($"A forgalom 80%-át adó partnerek száma: {Pareto80CountText}");
        sb.AppendLine($"Top 5 partner összesített részesedése: {Top5PctText}");
        sb.AppendLine($"Következtetés: {AnalysisConclusion}");
        sb.AppendLine();
        sb.AppendLine($"=== TOP {Rows.Count} PARTNER (forgalom szerint csökkenő) ===");
        sb.AppendLine("# | Partner neve | Forgalom (Ft) | Részarány | Kumulált % | Pareto 80%");
        foreach (var row in Rows)
        {
            // The rank is right-aligned to width 3, the share has two decimals and the cumulative
            // value one.
            sb.AppendLine(
                $"{row.Rank,3}. | {row.PartnerName} | {row.TotalAmount:N0} Ft | {row.SharePct:N2}% | {row.CumulativePct:N1}% | {(row.IsPareto80 ? "igen" : "nem")}");
        }
        return sb.ToString();
    }

    // ── Chart ─────────────────────────────────────────────────────────────

    private void BuildChart(List<PartnerConcentrationRow> rows)
    {
        // Only the series are cleared; the axes keep their previous labels.
        if (rows.Count == 0)
        {
            Series = [];
            return;
        }

        // Names longer than 18 characters are cut to 15 plus an ellipsis, so a 20-character name
        // becomes 16 characters; names of 16–18 characters stay whole.
        var labels     = rows.Select(r => r.PartnerName.Length > 18 ? r.PartnerName[..15] + "…" : r.PartnerName).ToArray();
        var shareVals  = rows.Select(r => Math.Round(r.SharePct, 2)).ToArray();
        var cumulVals  = rows.Select(r => r.CumulativePct).ToArray();

        // The bars use axis index 0, the left share-percentage axis.
        var barSeries = new ColumnSeries<double>
        {
            Name             = "Forgalom %",
            Values           = shareVals,
            Fill             = new SolidColorPaint(new SKColor(99, 102, 241, 200)),
            Stroke           = null,
            MaxBarWidth      = 40,
            ScalesYAt        = 0
        };

        var cumulSeries = new LineSeries<double>
        {
            Name             = "Kumulált %",
            Values           = cumulVals,
            Stroke           = new SolidColorPaint(new SKColor(239, 68, 68), 2),
            Fill             = null,
            GeometrySize     = 5,
            GeometryStroke   = new SolidColorPaint(new SKColor(239, 68, 68), 2),
            GeometryFill     = new SolidColorPaint(SKColors.White),
            ScalesYAt        = 1   // second Y axis (0–100%)
        };

        Series = [barSeries, cumulSeries];

        // Primary X axis – partner names (rotated)
        XAxes =
        [
            new Axis
            {
                Labels           = labels,
                LabelsRotation   = -35,
                TextSize         = 10,
                LabelsPaint      = new SolidColorPaint(new SKColor(75, 85, 99))
            }
        ];

        // Primary Y axis – forgalom %
        YAxes =
        [
            new Axis
            {
                Name             = "Forgalom %",
                NamePaint        = new SolidColorPaint(new SKColor(99, 102, 241)),
                LabelsPaint      = new SolidColorPaint(new SKColor(75, 85, 99)),
                TextSize         = 10,
                Labeler          = v => $"{v:N1}%",
                MinLimit         = 0
            },
            new Axis
            {
                Name             = "Kumulált %",
                NamePaint        = new SolidColorPaint(new SKColor(239, 68, 68)),
                LabelsPaint      = new SolidColorPaint(new SKColor(75, 85, 99)),
                TextSize         = 10,
                Labeler          = v => $"{v:N0}%",
                MinLimit         = 0,
                MaxLimit         = 105,
                Position         = LiveChartsCore.Measure.AxisPosition.End
            }
        ];

        // YAxes2 refers to the same array instance as YAxes, so both hold both axes.
        YAxes2 = YAxes; // same array – LiveCharts uses ScalesYAt to pick correct axis
    }

}
