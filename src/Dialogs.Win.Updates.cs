/*
 * Asks Updater for a newer release and, if one exists, shows an offer whose primary button
 * downloads the package with live progress, then installs and restarts. A manual check also
 * reports "up to date" or a failure; an automatic check stays silent unless there is an offer.
 * Download errors keep the dialog open and show the message in the status line.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Platzhirsch.Win;

public static partial class Dialogs
{
    /// <summary>Manual: auch „up to date“/Fehler melden. Punktuell: nur Angebot.</summary>
    public static async Task CheckForUpdates(Window owner, bool manual)
    {
        try
        {
            var info = await Updater.CheckAsync();
            // A null result means no newer version is available.
            if (info is not null)
                await UpdateOffer(owner, info);
            else if (manual)
                await Info(owner, "Updates", $"Du hast die neueste Version ({Ui.AppVersion}).");
        }
        catch (Exception e)
        {
            // Failures of an automatic check are swallowed, so background checks do not interrupt
            // the user.
            if (manual)
                await Info(owner, "Updates", $"Die Update-Prüfung ist fehlgeschlagen: {e.Message}");
        }
    }

    /// <summary>Update-Angebot: Logo, klarer Satz, Jetzt/Später, lokaler Fortschrittsbalken.</summary>
    static Task UpdateOffer(Window owner, UpdateInfo info)
    {
        var w = Frame("Update verfügbar – Platzhirsch", 460);

        var content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
        };
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children =
            {
                Ui.Logo(56),
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Ui.T($"Version {info.Version} ist verfügbar", 16, weight: FontWeight.Bold),
                        Ui.T($"Installiert: {Ui.AppVersion}", 12, FontWeight.Normal, Ui.Muted),
                    },
                },
            },
        });
        if (info.Notes.Length > 0)
            content.Children.Add(Ui.T(info.Notes, 13, wrap: true));

        // bar.Value takes the reported values directly, so the range 0 to 1 expects progress as a
        // fraction; the bar stays hidden until a download starts.
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6, IsVisible = false };
        var status = Ui.T("", 12, FontWeight.Normal, Ui.Muted, true);
        content.Children.Add(bar);
        content.Children.Add(status);

        var later = Ui.Btn("Später", w.Close);
        // The empty action leaves all the work to the async Click handler attached below.
        var now = Ui.Btn("Jetzt aktualisieren", () => { }, primary: true);
        now.IsDefault = true;
        now.Click += async (_, _) =>
        {
            // Both buttons are disabled during the download; on failure only Später is re-enabled,
            // so the dialog can be closed but the update cannot be retried from it.
            now.IsEnabled = later.IsEnabled = false;
            bar.IsVisible = true;
            status.Text = "Lade herunter …";
            try
            {
                // Progress<double> is created on the UI thread, so its callbacks update the bar
                // through that thread's synchronization context.
                var zip = await Updater.DownloadAsync(info, new Progress<double>(v => bar.Value = v));
                status.Text = "Signatur geprüft. Installiere und starte neu …";
                // The short pause keeps the status text visible before the app exits.
                await Task.Delay(400);
                Updater.InstallAndRestart(zip); // beendet die App und startet neu
            }
            catch (UnauthorizedAccessException)
            {
                status.Text =
                    "Keine Schreibrechte im Programmordner. Bitte die neue Version von der " +
                    "Website laden und die alte Datei ersetzen.";
                later.IsEnabled = true;
            }
            catch (Exception e)
            {
                status.Text = e.Message;
                later.IsEnabled = true;
            }
        };
        content.Children.Add(ButtonRow(later, now));

        w.Content = content;
        return w.ShowDialog(owner);
    }
}
