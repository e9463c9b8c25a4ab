/*
 * The update job against the stand-in server on 127.0.0.1: the offer with its notes, the download
 * with its signature check, "up to date", failures, and the bookkeeping around a check.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Platzhirsch.Stubs;
using Platzhirsch.Win;
using Xunit;

namespace Platzhirsch.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Serves a fresh test tree at the given version on an unused local port with fixed release
    /// notes, and points the update feed variable at it; callers dispose the server to stop it.
    /// </summary>
    private static UpdateServer Serve(string version, bool badSignature = false)
    {
        var server = new UpdateServer(TestApp.Tree(), version, TestApp.FreePort(), badSignature, "Schneller scannen.");
        Environment.SetEnvironmentVariable("PLATZHIRSCH_UPDATE_FEED", server.FeedUrl);
        return server;
    }

    private static string DialogText(Window owner, bool manual)
    {
        // The check is not awaited: the test waits for the dialog it opens, reads all its text,
        // and closes it so the task can finish.
        _ = Dialogs.CheckForUpdates(owner, manual);
        TestApp.WaitUntil(() => owner.OwnedWindows.Count > 0);
        var dialog = owner.OwnedWindows[0];
        var text = string.Join("\n", dialog.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        dialog.Close();
        return text;
    }

    [AvaloniaFact]
    public async Task OfferDownloadsAndChecksTheSignature()
    {
        using var server = Serve("99.0.0");
        var window = new MainWindow();
        window.Show();
        // Even an automatic check, passed false, shows the offer when the feed has a newer
        // version, together with its notes.
        var text = DialogText(window, false);
        Assert.Contains("Version 99.0.0 ist verfügbar", text);
        Assert.Contains("Schneller scannen.", text);

        var info = (await Updater.CheckAsync())!;
        var reports = new List<double>();
        // Progress is reported as a fraction, so the final report is exactly 1.0, and the
        // downloaded file's length must match the length the feed announced.
        var zip = await Updater.DownloadAsync(info, new SyncProgress(reports.Add));
        Assert.Equal(info.Length, new FileInfo(zip).Length);
        Assert.Equal(1.0, reports[^1]);
        // A completed check marks the automatic check as done, so it is not due again right away.
        Assert.False(Updater.IsAutoCheckDue);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BadSignatureIsRefusedAndDeleted()
    {
        using var server = Serve("98.0.0", badSignature: true);
        var info = (await Updater.CheckAsync())!;
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, new SyncProgress(_ => { })));
        Assert.Contains("Signatur", e.Message);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Platzhirsch-98.0.0.zip")));
    }

    [AvaloniaFact]
    public void UpToDateAndFailuresAreReportedOnlyWhenAsked()
    {
        var window = new MainWindow();
        window.Show();
        using (Serve("0.9.0"))
            Assert.Contains("Du hast die neueste Version", DialogText(window, true));

        // FreePort stops its listener before returning, so nothing answers on that port and the
        // check fails.
        Environment.SetEnvironmentVariable("PLATZHIRSCH_UPDATE_FEED", $"http://127.0.0.1:{TestApp.FreePort()}/appcast.xml");
        Assert.Contains("Die Update-Prüfung ist fehlgeschlagen", DialogText(window, true));
        // An automatic check that fails completes without opening any dialog.
        var silent = Dialogs.CheckForUpdates(window, false);
        TestApp.WaitUntil(() => silent.IsCompleted);
        Assert.Empty(window.OwnedWindows);
        window.Close();
    }

    [AvaloniaFact]
    public void CleanupRemovesOldFiles()
    {
        var old = Path.Combine(AppContext.BaseDirectory, "Platzhirsch.dll.old");
        File.WriteAllText(old, "alt");
        // CleanupOldVersion removes the ".old" file next to the program's own files.
        Updater.CleanupOldVersion();
        Assert.False(File.Exists(old));
    }

    /// <summary>Reports at once instead of posting to the UI thread.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Progress&lt;T&gt; would post each report, so reports[^1] could still be missing when
        /// DownloadAsync returns; calling the action directly records every value before the await
        /// ends.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
