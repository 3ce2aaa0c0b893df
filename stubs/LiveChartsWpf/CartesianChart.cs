// Stand-in for the LiveCharts WPF CartesianChart (its WPF package is not served here); draws through the served SKCartesianChart.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = Register<IEnumerable<ISeries>>(nameof(Series));
    public static readonly DependencyProperty XAxesProperty = Register<IEnumerable<ICartesianAxis>>(nameof(XAxes));
    public static readonly DependencyProperty YAxesProperty = Register<IEnumerable<ICartesianAxis>>(nameof(YAxes));
    public static readonly DependencyProperty LegendPositionProperty = Register<LegendPosition>(nameof(LegendPosition));
    public static readonly DependencyProperty TooltipPositionProperty = Register<TooltipPosition>(nameof(TooltipPosition));

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }
    public LegendPosition LegendPosition { get => (LegendPosition)GetValue(LegendPositionProperty); set => SetValue(LegendPositionProperty, value); }
    /// <summary>
    /// TooltipPosition is stored but never passed to the chart, so it has no effect here, unlike
    /// LiveCharts WPF, which uses it to place hover tooltips.
    /// </summary>
    public TooltipPosition TooltipPosition { get => (TooltipPosition)GetValue(TooltipPositionProperty); set => SetValue(TooltipPositionProperty, value); }

    private static DependencyProperty Register<T>(string name) =>
        DependencyProperty.Register(name, typeof(T), typeof(CartesianChart),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Each render draws a fresh static image, with no animation or pointer interaction, unlike
    /// LiveCharts WPF. A drawing error leaves the area blank.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        int w = (int)ActualWidth, h = (int)ActualHeight;
        if (w <= 0 || h <= 0 || Series == null) return;
        try
        {
            var chart = new SKCartesianChart { Width = w, Height = h, Series = Series, LegendPosition = LegendPosition };
            if (XAxes != null) chart.XAxes = XAxes;
            if (YAxes != null) chart.YAxes = YAxes;
            using var image = chart.GetImage();
            using var bitmap = SKBitmap.FromImage(image);
            using var pixels = bitmap.Copy(SKColorType.Bgra8888);
            dc.DrawImage(BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null,
                pixels.GetPixels(), pixels.ByteCount, pixels.RowBytes), new Rect(0, 0, w, h));
        }
        catch (Exception) { }
    }
}
