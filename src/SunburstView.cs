/*
 * Stacks a RingCanvas with a text panel centred over the chart's hole, and passes the canvas's
 * hover, click, centre and context-menu events on as its own events. Show stores the current
 * directory and hands it to the canvas; Refresh repeats that for the stored node. After every
 * hover change the centre text switches between the current directory and the hovered node. The
 * current directory shows its name, size, file count, and an up arrow when it has a parent; the
 * hovered node shows its name, size and share of the current directory. Segment clicks are passed
 * on only for directories that have children.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Platzhirsch.Win;

/// <summary>Sunburst diagram for the directory the user has dived into: the next ring outwards is
/// its direct children cut by size, the ring outside that is how those are split up.</summary>
public sealed class SunburstView : Grid
{
    private readonly RingCanvas _canvas = new();
    /// <summary>
    /// IsHitTestVisible false lets pointer input over the text reach the canvas underneath, so the
    /// hole stays clickable.
    /// </summary>
    private readonly StackPanel _center = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Spacing = 2 };
    private readonly TextBlock _upHint = Ui.T("↑", 16, color: Ui.Muted);
    private readonly TextBlock _name = Ui.T("", 15, FontWeight.SemiBold);
    private readonly TextBlock _size = Ui.T("", 22, FontWeight.Bold);
    private readonly TextBlock _detail = Ui.T("", 12, color: Ui.Muted);
    private FileNode? _node;

    /// <summary>A directory segment with children was clicked: show its children in the middle instead.</summary>
    public event Action<FileNode>? NodeClicked;
    /// <summary>The inner circle was clicked: go up one.</summary>
    public event Action? CenterClicked;
    /// <summary>The hovered segment asked for its context menu.</summary>
    public event Action<FileNode, Control>? NodeContextRequested;
    /// <summary>The pointer hovers a node; <c>null</c> when it leaves for the center or the background.</summary>
    public event Action<FileNode?>? HoverChanged;

    public SunburstView()
    {
        _upHint.HorizontalAlignment = HorizontalAlignment.Center;
        _upHint.TextAlignment = TextAlignment.Center;
        _name.HorizontalAlignment = HorizontalAlignment.Center;
        _name.TextAlignment = TextAlignment.Center;
        _name.TextWrapping = TextWrapping.Wrap;   // the chart is small, folder names are not
        _name.MaxLines = 2;
        _size.HorizontalAlignment = HorizontalAlignment.Center;
        _size.TextAlignment = TextAlignment.Center;
        _detail.HorizontalAlignment = HorizontalAlignment.Center;
        _detail.TextAlignment = TextAlignment.Center;
        _center.Children.Add(_upHint);
        _center.Children.Add(_name);
        _center.Children.Add(_size);
        _center.Children.Add(_detail);

        Children.Add(_canvas);
        Children.Add(_center);

        // The canvas sets Hovered before raising this event, so UpdateCenter already reads the new
        // node.
        _canvas.HoverChanged += node =>
        {
            UpdateCenter();
            HoverChanged?.Invoke(node);
        };
        _canvas.Clicked += node =>
        {
            // Files and empty directories are dropped here, since there is nothing inside them to
            // show.
            if (node.IsDirectory && node.Children.Count > 0) NodeClicked?.Invoke(node);
        };
        _canvas.CenterClicked += () => CenterClicked?.Invoke();
        _canvas.ContextRequested += (_, e) =>
        {
            // A menu is requested only over a hovered segment; elsewhere the event stays
            // unhandled.
            if (_canvas.Hovered is { } node)
            {
                NodeContextRequested?.Invoke(node, _canvas);
                e.Handled = true;
            }
        };
        // The hole scales with the chart, so the text block has to follow it
        // instead of keeping the size it was written at
        _canvas.SizeChanged += (_, _) => _center.MaxWidth = Math.Max(60, _canvas.Geometry.InnerRadius * 1.7);
    }

    public void Show(FileNode node)
    {
        _node = node;
        _canvas.SetNode(node);
        UpdateCenter();
    }

    /// <summary>
    /// Rebuilds the canvas segments and the centre text for the stored node; does nothing before
    /// the first Show.
    /// </summary>
    public void Refresh()
    {
        if (_node != null) Show(_node);
    }

    private void UpdateCenter()
    {
        if (_node == null) return;
        var focus = _canvas.Hovered;
        var shown = focus ?? _node;
        // The arrow shows only while nothing is hovered and there is a parent to return to.
        _upHint.IsVisible = focus == null && _node.Parent != null;
        _name.Text = shown.Name;
        _size.Text = Format.Bytes(shown.Size);
        // Hovered: share of the current directory's size; otherwise: the current directory's file
        // count.
        _detail.Text = focus != null
            ? $"{Format.Percent(shown.Size, _node.Size)} von {_node.Name}"
            : $"{Format.Count(shown.FileCount)} Dateien";
    }
}
