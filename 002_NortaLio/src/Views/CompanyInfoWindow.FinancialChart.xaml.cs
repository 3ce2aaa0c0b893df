/*
 * Builds a revenue and after-tax profit column chart from the window's financial rows, fills the
 * cache status banner and handles the manual refresh button. LoadFinancialChart reads
 * _financialsData, picks two rows by exact name (ignoring case) and hides the chart panel whenever
 * the data is insufficient. UpdateCacheInfo reads _lastCacheInfo and _fromCache to set the
 * banner's text and colours. The refresh handler asks for confirmation, then awaits
 * LoadCompanyDataAsync(true) before showing a success message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using EvraTia.Shared.Library.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;

namespace NortaLio.Views
{
    /// <summary>
    /// Interaction logic for CompanyInfoWindow.xaml
    /// </summary>
    public partial class CompanyInfoWindow : Window, IContextHelpProvider
    {
        /// <summary>
        /// Generate and display Financial Balance chart using LiveCharts2.
        /// Shows revenue and after-tax profit over the available years.
        /// </summary>
        private void LoadFinancialChart()
        {
            // A null or empty list hides the whole panel, so no empty chart is ever left visible.
            if (_financialsData == null || !_financialsData.Any())
            {
                FinancialChartPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Extract revenue and profit rows by name
            var revenueRow = _financialsData.FirstOrDefault(f => f.Name?.Equals("Árbevétel", StringComparison.OrdinalIgnoreCase) == true);
            // Both rows must be present; if either name is missing the chart is not drawn at all.
            var profitRow = _financialsData.FirstOrDefault(f => f.Name?.Equals("Adózott eredmény", StringComparison.OrdinalIgnoreCase) == true);

            if (revenueRow == null || profitRow == null)
            {
                FinancialChartPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Collect years in ascending order from the revenue row
            var years = (revenueRow.Data ?? new List<FinancialDataPoint>())
                .Select(d => d.Year)
                .Where(y => !string.IsNullOrWhiteSpace(y))
                .OrderBy(y => y)
                .ToList();

            // A revenue row whose points all lack a year leaves nothing to plot, so the panel is
            // hidden.
            if (!years.Any())
            {
                FinancialChartPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Prepare values for each year, convert to millions
            var revenueValues = new List<double>();
            foreach (var year in years)
            {
                // Values are looked up per year so that both series stay index-aligned with the
                // labels. If a year occurs twice, the first matching point is used for both
                // entries.
                var point = (revenueRow.Data ?? new List<FinancialDataPoint>()).FirstOrDefault(d => d.Year == year);
                if (point != null && point.Value.HasValue)
                {
                    // Computed in decimal, then cast to double for the chart. For example, Value
                    // 5000 with Multiplier 1000 gives 5,000,000 / 1,000,000 = 5 MFt.
                    double rawValueMfts = (double)(point.Value.Value * point.Multiplier / 1_000_000m);
                    revenueValues.Add(rawValueMfts);
                }
                else
                {
                    // A missing point or null value becomes a zero-height column, which keeps the
                    // list the same length as years.
                    revenueValues.Add(0);
                }
            }

            var profitValues = new List<double>();
            foreach (var year in years)
            {
                // Same lookup as for revenue, but keyed on the revenue years, so a profit value
                // for a year with no revenue entry never appears.
                var point = (profitRow.Data ?? new List<FinancialDataPoint>()).FirstOrDefault(d => d.Year == year);
                if (point != null && point.Value.HasValue)
                {
                    double rawValueMfts = (double)(point.Value.Value * point.Multiplier / 1_000_000m);
                    profitValues.Add(rawValueMfts);
                }
                else
                {
                    profitValues.Add(0);
                }
            }

            // Configure LiveCharts2 CartesianChart
            FinancialChart.Series = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Name = "Nettó árbevétel (MFt)",
                    Values = revenueValues,
                    Fill = new SolidColorPaint(SKColor.Parse("#2563EB")),
                    Stroke = null,
                    MaxBarWidth = 60
                },
                new ColumnSeries<double>
                {
                    Name = "Adózott eredmény (MFt)",
                    Values = profitValues,
                    Fill = new SolidColorPaint(SKColor.Parse("#10B981")),
                    Stroke = null,
                    MaxBarWidth = 60
                }
            };

            // Configure chart appearance
            FinancialChart.TooltipPosition = TooltipPosition.Hidden;

            // Labels are positional, so label i sits under revenueValues[i] and profitValues[i].
            FinancialChart.XAxes = new Axis[]
            {
                new Axis
                {
                    Labels = years.Where(y => y != null).Select(y => (string)y!).ToArray(),
                    LabelsRotation = 0,
                    TextSize = 13,
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#374151")),
                    Padding = new LiveChartsCore.Drawing.Padding(10)
                }
            };

            FinancialChart.YAxes = new Axis[]
            {
                new Axis
                {
                    // The labeler rounds ticks to whole numbers in the current culture's grouping,
                    // so 1234.5 shows as 1,235 in an English culture.
                    Name = "MFt",
                    NameTextSize = 12,
                    TextSize = 11,
                    MinStep = 1, // avoid decimals in axis steps
                    Labeler = value => value.ToString("N0"),
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E7EB")),
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#6B7280")),
                    NamePaint = new SolidColorPaint(SKColor.Parse("#374151"))
                }
            };

            // The panel is shown only after the series and both axes are assigned. Each early
            // return collapses it instead.
            FinancialChartPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Update cache information banner
        /// </summary>
        private void UpdateCacheInfo()
        {
            // Without cache metadata the banner is hidden and neither the text nor the colours are
            // updated.
            if (_lastCacheInfo == null)
            {
                CacheInfoBanner.Visibility = Visibility.Collapsed;
                return;
            }

            CacheInfoBanner.Visibility = Visibility.Visible;

            // Source indicator
            string sourceIcon = _fromCache ? "📦 Gyorsítótárból" : "🌐 Friss API lekérdezés";

            // Calculate time until expiration
            string expirationText = "";
            // An empty or unparseable ExpiresAt leaves only the source text, with no expiry part.
            // A string without an offset is parsed as local time.
            if (!string.IsNullOrWhiteSpace(_lastCacheInfo.ExpiresAt) &&
                DateTimeOffset.TryParse(_lastCacheInfo.ExpiresAt, out DateTimeOffset expiryDate))
            {
                // DateTimeOffset subtraction compares absolute instants, so the parsed offset does
                // not skew the result against UtcNow.
                var timeUntilExpiry = expiryDate - DateTimeOffset.UtcNow;

                // Times above one hour are shown in hours: 2.4 hours prints as 2. Exactly one hour
                // fails this test and falls through to minutes, printing 60. Thirty minutes (0.5
                // hours) prints as 30 perc.
                if (timeUntilExpiry.TotalHours > 1)
                {
                    expirationText = $" • Lejárat: {timeUntilExpiry.TotalHours:N0} óra múlva";
                }
                else if (timeUntilExpiry.TotalMinutes > 0)
                {
                    expirationText = $" • Lejárat: {timeUntilExpiry.TotalMinutes:N0} perc múlva";
                }
                else
                {
                    // Zero or negative remaining time is reported as expired.
                    expirationText = " • ⚠️ Cache lejárt";
                }
            }

            txtCacheInfo.Text = sourceIcon + expirationText;

            // Color coding: green for cache hit, blue for fresh API call
            if (_fromCache)
            {
                CacheInfoBanner.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244)); // Light green
                CacheInfoBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172)); // Green border
            }
            else
            {
                CacheInfoBanner.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)); // Light blue
                CacheInfoBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253)); // Blue border
            }
        }

        /// <summary>
        /// Refresh button click - force fresh data from API
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Biztosan frissíteni szeretné az adatokat?\n\n" +
                "Ez egy API hívást fog indítani a Cégjelző szolgáltatáshoz, és frissíti a cache-t.",
                "Frissítés megerősítése",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Choosing No leaves the data and the cache untouched.
            if (result == MessageBoxResult.Yes)
            {
                // Passing true requests fresh data. The success box appears only after this await
                // returns without throwing.
                await LoadCompanyDataAsync(true);

                MessageBox.Show(
                    "Az adatok sikeresen frissítve!",
                    "Frissítés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
