/*
 * Draws a line chart of the Values array: four grid lines labelled from a rounded maximum down to
 * zero, a −60 s to Now time axis, a filled area under the curve, a stroked line and a dot on the
 * newest sample. It redraws whenever Values is assigned, because the property is registered with
 * AffectsRender.
 */
namespace Cytetec.Monitor.Controls;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

public sealed class RateChart : FrameworkElement
{
    /// <summary>
    /// The default is an empty array rather than null. Changing elements of the current array
    /// leaves the property value unchanged and triggers no redraw.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(double[]), typeof(RateChart), new FrameworkPropertyMetadata(Array.Empty<double>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public double[] Values
    {
        get => (double[])GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        double width = ActualWidth;
        double height = ActualHeight;

        // Below 90×60 the fixed margins leave too little plot area, so nothing is drawn.
        if (width < 90 || height < 60)
        {
            return;
        }

        const double left = 42;
        const double right = 12;
        const double top = 12;
        const double bottom = 24;
        double chartRight = width - right;
        double chartBottom = height - bottom;
        // The scale top is the peak rounded up to the next multiple of 100, never below 100. A
        // peak of 237 gives 300; an empty array gives 100.
        double max = Math.Max(100, Math.Ceiling(Values.DefaultIfEmpty(0).Max() / 100d) * 100);
        var grid = new Pen(new SolidColorBrush(Color.FromRgb(36, 50, 70)), 1);
        var text = new SolidColorBrush(Color.FromRgb(119, 142, 164));

        for (int tick = 0; tick < 4; tick++)
        {
            // The four ticks split the plot height into thirds. With max 300 they read 300, 200,
            // 100 and 0 from top to bottom.
            double y = top + ((chartBottom - top) * tick / 3d);
            drawingContext.DrawLine(grid, new Point(left, y), new Point(chartRight, y));
            drawingContext.DrawText(Label((max * (3 - tick) / 3d).ToString("F0", System.Globalization.CultureInfo.CurrentCulture), text), new Point(0, y - 7));
        }

        drawingContext.DrawText(Label("−60 s", text), new Point(left, chartBottom + 7));
        drawingContext.DrawText(Label("Now", text), new Point(chartRight - 26, chartBottom + 7));

        // A line needs two points, so zero or one sample shows a waiting message instead.
        if (Values.Length < 2)
        {
            drawingContext.DrawText(Label("Waiting for CAN traffic", text), new Point(left + 16, (top + chartBottom) / 2));
            return;
        }

        // The newest value is pinned to chartRight and each older one steps left by 1/239 of the
        // plot width, so 240 samples span it exactly. Y is clamped to 0..1 of max, so negative
        // values sit on the baseline.
        Point Position(int index) => new(
            chartRight - ((Values.Length - 1 - index) * (chartRight - left) / 239d),
            chartBottom - (Math.Clamp(Values[index] / max, 0, 1) * (chartBottom - top)));
        var line = new StreamGeometry();

        using (StreamGeometryContext context = line.Open())
        {
            context.BeginFigure(Position(0), isFilled: false, isClosed: false);
            for (int index = 1; index < Values.Length; index++)
            {
                context.LineTo(Position(index), isStroked: true, isSmoothJoin: false);
            }
        }

        line.Freeze();
        var area = new StreamGeometry();

        using (StreamGeometryContext context = area.Open())
        {
            // The outline runs along the baseline under the first sample, through every sample,
            // and back to the baseline at chartRight, enclosing the area below the curve.
            context.BeginFigure(new Point(Position(0).X, chartBottom), isFilled: true, isClosed: true);
            for (int index = 0; index < Values.Length; index++)
            {
                context.LineTo(Position(index), isStroked: true, isSmoothJoin: false);
            }

            context.LineTo(new Point(chartRight, chartBottom), isStroked: true, isSmoothJoin: false);
        }

        area.Freeze();
        drawingContext.DrawGeometry(
            new LinearGradientBrush(Color.FromArgb(65, 34, 211, 238), Color.FromArgb(0, 34, 211, 238), 90),
            null,
            area);
        var point = new SolidColorBrush(Color.FromRgb(34, 211, 238));
        drawingContext.DrawGeometry(null, new Pen(point, 2), line);
        drawingContext.DrawEllipse(point, null, Position(Values.Length - 1), 3, 3);
    }

    private FormattedText Label(string value, Brush brush) =>
        new(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
