/*
 * Holds shared colours, control builders, icons and text formatting for the disk-usage views, in
 * two static classes and one record. Ui turns a hue index and tree depth into chart segment
 * colours through its own HSV conversion, and picks usage-bar colours by fill fraction. It also
 * builds text blocks, buttons and path icons, and adds chainable extensions that set docking, grid
 * and tooltip properties. Format renders sizes, percentages, counts and durations with de-DE
 * number rules, so decimal commas and dot thousands separators appear.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Platzhirsch.Win;

public static class Ui
{
    public static readonly Color AccentColor = Color.FromRgb(0x42, 0x85, 0xf5);
    public static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    public static readonly Color Night = Color.FromRgb(0x0a, 0x17, 0x36);
    public static readonly Color NightLight = Color.FromRgb(0x12, 0x2b, 0x61);
    public static readonly IBrush Muted = Hex("#6E6E73");
    public static readonly IBrush Faint = Hex("#9A9AA0");
    public static readonly IBrush SeparatorBrush = Hex("#E3E3E8");
    public static readonly IBrush CardBackground = Hex("#F2F3F7");
    public static readonly IBrush Track = Hex("#E4E5EA");
    public static readonly IBrush Danger = Hex("#D93025");

    /// <summary>
    /// Ten hue fractions in the 0 to 1 range; SegmentColor cycles through them by index modulo
    /// their count, so index 12 reuses entry 2.
    /// </summary>
    static readonly double[] Hues = [0.60, 0.52, 0.70, 0.13, 0.46, 0.78, 0.56, 0.88, 0.65, 0.40];

    public static Color SegmentColor(int hueIndex, int depth, bool isDirectory)
    {
        double hue = Hues[hueIndex % Hues.Length];
        // Deeper directories get paler: saturation drops 0.09 per level down to 0.25 and
        // brightness rises 0.03 up to 0.97, so depth 3 gives 0.39 and 0.93 while depth 5 clamps
        // saturation to 0.25; files share a fixed greyish tone.
        double sat = isDirectory ? Math.Max(0.25, 0.66 - depth * 0.09) : 0.14;
        double bri = isDirectory ? Math.Min(0.97, 0.84 + depth * 0.03) : 0.72;
        return FromHsv(hue, sat, bri);
    }

    /// <summary>
    /// Bars below 75 % are green, from 75 % up to under 90 % use the accent blue, and 90 % or more
    /// are the same red as Danger.
    /// </summary>
    public static Color UsageColor(double fraction)
        => fraction < 0.75 ? FromHsv(0.36, 0.55, 0.75) : fraction < 0.90 ? AccentColor : Color.FromRgb(0xd9, 0x30, 0x25);

    /// <summary>
    /// Standard HSV to RGB with all inputs from 0 to 1: hi is the sextant of the hue and f the
    /// position inside it; for h 0.60, h*6 is 3.6, so hi is 3, f is 0.6 and blue stays at full
    /// value; the modulo maps h 1.0 back to sextant 0.
    /// </summary>
    public static Color FromHsv(double h, double s, double v)
    {
        int hi = (int)Math.Floor(h * 6) % 6;
        double f = h * 6 - Math.Floor(h * 6);
        double p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
        var (r, g, b) = hi switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
        return Color.FromRgb((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    }

    public static IBrush Hex(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Wrapping and trimming switch together: non-wrapping text is cut with an ellipsis, wrapped
    /// text is never trimmed; colour defaults to black.
    /// </summary>
    public static TextBlock T(string text, double size = 13, FontWeight weight = FontWeight.Normal, IBrush? color = null, bool wrap = false) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = color ?? Brushes.Black,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// A primary button gets the "accent" style class; the click handler drops the event arguments
    /// and calls onClick.
    /// </summary>
    public static Button Btn(string text, Action onClick, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6), VerticalAlignment = VerticalAlignment.Center };
        if (primary) b.Classes.Add("accent");
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Each helper sets an attached layout property and returns the same control, so calls can
    /// chain inside object initializers.
    /// </summary>
    public static T Dock<T>(this T c, global::Avalonia.Controls.Dock d) where T : Control { DockPanel.SetDock(c, d); return c; }
    public static T Col<T>(this T c, int col) where T : Control { Grid.SetColumn(c, col); return c; }
    public static T Row<T>(this T c, int row) where T : Control { Grid.SetRow(c, row); return c; }
    public static T Tip<T>(this T c, string tip) where T : Control { ToolTip.SetTip(c, tip); return c; }

    static Bitmap? _icon;
    public static Bitmap AppIcon
    {
        get
        {
            // The embedded icon.png is decoded once on first access and reused; AppWindowIcon, by
            // contrast, builds a new WindowIcon on every read.
            return _icon ??= new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png")!);
        }
    }

    public static WindowIcon AppWindowIcon
        => new(Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png")!);

    public static Image Logo(double size) => new() { Source = AppIcon, Width = size, Height = size };

    public static string AppVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Gives major.minor.build, or an empty string when the assembly has no version.
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Small stroke or filled icon from a path geometry.</summary>
    public static Control Icon(Geometry geometry, double size, IBrush color, bool filled = false) =>
        new Avalonia.Controls.Shapes.Path
        {
            Data = geometry,
            Stroke = filled ? null : color,
            Fill = filled ? color : null,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = size, Height = size
        };

    /// <summary>
    /// Path data uses coordinates within a 24-unit box; Icon stretches it uniformly to the
    /// requested size.
    /// </summary>
    public static class Icons
    {
        public static readonly Geometry Folder = Geometry.Parse("M2,5 C2,3.9 2.9,3 4,3 L9,3 L11,5 L20,5 C21.1,5 22,5.9 22,7 L22,18 C22,19.1 21.1,20 20,20 L4,20 C2.9,20 2,19.1 2,18 Z");
        public static readonly Geometry File = Geometry.Parse("M6,2 L14,2 L20,8 L20,20 C20,21.1 19.1,22 18,22 L6,22 C4.9,22 4,21.1 4,20 L4,4 C4,2.9 4.9,2 6,2 Z M14,2 L14,8 L20,8");
        public static readonly Geometry Drive = Geometry.Parse("M3,13 L5.5,5 C5.8,4.4 6.4,4 7,4 L17,4 C17.6,4 18.2,4.4 18.5,5 L21,13 L21,18 C21,19.1 20.1,20 19,20 L5,20 C3.9,20 3,19.1 3,18 Z M3,13 L21,13 M16,16.5 L18,16.5");
        public static readonly Geometry Home = Geometry.Parse("M3,11 L12,3 L21,11 M5,9.5 L5,20 L10,20 L10,14 L14,14 L14,20 L19,20 L19,9.5");
        public static readonly Geometry Download = Geometry.Parse("M12,3 L12,15 M7,10 L12,15 L17,10 M4,19 L20,19");
        public static readonly Geometry Documents = Geometry.Parse("M7,2 L15,2 L20,7 L20,20 C20,21.1 19.1,22 18,22 L7,22 C5.9,22 5,21.1 5,20 L5,4 C5,2.9 5.9,2 7,2 Z M9,12 L16,12 M9,16 L16,16");
        public static readonly Geometry FolderPlus = Geometry.Parse("M2,5 C2,3.9 2.9,3 4,3 L9,3 L11,5 L20,5 C21.1,5 22,5.9 22,7 L22,18 C22,19.1 21.1,20 20,20 L4,20 C2.9,20 2,19.1 2,18 Z M12,9 L12,16 M8.5,12.5 L15.5,12.5");
        public static readonly Geometry Shield = Geometry.Parse("M12,2 L20,5 L20,11 C20,16 16.5,20 12,22 C7.5,20 4,16 4,11 L4,5 Z");
        public static readonly Geometry Trash = Geometry.Parse("M4,6 L20,6 M9,6 L9,4 L15,4 L15,6 M6,6 L7,20 C7,21 7.9,22 9,22 L15,22 C16.1,22 17,21 17,20 L18,6 M10,10 L10,18 M14,10 L14,18");
        public static readonly Geometry Refresh = Geometry.Parse("M20,12 A8,8 0 1 1 17.7,6.3 M20,3 L20,8 L15,8");
        public static readonly Geometry Up = Geometry.Parse("M6,15 L12,9 L18,15");
        public static readonly Geometry Grid = Geometry.Parse("M4,4 L10,4 L10,10 L4,10 Z M14,4 L20,4 L20,10 L14,10 Z M4,14 L10,14 L10,20 L4,20 Z M14,14 L20,14 L20,20 L14,20 Z");
    }
}

public static class Format
{
    readonly static CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    public static string Bytes(long value)
    {
        // Counting starts at KB, so values under 1024 bytes never get a byte unit.
        string[] units = ["KB", "MB", "GB", "TB"];
        double v = value / 1024.0;
        int u = 0;
        // Divides once the figure reaches 1000 rather than 1024, which avoids four-digit results;
        // 1,500,000 bytes gives 1464.8 KB, then 1.43 MB, shown as "1,43 MB"; TB is the last unit,
        // so larger sizes stay in TB.
        while (v >= 1000 && u < units.Length - 1) { v /= 1024; u++; }
        // Roughly three significant digits: no decimals from 100 up, one from 10, otherwise two.
        string fmt = v >= 100 ? "0" : v >= 10 ? "0.0" : "0.00";
        if (u == 0 && v < 1) 
        {
            return value == 0 ? "0 KB" : "< 1 KB";
        }
        return v.ToString(fmt, German) + " " + units[u];
    }
    /// <summary>
    /// A zero or negative total shows a dash; a share below 10 % keeps one decimal, so 5 of 200
    /// gives "2,5 %" and 50 of 200 gives "25 %".
    /// </summary>
    public static string Percent(long part, long whole) =>
        whole <= 0 ? "–" : (part / (double)whole * 100).ToString(part / (double)whole < 0.1 ? "0.0" : "0", German) + " %";
    /// <summary>
    /// Uses the German thousands separator, so 12345 becomes "12.345".
    /// </summary>
    public static string Count(int value) => value.ToString("N0", German);

    /// <summary>
    /// Under 10 seconds shows one decimal, under a minute truncates to whole seconds, and longer
    /// spans show whole minutes plus the seconds component, so 125.7 s gives "2 min 5 s".
    /// </summary>
    public static string Duration(TimeSpan span) =>
        span.TotalSeconds < 10
            ? span.TotalSeconds.ToString("0.0", German) + " s"
            : span.TotalMinutes < 1
                ? $"{(int)span.TotalSeconds} s"
                : $"{(int)span.TotalMinutes} min {span.Seconds} s";
}

/// <summary>
/// Pairs a path with its label and an optional used-space figure for the volume, left null when
/// absent.
/// </summary>
public sealed record ScanTarget(string Path, string DisplayName, long? VolumeUsed);
