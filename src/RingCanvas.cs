/*
 * Flattens a directory tree into angular segments on each SetNode, draws them ring by ring, and
 * maps pointer positions back to segments for hover and click. Build walks the tree depth first
 * from the shown directory. Each child gets a slice of its parent's angle in proportion to its
 * size, and the walk stops at MaxDepth rings or at slices thinner than MinimumSpan. RingGeometry
 * is rebuilt from the current bounds on each access. It turns a ring index and angle range into a
 * path, and a point into a ring index and angle, with angles measured clockwise from straight up.
 * Hover changes fade segments outside the hovered node's lineage and raise HoverChanged only when
 * the node actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Platzhirsch.Win;

/// <summary>The sunburst's drawing surface: a donut diagram of one directory, outwards the ring is
/// the next directory down, cut into its children by size. Every ring is one level of the tree.</summary>
internal sealed class RingCanvas : Control
{
    /// <summary>
    /// Number of rings; the same value sizes RingGeometry, so drawing and hit testing agree on ring
    /// widths.
    /// </summary>
    private const int MaxDepth = 5;
    /// <summary>Slices thinner than this angle are too thin to see or point at.</summary>
    private const double MinimumSpan = 0.0035;

    private FileNode? _node;
    /// <summary>
    /// Depth and angle range are fixed at build time; radii come from the geometry at draw time.
    /// </summary>
    private List<Segment> _segments = [];

    public FileNode? Hovered { get; private set; }

    /// <summary>Fires with <c>null</c> when the pointer leaves the chart.</summary>
    public event Action<FileNode?>? HoverChanged;
    /// <summary>A segment was clicked.</summary>
    public event Action<FileNode>? Clicked;
    /// <summary>The inner circle was clicked: go up one.</summary>
    public event Action? CenterClicked;

    /// <summary>
    /// Computed from Bounds on each call, so resizing needs no cached state.
    /// </summary>
    public RingGeometry Geometry => new(Bounds.Size, MaxDepth);

    public RingCanvas() => ClipToBounds = false;

    public void SetNode(FileNode? node)
    {
        _node = node;
        _segments = Build(node);
        SetHovered(null);
        // Needed even when nothing was hovered, because SetHovered then returns early without
        // redrawing.
        InvalidateVisual();
    }

    private static List<Segment> Build(FileNode? root)
    {
        var result = new List<Segment>();
        // The shown directory gets no segment itself; its children form ring 0 across the full
        // turn.
        if (root != null) Add(root, 0, 0, Math.PI * 2, null, result);
        return result;
    }

    private static void Add(FileNode node, int depth, double start, double span, int? hueIndex, List<Segment> result)
    {
        // A zero size would divide by zero below; the depth check limits recursion to MaxDepth
        // rings.
        if (depth >= MaxDepth || node.Size <= 0) return;
        var position = start;
        for (var index = 0; index < node.Children.Count; index++)
        {
            var child = node.Children[index];
            // Example: in a 2π span, a child holding a quarter of its parent's size gets π/2.
            var childSpan = span * child.Size / node.Size;
            if (childSpan < MinimumSpan) break;   // children are largest first, everything after is thinner
            // Ring-0 children take their own index, and every descendant inherits it, so a branch
            // keeps one hue index outwards.
            var hue = hueIndex ?? index;
            result.Add(new Segment(child, depth, position, position + childSpan, Ui.SegmentColor(hue, depth, child.IsDirectory)));
            // A directory's children share its exact angle range one ring further out.
            if (child.IsDirectory) Add(child, depth + 1, position, childSpan, hue, result);
            position += childSpan;
        }
    }

    public override void Render(DrawingContext context)
    {
        var geometry = Geometry;
        if (_node == null || geometry.InnerRadius <= 0) return;

        // The middle: the directory that is being looked at
        context.DrawEllipse(
            new SolidColorBrush(Color.FromRgb(238, 239, 243)), null,
            geometry.Center, geometry.InnerRadius, geometry.InnerRadius);

        // Everything outside the hovered node's lineage is faded, so its place in the tree stays readable
        var focus = Hovered?.Lineage().ToHashSet();
        // White outlines separate neighbouring slices.
        var outline = new Pen(Brushes.White);
        foreach (var segment in _segments)
        {
            var path = geometry.Path(segment.Depth, segment.Start, segment.End);
            var color = segment.Color;
            // When something is hovered, segments whose node is not in its Lineage set drop to
            // alpha 140 of 255; nothing fades otherwise.
            if (focus != null && !focus.Contains(segment.Node))
                color = Color.FromArgb(140, color.R, color.G, color.B);
            context.DrawGeometry(new SolidColorBrush(color), outline, path);
            // A translucent white layer over the fill brightens the hovered slice.
            if (ReferenceEquals(segment.Node, Hovered))
                context.DrawGeometry(new SolidColorBrush(Colors.White, 0.28), null, path);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        var segment = HitTest(point);
        SetHovered(segment?.Node);
        // Hand cursor over a directory with children, or over the hole when there is a parent to
        // go up to.
        Cursor = segment?.Node is { IsDirectory: true } directory && directory.Children.Count > 0 ||
                 (Geometry.IsInCenter(point) && _node?.Parent != null)
            ? new Cursor(StandardCursorType.Hand)
            : Cursor.Default;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        SetHovered(null);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        // Presses with other buttons are ignored here.
        if (!point.Properties.IsLeftButtonPressed) return;
        var position = e.GetPosition(this);
        // Segments are tested first; a point in the hole never matches one, because Polar returns
        // null there.
        if (HitTest(position) is { } segment)
            Clicked?.Invoke(segment.Node);
        else if (Geometry.IsInCenter(position))
            CenterClicked?.Invoke();
    }

    private void SetHovered(FileNode? node)
    {
        // Pointer moves arrive continuously; the reference check limits redraws and events to real
        // changes of node.
        if (ReferenceEquals(Hovered, node)) return;
        Hovered = node;
        InvalidateVisual();
        HoverChanged?.Invoke(node);
    }

    private Segment? HitTest(Point point)
    {
        var polar = Geometry.Polar(point);
        if (polar == null) return null;
        var (depth, angle) = polar.Value;
        foreach (var segment in _segments)
            if (segment.Depth == depth && angle >= segment.Start && angle < segment.End) return segment;
        return null;
    }

    private readonly record struct Segment(FileNode Node, int Depth, double Start, double End, Color Color);
}

/// <summary>Maps points in the canvas to rings and angles — also where the drawing's own size is decided.</summary>
internal readonly struct RingGeometry
{
    public Point Center { get; }
    /// <summary>Radius of the hole in the middle; clicking it goes up one directory.</summary>
    public double InnerRadius { get; }
    public double RingWidth { get; }
    private readonly int _depth;

    public RingGeometry(Size size, int depth)
    {
        // Leaves a 12-pixel margin and never drops below 40. Example: 400×300 gives 300/2 − 12 =
        // 138.
        var radius = Math.Max(40, Math.Min(size.Width, size.Height) / 2 - 12);
        Center = new Point(size.Width / 2, size.Height / 2);
        // The hole takes 30% of the radius and the rings split the rest evenly. Example: radius
        // 138 gives a hole of 41.4 and five rings of 19.32.
        InnerRadius = radius * 0.3;
        RingWidth = (radius - InnerRadius) / depth;
        _depth = depth;
    }

    public bool IsInCenter(Point point) => Distance(point) < InnerRadius;

    private double Distance(Point point) => Math.Sqrt(Math.Pow(point.X - Center.X, 2) + Math.Pow(point.Y - Center.Y, 2));

    /// <returns>Which ring and how far round the circle the point is, clockwise from straight up.</returns>
    public (int depth, double angle)? Polar(Point point)
    {
        var radius = Distance(point);
        if (radius < InnerRadius) return null;
        // Ring index from the distance past the hole; points beyond the last ring return null.
        var depth = (int)((radius - InnerRadius) / RingWidth);
        if (depth >= _depth) return null;
        // Passing x first and negating y measures from straight up, clockwise in screen
        // coordinates, with a result in −π..π; the next line shifts it into 0..2π to match segment
        // angles.
        var angle = Math.Atan2(point.X - Center.X, -(point.Y - Center.Y));
        if (angle < 0) angle += Math.PI * 2;
        return (depth, angle);
    }

    /// <summary>
    /// Same convention as Polar: angle 0 is straight up, and angles increase clockwise.
    /// </summary>
    private Point At(double angle, double radius) => new(Center.X + Math.Sin(angle) * radius, Center.Y - Math.Cos(angle) * radius);

    /// <summary>The area one node occupies on one ring, a full turn of it when that is all there is.</summary>
    public Geometry Path(int depth, double start, double end)
    {
        // Insetting 1 pixel on each side leaves a 2-pixel gap between neighbouring rings.
        var inner = InnerRadius + depth * RingWidth + 1;
        var outer = inner + RingWidth - 2;
        // Spans over half a turn need the large-arc flag; otherwise the shorter arc between the
        // same endpoints would be drawn.
        var large = end - start > Math.PI;

        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // The tolerance catches spans that add up to a full turn only up to floating-point error.
        if (end - start >= Math.PI * 2 - 1e-6)
        {
            // An arc that ends where it starts draws nothing, so a full ring is drawn as two half arcs
            var halfway = start + Math.PI;
            context.BeginFigure(At(start, outer), isFilled: true);
            context.ArcTo(At(halfway, outer), new Size(outer, outer), 0, false, SweepDirection.Clockwise);
            context.ArcTo(At(start, outer), new Size(outer, outer), 0, false, SweepDirection.Clockwise);
            context.LineTo(At(start, inner));
            context.ArcTo(At(halfway, inner), new Size(inner, inner), 0, false, SweepDirection.CounterClockwise);
            context.ArcTo(At(start, inner), new Size(inner, inner), 0, false, SweepDirection.CounterClockwise);
            context.EndFigure(isClosed: true);
        }
        else
        {
            context.BeginFigure(At(start, outer), isFilled: true);
            context.ArcTo(At(end, outer), new Size(outer, outer), 0, large, SweepDirection.Clockwise);
            context.LineTo(At(end, inner));
            // The inner edge runs counterclockwise back to the start, so the figure encloses only
            // the band between the two radii.
            context.ArcTo(At(start, inner), new Size(inner, inner), 0, large, SweepDirection.CounterClockwise);
            context.EndFigure(isClosed: true);
        }
        return geometry;
    }
}
