/*
 * Builds the app's modal dialogs from one fixed-width white window made by Frame, each filled with
 * a padded StackPanel whose last row comes from ButtonRow. Each public method shows its window
 * with ShowDialog on the given owner and returns that task, so callers can await until the window
 * closes. ConfirmDestructive turns the close into a bool through a local flag that only its
 * confirm button sets. The About dialog opens the licence dialog with its own window as owner,
 * stacking one modal window over another.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Platzhirsch.Win;

/// <summary>
/// AvaloniaUI-Dialoge auf Windows: App-Icon in der Titelleiste, weiße Flächen,
/// modal zum Hauptfenster.
/// </summary>
public static partial class Dialogs
{
    /// <summary>Gemeinsamer Rahmen: App-Icon in der Titelleiste, weiß.</summary>
    static Window Frame(string title, double width = 440) => new()
    {
        Title = title,
        Icon = Ui.AppWindowIcon,
        Width = width,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = Brushes.White,
    };

    /// <summary>
    /// Stacks the given buttons right-aligned in argument order, 8 units apart, with a top margin
    /// separating them from the text above; pass the cancel button before the primary action so the
    /// primary ends up rightmost.
    /// </summary>
    static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        foreach (var b in buttons) row.Children.Add(b);
        return row;
    }

    /// <summary>Standardinformationsdialog mit einem OK-Button.</summary>
    public static Task Info(Window owner, string title, string message)
    {
        var w = Frame(title);
        // Passing w.Close as the click action makes OK only close the window, which completes the
        // task returned below.
        var ok = Ui.Btn("OK", w.Close, primary: true);
        // IsDefault lets Enter trigger OK.
        ok.IsDefault = true;

        w.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 10,
            Children =
            {
                Ui.T(title, 16, weight: FontWeight.Bold),
                Ui.T(message, 13, wrap: true),
                ButtonRow(ok),
            },
        };
        return w.ShowDialog(owner);
    }

    /// <summary>Rote Aktionen: Papierkorb-Symbol links, klarer Titel + konkreter Satz, Abbrechen/rot-Button rechts.
    /// Gibt true zurück, wenn bestätigt wurde.</summary>
    public static async Task<bool> ConfirmDestructive(Window owner, string title, string message, string confirm)
    {
        var w = Frame("Platzhirsch");
        // Stays false unless the confirm button ran, so closing by Abbrechen, Escape or the title
        // bar all report no confirmation.
        var result = false;

        var cancel = Ui.Btn("Abbrechen", w.Close);
        // IsCancel maps Escape to this button.
        cancel.IsCancel = true;
        var go = Ui.Btn(confirm, () => { result = true; w.Close(); });
        go.Background = Ui.Danger;
        go.Foreground = Brushes.White;
        // The red button is also the Enter default, so pressing Enter confirms the destructive
        // action.
        go.IsDefault = true;

        w.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 10,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 14,
                    Children =
                    {
                        Ui.Icon(Ui.Icons.Trash, 34, Ui.Danger),
                        new StackPanel
                        {
                            Spacing = 6,
                            Width = 330,
                            Children =
                            {
                                Ui.T(title, 15, weight: FontWeight.Bold, wrap: true),
                                Ui.T(message, 13, FontWeight.Normal, Ui.Muted, true),
                            },
                        },
                    },
                },
                ButtonRow(cancel, go),
            },
        };

        // ShowDialog completes only once the window closes, so result is read after whichever
        // button or close path ended it.
        await w.ShowDialog(owner);
        return result;
    }

    /// <summary>Über-Dialog mit dem App-Logo.</summary>
    public static Task About(Window owner)
    {
        var w = Frame("Über Platzhirsch", 400);

        var stack = new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var logo = Ui.Logo(96);
        logo.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(logo);
        // The (IBrush?)null cast in the first entry types the tuple's brush element as nullable,
        // so later entries can mix null with real brushes; each tuple becomes one centered,
        // wrapping line under the logo.
        foreach (var (text, size, weight, brush) in new[]
        {
            ("Platzhirsch", 18.0, FontWeight.Bold, (IBrush?)null),
            ($"Version {Ui.AppVersion}", 12.0, FontWeight.Normal, Ui.Muted),
            ("Eine kostenlose App von RenbeMex.", 13.0, FontWeight.Normal, null),
            ("Zeigt, wer auf deiner Platte den Platz belegt.", 13.0, FontWeight.Normal, Ui.Muted),
            ("© 2026 RenbeMex UG", 12.0, FontWeight.Normal, Ui.Muted),
        })
        {
            var tb = Ui.T(text, size, weight, brush, wrap: true);
            tb.TextAlignment = TextAlignment.Center;           // mehrzeilige Texte: zentriert
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(tb);
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // The licence dialog gets this About window as owner; its task is not awaited, so the
        // click handler returns while the licence window stays modal above.
        buttons.Children.Add(Ui.Btn("Lizenzen …", () => Licenses(w)));
        var ok = Ui.Btn("OK", w.Close, primary: true);
        ok.IsDefault = true;
        buttons.Children.Add(ok);
        stack.Children.Add(buttons);

        w.Content = stack;
        return w.ShowDialog(owner);
    }
}
