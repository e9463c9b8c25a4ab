/*
 * Assembles one plain-text licence document from a fixed header plus every embedded resource whose
 * name contains "Lizenz-". It shows that document in a resizable window with a scrolling,
 * selectable monospace view and a Close button at the bottom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Platzhirsch.Win;

public static partial class Dialogs
{
    /// <summary>Alle mitgelieferten Komponenten-Lizenzen, in den Ressourcen eingebettet.</summary>
    public static string LicenseText()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var parts = new List<string>
        {
            "Platzhirsch – Lizenzen & Rechtliches\n====================================\n\n" +
            "Platzhirsch ist kostenlos. © 2026 RenbeMex UG, Hamburg.\n" +
            "Die Software wird ohne Gewährleistung bereitgestellt. Dateien werden ausschließlich\n" +
            "in den Papierkorb gelegt und lassen sich bis zu dessen Leerung wiederherstellen.\n\n" +
            "Platzhirsch für Windows und Linux enthält die folgenden Open-Source-Komponenten:\n",
        };
        // Resources are sorted by name, so the sections appear in the same order on every run.
        foreach (var n in asm.GetManifestResourceNames().Where(n => n.Contains("Lizenz-")).Order())
        {
            using var s = asm.GetManifestResourceStream(n)!;
            // The section title is the text after the 7-character marker with ".txt" removed, e.g.
            // "Res.Lizenz-Foo.txt" becomes "Foo".
            var name = n[(n.IndexOf("Lizenz-", StringComparison.Ordinal) + 7)..].Replace(".txt", "");
            parts.Add($"\n=== {name} ===\n\n{new StreamReader(s).ReadToEnd().Trim()}\n");
        }
        return string.Concat(parts);
    }

    /// <summary>Scrollbarer Lizenz-Dialog.</summary>
    public static Task Licenses(Window owner)
    {
        var w = Frame("Lizenzen & Rechtliches", 640);
        // Frame sizes the height to content; switching to Manual lets the fixed 560 height hold
        // instead of growing with the full licence text, so the ScrollViewer does the scrolling.
        w.SizeToContent = SizeToContent.Manual;
        w.Height = 560;
        w.CanResize = true;

        var close = Ui.Btn("Schließen", w.Close, primary: true);
        close.IsDefault = true;

        var dock = new DockPanel { Margin = new Thickness(20) };
        // The button row is added first and docked at the bottom, so the ScrollViewer, added last,
        // fills the remaining space.
        dock.Children.Add(Ui.Dock(ButtonRow(close), Dock.Bottom));
        dock.Children.Add(new ScrollViewer
        {
            Content = new SelectableTextBlock
            {
                Text = LicenseText(),
                FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            },
        });

        w.Content = dock;
        return w.ShowDialog(owner);
    }
}
