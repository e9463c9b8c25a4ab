/*
 * The Avalonia application: loads the Fluent theme and the few styles that the views ask for by
 * class, then opens the main window. `--scan <path>` on the command line starts a scan of that
 * folder at once, so the window opens straight into its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Platzhirsch.Win;

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
        // Cards on the start page: volumes and folder shortcuts.
        Add("card", new Setter(TemplatedControl.BackgroundProperty, Ui.CardBackground),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 14)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // The two list tabs; the active one is "selected".
        Add("tab", new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            new Setter(TemplatedControl.ForegroundProperty, Ui.Muted));
        Add("selected", new Setter(TemplatedControl.BackgroundProperty, Ui.CardBackground),
            new Setter(TemplatedControl.ForegroundProperty, Brushes.Black),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        // Breadcrumb buttons; the shown folder is "current".
        Add("crumb", new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
            new Setter(TemplatedControl.ForegroundProperty, Ui.Muted));
        Add("current", new Setter(TemplatedControl.ForegroundProperty, Brushes.Black),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        // Icon buttons of the result toolbar.
        Add("tool", new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(7)));
    }

    private void Add(string styleClass, params Setter[] setters)
    {
        var style = new Style(x => x.OfType<Button>().Class(styleClass));
        foreach (var setter in setters) style.Setters.Add(setter);
        Styles.Add(style);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            if (Program.ScanPathFromArgs(desktop.Args ?? []) is { } path) window.ScanFolder(path);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
