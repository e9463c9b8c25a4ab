/*
 * Two small drawn controls: UsageBar fills the used fraction of a rounded track in the colour that
 * Ui.UsageColor picks for it, and Spinner turns an arc for as long as it is shown, driven by
 * a timer that runs only while the control is in the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Platzhirsch.Win;

/// <summary>A horizontal bar showing a fraction from 0 to 1 over the track.</summary>
public sealed class UsageBar : Control
{
    private readonly double _fraction;

    public UsageBar(double fraction, double height)
    {
        _fraction = Math.Clamp(fraction, 0, 1);
        Height = height;
    }

    public override void Render(DrawingContext context)
    {
        var radius = Bounds.Height / 2;
        context.DrawRectangle(Ui.Track, null, new Rect(Bounds.Size), radius, radius);
        if (_fraction <= 0) return;
        var filled = new Rect(0, 0, Math.Max(Bounds.Height, Bounds.Width * _fraction), Bounds.Height);
        context.DrawRectangle(new SolidColorBrush(Ui.UsageColor(_fraction)), null, filled, radius, radius);
    }
}

/// <summary>An endlessly turning arc that shows that work is going on.</summary>
public sealed class Spinner : Control
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };

    /// <summary>Start of the arc, in degrees clockwise from straight up.</summary>
    private double _angle;

    public Spinner()
    {
        Width = Height = 44;
        _timer.Tick += (_, _) =>
        {
            _angle = (_angle + 6) % 360;
            InvalidateVisual();
        };
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public override void Render(DrawingContext context)
    {
        const double thickness = 4;
        var radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - thickness;
        if (radius <= 0) return;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        context.DrawEllipse(null, new Pen(Ui.Track, thickness), center, radius, radius);

        Point At(double degrees)
        {
            var rad = degrees * Math.PI / 180;
            return new Point(center.X + radius * Math.Sin(rad), center.Y - radius * Math.Cos(rad));
        }
        var arc = new StreamGeometry();
        using (var ctx = arc.Open())
        {
            ctx.BeginFigure(At(_angle), false);
            ctx.ArcTo(At(_angle + 100), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
        }
        context.DrawGeometry(null, new Pen(Ui.Accent, thickness, lineCap: PenLineCap.Round), arc);
    }
}
