/*
 * Draws simple dashboard charts directly as WPF shapes on a Canvas. Each draw call clears the
 * canvas, sizes it from its current layout size with a fallback when that is too small, and places
 * shapes and text blocks at absolute positions. DrawMoneyDonut builds pie wedges through Sector
 * and DegreesToPoint, covers the centre with a white circle to form a ring, and writes a legend
 * under it. DrawBars divides the width into equal slots, each holding a rounded bar and a centred
 * label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfControls = System.Windows.Controls;

namespace Valnoro.Desktop.Services;

/// <summary>Lightweight WPF vector charts (no external chart package).</summary>
public static class DashboardCharts
{
    public static void DrawMoneyDonut(WpfControls.Canvas canvas, params (string Label, double Value, Color Color)[] slices)
    {
        canvas.Children.Clear();
        var sum = slices.Sum(s => s.Value);
        // Nothing is drawn when the values sum to zero or less; a negative value still lowers the
        // sum that the other slices are scaled by.
        if (sum <= 0) return;

        // The smaller side is used so the circle fits. Below 40 px, e.g. before the first layout
        // pass when ActualWidth is 0, a 160 px square is used instead.
        var size = Math.Min(canvas.ActualWidth, canvas.ActualHeight);
        if (size < 40) size = 160;
        var cx = size / 2;
        var cy = size / 2;
        canvas.Width = size;
        canvas.Height = size;

        var start = 0.0;
        foreach (var (label, value, color) in slices)
        {
            if (value <= 0) continue;
            // Each positive slice gets its share of 360°, placed after the previous one; e.g.
            // values 300 and 100 give 270° from 0° and 90° from 270°. The radius is 8 px less than
            // half the size.
            var sweep = value / sum * 360;
            var path = new Path
            {
                Fill = new SolidColorBrush(color),
                Data = Sector(cx, cy, cx - 8, start, sweep),
            };
            canvas.Children.Add(path);
            start += sweep;
        }

        var hole = new Ellipse { Width = size * 0.55, Height = size * 0.55, Fill = System.Windows.Media.Brushes.White };
        Canvas.SetLeft(hole, (size - hole.Width) / 2);
        Canvas.SetTop(hole, (size - hole.Height) / 2);
        canvas.Children.Add(hole);

        // The legend starts 4 px below the square, one 16 px line per slice, zero-valued slices
        // included, and extends past the canvas height set above.
        var yLegend = size + 4;
        foreach (var (label, value, color) in slices)
        {
            var legend = new TextBlock
            {
                Text = $"{label} Rs {value:0}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
            };
            Canvas.SetLeft(legend, 0);
            Canvas.SetTop(legend, yLegend);
            canvas.Children.Add(legend);
            yLegend += 16;
        }
    }

    public static void DrawBars(WpfControls.Canvas canvas, IList<(string Label, double Value)> bars)
    {
        canvas.Children.Clear();
        if (bars.Count == 0) return;

        // With no usable layout size, the canvas falls back to 400 × 180.
        var w = canvas.ActualWidth > 40 ? canvas.ActualWidth : 400;
        var h = canvas.ActualHeight > 40 ? canvas.ActualHeight : 180;
        canvas.Width = w;
        canvas.Height = h;

        var max = bars.Max(b => b.Value);
        // When every value is zero or negative, max is set to 1 so that the ratios below stay
        // finite.
        if (max <= 0) max = 1;

        // Each bar takes 60% of its slot, with the remaining 40% split on both sides. For example,
        // w = 400 and 4 bars give a slot of 100 and a bar of 60; the first bar is at x = 20 and
        // the next at 120.
        var slotW = w / bars.Count;
        var barW = slotW * 0.6;
        var margin = slotW * 0.4;
        var colors = new[]
        {
            Color.FromRgb(20, 184, 166),
            Color.FromRgb(251, 146, 60),
            Color.FromRgb(244, 63, 94),
            Color.FromRgb(56, 189, 248),
            Color.FromRgb(132, 204, 22),
        };

        for (var i = 0; i < bars.Count; i++)
        {
            var ratio = bars[i].Value / max;
            // The tallest bar is h − 40 high. Bars sit on y = h − 24, and labels start at h − 20.
            // A negative value, which has no height to draw, gives an empty bar.
            var barH = Math.Max(0, ratio) * (h - 40);
            var rect = new Rectangle
            {
                Width = barW,
                Height = barH,
                Fill = new SolidColorBrush(colors[i % colors.Length]),
                RadiusX = 6,
                RadiusY = 6,
            };
            Canvas.SetLeft(rect, margin / 2 + i * (barW + margin));
            Canvas.SetTop(rect, h - 24 - barH);
            canvas.Children.Add(rect);

            var label = new TextBlock
            {
                Text = bars[i].Label,
                FontSize = 10,
                Width = barW + margin,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The label spans the whole slot, so centred text sits under the middle of its bar.
            Canvas.SetLeft(label, i * (barW + margin));
            Canvas.SetTop(label, h - 20);
            canvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Builds a closed wedge: a line from the centre to the start point, a clockwise arc to the
    /// end, then back to the centre. large is set for sweeps over 180° so that WPF picks the longer
    /// of the two possible arcs.
    /// </summary>
    private static Geometry Sector(double cx, double cy, double radius, double startDegrees, double sweepDegrees)
    {
        var start = DegreesToPoint(cx, cy, radius, startDegrees);
        // A full 360° sweep would end where it starts and draw no arc, so it stops just short.
        var end = DegreesToPoint(cx, cy, radius, startDegrees + Math.Min(sweepDegrees, 359.99));
        var large = sweepDegrees > 180;
        var figure = new PathFigure
        {
            StartPoint = new System.Windows.Point(cx, cy),
            IsClosed = true,
        };
        figure.Segments.Add(new LineSegment(start, true));
        figure.Segments.Add(new ArcSegment(end, new System.Windows.Size(radius, radius), 0, large, SweepDirection.Clockwise, true));
        return new PathGeometry(new[] { figure });
    }

    private static System.Windows.Point DegreesToPoint(double cx, double cy, double radius, double degrees)
    {
        // 0° points straight up: subtracting 90 and growing y downward make angles advance
        // clockwise from the top. For example, 0° → (cx, cy − r) and 90° → (cx + r, cy).
        var rad = (degrees - 90) * Math.PI / 180.0;
        return new System.Windows.Point(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad));
    }
}
