/*
 * Draws a grouped bar chart in a WPF window, where each category gets one bar per series, side by
 * side. The constructor collects the distinct categories and builds the legend once. DrawChart
 * runs when the window has loaded and again whenever the canvas is resized, and each run clears
 * the canvas and rebuilds every shape from its current size. It derives the Y range from all point
 * values with ComputeAxisRange and ComputeNiceCeiling, and the tick positions with BuildTickValues
 * and ComputeNiceStep. It then maps values to pixels and adds grid lines, the axis, bars (through
 * DrawBar) and labels.
 */
using NortaLio.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBlock = System.Windows.Controls.TextBlock;

namespace NortaLio.Views
{
    /// <summary>
    /// Balkendiagramm mit einer oder mehreren Datenserien. Je Kategorie werden die Balken
    /// aller Serien nebeneinander zu einer Gruppe zusammengefasst.
    /// </summary>
    public partial class BarChartWindow : Window
    {
        /// <summary>
        /// Series in caller order; this order fixes both the legend order and each bar's slot
        /// within its group.
        /// </summary>
        private readonly IReadOnlyList<BarChartSeries> _series;
        /// <summary>
        /// Distinct categories in order of first appearance across all series, so a category that
        /// only a later series has is appended after the earlier ones.
        /// </summary>
        private readonly IReadOnlyList<string> _categories;

        /// <summary>
        /// Static brushes shared by every instance of the window, used for the zero line and axis,
        /// the dashed grid, and the tick and category labels.
        /// </summary>
        private static readonly Brush BrushAxis = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50));
        private static readonly Brush BrushGrid = new SolidColorBrush(Color.FromRgb(0xE5, 0xE5, 0xE5));
        private static readonly Brush BrushLabel = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));

        public BarChartWindow(string title, string subtitle,
            IReadOnlyList<BarChartSeries> series, string statsText = null)
        {
            // Must run before the named controls (tbTitle, legendPanel, chartCanvas) are touched
            // below.
            InitializeComponent();

            _series = series;
            _categories = series
                .SelectMany(s => s.Points.Select(p => p.Category))
                .Distinct()
                .ToList();

            Title = title;
            tbTitle.Text = title;
            tbSubtitle.Text = subtitle;
            tbStats.Text = statsText ?? string.Empty;

            BuildLegend();

            // Drawing is deferred to Loaded because the canvas has no ActualWidth or ActualHeight
            // before layout; a call here would hit the size guard and draw nothing.
            Loaded += (_, _) => DrawChart();
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Legende
        // ══════════════════════════════════════════════════════════════════════

        private void BuildLegend()
        {
            // Clearing first lets a repeated call replace the entries instead of appending
            // duplicates.
            legendPanel.Children.Clear();

            foreach (var s in _series)
            {
                var entry = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 16, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // 11-pixel colour swatch followed by the series name.
                entry.Children.Add(new Rectangle
                {
                    Width = 11,
                    Height = 11,
                    Fill = ParseBrush(s.ColorHex),
                    RadiusX = 2,
                    RadiusY = 2,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });

                entry.Children.Add(new TextBlock
                {
                    Text = s.Name,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                });

                legendPanel.Children.Add(entry);
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Chart zeichnen
        // ══════════════════════════════════════════════════════════════════════

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void DrawChart()
        {
            // Every redraw starts from an empty canvas, so resizing never stacks old shapes under
            // new ones.
            chartCanvas.Children.Clear();

            double canvasW = chartCanvas.ActualWidth;
            double canvasH = chartCanvas.ActualHeight;

            // Below 80 pixels in either direction, or with nothing to plot, the canvas is left
            // empty.
            if (canvasW < 80 || canvasH < 80 || _series.Count == 0 || _categories.Count == 0) return;

            const double padLeft = 95;     // Platz für die Y-Achse und deren Labels
            const double padRight = 18;
            const double padBottom = 60;   // mehr Platz für Kategorie-Labels unter den Balken
            double chartW = canvasW - padLeft - padRight;
            // 16 is the fixed top margin, and ValueToY and the axis line use the same offset.
            double chartH = canvasH - 16 - padBottom;

            if (chartW <= 0 || chartH <= 0) return;

            // ── Wertebereich der Y-Achse berechnen ───────────────────────────
            var allValues = _series.SelectMany(s => s.Points).Select(p => p.Value).DefaultIfEmpty(0).ToList();
            decimal minValue = allValues.Min();
            decimal maxValue = allValues.Max();

            (decimal yMin, decimal yMax) = ComputeAxisRange(minValue, maxValue);
            decimal yRange = yMax - yMin;
            var tickValues = BuildTickValues(yMin, yMax);

            // Maps a value to a canvas Y coordinate, with yMax at the top (16) and yMin at the
            // bottom. For example, with range 0..100 and chartH 200, the value 25 gives 16 + 0.75
            // × 200 = 166. Because yRange is a captured variable, the guard on the next line still
            // applies to every later call.
            double ValueToY(decimal value) => 16 + (double)((yMax - value) / yRange) * chartH;

            if (yRange == 0) yRange = 1;

            // ── Nulllinie ────────────────────────────────────────────────────
            double zeroY = ValueToY(0);

            // ── Gitternetz und Y-Achsen-Beschriftung ─────────────────────────
            foreach (var yTickValue in tickValues)
            {
                // The zero tick is drawn as a solid, thicker axis-coloured line; all other ticks
                // are dashed grid lines.
                double y = ValueToY(yTickValue);
                bool isZero = yTickValue == 0m;

                var line = new Line
                {
                    X1 = padLeft - 4,
                    X2 = padLeft + chartW,
                    Y1 = y,
                    Y2 = y,
                    Stroke = isZero ? BrushAxis : BrushGrid,
                    StrokeThickness = isZero ? 1.5 : 1
                };
                if (!isZero) line.StrokeDashArray = new DoubleCollection { 4, 3 };
                chartCanvas.Children.Add(line);

                var tickLabel = new TextBlock
                {
                    Text = FormatYValue(yTickValue),
                    FontSize = 10,
                    Foreground = BrushLabel,
                    TextAlignment = TextAlignment.Right
                };
                // Measuring before placement supplies DesiredSize, so the label can be
                // right-aligned 6 pixels left of the axis and vertically centred on its tick.
                tickLabel.Measure(new Size(80, 20));
                chartCanvas.Children.Add(tickLabel);
                Canvas.SetLeft(tickLabel, padLeft - tickLabel.DesiredSize.Width - 6);
                Canvas.SetTop(tickLabel, y - tickLabel.DesiredSize.Height / 2);
            }

            // ── Y-Achse ──────────────────────────────────────────────────────
            chartCanvas.Children.Add(new Line
            {
                X1 = padLeft,
                X2 = padLeft,
                Y1 = 16,
                Y2 = 16 + chartH,
                Stroke = BrushAxis,
                StrokeThickness = 1.5
            });

            // ── Balken zeichnen ──────────────────────────────────────────────
            double groupW = chartW / _categories.Count;          // Breite einer Kategoriegruppe
            // Each group loses max(12%, 3 px) on both sides. With chartW 600 and 4 categories,
            // groupW is 150, the gap is 18, barAreaW is 114, and 3 series get 38-pixel slots. If
            // groupW drops below 6, barAreaW goes negative and DrawBar skips every bar.
            double groupGap = Math.Max(groupW * 0.12, 3);        // Abstand zwischen Gruppen
            double barAreaW = groupW - groupGap * 2;
            double barW = barAreaW / _series.Count;              // Breite je Balken innerhalb der Gruppe
            // With more than eight categories the labels are rotated so that neighbouring labels
            // do not overlap.
            bool drawRotatedLabels = _categories.Count > 8;

            for (int catIdx = 0; catIdx < _categories.Count; catIdx++)
            {
                string category = _categories[catIdx];
                double groupStart = padLeft + catIdx * groupW + groupGap;

                for (int serIdx = 0; serIdx < _series.Count; serIdx++)
                {
                    BarChartSeries serie = _series[serIdx];
                    // A series without a point for this category counts as 0, and DrawBar draws
                    // nothing for it. If a series has several points with the same category, only
                    // the first is used.
                    decimal value = serie.Points.FirstOrDefault(p => p.Category == category)?.Value ?? 0;
                    double barX = groupStart + barW * serIdx;
                    double valueY = ValueToY(value);

                    // The width is reduced by 1 pixel to leave a one-pixel gap between adjacent
                    // bars. The tooltip shows the category, then the series name and the value
                    // with no decimals.
                    DrawBar(barX, zeroY, barW - 1, value, valueY, ParseBrush(serie.ColorHex),
                        $"{category}\n{serie.Name}: {value:N0}");
                }

                // ── Kategorie-Beschriftung unter der Gruppe ──
                var categoryLabel = new TextBlock
                {
                    Text = category,
                    FontSize = 9.5,
                    Foreground = BrushLabel,
                    TextAlignment = TextAlignment.Center
                };
                categoryLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                double categoryCenterX = groupStart + barAreaW / 2;

                if (drawRotatedLabels)
                {
                    // The rotation pivots on the label's top-left corner, so the text starts at
                    // the group centre and runs down to the right.
                    categoryLabel.RenderTransform = new RotateTransform(40);
                    Canvas.SetLeft(categoryLabel, categoryCenterX);
                    Canvas.SetTop(categoryLabel, 16 + chartH + 5);
                }
                else
                {
                    Canvas.SetLeft(categoryLabel, categoryCenterX - categoryLabel.DesiredSize.Width / 2);
                    Canvas.SetTop(categoryLabel, 16 + chartH + 4);
                }

                chartCanvas.Children.Add(categoryLabel);
            }
        }

        /// <summary>
        /// Zeichnet einen senkrechten Balken von der Nulllinie bis zum Wert:
        /// positive Werte nach oben, negative nach unten.
        /// </summary>
        private void DrawBar(double x, double zeroY, double barWidth, decimal value, double valueY, Brush fill,
            string toolTip)
        {
            if (barWidth <= 0 || value == 0) return;

            // Screen Y grows downward, so the smaller of the two Y values is the top edge,
            // whichever side of zero the value lies on.
            double barTop = Math.Min(zeroY, valueY);
            double barHeight = Math.Abs(zeroY - valueY);
            // Tiny non-zero values still get a visible 1-pixel bar.
            if (barHeight < 1) barHeight = 1;

            var bar = new Rectangle
            {
                Width = Math.Max(barWidth, 1),
                Height = barHeight,
                Fill = fill,
                RadiusX = 2,
                RadiusY = 2,
                ToolTip = toolTip,
                Cursor = Cursors.Hand
            };

            chartCanvas.Children.Add(bar);
            Canvas.SetLeft(bar, x);
            Canvas.SetTop(bar, barTop);
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Hilfsfunktionen
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Wertebereich der Y-Achse: nur-positive Daten beginnen bei 0, nur-negative enden bei 0,
        /// gemischte Daten werden symmetrisch um 0 gelegt.
        /// </summary>
        private static (decimal xMin, decimal xMax) ComputeAxisRange(decimal minValue, decimal maxValue)
        {
            // Only non-negative data gives 0..ceiling, with 100 as the top when every value is 0.
            // Only non-positive data gives -ceiling..0. Mixed data such as -120..347 becomes
            // -500..500, because the larger magnitude 347 rounds up to 500.
            if (minValue >= 0)
                return (0, ComputeNiceCeiling(maxValue <= 0 ? 100m : maxValue));
            if (maxValue <= 0)
                return (-ComputeNiceCeiling(Math.Abs(minValue)), 0);

            decimal bound = ComputeNiceCeiling(Math.Max(Math.Abs(minValue), Math.Abs(maxValue)));
            return (-bound, bound);
        }

        /// <summary>
        /// Erzeugt die Tick-Werte der Y-Achse; die 0 ist bei gemischten Vorzeichen immer enthalten.
        /// </summary>
        private static List<decimal> BuildTickValues(decimal yMin, decimal yMax)
        {
            decimal range = yMax - yMin;
            // A zero or negative span falls back to a single tick at 0.
            if (range <= 0) return [0];

            // Aims at about six intervals. For a range of -500..500, 1000 / 6 ≈ 166.7 rounds up to
            // a step of 200, so first = ceil(-2.5) × 200 = -400 and last = 400, which gives the
            // ticks -400, -200, 0, 200, 400.
            decimal step = ComputeNiceStep(range / 6m);
            decimal first = Math.Ceiling(yMin / step) * step;
            decimal last = Math.Floor(yMax / step) * step;

            var values = new List<decimal>();
            // The step / 10 tolerance keeps the last tick from being dropped by decimal rounding.
            // Any zero result is stored as plain 0m, whatever sign or scale the arithmetic left on
            // it.
            for (decimal value = first; value <= last + step / 10m; value += step)
                values.Add(value == 0 ? 0m : value);

            if (!values.Contains(0) && yMin < 0 && yMax > 0)
                values.Add(0);

            // Sorting puts an appended 0 back in its proper place.
            return values.OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Rundet einen Wert auf die nächste Stufe 1/2/5 × 10^n auf.
        /// </summary>
        private static decimal ComputeNiceCeiling(decimal value)
        {
            if (value <= 0) return 100m;
            // exp becomes the largest power of ten not above value, so mantissa lies in [1, 10)
            // for values of 1 or more. For values below 1, exp stays 1 and the result is 1.
            // Example: 347 gives exp 100 and mantissa 3.47, which rounds up to 5 for a result of
            // 500.
            decimal exp = 1m;
            while (exp * 10m <= value) exp *= 10m;
            decimal mantissa = value / exp;
            decimal nice = mantissa <= 1m ? 1m
                         : mantissa <= 2m ? 2m
                         : mantissa <= 5m ? 5m
                         : 10m;
            if (nice < mantissa) nice = nice == 1m ? 2m : nice == 2m ? 5m : 10m;
            return nice * exp;
        }

        /// <summary>
        /// Rundet eine Wertespanne auf eine "schöne" Tick-Schrittweite (1/2/5 × 10^n).
        /// </summary>
        private static decimal ComputeNiceStep(decimal value)
        {
            // Uses the same decade split as ComputeNiceCeiling. For example, 83.3 gives exp 10 and
            // mantissa 8.33, which becomes a step of 100.
            if (value <= 0) return 1m;
            decimal exp = 1m;
            while (exp * 10m <= value) exp *= 10m;
            decimal mantissa = value / exp;
            decimal step = mantissa <= 1m ? 1m
                         : mantissa <= 2m ? 2m
                         : mantissa <= 5m ? 5m
                         : 10m;
            return step * exp;
        }

        private static Brush ParseBrush(string colorHex)
        {
            // Any string the converter cannot turn into a brush makes the bar or swatch fall back
            // to SteelBlue instead of throwing.
            try { return (Brush)new BrushConverter().ConvertFromString(colorHex); }
            catch { return Brushes.SteelBlue; }
        }

        private static string FormatYValue(decimal val)
        {
            // Magnitudes of one million or more are shown in millions with one decimal, so
            // 1,500,000 becomes "1.5 M".
            if (val >= 1_000_000 || val <= -1_000_000)
                return $"{val / 1_000_000:N1} M";
            // Magnitudes from 1,000 up are divided by 1,000 with one decimal, so 2,500 becomes
            // "2.5 E". Smaller values are shown as whole numbers. All separators follow the
            // current culture.
            if (val >= 1_000 || val <= -1_000)
                return $"{val / 1_000:N1} E";
            return $"{val:N0}";
        }
    }
}
