/*
 * Entry point: calls Updater.CleanupOldVersion, then starts the Avalonia app under the classic
 * desktop lifetime. A separate helper extracts the path that follows --scan.
 */
using System;
using Avalonia;

namespace Platzhirsch.Win;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Updater.CleanupOldVersion();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    /// <summary>Reads `--scan <path>` from the arguments.</summary>
    public static string? ScanPathFromArgs(string[] args)
    {
        var index = Array.IndexOf(args, "--scan");
        // Null when --scan is absent or is the last argument; only the first --scan counts.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
