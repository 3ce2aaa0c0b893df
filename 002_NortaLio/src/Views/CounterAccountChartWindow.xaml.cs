/*
 * Draws a grouped bar chart on a WPF canvas, with one group of three bars per MonthChartData entry
 * showing its Forgalom, Tartozik and Kovetel values and the month label beneath it. The
 * constructor fills the header text blocks and a totals line, then hooks DrawChart to Loaded. The
 * canvas SizeChanged handler calls DrawChart again, and each call clears the canvas and rebuilds
 * every shape from _data. DrawChart picks a rounded axis top with ComputeNiceMax, splits it into
 * tick steps with ComputeYTicks and labels the ticks through FormatYValue. It hands each bar to
 * DrawBar, which scales its value against that same top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NortaLio.Models;

namespace NortaLio.Views;

/// <summary>
/// Számlánkénti havi forgalom – oszlopdiagram megjelenítő ablak.
/// Havonkénti csoportosított oszlopdiagram: Forgalom + Tartozik + Követel.
/// Navy csips stílus, tengelyek ki vannak rajzolva, az oszlopok értéke tooltipben látszik.
/// </summary>
public partial class CounterAccountChartWindow : Window
{
    // Csips navy paletta – 3 forgalom-adatsor színe
    private static readonly Brush BrushForgalom = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)); // kék
    private static readonly Brush BrushTartozik = new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)); // zöld
    private static readonly Brush BrushKovetel  = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)); // piros

    // Tengely és rács színei
    private static readonly Brush BrushAxis = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50));
    private static readonly Brush BrushGrid = new SolidColorBrush(Color.FromRgb(0xE5, 0xE5, 0xE5));
    private static readonly Brush BrushLabel= new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));

    // Megjelenítendő havi adatok
    private readonly List<MonthChartData> _data;

    public CounterAccountChartWindow(
        string szamla,
        string nev,
        List<MonthChartData> data,
        string periodText)
    {
        InitializeComponent();
        // Kept for DrawChart, which reads this list again on every redraw.
        _data = data;
        Title = $"📊 {szamla}";
        tbTitle.Text = string.IsNullOrWhiteSpace(nev) ? szamla : $"{szamla} – {nev}";
        tbSubtitle.Text = periodText;

        // The totals line is set only for a non-empty list; otherwise tbStats is left untouched.
        if (data.Count > 0)
        {
            decimal totalF  = data.Sum(d => d.Forgalom);
            decimal totalT  = data.Sum(d => d.Tartozik);
            decimal totalK  = data.Sum(d => d.Kovetel);
            tbStats.Text = $"Összesített forgalom: {totalF:N0}  •  Tartozik: {totalT:N0}  •  Követel: {totalK:N0}";
        }

        // Drawing waits for Loaded because the canvas has no ActualWidth or ActualHeight before
        // layout, so an earlier call would stop at the size check.
        Loaded += (_, _) => DrawChart();
    }

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();
    private void BtnClose_Click(object sender, RoutedEventArgs e)                => Close();

    // ─────────────────────────────────────────────────────────────────────────

    private void DrawChart()
    {
        // Clearing first lets repeated SizeChanged calls replace the old drawing instead of
        // stacking shapes on it; on the early returns below, the canvas is left empty.
        chartCanvas.Children.Clear();

        const double margRight  = 18;
        const double margTop    = 16;
        const double labelH     = 54;   // X-tengely feliratainak magassága
        const double labelW     = 95;   // Y-tengely feliratainak szélessége (Y rács értékei miatt szélesebb)

        double canvasW = chartCanvas.ActualWidth;
        double canvasH = chartCanvas.ActualHeight;
        // Below 80 pixels in either direction, or with no months, nothing is drawn.
        if (canvasW < 80 || canvasH < 80 || _data.Count == 0) return;

        // labelW is reserved on the left for the Y labels and labelH at the bottom for the month
        // labels, so the plot area is what remains.
        double chartW = canvasW - labelW - margRight;
        double chartH = canvasH - margTop - labelH;
        if (chartW <= 0 || chartH <= 0) return;

        double baselineY = margTop + chartH;

        // ── Y-maximum ────────────────────────────────────────────────────────
        decimal maxVal = _data.Max(d => Math.Max(d.Forgalom, Math.Max(d.Tartozik, d.Kovetel)));
        // When every value is zero or negative, 100 is used so yMax stays positive for the
        // divisions below; ComputeNiceMax then turns it into 120.
        if (maxVal <= 0) maxVal = 100;

        decimal yMax   = ComputeNiceMax(maxVal);
        var (yStep, tickCount) = ComputeYTicks(yMax);

        // ── Y-rácsvonalak + értékek ───────────────────────────────────────────
        for (int i = 0; i <= tickCount; i++)
        {
            decimal tickVal = yStep * i;
            // The small tolerance stops the loop from drawing a tick above the top of the axis.
            if (tickVal > yMax * 1.001m) break;

            // Maps a value linearly from the baseline up to margTop. For example, with chartH 300,
            // margTop 16 and tick 2000 of yMax 6000: y = 16 + 300 - 100 = 216.
            double y = margTop + chartH - (double)(tickVal / yMax) * chartH;
            bool isZero = (i == 0);

            chartCanvas.Children.Add(new Line
            {
                X1 = labelW - 4, Y1 = y, X2 = labelW + chartW, Y2 = y,
                Stroke = isZero ? BrushAxis : BrushGrid,
                StrokeThickness = isZero ? 1.5 : 1.0,
                StrokeDashArray = isZero ? null : new DoubleCollection { 4, 3 }
            });

            var label = new TextBlock
            {
                Text = FormatYValue(tickVal),
                FontSize = 10,
                Foreground = BrushLabel,
                TextAlignment = TextAlignment.Right,
            };
            // Measuring fills DesiredSize, which is needed to right-align the label 6 pixels left
            // of the axis.
            label.Measure(new Size(80, 20));
            chartCanvas.Children.Add(label);
            Canvas.SetLeft(label, labelW - label.DesiredSize.Width - 6);
            Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
        }

        // ── Y-tengelyvonal ────────────────────────────────────────────────────
        chartCanvas.Children.Add(new Line
        {
            X1 = labelW, Y1 = margTop,
            X2 = labelW, Y2 = baselineY,
            Stroke = BrushAxis, StrokeThickness = 1.5
        });

        // ── Oszlopcsoportok ───────────────────────────────────────────────────
        double groupW = chartW / _data.Count;
        // Each group has 12% padding on both sides, and at least 3 pixels. For example, chartW 600
        // with 6 months gives groupW 100, padding 12, inner width 76 and bars about 25.3 wide,
        // each drawn 1 pixel narrower to leave a gap.
        double groupPad    = Math.Max(groupW * 0.12, 3);
        double groupInner  = groupW - groupPad * 2;
        double singleBarW  = groupInner / 3.0;

        // With more than five months, the labels are rotated so that they fit under narrow groups.
        bool rotateLabels = _data.Count > 5;

        for (int i = 0; i < _data.Count; i++)
        {
            var dp   = _data[i];
            double x = labelW + i * groupW + groupPad;

            // 3 oszlop: Forgalom | Tartozik | Követel
            DrawBar(x + singleBarW * 0, baselineY, singleBarW - 1, dp.Forgalom, yMax, chartH, BrushForgalom,
                $"{dp.MonthLabel}\nForgalom: {dp.Forgalom:N0}");
            DrawBar(x + singleBarW * 1, baselineY, singleBarW - 1, dp.Tartozik, yMax, chartH, BrushTartozik,
                $"{dp.MonthLabel}\nTartozik: {dp.Tartozik:N0}");
            DrawBar(x + singleBarW * 2, baselineY, singleBarW - 1, dp.Kovetel, yMax, chartH, BrushKovetel,
                $"{dp.MonthLabel}\nKövetel: {dp.Kovetel:N0}");

            // X-feliratok
            var xLabel = new TextBlock
            {
                Text = dp.MonthLabel,
                FontSize = 9.5,
                Foreground = BrushLabel,
                TextAlignment = TextAlignment.Center
            };
            xLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double lblCx = x + groupInner / 2;

            if (rotateLabels)
            {
                // With no transform origin set, the label turns about its top-left corner, which
                // is placed at the group centre.
                xLabel.RenderTransform = new System.Windows.Media.RotateTransform(-40);
                Canvas.SetLeft(xLabel, lblCx);
                Canvas.SetTop(xLabel, baselineY + 5);
            }
            else
            {
                Canvas.SetLeft(xLabel, lblCx - xLabel.DesiredSize.Width / 2);
                Canvas.SetTop(xLabel, baselineY + 4);
            }
            chartCanvas.Children.Add(xLabel);
        }
    }

    private void DrawBar(
        double x, double bottom, double barWidth,
        decimal value, decimal yMax, double chartH,
        Brush fill, string toolTip)
    {
        // Zero and negative values produce no rectangle, so negative amounts are not shown.
        if (barWidth <= 0 || value <= 0) return;

        // The height is the value's share of yMax. For example, 1500 of yMax 6000 with chartH 300
        // gives 75 pixels, and the top is set 75 pixels above the baseline.
        double barH = (double)(value / yMax) * chartH;
        var bar = new System.Windows.Shapes.Rectangle
        {
            Width    = Math.Max(barWidth, 1),
            Height   = barH,
            Fill     = fill,
            RadiusX  = 2,
            RadiusY  = 2,
            ToolTip  = toolTip,
            Cursor   = System.Windows.Input.Cursors.Hand
        };
        chartCanvas.Children.Add(bar);
        Canvas.SetLeft(bar, x);
        Canvas.SetTop(bar,  bottom - barH);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Segéd: szép Y-maximum
    // ─────────────────────────────────────────────────────────────────────────
    private static decimal ComputeNiceMax(decimal maxVal)
    {
        if (maxVal <= 0) return 100;
        // Finds the largest power of ten not above maxVal. For example, 3400 gives a magnitude of
        // 1000 and a normalized value of 3.4.
        decimal magnitude = 1m;
        while (magnitude * 10 <= maxVal) magnitude *= 10;

        decimal normalized = maxVal / magnitude;
        decimal niceNorm;
        // Rounds the normalized value up to 1.2, 2.5, 6 or 12 times the magnitude, leaving
        // headroom above the tallest bar. For example, 3.4 becomes 6 and yMax becomes 6000, and an
        // exact 1000 becomes 1200.
        if      (normalized <= 1.0m)  niceNorm = 1.2m;
        else if (normalized <= 2.0m)  niceNorm = 2.5m;
        else if (normalized <= 5.0m)  niceNorm = 6.0m;
        else                          niceNorm = 12.0m;

        return niceNorm * magnitude;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Segéd: Y-tengely értékek (step, tickCount) – 4–8 osztás
    // Eredmény: (decimal step, int tickCount)
    // ─────────────────────────────────────────────────────────────────────────
    private static (decimal step, int tickCount) ComputeYTicks(decimal yMax)
    {
        decimal[] candidates = { 0.5m, 1m, 2m, 5m, 10m, 20m, 25m, 50m, 100m, 200m, 250m, 500m,
                                  1000m, 2000m, 5000m, 10000m, 20000m, 50000m, 100000m, 200000m,
                                  500000m, 1000000m, 2000000m, 5000000m, 10000000m };
        foreach (var c in candidates)
        {
            // Candidates that would give nine or more intervals are skipped, and the cast
            // truncates. For example, with yMax 6000, step 500 gives 12 and is skipped, while 1000
            // gives 6 and is returned.
            if (yMax / c >= 9) continue;
            int ticks = (int)(yMax / c);
            if (ticks >= 4 && ticks <= 8)
                return (c, ticks);
        }
        // Used when no candidate yields 4 to 8 intervals, for example for a yMax beyond the
        // largest step.
        return (yMax / 5, 5);
    }

    private static string FormatYValue(decimal val)
    {
        // Large values are shortened with one decimal, so 2500000 shows as "2.5 M" and 2500 as
        // "2.5 E". The separators follow the current culture.
        if (val >= 1_000_000) return $"{val / 1_000_000:N1} M";
        if (val >= 1_000)     return $"{val / 1_000:N1} E";
        return $"{val:N0}";
    }
}
